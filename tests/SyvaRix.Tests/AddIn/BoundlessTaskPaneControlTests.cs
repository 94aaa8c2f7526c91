/*
 * Drives the boundless task pane control by reaching its private fields and methods through
 * reflection, so that its status, prompt, attachment, transcript and progress steps can be called
 * one at a time. Tests that need no runtime go through OnUiThread, a fresh STA thread whose
 * exception is rethrown on the test thread. Tests that talk to a RuntimeServer run through
 * WebSurfaceHarness and query that server with Ask, off the UI thread. Each test instance gets its
 * own temporary folder for images, which Dispose removes.
 */
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AlvoMex.PptAddIn;
using AlvoMex.PptAddIn.Bridge;
using BoundlessRuntimeStandIn;
using SyvaRix.Tests.MainForm;
using Xunit;

namespace SyvaRix.Tests.AddIn;

// The 演示无界 task pane's own code, called directly behind the entitlement gate. The gate refuses
// here (nothing grants the beta lease), so a pane that is never shown never checks it; its refresh
// and send paths behind the check talk to the runtime stand-in (stubs/BoundlessRuntime), and the
// check at the end of a run revokes the pane.
[Collection(nameof(WebSurfaceCollection))]
public sealed class BoundlessTaskPaneControlTests : IDisposable
{
    /// <summary>
    /// Non-public members only, instance or static, so Call and Field cannot reach public members.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    /// <summary>
    /// A unique folder per test instance; Image writes into it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "boundless-pane-" + Guid.NewGuid().ToString("N"));

    public BoundlessTaskPaneControlTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void Shown_without_a_lease_the_pane_revokes_itself_once_and_sends_nothing_after()
    {
        OnUiThread(() =>
        {
            int revoked = 0;
            using var form = new Form();
            // The gate grants nothing here, so showing the pane leads to the revoke callback,
            // which revoked counts.
            var pane = new BoundlessTaskPaneControl(new BoundlessExperimentalEntitlementGate(), () => revoked++);
            form.Controls.Add(pane);
            form.Show();
            // Waits up to ten seconds for the revoke.
            Pump(() => revoked > 0);
            Field<TextBox>(pane, "prompt").Text = "统一视觉";
            ((Task)Call(pane, "ExecuteAsync")).Wait();
            Application.DoEvents();

            Assert.Equal(1, revoked);
            Assert.False(Field<System.Windows.Forms.Timer>(pane, "statusTimer").Enabled);
            Assert.Single(Field<IList>(pane, "conversation"));
        });
    }

    [Fact]
    public void Behind_the_gate_the_pane_shows_the_runtime_status_streams_a_plan_into_its_chat_and_closes_at_the_next_lease_check()
    {
        // A 200×120 PNG whose file name the progress messages are expected to mention.
        var reference = Image("deck.png", 200, 120);
        using var runtime = new RuntimeServer();
        // Seeds the runtime with a presentation name and page 2 of 5, which the status refresh
        // should show.
        Ask(runtime, "api/sync", "{\"presentation\":\"季度汇报.pptx\",\"slideIndex\":2,\"slideCount\":5}");
        Ask(runtime, "api/testing/ui", "{\"enabled\":true}");
        WebSurfaceHarness.RunOnUiThread(() =>
        {
            int revoked = 0;
            using var pane = new BoundlessTaskPaneControl(new BoundlessExperimentalEntitlementGate(), () => revoked++);
            // The refresh is async, so the pump keeps the message loop running until its task
            // completes.
            var refresh = (Task)Call(pane, "ShowRuntimeStatusAsync", true);
            WebSurfaceHarness.Pump(() => refresh.IsCompleted, "status");

            Assert.Equal("季度汇报.pptx", Field<Label>(pane, "documentLabel").Text);
            Assert.Equal("第 2 / 5 页", Field<Label>(pane, "pageLabel").Text);

            Field<TextBox>(pane, "prompt").Text = "统一视觉";
            Call(pane, "AddAttachments", new List<string> { reference });
            var shown = new List<string>();
            var run = (Task)Call(pane, "SendPromptAsync");
            // Records the progress message on each pump turn, because it changes during the run
            // and the final state alone would not show the reading phase.
            WebSurfaceHarness.Pump(() =>
            {
                shown.Add(Field<string>(pane, "progressMessage"));
                return run.IsCompleted && revoked > 0;
            }, "plan");

            Assert.Contains("读取参考文件 deck.png", shown);
            // Two messages: the prompt, starting with its text, and the reply, whose text the
            // runtime's status also carries.
            Assert.Equal(2, Messages(pane).Count);
            Assert.StartsWith("统一视觉", Messages(pane)[0]);
            Assert.Contains(Messages(pane)[1], Ask(runtime, "api/status"));
            // The lease check at the end of the run revokes the pane exactly once.
            Assert.Equal(1, revoked);
            Assert.Contains("\"diagnosticWindowVisible\":false", Ask(runtime, "api/testing/ui"));
        });
    }

