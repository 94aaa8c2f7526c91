/*
 * Bit flags for what a presentation host can do, backed by long; bits 0 to 19 are each assigned
 * once, Shapes and ThemeColors are aliases, and two masks group them.
 */
using System;

namespace AlvoMex.Presentation
{
    [Flags]
    public enum PresentationHostCapabilities : long
    {
        /// <summary>
        /// HasFlag(None) is always true, so test for None by equality.
        /// </summary>
        None = 0,
        ComAutomation = 1L << 0,
        Selection = 1L << 1,
        BasicShapes = 1L << 2,
        /// <summary>
        /// Same value as BasicShapes, so either name matches the same bit.
        /// </summary>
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
        /// <summary>
        /// Seven bits totalling 494; it leaves out ComAutomation and ShapeFormatting.
        /// </summary>
        VerifiedCoreEditing =
            Selection |
            BasicShapes |
            Text |
            PictureInsert |
            PictureExport |
            UndoBoundary |
            Theme,
        /// <summary>
        /// Every bit from 0 to 19, value 0xFFFFF; a new flag must be added here too.
        /// </summary>
        AllDeclared =
            ComAutomation |
            Selection |
            BasicShapes |
            Text |
            ShapeFormatting |
            PictureInsert |
            PictureExport |
            UndoBoundary |
            Theme |
            ApplicationEvents |
            InProcessShortcuts |
            NativeTaskPane |
            ExecuteMso |
            NativeDrawingTools |
            ObjectFormatPane |
            AnimationTimeline |
            ThumbnailDrop |
            StatefulScale |
            SlideSnapshotRpc |
            ExtendedFeatureRpc
    }
}
