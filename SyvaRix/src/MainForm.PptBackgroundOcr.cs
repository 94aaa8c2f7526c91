/*
 * Runs two PowerPoint workflows on the current selection: background removal, and text extraction
 * that turns recognised text into text boxes. Background removal exports the selected pictures to
 * temp files and sends each one through `_backgroundRemoval`. It inserts each result into the
 * slide and keeps a copy of the latest success, which it later loads into `_imageEffects` for
 * further editing. Text extraction scans targets for a scope, exports and recognises them one at a
 * time, then inserts text boxes and reports progress after every picture. Both loops stop on
 * `_pauseCancellationTokenSource`; text extraction also links its own source in
 * `_ocrCancellationTokenSource`. Each loop deletes its per-item temp files in `finally` blocks, so
 * cleanup also runs on `break`, `continue` and `return`.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using SyvaRix.Services;
using SyvaRix.Utilities;

namespace SyvaRix;

public sealed partial class MainForm : DisplayAwareForm
{
    /// <summary>
    /// Each member is a separate bit, so modifiers combine; for example Alt | Shift is 3 and Alt |
    /// Shift | Control is 7.
    /// </summary>
    [Flags]
    private enum ScaleWheelModifiers
    {
        None = 0,
        Alt = 1,
        Shift = 2,
        Control = 4
    }

    private enum TrayMenuGlyph
    {
        Panel = 0,
        Update = 1,
        Restart = 2,
        Power = 3
    }

    /// <summary>
    /// The checks run in order: PowerPoint connection first, then account availability, then
    /// selection. Each check reports its own error and stops before any export or temp file exists.
    /// </summary>
    private async Task ProcessPptBackgroundRemovalAsync()
    {
        if (!EnsurePowerPointReady("通用扣图", markReady: true))
        {
            _backgroundRemoval.ReportError("未连接到 PowerPoint");
            return;
        }
        if (!_backgroundRemoval.GetClientState().Available)
        {
            _backgroundRemoval.ReportError("请先在设置面板登录账号");
            return;
        }

        // An empty selection and a failed export are reported differently. With nothing selected,
        // only an error is reported. If pictures were selected but none exported, `Complete` still
        // runs with the selected count and zero inserted.
        _backgroundRemoval.BeginSelection();
        var export = _pptFeatures.ExportSelectedShapesForBackgroundRemoval(_backgroundRemoval.TempDirectory);
        if (export.SelectedObjects == 0)
        {
            _backgroundRemoval.ReportError("未检测到图片选区：请先退出文字编辑或放映状态，再单击选中一张或多张图片");
            return;
        }
        if (export.ExportedObjects == 0)
        {
            var exportError = string.IsNullOrWhiteSpace(export.Error) ? "选中图片导出失败" : export.Error;
            _backgroundRemoval.Complete(export.SelectedObjects, 0, exportError);
            return;
        }

        // Progress is counted against `ExportedObjects`, and each item is reported as `index + 1`
        // of that total.
        _backgroundRemoval.Begin(export.ExportedObjects);
        var insertedCount = 0;
        var failures = new List<string>();
        var nativeFallbackStarted = false;
        // Holds only the copy from the most recent successful insertion; each new copy replaces
        // and deletes the previous one.
        var imageEffectsSourcePath = string.Empty;

        for (var index = 0; index < export.Sources.Count; index += 1)
        {
            var source = export.Sources[index];
            var resultPath = string.Empty;
            try
            {
                // `ConfigureAwait(true)` keeps the continuation on the form's thread, which the
                // PowerPoint calls and form fields after the await rely on.
                var result = await _backgroundRemoval.ProcessAsync(
                        source.FilePath,
                        index + 1,
                        export.ExportedObjects,
                        _pauseCancellationTokenSource.Token)
                    .ConfigureAwait(true);
                // Usage is synced before the success check, so failed calls still update the
                // remaining count.
                SyncBackgroundRemovalUsage(result.RemainingToday);
                resultPath = result.ResultPath;
                if (!result.Success)
                {
                    // PowerPoint's own background removal is tried only when exactly one picture
                    // was exported. If it starts, the loop ends, and `finally` then skips the
                    // progress report because the flag is already set.
                    if (result.ShouldUseNativeFallback && export.ExportedObjects == 1)
                    {
                        nativeFallbackStarted = _pptFeatures.TryStartNativeBackgroundRemoval();
                        if (nativeFallbackStarted)
                        {
                            break;
                        }

                        failures.Add(result.Error + "；PPT 原生抠图也未能启动");
                        continue;
                    }
                    // With several pictures, fallback is not attempted; the failure message asks
                    // the user to select a single picture.
                    if (result.ShouldUseNativeFallback && export.ExportedObjects > 1)
                    {
                        failures.Add(result.Error + "；如需改用 PPT 原生抠图，请只选中一张图片");
                        continue;
                    }
                    // Failures are prefixed with the shape name when one exists.
                    failures.Add(string.IsNullOrWhiteSpace(source.ShapeName)
                        ? result.Error
                        : source.ShapeName + "：" + result.Error);
                    continue;
                }

                _backgroundRemoval.ReportInsertion(index + 1, export.ExportedObjects);
                var insert = _pptFeatures.InsertBackgroundRemovalResult(source, resultPath);
                if (!insert.Success)
                {
                    failures.Add(string.IsNullOrWhiteSpace(insert.Error)
                        ? "结果插入失败"
                        : insert.Error);
                    continue;
                }

                insertedCount += 1;
                // The result is copied because `finally` deletes `resultPath`. The GUID name keeps
                // copies from colliding, and `overwrite: false` ensures an existing file is never
                // replaced.
                var copiedImageEffectsSource = Path.Combine(
                    _imageEffects.TempDirectory,
                    "source-background-removal-" + Guid.NewGuid().ToString("N") + ".png");
                File.Copy(resultPath, copiedImageEffectsSource, overwrite: false);
                BackgroundRemovalService.TryDelete(imageEffectsSourcePath);
                imageEffectsSourcePath = copiedImageEffectsSource;
            }
            catch (OperationCanceledException) when (_pauseCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                failures.Add(string.IsNullOrWhiteSpace(source.ShapeName)
                    ? exception.Message
                    : source.ShapeName + "：" + exception.Message);
            }
            finally
            {
                // This cleanup runs on every path, including `break`, `continue` and the pause
                // `return`.
                BackgroundRemovalService.TryDelete(source.FilePath);
                BackgroundRemovalService.TryDelete(resultPath);
                if (!nativeFallbackStarted)
                {
                    _backgroundRemoval.ReportProgress(index + 1, export.ExportedObjects);
                }
            }
        }

        // After handing over to PowerPoint, the kept copy is discarded and
        // `CompleteNativeFallback` replaces the normal completion report.
        if (nativeFallbackStarted)
        {
            BackgroundRemovalService.TryDelete(imageEffectsSourcePath);
            _backgroundRemoval.CompleteNativeFallback();
            return;
        }

        // Syncing only happens when something was inserted and a copy of the last result still
        // exists.
        if (insertedCount > 0 && File.Exists(imageEffectsSourcePath))
        {
            try
            {
                // The placement is stored only when it has bounds and is not locked; otherwise the
                // previous `_imageEffectsPlacement` is kept. Crop offsets and geometry are cleared
                // first, so the snapshot carries bounds only for the result image.
                var placement = _pptFeatures.CapturePicturePlacement();
                if (placement.HasBounds && !placement.IsLocked)
                {
                    placement.HasCropOffsets = false;
                    placement.HasCropGeometry = false;
                    _imageEffectsPlacement = placement.SnapshotForInsert();
                }
                await _imageEffects.LoadSourceAsync(
                    imageEffectsSourcePath,
                    ImageEffectParameters.Default,
                    "通用扣图透明结果.png").ConfigureAwait(true);
                // The flag follows `HasLoadedSource`, so a load that did not take leaves it false
                // and no status is shown.
                _imageEffectsHasSyncedBackgroundResult = _imageEffects.HasLoadedSource;
                if (_imageEffectsHasSyncedBackgroundResult)
                {
                    _imageEffects.ReportStatus("通用扣图透明结果已同步，可在图片处理中继续编辑");
                }
            }
            catch (Exception exception)
            {
                // A sync failure is added to the error list, but the inserted count stays as it
                // is.
                failures.Add("已插入 PPT，但同步到图片处理失败：" + exception.Message);
            }
        }

        // Only the first three failures are joined into the error text; for example, five failures
        // show the first three.
        var error = failures.Count == 0
            ? string.Empty
            : string.Join("；", failures.Take(3));
        _backgroundRemoval.Complete(export.ExportedObjects, insertedCount, error);
        if (insertedCount > 0)
        {
            try
            {
                // Shown only when the tray icon exists. Any exception is swallowed, so a
                // notification problem cannot affect the completed result.
                _trayIconValue?.ShowBalloonTip(
                    1800,
                    "演示云帆 PPT 插件",
                    "通用扣图完成：已插入 PPT " + insertedCount + " 张透明图片",
                    ToolTipIcon.Info);
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// As `async void`, this cannot be awaited by callers. The loop's `finally` guarantees
    /// `CompleteExtraction` and token cleanup run even when an exception escapes.
    /// </summary>
    private async void ProcessPptOcrAsync(string scopeRaw)
    {
        // The state is read once. A busy client stops here with only a status message, so no
        // second run starts.
        var initialState = _baiduOcr.GetClientState();
        if (initialState.Busy)
        {
            SetStatus("图文提取：已有任务正在运行");
            return;
        }
        if (!EnsurePowerPointReady("图文提取", markReady: true))
        {
            _baiduOcr.ReportError("未连接到 PowerPoint");
            return;
        }
        if (!initialState.Configured)
        {
            _baiduOcr.ReportError("服务暂不可用，请稍后重试");
            return;
        }

        // `RefreshImageTextStyleContext` runs before scanning, so insertion later uses the current
        // style context.
        var scope = OcrWorkflowLogic.ParseScope(scopeRaw);
        RefreshImageTextStyleContext();
        var scan = _pptFeatures.ScanOcrTargets(scope);
        if (!string.IsNullOrWhiteSpace(scan.Error))
        {
            _baiduOcr.ReportError(scan.Error);
            return;
        }
        // The empty-result message depends on scope: selected pictures, selected slides, or
        // otherwise the whole presentation.
        if (scan.Targets.Count == 0)
        {
            _baiduOcr.ReportError(scope switch
            {
                OcrScope.SelectedPictures => "请先在 PPT 中选中一张或多张图片",
                OcrScope.SelectedSlides => "选中的页面没有可识别图片",
                _ => "当前演示文稿没有可识别图片"
            });
            return;
        }

        // The scope is saved only once targets exist, so a failed attempt does not change the
        // stored choice.
        _settings.ImageTextExtract.LastScope = OcrWorkflowLogic.ScopeKey(scope);
        RequestSettingsSave();
        try
        {
            // The previous run's source is disposed, and any exception from disposing is ignored.
            // The new source is linked to the pause token, so either a pause or an
            // extraction-specific cancel stops the loop.
            _ocrCancellationTokenSource?.Dispose();
        }
        catch
        {
        }
        _ocrCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            _pauseCancellationTokenSource.Token);
        // A local copy lets the `finally` check whether the field still belongs to this run.
        var cancellationTokenSource = _ocrCancellationTokenSource;

        _baiduOcr.BeginExtraction(OcrWorkflowLogic.ScopeKey(scope), scan.Targets.Count);
        // Every finished picture increments `completedPictures` plus either `processedPictures` or
        // `failedPictures`. For example, with three targets where one export fails, one
        // recognition fails and one inserts four blocks, the counts end as completed 3, processed
        // 1, failed 2, inserted 4.
        var processedPictures = 0;
        var failedPictures = 0;
        var completedPictures = 0;
        var insertedTextBlocks = 0;
        var failures = new List<string>();
        var cancelled = false;
        try
        {
            foreach (var target in scan.Targets)
            {
                // Cancellation is checked before each target. Progress is then reported with the
                // current counts and the slide about to be handled.
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                _baiduOcr.ReportProgress(
                    completedPictures,
                    scan.Targets.Count,
                    processedPictures,
                    failedPictures,
                    insertedTextBlocks,
                    target.SlideIndex,
                    failures);

                // A failed export counts as both failed and completed and is reported immediately,
                // without recognition. If `Error` is null, a default message is used.
                var export = _pptFeatures.ExportOcrTarget(target, _baiduOcr.TempDirectory);
                if (export.Sources.Count == 0)
                {
                    failedPictures += 1;
                    completedPictures += 1;
                    failures.Add(FormatOcrFailure(target, export.Error ?? "图片导出失败"));
                    _baiduOcr.ReportProgress(
                        completedPictures,
                        scan.Targets.Count,
                        processedPictures,
                        failedPictures,
                        insertedTextBlocks,
                        target.SlideIndex,
                        failures);
                    continue;
                }

                // Only the first exported source of a target is recognised and used for placement.
                var source = export.Sources[0];
                try
                {
                    // The retry helper can signal cancellation either through `Cancelled` or by
                    // throwing; both paths end the loop.
                    var result = await RecognizeOcrWithRetryAsync(
                        source.FilePath,
                        cancellationTokenSource.Token).ConfigureAwait(true);
                    if (result.Cancelled)
                    {
                        cancelled = true;
                        break;
                    }
                    if (!result.Success)
                    {
                        failedPictures += 1;
                        failures.Add(FormatOcrFailure(target, result.Error));
                    }
                    else
                    {
                        // A picture counts as failed if insertion reports an error or any failed
                        // block. In that case its inserted blocks are not added to
                        // `insertedTextBlocks`.
                        var placements = BuildOcrPlacements(source, result.Blocks);
                        var insert = _pptFeatures.InsertOcrTextBoxesForSource(source, placements);
                        if (!string.IsNullOrWhiteSpace(insert.Error) || insert.FailedTextBlocks > 0)
                        {
                            failedPictures += 1;
                            failures.Add(FormatOcrFailure(target, string.IsNullOrWhiteSpace(insert.Error) ? "文本框创建失败" : insert.Error));
                        }
                        else
                        {
                            processedPictures += 1;
                            insertedTextBlocks += insert.InsertedTextBlocks;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception exception)
                {
                    failedPictures += 1;
                    failures.Add(FormatOcrFailure(target, exception.Message));
                }
                finally
                {
                    // The exported image is deleted on every path, including `break`.
                    BackgroundRemovalService.TryDelete(source.FilePath);
                }

                // Reached only when the picture was not cancelled, so a cancelled picture is not
                // counted as completed.
                completedPictures += 1;
                _baiduOcr.ReportProgress(
                    completedPictures,
                    scan.Targets.Count,
                    processedPictures,
                    failedPictures,
                    insertedTextBlocks,
                    target.SlideIndex,
                    failures);
                // Yields between pictures so the form's message loop can process input and
                // repaint.
                await Task.Yield();
            }
        }
        finally
        {
            // Completion is always reported. The run counts as cancelled if either the loop saw
            // cancellation or the token was cancelled by the end.
            _baiduOcr.CompleteExtraction(
                scan.Targets.Count,
                processedPictures,
                failedPictures,
                insertedTextBlocks,
                failures,
                cancelled || cancellationTokenSource.IsCancellationRequested);
            // The field is cleared and disposed only if it still holds this run's source. A source
            // that has since replaced it belongs to another run and is left alone.
            if (ReferenceEquals(_ocrCancellationTokenSource, cancellationTokenSource))
            {
                _ocrCancellationTokenSource = null;
                cancellationTokenSource.Dispose();
            }
        }
    }
}
