// Stand-in for PowerPoint's PictureFormat and its Crop: a picture shape shows its image in a picture
// rectangle (size, and centre offset from the shape's centre) clipped to the shape's frame.
namespace Microsoft.Office.Interop.PowerPoint.InMemory;

/// <summary>The image and where it lies: its natural size and the picture rectangle relative to the frame.</summary>
internal sealed class PictureGeometry
{
    public PictureGeometry(byte[] bytes, float width, float height)
    {
        Bytes = bytes;
        using var image = SlideRenderer.LoadImage(bytes);
        OriginalWidth = image.Width * 72f / 96f;
        OriginalHeight = image.Height * 72f / 96f;
        Width = width;
        Height = height;
    }

    public byte[] Bytes { get; }
    public float OriginalWidth { get; }
    public float OriginalHeight { get; }
    public float Width { get; set; }
    public float Height { get; set; }
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }

    public PictureGeometry Copy() => (PictureGeometry)MemberwiseClone();
}

/// <summary>Crop offsets in points of the picture's original size, as PowerPoint counts them.</summary>
public sealed class PptPictureFormat
{
    private readonly PptShape shape;

    internal PptPictureFormat(PptShape shape) => this.shape = shape;

    public PptCrop Crop => new(shape);

    public object CropLeft
    {
        get => (Frame.Left - Picture.Left) * Geometry.OriginalWidth / Geometry.Width;
        set => SetFrame(Picture.Left + Variant.Float(value) * Geometry.Width / Geometry.OriginalWidth, Frame.Top, Frame.Right, Frame.Bottom);
    }

    public object CropRight
    {
        get => (Picture.Right - Frame.Right) * Geometry.OriginalWidth / Geometry.Width;
        set => SetFrame(Frame.Left, Frame.Top, Picture.Right - Variant.Float(value) * Geometry.Width / Geometry.OriginalWidth, Frame.Bottom);
    }

    public object CropTop
    {
        get => (Frame.Top - Picture.Top) * Geometry.OriginalHeight / Geometry.Height;
        set => SetFrame(Frame.Left, Picture.Top + Variant.Float(value) * Geometry.Height / Geometry.OriginalHeight, Frame.Right, Frame.Bottom);
    }

    public object CropBottom
    {
        get => (Picture.Bottom - Frame.Bottom) * Geometry.OriginalHeight / Geometry.Height;
        set => SetFrame(Frame.Left, Frame.Top, Frame.Right, Picture.Bottom - Variant.Float(value) * Geometry.Height / Geometry.OriginalHeight);
    }

    private PictureGeometry Geometry => shape.PictureGeometry;
    private System.Drawing.RectangleF Frame => shape.Bounds;
    private System.Drawing.RectangleF Picture => shape.PictureBounds;

    /// <summary>Moves the frame's edges while the picture stays where it is on the slide.</summary>
    private void SetFrame(float left, float top, float right, float bottom)
    {
        var picture = Picture;
        shape.SetBounds(left, top, Math.Max(0f, right - left), Math.Max(0f, bottom - top));
        Geometry.OffsetX = picture.Left + picture.Width / 2 - (left + right) / 2;
        Geometry.OffsetY = picture.Top + picture.Height / 2 - (top + bottom) / 2;
        shape.Changed();
    }
}

/// <summary>The crop frame (ShapeLeft … ShapeHeight) and the picture rectangle (size, centre offset from the frame's centre).</summary>
public sealed class PptCrop
{
    private readonly PptShape shape;

    internal PptCrop(PptShape shape) => this.shape = shape;

    public object ShapeLeft { get => shape.Bounds.Left; set => Frame(Variant.Float(value), null, null, null); }
    public object ShapeTop { get => shape.Bounds.Top; set => Frame(null, Variant.Float(value), null, null); }
    public object ShapeWidth { get => shape.Bounds.Width; set => Frame(null, null, Variant.Float(value), null); }
    public object ShapeHeight { get => shape.Bounds.Height; set => Frame(null, null, null, Variant.Float(value)); }
    public object PictureWidth { get => shape.PictureGeometry.Width; set => Set(() => shape.PictureGeometry.Width = Variant.Float(value)); }
    public object PictureHeight { get => shape.PictureGeometry.Height; set => Set(() => shape.PictureGeometry.Height = Variant.Float(value)); }
    public object PictureOffsetX { get => shape.PictureGeometry.OffsetX; set => Set(() => shape.PictureGeometry.OffsetX = Variant.Float(value)); }
    public object PictureOffsetY { get => shape.PictureGeometry.OffsetY; set => Set(() => shape.PictureGeometry.OffsetY = Variant.Float(value)); }

    private void Frame(float? left, float? top, float? width, float? height)
    {
        var frame = shape.Bounds;
        shape.SetBounds(left ?? frame.Left, top ?? frame.Top, width ?? frame.Width, height ?? frame.Height);
        shape.Changed();
    }

    private void Set(Action change)
    {
        change();
        shape.Changed();
    }
}