    [Fact]
    public void A_run_cancelled_from_the_pane_stops_the_runtime_and_says_so_in_the_chat()
    {
        using var runtime = new RuntimeServer();
        WebSurfaceHarness.RunOnUiThread(() =>
        {
            using var pane = NewPane();
            Field<TextBox>(pane, "prompt").Text = "统一视觉";
            var run = (Task)Call(pane, "SendPromptAsync");
            // Cancels only once the runtime reports busy, so the cancel meets a run that has
            // really started.
            WebSurfaceHarness.Pump(() => Ask(runtime, "api/status").Contains("\"busy\":true"), "plan");

            Call(pane, "CancelAsync");
            WebSurfaceHarness.Pump(() => run.IsCompleted, "cancel");

            // The last chat message is the cancellation notice, and the runtime is no longer busy.
            Assert.Equal("已安全取消；不会继续写入后续内容。", Messages(pane).Last());
            Assert.Contains("\"busy\":false", Ask(runtime, "api/status"));
        });
    }

    [Fact]
    public void Reference_files_are_kept_up_to_eight_of_the_supported_kinds_each_once_and_a_chip_removes_its_file()
    {
        // Nine images, 0.png to 8.png, each 640×400: one more than the pane keeps.
        var images = Enumerable.Range(0, 9).Select(index => Image(index + ".png", 640, 400)).ToList();
        var notes = Path.Combine(folder, "notes.txt");
        File.WriteAllText(notes, "not a reference");
        // Goes through sub/.. to the same file as 0.png, so duplicates are judged by the resolved
        // path.
        var sameAsFirst = Path.Combine(folder, "sub", "..", "0.png");
        OnUiThread(() =>
        {
            using var pane = NewPane();
            var strip = Field<FlowLayoutPanel>(pane, "promptAttachmentStrip");

            // Order matters here. notes.txt is not a supported kind and missing.png does not
            // exist, so both are dropped. sameAsFirst is kept as 0.png, which makes the later
            // 0.png a duplicate. Then 1.png to 7.png fill the eight places and 8.png is left out.
            Call(pane, "AddAttachments", new[] { notes, Path.Combine(folder, "missing.png"), sameAsFirst }.Concat(images));

            Assert.Equal(8, Field<IList>(pane, "attachments").Count);
            // The strip shows the add-more chip followed by chips for the first three files only.
            Assert.Equal(new[] { "继续添加", "0.png", "1.png", "2.png" }, strip.Controls.Cast<Control>().Select(chip => chip.Text));
            var preview = (PictureBox)pane.Controls.Find("ReferenceProgressPreview", true).Single();
            // The 640×400 image is previewed at half size, 320×200.
            Assert.Equal(new Size(320, 200), preview.Image.Size);

            // Index 1 is the chip for 0.png. Clicking it removes that file, leaving seven, and the
            // strip shifts to 1.png–3.png.
            Click(strip.Controls[1]);

            Assert.Equal(7, Field<IList>(pane, "attachments").Count);
            Assert.Equal(new[] { "继续添加", "1.png", "2.png", "3.png" }, strip.Controls.Cast<Control>().Select(chip => chip.Text));
        });
    }

