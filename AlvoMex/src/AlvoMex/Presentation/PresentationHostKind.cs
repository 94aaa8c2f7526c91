/*
 * Describes a presentation host: how mature a feature is, a bit set of capabilities the host may
 * offer, and which kind of host it is.
 */
using System;

namespace AlvoMex.Presentation
{
    public enum PresentationFeatureMaturity
    {
        Production,
        Experimental,
        TestOnly
    }

    /// <summary>
    /// Each single capability is its own bit of a long, from bit 0 to bit 19, and Shapes and
    /// ThemeColors are aliases equal to BasicShapes and Theme. AllDeclared is (1 &lt;&lt; 20) - 1 =
    /// 1048575, which is every bit from 0 to 19, so a capability placed on bit 20 or above would
    /// fall outside it.
    /// </summary>
    [Flags]
    public enum PresentationHostCapabilities : long
    {
        None = 0L,
        ComAutomation = 1L << 0,
        Selection = 1L << 1,
        BasicShapes = 1L << 2,
        Shapes = BasicShapes,
        Text = 1L << 3,
        ShapeFormatting = 1L << 4,
        PictureInsert = 1L << 5,
        PictureExport = 1L << 6,
        UndoBoundary = 1L << 7,
        Theme = 1L << 8,
        ThemeColors = Theme,
        ApplicationEvents = 1L << 9,
        InProcessShortcuts = 1L << 10,
        NativeTaskPane = 1L << 11,
        ExecuteMso = 1L << 12,
        NativeDrawingTools = 1L << 13,
        ObjectFormatPane = 1L << 14,
        AnimationTimeline = 1L << 15,
        ThumbnailDrop = 1L << 16,
        StatefulScale = 1L << 17,
        SlideSnapshotRpc = 1L << 18,
        ExtendedFeatureRpc = 1L << 19,
        VerifiedCoreEditing = Selection | BasicShapes | Text | PictureInsert | PictureExport | UndoBoundary | Theme,
        AllDeclared = (1L << 20) - 1
    }

    public enum PresentationHostKind
    {
        Unknown,
        PowerPoint
    }
}
