// Stand-in for PowerPoint's Shape, ShapeRange, GroupShapes and Adjustments: geometry (aspect lock,
// groups), z-order, selection, duplicate, format painter and export.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public sealed class PptShape : Shape
{
    private readonly List<PptShape> children = new();
    private float left, top, width, height;
    private string name;
    private int autoShapeType;
    private PptTags tags;
    private readonly PptPlaceholderFormat placeholder = new();

    internal PptShape(PptSlide slide, int id, int type, int autoShapeType)
    {
        Slide = slide;
        Id = id;
        Type = type;
        this.autoShapeType = autoShapeType;
        Fill = new PptFillFormat(this);
        Line = new PptLineFormat(this);
        Shadow = new PptShadowFormat(this);
        Text = new PptText(this);
        // Only a rounded rectangle gets an adjustment value here, and the AutoShapeType setter
        // resets it the same way. Every other autoshape starts with an Adjustments count of 0,
        // unlike PowerPoint, where shapes such as arrows and stars come with adjustments of their
        // own.
        Adjustments = new PptAdjustments(this, autoShapeType == (int)MsoAutoShapeType.msoShapeRoundedRectangle ? 0.16667f : (float?)null);
        bool filled = type == (int)MsoShapeType.msoAutoShape;
        Fill.Visible = filled ? -1 : 0;
        Line.Visible = filled || type == (int)MsoShapeType.msoLine ? -1 : 0;
    }

    public PptSlide Slide { get; private set; }
    public PptApplication Application => Slide.Application;
    /// <summary>The group holding this shape, or null for a shape directly on the slide.</summary>
    public PptShape ParentGroup { get; private set; }
    public object Parent => (object)ParentGroup ?? Slide;
    public int Id { get; }
    /// <summary>MsoShapeType: 1 autoshape, 6 group, 9 line, 13 picture, 14 placeholder, 17 text box, …</summary>
    public int Type { get; }

    public string Name
    {
        get => name ??= DefaultName();
        set
        {
            name = value;
            Changed();
        }
    }

    public object AutoShapeType
    {
        get => Type == (int)MsoShapeType.msoAutoShape || Type == (int)MsoShapeType.msoTextBox ? autoShapeType : (int)MsoAutoShapeType.msoShapeMixed;
        set
        {
            autoShapeType = Variant.Int(value);
            Adjustments.Reset(autoShapeType == (int)MsoAutoShapeType.msoShapeRoundedRectangle ? 0.16667f : (float?)null);
            Changed();
        }
    }

    public object Left
    {
        get => IsGroup ? children.Min(child => child.left) : left;
        set => MoveTo(Variant.Float(value), (float)Top);
    }

    public object Top
    {
        get => IsGroup ? children.Min(child => child.top) : top;
        set => MoveTo((float)Left, Variant.Float(value));
    }

    public object Width
    {
        get => IsGroup ? children.Max(child => child.left + child.width) - (float)Left : width;
        set => Resize(Variant.Float(value), null);
    }

    public object Height
    {
        get => IsGroup ? children.Max(child => child.top + child.height) - (float)Top : height;
        set => Resize(null, Variant.Float(value));
    }

    public object LockAspectRatio { get; set; } = 0;
    public object Rotation { get; set; } = 0f;
    public object Visible { get; set; } = -1;
    public object Locked { get; set; } = 0;
    public int HorizontalFlip { get; private set; }
    public int VerticalFlip { get; private set; }

    public int HasTextFrame => Type is 1 or 14 or 17 ? -1 : 0;
    /// <summary>PpPlaceholderType of a placeholder (1 title, 2 body, 3 centre title, …); other shapes throw.</summary>
    public PptPlaceholderFormat PlaceholderFormat => Type == (int)MsoShapeType.msoPlaceholder ? placeholder : throw Variant.Fail("This shape is not a placeholder.");
    /// <summary>
    /// All three are fixed at 0 in this stub, so no shape reports a table, chart or SmartArt.
    /// PowerPoint returns msoTrue for a shape that holds one.
    /// </summary>
    public int HasTable => 0;
    public int HasChart => 0;
    public int HasSmartArt => 0;
    public PptTextFrame TextFrame => HasTextFrame != 0 ? new PptTextFrame(Text, legacy: true) : throw Variant.Fail("This shape has no text frame.");
    public PptTextFrame TextFrame2 => HasTextFrame != 0 ? new PptTextFrame(Text, legacy: false) : throw Variant.Fail("This shape has no text frame.");
    public PptFillFormat Fill { get; private set; }
    public PptLineFormat Line { get; private set; }
    public PptShadowFormat Shadow { get; private set; }
    public PptAdjustments Adjustments { get; }
    public PptTags Tags => tags ??= new PptTags(Changed);
    public PptGroupShapes GroupItems => IsGroup ? new PptGroupShapes(children) : throw Variant.Fail("This member can only be accessed for a group.");
    /// <summary>A media shape's file.</summary>
    public string MediaPath { get; internal set; }
    /// <summary>A picture shape's image file bytes.</summary>
    public byte[] Picture => PictureGeometry?.Bytes;
    public PptPictureFormat PictureFormat => PictureGeometry != null ? new PptPictureFormat(this) : throw Variant.Fail("This shape is not a picture.");
    internal PictureGeometry PictureGeometry { get; set; }
    internal System.Drawing.RectangleF Bounds => new((float)Left, (float)Top, (float)Width, (float)Height);

    /// <summary>Where the whole image lies on the slide (beyond the frame where it is cropped).</summary>
    internal System.Drawing.RectangleF PictureBounds
    {
        get
        {
            var frame = Bounds;
            float centerX = frame.Left + frame.Width / 2 + PictureGeometry.OffsetX, centerY = frame.Top + frame.Height / 2 + PictureGeometry.OffsetY;
            return new(centerX - PictureGeometry.Width / 2, centerY - PictureGeometry.Height / 2, PictureGeometry.Width, PictureGeometry.Height);
        }
    }
    internal PptText Text { get; private set; }
    internal bool IsGroup => Type == (int)MsoShapeType.msoGroup;
    internal IReadOnlyList<PptShape> Children => children;

    /// <summary>1-based position from the back among the shapes beside it.</summary>
    public int ZOrderPosition => Siblings.IndexOf(this) + 1;

    public void ZOrder(object ZOrderCmd)
    {
        var siblings = Siblings;
        int index = siblings.IndexOf(this);
        int target = Variant.Int(ZOrderCmd) switch
        {
            (int)MsoZOrderCmd.msoBringToFront => siblings.Count - 1,
            (int)MsoZOrderCmd.msoSendToBack => 0,
            (int)MsoZOrderCmd.msoBringForward => Math.Min(siblings.Count - 1, index + 1),
            (int)MsoZOrderCmd.msoSendBackward => Math.Max(0, index - 1),
            _ => throw Variant.Fail("The z-order command isn't supported.")
        };
        siblings.RemoveAt(index);
        siblings.Insert(target, this);
        Changed();
    }

    /// <summary>A copy on top of the slide, offset down and right as PowerPoint places it.</summary>
    public PptShapeRange Duplicate()
    {
        var copy = Clone(Slide, null, new Dictionary<PptShape, PptShape>());
        copy.MoveTo((float)Left + DuplicateOffset, (float)Top + DuplicateOffset);
        Slide.Shapes.AddExisting(copy);
        return new PptShapeRange(new[] { copy });
    }

    public void Delete()
    {
        Application.ActiveWindow?.Forget(this);
        Slide.TimeLine.MainSequence.RemoveEffectsOf(this);
        Siblings.Remove(this);
        Changed();
    }

    public void Select(object Replace = null)
    {
        var window = Application.ActiveWindow ?? throw Variant.Fail("No window is open.");
        window.SelectShape(this, Replace == null || Variant.Tri(Replace) != 0);
    }

    public void Flip(object FlipCmd)
    {
        if (Variant.Int(FlipCmd) == (int)MsoFlipCmd.msoFlipHorizontal)
        {
            HorizontalFlip = HorizontalFlip == 0 ? -1 : 0;
        }
        else
        {
            VerticalFlip = VerticalFlip == 0 ? -1 : 0;
        }
        Changed();
    }

    public void IncrementLeft(object Increment) => Left = (float)Left + Variant.Float(Increment);
    public void IncrementTop(object Increment) => Top = (float)Top + Variant.Float(Increment);

    /// <summary>Format painter: keeps this shape's fill, line, shadow and font for Apply.</summary>
    public void PickUp() => Application.PickedUpFormat = Clone(Slide, null, new Dictionary<PptShape, PptShape>());

    public void Apply()
    {
        var source = Application.PickedUpFormat ?? throw Variant.Fail("No format has been picked up.");
        Fill = source.Fill.CopyFor(this);
        Line = source.Line.CopyFor(this);
        Shadow = source.Shadow.CopyFor(this);
        Text.CopyFormatFrom(source.Text);
        Changed();
    }

    /// <summary>Renders the shape alone; the size defaults to its size in pixels at 96 dpi.</summary>
    public void Export(string PathName, object Filter, object ScaleWidth = null, object ScaleHeight = null)
    {
        int pixelWidth = ScaleWidth != null && Variant.Int(ScaleWidth) > 0 ? Variant.Int(ScaleWidth) : Math.Max(1, (int)Math.Round((float)Width * 96f / 72f));
        int pixelHeight = ScaleHeight != null && Variant.Int(ScaleHeight) > 0 ? Variant.Int(ScaleHeight) : Math.Max(1, (int)Math.Round((float)Height * 96f / 72f));
        SlideRenderer.ExportShape(this, PathName, Convert.ToString(Filter), pixelWidth, pixelHeight);
    }

    internal const float DuplicateOffset = 10f;

    internal List<PptShape> Siblings => ParentGroup != null ? ParentGroup.children : SlideItems();

    internal void SetBounds(float x, float y, float w, float h)
    {
        left = x;
        top = y;
        width = w;
        height = h;
    }

    internal void AddChild(PptShape child)
    {
        child.ParentGroup = this;
        children.Add(child);
    }

    internal PptShape Clone(PptSlide slide, PptShape parentGroup, Dictionary<PptShape, PptShape> map)
    {
        var copy = new PptShape(slide, slide.Presentation.NewShapeId(), Type, autoShapeType)
        {
            left = left, top = top, width = width, height = height,
            LockAspectRatio = LockAspectRatio, Rotation = Rotation, Visible = Visible, Locked = Locked,
            HorizontalFlip = HorizontalFlip, VerticalFlip = VerticalFlip, MediaPath = MediaPath, PictureGeometry = PictureGeometry?.Copy(), ParentGroup = parentGroup
        };
        copy.name = name == null ? null : BaseName(name) + " " + (copy.Id - 1);
        copy.Fill = Fill.CopyFor(copy);
        copy.Line = Line.CopyFor(copy);
        copy.Shadow = Shadow.CopyFor(copy);
        copy.Text = Text.CopyFor(copy);
        copy.Adjustments.CopyFrom(Adjustments);
        tags?.CopyTo(copy.Tags);
        copy.placeholder.Type = placeholder.Type;
        copy.children.AddRange(children.Select(child => child.Clone(slide, copy, map)));
        map[this] = copy;
        return copy;
    }

    internal void Changed() => Slide.Presentation.Changed();

    private List<PptShape> SlideItems() => (List<PptShape>)Slide.Shapes.Ordered;

    private void MoveTo(float x, float y)
    {
        float dx = x - (float)Left, dy = y - (float)Top;
        Offset(dx, dy);
        Changed();
    }

    private void Offset(float dx, float dy)
    {
        left += dx;
        top += dy;
        children.ForEach(child => child.Offset(dx, dy));
    }

    /// <summary>With the aspect ratio locked, setting one side scales the other by the same factor.</summary>
    private void Resize(float? newWidth, float? newHeight)
    {
        float oldWidth = (float)Width, oldHeight = (float)Height;
        float sx = newWidth.HasValue && oldWidth > 0 ? newWidth.Value / oldWidth : 1f;
        float sy = newHeight.HasValue && oldHeight > 0 ? newHeight.Value / oldHeight : 1f;
        if (Variant.Tri(LockAspectRatio) != 0)
        {
            sx = sy = newWidth.HasValue ? sx : sy;
        }
        Scale(sx, sy, (float)Left, (float)Top);
        if (!IsGroup && oldWidth <= 0 && newWidth.HasValue)
        {
            width = newWidth.Value;
        }
        if (!IsGroup && oldHeight <= 0 && newHeight.HasValue)
        {
            height = newHeight.Value;
        }
        Changed();
    }

    private void Scale(float sx, float sy, float originX, float originY)
    {
        left = originX + (left - originX) * sx;
        top = originY + (top - originY) * sy;
        width *= sx;
        height *= sy;
        if (PictureGeometry != null)
        {
            PictureGeometry.Width *= sx;
            PictureGeometry.Height *= sy;
            PictureGeometry.OffsetX *= sx;
            PictureGeometry.OffsetY *= sy;
        }
        children.ForEach(child => child.Scale(sx, sy, originX, originY));
    }

    private string DefaultName() => Type switch
    {
        (int)MsoShapeType.msoTextBox => "TextBox",
        (int)MsoShapeType.msoPicture => "Picture",
        (int)MsoShapeType.msoGroup => "Group",
        (int)MsoShapeType.msoLine => "Straight Connector",
        _ => autoShapeType == (int)MsoAutoShapeType.msoShapeOval ? "Oval" : autoShapeType == (int)MsoAutoShapeType.msoShapeRoundedRectangle ? "Rounded Rectangle" : "Rectangle"
    } + " " + (Id - 1);

    private static string BaseName(string value)
    {
        int space = value.LastIndexOf(' ');
        return space > 0 && int.TryParse(value.Substring(space + 1), out _) ? value.Substring(0, space) : value;
    }

    float Shape.Left { get => (float)Left; set => Left = value; }
    float Shape.Top { get => (float)Top; set => Top = value; }
    float Shape.Width { get => (float)Width; set => Width = value; }
    float Shape.Height { get => (float)Height; set => Height = value; }
    MsoShapeType Shape.Type => (MsoShapeType)Type;
    MsoAutoShapeType Shape.AutoShapeType { get => (MsoAutoShapeType)(int)AutoShapeType; set => AutoShapeType = (int)value; }
    Adjustments Shape.Adjustments => Adjustments;
    GroupShapes Shape.GroupItems => GroupItems;
    FillFormat Shape.Fill => Fill;
    TextFrame Shape.TextFrame => TextFrame;
    Microsoft.Office.Core.TextFrame2 Shape.TextFrame2 => TextFrame2;
    void Shape.ZOrder(MsoZOrderCmd ZOrderCmd) => ZOrder((int)ZOrderCmd);
    ShapeRange Shape.Duplicate() => Duplicate();
    void Shape.Select(MsoTriState Replace) => Select((int)Replace);
}

