// Stand-in for PowerPoint's Application object: one in-memory PowerPoint with its presentations,
// windows, command bars and the selection-change event.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptApplication : Application
{
    private readonly List<PptPresentation> presentations = new();
    private readonly List<PptDocumentWindow> windows = new();
    private readonly Stack<string> undo = new();
    private readonly Stack<string> redo = new();

    public PptApplication()
    {
        Presentations = new PptPresentations(this, presentations);
        Windows = new PptWindows(windows);
        CommandBars = new PptCommandBars(this);
        SlideShowWindows = new PptSlideShowWindows(SlideShowWindowList);
    }

    public string Name => "Microsoft PowerPoint";
    /// <summary>
    /// Fixed at 16.0 here, whereas PowerPoint reports the version actually installed.
    /// </summary>
    public string Version => "16.0";
    public bool Visible { get; set; } = true;
    /// <summary>The host's main window handle (0 while no window shows the application).</summary>
    public int HWND { get; set; }
    /// <summary>PpWindowState: 1 normal, 2 minimized, 3 maximized.</summary>
    public int WindowState { get; set; } = 1;
    public object DisplayGuides { get; set; } = 0;
    public PptPresentations Presentations { get; }
    public PptWindows Windows { get; }
    public PptCommandBars CommandBars { get; }
    public PptSlideShowWindows SlideShowWindows { get; }
    internal List<PptSlideShowWindow> SlideShowWindowList { get; } = new();
    public PptDocumentWindow ActiveWindow { get; internal set; }
    public PptPresentation ActivePresentation => ActiveWindow?.Presentation ?? throw Variant.Fail("No presentation is open.");
    internal PptShape PickedUpFormat { get; set; }

    public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;

    /// <summary>Raised after any change to a presentation's content, selection or view.</summary>
    public event EventHandler PresentationChanged;

    /// <summary>Closes the current undo entry: Undo returns to the state as it is now.</summary>
    public void StartNewUndoEntry()
    {
        if (ActiveWindow == null)
        {
            return;
        }
        string state = PresentationFile.Write(ActiveWindow.Presentation, ActiveWindow);
        if (undo.Count == 0 || undo.Peek() != state)
        {
            undo.Push(state);
            redo.Clear();
        }
    }

    /// <summary>Undo (or Redo): the presentation goes back to the state its last non-empty undo entry began with.</summary>
    internal void StepHistory(bool back)
    {
        var (from, to) = back ? (undo, redo) : (redo, undo);
        string current = ActiveWindow == null ? null : PresentationFile.Write(ActiveWindow.Presentation, ActiveWindow);
        while (from.Count > 0 && from.Peek() == current)
        {
            from.Pop();
        }
        if (current == null || from.Count == 0)
        {
            throw new ArgumentException("There is nothing to " + (back ? "undo." : "redo."));
        }
        to.Push(current);
        PresentationFile.Read(ActiveWindow.Presentation, ActiveWindow, from.Pop());
    }

    internal PptPresentation Open(PptPresentation presentation, bool withWindow)
    {
        presentations.Add(presentation);
        if (withWindow)
        {
            var window = new PptDocumentWindow(presentation);
            windows.Add(window);
            ActiveWindow = window;
        }
        return presentation;
    }

    internal void RaiseSelectionChange(PptDocumentWindow window)
    {
        WindowSelectionChange?.Invoke(window.Selection);
        RaiseChanged();
    }

    internal void RaiseChanged() => PresentationChanged?.Invoke(this, EventArgs.Empty);

    DocumentWindow Application.ActiveWindow => ActiveWindow;
    Presentation Application.ActivePresentation => ActivePresentation;
    Microsoft.Office.Core.CommandBars Application.CommandBars => CommandBars;
    MsoTriState Application.DisplayGuides { get => (MsoTriState)Variant.Tri(DisplayGuides); set => DisplayGuides = Variant.Tri(value); }
}

public sealed class PptPresentations : ComCollection<PptPresentation>
{
    private readonly PptApplication application;
    private readonly List<PptPresentation> items;

    internal PptPresentations(PptApplication application, List<PptPresentation> items)
    {
        this.application = application;
        this.items = items;
    }

    protected override IList<PptPresentation> Items => items;
    protected override string NameOf(PptPresentation item) => item.Name;

