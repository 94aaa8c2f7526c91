// Stand-in for PowerPoint's Presentation, PageSetup, Slides, designs and theme (colour scheme, fonts).
using System.Xml.Linq;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptPresentation : Presentation
{
    private readonly List<PptSlide> slides = new();
    private readonly List<PptDesign> designs = new();
    private int nextSlideId = 256;
    private int nextShapeId = 2;
    private PptMaster notesMaster;
    private PptMaster handoutMaster;

    internal PptPresentation(PptApplication application, string name)
    {
        Application = application;
        Name = name;
        Slides = new PptSlides(this, slides);
        Designs = new PptDesigns(designs);
        designs.Add(new PptDesign(this, "Office Theme"));
    }

    public PptApplication Application { get; }
    public string Name { get; set; }
    /// <summary>The saved file's path; the bare name while the presentation was never saved.</summary>
    public string FullName => string.IsNullOrEmpty(Path) ? Name : System.IO.Path.Combine(Path, Name);
    public string Path { get; set; } = string.Empty;
    public PptPageSetup PageSetup { get; } = new();
    public PptSlides Slides { get; }
    public PptDesigns Designs { get; }
    public PptMaster SlideMaster => designs[0].SlideMaster;
    public PptMaster NotesMaster => notesMaster ??= new PptMaster(this, designs[0], "Notes Master");
    public PptMaster HandoutMaster => handoutMaster ??= new PptMaster(this, designs[0], "Handout Master");
    public PptSlideShowSettings SlideShowSettings => new(this);

    internal int NewSlideId() => nextSlideId++;

    internal void SetNextIds(int slideId, int shapeId)
    {
        nextSlideId = Math.Max(nextSlideId, slideId);
        nextShapeId = Math.Max(nextShapeId, shapeId);
    }
    internal int NewShapeId() => nextShapeId++;
    internal void Changed() => Application.RaiseChanged();

    PageSetup Presentation.PageSetup => PageSetup;
}

public sealed class PptPageSetup : PageSetup
{
    public float SlideWidth { get; set; } = 960f;
    public float SlideHeight { get; set; } = 540f;
}

public sealed class PptSlides : ComCollection<PptSlide>
{
    private readonly PptPresentation presentation;
    private readonly List<PptSlide> items;

    internal PptSlides(PptPresentation presentation, List<PptSlide> items)
    {
        this.presentation = presentation;
        this.items = items;
    }

    protected override IList<PptSlide> Items => items;
    protected override string NameOf(PptSlide item) => item.Name;

    /// <summary>Inserts a blank slide at the 1-based index (the layout is kept as a number only).</summary>
    public PptSlide Add(int Index, int Layout = 12)
    {
        // Layout is never read, so every new slide starts with no shapes and uses the first
        // design. In PowerPoint, Slides.Add gives the slide the placeholders of the layout it is
        // asked for.
        var slide = new PptSlide(presentation, presentation.NewSlideId(), presentation.Designs.Item(1));
        items.Insert(Math.Max(0, Math.Min(items.Count, Index - 1)), slide);
        presentation.Changed();
        return slide;
    }

    public PptSlide FindBySlideID(int SlideID) =>
        items.FirstOrDefault(slide => slide.SlideID == SlideID) ?? throw Variant.Fail("Item SlideID=" + SlideID + " not found.");

    internal int IndexOf(PptSlide slide) => items.IndexOf(slide) + 1;

    internal void Insert(int index, PptSlide slide)
    {
        items.Insert(index, slide);
        presentation.Changed();
    }

    internal void Remove(PptSlide slide)
    {
        items.Remove(slide);
        presentation.Changed();
    }

    internal void Clear() => items.Clear();
}

public sealed class PptDesigns : ComCollection<PptDesign>
{
    private readonly List<PptDesign> items;
    internal PptDesigns(List<PptDesign> items) => this.items = items;
    protected override IList<PptDesign> Items => items;
    protected override string NameOf(PptDesign item) => item.Name;
    internal void Remove(PptDesign design) => items.Remove(design);
    internal int IndexOf(PptDesign design) => items.IndexOf(design) + 1;
}

