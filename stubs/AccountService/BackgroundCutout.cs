// Part of the account service stand-in: the cut-out it answers for a picture. The background is the
// region of the border's most common colour that reaches the picture's edge; it is flood-filled from
// the border and made transparent, and every other pixel is kept as it is.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace AccountServiceStandIn;

internal static class BackgroundCutout
{
    private const int Tolerance = 24;

    public static byte[] Cut(byte[] picture)
    {
        using var source = new Bitmap(new MemoryStream(picture));
        using var image = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        var (width, height) = (image.Width, image.Height);
        var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        var pixels = new int[width * height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

        var border = Enumerable.Range(0, width).SelectMany(x => new[] { x, x + ((height - 1) * width) })
            .Concat(Enumerable.Range(0, height).SelectMany(y => new[] { y * width, (y * width) + width - 1 }))
            .Distinct().ToArray();
        var background = border.GroupBy(index => pixels[index]).OrderByDescending(group => group.Count()).First().Key;
        var seen = new bool[pixels.Length];
        var pending = new Stack<int>(border.Where(index => IsBackground(pixels[index], background)));
        foreach (var index in pending)
        {
            seen[index] = true;
        }
        while (pending.Count > 0)
        {
            var index = pending.Pop();
            pixels[index] &= 0x00FFFFFF;
            var (x, y) = (index % width, index / width);
            foreach (var next in new[] { x > 0 ? index - 1 : -1, x < width - 1 ? index + 1 : -1, y > 0 ? index - width : -1, y < height - 1 ? index + width : -1 })
            {
                if (next >= 0 && !seen[next] && IsBackground(pixels[next], background))
                {
                    seen[next] = true;
                    pending.Push(next);
                }
            }
        }

        Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        image.UnlockBits(data);
        using var output = new MemoryStream();
        image.Save(output, ImageFormat.Png);
        return output.ToArray();
    }

    private static bool IsBackground(int pixel, int background) =>
        (pixel >> 24 & 0xFF) == 0 || new[] { 0, 8, 16 }.All(shift => Math.Abs((pixel >> shift & 0xFF) - (background >> shift & 0xFF)) <= Tolerance);
}