    /// <summary>A new empty presentation (16:9, 960 x 540 points).</summary>
    public PptPresentation Add(object WithWindow = null)
    {
        var presentation = new PptPresentation(application, "Presentation" + (items.Count + 1));
        return application.Open(presentation, WithWindow == null || Variant.Tri(WithWindow) != 0);
    }

    /// <summary>Opens a presentation description (the stand-in's JSON format) or a .pptx package in a new window.</summary>
    public PptPresentation Open(string FileName, object ReadOnly = null, object Untitled = null, object WithWindow = null) =>
        PresentationFile.Open(application, FileName);
}

public sealed class PptWindows : ComCollection<PptDocumentWindow>
{
    private readonly List<PptDocumentWindow> items;
    internal PptWindows(List<PptDocumentWindow> items) => this.items = items;
    protected override IList<PptDocumentWindow> Items => items;
}

/// <summary>Command bars: ExecuteMso runs the commands this stand-in models and refuses unknown ids.</summary>
public sealed class PptCommandBars : ComCollection<PptCommandBar>, Microsoft.Office.Core.CommandBars
{
    private readonly PptApplication application;
    private readonly List<PptCommandBar> bars = new()
    {
        new PptCommandBar("Format Object"),
        new PptCommandBar("Selection"),
        new PptCommandBar("Custom Animation")
    };

    internal PptCommandBars(PptApplication application) => this.application = application;

    protected override IList<PptCommandBar> Items => bars;
    protected override string NameOf(PptCommandBar item) => item.Name;

    public void ExecuteMso(string idMso)
    {
        var window = application.ActiveWindow;
        switch (idMso)
        {
            case "ViewSlideMasterView":
                Require(window).ViewType = (int)PpViewType.ppViewSlideMaster;
                break;
            case "MasterViewClose":
                Require(window).ViewType = (int)PpViewType.ppViewNormal;
                break;
            // This only marks the Format Object bar visible, whereas PowerPoint opens its Format
            // pane for the selection.
            case "ObjectFormatDialog":
                Item("Format Object").Visible = true;
                break;
            // Undo and Redo step between the snapshots StartNewUndoEntry took, not through
            // PowerPoint's own record of each edit; with nothing recorded they throw.
            case "Undo":
            case "Redo":
                application.StepHistory(idMso == "Undo");
                break;
            case "ShapesIntersect":
                Require(window).Selection.ShapeRange.MergeShapes(3);
                break;
            case "AnimationPreview":
                // Previewing plays the slide's animations on screen and leaves nothing changed.
                break;
            case "SelectionPane":
                Item("Selection").Visible = !Item("Selection").Visible;
                break;
            case "SelectionPaneShow":
            case "SelectionPaneOpen":
                Item("Selection").Visible = true;
                break;
            case "AnimationPane":
            case "AnimationCustom":
                Item("Custom Animation").Visible = !Item("Custom Animation").Visible;
                break;
            case "AnimationPaneShow":
            case "AnimationPaneOpen":
                Item("Custom Animation").Visible = true;
                break;
            case "ShapeRectangle":
            case "ShapeOval":
            case "ShapeStraightConnector":
            case "ShapeStraightConnectorArrow":
            case "TextBoxInsertHorizontal":
            case "EyedropperFill":
            case "EyedropperFillText":
                // Drawing tools and eyedroppers wait for the user's next drag or click on the canvas.
                Require(window).PendingTool = idMso;
                break;
            // PowerPoint's ExecuteMso runs any enabled built-in control id; here each id not
            // modelled above throws.
            default:
                throw new ArgumentException("The command '" + idMso + "' is not available.", nameof(idMso));
        }
        application.RaiseChanged();
    }

    /// <summary>
    /// PowerPoint reports the pressed state of any toggle control; here only these ids can give
    /// true.
    /// </summary>
    public bool GetPressedMso(string idMso) => idMso switch
    {
        "SelectionPane" => Item("Selection").Visible,
        "AnimationCustom" or "AnimationPane" => Item("Custom Animation").Visible,
        _ => false
    };

    private static PptDocumentWindow Require(PptDocumentWindow window) => window ?? throw Variant.Fail("No window is open.");
}

public sealed class PptCommandBar
{
    internal PptCommandBar(string name) => Name = name;
    public string Name { get; }
    /// <summary>
    /// This is the same as Name here, whereas PowerPoint gives the bar's name in the user interface
    /// language.
    /// </summary>
    public string NameLocal => Name;
    public bool Visible { get; set; }
}
