// Stand-in for PowerPoint's rendering: draws a slide or a shape (fills, gradients, outlines, pictures,
// text lines) with System.Drawing, for Export and for the stand-in host's window.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint.InMemory;

public static class SlideRenderer
{
    /// <summary>Draws the slide's shapes back to front; the graphics' transform maps slide points to the target.</summary>
    public static void Draw(Graphics graphics, PptSlide slide)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        foreach (var shape in slide.Shapes.Ordered)
        {
            DrawShape(graphics, shape);
        }
    }

    internal static void ExportSlide(PptSlide slide, string fileName, string filter, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // Only a white background and the slide's own shapes are drawn. PowerPoint's export
            // also draws the slide's background fill and the shapes of its layout and master.
            graphics.Clear(Color.White);
            graphics.ScaleTransform(width / slide.Presentation.PageSetup.SlideWidth, height / slide.Presentation.PageSetup.SlideHeight);
            Draw(graphics, slide);
        }
        bitmap.Save(fileName, Format(filter));
    }

    internal static void ExportShape(PptShape shape, string fileName, string filter, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.ScaleTransform(width / Math.Max(1f, (float)shape.Width), height / Math.Max(1f, (float)shape.Height));
            graphics.TranslateTransform(-(float)shape.Left, -(float)shape.Top);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawShape(graphics, shape);
        }
        bitmap.Save(fileName, Format(filter));
    }

    internal static Image LoadImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        return new Bitmap(Image.FromStream(stream));
    }

    private static void DrawShape(Graphics graphics, PptShape shape)
    {
        if (Variant.Tri(shape.Visible) == 0)
        {
            return;
        }
        if (shape.IsGroup)
        {
            foreach (var child in shape.Children)
            {
                DrawShape(graphics, child);
            }
            return;
        }
        var bounds = new RectangleF((float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height);
        var state = graphics.Save();
        float rotation = Variant.Float(shape.Rotation);
        graphics.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        graphics.RotateTransform(rotation);
        graphics.TranslateTransform(-(bounds.X + bounds.Width / 2), -(bounds.Y + bounds.Height / 2));
        var rotated = graphics.Save();
        // A flip mirrors the outline and the picture; the text stays readable, as in PowerPoint.
        graphics.TranslateTransform(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        graphics.ScaleTransform(shape.HorizontalFlip != 0 ? -1 : 1, shape.VerticalFlip != 0 ? -1 : 1);
        graphics.TranslateTransform(-(bounds.X + bounds.Width / 2), -(bounds.Y + bounds.Height / 2));
        if (shape.PictureGeometry != null)
        {
            using var image = LoadImage(shape.Picture);
            var clip = graphics.Clip;
            graphics.SetClip(bounds);
            graphics.DrawImage(image, shape.PictureBounds);
            graphics.Clip = clip;
        }
        else
        {
            using var path = Outline(shape, bounds);
            using (var brush = FillBrush(shape.Fill, bounds))
            {
                if (brush != null)
                {
                    graphics.FillPath(brush, path);
                }
            }
            if (Variant.Tri(shape.Line.Visible) != 0)
            {
                using var pen = new Pen(WithAlpha(shape.Line.ForeColor.RGB, Variant.Float(shape.Line.Transparency)), Math.Max(0.25f, Variant.Float(shape.Line.Weight)));
                graphics.DrawPath(pen, path);
            }
        }
        graphics.Restore(rotated);
        if (shape.HasTextFrame != 0 && shape.Text.Value.Length > 0)
        {
            DrawText(graphics, shape, bounds);
        }
        graphics.Restore(state);
    }

    private static GraphicsPath Outline(PptShape shape, RectangleF bounds)
    {
        var path = new GraphicsPath();
        int type = (int)shape.AutoShapeType;
        if (shape.Type == (int)MsoShapeType.msoLine)
        {
            path.AddLine(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
        }
        else if (type == (int)MsoAutoShapeType.msoShapeOval)
        {
            path.AddEllipse(bounds);
        }
        else if (type == (int)MsoAutoShapeType.msoShapeRoundedRectangle && shape.Adjustments.Count > 0 && shape.Adjustments[1] > 0f)
        {
            float diameter = Math.Max(0.01f, 2f * shape.Adjustments[1] * Math.Min(bounds.Width, bounds.Height));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
        }
        else
        {
            // Any auto shape type other than an oval or a rounded rectangle is drawn as its
            // bounding rectangle, while PowerPoint draws each type's own geometry.
            path.AddRectangle(bounds);
        }
        return path;
    }

    private static Brush FillBrush(PptFillFormat fill, RectangleF bounds)
    {
        if (Variant.Tri(fill.Visible) == 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }
        float transparency = Variant.Float(fill.Transparency);
        if (fill.Type != 3 || fill.GradientStops.Count < 2)
        {
            return new SolidBrush(WithAlpha(fill.ForeColor.RGB, transparency));
        }
        var stops = Enumerable.Range(1, fill.GradientStops.Count).Select(i => fill.GradientStops.Item(i)).OrderBy(stop => stop.PositionValue).ToList();
        // Every gradient is drawn as a linear gradient at the fill's angle. PowerPoint also draws
        // radial, rectangular and path gradients.
        var brush = new LinearGradientBrush(bounds, Color.Black, Color.White, Variant.Float(fill.GradientAngle));
        var positions = stops.Select(stop => Math.Max(0f, Math.Min(1f, stop.PositionValue))).ToList();
        positions[0] = 0f;
        positions[positions.Count - 1] = 1f;
        brush.InterpolationColors = new ColorBlend(stops.Count)
        {
            Colors = stops.Select(stop => WithAlpha(stop.Color.RGB, Math.Max(transparency, stop.TransparencyValue))).ToArray(),
            Positions = positions.ToArray()
        };
        return brush;
    }

    private static void DrawText(Graphics graphics, PptShape shape, RectangleF bounds)
    {
        var text = shape.Text;
        using var font = text.Font.CreateDrawingFont();
        using var brush = new SolidBrush(WithAlpha(text.Font.Color.RGB, 0f));
        float inner = bounds.Width - Variant.Float(text.MarginLeft) - Variant.Float(text.MarginRight);
        var lines = text.Layout();
        float contentHeight = lines.Sum(line => line.Height);
        // Vertical placement depends on the shape type: text boxes are anchored at the top and
        // other shapes are centered. PowerPoint uses the text frame's vertical anchor setting
        // instead.
        float y = shape.Type == (int)MsoShapeType.msoTextBox
            ? bounds.Top + Variant.Float(text.MarginTop)
            : bounds.Top + (bounds.Height - contentHeight) / 2f;
        foreach (var line in lines)
        {
            string value = text.Value.Substring(line.Start, line.Length).TrimEnd('\r', '\v');
            float x = bounds.Left + Variant.Float(text.MarginLeft) + text.Paragraph.Offset(inner, line.Width);
            graphics.DrawString(value, font, brush, x, y, StringFormat.GenericTypographic);
            y += line.Height;
        }
    }

    private static Color WithAlpha(int rgb, float transparency) =>
        Color.FromArgb((int)Math.Round(255 * (1 - Math.Max(0f, Math.Min(1f, transparency)))), ColorMath.ToColor(rgb));

    private static ImageFormat Format(string filter) => (filter ?? "PNG").Trim().ToUpperInvariant() switch
    {
        "JPG" or "JPEG" => ImageFormat.Jpeg,
        "BMP" => ImageFormat.Bmp,
        "GIF" => ImageFormat.Gif,
        _ => ImageFormat.Png
    };
}
