/*
 * Renders image effects for one loaded source image at a time: a preview capped at 512 pixels and
 * a full-size render, each written as a uniquely named PNG in a temp directory. All mutable fields
 * are guarded by _sync. Each operation captures the session generation, a revision number and a
 * token source linked to the session token while holding the lock, then cancels the operation it
 * replaces. It then waits on a one-slot gate, so only one render runs at a time, and checks again
 * under the lock that it is still current before publishing state. Callers of RenderFullAsync
 * should pass the result to IsCurrent before using the file, and to Discard when they drop it.
 */
using System.IO;
using System.Drawing;
using System.Threading;

namespace SyvaRix.Services;

/// <summary>
/// Result of a full render; the generation, source path and revision are kept so IsCurrent can
/// compare them with the service's counters later.
/// </summary>
internal sealed record ImageEffectRenderResult(
    string OutputPath,
    long SessionGeneration,
    string SourceIdentity,
    int RenderRevision)
{
    public static ImageEffectRenderResult Invalid { get; } = new(string.Empty, 0, string.Empty, 0);
    /// <summary>
    /// Succeeded only checks that a path is present, not that the file still exists.
    /// </summary>
    public bool Succeeded => !string.IsNullOrWhiteSpace(OutputPath);
}

internal sealed partial class ImageEffectsService
{
    /// <summary>
    /// One slot, so preview and full renders queue behind each other; a queued operation can still
    /// be cancelled while it waits.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Guards every mutable field below; state events are raised after the lock is released.
    /// </summary>
    private readonly object _sync = new();
    private readonly ImageEffectsRenderDelegate _renderer;
    private ImageEffectsClientState _state = ImageEffectsClientState.Empty;
    private string _sourcePath = string.Empty;
    /// <summary>
    /// Parent of each operation's linked token source, so cancelling it while replacing it stops
    /// every operation of the old session.
    /// </summary>
    private CancellationTokenSource _sessionCancellation = new();
    private CancellationTokenSource? _previewCancellation;
    private CancellationTokenSource? _fullRenderCancellation;
    private long _sessionGeneration;
    /// <summary>
    /// Every operation that starts increments this; a finishing render compares its captured value
    /// to tell whether a later operation has touched the state since.
    /// </summary>
    private long _stateRevision;
    private int _previewRevision;
    /// <summary>
    /// Starting a preview also increments this, so a full render in flight, or its finished result,
    /// is no longer current.
    /// </summary>
    private int _fullRenderRevision;

    public ImageEffectsService()
        : this(null, null)
    {
    }

    /// <summary>
    /// A null renderer falls back to RenderImage, and a blank directory falls back to a folder
    /// under the system temp path; CreateDirectory succeeds if the folder already exists.
    /// </summary>
    internal ImageEffectsService(ImageEffectsRenderDelegate? renderer, string? tempDirectory)
    {
        _renderer = renderer ?? RenderImage;
        TempDirectory = string.IsNullOrWhiteSpace(tempDirectory)
            ? Path.Combine(Path.GetTempPath(), "AlvoMex", "image-effects")
            : tempDirectory!;
        Directory.CreateDirectory(TempDirectory);
    }

    public event Action<ImageEffectsClientState>? StateChanged;
    public string TempDirectory { get; }

    public ImageEffectsClientState GetClientState()
    {
        lock (_sync)
        {
            return _state;
        }
    }

    public bool HasLoadedSource
    {
        get
        {
            lock (_sync)
            {
                // Also requires that the file is still on disk, not just that a load was recorded.
                return _state.Loaded && !string.IsNullOrWhiteSpace(_sourcePath) && File.Exists(_sourcePath);
            }
        }
    }