    [Fact]
    public void The_runtime_transcript_replaces_the_chat_only_when_it_differs_and_never_clears_it()
    {
        OnUiThread(() =>
        {
            using var pane = NewPane();
            var turns = new[]
            {
                new BoundlessConversationTurn { Role = "你", Message = "统一视觉", CreatedAt = "2026-12-18T10:00:00" },
                new BoundlessConversationTurn { Role = "", Message = "已统一 3 页", CreatedAt = "2026-12-18T10:01:00" },
            };

            // Each array is wrapped in object[], because an array of a reference type would
            // otherwise be taken as the params array itself. An empty transcript returns false and
            // leaves the chat alone; the first transcript returns true; repeating it returns
            // false.
            Assert.False((bool)Call(pane, "SyncConversation", new object[] { new BoundlessConversationTurn[0] }));
            Assert.True((bool)Call(pane, "SyncConversation", new object[] { turns }));
            Assert.False((bool)Call(pane, "SyncConversation", new object[] { turns }));
            Call(pane, "ShowConversationSection");

            var bubbles = pane.Controls.Find("ConversationBubble", true);
            // Tag is true for the user's bubble and false for the other. The empty role shows as
            // 无界 OS, and each meta line takes its time from CreatedAt.
            Assert.Equal(new object[] { true, false }, bubbles.Select(bubble => bubble.Tag));
            Assert.Equal(
                new[] { "你 · 10:00", "无界 OS · 10:01" },
                bubbles.Select(bubble => bubble.Controls.Find("ConversationMeta", true).Single().Text));
        });
    }

    [Theory]
    [InlineData("正在读取参考文件", 0, 0.08, 0.16)]
    [InlineData("分析页面结构", 0, 0.08, 0.38)]
    [InlineData("验证对齐", 0, 0.08, 0.58)]
    [InlineData("写入 PowerPoint", 0, 0.08, 0.72)]
    [InlineData("等待模型", 60, 0.08, 0.37)]
    [InlineData("等待模型", 600, 0.08, 0.94)]
    [InlineData("读取", 0, 0.9, 0.9)]
    public void Progress_rises_with_the_phase_named_and_the_time_taken_and_never_falls(string message, int seconds, double current, double expected)
    {
        // InferProgress is static, so it is invoked with a null target, given the phase message,
        // the seconds elapsed and the current progress.
        var progress = (double)typeof(BoundlessTaskPaneControl).GetMethod("InferProgress", Members).Invoke(null, new object[] { message, seconds, current });

        // Each named phase maps to a level (0.16, 0.38, 0.58, 0.72). Waiting for the model rises
        // with time: 0.37 at 60 s and 0.94 at 600 s. A current value of 0.9, above the phase's
        // level, is kept.
        Assert.Equal(expected, progress, 6);
    }

    [Fact]
    public void A_partial_progress_report_updates_the_reference_card_and_keeps_what_it_does_not_name()
    {
        var previewPath = Image("page-2.png", 200, 120);
        OnUiThread(() =>
        {
            using var pane = NewPane();
            // Seeds a full report: title deck.pdf, a phase, page 2 of 5 and a 200×120 preview.
            Call(pane, "ApplyReferenceProgress", "deck.pdf", "读取页面", 2, 5, previewPath);
            Call(pane, "ShowConversationSection");

            // A blank title, zero counts and an empty preview path count as not given, so only the
            // phase changes. The card still shows deck.pdf, 2/5 and the old preview.
            Call(pane, "ApplyReferenceProgress", " ", "逐页重建", 0, 0, "");
            Call(pane, "UpdateReferenceProgressCard");

            Assert.Equal("deck.pdf", pane.Controls.Find("ReferenceProgressTitle", true).Single().Text);
            Assert.Equal("逐页重建 · 2/5", pane.Controls.Find("ReferenceProgressDetail", true).Single().Text);
            Assert.Equal(new Size(200, 120), ((PictureBox)pane.Controls.Find("ReferenceProgressPreview", true).Single()).Image.Size);
        });
    }

