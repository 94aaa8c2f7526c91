using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using AlvoMex.PptAddIn.Core;
using SyvaRix.Models;
using SyvaRix.Services;

namespace AlvoMex.PptAddIn.Bridge
{
    /// <summary>
    /// Answers the shell's powerPointRequest messages (protocol 2, PowerPointRpcProtocol in the
    /// shell): each operation runs on PowerPoint's UI thread through the one PowerPointService the
    /// add-in holds, and the reply is a powerPointResponse with payload {success, error, result}.
    /// Arguments arrive as the shell's System.Text.Json output and are read the same way, so the
    /// shell's request types round-trip; the reply is written with System.Text.Json too, which
    /// writes dictionaries with number keys and dates in forms the shell reads.
    /// </summary>
    internal sealed class PowerPointFeatureRpcExecutor
    {
        private const int ProtocolVersion = 2;
        private static readonly int HostProcessId = Process.GetCurrentProcess().Id;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        private readonly object powerPointApplication;
        private readonly Action<bool> setBoundlessTaskPaneVisibility;
        private readonly BoundlessExperimentalEntitlementGate entitlementGate;
        private readonly Dictionary<string, Func<JsonElement, object>> operations;
        private PowerPointService service;

        public PowerPointFeatureRpcExecutor(
            object powerPointApplication,
            Action<bool> setBoundlessTaskPaneVisibility,
            BoundlessExperimentalEntitlementGate entitlementGate)
        {
            this.powerPointApplication = powerPointApplication;
            this.setBoundlessTaskPaneVisibility = setBoundlessTaskPaneVisibility;
            this.entitlementGate = entitlementGate;
            operations = new Dictionary<string, Func<JsonElement, object>>(StringComparer.Ordinal)
            {
                { "setBoundlessTaskPaneVisibility", SetBoundlessTaskPaneVisibility },
                { "capturePicturePlacement", a => Service.CapturePicturePlacement() },
                { "exportSelectedShapesAsImages", a => Service.ExportSelectedShapesAsImages(Read<string>(a, "directory")) },
                { "exportSelectedPictureAsImage", a => Service.ExportSelectedPictureAsImage(Read<string>(a, "directory")) },
                { "exportCurrentSlidePicturesAsImages", a => Service.ExportCurrentSlidePicturesAsImages(Read<string>(a, "directory")) },
                { "insertOrReplacePicture", a => Service.InsertOrReplacePicture(Read<string>(a, "imagePath"), Read<PptPicturePlacement>(a, "placement")) },
                { "insertPictureOnCurrentSlide", a => Service.InsertPictureOnCurrentSlide(Read<string>(a, "imagePath")) },
                { "exportSelectedShapesForBackgroundRemoval", a => Service.ExportSelectedShapesForBackgroundRemoval(Read<string>(a, "directory")) },
                { "insertBackgroundRemovalResult", a => Service.InsertBackgroundRemovalResult(Read<PptBackgroundRemovalSource>(a, "source"), Read<string>(a, "resultPath")) },
                { "tryStartNativeBackgroundRemoval", a => Service.TryStartNativeBackgroundRemoval() },
                { "scanOcrTargets", a => Service.ScanOcrTargets((OcrScope)Read<int>(a, "scope")) },
                { "exportOcrTarget", a => Service.ExportOcrTarget(Read<PptOcrTarget>(a, "target"), Read<string>(a, "directory")) },
                { "insertOcrTextBoxesForSource", a => Service.InsertOcrTextBoxesForSource(Read<PptOcrImageSource>(a, "source"), Read<List<PptOcrTextPlacement>>(a, "placements")) },
                { "getThemeFontDefaults", a => Service.GetThemeFontDefaults() },
                { "getThemeColors", a => Service.GetThemeColors() },
                { "readSelectedObjectColor", a => Service.ReadSelectedObjectColor() },
                { "scanFonts", a => Service.ScanFonts() },
                { "scanFontUsage", a => Service.ScanFontUsage() },
                { "applyThemeColors", a => Service.ApplyThemeColors(Read<Dictionary<int, int>>(a, "themeColorMap"), Read<bool>(a, "replaceSameRgb"), Read<bool>(a, "unifyPresentation"), Read<bool>(a, "deleteUnusedMasters")) },
                { "applyFontPresetToSelection", a => Service.ApplyFontPresetToSelection(Read<string>(a, "zhFont"), Read<string>(a, "enFont"), Read<HashSet<string>>(a, "protectedFonts")) },
                { "applyFontPresetToDocument", a => Service.ApplyFontPresetToDocument(Read<string>(a, "zhFont"), Read<string>(a, "enFont"), Read<HashSet<string>>(a, "protectedFonts")) },
                { "applyFontPresetToCurrentSlide", a => Service.ApplyFontPresetToCurrentSlide(Read<string>(a, "zhFont"), Read<string>(a, "enFont"), Read<HashSet<string>>(a, "protectedFonts")) },
                { "applyThemeFontsToPresentation", a => Service.ApplyThemeFontsToPresentation(Read<PresentationFontReplaceRequest>(a, "request")) },
                { "uniformSize", a => Service.UniformSize(Read<string>(a, "mode")) },
                { "cropSelectedShapesToSlide", a => Service.CropSelectedShapesToSlide() },
                { "copyCurrentSlideSnapshotToClipboard", a => Service.CopyCurrentSlideSnapshotToClipboard() },
                { "swapObjects", a => { Service.SwapObjects(); return true; } },
                { "splitSelectedTextBoxes", a => Service.SplitSelectedTextBoxes((TextSplitMode)Read<int>(a, "mode")) },
                { "hideSelection", a => Service.HideSelection() },
                { "showAllOnCurrentSlide", a => Service.ShowAllOnCurrentSlide() },
                { "isTextEditing", a => Service.IsTextEditing() },
                { "selectTextBoxesFromSelection", a => Service.SelectTextBoxesFromSelection() },
                { "applyThemeFillToSelection", a => Service.ApplyThemeFillToSelection(Read<string>(a, "slotKey"), Read<bool>(a, "cycleBrightness"), Read<bool>(a, "contextAware")) },
                { "applyThemeTextColorToSelection", a => Service.ApplyThemeTextColorToSelection(Read<string>(a, "slotKey")) },
                { "applyRgbColorToSelection", a => Service.ApplyRgbColorToSelection(Color.FromArgb(Read<int>(a, "color")), Read<float>(a, "opacity"), Read<bool>(a, "contextAware")) },
                { "applyRgbTextColorToSelection", a => Service.ApplyRgbTextColorToSelection(Color.FromArgb(Read<int>(a, "color")), Read<float>(a, "opacity")) },
                { "hasEyedropperTargetSelection", a => Service.HasEyedropperTargetSelection() },
                { "startNewUndoEntry", a => Service.StartNewUndoEntry() },
                { "executeNativeDrawingTool", a => Service.ExecuteNativeDrawingTool(Read<string>(a, "tool")) },
                { "getAnimationTimeline", a => Service.GetAnimationTimeline() },
                { "updateAnimationTimelineEffect", a => Service.UpdateAnimationTimelineEffect(Read<AnimationTimelineEffectUpdate>(a, "request")) },
                { "reorderAnimationTimelineEffect", a => Service.ReorderAnimationTimelineEffect(Read<AnimationTimelineReorderRequest>(a, "request")) },
                { "arrangeAnimationTimelineEffects", a => Service.ArrangeAnimationTimelineEffects(Read<AnimationTimelineBatchTimingRequest>(a, "request")) },
                { "transformAnimationTimelineEffects", a => Service.TransformAnimationTimelineEffects(Read<AnimationTimelineBatchTransformRequest>(a, "request")) },
                { "deleteAnimationTimelineEffects", a => Service.DeleteAnimationTimelineEffects(Read<AnimationTimelineEffectSelectionRequest>(a, "request")) },
                { "autoArrangeAnimationTimelineLayers", a => Service.AutoArrangeAnimationTimelineLayers(Read<AnimationTimelineEffectSelectionRequest>(a, "request")) },
                { "renameAnimationTimelineShape", a => Service.RenameAnimationTimelineShape(Read<AnimationTimelineRenameRequest>(a, "request")) },
                { "selectAnimationTimelineShape", a => Service.SelectAnimationTimelineShape(Read<int>(a, "shapeId")) },
                { "selectAnimationTimelineShapes", a => Service.SelectAnimationTimelineShapes(Read<AnimationTimelineShapeSelectionRequest>(a, "request")) },
                { "getAnimationTimelineLayerPane", a => Service.GetAnimationTimelineLayerPane() },
                { "selectAnimationTimelineLayerShapes", a => Service.SelectAnimationTimelineLayerShapes(Read<AnimationTimelineShapeSelectionRequest>(a, "request")) },
                { "reorderAnimationTimelineLayers", a => Service.ReorderAnimationTimelineLayers(Read<AnimationTimelineLayerReorderRequest>(a, "request")) },
                { "batchRenameAnimationTimelineLayers", a => Service.BatchRenameAnimationTimelineLayers(Read<AnimationTimelineLayerBatchRenameRequest>(a, "request")) },
                { "previewAnimationTimelineEffect", a => Service.PreviewAnimationTimelineEffect(Read<int>(a, "effectIndex")) },
                { "previewAnimationTimelineSlide", a => Service.PreviewAnimationTimelineSlide() },
                { "openNativeAnimationPane", a => Service.OpenNativeAnimationPane() },
                { "scanDocumentAnimationLibrary", a => Service.ScanDocumentAnimationLibrary() },
                { "copySelectedAnimations", a => Service.CopySelectedAnimations(Read<AnimationTimelineEffectSelectionRequest>(a, "request")) },
                { "pasteCopiedAnimations", a => Service.PasteCopiedAnimations(Read<AnimationTimelineEffectSelectionRequest>(a, "request")) },
                { "applyAnimationPreset", a => Service.ApplyAnimationPreset(Read<AnimationLibraryPreset>(a, "preset"), Read<string>(a, "applyMode")) },
                { "openAnimationSamplePresentation", a => Service.OpenAnimationSamplePresentation(Read<string>(a, "path")) },
            };
        }

