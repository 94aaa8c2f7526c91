// Stand-in for PowerPoint's DocumentWindow, View, Pane and Selection: the window keeps the shown
// slide and the current selection (shapes, or a shape whose text is being edited).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptDocumentWindow : DocumentWindow
{
    private readonly List<PptShape> selected = new();
    private PptShape textShape;
    private int viewType = (int)PpViewType.ppViewNormal;

    internal PptDocumentWindow(PptPresentation presentation)
    {
        Presentation = presentation;
        View = new PptView(this);
        ActivePane = new PptPane(this);
        Selection = new PptSelection(this);
    }

    public PptPresentation Presentation { get; }
    public PptView View { get; }
    public PptPane ActivePane { get; }
    public PptSelection Selection { get; }
    public int HWND => Presentation.Application.HWND;
    /// <summary>The drawing tool or eyedropper started by ExecuteMso and waiting for a click on the canvas.</summary>
    public string PendingTool { get; set; }

    public object ViewType
    {
        get => viewType;
        set
        {
            viewType = Variant.Int(value);
            Presentation.Changed();
        }
    }

    public void Activate() => Presentation.Application.ActiveWindow = this;

    internal IReadOnlyList<PptShape> SelectedShapes => selected;
    internal PptShape TextShape => textShape;

    internal void SelectShape(PptShape shape, bool replace)
    {
        if (shape.Slide != View.Slide)
        {
            throw Variant.Fail("The shape is not on the slide shown in the window.");
        }
        if (replace)
        {
            selected.Clear();
        }
        textShape = null;
        if (!selected.Contains(shape))
        {
            selected.Add(shape);
        }
        Presentation.Application.RaiseSelectionChange(this);
    }

    internal void SelectText(PptShape shape)
    {
        if (shape.Slide != View.Slide)
        {
            throw Variant.Fail("The shape is not on the slide shown in the window.");
        }
        selected.Clear();
        selected.Add(shape);
        textShape = shape;
        Presentation.Application.RaiseSelectionChange(this);
    }

    internal void ClearSelection()
    {
        selected.Clear();
        textShape = null;
        Presentation.Application.RaiseSelectionChange(this);
    }

    internal void Forget(PptShape shape)
    {
        if (selected.Remove(shape) | textShape == shape)
        {
            textShape = textShape == shape ? null : textShape;
            Presentation.Application.RaiseSelectionChange(this);
        }
    }

    Selection DocumentWindow.Selection => Selection;
    View DocumentWindow.View => View;
    PpViewType DocumentWindow.ViewType { get => (PpViewType)viewType; set => ViewType = (int)value; }
    Pane DocumentWindow.ActivePane => ActivePane;
}

public sealed class PptPane : Pane
{
    private readonly PptDocumentWindow window;
    internal PptPane(PptDocumentWindow window) => this.window = window;
    /// <summary>
    /// This reports the window's view type, ppViewNormal by default, whereas PowerPoint reports the
    /// active pane's own type, such as ppViewSlide for the slide pane of normal view.
    /// </summary>
    public int ViewType => (int)window.ViewType;
    PpViewType Pane.ViewType => (PpViewType)ViewType;
}

public sealed class PptView : View
{
    private readonly PptDocumentWindow window;
    private PptSlide slide;
    private int zoom = 100;

    internal PptView(PptDocumentWindow window) => this.window = window;

    /// <summary>The slide shown; the first slide until another is shown.</summary>
    public PptSlide Slide
    {
        get
        {
            if (slide == null || slide.SlideIndex == 0)
            {
                slide = window.Presentation.Slides.Count > 0 ? window.Presentation.Slides.Item(1) : null;
            }
            return slide;
        }
    }

    /// <summary>Percent, kept within PowerPoint's 10 to 400.</summary>
    public object Zoom
    {
        get => zoom;
        set => zoom = Math.Max(10, Math.Min(400, Variant.Int(value)));
    }

    public void GotoSlide(int Index)
    {
        slide = window.Presentation.Slides.Item(Index);
        window.ClearSelection();
    }

    /// <summary>The stand-in has no clipboard of its own: nothing is there to paste.</summary>
    public void PasteSpecial(object DataType = null, object DisplayAsIcon = null, string IconFileName = "", int IconIndex = 0, string IconLabel = "", object Link = null) =>
        throw Variant.Fail("The clipboard is empty or contains data which may not be pasted here.");

    object View.Slide => Slide;
    void View.PasteSpecial(PpPasteDataType DataType, MsoTriState DisplayAsIcon, string IconFileName, int IconIndex, string IconLabel, MsoTriState Link) =>
        PasteSpecial(DataType, DisplayAsIcon, IconFileName, IconIndex, IconLabel, Link);
}

/// <summary>The window's selection, read live: Type 0 none, 2 shapes, 3 text.</summary>
public sealed class PptSelection : Selection
{
    private readonly PptDocumentWindow window;

    internal PptSelection(PptDocumentWindow window) => this.window = window;

    public PptDocumentWindow Parent => window;

    /// <summary>
    /// Type is never ppSelectionSlides here, whereas PowerPoint reports it when slides are selected
    /// in the thumbnail pane.
    /// </summary>
    public int Type => window.TextShape != null
        ? (int)PpSelectionType.ppSelectionText
        : window.SelectedShapes.Count > 0 ? (int)PpSelectionType.ppSelectionShapes : (int)PpSelectionType.ppSelectionNone;

    /// <summary>The selected top-level shapes (the shape being edited for a text selection); throws when none is selected.</summary>
    public PptShapeRange ShapeRange
    {
        get
        {
            var shapes = window.SelectedShapes.Select(shape => shape.ParentGroup ?? shape).Distinct().ToList();
            return shapes.Count > 0 ? new PptShapeRange(shapes) : throw Variant.Fail("Nothing appropriate is currently selected.");
        }
    }

    /// <summary>The selected shapes inside a group; throws when no group member is selected.</summary>
    public PptShapeRange ChildShapeRange
    {
        get
        {
            var children = window.SelectedShapes.Where(shape => shape.ParentGroup != null).ToList();
            return children.Count > 0 ? new PptShapeRange(children) : throw Variant.Fail("This selection has no child shapes.");
        }
    }

    public PptSlideRange SlideRange =>
        window.View.Slide != null ? new PptSlideRange(new[] { window.View.Slide }) : throw Variant.Fail("No slide is shown.");

    /// <summary>
    /// This takes the whole TextRange of the edited shape's text frame rather than only the
    /// selected characters, which is what PowerPoint gives.
    /// </summary>
    public PptTextRange TextRange => TextFrame().TextRange;
    public PptTextRange TextRange2 => TextFrame(legacy: false).TextRange;

    public void Unselect() => window.ClearSelection();

    private PptTextFrame TextFrame(bool legacy = true)
    {
        var shape = window.TextShape ?? throw Variant.Fail("Nothing appropriate is currently selected.");
        return legacy ? shape.TextFrame : shape.TextFrame2;
    }

    PpSelectionType Selection.Type => (PpSelectionType)Type;
    ShapeRange Selection.ShapeRange => ShapeRange;
    TextRange Selection.TextRange => TextRange;
}
