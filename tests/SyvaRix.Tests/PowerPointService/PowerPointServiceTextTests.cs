/*
 * Each test builds a one-slide deck from JSON through StandInDeck, with the shapes whose ids
 * appear in the selection argument selected, and calls one PowerPointService command. It then
 * checks the counters or failure code on the returned result and the shapes left on the slide. The
 * service works only through the in-memory PowerPoint objects, so the assertions read back the
 * Left, Top, Fill and TextFrame values the command wrote.
 */
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.PowerPointService;

// Text split, theme fill, the fill eyedropper and the font scan and replacement through PowerPointService on the stand-in.
public class PowerPointServiceTextTests
{
    /// <summary>
    /// Builds one text box in the deck JSON at a fixed 80,100 position, 600 by 120 points. Name,
    /// text and font go into the string as written, so a paragraph break must already be
    /// JSON-escaped, as "\\r" is in the C# source.
    /// </summary>
    private static string TextBox(int id, string name, string text, string font = "Calibri", int fontSize = 18, bool bold = false) =>
        $"{{\"id\":{id},\"name\":\"{name}\",\"type\":\"textbox\",\"left\":80,\"top\":100,\"width\":600,\"height\":120," +
        $"\"text\":\"{text}\",\"font\":\"{font}\",\"fontSize\":{fontSize},\"bold\":{(bold ? "true" : "false")}}}";

    [Fact]
    public void Split_by_paragraph_makes_one_text_box_per_paragraph_and_removes_the_source()
    {
        // Shape 2 holds two paragraphs separated by a carriage return, and "[2]" selects it.
        var deck = new StandInDeck(StandInDeck.Slide1(TextBox(2, "Notes", "First point\\rSecond point")), "[2]");

        var result = deck.Service.SplitSelectedTextBoxes(TextSplitMode.Paragraph);

        Assert.Equal(1, result.SourceObjects);
        Assert.Equal(2, result.CreatedObjects);
        Assert.Equal(1, result.DeletedSourceObjects);
        // The new boxes are ordered by Top because their order on the slide alone does not say
        // which paragraph is which. The expected list shows that the first paragraph lands above
        // the second.
        Assert.Equal(new[] { "First point", "Second point" }, deck.Shapes.OrderBy(shape => (float)shape.Top).Select(shape => shape.TextFrame.TextRange.Text));
    }