public sealed class PptDesign
{
    private readonly PptPresentation presentation;

    internal PptDesign(PptPresentation presentation, string name)
    {
        this.presentation = presentation;
        Name = name;
        SlideMaster = new PptMaster(presentation, this, "Office Theme");
    }

    public string Name { get; set; }
    public int Index => presentation.Designs.IndexOf(this);
    public PptMaster SlideMaster { get; }
    public int Preserved { get; set; }

    /// <summary>PowerPoint refuses to delete the last design or one that slides still use.</summary>
    public void Delete()
    {
        if (presentation.Designs.Count < 2 || presentation.Slides.Cast<PptSlide>().Any(slide => slide.Design == this))
        {
            throw Variant.Fail("This design is in use and can't be deleted.");
        }
        presentation.Designs.Remove(this);
        presentation.Changed();
    }
}

/// <summary>A slide master (or the notes or handout master): its theme, its own shapes and its layouts.</summary>
public sealed class PptMaster
{
    private readonly PptSlide canvas;

    internal PptMaster(PptPresentation presentation, PptDesign design, string name)
    {
        Design = design;
        Name = name;
        Theme = new PptTheme(presentation);
        canvas = new PptSlide(presentation, 0, design, this);
        // The master starts with no shapes, and its layouts hold only one, named Blank.
        // PowerPoint's default Office Theme master carries title and text placeholders and a full
        // set of layouts.
        CustomLayouts = new PptCustomLayouts(design == null ? new List<PptCustomLayout>() : new List<PptCustomLayout> { new(presentation, design, "Blank") });
    }

    public PptDesign Design { get; }
    public string Name { get; }
    public PptTheme Theme { get; }
    public PptShapes Shapes => canvas.Shapes;
    public PptCustomLayouts CustomLayouts { get; }
}

public sealed class PptCustomLayouts : ComCollection<PptCustomLayout>
{
    private readonly List<PptCustomLayout> items;
    internal PptCustomLayouts(List<PptCustomLayout> items) => this.items = items;
    protected override IList<PptCustomLayout> Items => items;
    protected override string NameOf(PptCustomLayout item) => item.Name;
}

public sealed class PptCustomLayout
{
    private readonly PptSlide canvas;

    internal PptCustomLayout(PptPresentation presentation, PptDesign design, string name)
    {
        Name = name;
        canvas = new PptSlide(presentation, 0, design);
    }

    public string Name { get; set; }
    public PptShapes Shapes => canvas.Shapes;
}

public sealed class PptTheme
{
    internal PptTheme(PptPresentation presentation)
    {
        ThemeColorScheme = new PptThemeColorScheme(presentation);
        ThemeFontScheme = new PptThemeFontScheme(presentation);
    }

    public PptThemeColorScheme ThemeColorScheme { get; }
    public PptThemeFontScheme ThemeFontScheme { get; }
}

/// <summary>The twelve theme colours (msoThemeDark1 = 1 … msoThemeFollowedHyperlink = 12), Office's default theme to start with.</summary>
public sealed class PptThemeColorScheme
{
    private static readonly int[] OfficeTheme =
    {
        0x000000, 0xFFFFFF, 0x44546A, 0xE7E6E6, 0x4472C4, 0xED7D31,
        0xA5A5A5, 0xFFC000, 0x5B9BD5, 0x70AD47, 0x0563C1, 0x954F72
    };

    private readonly PptThemeColor[] colors;

    internal PptThemeColorScheme(PptPresentation presentation) =>
        colors = OfficeTheme.Select(rgb => new PptThemeColor(presentation, ColorMath.FromHex(rgb))).ToArray();

    public int Count => colors.Length;

    public PptThemeColor Colors(int ThemeColorSchemeIndex) =>
        ThemeColorSchemeIndex >= 1 && ThemeColorSchemeIndex <= colors.Length
            ? colors[ThemeColorSchemeIndex - 1]
            : throw Variant.Fail("Index out of bounds: " + ThemeColorSchemeIndex);