        /// <summary>
        /// Takes every message of type powerPointRequest and answers it, errors included; anything
        /// else is left to the bridge's other handlers.
        /// </summary>
        public bool TryHandle(string request, OfficeStaDispatcher dispatcher, out string response)
        {
            response = null;
            JsonDocument document;
            try { document = JsonDocument.Parse(request); }
            catch (JsonException) { return false; }
            using (document)
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || ReadString(root, "type") != "powerPointRequest") return false;
                string correlationId = ReadString(root, "correlationId");
                JsonElement payload;
                if (!root.TryGetProperty("payload", out payload) || payload.ValueKind != JsonValueKind.Object
                    || ReadInt(root, "protocolVersion") != ProtocolVersion
                    || ReadString(payload, "hostKind") != "powerpoint"
                    || ReadInt(payload, "hostProcessId") != HostProcessId)
                {
                    response = Reply(correlationId, false, "host_identity_mismatch", null);
                    return true;
                }
                string operation = ReadString(payload, "operation");
                Func<JsonElement, object> handler;
                if (!operations.TryGetValue(operation, out handler))
                {
                    response = Reply(correlationId, false, "unsupported_operation", null);
                    return true;
                }
                JsonElement arguments;
                if (!payload.TryGetProperty("arguments", out arguments) || arguments.ValueKind != JsonValueKind.Object)
                {
                    arguments = EmptyArguments();
                }
                arguments = arguments.Clone();
                try
                {
                    object result = dispatcher.Invoke(() => handler(arguments));
                    response = Reply(correlationId, true, string.Empty, result);
                }
                catch (Exception ex)
                {
                    Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    string error = cause is RpcRefusal ? cause.Message : cause.GetType().Name;
                    AddInLog.Write("feature rpc failed. operation=" + operation + " error=" + error);
                    response = Reply(correlationId, false, error, null);
                }
                return true;
            }
        }

        /// <summary>Created on first use, on PowerPoint's UI thread, and kept for the add-in's life.</summary>
        private PowerPointService Service
        {
            get { return service ?? (service = new PowerPointService(powerPointApplication)); }
        }

        /// <summary>
        /// The pane opens only while the account's beta lease stands; a request past the deadline the
        /// shell stamped on it (requestedAtUtcTicks) is stale and refused.
        /// </summary>
        private object SetBoundlessTaskPaneVisibility(JsonElement arguments)
        {
            long deadline = Read<long>(arguments, "requestedAtUtcTicks");
            if (deadline > 0 && DateTime.UtcNow.Ticks > deadline) throw new RpcRefusal("request_expired");
            string failure;
            if (!entitlementGate.HasCurrentLease() && !entitlementGate.TryRefresh(out failure)) throw new RpcRefusal(failure);
            setBoundlessTaskPaneVisibility(Read<bool>(arguments, "value"));
            return true;
        }

        private static T Read<T>(JsonElement arguments, string name)
        {
            JsonElement value;
            if (!arguments.TryGetProperty(name, out value) || value.ValueKind == JsonValueKind.Null) return default(T);
            return JsonSerializer.Deserialize<T>(value.GetRawText(), JsonOptions);
        }

        private static string Reply(string correlationId, bool success, string error, object result)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "success", success },
                { "error", error ?? string.Empty },
                { "result", result }
            };
            return JsonSerializer.Serialize(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "protocolVersion", ProtocolVersion },
                { "type", "powerPointResponse" },
                { "correlationId", correlationId },
                { "hostKind", "powerpoint" },
                { "processId", HostProcessId },
                { "payload", payload }
            });
        }

        private static JsonElement EmptyArguments()
        {
            using (JsonDocument empty = JsonDocument.Parse("{}")) return empty.RootElement.Clone();
        }

        /// <summary>An operation's own refusal: its message is the error code the shell receives.</summary>
        private sealed class RpcRefusal : Exception
        {
            public RpcRefusal(string code) : base(code)
            {
            }
        }

        private static string ReadString(JsonElement source, string name)
        {
            JsonElement value;
            return source.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : string.Empty;
        }

        private static int ReadInt(JsonElement source, string name)
        {
            JsonElement value;
            int number;
            return source.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number) ? number : 0;
        }
    }
}
