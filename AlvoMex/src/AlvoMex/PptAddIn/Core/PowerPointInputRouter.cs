/*
 * Declares the shared vocabulary for routing keyboard input inside PowerPoint. It holds enums that
 * classify where focus sits, what a shortcut decision does, whether a shortcut may fire while text
 * is being edited, and the states of the input and caret probes. It also holds the gesture-handler
 * interface and the string ids of shortcut commands. The enums carry no behaviour of their own;
 * other code sets and compares them. Most command ids are the same strings used as entry ids in
 * ShortcutCatalog.
 */
using AlvoMex.Presentation;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
using PpSlideKind = Microsoft.Office.Interop.PowerPoint.PpSlideKind;
using PowerPointView = Microsoft.Office.Interop.PowerPoint.View;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// Classifies where keyboard focus was found; Unknown is the member left for a case that fits
    /// none of the other three.
    /// </summary>
    internal enum FocusScope
    {
        PowerPoint,
        BraleFenShell,
        OtherApp,
        Unknown
    }

    /// <summary>
    /// A handler receives a ShortcutKeyContext and reports its ShortcutDecision through the out
    /// parameter alongside the bool result; Reset returns the implementation to its starting state.
    /// </summary>
    internal interface IShortcutGestureHandler
    {
        bool TryHandle(ShortcutKeyContext context, out ShortcutDecision decision);
        void Reset();
    }

    /// <summary>
    /// The three outcomes a shortcut decision can name.
    /// </summary>
    internal enum ShortcutDecisionAction
    {
        PassThrough,
        Block,
        ExecuteCommand
    }

    /// <summary>
    /// The two members appear in the same order as ShortcutTextInputPolicy, so their underlying
    /// values match (0 and 1); reordering either enum breaks that correspondence.
    /// </summary>
    internal enum ShortcutInputScope
    {
        CanvasOnly,
        TextEditingAllowed
    }

    /// <summary>
    /// Pending is the first member, so it is the default value (0) of any field of this type that
    /// has not been set.
    /// </summary>
    internal enum PowerPointInputFocusState
    {
        Pending,
        Command,
        Input
    }

    /// <summary>
    /// NotEditing is the first member and therefore the default (0) for an unset field.
    /// </summary>
    internal enum PowerPointTextInputMode
    {
        NotEditing,
        Editing,
        TextObjectSelection
    }

    /// <summary>
    /// InputProbeState and NativeTextCaretState share the same three members; Unavailable is kept
    /// apart from Inactive, and Inactive is the default (0).
    /// </summary>
    internal enum InputProbeState
    {
        Inactive,
        Active,
        Unavailable
    }

    internal enum NativeTextCaretState
    {
        Inactive,
        Active,
        Unavailable
    }

    /// <summary>
    /// String ids for shortcut commands. Catalog lookups compare ignoring case, so an id such as
    /// tool.arrowLine matches its catalog entry whatever the casing.
    /// </summary>
    internal static class ShortcutCommand
    {
        public const string ToolRectangle = "tool.rectangle";
        public const string ToolOval = "tool.oval";
        public const string ToolLine = "tool.line";
        public const string ToolArrowLine = "tool.arrowLine";
        public const string ToolTextBox = "tool.textBox";
        public const string ToolFillEyedropper = "tool.fillEyedropper";
        public const string ToolTextEyedropper = "tool.textEyedropper";
        public const string FormatThemePalette = "format.themePalette";
        public const string EfficiencySimilarSelect = "efficiency.similarSelect";
        public const string EfficiencyImageStamp = "efficiency.imageStamp";
        public const string FormatThemeFillAccent1 = "format.themeFill.accent1";
        public const string FormatThemeFillAccent2 = "format.themeFill.accent2";
        public const string FormatThemeFillAccent3 = "format.themeFill.accent3";
        public const string FormatThemeFillAccent4 = "format.themeFill.accent4";
        public const string FormatThemeFillAccent5 = "format.themeFill.accent5";
        public const string FormatThemeFillAccent6 = "format.themeFill.accent6";
        public const string FormatThemeFillDark1 = "format.themeFill.dark1";
        public const string FormatThemeFillLight1 = "format.themeFill.light1";
        public const string FormatThemeFillDark2 = "format.themeFill.dark2";
        public const string FormatThemeFillLight2 = "format.themeFill.light2";
        public const string FormatThemeFillCycleAccent1 = "format.themeFillCycle.accent1";
        public const string FormatThemeFillCycleAccent2 = "format.themeFillCycle.accent2";
        public const string FormatThemeFillCycleAccent3 = "format.themeFillCycle.accent3";
        public const string FormatThemeFillCycleAccent4 = "format.themeFillCycle.accent4";
        public const string FormatThemeFillCycleAccent5 = "format.themeFillCycle.accent5";
        public const string FormatThemeFillCycleAccent6 = "format.themeFillCycle.accent6";
        public const string FormatThemeFillCycleDark1 = "format.themeFillCycle.dark1";
        public const string FormatThemeFillCycleLight1 = "format.themeFillCycle.light1";
        public const string FormatThemeFillCycleDark2 = "format.themeFillCycle.dark2";
        public const string FormatThemeFillCycleLight2 = "format.themeFillCycle.light2";
        public const string AlignLeft = "align.left";
        public const string AlignRight = "align.right";
        public const string AlignTop = "align.top";
        public const string AlignBottom = "align.bottom";
        public const string AlignCenterH = "align.centerH";
        public const string AlignCenterV = "align.centerV";
        public const string ViewGuidesToggle = "view.guidesToggle";
        public const string DistributeHorizontal = "distribute.horizontal";
        public const string DistributeVertical = "distribute.vertical";
        public const string LayerToFront = "layer.toFront";
        public const string LayerToBack = "layer.toBack";
        public const string LayerForward = "layer.forward";
        public const string LayerBackward = "layer.backward";
        public const string EditPastePlainText = "edit.pastePlainText";
        public const string DuplicateInPlace = "duplicate.inPlace";
        public const string ScaleK = "scale.k";
        /// <summary>
        /// scale.escape and view.normal have no ShortcutCatalog entry, so TryGet, AllowsTextEditing
        /// and CanInterceptInHost all return false for them.
        /// </summary>
        public const string ScaleEscape = "scale.escape";
        public const string FormatObjectPane = "format.objectPane";
        public const string FormatObjectPaneCycle = "format.objectPaneCycle";
        public const string FormatTextWrapToggle = "format.textWrapToggle";
        public const string FormatCopyStyle = "format.copyStyle";
        public const string FormatApplyStyle = "format.applyStyle";
        public const string FormatClearFill = "format.clearFill";
        public const string ViewMasterToggle = "view.masterToggle";
        public const string ViewNormal = "view.normal";
        public const string TransformFlipHorizontal = "transform.flipHorizontal";
        public const string TransformFlipVertical = "transform.flipVertical";
    }
}
