/*
 * Routes presentation-editing features either to an in-process PowerPointService or to an add-in
 * running inside the presentation host, which is reached over a named pipe. Each public method
 * checks the _useRpc flag fixed at construction. It then either calls the matching local method or
 * sends a named operation with an anonymous argument object through TryRequest. TryRequest opens a
 * fresh pipe connection per call, writes one request line tagged with a new id, reads one reply
 * line under a timeout, and turns every failure into a localized error message. Request returns a
 * caller-chosen fallback on failure, while RequestOrLocal, used by the animation timeline calls,
 * reruns the operation on the local service instead.
 */
using AlvoMex.Transfer;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;

namespace SyvaRix.Services;

/// <summary>
/// Holds no mutable state: every field is set once in the constructor, so one instance serves any
/// number of calls, each on its own pipe connection.
/// </summary>
internal sealed class PowerPointFeatureBridgeClient
{
    /// <summary>
    /// Chosen once; decides for almost every public method whether the work runs through the local
    /// service or through the add-in pipe.
    /// </summary>
    private readonly bool _useRpc;
    /// <summary>
    /// Used on the non-RPC path and, for animation timeline operations, as the fallback when the
    /// RPC attempt fails.
    /// </summary>
    private readonly PowerPointService _local;
    private readonly AlvoMex.Presentation.PresentationHostKind _hostKind;
    /// <summary>
    /// Zero, the optional default, leaves the host unbound; TryRequest refuses to send anything
    /// while this is zero or negative.
    /// </summary>
    private readonly int _hostProcessId;
    /// <summary>
    /// Empty when the host lookup fails, which makes every TryRequest fail at once with the binding
    /// error instead of attempting a connection.
    /// </summary>
    private readonly string _pipeName;
    /// <summary>
    /// Used only by Connect for a liveness ping; feature requests go through the pipe named in
    /// _pipeName instead.
    /// </summary>
    private readonly TorbetraAddInBridgeClient _addInBridge;
    internal PowerPointFeatureBridgeClient(bool useRpc, PowerPointService local, AlvoMex.Presentation.PresentationHostKind hostKind = AlvoMex.Presentation.PresentationHostKind.PowerPoint, int hostProcessId = 0)
    {
        _useRpc = useRpc;
        _local = local;
        // Maps the enum's zero value to the PowerPoint kind, so an unset kind coming from
        // elsewhere binds like the optional default.
        _hostKind = hostKind == default ? AlvoMex.Presentation.PresentationHostKind.PowerPoint : hostKind;
        _hostProcessId = hostProcessId;
        // Resolved once from host kind and process id; since the field is readonly, a changed
        // binding needs a new instance.
        _pipeName = AlvoMex.Presentation.PresentationHosts.TryGetInstancePipeName(_hostKind, _hostProcessId, out var pipeName)
            ? pipeName
            : string.Empty;
        // Built for the same host kind and process id as the pipe binding above.
        _addInBridge = new TorbetraAddInBridgeClient(_hostKind, _hostProcessId);
    }

    /// <summary>
    /// Exposes the mode chosen at construction; it never changes afterward.
    /// </summary>
    internal bool UsesRpc => _useRpc;

    /// <summary>
    /// On the RPC path createIfMissing has no effect; success is whatever the add-in bridge ping
    /// reports, with 120 passed as its argument.
    /// </summary>
    public bool Connect(bool createIfMissing = false)
    {
        if (!_useRpc)
        {
            return _local.Connect(createIfMissing);
        }

        return _addInBridge.Ping(120);
    }

    public bool ToggleBoundlessTaskPane()
    {
        // Discards the error text and returns only whether the add-in confirmed the change.
        return TryToggleBoundlessTaskPane(out _);
    }

