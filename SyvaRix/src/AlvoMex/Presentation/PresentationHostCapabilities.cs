/*
 * Names the host application a presentation runs in and a 64-bit flag set of the features that
 * host offers, so code can combine capabilities and test them bitwise, for example with HasFlag.
 */
using System;

namespace AlvoMex.Presentation
{
    public enum PresentationHostKind
    {
        Unknown,
        PowerPoint
    }

    [Flags]
    public enum PresentationHostCapabilities : long
    {
        None = 0,
        ComAutomation = 1L << 0,
        Selection = 1L << 1,
        Shapes = 1L << 2,
        /// <summary>
        /// An alias for the same bit as Shapes, so it adds no separate capability.
        /// </summary>
        BasicShapes = Shapes,
        Text = 1L << 3,
        ShapeFormatting = 1L << 4,
        PictureInsert = 1L << 5,
        PictureExport = 1L << 6,
        UndoBoundary = 1L << 7,
        ThemeColors = 1L << 8,
        /// <summary>
        /// An alias for ThemeColors's bit.
        /// </summary>
        Theme = ThemeColors,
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
        /// Seven names covering bits 1–3 and 5–8, so the value is 2+4+8+32+64+128+256 = 494;
        /// ComAutomation is not included.
        /// </summary>
        VerifiedCoreEditing = Selection | Shapes | Text | PictureInsert | PictureExport
            | UndoBoundary | Theme,

        /// <summary>
        /// All twenty bits from 0 to 19 are set, giving 2^20 − 1 = 1048575.
        /// </summary>
        AllDeclared = ComAutomation | Selection | Shapes | Text | ShapeFormatting
            | PictureInsert | PictureExport | UndoBoundary | Theme | ApplicationEvents
            | InProcessShortcuts | NativeTaskPane | ExecuteMso | NativeDrawingTools
            | ObjectFormatPane | AnimationTimeline | ThumbnailDrop | StatefulScale
            | SlideSnapshotRpc | ExtendedFeatureRpc
    }
}