public sealed class PptPlaceholderFormat
{
    public int Type { get; set; } = 2;
}

public sealed class PptShapeRange : ComCollection<PptShape>, ShapeRange
{
    private readonly List<PptShape> items;

    internal PptShapeRange(IEnumerable<PptShape> shapes) => items = shapes.ToList();

    protected override IList<PptShape> Items => items;
    protected override string NameOf(PptShape item) => item.Name;

    public void Select(object Replace = null)
    {
        bool replace = Replace == null || Variant.Tri(Replace) != 0;
        foreach (var shape in items)
        {
            shape.Select(replace ? -1 : 0);
            replace = false;
        }
    }

    public void Delete() => items.ToList().ForEach(shape => shape.Delete());

    public void Flip(object FlipCmd) => items.ForEach(shape => shape.Flip(FlipCmd));

    /// <summary>Intersect (MsoMergeCmd 3): the shapes are replaced by one shape with the primary shape's format
    /// covering the area they share. The stand-in computes it where that area is a rectangle, or one shape lying
    /// inside all the others; other outlines it refuses.</summary>
    public void MergeShapes(object MergeCmd, object PrimaryShape = null)
    {
        if (Variant.Int(MergeCmd) != 3 || items.Count < 2 || items.Any(shape => shape.Type != (int)MsoShapeType.msoAutoShape || Variant.Float(shape.Rotation) != 0f))
        {
            throw Variant.Fail("The stand-in merges only unrotated autoshapes by intersection.");
        }
        var primary = PrimaryShape as PptShape ?? items[0];
        var area = items.Select(shape => shape.Bounds).Aggregate(System.Drawing.RectangleF.Intersect);
        var curved = items.Where(shape => (int)shape.AutoShapeType != (int)MsoAutoShapeType.msoShapeRectangle).ToList();
        if (area.Width <= 0 || area.Height <= 0 || curved.Count > 1 || (curved.Count == 1 && curved[0].Bounds != area))
        {
            throw Variant.Fail("The shapes' shared area can't be computed by the stand-in.");
        }
        var slide = primary.Slide;
        var merged = primary.Clone(slide, null, new Dictionary<PptShape, PptShape>());
        merged.AutoShapeType = curved.Count == 1 ? curved[0].AutoShapeType : (int)MsoAutoShapeType.msoShapeRectangle;
        merged.SetBounds(area.X, area.Y, area.Width, area.Height);
        items.ForEach(shape => shape.Delete());
        slide.Shapes.AddExisting(merged);
        if (slide.Application.ActiveWindow?.View.Slide == slide)
        {
            merged.Select(-1);
        }
    }