    /// <summary>
    /// Does not check _useRpc and always goes over the pipe, so in local mode it fails with the
    /// binding or connection error unless a host pipe was resolved.
    /// </summary>
    public bool TryToggleBoundlessTaskPane(out string error)
    {
        const string requestUiAction = "setBoundlessTaskPaneVisibility";
        // The request always asks for visibility true; no request with false is sent from here.
        bool requestValue = true;
        // The timestamp sent is 4.5 seconds after the current UTC time, in ticks: one tick is 100
        // ns, so now plus 45,000,000 ticks. The connection gets 1.5 s and the reply 5 s.
        bool ok = TryRequest<bool>(
            requestUiAction,
            new
            {
                value = requestValue,
                requestedAtUtcTicks = DateTime.UtcNow.AddMilliseconds(4500d).Ticks
            },
            false,
            out var result,
            out error,
            timeoutMs: 1500,
            responseTimeoutMs: 5000);
        if (!ok)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                error = UnavailableError;
            }
            return false;
        }

        // A false payload, or a null one mapped to the false fallback, means the add-in replied
        // but did not switch the pane, which gets its own message distinct from the transport
        // errors.
        if (result)
        {
            return true;
        }

        error = "PowerPoint 加载项未能切换演示无界面板";
        return false;
    }

    /// <summary>
    /// On RPC failure callers get an empty placement object rather than null.
    /// </summary>
    public PptPicturePlacement CapturePicturePlacement()
    {
        return _useRpc ? Request("capturePicturePlacement", new { }, new PptPicturePlacement()) : _local.CapturePicturePlacement();
    }

    /// <summary>
    /// The anonymous object's property names are what CreateRequest receives as argument names, so
    /// renaming a parameter here renames the field sent.
    /// </summary>
    public PptImageExportResult ExportSelectedShapesAsImages(string directory)
    {
        return _useRpc
            ? Request("exportSelectedShapesAsImages", new { directory }, new PptImageExportResult())
            : _local.ExportSelectedShapesAsImages(directory);
    }

    public PptImageExportResult ExportSelectedPictureAsImage(string directory)
    {
        return _useRpc
            ? Request("exportSelectedPictureAsImage", new { directory }, new PptImageExportResult())
            : _local.ExportSelectedPictureAsImage(directory);
    }

    public PptImageExportResult ExportCurrentSlidePicturesAsImages(string directory)
    {
        return _useRpc
            ? Request("exportCurrentSlidePicturesAsImages", new { directory }, new PptImageExportResult())
            : _local.ExportCurrentSlidePicturesAsImages(directory);
    }

    /// <summary>
    /// placement may be null and is passed through unchanged in both modes.
    /// </summary>
    public PptImageInsertResult InsertOrReplacePicture(string imagePath, PptPicturePlacement? placement)
    {
        return _useRpc
            ? Request("insertOrReplacePicture", new { imagePath, placement }, FailedImageInsert())
            : _local.InsertOrReplacePicture(imagePath, placement);
    }

    public PptImageInsertResult InsertPictureOnCurrentSlide(string imagePath)
    {
        // Same fallback as the replace call: a new failed result carrying UnavailableError.
        return _useRpc ? Request("insertPictureOnCurrentSlide", new { imagePath }, FailedImageInsert()) : _local.InsertPictureOnCurrentSlide(imagePath);
    }

    public PptBackgroundRemovalExportResult ExportSelectedShapesForBackgroundRemoval(string directory)
    {
        return _useRpc
            ? Request("exportSelectedShapesForBackgroundRemoval", new { directory }, new PptBackgroundRemovalExportResult())
            : _local.ExportSelectedShapesForBackgroundRemoval(directory);
    }

    public PptBackgroundRemovalInsertResult InsertBackgroundRemovalResult(PptBackgroundRemovalSource source, string resultPath)
    {
        // Unlike the export calls, the RPC fallback here carries UnavailableError, so a failed
        // insert reports a message rather than an empty result.
        return _useRpc
            ? Request("insertBackgroundRemovalResult", new { source, resultPath }, new PptBackgroundRemovalInsertResult { Error = UnavailableError })
            : _local.InsertBackgroundRemovalResult(source, resultPath);
    }

    public bool TryStartNativeBackgroundRemoval()
    {
        // Reports false on RPC failure, the same value as a refusal by the add-in.
        return _useRpc ? Request("tryStartNativeBackgroundRemoval", new { }, false) : _local.TryStartNativeBackgroundRemoval();
    }

    public PptOcrScanResult ScanOcrTargets(OcrScope scope)
    {
        // The scope enum travels as its integer value; the fallback keeps the requested scope so
        // the caller still sees which scope failed.
        return _useRpc
            ? Request("scanOcrTargets", new { scope = (int)scope }, new PptOcrScanResult { Scope = scope, Error = UnavailableError })
            : _local.ScanOcrTargets(scope);
    }

    public PptOcrExportResult ExportOcrTarget(PptOcrTarget target, string directory)
    {
        return _useRpc
            ? Request("exportOcrTarget", new { target, directory }, new PptOcrExportResult { Error = UnavailableError })
            : _local.ExportOcrTarget(target, directory);
    }

    public PptOcrInsertResult InsertOcrTextBoxesForSource(PptOcrImageSource source, IReadOnlyList<PptOcrTextPlacement> placements)
    {
        return _useRpc
            ? Request("insertOcrTextBoxesForSource", new { source, placements }, new PptOcrInsertResult { Error = UnavailableError })
            : _local.InsertOcrTextBoxesForSource(source, placements);
    }

    public ThemeFontDefaults GetThemeFontDefaults()
    {
        // Discards the error text; any failure yields default-constructed fonts.
        return TryGetThemeFontDefaults(out var fonts, out _) ? fonts : new ThemeFontDefaults();
    }

    public bool TryGetThemeFontDefaults(out ThemeFontDefaults fonts, out string error)
    {
        if (!_useRpc)
        {
            // The local path checks the connection without creating a presentation before reading,
            // and any exception from the local service becomes a false result with a fixed
            // message.
            try
            {
                if (!_local.Connect(false))
                {
                    fonts = new ThemeFontDefaults();
                    error = "未连接到当前 PowerPoint 演示文稿";
                    return false;
                }

                fonts = _local.GetThemeFontDefaults();
                error = string.Empty;
                return true;
            }
            catch
            {
                fonts = new ThemeFontDefaults();
                error = "读取当前演示文稿主题字体失败";
                return false;
            }
        }

        // Unlike Request, TryRequest passes the transport or add-in error back to the caller.
        return TryRequest("getThemeFontDefaults", new { }, new ThemeFontDefaults(), out fonts, out error, timeoutMs: 1500, responseTimeoutMs: 5000);
    }

    public Dictionary<int, int> GetThemeColors()
    {
        return TryGetThemeColors(out var colors, out _) ? colors : new Dictionary<int, int>();
    }

    public bool TryGetThemeColors(out Dictionary<int, int> colors, out string error)
    {
        if (!_useRpc)
        {
            // No Connect check here; an empty color map counts as failure. Zero entries gives
            // false with the not-read message, one or more entries gives true with an empty error.
            try
            {
                colors = _local.GetThemeColors();
                error = colors.Count > 0 ? string.Empty : "未读取到当前演示文稿的主题颜色";
                return colors.Count > 0;
            }
            catch
            {
                colors = new Dictionary<int, int>();
                error = "读取当前演示文稿主题颜色失败";
                return false;
            }
        }

        // Over RPC, an empty map returned by the add-in counts as success, unlike the local path.
        return TryRequest("getThemeColors", new { }, new Dictionary<int, int>(), out colors, out error, timeoutMs: 1500, responseTimeoutMs: 5000);
    }

    public int? ReadSelectedObjectColor()
    {
        // null means either that no color was read or that the request failed; over RPC the two
        // cases look the same.
        return _useRpc ? Request<int?>("readSelectedObjectColor", new { }, null) : _local.ReadSelectedObjectColor();
    }

    public List<string> ScanFonts()
    {
        return TryScanFonts(out var fonts, out _) ? fonts : new List<string>();
    }

    public bool TryScanFonts(out List<string> fonts, out string error)
    {
        if (!_useRpc)
        {
            try
            {
                if (!_local.Connect(false))
                {
                    fonts = new List<string>();
                    error = "未连接到当前 PowerPoint 演示文稿";
                    return false;
                }

                fonts = _local.ScanFonts();
                error = string.Empty;
                return true;
            }
            catch
            {
                fonts = new List<string>();
                error = "读取当前演示文稿字体失败";
                return false;
            }
        }

        // Allows 30 s for the reply, against 5 s for the theme reads above.
        return TryRequest("scanFonts", new { }, new List<string>(), out fonts, out error, timeoutMs: 1500, responseTimeoutMs: 30000);
    }

    public List<FontUsageInfo> ScanFontUsage()
    {
        return TryScanFontUsage(out var fonts, out _) ? fonts : new List<FontUsageInfo>();
    }

    public bool TryScanFontUsage(out List<FontUsageInfo> fonts, out string error)
    {
        if (!_useRpc)
        {
            try
            {
                if (!_local.Connect(false))
                {
                    fonts = new List<FontUsageInfo>();
                    error = "未连接到当前 PowerPoint 演示文稿";
                    return false;
                }

                fonts = _local.ScanFontUsage();
                error = string.Empty;
                return true;
            }
            catch
            {
                fonts = new List<FontUsageInfo>();
                error = "读取当前演示文稿字体与字重失败";
                return false;
            }
        }

        // Same 30 s reply limit as the font-name scan.
        return TryRequest("scanFontUsage", new { }, new List<FontUsageInfo>(), out fonts, out error, timeoutMs: 1500, responseTimeoutMs: 30000);
    }

    public ThemeApplyResult ApplyThemeColors(Dictionary<int, int> themeColorMap, bool replaceSameRgb, bool unifyPresentation, bool deleteUnusedMasters)
    {
        // On RPC failure an empty ThemeApplyResult is returned without an error message.
        return _useRpc
            ? Request("applyThemeColors", new { themeColorMap, replaceSameRgb, unifyPresentation, deleteUnusedMasters }, new ThemeApplyResult())
            : _local.ApplyThemeColors(themeColorMap, replaceSameRgb, unifyPresentation, deleteUnusedMasters);
    }

    public FontApplyResult ApplyFontPresetToSelection(string zhFont, string enFont, ISet<string>? protectedFonts)
    {
        return _useRpc
            ? Request("applyFontPresetToSelection", new { zhFont, enFont, protectedFonts }, new FontApplyResult())
            : _local.ApplyFontPresetToSelection(zhFont, enFont, protectedFonts);
    }

    public FontApplyResult ApplyFontPresetToDocument(string zhFont, string enFont, ISet<string>? protectedFonts)
    {
        return _useRpc
            ? Request("applyFontPresetToDocument", new { zhFont, enFont, protectedFonts }, new FontApplyResult())
            : _local.ApplyFontPresetToDocument(zhFont, enFont, protectedFonts);
    }

    public FontApplyResult ApplyFontPresetToCurrentSlide(string zhFont, string enFont, ISet<string>? protectedFonts)
    {
        return _useRpc
            ? Request("applyFontPresetToCurrentSlide", new { zhFont, enFont, protectedFonts }, new FontApplyResult())
            : _local.ApplyFontPresetToCurrentSlide(zhFont, enFont, protectedFonts);
    }

    public PresentationFontReplaceResult ApplyThemeFontsToPresentation(PresentationFontReplaceRequest request)
    {
        // Uses a 180 s connect timeout and a 120 s reply timeout, the longest connect limit of any
        // call here; the fallback carries UnavailableError.
        return _useRpc
            ? Request("applyThemeFontsToPresentation", new { request }, new PresentationFontReplaceResult { Error = UnavailableError }, timeoutMs: 180000, responseTimeoutMs: 120000)
            : _local.ApplyThemeFontsToPresentation(request);
    }

    public UniformSizeResult UniformSize(string mode)
    {
        return _useRpc ? Request("uniformSize", new { mode }, new UniformSizeResult()) : _local.UniformSize(mode);
    }

    public CropExtraResult CropSelectedShapesToSlide()
    {
        return _useRpc ? Request("cropSelectedShapesToSlide", new { }, new CropExtraResult()) : _local.CropSelectedShapesToSlide();
    }

    public SlideSnapshotResult CopyCurrentSlideSnapshotToClipboard()
    {
        return _useRpc ? Request("copyCurrentSlideSnapshotToClipboard", new { }, new SlideSnapshotResult { Error = UnavailableError }) : _local.CopyCurrentSlideSnapshotToClipboard();
    }

    public void SwapObjects()
    {
        if (_useRpc)
        {
            // The add-in's boolean reply is discarded, so a failed swap over RPC goes unnoticed by
            // the caller.
            Request("swapObjects", new { }, false);
            return;
        }

        _local.SwapObjects();
    }

    public TextSplitResult SplitSelectedTextBoxes(TextSplitMode mode)
    {
        // The split mode is sent as its integer value.
        return _useRpc ? Request("splitSelectedTextBoxes", new { mode = (int)mode }, new TextSplitResult()) : _local.SplitSelectedTextBoxes(mode);
    }

    public VisibilityResult HideSelection()
    {
        // The fallback records the mode name so the caller can still tell which action failed, but
        // it carries no error text.
        return _useRpc ? Request("hideSelection", new { }, new VisibilityResult { Mode = "hide" }) : _local.HideSelection();
    }

    public VisibilityResult ShowAllOnCurrentSlide()
    {
        return _useRpc ? Request("showAllOnCurrentSlide", new { }, new VisibilityResult { Mode = "showAll" }) : _local.ShowAllOnCurrentSlide();
    }

    public bool IsTextEditing()
    {
        // The fallback is true, so when the add-in cannot be reached this reports that text
        // editing is in progress.
        return _useRpc ? Request("isTextEditing", new { }, true) : _local.IsTextEditing();
    }

    public TextBoxSelectionFilterResult SelectTextBoxesFromSelection()
    {
        return _useRpc ? Request("selectTextBoxesFromSelection", new { }, new TextBoxSelectionFilterResult()) : _local.SelectTextBoxesFromSelection();
    }

    public ThemeFillResult ApplyThemeFillToSelection(string slotKey, bool cycleBrightness, bool contextAware = false)
    {
        // The fallback echoes slotKey so the caller can tell which slot the failed request
        // targeted.
        return _useRpc
            ? Request("applyThemeFillToSelection", new { slotKey, cycleBrightness, contextAware }, new ThemeFillResult { SlotKey = slotKey })
            : _local.ApplyThemeFillToSelection(slotKey, cycleBrightness, contextAware);
    }

    public ThemeFillResult ApplyThemeTextColorToSelection(string slotKey)
    {
        return _useRpc
            ? Request("applyThemeTextColorToSelection", new { slotKey }, new ThemeFillResult { SlotKey = slotKey })
            : _local.ApplyThemeTextColorToSelection(slotKey);
    }

    public ThemeFillResult ApplyRgbColorToSelection(Color color, float opacity, bool contextAware = true)
    {
        // Color is sent as its packed 32-bit ARGB integer, e.g. opaque red as 0xFFFF0000, while
        // the local path receives the Color itself.
        return _useRpc
            ? Request("applyRgbColorToSelection", new { color = color.ToArgb(), opacity, contextAware }, new ThemeFillResult())
            : _local.ApplyRgbColorToSelection(color, opacity, contextAware);
    }

    public ThemeFillResult ApplyRgbTextColorToSelection(Color color, float opacity)
    {
        return _useRpc
            ? Request("applyRgbTextColorToSelection", new { color = color.ToArgb(), opacity }, new ThemeFillResult())
            : _local.ApplyRgbTextColorToSelection(color, opacity);
    }

    public bool HasEyedropperTargetSelection()
    {
        return _useRpc ? Request("hasEyedropperTargetSelection", new { }, false) : _local.HasEyedropperTargetSelection();
    }

    public bool StartNewUndoEntry()
    {
        // false on RPC failure, indistinguishable from the add-in declining.
        return _useRpc ? Request("startNewUndoEntry", new { }, false) : _local.StartNewUndoEntry();
    }

    public bool ExecuteNativeDrawingTool(string tool)
    {
        return _useRpc ? Request("executeNativeDrawingTool", new { tool }, false) : _local.ExecuteNativeDrawingTool(tool);
    }

    public AnimationTimelineState GetAnimationTimeline()
    {
        // Animation calls use RequestOrLocal with a 500 ms connect limit: a failed RPC attempt
        // falls back to running the same operation on the local service.
        return _useRpc
            ? RequestOrLocal(
                "getAnimationTimeline",
                new { },
                _local.GetAnimationTimeline,
                new AnimationTimelineState { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.GetAnimationTimeline();
    }

    public AnimationTimelineMutationResult UpdateAnimationTimelineEffect(AnimationTimelineEffectUpdate request)
    {
        // The lambda captures request, so the local fallback gets the same input that was sent.
        return _useRpc
            ? RequestOrLocal(
                "updateAnimationTimelineEffect",
                new { request },
                () => _local.UpdateAnimationTimelineEffect(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.UpdateAnimationTimelineEffect(request);
    }

    public AnimationTimelineMutationResult ReorderAnimationTimelineEffect(AnimationTimelineReorderRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "reorderAnimationTimelineEffect",
                new { request },
                () => _local.ReorderAnimationTimelineEffect(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.ReorderAnimationTimelineEffect(request);
    }

    public AnimationTimelineMutationResult ArrangeAnimationTimelineEffects(AnimationTimelineBatchTimingRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "arrangeAnimationTimelineEffects",
                new { request },
                () => _local.ArrangeAnimationTimelineEffects(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.ArrangeAnimationTimelineEffects(request);
    }

    public AnimationTimelineMutationResult TransformAnimationTimelineEffects(AnimationTimelineBatchTransformRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "transformAnimationTimelineEffects",
                new { request },
                () => _local.TransformAnimationTimelineEffects(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.TransformAnimationTimelineEffects(request);
    }

    public AnimationTimelineMutationResult DeleteAnimationTimelineEffects(AnimationTimelineEffectSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "deleteAnimationTimelineEffects",
                new { request },
                () => _local.DeleteAnimationTimelineEffects(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.DeleteAnimationTimelineEffects(request);
    }

    public AnimationTimelineCommandResult AutoArrangeAnimationTimelineLayers()
    {
        // Uses a default-constructed selection request when none is supplied.
        return AutoArrangeAnimationTimelineLayers(new AnimationTimelineEffectSelectionRequest());
    }

    public AnimationTimelineCommandResult AutoArrangeAnimationTimelineLayers(AnimationTimelineEffectSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "autoArrangeAnimationTimelineLayers",
                new { request },
                () => _local.AutoArrangeAnimationTimelineLayers(request),
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.AutoArrangeAnimationTimelineLayers(request);
    }

    public AnimationTimelineMutationResult RenameAnimationTimelineShape(AnimationTimelineRenameRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "renameAnimationTimelineShape",
                new { request },
                () => _local.RenameAnimationTimelineShape(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.RenameAnimationTimelineShape(request);
    }

    public AnimationTimelineMutationResult SelectAnimationTimelineShape(int shapeId)
    {
        return _useRpc
            ? RequestOrLocal(
                "selectAnimationTimelineShape",
                new { shapeId },
                () => _local.SelectAnimationTimelineShape(shapeId),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.SelectAnimationTimelineShape(shapeId);
    }

    public AnimationTimelineMutationResult SelectAnimationTimelineShapes(AnimationTimelineShapeSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "selectAnimationTimelineShapes",
                new { request },
                () => _local.SelectAnimationTimelineShapes(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.SelectAnimationTimelineShapes(request);
    }

    public AnimationTimelineLayerPaneState GetAnimationTimelineLayerPane()
    {
        return _useRpc
            ? RequestOrLocal(
                "getAnimationTimelineLayerPane",
                new { },
                _local.GetAnimationTimelineLayerPane,
                new AnimationTimelineLayerPaneState { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.GetAnimationTimelineLayerPane();
    }

    public AnimationTimelineCommandResult SelectAnimationTimelineLayerShapes(
        AnimationTimelineShapeSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "selectAnimationTimelineLayerShapes",
                new { request },
                () => _local.SelectAnimationTimelineLayerShapes(request),
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.SelectAnimationTimelineLayerShapes(request);
    }

    public AnimationTimelineLayerMutationResult ReorderAnimationTimelineLayers(
        AnimationTimelineLayerReorderRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "reorderAnimationTimelineLayers",
                new { request },
                () => _local.ReorderAnimationTimelineLayers(request),
                new AnimationTimelineLayerMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.ReorderAnimationTimelineLayers(request);
    }

    public AnimationTimelineLayerMutationResult BatchRenameAnimationTimelineLayers(
        AnimationTimelineLayerBatchRenameRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "batchRenameAnimationTimelineLayers",
                new { request },
                () => _local.BatchRenameAnimationTimelineLayers(request),
                new AnimationTimelineLayerMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.BatchRenameAnimationTimelineLayers(request);
    }

    public AnimationTimelineCommandResult PreviewAnimationTimelineEffect(int effectIndex)
    {
        return _useRpc
            ? RequestOrLocal(
                "previewAnimationTimelineEffect",
                new { effectIndex },
                () => _local.PreviewAnimationTimelineEffect(effectIndex),
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.PreviewAnimationTimelineEffect(effectIndex);
    }

    public AnimationTimelineCommandResult PreviewAnimationTimelineSlide()
    {
        return _useRpc
            ? RequestOrLocal(
                "previewAnimationTimelineSlide",
                new { },
                _local.PreviewAnimationTimelineSlide,
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.PreviewAnimationTimelineSlide();
    }

    public AnimationTimelineCommandResult PreviewAnimationTimeline()
    {
        // Alias that previews the whole current slide, not a single effect.
        return PreviewAnimationTimelineSlide();
    }

    public AnimationTimelineCommandResult OpenNativeAnimationPane()
    {
        return _useRpc
            ? RequestOrLocal(
                "openNativeAnimationPane",
                new { },
                _local.OpenNativeAnimationPane,
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.OpenNativeAnimationPane();
    }

    public AnimationDocumentLibraryState ScanDocumentAnimationLibrary()
    {
        // The reply limit is 4 s here, 1 s less than the other animation calls.
        return _useRpc
            ? RequestOrLocal(
                "scanDocumentAnimationLibrary",
                new { },
                _local.ScanDocumentAnimationLibrary,
                new AnimationDocumentLibraryState { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 4000)
            : _local.ScanDocumentAnimationLibrary();
    }

    public AnimationTimelineMutationResult CopySelectedAnimations()
    {
        // Uses a default-constructed selection request, as the paste overload does.
        return CopySelectedAnimations(new AnimationTimelineEffectSelectionRequest());
    }

    public AnimationTimelineMutationResult CopySelectedAnimations(AnimationTimelineEffectSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "copySelectedAnimations",
                new { request },
                () => _local.CopySelectedAnimations(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.CopySelectedAnimations(request);
    }

    public AnimationTimelineMutationResult PasteCopiedAnimations()
    {
        return PasteCopiedAnimations(new AnimationTimelineEffectSelectionRequest());
    }

    public AnimationTimelineMutationResult PasteCopiedAnimations(
        AnimationTimelineEffectSelectionRequest request)
    {
        return _useRpc
            ? RequestOrLocal(
                "pasteCopiedAnimations",
                new { request },
                () => _local.PasteCopiedAnimations(request),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.PasteCopiedAnimations(request);
    }

    public AnimationTimelineMutationResult ApplyAnimationPreset(AnimationLibraryPreset preset)
    {
        // Defaults to the replace mode.
        return ApplyAnimationPreset(preset, "replace");
    }

    public AnimationTimelineMutationResult ApplyAnimationPreset(
        AnimationLibraryPreset preset,
        string applyMode)
    {
        // Normalizing once gives the RPC request and the local fallback the identical mode string.
        string normalizedMode = AnimationLibraryApplyModes.Normalize(applyMode);
        return _useRpc
            ? RequestOrLocal(
                "applyAnimationPreset",
                new { preset, applyMode = normalizedMode },
                () => _local.ApplyAnimationPreset(preset, normalizedMode),
                new AnimationTimelineMutationResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.ApplyAnimationPreset(preset, normalizedMode);
    }

    public AnimationTimelineCommandResult OpenAnimationSamplePresentation(string path)
    {
        return _useRpc
            ? RequestOrLocal(
                "openAnimationSamplePresentation",
                new { path },
                () => _local.OpenAnimationSamplePresentation(path),
                new AnimationTimelineCommandResult { Error = UnavailableError },
                timeoutMs: 500,
                responseTimeoutMs: 5000)
            : _local.OpenAnimationSamplePresentation(path);
    }

    /// <summary>
    /// Its text matches the message TryRequest uses when a timeout happens before the pipe
    /// connects.
    /// </summary>
    private static string UnavailableError => "PowerPoint 加载项未响应，请重启 PowerPoint 后重试";

    /// <summary>
    /// Returns a new object per call, so one caller changing its result does not affect later
    /// failures.
    /// </summary>
    private static PptImageInsertResult FailedImageInsert()
    {
        return new PptImageInsertResult { Error = UnavailableError };
    }

    /// <summary>
    /// The default limits are 1.5 s to connect and 120 s for the reply. The error text is dropped,
    /// and both failure and a null payload return fallback.
    /// </summary>
    private T Request<T>(string operation, object arguments, T fallback, int timeoutMs = 1500, int responseTimeoutMs = 120000)
    {
        return TryRequest(operation, arguments, fallback, out var result, out _, timeoutMs, responseTimeoutMs) ? result : fallback;
    }

    /// <summary>
    /// Two fallbacks: localFallback runs only when TryRequest returns false, while fallback is what
    /// a successful but null payload maps to.
    /// </summary>
    private T RequestOrLocal<T>(
        string operation,
        object arguments,
        Func<T> localFallback,
        T fallback,
        int timeoutMs = 1500,
        int responseTimeoutMs = 120000)
    {
        return TryRequest(
            operation,
            arguments,
            fallback,
            out var result,
            out _,
            timeoutMs,
            responseTimeoutMs)
            ? result
            : localFallback();
    }

    private bool TryRequest<T>(string operation, object arguments, T fallback, out T result, out string error, int timeoutMs = 1500, int responseTimeoutMs = 120000)
    {
        // A fresh 32-hex-digit id without hyphens is handed to TryReadResult so the reply can be
        // matched to this request.
        string id = Guid.NewGuid().ToString("N");
        string request = PowerPointRpcProtocol.CreateRequest(operation, id, arguments, _hostKind, _hostProcessId);
        // Outputs are set before any early return, so every exit leaves result at fallback unless
        // a reply is accepted.
        result = fallback;
        error = string.Empty;
        // Fails without touching the pipe when no host process or pipe name was bound, e.g. a
        // client built with the default hostProcessId of 0.
        if (_hostProcessId <= 0 || string.IsNullOrWhiteSpace(_pipeName))
        {
            error = "Presentation host process binding is unavailable.";
            return false;
        }

        // Records whether a TimeoutException came from connecting or from waiting for the reply,
        // which selects the message below.
        bool connected = false;
        try
        {
            // A new connection is opened and disposed for each request, so no pipe state carries
            // over between calls.
            using var client = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // Waits at least 20 ms, so a timeoutMs of 0 still gets a 20 ms attempt;
            // NamedPipeClientStream.Connect throws TimeoutException when the server does not
            // accept in time.
            client.Connect(Math.Max(20, timeoutMs));
            connected = true;
            // leaveOpen stops the reader and writer from closing the pipe when they are disposed;
            // the client's own using disposes it last, since using declarations dispose in reverse
            // order.
            using var reader = new StreamReader(client, Encoding.UTF8, false, 4096, leaveOpen: true);
            // UTF-8 without a byte-order mark keeps BOM bytes off the front of the request line.
            // AutoFlush sends the line before the read begins; without it the read would wait on a
            // request still in the buffer.
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(request);
            // Exactly one reply line is read; a null line from an ended stream is still handed to
            // TryReadResult to judge.
            string? line = ReadLineWithTimeout(reader, responseTimeoutMs);
            // The id, host kind and process id are passed so the reply can be checked against this
            // request and host.
            if (PowerPointRpcProtocol.TryReadResult<T>(line, id, _hostKind, _hostProcessId, out var payload, out error))
            {
                // A null payload counts as success but yields fallback, so callers never get null
                // when the fallback is non-null.
                result = payload is null ? fallback : payload;
                return true;
            }

            // The protocol's own error text is not kept: an empty error means an unreadable reply,
            // and any other text is replaced by a generic execution-failure message.
            error = string.IsNullOrWhiteSpace(error) ? "PowerPoint 加载项返回了无效响应" : "PowerPoint 加载项执行失败";
        }
        catch (TimeoutException)
        {
            // A timeout before connecting means nothing accepted the pipe connection; after
            // connecting, it means the reply did not arrive within responseTimeoutMs.
            error = connected ? "PowerPoint 加载项响应超时，请稍后重试" : "PowerPoint 加载项未响应，请重启 PowerPoint 后重试";
        }
        catch (IOException)
        {
            // IOException covers the pipe breaking mid-exchange, e.g. the other end closing the
            // connection during the write or read.
            error = "PowerPoint 加载项连接已中断，请重新读取";
        }
        catch
        {
            // Any other exception becomes a generic connect failure, so TryRequest reports errors
            // through its return value rather than throwing.
            error = "无法连接 PowerPoint 加载项，请重启 PowerPoint 后重试";
        }
        // Reached from every catch and from a rejected reply; the success path returns earlier.
        return false;
    }

    internal static string ReadLineWithTimeout(StreamReader reader, int timeoutMs)
    {
        // The token cancels after at least 20 ms; e.g. a 5000 ms limit cancels the pending read
        // five seconds after this line.
        using var cancellation = new System.Threading.CancellationTokenSource(Math.Max(20, timeoutMs));
        try
        {
            // Blocks the calling thread until a line arrives or the token fires; AsTask turns the
            // ValueTask into a Task so it can be waited on synchronously.
            return reader.ReadLineAsync(cancellation.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter turns only cancellations from this token into TimeoutException, which
            // TryRequest maps to the reply-timeout message because connected is already true.
            throw new TimeoutException("PowerPoint RPC response timed out.");
        }
    }
}
