/*
 * Each test lays out boxes and pictures on one slide in JSON with a chosen selection and runs one
 * PowerPointService layout command. It then checks the shapes' positions and sizes, plus the
 * counts in the command's result where there is one. The crop tests show the slide's right edge at
 * 960 points.
 */
using Xunit;

namespace SyvaRix.Tests.PowerPointService;

// Align, distribute, uniform size, swap and crop-to-slide through PowerPointService on the stand-in.
public class PowerPointServiceLayoutTests
{
    [Fact]
    public void Align_left_moves_the_selection_to_its_leftmost_edge_and_distribute_evens_the_gaps()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "A", 100, 50, 80, 40),
            StandInDeck.Box(3, "B", 300, 150, 40, 40),
            StandInDeck.Box(4, "C", 220, 250, 60, 40)), "[2,3,4]");

        // A is leftmost at 100, so B and C move to 100 as well; tops are not checked.
        deck.Service.AlignLeft();
        Assert.All(deck.Shapes, shape => Assert.Equal(100f, (float)shape.Left));

        deck.Shape("B").Left = 500f;
        deck.Service.DistributeHorizontal();
        // A ends at 180, B starts at 500: C (60 wide) sits with 130 points on either side.
        Assert.Equal(310f, (float)deck.Shape("C").Left, 2);
        // B, the rightmost object, keeps its place; distributing moves only the middle object.
        Assert.Equal(500f, (float)deck.Shape("B").Left, 2);
    }

    [Fact]
    public void Uniform_size_takes_the_last_selected_object_as_the_reference()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "A", 100, 50, 80, 40),
            StandInDeck.Box(3, "B", 300, 150, 40, 30, ",\"lockAspectRatio\":true"),
            StandInDeck.Box(4, "Ref", 220, 250, 120, 90)), "[2,3,4]");

        // Ref is selected last, so its 120 by 90 size goes to A and B. B's 40 by 30 already has
        // Ref's 4:3 ratio, yet its aspect lock is still counted as unlocked so that both sides can
        // be set.
        var result = deck.Service.UniformSize("both");

        Assert.Equal(3, result.SelectedObjects);
        Assert.Equal(2, result.UpdatedObjects);
        Assert.Equal(0, result.FailedObjects);
        Assert.Equal(1, result.AspectRatioUnlockedObjects);
        Assert.All(deck.Shapes, shape => Assert.Equal((120f, 90f), ((float)shape.Width, (float)shape.Height)));
        // -1 is the Office true value, so B's aspect lock is on again after the resize.
        Assert.Equal(-1, (int)deck.Shape("B").LockAspectRatio);
    }

    [Fact]
    public void Uniform_size_with_one_object_changes_nothing_and_says_why()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 50, 80, 40)), "[2]");

        // With only one selected object there is no reference and target pair, so the result
        // carries selection_insufficient and the width stays 80.
        var result = deck.Service.UniformSize("width");

        Assert.Equal("selection_insufficient", result.FailureCode);
        Assert.Equal(80f, (float)deck.Shape("A").Width);
    }

    [Fact]
    public void Swap_objects_exchanges_the_two_selected_objects_places_and_sizes()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "A", 100, 50, 80, 40),
            StandInDeck.Box(3, "B", 300, 150, 40, 60)), "[2,3]");

        deck.Service.SwapObjects();

        var a = deck.Shape("A");
        var b = deck.Shape("B");
        Assert.Equal((300f, 150f, 40f, 60f), ((float)a.Left, (float)a.Top, (float)a.Width, (float)a.Height));
        Assert.Equal((100f, 50f, 80f, 40f), ((float)b.Left, (float)b.Top, (float)b.Width, (float)b.Height));
    }

    [Fact]
    public void Crop_to_slide_deletes_objects_wholly_outside_crops_pictures_at_the_edge_and_leaves_inside_ones()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "Inside", 100, 50, 80, 40),
            StandInDeck.Box(3, "Outside", 1000, 600, 40, 60),
            StandInDeck.Picture(4, "Edge", 900, 100, 120, 60)), "[2,3,4]");

        // Outside, at 1000,600, lies wholly off the slide and is deleted. The Edge picture
        // starting at 900 is cut back to 60 wide, so it ends at 960. Inside is counted but left
        // untouched.
        var result = deck.Service.CropSelectedShapesToSlide();

        Assert.Equal(3, result.SelectedObjects);
        Assert.Equal(1, result.InsideObjects);
        Assert.Equal(1, result.DeletedOutsideObjects);
        Assert.Equal(1, result.CroppedObjects);
        Assert.Equal(new[] { "Inside", "Edge" }, deck.Shapes.Select(shape => shape.Name));
        Assert.Equal((900f, 60f), ((float)deck.Shape("Edge").Left, (float)deck.Shape("Edge").Width));
    }

    [Fact]
    public void Crop_to_slide_keeps_the_on_slide_part_of_a_shape_in_place()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "Edge", 860, 300, 200, 60)), "[2]");

        // A plain shape is cut as well: the 200-wide box starting at 860 keeps its left and top
        // and is narrowed to 100, so it ends at the same 960 edge.
        var result = deck.Service.CropSelectedShapesToSlide();

        Assert.Equal(1, result.CroppedObjects);
        var kept = Assert.Single(deck.Shapes);
        Assert.Equal((860f, 300f, 100f, 60f), ((float)kept.Left, (float)kept.Top, (float)kept.Width, (float)kept.Height));
    }
}