    [Fact]
    public void Split_leaves_a_locked_text_box_alone()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(TextBox(2, "Notes", "First point\\rSecond point")), "[2]");
        // -1 is the Office value for true, so this marks the box as locked.
        deck.Shape("Notes").Locked = -1;

        var result = deck.Service.SplitSelectedTextBoxes(TextSplitMode.Paragraph);

        // A locked selection gives a failure code and a locked count, not an exception. The single
        // remaining shape shows that nothing was created or deleted.
        Assert.Equal("object_locked", result.FailureCode);
        Assert.Equal(1, result.LockedObjects);
        Assert.Single(deck.Shapes);
    }

    [Fact]
    public void Theme_fill_binds_the_selected_shape_to_the_theme_slot()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 50, 80, 40)), "[2]");

        var result = deck.Service.ApplyThemeFillToSelection("accent2", cycleBrightness: false);

        Assert.Equal(1, result.UpdatedObjects);
        var fill = deck.Shape("A").Fill;
        // 6 is the accent 2 slot of the Office theme color index. The fill is tied to that slot
        // and also given the slot's current RGB from the slide master's theme.
        Assert.Equal(6, (int)fill.ForeColor.ObjectThemeColor);
        Assert.Equal(deck.App.ActivePresentation.SlideMaster.Theme.ThemeColorScheme.Colors(6).RGB, fill.ForeColor.RGB);
    }

    [Fact]
    public void Gradient_fill_gives_the_shape_exactly_the_stops_asked_for()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 50, 80, 40)), "[2]");

        var result = deck.Service.ApplyGradientToSelection(new SyvaRix.Models.GradientFillDefinition
        {
            Stops = new[]
            {
                new SyvaRix.Models.GradientColorStop(System.Drawing.Color.Red, 0f, 1f),
                new SyvaRix.Models.GradientColorStop(System.Drawing.Color.Lime, 0.5f, 1f),
                new SyvaRix.Models.GradientColorStop(System.Drawing.Color.Blue, 1f, 1f)
            }
        });

        Assert.Equal(1, result.UpdatedObjects);
        // Office stores RGB as red + green×256 + blue×65536, so Color.Red reads back as 0x0000FF
        // and Blue as 0xFF0000. Each stop keeps its position (0, 0.5 or 1) in the order given.
        Assert.Equal(
            new[] { (0x0000FF, 0f), (0x00FF00, 0.5f), (0xFF0000, 1f) },
            deck.Shape("A").Fill.GradientStops.Cast<Microsoft.Office.Interop.PowerPoint.InMemory.PptGradientStop>().Select(stop => (stop.Color.RGB, (float)stop.Position)));
    }

    [Theory]
    [InlineData("rectangle", true)]
    [InlineData("line", false)]
    public void The_fill_eyedropper_starts_only_for_a_selection_that_can_take_a_fill(string type, bool starts)
    {
        // Both cases carry a line color and no fill, so the shape type alone decides whether the
        // fill eyedropper starts.
        var deck = new StandInDeck(StandInDeck.Slide1(
            $"{{\"id\":2,\"name\":\"A\",\"type\":\"{type}\",\"left\":100,\"top\":50,\"width\":80,\"height\":40,\"line\":\"#000000\"}}"), "[2]");

        Assert.Equal(starts, deck.Service.ExecuteNativeDrawingTool("eyedropper"));
        // When the tool starts, it is left pending on the active window; for a line nothing is
        // pending.
        Assert.Equal(starts ? "EyedropperFill" : null, deck.App.ActiveWindow.PendingTool);
    }

    [Fact]
    public void Font_scan_lists_each_font_and_weight_and_the_replacement_writes_title_and_body_fonts()
    {
        // placeholderType 1 is the PowerPoint title placeholder, which is what makes its run count
        // as a title run below.
        var deck = new StandInDeck(StandInDeck.Slide1(
            "{\"id\":2,\"name\":\"Title 1\",\"type\":\"placeholder\",\"placeholderType\":1,\"left\":60,\"top\":30,\"width\":840,\"height\":60,\"text\":\"Quarterly review\",\"font\":\"Arial\",\"fontSize\":36}",
            TextBox(3, "Body", "Revenue grew", "Georgia", 18, bold: true),
            TextBox(4, "Keep", "Logo text", "Wingdings", 18)));

        var usage = deck.Service.ScanFontUsage();

        // Regular Arial is reported with weight 400, and bold Georgia is reported through its Bold
        // flag.
        Assert.Contains(usage, font => font.Name == "Arial" && font.Weight == 400);
        Assert.Contains(usage, font => font.Name == "Georgia" && font.Bold);

        // This request has no ZhBody and no protected fonts. It must fail and leave the title in
        // Arial.
        var refused = deck.Service.ApplyThemeFontsToPresentation(new PresentationFontReplaceRequest { ZhTitle = "SimHei", EnTitle = "Verdana", EnBody = "Tahoma" });
        Assert.Equal((false, "Arial"), (refused.Success, (string)deck.Shape("Title 1").TextFrame.TextRange.Font.Name));

        var replaced = deck.Service.ApplyThemeFontsToPresentation(new PresentationFontReplaceRequest
        {
            ZhTitle = "SimHei",
            ZhBody = "SimSun",
            EnTitle = "Verdana",
            EnBody = "Tahoma",
            ProtectedFonts = new List<string> { "Wingdings" }
        });

        Assert.True(replaced.Success);
        // There is one title run (Arial to Verdana) and one protected run (the Wingdings box),
        // while the body box goes from Georgia to Tahoma.
        Assert.Equal(1, replaced.TitleRuns);
        Assert.Equal(1, replaced.ProtectedRuns);
        Assert.Equal("Verdana", deck.Shape("Title 1").TextFrame.TextRange.Font.Name);
        Assert.Equal("Tahoma", deck.Shape("Body").TextFrame.TextRange.Font.Name);
        Assert.Equal("Wingdings", deck.Shape("Keep").TextFrame.TextRange.Font.Name);
    }
}
