/*
 * Each test builds an in-memory deck from JSON and calls one PowerPointService entry point, or the
 * feature bridge client over it. It then checks the returned result and the shapes, tags, files or
 * clipboard data left behind. The OCR tests chain calls: scan first, then export or insert,
 * passing the scanned target's ids into the next call. Temporary folders are deleted in finally
 * blocks, so a failed assertion leaves none behind.
 */
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.PowerPointService;

// Animation timeline and library, OCR targets and text boxes, picture export and the page snapshot through PowerPointService on the stand-in.
public class PowerPointServiceContentTests
{
    [Fact]
    public void The_shipped_animation_sample_opens_beside_the_deck_and_the_library_scan_lists_its_effects()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 50, 80, 40)));

        var opened = deck.Service.OpenAnimationSamplePresentation(Path.Combine(AppContext.BaseDirectory, "Assets", "Samples", "BraleFen-Animation-Library-Sample.pptx"));
        var library = deck.Service.ScanDocumentAnimationLibrary();

        // The deck's own box has no animations, so the two scanned presentations are the deck and
        // the opened sample. All three effects come from the sample, one per category (emphasis,
        // entrance and exit).
        Assert.True(opened.Success, opened.Error);
        Assert.Equal((2, 3), (library.ScannedPresentationCount, library.TotalEffects));
        Assert.Equal(new[] { "强调", "进入", "退出" }, library.Items.Select(item => item.Category).OrderBy(category => category, StringComparer.Ordinal));
    }

    [Fact]
    public void Timeline_lays_effects_out_by_trigger_and_reorder_keeps_their_start_times()
    {
        // The expected layout shows how the triggers work. A starts on click and runs from 0 to
        // 0.5. B follows the previous effect after a 0.25 delay, so 0.5 + 0.25 gives 0.75 to 1.25.
        // C starts with the previous effect at 0.75, and its 1-second duration ends at 1.75.
        var deck = new StandInDeck("{\"id\":256,\"shapes\":[" +
            StandInDeck.Box(3, "A", 80, 150, 160, 100) + "," + StandInDeck.Box(4, "B", 330, 190, 120, 100) + "," + StandInDeck.Box(5, "C", 620, 170, 140, 140) +
            "],\"animations\":[{\"shape\":3,\"effect\":10,\"trigger\":1,\"duration\":0.5}," +
            "{\"shape\":4,\"effect\":10,\"trigger\":3,\"delay\":0.25,\"duration\":0.5}," +
            "{\"shape\":5,\"effect\":53,\"trigger\":2,\"duration\":1}]}");

        var timeline = deck.Service.GetAnimationTimeline();

        Assert.True(timeline.Success, timeline.Error);
        Assert.Equal(new[] { (0d, 0.5d), (0.75d, 1.25d), (0.75d, 1.75d) }, timeline.Items.Select(item => (item.DisplayStart, item.DisplayEnd)));

        // EffectIndex and TargetIndex count from 1. Moving the third effect (C) to the first slot
        // gives the order 5, 3, 4. The dictionary comparison then checks that every shape kept its
        // display start.
        var reordered = deck.Service.ReorderAnimationTimelineEffect(new AnimationTimelineReorderRequest { EffectIndex = 3, TargetIndex = 1 });

        Assert.True(reordered.Success, reordered.Error);
        Assert.Equal(new[] { 5, 3, 4 }, reordered.State.Items.Select(item => item.ShapeId));
        Assert.Equal(
            timeline.Items.ToDictionary(item => item.ShapeId, item => item.DisplayStart),
            reordered.State.Items.ToDictionary(item => item.ShapeId, item => item.DisplayStart));
    }

    [Fact]
    public void In_rpc_mode_a_timeline_the_add_in_cannot_give_is_read_by_the_local_service()
    {
        var deck = new StandInDeck("{\"id\":256,\"shapes\":[" + StandInDeck.Box(3, "A", 80, 150, 160, 100) +
            "],\"animations\":[{\"shape\":3,\"effect\":10,\"trigger\":1,\"duration\":0.5}]}");
        // The first argument turns RPC mode on. With int.MaxValue as the host process id, the test
        // expects the single effect to come back anyway, read by the local service passed in.
        var bridge = new PowerPointFeatureBridgeClient(true, deck.Service, hostProcessId: int.MaxValue);

        var timeline = bridge.GetAnimationTimeline();

        Assert.True(timeline.Success, timeline.Error);
        Assert.Equal(3, Assert.Single(timeline.Items).ShapeId);
    }

    [Fact]
    public void Ocr_scan_finds_the_selected_picture_and_text_boxes_land_just_above_it_replacing_earlier_ones()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Box(2, "Back", 0, 0, 960, 540),
            StandInDeck.Picture(3, "Scan", 100, 100, 400, 200),
            StandInDeck.Box(4, "Front", 600, 300, 100, 100)), "[3,4]");

        // The selection holds picture 3 and box 4, but the SelectedPictures scope yields only the
        // picture. Its source key joins the slide id 256 and the shape id 3.
        var scan = deck.Service.ScanOcrTargets(OcrScope.SelectedPictures);

        var target = Assert.Single(scan.Targets);
        Assert.Equal((256, 3, "256:3"), (target.SlideId, target.ShapeId, target.SourceKey));

        var source = new PptOcrImageSource
        {
            PresentationFullName = target.PresentationFullName,
            PresentationName = target.PresentationName,
            SlideId = target.SlideId,
            ShapeId = target.ShapeId,
            SourceKey = target.SourceKey,
            ZOrderPosition = 2
        };
        PptOcrTextPlacement Block(string text, float top) => new() { Text = text, Left = 110, Top = top, Width = 200, Height = 30, FontSize = 18, ColorRgb = 0 };
        // The first call leaves one box carrying source 256:3. The second call removes it
        // (ReplacedTextBlocks 1) before inserting its two blocks, so Old text no longer appears
        // among the shapes.
        deck.Service.InsertOcrTextBoxesForSource(source, new[] { Block("Old text", 110) });
        var result = deck.Service.InsertOcrTextBoxesForSource(source, new[] { Block("Hello", 110), Block("World", 150) });

        Assert.Equal((2, 0, 1), (result.InsertedTextBlocks, result.FailedTextBlocks, result.ReplacedTextBlocks));
        // Z-order runs from back to front. Both new boxes sit between the picture and Front, with
        // the second block, World, directly above the picture and Hello above World.
        // Skip(2).Take(2) picks exactly these two boxes to check their source tag.
        Assert.Equal(
            new[] { "Back", "Scan", "World", "Hello", "Front" },
            deck.Shapes.Select(shape => shape.HasTextFrame != 0 && shape.TextFrame.HasText != 0 ? shape.TextFrame.TextRange.Text : shape.Name));
        Assert.All(deck.Shapes.Skip(2).Take(2), shape => Assert.Equal("256:3", shape.Tags.Item("TORBETRA_OCR_SOURCE")));
    }

    [Fact]
    public void Ocr_export_takes_its_picture_by_id_when_an_earlier_picture_has_the_same_name()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(
            StandInDeck.Picture(2, "Scan", 40, 40, 100, 50),
            StandInDeck.Picture(3, "Scan", 300, 100, 400, 200)), "[3]");
        var target = deck.Service.ScanOcrTargets(OcrScope.SelectedPictures).Targets.Single(item => item.ShapeId == 3);
        var directory = Path.Combine(Path.GetTempPath(), "pptservice-ocr-" + Guid.NewGuid().ToString("N"));
        try
        {
            var source = Assert.Single(deck.Service.ExportOcrTarget(target, directory).Sources);

            // Both pictures are named Scan, and the earlier one sits at 40,40. Getting 300,100
            // back shows the export found shape 3 by its id.
            Assert.Equal((300d, 100d), (source.Left, source.Top));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void Selected_picture_exports_as_a_png_with_its_slide_bounds()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Picture(3, "Photo", 100, 80, 400, 200)), "[3]");
        var directory = Path.Combine(Path.GetTempPath(), "pptservice-export-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The export writes a PNG into the fresh folder, and the reported source bounds are
            // the picture's position and size on the slide.
            var result = deck.Service.ExportSelectedPictureAsImage(directory);

            Assert.Equal(1, result.ExportedObjects);
            var file = Assert.Single(result.Files);
            using (var image = System.Drawing.Image.FromFile(file))
            {
                Assert.True(image.Width > 0 && image.Height > 0);
            }
            Assert.Equal((100d, 80d, 400d, 200d), (result.SourceLeft, result.SourceTop, result.SourceWidth, result.SourceHeight));
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    // The snapshot goes onto the clipboard through the Windows clipboard calls (stubs/win32's clipboard here).
    [Fact]
    public void Page_snapshot_copies_the_slide_to_the_clipboard_at_3840_pixels_wide()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "Box", 10, 10, 100, 50)));
        var dib = Path.Combine(Path.GetTempPath(), "stubs-win32", "clipboard", "8");
        // The clipboard file for format 8 (CF_DIB) is deleted first, so the width check can only
        // pass on a bitmap written by this call.
        File.Delete(dib);

        var result = deck.Service.CopyCurrentSlideSnapshotToClipboard();

        Assert.True(result.Success, result.Error);
        // The bitmap header starts with its own size field, so the width is the 32-bit integer 4
        // bytes in, and it must agree with the reported 3840.
        Assert.Equal((3840, 2160), (result.Width, result.Height));
        // The clipboard's bitmap (CF_DIB) carries the width in its header.
        Assert.Equal(3840, BitConverter.ToInt32(File.ReadAllBytes(dib), 4));
    }
}
