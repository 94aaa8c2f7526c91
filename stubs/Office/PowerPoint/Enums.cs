// Stand-in for Microsoft.Office.Interop.PowerPoint: the enums the code uses, with PowerPoint's values.
namespace Microsoft.Office.Interop.PowerPoint;

public enum PpSelectionType
{
    ppSelectionNone = 0,
    ppSelectionSlides = 1,
    ppSelectionShapes = 2,
    ppSelectionText = 3
}

public enum PpViewType
{
    ppViewSlide = 1,
    ppViewSlideMaster = 2,
    ppViewNotesPage = 3,
    ppViewHandoutMaster = 4,
    ppViewNotesMaster = 5,
    ppViewOutline = 6,
    ppViewSlideSorter = 7,
    ppViewTitleMaster = 8,
    ppViewNormal = 9,
    ppViewPrintPreview = 10,
    ppViewThumbnails = 11,
    ppViewMasterThumbnails = 12
}

public enum PpPasteDataType
{
    ppPasteDefault = 0,
    ppPasteText = 7
}

/// <summary>Named by an alias in the add-in's input router; no member is read.</summary>
public enum PpSlideKind
{
}
