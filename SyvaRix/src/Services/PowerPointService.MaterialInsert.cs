/*
 * Inserts a file onto the current slide, with the route chosen by extension. Picture types go to
 * InsertPictureOnCurrentSlide. Audio and video types are embedded as a media object centred on the
 * slide, which then becomes the selection. Any other extension is refused. Failures return false
 * instead of throwing.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    public bool InsertMaterialOnCurrentSlide(string materialPath)
    {
        // A blank path or a missing file returns false before PowerPoint is touched.
        if (string.IsNullOrWhiteSpace(materialPath) || !File.Exists(materialPath)) return false;
        // The extension sets below match without regard to case.
        var ext = Path.GetExtension(materialPath).ToLowerInvariant();
        var picture = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tif", ".tiff", ".svg", ".emf", ".wmf"
        };
        var media = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".avi", ".wmv", ".mpeg", ".mpg", ".m4v", ".mp3", ".wav", ".wma", ".m4a", ".aac"
        };

        if (picture.Contains(ext)) return InsertPictureOnCurrentSlide(materialPath).Success;
        if (!media.Contains(ext)) return false;

        try
        {
            dynamic slide = GetActiveSlide();
            if (slide == null) return false;

            dynamic width = Convert.ToDouble(Application.ActivePresentation.PageSetup.SlideWidth);
            dynamic height = Convert.ToDouble(Application.ActivePresentation.PageSetup.SlideHeight);
            // The media box is 56% of the slide in each dimension and centred. On a 960x540 slide
            // it is 537.6x302.4, placed at left 211.2 and top 118.8.
            dynamic defaultMediaWidth = width * 0.56;
            dynamic defaultMediaHeight = height * 0.56;
            dynamic defaultMediaLeft = (width - defaultMediaWidth) / 2d;
            dynamic defaultMediaTop = (height - defaultMediaHeight) / 2d;

            dynamic mediaShape;
            try
            {
                // AddMediaObject2 is tried first, with msoFalse and msoTrue as its link and
                // save-with-document flags, so the media is embedded rather than linked. If it
                // throws, AddMediaObject is used with the same box.
                mediaShape = slide.Shapes.AddMediaObject2(materialPath, msoFalse, msoTrue, defaultMediaLeft, defaultMediaTop, defaultMediaWidth, defaultMediaHeight);
            }
            catch
            {
                mediaShape = slide.Shapes.AddMediaObject(materialPath, defaultMediaLeft, defaultMediaTop, defaultMediaWidth, defaultMediaHeight);
            }
            // The new media shape replaces the current selection.
            SelectShapes(new object[] { mediaShape });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
