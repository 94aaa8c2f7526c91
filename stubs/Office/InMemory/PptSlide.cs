// Stand-in for PowerPoint's Slide, SlideRange, Shapes and Tags: the slide's shapes in z-order (back to front).
namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptSlide : Slide
{
    private PptDesign design;
    private PptTags tags;
    private readonly PptMaster master;
    private PptSlide notesPage;

    /// <summary>A slide; with a master given, the shape canvas of that master (slide id 0, in no slide list).</summary>
    internal PptSlide(PptPresentation presentation, int slideId, PptDesign design, PptMaster master = null)
    {
        Presentation = presentation;
        SlideID = slideId;
        this.design = design;
        this.master = master;
        Name = "Slide" + slideId;
        Shapes = new PptShapes(this);
        TimeLine = new PptTimeLine(this);
    }

    public PptPresentation Presentation { get; }
    public PptPresentation Parent => Presentation;
    public PptApplication Application => Presentation.Application;
    public int SlideID { get; }
    public int SlideIndex => Presentation.Slides.IndexOf(this);
    public string Name { get; set; }
    public PptShapes Shapes { get; }
    public PptTimeLine TimeLine { get; }
    public PptTags Tags => tags ??= new PptTags(Presentation.Changed);

    /// <summary>Setting the design moves the slide to that design's master.</summary>
    public PptDesign Design
    {
        get => design;
        set
        {
            design = value ?? throw Variant.Fail("A design is required.");
            Presentation.Changed();
        }
    }

    public PptMaster Master => master ?? design.SlideMaster;
    /// <summary>The slide's notes page: a page of its own shapes.</summary>
    public PptSlide NotesPage => notesPage ??= new PptSlide(Presentation, 0, design, Presentation.NotesMaster);

    public void Select()
    {
        var window = Application.ActiveWindow ?? throw Variant.Fail("No window is open.");
        window.View.GotoSlide(SlideIndex);
    }

    public void Delete()
    {
        var window = Application.ActiveWindow;
        bool wasShown = window?.View.Slide == this;
        int index = SlideIndex;
        Presentation.Slides.Remove(this);
        if (wasShown && Presentation.Slides.Count > 0)
        {
            window.View.GotoSlide(Math.Min(index, Presentation.Slides.Count));
        }
    }

    /// <summary>Copies the slide with its shapes, tags and main sequence into a new slide right after it.</summary>
    public PptSlideRange Duplicate()
    {
        // The notes page is not copied, so the copy's notes page starts empty. PowerPoint's
        // Duplicate keeps the slide's notes with the copy.
        var copy = new PptSlide(Presentation, Presentation.NewSlideId(), design);
        var map = new Dictionary<PptShape, PptShape>();
        foreach (var shape in Shapes.Ordered)
        {
            copy.Shapes.AddExisting(shape.Clone(copy, null, map));
        }
        Tags.CopyTo(copy.Tags);
        TimeLine.MainSequence.CopyTo(copy.TimeLine.MainSequence, map);
        Presentation.Slides.Insert(SlideIndex, copy);
        return new PptSlideRange(new[] { copy });
    }

    /// <summary>Renders the slide at the given pixel size (the slide's size in points when omitted).</summary>
    public void Export(string FileName, string FilterName, object ScaleWidth = null, object ScaleHeight = null)
    {
        int width = ScaleWidth != null && Variant.Int(ScaleWidth) > 0 ? Variant.Int(ScaleWidth) : (int)Math.Round(Presentation.PageSetup.SlideWidth);
        int height = ScaleHeight != null && Variant.Int(ScaleHeight) > 0 ? Variant.Int(ScaleHeight) : (int)Math.Round(Presentation.PageSetup.SlideHeight);
        SlideRenderer.ExportSlide(this, FileName, FilterName, width, height);
    }
}

public sealed class PptSlideRange : ComCollection<PptSlide>
{
    private readonly List<PptSlide> items;
    internal PptSlideRange(IEnumerable<PptSlide> slides) => items = slides.ToList();
    protected override IList<PptSlide> Items => items;
}

public sealed class PptShapes : ComCollection<PptShape>
{
    private readonly List<PptShape> items = new();

    internal PptShapes(PptSlide slide) => Slide = slide;

    public PptSlide Slide { get; }
    public PptSlide Parent => Slide;
    protected override IList<PptShape> Items => items;
    protected override string NameOf(PptShape item) => item.Name;
    internal IReadOnlyList<PptShape> Ordered => items;

    /// <summary>An autoshape (MsoAutoShapeType) on top of the slide's shapes.</summary>
    public PptShape AddShape(object Type, object Left, object Top, object Width, object Height) =>
        Add(new PptShape(Slide, Slide.Presentation.NewShapeId(), (int)Microsoft.Office.Core.MsoShapeType.msoAutoShape, Variant.Int(Type)),
            Left, Top, Width, Height);