    public PptTextFrame TextFrame => Single().TextFrame;
    public PptTextFrame TextFrame2 => Single().TextFrame2;
    /// <summary>
    /// The range's Fill is the first shape's Fill, so a change to it formats only that shape. In
    /// PowerPoint, a range's Fill formats every shape in the range.
    /// </summary>
    public PptFillFormat Fill => Single().Fill;

    private PptShape Single() => items.Count > 0 ? items[0] : throw Variant.Fail("The range is empty.");

    Shape ShapeRange.this[object Index] => Item(Index);
    void ShapeRange.Select(MsoTriState Replace) => Select((int)Replace);
    void ShapeRange.Flip(MsoFlipCmd FlipCmd) => Flip((int)FlipCmd);
}

public sealed class PptGroupShapes : ComCollection<PptShape>, GroupShapes
{
    private readonly IList<PptShape> items;
    internal PptGroupShapes(IList<PptShape> items) => this.items = items;
    protected override IList<PptShape> Items => items;
    protected override string NameOf(PptShape item) => item.Name;
    Shape GroupShapes.this[object Index] => Item(Index);
}

/// <summary>Autoshape adjustments; a rounded rectangle's first value is the corner radius over the shorter side.</summary>
public sealed class PptAdjustments : Adjustments
{
    private readonly PptShape shape;
    private readonly List<float> values = new();

    internal PptAdjustments(PptShape shape, float? first)
    {
        this.shape = shape;
        Reset(first);
    }

    public int Count => values.Count;

    [System.Runtime.CompilerServices.IndexerName("_Default")]
    public float this[int Index]
    {
        get => Item(Index);
        set
        {
            Check(Index);
            values[Index - 1] = value;
            shape.Changed();
        }
    }

    public float Item(int Index)
    {
        Check(Index);
        return values[Index - 1];
    }

    internal void Reset(float? first)
    {
        values.Clear();
        if (first.HasValue)
        {
            values.Add(first.Value);
        }
    }

    internal void Load(IEnumerable<float> source) => values.AddRange(source);

    internal void CopyFrom(PptAdjustments source)
    {
        values.Clear();
        values.AddRange(source.values);
    }

    private void Check(int index)
    {
        if (index < 1 || index > values.Count)
        {
            throw Variant.Fail("Index out of bounds: " + index);
        }
    }
}
