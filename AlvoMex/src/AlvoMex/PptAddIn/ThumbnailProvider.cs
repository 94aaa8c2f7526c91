using System;
using System.Drawing;

namespace AlvoMex.PptAddIn
{
    /// <summary>
    /// Thumbnails for reference files. A file the image decoder can read is scaled to fit within
    /// the requested size, keeping its proportions; for anything else (PDF, PowerPoint files,
    /// formats the decoder lacks) the result is null and the cards show an empty picture box.
    /// </summary>
    internal static class ThumbnailProvider
    {
        public static Image TryCreate(string path, Size size)
        {
            try
            {
                using (Image source = Image.FromFile(path))
                {
                    double scale = Math.Min(1D, Math.Min(
                        (double)size.Width / source.Width, (double)size.Height / source.Height));
                    return new Bitmap(source,
                        Math.Max(1, (int)Math.Round(source.Width * scale)),
                        Math.Max(1, (int)Math.Round(source.Height * scale)));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