    [Fact]
    public void A_new_preview_from_a_status_poll_shows_on_the_reference_card()
    {
        var first = Image("page-1.png", 200, 120);
        var second = Image("page-2.png", 300, 150);
        using var runtime = new RuntimeServer();
        // The runtime's next status carries a second preview path, to a 300×150 image.
        Ask(runtime, "api/sync", "{\"referencePreviewPath\":\"" + second + "\"}");
        WebSurfaceHarness.RunOnUiThread(() =>
        {
            using var pane = NewPane();
            Call(pane, "ApplyReferenceProgress", "deck.pdf", "读取页面", 1, 2, first);
            Call(pane, "ShowConversationSection");

            var refresh = (Task)Call(pane, "ShowRuntimeStatusAsync", false);
            WebSurfaceHarness.Pump(() => refresh.IsCompleted, "status");

            // The 300×150 size shows that the poll replaced the first, 200×120, image.
            Assert.Equal(new Size(300, 150), ((PictureBox)pane.Controls.Find("ReferenceProgressPreview", true).Single()).Image.Size);
        });
    }

    [Fact]
    public void The_quick_prompt_chips_show_on_request_and_write_their_instruction_into_the_prompt()
    {
        OnUiThread(() =>
        {
            using var pane = NewPane();
            var chips = Field<FlowLayoutPanel>(pane, "quickPromptStrip");

            // The chips appear only after the quick action button is clicked, so that click comes
            // before the chip is looked up.
            Click(Field<Button>(pane, "quickActionButton"));
            Click(chips.Controls.Cast<Control>().Single(chip => chip.Text == "参考图复刻"));

            Assert.True(Field<bool>(pane, "quickPromptsVisible"));
            Assert.StartsWith("按参考文件逐页复刻为可编辑 PPT", Field<TextBox>(pane, "prompt").Text);
        });
    }

    /// <summary>
    /// A pane whose revoke callback does nothing, for tests that don't count revocations.
    /// </summary>
    private static BoundlessTaskPaneControl NewPane() => new BoundlessTaskPaneControl(new BoundlessExperimentalEntitlementGate(), () => { });

    private string Image(string name, int width, int height)
    {
        var path = Path.Combine(folder, name);
        using var bitmap = new Bitmap(width, height);
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>
    /// Arguments are passed through as given, so an array argument has to be wrapped by the caller,
    /// as the SyncConversation calls do.
    /// </summary>
    private static object Call(object target, string name, params object[] arguments) =>
        target.GetType().GetMethod(name, Members).Invoke(target, arguments);

    private static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, Members).GetValue(target);

    /// <summary>
    /// Calls the protected OnClick, which raises Click as a user's click would, without mouse
    /// input.
    /// </summary>
    private static void Click(Control control) => typeof(Control).GetMethod("OnClick", Members).Invoke(control, new object[] { EventArgs.Empty });

    /// <summary>
    /// Conversation items are read through their Message property by reflection.
    /// </summary>
    private static List<string> Messages(BoundlessTaskPaneControl pane) =>
        Field<IList>(pane, "conversation").Cast<object>().Select(item => (string)item.GetType().GetProperty("Message").GetValue(item)).ToList();

    // A request to the runtime stand-in with its token (a GET without a body), off the UI thread's queue.
    private static string Ask(RuntimeServer runtime, string path, string json = null) => Task.Run(async () =>
    {
        using var client = new HttpClient { BaseAddress = new Uri(runtime.BaseUrl) };
        // The runtime's token is read from its descriptor file, the word after token=, and sent as
        // a header.
        client.DefaultRequestHeaders.Add("X-Boundless-Token", Regex.Match(File.ReadAllText(runtime.DescriptorPath), "token=(\\w+)").Groups[1].Value);
        var reply = json == null ? await client.GetAsync(path) : await client.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        // Throws on a non-success status, so a failed request fails the test.
        return await reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }).Result;

    /// <summary>
    /// Returns at the ten-second limit without failing, leaving a timeout for the next assertion to
    /// catch.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void OnUiThread(Action body)
    {
        Exception failure = null;
        // Record.Exception keeps the failure so it can be rethrown on the test thread, where xUnit
        // sees it.
        var thread = new Thread(() => failure = Record.Exception(body));
        // Windows Forms controls need an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrown with its original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