    /// <summary>A text box (orientation 1 = horizontal) on top of the slide's shapes.</summary>
    public PptShape AddTextbox(object Orientation, object Left, object Top, object Width, object Height) =>
        Add(new PptShape(Slide, Slide.Presentation.NewShapeId(), (int)Microsoft.Office.Core.MsoShapeType.msoTextBox, 1), Left, Top, Width, Height);

    /// <summary>A movie or sound from a file; the shape keeps the file's path.</summary>
    public PptShape AddMediaObject2(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Left = null, object Top = null, object Width = null, object Height = null)
    {
        if (!System.IO.File.Exists(FileName))
        {
            throw Variant.Fail("The media file could not be found: " + FileName);
        }
        // LinkToFile and SaveWithDocument are ignored. The shape only records the file's path,
        // whatever those arguments ask for.
        var shape = new PptShape(Slide, Slide.Presentation.NewShapeId(), (int)Microsoft.Office.Core.MsoShapeType.msoMedia, -2) { MediaPath = FileName };
        shape.Fill.Visible = -1;
        shape.Fill.ForeColor.RGB = 0;
        return Add(shape, Left ?? 0f, Top ?? 0f, Width ?? 320f, Height ?? 180f);
    }

    /// <summary>A straight line from (BeginX, BeginY) to (EndX, EndY).</summary>
    public PptShape AddLine(object BeginX, object BeginY, object EndX, object EndY) =>
        Add(new PptShape(Slide, Slide.Presentation.NewShapeId(), (int)Microsoft.Office.Core.MsoShapeType.msoLine, -2),
            BeginX, BeginY, Variant.Float(EndX) - Variant.Float(BeginX), Variant.Float(EndY) - Variant.Float(BeginY));

    /// <summary>A picture from a file; a size of -1 or omitted takes the image's own size in points (96 dpi).</summary>
    public PptShape AddPicture(string FileName, object LinkToFile, object SaveWithDocument, object Left, object Top, object Width = null, object Height = null)
    {
        // LinkToFile and SaveWithDocument are ignored here. The image bytes are always read from
        // the file, whereas PowerPoint can link to the file instead of embedding it.
        var shape = new PptShape(Slide, Slide.Presentation.NewShapeId(), (int)Microsoft.Office.Core.MsoShapeType.msoPicture, 1);
        var picture = new PictureGeometry(System.IO.File.ReadAllBytes(FileName), 0f, 0f);
        float width = Width == null || Variant.Float(Width) < 0 ? picture.OriginalWidth : Variant.Float(Width);
        float height = Height == null || Variant.Float(Height) < 0 ? picture.OriginalHeight : Variant.Float(Height);
        picture.Width = width;
        picture.Height = height;
        shape.PictureGeometry = picture;
        shape.LockAspectRatio = -1;
        return Add(shape, Left, Top, width, height);
    }

    /// <summary>The named (or 1-based indexed) shapes as one range.</summary>
    public PptShapeRange Range(object Index = null)
    {
        if (Index == null)
        {
            return new PptShapeRange(items);
        }
        var keys = Index is System.Collections.IEnumerable list and not string ? list.Cast<object>() : new[] { Index };
        return new PptShapeRange(keys.Select(Item));
    }

    private PptShape Add(PptShape shape, object left, object top, object width, object height)
    {
        shape.SetBounds(Variant.Float(left), Variant.Float(top), Variant.Float(width), Variant.Float(height));
        AddExisting(shape);
        return shape;
    }

    internal void AddExisting(PptShape shape)
    {
        items.Add(shape);
        Slide.Presentation.Changed();
    }

    internal void Remove(PptShape shape)
    {
        items.Remove(shape);
        Slide.Presentation.Changed();
    }

    internal int IndexOf(PptShape shape) => items.IndexOf(shape);

    internal void Move(PptShape shape, int index)
    {
        items.Remove(shape);
        items.Insert(Math.Max(0, Math.Min(items.Count, index)), shape);
        Slide.Presentation.Changed();
    }
}

/// <summary>Name/value tags; names are kept upper-case as PowerPoint does, and a missing tag reads as "".</summary>
public sealed class PptTags
{
    private readonly List<KeyValuePair<string, string>> items = new();
    private readonly Action changed;

    internal PptTags(Action changed) => this.changed = changed;

    public int Count => items.Count;

    public void Add(string Name, string Value)
    {
        Delete(Name);
        items.Add(new KeyValuePair<string, string>(Name.ToUpperInvariant(), Value ?? string.Empty));
        changed();
    }

    public string Item(string Name) => items.FirstOrDefault(tag => tag.Key == Name.ToUpperInvariant()).Value ?? string.Empty;
    [System.Runtime.CompilerServices.IndexerName("_Default")]
    public string this[string Name] => Item(Name);
    public string Name(int Index) => items[Index - 1].Key;
    public string Value(int Index) => items[Index - 1].Value;
    public void Delete(string Name)
    {
        if (items.RemoveAll(tag => tag.Key == Name.ToUpperInvariant()) > 0)
        {
            changed();
        }
    }

    internal void CopyTo(PptTags target)
    {
        foreach (var tag in items)
        {
            target.Add(tag.Key, tag.Value);
        }
    }
}
