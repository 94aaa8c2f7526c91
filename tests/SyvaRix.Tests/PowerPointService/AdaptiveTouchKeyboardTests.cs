/*
 * Builds a one-slide deck with a single selected box, wraps its service in
 * AdaptiveTouchKeyboardService, and checks the captured state and the effect of commands on the
 * shape.
 */
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.PowerPointService;

// The adaptive touch keyboard (an experimental feature: its gate is in the shell) driven directly on the stand-in.
public class AdaptiveTouchKeyboardTests
{
    [Fact]
    public void A_selected_shape_reports_its_fill_and_a_theme_colour_command_recolours_it()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 80, 200, 100, ",\"line\":\"#000000\",\"lineWeight\":2")), "[2]");
        var keyboard = new AdaptiveTouchKeyboardService(deck.Service);

        var state = keyboard.CaptureState();

        Assert.Equal(("shape", 1), (state.Context, state.SelectionCount));
        Assert.Equal(("solid", "#4472C4", true, 2d), (state.ObjectProperties.FillType, state.ObjectProperties.FillColorHex,
            state.ObjectProperties.LineEnabled, state.ObjectProperties.LineWeight));

        // Theme colour index 6 is checked twice: as the shape's ObjectThemeColor, and through
        // ReadSelectedObjectColor as the RGB that the master's theme scheme holds for that index.
        keyboard.Execute("applyThemeColor", 6);

        Assert.Equal(6, (int)deck.Shape("A").Fill.ForeColor.ObjectThemeColor);
        Assert.Equal(deck.App.ActivePresentation.SlideMaster.Theme.ThemeColorScheme.Colors(6).RGB, deck.Service.ReadSelectedObjectColor());
    }

    [Fact]
    public void The_ring_resizes_a_shape_with_a_locked_aspect_ratio_by_one_step()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 80, 200, 100, ",\"lockAspectRatio\":true")), "[2]");

        // One ring step widens the 200-point box by 5 points to 205, and the locked 2:1 ratio
        // carries the height to 102.5.
        new AdaptiveTouchKeyboardService(deck.Service).Execute("ring", 1);

        Assert.Equal((205f, 102.5f), ((float)deck.Shape("A").Width, (float)deck.Shape("A").Height));
    }
}
