/*
 * Drives the add-in over its named pipe and checks both the replies and what changed in the
 * presentation. ConnectedAddIn starts the add-in once, on an STA thread with a message loop. Tests
 * reach the presentation objects through OnUi, which marshals onto that thread. They reach the
 * add-in through Send, one pipe connection per line-based request, or through Request, which wraps
 * an operation in the shell's RPC envelope. xUnit builds a new test class for each test, so the
 * constructor reopens the presentation every time: each test starts with shapes 2, 3 and 4 in
 * their first places and 2 and 3 selected. Tests that change shortcut state restore it in finally
 * blocks, because every test shares the add-in and its hotkeys.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlvoMex.PptAddIn;
using AlvoMex.PptAddIn.Bridge;
using AlvoMex.Presentation;
using AlvoMex.Shortcuts;
using Extensibility;
using Microsoft.Office.Interop.PowerPoint.InMemory;
using SyvaRix.Services;
using SyvaRix.Tests.Shortcuts;
using Xunit;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using Keys = System.Windows.Forms.Keys;

namespace SyvaRix.Tests.AddIn;

// The add-in connected to the Office stand-in's Application on a UI thread of its own, as PowerPoint
// connects it; the tests are the shell's side of the pipe AlvoMex.PptAddIn.v1.<this process>.
[Collection(nameof(SharedConfigCollection))]
public sealed class AddInBridgeTests : IClassFixture<ConnectedAddIn>
{
    /// <summary>
    /// Shared by every test in the class, so anything a test changes in the add-in itself, rather
    /// than in the reopened presentation, outlives that test.
    /// </summary>
    private readonly ConnectedAddIn addIn;

    public AddInBridgeTests(ConnectedAddIn addIn)
    {
        this.addIn = addIn;
        // Runs for each test, because xUnit creates a fresh instance per test. Reopening makes a
        // new active window, so positions, sizes, fills and the selection left by earlier tests
        // don't carry over.
        addIn.OpenPresentation();
    }

    [Fact]
    public void Ping_names_the_service_and_the_runtime_and_carries_the_host_identity()
    {
        // Both the top-level processId and runtime.processId equal this process's id, because the
        // add-in is loaded here rather than in a separate host.
        using var reply = JsonDocument.Parse(addIn.Send("ping"));
        var root = reply.RootElement;

        Assert.True(root.GetProperty("ok").GetBoolean());
        Assert.Equal("AlvoMex.PptAddIn", root.GetProperty("service").GetString());
        Assert.Equal(3, root.GetProperty("version").GetInt32());
        Assert.Equal(ConnectedAddIn.Pid, root.GetProperty("runtime").GetProperty("processId").GetInt32());
        Assert.Equal("powerpoint", root.GetProperty("hostKind").GetString());
        Assert.Equal(ConnectedAddIn.Pid, root.GetProperty("processId").GetInt32());
    }

    [Fact]
    public void GetState_reads_the_selection_on_the_slide_shown()
    {
        using var reply = JsonDocument.Parse(addIn.Send("getState"));
        var state = reply.RootElement.GetProperty("state");

        Assert.True(state.GetProperty("ready").GetBoolean());
        // Shapes 2 and 3 are the selection in the JSON presentation, and 256 is the id of its only
        // slide.
        Assert.Equal(2, state.GetProperty("selectionType").GetInt32());
        Assert.Equal(2, state.GetProperty("selectionCount").GetInt32());
        Assert.Equal(256, state.GetProperty("slideId").GetInt32());
        Assert.False(state.GetProperty("textSelectionCommandTarget").GetBoolean());
    }

    [Fact]
    public void Execute_align_left_moves_the_selection_to_its_leftmost_edge()
    {
        // Compared as an exact string, so the field order and spelling of the success reply
        // matter, not just its content.
        Assert.Equal("{\"ok\":true,\"hostKind\":\"powerpoint\",\"processId\":" + ConnectedAddIn.Pid + "}", addIn.Send("execute:align.left"));

        // Shapes 2 (left 100) and 3 (left 400) are selected. The leftmost edge is 100, so shape 3
        // moves to 100 and shape 2 stays where it is.
        Assert.Equal(100f, addIn.Left(3));
        Assert.Equal(100f, addIn.Left(2));
    }

    [Theory]
    [InlineData("sameSize", "sameSize", new[] { 2, 4 })]
    [InlineData("auto", "sameSize", new[] { 2, 4 })]
    [InlineData("sameType", "sameType", new[] { 2, 3, 4 })]
    public void SimilarSelect_selects_the_shapes_like_the_first_selected(string requested, string mode, int[] selected)
    {
        // The first selected shape is 2 (200×100). sameSize adds 4, which has the same size, but
        // not 3 (80×40); sameType takes all three rectangles; auto is expected to resolve to
        // sameSize, as the reply's mode shows.
        using var reply = JsonDocument.Parse(addIn.Send("similarSelect:" + requested));
        var root = reply.RootElement;

        Assert.True(root.GetProperty("ok").GetBoolean());
        Assert.True(root.GetProperty("foundSimilar").GetBoolean());
        Assert.Equal(mode, root.GetProperty("mode").GetString());
        // SelectedIds sorts the ids, so the comparison ignores selection order.
        Assert.Equal(selected, addIn.SelectedIds());
    }

    [Fact]
    public void The_rectangle_tool_turns_the_rectangle_drawn_next_into_a_zero_radius_rounded_rectangle()
    {
        // The tool only arms a pending state; nothing is drawn until a shape is added and selected
        // below.
        Assert.Contains("\"ok\":true", addIn.Send("execute:tool.rectangle"));

        // Runs on the add-in's UI thread, because the add-in reacts to the selection there, and
        // this file touches the dynamic objects only through OnUi.
        var (type, radius) = addIn.OnUi(() =>
        {
            // What PowerPoint does when the user draws with the tool: a rectangle is added and selected.
            dynamic window = addIn.Application.ActiveWindow;
            Assert.Equal("ShapeRectangle", (string)window.PendingTool);
            // AutoShape type 1 at 300,300, sized 72×72 points; selecting it is the event the
            // add-in is expected to act on.
            dynamic drawn = window.View.Slide.Shapes.AddShape(1, 300, 300, 72, 72);
            drawn.Select(-1);
            return ((int)drawn.AutoShapeType, (float)drawn.Adjustments.Item(1));
        });

        // By the time these values are read, the add-in has turned the plain rectangle into type
        // 5, with its first adjustment, the corner radius, at 0.
        Assert.Equal(5, type);
        Assert.Equal(0f, radius);
    }

    // Both read the saved package; the clipboard's bitmap (CF_DIB, stubs/win32's clipboard) carries its size in its header.
    [Fact]
    public void Copy_original_image_puts_the_selected_pictures_whole_embedded_image_on_the_clipboard_not_its_crop()
    {
        // Slide 1's Photo crops 25% from each side of a 40×20 image, so a cropped copy would be 20
        // pixels wide. Getting 40×20 back shows that the whole embedded image was copied.
        var package = WritePicturePackage();
        // Opening the package makes it the active presentation, and selecting Photo gives the
        // command its target.
        addIn.OnUi(() => { PresentationFile.Open(addIn.Application, package).Slides.Item(1).Shapes.Item("Photo").Select(); return 0; });

        var reply = addIn.Send("execute:efficiency.copyOriginalImage");
        // Deleted before the assertions, so a failed assertion still removes the temporary
        // package.
        File.Delete(package);
        Assert.Contains("\"ok\":true", reply);
        Assert.Equal((40, 20), ClipboardBitmapSize());
    }

    [Fact]
    public void Copy_background_image_puts_the_picture_background_of_the_slide_shown_on_the_clipboard()
    {
        var package = WritePicturePackage();
        // GotoSlide(2) makes slide 2 the one shown. Its background is the 64×36 image, and the
        // full-slide Backdrop picture uses that same image.
        addIn.OnUi(() => { PresentationFile.Open(addIn.Application, package); addIn.Application.ActiveWindow.View.GotoSlide(2); return 0; });

        var reply = addIn.Send("execute:efficiency.copyBackgroundImage");
        File.Delete(package);
        Assert.Contains("\"ok\":true", reply);
        // 64×36 is the background image's own pixel size, not the slide's 960×540 points.
        Assert.Equal((64, 36), ClipboardBitmapSize());
    }

    internal static (int Width, int Height) ClipboardBitmapSize()
    {
        // Reads the clipboard's CF_DIB data (format 8) from the file the clipboard layer keeps in
        // the temp folder. In a BITMAPINFOHEADER, bytes 0–3 hold the header size, 4–7 the width
        // and 8–11 the height.
        var dib = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "stubs-win32", "clipboard", "8"));
        // A negative height marks a top-down bitmap, so Abs gives the pixel height either way.
        return (BitConverter.ToInt32(dib, 4), Math.Abs(BitConverter.ToInt32(dib, 8)));
    }

    /// <summary>A saved package: slide 1 shows the middle half of a 40×20 picture (a:srcRect), slide 2 has a 64×36 picture background and
    /// the same picture over the whole slide; each slide numbers its own shapes 2 and 3, as PowerPoint saves them.</summary>
    internal static string WritePicturePackage()
    {
        // The DrawingML, PresentationML and relationship namespaces that each part below declares
        // on its root element.
        const string Namespaces = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" "
            + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        // Numbers the relationships rId1, rId2, … in argument order, so slide1.xml is rId1 and
        // slide2.xml is rId2, matching the sldId entries.
        string Relationships(params string[] targets) => "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + string.Concat(targets.Select((target, i) => $"<Relationship Id=\"rId{i + 1}\" Target=\"{target}\"/>")) + "</Relationships>";
        // The same Box, with id 2, goes into both slides, so the picture on each slide has id 3.
        const string Box = "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Box\"/></p:nvSpPr><p:spPr/></p:sp>";
        // A unique name keeps packages from clashing; each caller deletes the file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pptx");
        // Disposed as the method returns, which writes the zip's central directory before the
        // caller opens the path.
        using var package = new System.IO.Compression.ZipArchive(File.Create(path), System.IO.Compression.ZipArchiveMode.Create);
        // Each entry's stream is closed before the next CreateEntry. A zip in Create mode needs
        // this, because only one entry may be open at a time.
        void Part(string name, string xml)
        {
            using var writer = new StreamWriter(package.CreateEntry(name).Open());
            writer.Write(xml);
        }
        // Writes a blank bitmap of the given pixel size as PNG; only the dimensions matter to the
        // tests.
        void Png(string name, int width, int height)
        {
            using var bitmap = new System.Drawing.Bitmap(width, height);
            using var stream = package.CreateEntry(name).Open();
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        }
        // A slide size of 12192000×6858000 EMU is 960×540 points at 12700 EMU per point. Slide ids
        // 256 and 257 map to rId1 and rId2.
        Part("ppt/presentation.xml", $"<p:presentation {Namespaces}><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId1\"/><p:sldId id=\"257\" r:id=\"rId2\"/></p:sldIdLst>"
            + "<p:sldSz cx=\"12192000\" cy=\"6858000\"/></p:presentation>");
        Part("ppt/_rels/presentation.xml.rels", Relationships("slides/slide1.xml", "slides/slide2.xml"));
        // srcRect l and r are in thousandths of a percent, so 25000 crops 25% from the left and
        // from the right, leaving the middle half. The frame sits at 100,100 points and is 200×200
        // points (1270000 and 2540000 EMU).
        Part("ppt/slides/slide1.xml", $"<p:sld {Namespaces}><p:cSld><p:spTree>{Box}<p:pic><p:nvPicPr><p:cNvPr id=\"3\" name=\"Photo\"/></p:nvPicPr>"
            + "<p:blipFill><a:blip r:embed=\"rId1\"/><a:srcRect l=\"25000\" r=\"25000\"/></p:blipFill>"
            + "<p:spPr><a:xfrm><a:off x=\"1270000\" y=\"1270000\"/><a:ext cx=\"2540000\" cy=\"2540000\"/></a:xfrm></p:spPr></p:pic></p:spTree></p:cSld></p:sld>");
        Part("ppt/slides/_rels/slide1.xml.rels", Relationships("../media/image1.png"));
        // Slide 2 uses rId1 for both its background fill and a picture spanning the whole slide;
        // its rels file points rId1 at image2.png.
        Part("ppt/slides/slide2.xml", $"<p:sld {Namespaces}><p:cSld><p:bg><p:bgPr><a:blipFill><a:blip r:embed=\"rId1\"/></a:blipFill></p:bgPr></p:bg><p:spTree>{Box}<p:pic><p:nvPicPr><p:cNvPr id=\"3\" name=\"Backdrop\"/></p:nvPicPr>"
            + "<p:blipFill><a:blip r:embed=\"rId1\"/></p:blipFill><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"12192000\" cy=\"6858000\"/></a:xfrm></p:spPr></p:pic></p:spTree></p:cSld></p:sld>");
        Part("ppt/slides/_rels/slide2.xml.rels", Relationships("../media/image2.png"));
        // 40×20 and 64×36 are the sizes the clipboard tests expect back.
        Png("ppt/media/image1.png", 40, 20);
        Png("ppt/media/image2.png", 64, 36);
        return path;
    }

    [Fact]
    public void Shortcut_switches_and_bindings_change_the_live_shortcut_table()
    {
        // Reads the count fresh on every call, so each assertion sees the state after the switch
        // just before it.
        int Enabled() => JsonDocument.Parse(addIn.Send("shortcutStatus")).RootElement.GetProperty("shortcutStatus").GetProperty("enabledShortcutCount").GetInt32();
        var before = Enabled();

        // Turning align.left off drops the enabled count by exactly one. Turning it back on
        // restores the shared add-in's table for later tests.
        Assert.Contains("\"ok\":true", addIn.Send("shortcut:align.left:off"));
        Assert.Equal(before - 1, Enabled());
        Assert.Contains("\"ok\":true", addIn.Send("shortcut:align.left:on"));
        Assert.Equal(before, Enabled());
    }

    [Fact]
    public void The_shells_bridge_client_switches_the_shortcut_listener_and_reads_the_runtime_status()
    {
        // The shell's own client, addressed by host kind and this process's id, reaches the same
        // pipe that Send uses.
        var client = new TorbetraAddInBridgeClient(PresentationHostKind.PowerPoint, ConnectedAddIn.Pid);
        try
        {
            Assert.True(client.Ping(2000));
            Assert.True(client.SetShortcutListenerEnabled(false, 2000));
            var off = client.GetShortcutStatus(2000);
            Assert.True(client.SetShortcutListenerEnabled(true, 2000));
            var on = client.GetShortcutStatus(2000);

            Assert.True(off.Available);
            Assert.False(off.Enabled);
            Assert.True(on.Enabled);
            Assert.Equal(ConnectedAddIn.Pid, on.PptProcessId);
            // Any positive policy version passes; the check is only that one was reported.
            Assert.True(on.ReliabilityPolicyVersion > 0);
            Assert.NotEmpty(on.RegistrationDiagnostics.Results);
        }
        finally
        {
            // Re-enables the listener even when an assertion fails, since later tests expect it to
            // be on.
            client.SetShortcutListenerEnabled(true, 2000);
        }
    }

    [Fact]
    public void A_binding_and_a_switch_the_shell_saved_reach_the_add_in_with_the_config_reload()
    {
        // Collects the key codes of every binding the add-in currently holds, as Keys values in
        // ints.
        int[] BoundKeys() => JsonDocument.Parse(addIn.Send("shortcutStatus")).RootElement.GetProperty("shortcutStatus")
            .GetProperty("objectHotKeyDiagnostics").GetProperty("bindings").EnumerateArray().Select(binding => binding.GetProperty("keyData").GetInt32()).ToArray();
        using var profile = new SharedConfigProfile();
        var shortcuts = new ShortcutManager();
        // Ctrl+Shift+R replaces align.left's key and align.right is switched off. Neither change
        // reaches the add-in until the save and Reload below.
        Assert.True(shortcuts.TryBind("align.left", Keys.Control | Keys.Shift | Keys.R, out _));
        Assert.True(shortcuts.TrySetEnabled("align.right", false, out _));
        try
        {
            Assert.True(shortcuts.Save(true, true));
            // Reload makes the add-in in this process reread the shared configuration; without it,
            // the add-in's table would stay as it was before the save.
            Assert.True(ShortcutRuntimeBootstrapper.Reload(PresentationHostKind.PowerPoint, ConnectedAddIn.Pid));

            var keys = BoundKeys();
            Assert.Contains((int)(Keys.Control | Keys.Shift | Keys.R), keys);
            // A is align.left's key before the rebinding (the emergency stop test presses A to
            // align left), and D is expected to go once align.right is switched off.
            Assert.DoesNotContain((int)Keys.A, keys);
            Assert.DoesNotContain((int)Keys.D, keys);
        }
        finally
        {
            // Saves an empty configuration and reloads, so later tests get the bindings an empty
            // configuration gives, even after a failed assertion.
            ShortcutSharedConfigStore.Save(new ShortcutSharedConfig());
            ShortcutRuntimeBootstrapper.Reload(PresentationHostKind.PowerPoint, ConnectedAddIn.Pid);
        }
    }

    // Mono's named events are process-local, so the emergency stop is set in the add-in's own process.
    [Fact]
    public void After_the_emergency_stop_a_shortcut_key_goes_back_to_PowerPoint_instead_of_running()
    {
        // The shortcut service is a private field of Connect, so it is read by reflection.
        // OnHotKey is bound as a delegate so that a key press can be simulated without a keyboard.
        var service = typeof(Connect).GetField("shortcutService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(addIn.Connect);
        var onHotKey = (Action<Keys>)Delegate.CreateDelegate(typeof(Action<Keys>), service, "OnHotKey");
        string Reason() => JsonDocument.Parse(addIn.Send("shortcutStatus")).RootElement.GetProperty("shortcutStatus").GetProperty("lastDecisionReason").GetString();

        // Resume in finally means a failure inside cannot leave shortcuts stopped for the other
        // tests.
        ShortcutSessionGate.Suspend();
        try
        {
            addIn.OnUi(() => { onHotKey(Keys.A); return 0; });
        }
        finally
        {
            ShortcutSessionGate.Resume();
        }
        // While suspended, A is handed back: the decision is user_stopped and shape 3 keeps its
        // left of 400.
        Assert.Equal("user_stopped", Reason());
        Assert.Equal(400f, addIn.Left(3));

        // After Resume, the same key runs align.left and moves shape 3 to 100, level with shape 2.
        addIn.OnUi(() => { onHotKey(Keys.A); return 0; });
        Assert.Equal("hotkey_match", Reason());
        Assert.Equal(100f, addIn.Left(3));
        // The key handed back took the hotkeys down (PowerPoint's next foreground puts them back).
        addIn.Send("shortcuts:on");
    }

    [Fact]
    public void A_hotkey_the_system_refuses_is_reported_as_a_registration_failure()
    {
        // Windows refuses a chord another registration holds, as one another program holds: A is held while the add-in registers.
        addIn.Send("shortcuts:off");
        // Registers A with no window and id 1 on the add-in's UI thread, after shortcuts:off has
        // released the add-in's own A.
        addIn.OnUi(() => RegisterHotKey(IntPtr.Zero, 1, 0, (uint)Keys.A));
        try
        {
            // Re-registering now meets the chord held above, so the A binding records an error
            // instead of succeeding.
            addIn.Send("shortcuts:on");
            using var status = JsonDocument.Parse(addIn.Send("shortcutStatus"));
            var bindings = status.RootElement.GetProperty("shortcutStatus").GetProperty("objectHotKeyDiagnostics").GetProperty("bindings");

            // Single also checks that exactly one binding uses A.
            var alignLeft = bindings.EnumerateArray().Single(binding => binding.GetProperty("keyData").GetInt32() == (int)Keys.A);
            Assert.Equal(-1, alignLeft.GetProperty("errorCode").GetInt32());
        }
        finally
        {
            // Releases A first; the off/on cycle then lets the add-in register its hotkeys again
            // without the conflict.
            addIn.OnUi(() => UnregisterHotKey(IntPtr.Zero, 1));
            addIn.Send("shortcuts:off");
            addIn.Send("shortcuts:on");
        }
    }

    /// <summary>
    /// Win32 hotkey registration, used here only to occupy a chord before the add-in tries it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    [Fact]
    public void UniformSize_gives_the_selection_the_size_of_the_shape_selected_last()
    {
        // The selection is 2 (200×100), then 3 (80×40). The last one selected, 3, sets the size,
        // so only 2 changes: 2 objects selected, 1 updated, and shape 2 becomes 80×40.
        var result = addIn.Request<UniformSizeResult>("uniformSize", new { mode = "both" });

        Assert.Equal(2, result.SelectedObjects);
        Assert.Equal(1, result.UpdatedObjects);
        Assert.Equal(new[] { 80f, 40f }, addIn.Size(2));
    }

    [Fact]
    public void SwapObjects_exchanges_the_places_of_the_two_selected_shapes()
    {
        // Shape 2 starts at left 100 and shape 3 at 400, so after the swap they read 400 and 100.
        Assert.True(addIn.Request<bool>("swapObjects", new { }));

        Assert.Equal(400f, addIn.Left(2));
        Assert.Equal(100f, addIn.Left(3));
    }

    [Fact]
    public void GetThemeColors_reads_the_theme_slots_with_number_keys()
    {
        // Keys are theme slots numbered from 1 over the 12 colours in the JSON: slot 5 is #4472C4
        // and slot 10 is #70AD47.
        var colors = addIn.Request<Dictionary<int, int>>("getThemeColors", new { });

        Assert.Equal(12, colors.Count);
        // Colours come back as Office RGB integers with red in the low byte, so #4472C4 (R 0x44, G
        // 0x72, B 0xC4) becomes 0xC47244.
        Assert.Equal(0xC47244, colors[5]);
        Assert.Equal(0x47AD70, colors[10]);
    }

    [Fact]
    public void GetAnimationTimeline_lists_the_slide_effects_in_order()
    {
        var timeline = addIn.Request<AnimationTimelineState>("getAnimationTimeline", new { });

        Assert.True(timeline.Success, timeline.Error);
        Assert.Equal(256, timeline.SlideId);
        // The order follows the JSON animations: shape 2 (0.5 s), then shape 4 (1 s).
        Assert.Equal(new[] { 2, 4 }, timeline.Items.Select(item => item.ShapeId));
        Assert.Equal(new[] { 0.5, 1.0 }, timeline.Items.Select(item => item.Duration));
    }

    [Fact]
    public void Operation_arguments_are_read_as_the_shell_writes_them()
    {
        // The colour is sent as a signed ARGB int, as the shell writes it. The add-in has to take
        // its RGB part and apply it to both selected shapes.
        var fill = addIn.Request<ThemeFillResult>("applyRgbColorToSelection", new { color = System.Drawing.Color.Red.ToArgb(), opacity = 1f, contextAware = true });
        // EffectIndex counts from 1, so 2 is the second effect, Items[1] below. It starts with a
        // delay of 0.25 and a duration of 1.
        var update = addIn.Request<AnimationTimelineMutationResult>("updateAnimationTimelineEffect", new
        {
            request = new AnimationTimelineEffectUpdate { EffectIndex = 2, Trigger = 3, Delay = 0.5, Duration = 2 }
        });

        Assert.Equal(2, fill.UpdatedObjects);
        // Red in the low-byte-red layout reads back as 0x0000FF, which shows the ARGB argument was
        // decoded.
        Assert.Equal(0x0000FF, addIn.OnUi(() => (int)addIn.Shape(3).Fill.ForeColor.RGB));
        Assert.True(update.Success, update.Error);
        var effect = addIn.Request<AnimationTimelineState>("getAnimationTimeline", new { }).Items[1];
        Assert.Equal(new[] { 0.5, 2.0 }, new[] { effect.Delay, effect.Duration });
    }

    [Fact]
    public void Behind_the_gate_the_task_pane_callback_shows_and_hides_the_pane_which_without_a_lease_is_then_deleted()
    {
        // The bridge refuses the pane (no beta lease); its callback in the add-in is called directly.
        Form PaneWindow() => System.Windows.Forms.Application.OpenForms.Cast<Form>().SingleOrDefault(form => form.Text == "演示无界");
        // Runs on the UI thread, which owns the pane's form; PaneWindow finds that form by its
        // title among the open forms.
        var (shown, hostsPane, hidden) = addIn.OnUi(() =>
        {
            // SetBoundlessTaskPaneVisibility is a private callback on Connect, so it is bound by
            // reflection and called directly rather than through the bridge.
            var setVisible = (Action<bool>)Delegate.CreateDelegate(typeof(Action<bool>), addIn.Connect, "SetBoundlessTaskPaneVisibility");
            setVisible(true);
            var window = PaneWindow();
            // The pane control is expected as the first child of the window's first control.
            bool visible = window.Visible, hosts = window.Controls[0].Controls[0] is BoundlessTaskPaneControl;
            setVisible(false);
            return (visible, hosts, !window.Visible);
        });

        Assert.True(shown);
        Assert.True(hostsPane);
        Assert.True(hidden);
        // Loaded, the pane found no lease and asked the add-in to remove it.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (addIn.OnUi(() => PaneWindow() != null) && DateTime.UtcNow < deadline) Thread.Sleep(50);
        // The loop above polls on the UI thread for up to five seconds, because the removal
        // follows the pane's load rather than setVisible. If the form is still open at the
        // deadline, this fails.
        Assert.Null(addIn.OnUi(PaneWindow));
    }

    [Theory]
    [InlineData("bogus", "unknown_command")]
    [InlineData("shortcut:no.such:on", "unknown_shortcut")]
    [InlineData("bind:align.left:-5", "bad_key")]
    [InlineData("execute:no.such.command", "execute_failed")]
    [InlineData("{\"protocolVersion\":1,\"type\":\"presentationCommand\",\"payload\":{\"hostKind\":\"powerpoint\",\"hostProcessId\":1,\"command\":\"ping\"}}", "host_identity_mismatch")]
    public void Requests_the_add_in_cannot_serve_are_answered_with_their_error(string request, string error)
    {
        // Each case fails at a different step: an unknown verb, an unknown shortcut id, a key
        // value of -5, a command that can't run, and an envelope naming host process 1 instead of
        // this process.
        using var reply = JsonDocument.Parse(addIn.Send(request));

        Assert.False(reply.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(error, reply.RootElement.GetProperty("error").GetString());
    }
}

/// <summary>One add-in for the class: PowerPoint connects an add-in once per process.</summary>
public sealed class ConnectedAddIn : IDisposable
{
    /// <summary>
    /// Id of this process, which is also the add-in's host, since the add-in is loaded here; host
    /// identity checks compare against it.
    /// </summary>
    internal static readonly int Pid = System.Diagnostics.Process.GetCurrentProcess().Id;
    private readonly Thread uiThread;
    /// <summary>
    /// Created on the UI thread and used through OnUi or on that thread.
    /// </summary>
    private PptApplication application;

    internal PptApplication Application => application;
    private Connect connect;
    internal Connect Connect => connect;
    /// <summary>
    /// A control created on the UI thread, kept only as the handle that Invoke uses to marshal
    /// calls onto that thread.
    /// </summary>
    private Control invoker;
    /// <summary>
    /// Written on the UI thread when startup throws, and read after ready is signalled, which
    /// orders the write before the read.
    /// </summary>
    private Exception startFailure;

    public ConnectedAddIn()
    {
        // The UI thread opens this file before ready is set, so it can be deleted after Wait.
        var presentationPath = WritePresentation();
        using var ready = new ManualResetEventSlim();
        // Everything the add-in touches is created on this thread. The thread then runs a message
        // loop, so Invoke calls and the add-in's own UI events are served.
        uiThread = new Thread(() =>
        {
            try
            {
                application = new PptApplication();
                PresentationFile.Open(application, presentationPath);
                connect = new Connect();
                Array custom = new object[0];
                // Connects as PowerPoint does at startup, with an empty custom array; the task
                // pane factory is handed over afterwards.
                connect.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
                connect.CTPFactoryAvailable(new PptTaskPaneFactory());
                // Created last: Invoke needs its handle, and Dispose reads a null invoker as a
                // startup that never reached this point.
                invoker = new Control();
                invoker.CreateControl();
            }
            catch (Exception ex)
            {
                startFailure = ex;
            }
            // Set in every case, so the constructor never waits forever; the message loop runs
            // only when startup succeeded.
            ready.Set();
            if (startFailure == null) System.Windows.Forms.Application.Run();
        });
        // STA, as Windows Forms needs, and background so the test host can exit without waiting
        // for it.
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.IsBackground = true;
        uiThread.Start();
        ready.Wait();
        File.Delete(presentationPath);
        // A startup exception is rethrown on the test thread, so the fixture fails visibly instead
        // of every test timing out.
        if (startFailure != null) throw new InvalidOperationException("The add-in did not connect.", startFailure);
    }

    /// <summary>Opens the test presentation afresh; its window becomes PowerPoint's active one.</summary>
    internal void OpenPresentation()
    {
        // Each open yields a new presentation and window, which becomes the active one that Shape
        // and SelectedIds read.
        var path = WritePresentation();
        OnUi(() => PresentationFile.Open(application, path));
        File.Delete(path);
    }

    private static string WritePresentation()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, PresentationJson);
        return path;
    }

    internal string Send(string request)
    {
        // A new connection for each request; the add-in answers each request with one line.
        using var client = new NamedPipeClientStream(".", BraleFenBridgeServer.PipeName, PipeDirection.InOut);
        client.Connect(5000);
        // No BOM, so the first bytes on the pipe are the request itself. AutoFlush sends the line
        // at WriteLine, and leaveOpen lets the client's own using close the pipe.
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        using var reader = new StreamReader(client, Encoding.UTF8, false, 4096, true);
        writer.WriteLine(request);
        // Blocks until the add-in writes its reply line; returns null if the pipe closes first.
        return reader.ReadLine();
    }

    /// <summary>One powerPointRequest as the shell's PowerPointRpcProtocol writes and reads it.</summary>
    internal T Request<T>(string operation, object arguments)
    {
        // A fresh correlation id per request lets TryReadResult reject a reply meant for another
        // request.
        var correlationId = Guid.NewGuid().ToString("N");
        var reply = Send(PowerPointRpcProtocol.CreateRequest(operation, correlationId, arguments, PresentationHostKind.PowerPoint, Pid));
        // TryReadResult also checks host kind and process id; on failure, the message carries the
        // error and the raw reply.
        Assert.True(
            PowerPointRpcProtocol.TryReadResult<T>(reply, correlationId, PresentationHostKind.PowerPoint, Pid, out var result, out var error),
            operation + " failed: " + error + " " + reply);
        return result;
    }

    /// <summary>
    /// Invoke runs read on the UI thread and blocks until it returns; the result comes back as
    /// object and is cast.
    /// </summary>
    internal T OnUi<T>(Func<T> read) => (T)invoker.Invoke(read);

    internal float Left(int shapeId) => OnUi(() => (float)Shape(shapeId).Left);

    internal float[] Size(int shapeId) => OnUi(() => new[] { (float)Shape(shapeId).Width, (float)Shape(shapeId).Height });

    internal int[] SelectedIds() => OnUi(() =>
    {
        // Reads the active window's selection, so it reflects what the add-in selected, not the
        // JSON's initial selection.
        dynamic range = ((dynamic)application).ActiveWindow.Selection.ShapeRange;
        var ids = new List<int>();
        for (int i = 1; i <= (int)range.Count; i++) ids.Add((int)range.Item(i).Id);
        ids.Sort();
        return ids.ToArray();
    });

    internal dynamic Shape(int shapeId)
    {
        // Looks only at slide 1 of the active presentation and matches by shape Id; an id not
        // found throws.
        dynamic shapes = ((dynamic)application).ActivePresentation.Slides.Item(1).Shapes;
        for (int i = 1; i <= (int)shapes.Count; i++)
        {
            if ((int)shapes.Item(i).Id == shapeId) return shapes.Item(i);
        }
        throw new ArgumentException("no shape " + shapeId);
    }

    public void Dispose()
    {
        // Null when startup failed before the invoker existed; then there is nothing to
        // disconnect.
        if (invoker == null) return;
        invoker.Invoke(new Action(() =>
        {
            Array custom = new object[0];
            // Disconnects as at host shutdown, then ExitThread ends Application.Run so the UI
            // thread can finish.
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            System.Windows.Forms.Application.ExitThread();
        }));
        // Waits at most a second; the thread is background, so a thread still running does not
        // block exit.
        uiThread.Join(1000);
    }

    // Shapes 2 and 4 share a size, 3 is smaller; 2 and 3 are selected, 2 first.
    internal const string PresentationJson = @"{
  ""name"": ""bridge"", ""slideWidth"": 960, ""slideHeight"": 540, ""activeSlide"": 1,
  ""themeColors"": [""#000000"", ""#FFFFFF"", ""#44546A"", ""#E7E6E6"", ""#4472C4"", ""#ED7D31"", ""#A5A5A5"", ""#FFC000"", ""#5B9BD5"", ""#70AD47"", ""#0563C1"", ""#954F72""],
  ""selection"": [2, 3],
  ""slides"": [ { ""id"": 256, ""name"": ""Slide1"", ""shapes"": [
{ ""id"": 2, ""name"": ""Rectangle 1"", ""type"": ""rectangle"", ""left"": 100, ""top"": 50, ""width"": 200, ""height"": 100, ""fill"": ""#4472C4"" },
{ ""id"": 3, ""name"": ""Rectangle 2"", ""type"": ""rectangle"", ""left"": 400, ""top"": 220, ""width"": 80, ""height"": 40, ""fill"": ""#ED7D31"" },
{ ""id"": 4, ""name"": ""Rectangle 3"", ""type"": ""rectangle"", ""left"": 600, ""top"": 300, ""width"": 200, ""height"": 100, ""fill"": ""#70AD47"" } ],
""animations"": [ { ""shape"": 2, ""effect"": 10, ""trigger"": 1, ""duration"": 0.5 }, { ""shape"": 4, ""effect"": 10, ""trigger"": 3, ""delay"": 0.25, ""duration"": 1 } ] } ]
}";
}
