/*
 * Builds a presentation from JSON slides and a selection list and opens it into a fresh
 * PptApplication. It then binds a PowerPointService to that application. The static helpers
 * produce the shape and slide JSON that the constructor wraps.
 */
using Microsoft.Office.Interop.PowerPoint.InMemory;

namespace SyvaRix.Tests.PowerPointService;

// A presentation in the PowerPoint stand-in, described in its JSON form, with a PowerPointService bound to it
// the way the add-in binds one (new PowerPointService(application)).
internal sealed class StandInDeck
{
    public StandInDeck(string slidesJson, string selection = "[]")
    {
        // A unique temp name for each deck lets tests run side by side without reading each
        // other's file.
        var path = Path.Combine(Path.GetTempPath(), "pptservice-deck-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{\"slides\":[" + slidesJson + "],\"selection\":" + selection + "}");
        try
        {
            PresentationFile.Open(App, path);
        }
        finally
        {
            // The temp file is deleted whether or not Open succeeds.
            File.Delete(path);
        }
        // App is assigned by its initializer before this body runs, so the service is created
        // against the presentation Open just loaded.
        Service = new SyvaRix.Services.PowerPointService(App);
    }

    public PptApplication App { get; } = new();

    public SyvaRix.Services.PowerPointService Service { get; }

    /// <summary>
    /// Reads through the active window, so this is the slide the deck opened on.
    /// </summary>
    public PptSlide Slide => App.ActiveWindow.View.Slide;

    public PptShape Shape(string name) => Slide.Shapes.Item(name);

    public List<PptShape> Shapes => Slide.Shapes.Cast<PptShape>().ToList();

    public static string Box(int id, string name, float left, float top, float width, float height, string extra = "") =>
        $"{{\"id\":{id},\"name\":\"{name}\",\"type\":\"rectangle\",\"left\":{left},\"top\":{top},\"width\":{width},\"height\":{height},\"fill\":\"#4472C4\"{extra}}}";

    public static string Picture(int id, string name, float left, float top, float width, float height)
    {
        // A 40 by 20 bitmap is filled with one color, saved as PNG and embedded as base64 in the
        // shape's "picture" field.
        using var bitmap = new System.Drawing.Bitmap(40, 20);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.OrangeRed);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return $"{{\"id\":{id},\"name\":\"{name}\",\"type\":\"picture\",\"left\":{left},\"top\":{top},\"width\":{width},\"height\":{height}," +
               $"\"picture\":\"{Convert.ToBase64String(stream.ToArray())}\"}}";
    }

    /// <summary>
    /// The slide id is always 256, and the given shape objects are joined with commas into its
    /// shapes array.
    /// </summary>
    public static string Slide1(params string[] shapes) => "{\"id\":256,\"shapes\":[" + string.Join(",", shapes) + "]}";
}