    /// <summary>Loads the colours of a theme colour XML file (a:clrScheme, as Office saves it).</summary>
    public void Load(string FileName)
    {
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var scheme = XDocument.Load(FileName).Descendants(a + "clrScheme").First();
        string[] slots = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };
        for (int i = 0; i < slots.Length; i++)
        {
            var slot = scheme.Element(a + slots[i]);
            var value = slot?.Descendants().Select(e => (string)e.Attribute("val") ?? (string)e.Attribute("lastClr")).FirstOrDefault(v => v != null);
            if (value != null)
            {
                colors[i].RGB = ColorMath.FromHex(Convert.ToInt32(value, 16));
            }
        }
    }
}

public sealed class PptThemeColor
{
    private readonly PptPresentation presentation;
    private int rgb;

    internal PptThemeColor(PptPresentation presentation, int rgb)
    {
        this.presentation = presentation;
        this.rgb = rgb;
    }

    /// <summary>Changing a theme colour changes every object coloured from that slot (their RGB is computed on read).</summary>
    public int RGB
    {
        get => rgb;
        set
        {
            rgb = value;
            presentation.Changed();
        }
    }
}

public sealed class PptThemeFontScheme
{
    private readonly PptPresentation presentation;

    internal PptThemeFontScheme(PptPresentation presentation)
    {
        this.presentation = presentation;
        MajorFont = new PptThemeFonts(presentation, "Calibri Light");
        MinorFont = new PptThemeFonts(presentation, "Calibri");
    }

    public PptThemeFonts MajorFont { get; }
    public PptThemeFonts MinorFont { get; }

    /// <summary>Writes the font scheme as a:fontScheme XML, which Load reads back.</summary>
    public void Save(string FileName)
    {
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        // Only the Latin and East Asian typefaces are written here, and Load reads only those two,
        // so the complex-script font (Item 2) is never saved or loaded. Office's majorFont and
        // minorFont elements also carry an a:cs typeface.
        XElement Fonts(string name, PptThemeFonts fonts) => new(a + name,
            new XElement(a + "latin", new XAttribute("typeface", fonts.Item(1).Name)),
            new XElement(a + "ea", new XAttribute("typeface", fonts.Item(3).Name)));
        new XDocument(new XElement(a + "fontScheme", new XAttribute("name", "Custom"),
            Fonts("majorFont", MajorFont), Fonts("minorFont", MinorFont))).Save(FileName);
    }

    public void Load(string FileName)
    {
        XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        var scheme = XDocument.Load(FileName).Descendants(a + "fontScheme").First();
        void Read(string name, PptThemeFonts fonts)
        {
            var element = scheme.Element(a + name);
            fonts.Item(1).Name = (string)element?.Element(a + "latin")?.Attribute("typeface") ?? fonts.Item(1).Name;
            fonts.Item(3).Name = (string)element?.Element(a + "ea")?.Attribute("typeface") ?? fonts.Item(3).Name;
        }
        Read("majorFont", MajorFont);
        Read("minorFont", MinorFont);
        presentation.Changed();
    }
}

/// <summary>Theme fonts by script: 1 Latin, 2 complex script, 3 East Asian.</summary>
public sealed class PptThemeFonts
{
    private readonly PptThemeFont[] fonts;

    internal PptThemeFonts(PptPresentation presentation, string latin) =>
        fonts = new[] { new PptThemeFont(presentation, latin), new PptThemeFont(presentation, string.Empty), new PptThemeFont(presentation, string.Empty) };

    public int Count => fonts.Length;
    public PptThemeFont Item(int Index) => Index >= 1 && Index <= 3 ? fonts[Index - 1] : throw Variant.Fail("Index out of bounds: " + Index);
    [System.Runtime.CompilerServices.IndexerName("_Default")]
    public PptThemeFont this[int Index] => Item(Index);
}

public sealed class PptThemeFont
{
    private readonly PptPresentation presentation;
    private string name;

    internal PptThemeFont(PptPresentation presentation, string name)
    {
        this.presentation = presentation;
        this.name = name;
    }

    public string Name
    {
        get => name;
        set
        {
            name = value ?? string.Empty;
            presentation.Changed();
        }
    }
}
