// Stand-in for PowerPoint's fill, line, shadow and colour formats: theme-coloured RGB is computed from
// the presentation's theme slot and brightness; gradients keep their stops.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptColorFormat : ColorFormat
{
    private readonly PptShape shape;
    private int rgb;
    private int themeColor;
    private float brightness;

    internal PptColorFormat(PptShape shape, int rgb)
    {
        this.shape = shape;
        this.rgb = rgb;
    }

    /// <summary>BGR-packed as Office packs it; a theme colour reads as its slot's colour with the brightness applied.</summary>
    public int RGB
    {
        get
        {
            var theme = shape?.Slide.Master.Theme.ThemeColorScheme;
            return themeColor > 0 && theme != null ? ColorMath.WithBrightness(theme.Colors(ColorMath.SchemeSlot(themeColor)).RGB, brightness) : rgb;
        }
        set
        {
            rgb = value;
            themeColor = 0;
            brightness = 0f;
            shape?.Changed();
        }
    }

    public object ObjectThemeColor
    {
        get => themeColor;
        set
        {
            themeColor = Variant.Int(value);
            shape?.Changed();
        }
    }

    public object Brightness
    {
        get => brightness;
        set
        {
            brightness = Math.Max(-1f, Math.Min(1f, Variant.Float(value)));
            shape?.Changed();
        }
    }

    internal PptColorFormat CopyFor(PptShape owner) => new(owner, rgb) { themeColor = themeColor, brightness = brightness };

    float ColorFormat.Brightness { get => brightness; set => Brightness = value; }
    MsoThemeColorIndex ColorFormat.ObjectThemeColor { get => (MsoThemeColorIndex)themeColor; set => ObjectThemeColor = (int)value; }
}

public sealed class PptFillFormat : FillFormat
{
    private readonly PptShape shape;
    private object visible = -1;
    private object transparency = 0f;

    internal PptFillFormat(PptShape shape)
    {
        this.shape = shape;
        ForeColor = new PptColorFormat(shape, ColorMath.FromHex(0x4472C4));
        BackColor = new PptColorFormat(shape, ColorMath.FromHex(0xFFFFFF));
        GradientStops = new PptGradientStops(shape);
    }

    public object Visible { get => visible; set { visible = Variant.Tri(value); shape?.Changed(); } }
    public object Transparency { get => transparency; set { transparency = Variant.Float(value); shape?.Changed(); } }
    /// <summary>MsoFillType: 1 solid, 3 gradient.</summary>
    public int Type { get; private set; } = 1;
    public PptColorFormat ForeColor { get; private set; }
    public PptColorFormat BackColor { get; private set; }
    public PptGradientStops GradientStops { get; private set; }
    public int GradientStyle { get; private set; }
    public object GradientAngle { get; set; } = 0f;

    public void Solid()
    {
        Type = 1;
        visible = -1;
        GradientStops.Clear();
        shape?.Changed();
    }

    /// <summary>Fore colour to a tint (degree towards 1) or shade (towards 0) of it.</summary>
    public void OneColorGradient(object Style, object Variant, object Degree)
    {
        // Variant is read by neither gradient method here, so every variant of a style gives the
        // same two stops. In PowerPoint, Variant picks one of the style's variants, and those
        // variants differ in direction or in colour order.
        float degree = InMemory.Variant.Float(Degree);
        StartGradient(Style, ColorMath.WithBrightness(ForeColor.RGB, (degree - 0.5f) * 2f));
    }

    public void TwoColorGradient(object Style, object Variant) => StartGradient(Style, BackColor.RGB);

    internal PptFillFormat CopyFor(PptShape owner) => new(owner)
    {
        visible = visible, transparency = transparency, Type = Type, GradientStyle = GradientStyle, GradientAngle = GradientAngle,
        ForeColor = ForeColor.CopyFor(owner), BackColor = BackColor.CopyFor(owner), GradientStops = GradientStops.CopyFor(owner)
    };

    private void StartGradient(object style, int endRgb)
    {
        Type = 3;
        visible = -1;
        GradientStyle = InMemory.Variant.Int(style);
        GradientAngle = GradientStyle switch { 1 => 90f, 3 => 45f, 4 => 135f, _ => 0f };
        GradientStops.Clear();
        GradientStops.Insert(ForeColor.RGB, 0f);
        GradientStops.Insert(endRgb, 1f);
    }

    MsoTriState FillFormat.Visible { get => (MsoTriState)(int)visible; set => Visible = (int)value; }
    float FillFormat.Transparency { get => (float)transparency; set => Transparency = value; }
    ColorFormat FillFormat.ForeColor => ForeColor;
}

public sealed class PptGradientStops : ComCollection<PptGradientStop>
{
    private readonly PptShape shape;
    private readonly List<PptGradientStop> items = new();

    internal PptGradientStops(PptShape shape) => this.shape = shape;

    protected override IList<PptGradientStop> Items => items;

