/*
 * Shared constants, state fields and Win32 imports used by the other parts of PowerPointService.
 * Most integer constants carry the numeric values of Office enumerations, so late-bound calls can
 * pass them without the interop enum types. The DllImports expose the clipboard and global-memory
 * calls needed to place raw data on the clipboard.
 */
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AlvoMex.Presentation;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    /// <summary>
    /// Caps on how much a scan, paste or replace may touch; the names ending in Ms are time budgets
    /// in milliseconds.
    /// </summary>
    private const int AnimationDocumentScanSlideLimit = 250;
    private const int AnimationDocumentScanPresentationLimit = 25;
    private const int AnimationDocumentScanEffectLimit = 1500;
    private const int AnimationDocumentScanTimeBudgetMs = 1500;
    private const int AnimationClipboardEffectLimit = 24;
    private const int AnimationPasteOperationLimit = 200;
    private const int AnimationReplaceScanEffectLimit = 1500;
    private const int AnimationReplaceMutationLimit = 400;
    private bool _animationClipboardTruncated;
    /// <summary>
    /// These four trigger codes are the only ones NormalizeTimelineTrigger keeps; anything else
    /// maps to the page-click code.
    /// </summary>
    private const int msoAnimTriggerOnPageClick = 1;
    private const int msoAnimTriggerWithPrevious = 2;
    private const int msoAnimTriggerAfterPrevious = 3;
    private const int msoAnimTriggerOnShapeClick = 4;
    private const int AnimationTimelineBatchSelectionLimit = 100;
    private const int AnimationTimelineLayerShapeLimit = 300;
    private const int AnimationTimelineLayerEffectLimit = 800;
    private const int AnimationTimelineLayerScanTimeBudgetMs = 250;
    private const string AnimationTimelinePreviewSlideTag = "AlvoMex.AnimationTimelinePreview";
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread through the message loop.
    /// </summary>
    private System.Windows.Forms.Timer? _animationTimelinePreviewCleanupTimer;
    /// <summary>
    /// The preview presentation and slide are held as late-bound objects, with the ids of the
    /// preview slide and its source slide kept alongside.
    /// </summary>
    private object? _animationTimelinePreviewPresentation;
    private object? _animationTimelinePreviewSlide;
    private int _animationTimelinePreviewSlideId;
    private int _animationTimelinePreviewSourceSlideId;
    /// <summary>
    /// Marked internal so code outside this class can size snapshots to the same long edge.
    /// </summary>
    internal const int SlideSnapshotLongEdgePixels = 3840;
    private const int ppSelectionShapes = 2;
    private const int ppSelectionText = 3;
    private const int ppPasteText = 7;
    private const int ppViewSlideMaster = 2;
    private const int ppViewNormal = 9;
    private const int msoThemeLatin = 1;
    private const int msoThemeEastAsian = 3;
    private const string DrawingMlNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const int msoShapeRectangle = 1;
    private const int msoTextBox = 17;
    private const int msoTextOrientationHorizontal = 1;
    private const int msoBringToFront = 0;
    private const int msoSendToBack = 1;
    private const int msoBringForward = 2;
    private const int msoSendBackward = 3;
    private const int msoFlipHorizontal = 0;
    private const int msoFlipVertical = 1;
    private const int msoGroup = 6;
    private const int msoLine = 9;
    private const int msoMergeIntersect = 3;
    private const int msoLinkedPicture = 11;
    private const int msoPicture = 13;
    private const int msoFillGradient = 3;
    private const int msoFillPicture = 6;
    private const int msoGradientHorizontal = 1;
    private const int msoGradientFromCenter = 7;
    /// <summary>
    /// Office tri-state booleans use -1 for true and 0 for false, not 1.
    /// </summary>
    private const int msoTrue = -1;
    private const int msoFalse = 0;
    private const int msoThemeDark1 = 1;
    private const int msoThemeLight1 = 2;
    private const int msoThemeDark2 = 3;
    private const int msoThemeLight2 = 4;
    private const int msoThemeAccent1 = 5;
    private const int msoThemeAccent2 = 6;
    private const int msoThemeAccent3 = 7;
    private const int msoThemeAccent4 = 8;
    private const int msoThemeAccent5 = 9;
    private const int msoThemeAccent6 = 10;
    private const string OcrSourceTag = "TORBETRA_OCR_SOURCE";
    private const string OcrBlockTag = "TORBETRA_OCR_BLOCK";
    private const string OcrRoleTag = "TORBETRA_OCR_ROLE";
    private const string OcrBatchTag = "TORBETRA_OCR_BATCH";
    private TextEditingState _lastTextEditingState;

    /// <summary>
    /// Standard Win32 order for raw clipboard data: OpenClipboard, EmptyClipboard, GlobalAlloc with
    /// GMEM_MOVEABLE, GlobalLock, copy, GlobalUnlock, SetClipboardData, CloseClipboard. Once
    /// SetClipboardData succeeds the system owns the memory, so GlobalFree applies only to paths
    /// where it did not succeed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr newOwner);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterClipboardFormat(string format);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);

    /// <summary>
    /// readonly, so it can only be assigned during construction.
    /// </summary>
    private readonly PresentationHostProfile _host;
    /// <summary>
    /// 160 MiB is 167,772,160 bytes; the DIB limit below, 256 MiB, is 268,435,456 bytes.
    /// </summary>
    private const long MaximumOriginalPictureBytes = 160L * 1024 * 1024;
    private const long MaximumClipboardDibBytes = 256L * 1024 * 1024;
    /// <summary>
    /// CF_DIB, the standard clipboard format number for a device-independent bitmap.
    /// </summary>
    private const uint CfDib = 8;
    /// <summary>
    /// GMEM_MOVEABLE; memory handed to SetClipboardData must be movable, which is why GlobalLock is
    /// needed to get a pointer to fill.
    /// </summary>
    private const uint GmemMoveable = 0x0002;

    const string OpenXmlPresentationNamespace = "http://schemas.openxmlformats.org/presentationml/2006/main";
    const string OpenXmlRelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    const string OpenXmlPackageRelationshipNamespace = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Shape type code for placeholders, followed by the three placeholder kinds that are titles.
    /// </summary>
    private const int msoPlaceholder = 14;
    private const int ppPlaceholderTitle = 1;
    private const int ppPlaceholderCenterTitle = 3;
    private const int ppPlaceholderVerticalTitle = 5;
}