    public bool TryGetSourcePath(out string sourcePath)
    {
        lock (_sync)
        {
            sourcePath = _sourcePath;
            return _state.Loaded && !string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath);
        }
    }

    /// <summary>
    /// Swaps in a new session token and bumps every counter under the lock, so any running render
    /// fails its currency checks. The old sources are cancelled outside the lock.
    /// </summary>
    public void ClearSession()
    {
        CancellationTokenSource oldSession;
        CancellationTokenSource? oldPreview;
        CancellationTokenSource? oldFullRender;
        lock (_sync)
        {
            oldSession = _sessionCancellation;
            oldPreview = _previewCancellation;
            oldFullRender = _fullRenderCancellation;
            _sessionCancellation = new CancellationTokenSource();
            _previewCancellation = null;
            _fullRenderCancellation = null;
            _sessionGeneration++;
            _stateRevision++;
            _previewRevision++;
            _fullRenderRevision++;
            _sourcePath = string.Empty;
            _state = ImageEffectsClientState.Empty;
        }

        CancelAndDispose(oldPreview);
        CancelAndDispose(oldFullRender);
        CancelAndDispose(oldSession);
        try
        {
            // Removes every PNG in the folder, including imported sources and full-render outputs.
            // The catch is outside the loop, so the first file that cannot be deleted stops the
            // sweep.
            foreach (var file in Directory.EnumerateFiles(TempDirectory, "*.png"))
            {
                File.Delete(file);
            }
        }
        catch
        {
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// An invalid path only reports an error and leaves the current session as it was. The task
    /// completes when the first preview has finished, been cancelled or failed.
    /// </summary>
    public async Task LoadSourceAsync(string sourcePath, ImageEffectParameters? initialParameters = null, string? sourceName = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            ReportError("没有读取到可处理的图片");
            return;
        }
        // A full path keeps the path comparisons in the currency checks consistent with the value
        // stored in _sourcePath.
        sourcePath = Path.GetFullPath(sourcePath);
        var parameters = (initialParameters ?? ImageEffectParameters.InitialColor).Normalize();
        CancellationTokenSource oldSession, oldPreview, oldFullRender, previewCancellation;
        CancellationToken previewToken;
        long generation, stateRevision;
        int previewRevision;
        lock (_sync)
        {
            oldSession = _sessionCancellation;
            oldPreview = _previewCancellation;
            oldFullRender = _fullRenderCancellation;
            _sessionCancellation = new CancellationTokenSource();
            // Linked to the new session token, so a later load or ClearSession cancels this
            // preview too.
            previewCancellation = CancellationTokenSource.CreateLinkedTokenSource(_sessionCancellation.Token);
            previewToken = previewCancellation.Token;
            _previewCancellation = previewCancellation;
            _fullRenderCancellation = null;
            generation = ++_sessionGeneration;
            stateRevision = ++_stateRevision;
            previewRevision = ++_previewRevision;
            // Incremented without being captured so that any full-render result from before this
            // load fails IsCurrent.
            _fullRenderRevision++;
            _sourcePath = sourcePath;
            _state = _state with
            {
                Loaded = true,
                Busy = true,
                SourceName = string.IsNullOrWhiteSpace(sourceName) ? Path.GetFileName(sourcePath) : sourceName.Trim(),
                SourceFileUri = ToFileUri(sourcePath),
                PreviewFileUri = string.Empty,
                Width = 0,
                Height = 0,
                Status = "正在生成图片处理预览",
                LastError = string.Empty,
                Parameters = parameters
            };
        }
        CancelAndDispose(oldPreview);
        CancelAndDispose(oldFullRender);
        CancelAndDispose(oldSession);
        RaiseStateChanged();
        // Ownership of previewCancellation passes to RenderPreviewAsync, which disposes it.
        await RenderPreviewAsync(sourcePath, parameters, generation, previewRevision, stateRevision, previewCancellation, previewToken);
    }

    /// <summary>
    /// Copies the file to a unique name in the temp folder (overwrite disabled) so the loaded
    /// source no longer depends on the caller's file, and so ClearSession deletes the copy.
    /// </summary>
    public async Task<bool> ImportSourceAsync(string sourcePath, string? sourceName, ImageEffectParameters? initialParameters = null)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            ReportError("扣图结果不存在，无法同步到图片处理");
            return false;
        }
        var importedPath = Path.Combine(TempDirectory, $"source-{Guid.NewGuid():N}.png");
        try
        {
            File.Copy(sourcePath, importedPath, overwrite: false);
            await LoadSourceAsync(importedPath, initialParameters ?? ImageEffectParameters.Default, sourceName);
            // Preview failures are handled inside the render and leave Loaded true, so this can
            // return true even when no preview was produced.
            return HasLoadedSource;
        }
        catch (Exception ex)
        {
            // Removes the copy if the copy step or the load throws.
            SafeDelete(importedPath);
            ReportError("扣图结果同步失败：" + ex.Message);
            return false;
        }
    }

    public async Task PreviewAsync(ImageEffectParameters parameters)
    {
        var normalized = parameters.Normalize();
        string source;
        long generation, stateRevision;
        int previewRevision;
        CancellationTokenSource? oldPreview, oldFullRender;
        CancellationTokenSource? newPreview = null;
        var cancellationToken = CancellationToken.None;
        lock (_sync)
        {
            source = _sourcePath;
            // Skips the work when a finished, idle preview already uses equivalent parameters; a
            // second identical call after the first completes returns here.
            if (!string.IsNullOrWhiteSpace(source) && File.Exists(source) && !_state.Busy &&
                !string.IsNullOrWhiteSpace(_state.PreviewFileUri) &&
                _state.Parameters.EquivalentTo(normalized))
            {
                return;
            }
            // The session stays the same; only the revisions move forward.
            generation = _sessionGeneration;
            stateRevision = ++_stateRevision;
            previewRevision = ++_previewRevision;
            oldPreview = _previewCancellation;
            oldFullRender = _fullRenderCancellation;
            _fullRenderCancellation = null;
            // A new preview supersedes any full render, which is then cancelled below.
            _fullRenderRevision++;
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                _previewCancellation = null;
                _state = _state with { Loaded = false, Busy = false, Status = "请先加载 PPT 中选中的图片", LastError = "尚未加载图片" };
            }
            else
            {
                newPreview = CancellationTokenSource.CreateLinkedTokenSource(_sessionCancellation.Token);
                cancellationToken = newPreview.Token;
                _previewCancellation = newPreview;
                _state = _state with { Busy = true, Status = "正在更新预览", LastError = string.Empty, Parameters = normalized };
            }
        }
        CancelAndDispose(oldPreview);
        CancelAndDispose(oldFullRender);
        RaiseStateChanged();
        if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
        {
            return;
        }
        await RenderPreviewAsync(source, normalized, generation, previewRevision, stateRevision, newPreview!, cancellationToken);
    }

    /// <summary>
    /// Owns previewCancellation and always disposes it. The method publishes only if the preview is
    /// still current both after it gets the gate and after rendering. Cancellation ends silently.
    /// </summary>
    private async Task RenderPreviewAsync(
        string source,
        ImageEffectParameters parameters,
        long sessionGeneration,
        int previewRevision,
        long stateRevision,
        CancellationTokenSource previewCancellation,
        CancellationToken cancellationToken)
    {
        var gateHeld = false;
        var output = string.Empty;
        try
        {
            await _renderGate.WaitAsync(cancellationToken);
            gateHeld = true;
            // A newer request or a new session may have arrived while this one was queued at the
            // gate.
            if (!IsPreviewCurrent(sessionGeneration, previewRevision, source, previewCancellation))
            {
                return;
            }

            // Generation, revision and a GUID keep concurrent or repeated outputs from colliding.
            output = Path.Combine(TempDirectory, $"preview-{sessionGeneration}-{previewRevision}-{Guid.NewGuid():N}.png");
            var normalized = parameters.Normalize();
            // The render runs on the thread pool with a 512-pixel limit; the returned size feeds
            // Width and Height.
            var size = await Task.Run(() => _renderer(source, output, normalized, 512, cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var changed = false;
            lock (_sync)
            {
                if (!IsPreviewCurrentLocked(sessionGeneration, previewRevision, source, previewCancellation))
                {
                    return;
                }
                _state = _state with
                {
                    Loaded = true,
                    Busy = stateRevision != _stateRevision && _state.Busy,
                    Status = "预览已更新",
                    LastError = string.Empty,
                    PreviewFileUri = ToFileUri(output),
                    Width = size.Width,
                    Height = size.Height,
                    Parameters = normalized
                };
                changed = true;
            }
            if (changed)
            {
                RaiseStateChanged();
            }
            // Deletes every other preview file, leaving only the one now shown.
            CleanupOldPreviews(output);
        }
        catch (OperationCanceledException)
        {
            SafeDelete(output);
        }
        catch (Exception ex)
        {
            SafeDelete(output);
            // The error is shown only if this preview is still the current operation; stale
            // failures are dropped.
            ReportErrorIfCurrent(sessionGeneration, previewRevision, source, previewCancellation, "预览生成失败：" + ex.Message);
        }
        finally
        {
            if (gateHeld)
            {
                _renderGate.Release();
            }
            // Clears the field only if it still points to this source, so a newer operation's
            // source is left alone.
            lock (_sync)
            {
                if (ReferenceEquals(_previewCancellation, previewCancellation))
                {
                    _previewCancellation = null;
                }
            }
            previewCancellation.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the preview but with no size limit, and it returns the output path rather than
    /// showing it. Starting it cancels the current preview.
    /// </summary>
    public async Task<ImageEffectRenderResult> RenderFullAsync(ImageEffectParameters parameters)
    {
        string source;
        long sessionGeneration, stateRevision;
        int renderRevision;
        CancellationTokenSource? oldFullRender, oldPreview;
        CancellationTokenSource? fullRenderCancellation = null;
        var cancellationToken = CancellationToken.None;
        lock (_sync)
        {
            source = _sourcePath;
            sessionGeneration = _sessionGeneration;
            stateRevision = ++_stateRevision;
            renderRevision = ++_fullRenderRevision;
            oldFullRender = _fullRenderCancellation;
            oldPreview = _previewCancellation;
            // Without a source, no render is started; state is reset and Invalid is returned
            // below.
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                _fullRenderCancellation = null;
                _state = _state with { Busy = false, Loaded = false, Status = "请先加载 PPT 中选中的图片", LastError = "尚未加载图片" };
            }
            else
            {
                fullRenderCancellation = CancellationTokenSource.CreateLinkedTokenSource(_sessionCancellation.Token);
                cancellationToken = fullRenderCancellation.Token;
                _fullRenderCancellation = fullRenderCancellation;
                _state = _state with { Busy = true, Status = "正在生成高清效果图", LastError = string.Empty, Parameters = parameters.Normalize() };
            }
        }
        CancelAndDispose(oldPreview);
        CancelAndDispose(oldFullRender);
        RaiseStateChanged();
        if (fullRenderCancellation is null)
        {
            return ImageEffectRenderResult.Invalid;
        }

        var gateHeld = false;
        var output = string.Empty;
        try
        {
            await _renderGate.WaitAsync(cancellationToken);
            gateHeld = true;
            // A later RenderFullAsync, PreviewAsync or load may have replaced this one while it
            // was queued.
            if (!IsFullRenderCurrent(sessionGeneration, renderRevision, source, fullRenderCancellation))
            {
                return ImageEffectRenderResult.Invalid;
            }

            output = Path.Combine(TempDirectory, $"image-effect-{sessionGeneration}-{renderRevision}-{Guid.NewGuid():N}.png");
            await Task.Run(() => _renderer(source, output, parameters.Normalize(), null, cancellationToken), cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var changed = false;
            lock (_sync)
            {
                if (!IsFullRenderCurrentLocked(sessionGeneration, renderRevision, source, fullRenderCancellation))
                {
                    // The finished file is stale here, so it is deleted before returning.
                    SafeDelete(output);
                    return ImageEffectRenderResult.Invalid;
                }
                // Busy is cleared only if nothing else has started since this render began;
                // otherwise the newer operation owns the status.
                if (stateRevision == _stateRevision)
                {
                    _state = _state with { Busy = false, Status = "高清效果图已生成", LastError = string.Empty };
                    changed = true;
                }
            }
            if (changed)
            {
                RaiseStateChanged();
            }
            // The file now belongs to the caller; it is removed only by Discard or by the PNG
            // sweep in ClearSession.
            return new ImageEffectRenderResult(output, sessionGeneration, source, renderRevision);
        }
        catch (OperationCanceledException)
        {
            SafeDelete(output);
            return ImageEffectRenderResult.Invalid;
        }
        catch (Exception ex)
        {
            SafeDelete(output);
            ReportErrorIfCurrent(sessionGeneration, renderRevision, source, fullRenderCancellation, "效果图生成失败：" + ex.Message);
            return ImageEffectRenderResult.Invalid;
        }
        finally
        {
            if (gateHeld)
            {
                _renderGate.Release();
            }
            lock (_sync)
            {
                if (ReferenceEquals(_fullRenderCancellation, fullRenderCancellation))
                {
                    _fullRenderCancellation = null;
                }
            }
            fullRenderCancellation.Dispose();
        }
    }

    /// <summary>
    /// False after a new session, a new source, or any later preview or full render, because each
    /// of these changes _fullRenderRevision or _sessionGeneration. Paths are compared
    /// case-insensitively.
    /// </summary>
    public bool IsCurrent(ImageEffectRenderResult result)
    {
        if (!result.Succeeded)
        {
            return false;
        }
        lock (_sync)
        {
            return result.SessionGeneration == _sessionGeneration &&
                result.RenderRevision == _fullRenderRevision &&
                string.Equals(result.SourceIdentity, _sourcePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Discard(ImageEffectRenderResult result)
    {
        SafeDelete(result.OutputPath);
    }

    /// <summary>
    /// These report methods overwrite state without checking revisions, so a render that finishes
    /// later can replace what they set.
    /// </summary>
    public void ReportStatus(string status)
    {
        lock (_sync)
        {
            _state = _state with { Busy = false, Status = status, LastError = string.Empty };
        }
        RaiseStateChanged();
    }

    public void ReportBusy(string status)
    {
        lock (_sync)
        {
            _state = _state with { Busy = true, Status = status, LastError = string.Empty };
        }
        RaiseStateChanged();
    }

    public void ReportError(string error)
    {
        lock (_sync)
        {
            _state = _state with { Busy = false, Status = "图片处理失败", LastError = error };
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// Takes a snapshot under the lock, then runs the handlers without holding _sync.
    /// </summary>
    private void RaiseStateChanged()
    {
        ImageEffectsClientState state;
        lock (_sync)
        {
            state = _state;
        }
        StateChanged?.Invoke(state);
    }

    private bool IsPreviewCurrent(long sessionGeneration, int previewRevision, string source, CancellationTokenSource previewCancellation)
    {
        lock (_sync)
        {
            return IsPreviewCurrentLocked(sessionGeneration, previewRevision, source, previewCancellation);
        }
    }

    /// <summary>
    /// The caller must already hold _sync. All five conditions must hold: same session, same
    /// revision, same token source, not cancelled, same source path.
    /// </summary>
    private bool IsPreviewCurrentLocked(long sessionGeneration, int previewRevision, string source, CancellationTokenSource previewCancellation)
    {
        return sessionGeneration == _sessionGeneration &&
            previewRevision == _previewRevision &&
            ReferenceEquals(previewCancellation, _previewCancellation) &&
            !previewCancellation.IsCancellationRequested &&
            string.Equals(source, _sourcePath, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsFullRenderCurrent(long sessionGeneration, int renderRevision, string source, CancellationTokenSource fullRenderCancellation)
    {
        lock (_sync)
        {
            return IsFullRenderCurrentLocked(sessionGeneration, renderRevision, source, fullRenderCancellation);
        }
    }

    private bool IsFullRenderCurrentLocked(long sessionGeneration, int renderRevision, string source, CancellationTokenSource fullRenderCancellation)
    {
        return sessionGeneration == _sessionGeneration &&
            renderRevision == _fullRenderRevision &&
            ReferenceEquals(fullRenderCancellation, _fullRenderCancellation) &&
            !fullRenderCancellation.IsCancellationRequested &&
            string.Equals(source, _sourcePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serves both kinds of operation: the token-source reference shows whether the failing
    /// operation was the current preview or the current full render.
    /// </summary>
    private void ReportErrorIfCurrent(long sessionGeneration, int operationRevision, string source, CancellationTokenSource operationCancellation, string error)
    {
        var changed = false;
        lock (_sync)
        {
            var isCurrentPreview = ReferenceEquals(operationCancellation, _previewCancellation) && operationRevision == _previewRevision;
            var isCurrentFullRender = ReferenceEquals(operationCancellation, _fullRenderCancellation) && operationRevision == _fullRenderRevision;
            if (sessionGeneration != _sessionGeneration || (!isCurrentPreview && !isCurrentFullRender) ||
                operationCancellation.IsCancellationRequested ||
                !string.Equals(source, _sourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _state = _state with { Busy = false, Status = "图片处理失败", LastError = error };
            changed = true;
        }
        if (changed)
        {
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Default renderer; checks the token before and after so a cancellation during the call is
    /// surfaced as an exception.
    /// </summary>
    private static Size RenderImage(string source, string output, ImageEffectParameters parameters, int? maximumDimension, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var size = ImageEffectRenderer.Render(source, output, parameters, maximumDimension, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        return size;
    }

    /// <summary>
    /// Exceptions are swallowed because the source may already have been disposed by its
    /// operation's finally block, and Cancel can also throw from registered callbacks.
    /// </summary>
    private static void CancelAndDispose(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }
        try
        {
            cancellation.Cancel();
        }
        catch
        {
        }
        try
        {
            cancellation.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blank paths, such as the empty output of a render that never started, are ignored; delete
    /// errors are swallowed.
    /// </summary>
    private static void SafeDelete(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    private static string ToFileUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>
    /// Both keep and the listed paths come from TempDirectory, so they match; the case-insensitive
    /// compare covers differences in letter case. The catch ends the loop at the first failure.
    /// </summary>
    private void CleanupOldPreviews(string keep)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(TempDirectory, "preview-*.png"))
            {
                if (!string.Equals(file, keep, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
        }
    }
}
