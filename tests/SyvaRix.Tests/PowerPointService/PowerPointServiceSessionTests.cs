/*
 * Each test drives one PowerPointService feature, or a session object built over the service,
 * against a small in-memory slide with a chosen selection, then checks the shapes it changed. The
 * picture tests write real files under the temp folder and delete them afterwards. The
 * KScaleSession test needs CaptureSelection before Step and Restore.
 */
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.PowerPointService;

// Font presets, picture replacement, background removal round trip, similar select and K-scale on the stand-in.
public class PowerPointServiceSessionTests
{
    [Fact]
    public void Font_preset_gives_Chinese_runs_the_Chinese_font_and_Latin_runs_the_English_font_and_skips_protected_text()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            "{\"id\":2,\"name\":\"Mixed\",\"type\":\"textbox\",\"left\":80,\"top\":100,\"width\":600,\"height\":60,\"text\":\"年度 Review\",\"font\":\"Calibri\",\"fontSize\":18}",
            "{\"id\":3,\"name\":\"Logo\",\"type\":\"textbox\",\"left\":80,\"top\":300,\"width\":600,\"height\":60,\"text\":\"Brand\",\"font\":\"Wingdings\",\"fontSize\":18}"), "[2,3]");

        // Wingdings is passed as a protected font. Logo keeps it and still counts as selected, not
        // failed. Mixed gets SimHei as its far-east font for 年度 and Arial as its Latin font for
        // Review.
        var result = deck.Service.ApplyFontPresetToSelection("SimHei", "Arial", new HashSet<string> { "Wingdings" });

        Assert.Equal((2, 0), (result.SelectedObjects, result.FailedObjects));
        var mixed = deck.Shape("Mixed").TextFrame.TextRange.Font;
        Assert.Equal(("SimHei", "Arial"), (mixed.NameFarEast, mixed.Name));
        Assert.Equal("Wingdings", deck.Shape("Logo").TextFrame.TextRange.Font.Name);
    }

    [Fact]
    public void A_picture_replacement_takes_the_captured_pictures_place_name_and_layer()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Picture(2, "Photo", 100, 80, 400, 200),
            StandInDeck.Box(3, "Caption", 100, 300, 400, 40)), "[2]");
        // The placement is captured while Photo is selected, before the replacement. The 30 by 30
        // PNG then lands at the captured 400 by 200 bounds, under the name Photo and below
        // Caption, as a new shape with a new id.
        var placement = deck.Service.CapturePicturePlacement();
        var image = WritePng();
        try
        {
            var result = deck.Service.InsertOrReplacePicture(image, placement);

            Assert.True(result.Success, result.Error);
            Assert.Equal(new[] { "Photo", "Caption" }, deck.Shapes.Select(shape => shape.Name));
            var photo = deck.Shape("Photo");
            Assert.NotEqual(2, photo.Id);
            Assert.Equal((100f, 80f, 400f, 200f), ((float)photo.Left, (float)photo.Top, (float)photo.Width, (float)photo.Height));
        }
        finally
        {
            File.Delete(image);
        }
    }

    [Fact]
    public void Background_removal_exports_the_selected_pictures_and_puts_the_result_just_above_the_original()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Picture(2, "Photo", 100, 80, 400, 200),
            StandInDeck.Box(3, "Note", 600, 80, 100, 40)), "[2,3]");
        var directory = Path.Combine(Path.GetTempPath(), "pptservice-removal-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The selection holds Photo and the box Note, yet both totals are 1, because only the
            // picture is exported.
            var export = deck.Service.ExportSelectedShapesForBackgroundRemoval(directory);

            Assert.Equal((1, 1), (export.SelectedObjects, export.ExportedObjects));
            var source = Assert.Single(export.Sources);
            Assert.True(File.Exists(source.FilePath));

            // The exported file is passed back as the result image, and the new picture is
            // inserted just above Photo and below Note.
            var inserted = deck.Service.InsertBackgroundRemovalResult(source, source.FilePath);

            Assert.True(inserted.Success, inserted.Error);
            Assert.Equal(new[] { "Photo", inserted.InsertedName, "Note" }, deck.Shapes.Select(shape => shape.Name));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    [Theory]
    [InlineData(SimilarSelectMode.SameSize, new[] { "Sample", "Twin", "TwinOval" })]
    [InlineData(SimilarSelectMode.SameType, new[] { "Sample", "Twin", "TwinOval", "Wide" })]
    [InlineData(SimilarSelectMode.Smart, new[] { "Sample", "Twin" })]
    public void Similar_select_selects_the_shapes_that_match_the_sample_in_the_chosen_way(SimilarSelectMode mode, string[] expected)
    {
        // Box 2 is the selected sample. Twin matches it in size, type and fill; TwinOval shares
        // its 100 by 60 size but not its fill; Wide is a box of another size and fill. SameSize
        // takes the two other 100 by 60 shapes, SameType also takes Wide (the oval counts too),
        // and Smart takes only Twin.
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "Sample", 100, 80, 100, 60),
            StandInDeck.Box(3, "Twin", 300, 80, 100, 60),
            StandInDeck.Box(4, "Wide", 100, 300, 300, 60, ",\"fill\":\"#C00000\""),
            "{\"id\":5,\"name\":\"TwinOval\",\"type\":\"oval\",\"left\":500,\"top\":80,\"width\":100,\"height\":60,\"fill\":\"#C00000\",\"line\":\"#000000\"}"), "[2]");

        var count = new SimilarSelectSession(deck.Service).Apply(mode);

        Assert.Equal(expected.Length, count);
        // The names are sorted, so the order of the new selection does not affect the comparison.
        Assert.Equal(expected, deck.App.ActiveWindow.Selection.ShapeRange.Cast<Microsoft.Office.Interop.PowerPoint.InMemory.PptShape>().Select(shape => shape.Name).OrderBy(name => name));
    }

    [Fact]
    public void K_scale_resizes_the_captured_selection_about_its_centre_and_restores_it()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 100, 200, 100)), "[2]");
        var session = new KScaleSession(deck.Service);

        Assert.True(session.CaptureSelection());
        // The box's centre is 200,150. Step(1, 10) raises the scale to 110%, making the box 220 by
        // 110, and keeping the centre puts its corner at 200 - 110 = 90 and 150 - 55 = 95.
        session.Step(1, 10);

        var shape = deck.Shape("A");
        Assert.Equal(110, session.Percent);
        Assert.Equal((90f, 95f, 220f, 110f), ((float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height));

        // Restore puts the box back at the bounds captured before the step.
        session.Restore();
        Assert.Equal((100f, 100f, 200f, 100f), ((float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height));
    }

    /// <summary>
    /// Writes a blank 30 by 30 PNG under a unique temp name; the caller deletes the file.
    /// </summary>
    private static string WritePng()
    {
        var path = Path.Combine(Path.GetTempPath(), "pptservice-" + Guid.NewGuid().ToString("N") + ".png");
        using var bitmap = new System.Drawing.Bitmap(30, 30);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}
