// Stand-in for PowerPoint's slide show: SlideShowSettings.Run opens a slide show window whose view
// steps through the slides (Next, Previous, GotoSlide), can black the screen (State 3) and exits.
namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptSlideShowSettings
{
    private readonly PptPresentation presentation;
    internal PptSlideShowSettings(PptPresentation presentation) => this.presentation = presentation;

    public PptSlideShowWindow Run()
    {
        if (presentation.Slides.Count == 0)
        {
            throw Variant.Fail("The presentation has no slides to show.");
        }
        var window = new PptSlideShowWindow(presentation);
        presentation.Application.SlideShowWindowList.Add(window);
        presentation.Changed();
        return window;
    }
}

public sealed class PptSlideShowWindows : ComCollection<PptSlideShowWindow>
{
    private readonly List<PptSlideShowWindow> items;
    internal PptSlideShowWindows(List<PptSlideShowWindow> items) => this.items = items;
    protected override IList<PptSlideShowWindow> Items => items;
}

public sealed class PptSlideShowWindow
{
    internal PptSlideShowWindow(PptPresentation presentation)
    {
        Presentation = presentation;
        View = new PptSlideShowView(this);
    }

    public PptPresentation Presentation { get; }
    public PptSlideShowView View { get; }
    public int HWND => Presentation.Application.HWND;
}

public sealed class PptSlideShowView
{
    private readonly PptSlideShowWindow window;
    private int position = 1;
    private int state = 1;

    internal PptSlideShowView(PptSlideShowWindow window) => this.window = window;

    public int CurrentShowPosition => position;
    public PptSlide Slide => window.Presentation.Slides.Item(position);

    /// <summary>PpSlideShowState: 1 running, 3 black screen, 5 done.</summary>
    public object State
    {
        get => state;
        set
        {
            state = Variant.Int(value);
            window.Presentation.Changed();
        }
    }

    public void Next() => Go(position + 1);
    public void Previous() => Go(Math.Max(1, position - 1));
    /// <summary>
    /// Neither bound is checked as PowerPoint does: an index below 1 is stored as the position, and
    /// an index above the slide count ends the show. PowerPoint rejects an index outside its slides
    /// with an error.
    /// </summary>
    public void GotoSlide(int Index) => Go(Index);

    public void Exit()
    {
        window.Presentation.Application.SlideShowWindowList.Remove(window);
        window.Presentation.Changed();
    }

    /// <summary>Past the last slide the show ends.</summary>
    private void Go(int index)
    {
        if (index > window.Presentation.Slides.Count)
        {
            Exit();
            return;
        }
        position = index;
        window.Presentation.Changed();
    }
}
