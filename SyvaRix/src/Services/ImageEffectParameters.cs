using System.Drawing.Imaging;
using System.Text.Json;

namespace SyvaRix.Services;

// What the image-effects panel asks for: its transparency mask layers (ImageEffectMaskLayer).
internal sealed record ImageEffectParameters(IReadOnlyList<ImageEffectMaskLayer> MaskLayers)
{
    public static ImageEffectParameters Default { get; } = new(Array.Empty<ImageEffectMaskLayer>());

    // A freshly loaded picture starts with its own colours and no mask.
    public static ImageEffectParameters InitialColor => Default;

    public static ImageEffectParameters FromJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("maskLayers", out var layers)
            || layers.ValueKind != JsonValueKind.Array)
        {
            return Default;
        }
        return new ImageEffectParameters(layers.EnumerateArray().Select(ImageEffectMaskLayer.FromJson).ToArray());
    }

    public ImageEffectParameters Normalize() =>
        new((MaskLayers ?? Array.Empty<ImageEffectMaskLayer>()).Select((layer, index) => layer.Normalize(index)).ToArray());

    public bool EquivalentTo(ImageEffectParameters? other) =>
        other is not null
        && MaskLayers.Count == other.MaskLayers.Count
        && MaskLayers.Zip(other.MaskLayers, (left, right) => left.EquivalentTo(right)).All(same => same);
}

// Renders a picture with its linear mask layers applied as transparency, scaled down to
// maximumDimension when one is given, and writes it as PNG.
internal static class ImageEffectRenderer
{
    public static Size Render(string source, string output, ImageEffectParameters parameters, int? maximumDimension, CancellationToken cancellationToken)
    {
        using var original = Image.FromFile(source);
        var scale = maximumDimension is int limit && Math.Max(original.Width, original.Height) > limit
            ? (double)limit / Math.Max(original.Width, original.Height)
            : 1.0;
        var size = new Size(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)));
        using var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.DrawImage(original, new Rectangle(Point.Empty, size));
        }
        var layers = parameters.MaskLayers.Where(layer => layer.Enabled && layer.Type == "linear").ToArray();
        if (layers.Length > 0)
        {
            for (var y = 0; y < size.Height; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                for (var x = 0; x < size.Width; x++)
                {
                    var opacity = layers.Aggregate(1.0, (current, layer) => current * LinearOpacity(layer, 100.0 * x / size.Width, 100.0 * y / size.Height));
                    var pixel = bitmap.GetPixel(x, y);
                    bitmap.SetPixel(x, y, Color.FromArgb((int)Math.Round(pixel.A * opacity), pixel));
                }
            }
        }
        bitmap.Save(output, ImageFormat.Png);
        return size;
    }

    // Opacity (0..1) of a linear layer at a point given in percent of the picture, projected on the
    // layer's start→end line and interpolated between its opacities.
    private static double LinearOpacity(ImageEffectMaskLayer layer, double x, double y)
    {
        var dx = layer.EndX - layer.StartX;
        var dy = layer.EndY - layer.StartY;
        var lengthSquared = (dx * dx) + (dy * dy);
        var t = lengthSquared <= 0 ? 1 : Math.Clamp((((x - layer.StartX) * dx) + ((y - layer.StartY) * dy)) / lengthSquared, 0, 1);
        return (layer.StartOpacity + ((layer.EndOpacity - layer.StartOpacity) * t)) / 100.0;
    }
}
