using SyvaRix.Models;

namespace SyvaRix.Services;

internal sealed record BackgroundRemovalClientState(
    bool Available,
    bool Busy,
    bool AuthorizationInProgress,
    string Status,
    string LastError,
    int Total,
    int Processed,
    int Inserted,
    int? RemainingToday);

internal sealed record BackgroundRemovalResult(
    bool Success,
    string Error,
    string ResultPath,
    int? RemainingToday,
    bool ShouldUseNativeFallback);

// The cloud cut-out for pictures: the account service removes the background for the signed-in account
// and counts it against the account's daily quota; the local cap of FeatureAccessService is checked first
// and consumed with each cut-out. When the service itself fails, ShouldUseNativeFallback asks MainForm to
// start PowerPoint's own background removal for a single picture.
internal sealed class BackgroundRemovalService
{
    private const string DisplayName = "通用扣图";
    private readonly object _sync = new();
    private readonly AppSettings _settings;
    private readonly BralefenAccountService _account;
    private readonly FeatureAccessService _featureAccess;
    private readonly Action _stateChanged;
    private readonly Func<BackgroundRemovalResult, Task<bool>> _fileResultReady;
    private BackgroundRemovalClientState _state = new(false, false, false, string.Empty, string.Empty, 0, 0, 0, null);

    // fileResultReady takes the result of a file handed over by ProcessFileAsync (the image-effects picture)
    // and answers whether the cut-out was loaded back into its workspace.
    public BackgroundRemovalService(AppSettings settings, BralefenAccountService account, FeatureAccessService featureAccess, Action stateChanged,
        Func<BackgroundRemovalResult, Task<bool>> fileResultReady)
    {
        _fileResultReady = fileResultReady;
        _settings = settings;
        _account = account;
        _featureAccess = featureAccess;
        _stateChanged = stateChanged;
        Directory.CreateDirectory(TempDirectory);
    }

    public string TempDirectory { get; } = Path.Combine(Path.GetTempPath(), "AlvoMex", "background-removal");

    public BackgroundRemovalClientState GetClientState()
    {
        lock (_sync)
        {
            return _state with { Available = _settings.BralefenAccount.SignedIn };
        }
    }

    public static void TryDelete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void BeginSelection() => Update(state => state with { Busy = true, Status = "正在读取选中的图片", LastError = string.Empty, Total = 0, Processed = 0, Inserted = 0 });

    public void Begin(int total) => Update(state => state with { Busy = true, Status = $"正在扣图 0/{total}", LastError = string.Empty, Total = total, Processed = 0, Inserted = 0 });

    public void ReportProgress(int processed, int total) => Update(state => state with { Status = $"正在扣图 {processed}/{total}", Processed = processed, Total = total });

    public void ReportInsertion(int index, int total) => Update(state => state with { Status = $"正在插入扣图结果 {index}/{total}", Processed = index, Total = total });

    public void ReportError(string error) => Update(state => state with { Busy = false, Status = error, LastError = error });

    public void Complete(int total, int inserted, string error) =>
        Update(state => state with
        {
            Busy = false,
            Total = total,
            Inserted = inserted,
            Status = string.IsNullOrWhiteSpace(error) ? $"已完成扣图 {inserted}/{total}" : error,
            LastError = error ?? string.Empty
        });

    public void CompleteNativeFallback() => Update(state => state with { Busy = false, Status = "已改用 PowerPoint 原生删除背景", LastError = string.Empty });

    public void CompleteWorkspaceSync() => Update(state => state with { Busy = false, Status = "扣图结果已载入图片处理", LastError = string.Empty });

    public async Task<BackgroundRemovalResult> ProcessAsync(string sourcePath, int index, int total, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ReportProgress(index, total);
        if (!_featureAccess.CanConsumeUsage(FeatureIds.BackgroundRemoval, DisplayName, 1, out var refusal))
        {
            return new BackgroundRemovalResult(false, refusal, string.Empty, null, false);
        }
        try
        {
            var cutout = await _account.RemoveBackgroundAsync(File.ReadAllBytes(sourcePath), cancellationToken).ConfigureAwait(true);
            var resultPath = Path.Combine(TempDirectory, "cutout-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(resultPath, cutout.Picture);
            _featureAccess.TryConsumeUsage(FeatureIds.BackgroundRemoval, DisplayName, 1, out _);
            Update(state => state with { RemainingToday = cutout.RemainingToday });
            return new BackgroundRemovalResult(true, string.Empty, resultPath, cutout.RemainingToday, false);
        }
        catch (BralefenApiException exception) when (exception.ErrorCode == BralefenAccountService.BackgroundRemovalQuotaExceeded)
        {
            Update(state => state with { RemainingToday = 0 });
            return new BackgroundRemovalResult(false, exception.Message, string.Empty, 0, false);
        }
        catch (InvalidOperationException exception) when (!_settings.BralefenAccount.SignedIn)
        {
            return new BackgroundRemovalResult(false, exception.Message, string.Empty, null, false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new BackgroundRemovalResult(false, "云端扣图服务暂不可用：" + exception.Message, string.Empty, null, true);
        }
    }

    public async Task ProcessFileAsync(string sourcePath, bool removeAfterSuccess, bool repeat)
    {
        Begin(1);
        var result = await ProcessAsync(sourcePath, 1, 1, CancellationToken.None).ConfigureAwait(true);
        try
        {
            if (!await _fileResultReady(result).ConfigureAwait(true))
            {
                Complete(1, 0, result.Success ? "扣图结果未能载入，请重试" : result.Error);
                return;
            }
            if (removeAfterSuccess)
            {
                TryDelete(sourcePath);
            }
            CompleteWorkspaceSync();
        }
        finally
        {
            TryDelete(result.ResultPath);
        }
    }

    private void Update(Func<BackgroundRemovalClientState, BackgroundRemovalClientState> change)
    {
        lock (_sync)
        {
            _state = change(_state);
        }
        _stateChanged();
    }
}