    /// <summary>Adds a stop in position order.</summary>
    public void Insert(object RGB, object Position, object Transparency = null, int Index = -1)
    {
        var stop = new PptGradientStop(shape, Variant.Int(RGB), Variant.Float(Position), Transparency == null ? 0f : Variant.Float(Transparency));
        int at = Index > 0 ? Math.Min(items.Count, Index - 1) : items.Count(existing => Variant.Float(existing.Position) <= stop.PositionValue);
        items.Insert(at, stop);
        shape?.Changed();
    }

    /// <summary>A gradient keeps at least two stops: PowerPoint refuses to delete below that.</summary>
    public void Delete(int Index = -1)
    {
        if (items.Count <= 2)
        {
            throw Variant.Fail("A gradient needs at least two stops.");
        }
        items.RemoveAt(Index > 0 ? Index - 1 : items.Count - 1);
        shape?.Changed();
    }

    internal void Clear() => items.Clear();

    internal PptGradientStops CopyFor(PptShape owner)
    {
        var copy = new PptGradientStops(owner);
        copy.items.AddRange(items.Select(stop => new PptGradientStop(owner, stop.Color.RGB, stop.PositionValue, stop.TransparencyValue)));
        return copy;
    }
}

public sealed class PptGradientStop
{
    internal PptGradientStop(PptShape shape, int rgb, float position, float transparency)
    {
        Color = new PptColorFormat(shape, rgb);
        Position = position;
        Transparency = transparency;
    }

    public PptColorFormat Color { get; }
    public object Position { get; set; }
    public object Transparency { get; set; }
    internal float PositionValue => Variant.Float(Position);
    internal float TransparencyValue => Variant.Float(Transparency);
}

public sealed class PptLineFormat
{
    private readonly PptShape shape;

    internal PptLineFormat(PptShape shape)
    {
        this.shape = shape;
        ForeColor = new PptColorFormat(shape, ColorMath.FromHex(0x2F528F));
    }

    public object Visible { get; set; } = -1;
    public PptColorFormat ForeColor { get; private set; }
    public object Weight { get; set; } = 0.75f;
    public object Transparency { get; set; } = 0f;
    /// <summary>MsoLineDashStyle, 1 solid.</summary>
    public object DashStyle { get; set; } = 1;
    /// <summary>MsoArrowheadStyle, 1 none.</summary>
    public object BeginArrowheadStyle { get; set; } = 1;
    public object EndArrowheadStyle { get; set; } = 1;

    internal PptLineFormat CopyFor(PptShape owner) => new(owner)
    {
        Visible = Visible, ForeColor = ForeColor.CopyFor(owner), Weight = Weight, Transparency = Transparency,
        DashStyle = DashStyle, BeginArrowheadStyle = BeginArrowheadStyle, EndArrowheadStyle = EndArrowheadStyle
    };
}

public sealed class PptShadowFormat
{
    internal PptShadowFormat(PptShape shape) => ForeColor = new PptColorFormat(shape, 0);

    public object Visible { get; set; } = 0;
    public object Type { get; set; } = 0;
    public PptColorFormat ForeColor { get; private set; }
    public object Transparency { get; set; } = 0.6f;
    public object Size { get; set; } = 100f;
    public object Blur { get; set; } = 4f;
    public object OffsetX { get; set; } = 2f;
    public object OffsetY { get; set; } = 2f;

    internal PptShadowFormat CopyFor(PptShape owner) => new(owner)
    {
        Visible = Visible, Type = Type, ForeColor = ForeColor.CopyFor(owner), Transparency = Transparency,
        Size = Size, Blur = Blur, OffsetX = OffsetX, OffsetY = OffsetY
    };
}

/// <summary>Office colours: BGR-packed ints, theme slots and brightness as a change of HSL lightness.</summary>
public static class ColorMath
{
    /// <summary>0xRRGGBB as Office's BGR-packed RGB value.</summary>
    public static int FromHex(int hex) => ((hex >> 16) & 0xFF) | (hex & 0xFF00) | ((hex & 0xFF) << 16);

    public static System.Drawing.Color ToColor(int rgb) => System.Drawing.Color.FromArgb(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);

    /// <summary>MsoThemeColorIndex to the colour scheme slot (Text1/Background1/Text2/Background2 name Dark1/Light1/Dark2/Light2).</summary>
    internal static int SchemeSlot(int themeColor) => themeColor > 12 ? themeColor - 12 : themeColor;

    /// <summary>Positive brightness moves lightness towards white, negative towards black, by that fraction.</summary>
    public static int WithBrightness(int rgb, float brightness)
    {
        if (brightness == 0f)
        {
            return rgb;
        }
        var color = ToColor(rgb);
        double h = color.GetHue(), s = color.GetSaturation(), l = color.GetBrightness();
        l = brightness > 0 ? l * (1 - brightness) + brightness : l * (1 + brightness);
        double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = l - c / 2;
        var (r, g, b) = (int)(h / 60) switch { 0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x) };
        int Byte(double value) => (int)Math.Round(Math.Max(0, Math.Min(1, value + m)) * 255);
        return Byte(r) | (Byte(g) << 8) | (Byte(b) << 16);
    }
}
