using System.Text.Json;
using AlvoMex.Presentation;
using AlvoMex.Shortcuts;
using SyvaRix.Tests.Shortcuts;
using Xunit;
using Keys = System.Windows.Forms.Keys;
using static SyvaRix.Tests.MainForm.WebSurfaceHarness;

namespace SyvaRix.Tests.MainForm;

[Collection(nameof(WebSurfaceCollection))]
public sealed class MainFormSessionTests
{
    // The session opens the timeline panel; with no PowerPoint its page is told the timeline could not be
    // read. The page then asks for the animation library, to rename a preset the library does not hold and
    // to open the sample deck: the session panel switches to the library, gets its saved state, the refused
    // rename and the sample's answer.
    [Fact]
    public void TimelinePanelMessagesReachMainFormAndItsRepliesReachThePage()
    {
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("timeline", IntPtr.Zero);
            string? page = null;
            Pump(() => (page = FindPage("timeline")) is not null && Scripts(page).Contains("setAnimationTimelineState("), "timeline state");

            Post(page!, "1", "{\"type\":\"feature\",\"key\":\"timeline\",\"action\":\"animation-library-open\"}");
            Pump(() => Scripts(page!).Contains("setSavedAnimationLibraryState("), "library state");
            Post(page!, "2", "{\"type\":\"feature\",\"key\":\"animationLibrary\",\"action\":\"animation-library-rename\",\"id\":\"no-such-preset\",\"name\":\"Fade\"}");
            Pump(() => Scripts(page!).Contains("applySavedAnimationLibraryMutation("), "rename reply");
            Post(page!, "3", "{\"type\":\"feature\",\"key\":\"animationLibrary\",\"action\":\"animation-sample-open\"}");
            Pump(() => Scripts(page!).Contains("setAnimationLibraryStatus("), "sample reply");

            var scripts = Scripts(page!);
            Assert.Contains("\"Success\":false", scripts.Substring(scripts.IndexOf("setAnimationTimelineState(", StringComparison.Ordinal)));
            Assert.Contains("window.SolveriaBridge.switchFeature(\"animationLibrary\")", scripts);
            var rename = scripts.Substring(scripts.IndexOf("applySavedAnimationLibraryMutation(", StringComparison.Ordinal));
            Assert.Contains("\"Success\":false", rename);
            Assert.Contains(System.Text.Json.JsonSerializer.Serialize("动画库中没有找到这个动画"), rename);
        });
    }

    // The settings page's account actions while signed out: the invite is refused with the client's reason
    // and the sign-out answers; both reach the page on the status line, with the account signed out.
    [Fact]
    public void AccountActionsAnswerThePageOnTheStatusLine()
    {
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("similar", IntPtr.Zero);
            string? page = null;
            Pump(() => (page = FindPage("similar")) is not null && Scripts(page).Contains("setUiState("), "panel state");

            Post(page!, "1", "{\"type\":\"feature\",\"action\":\"account-redeem-invite\",\"code\":\"BETA-2026-ALPHA\"}");
            Pump(() => Scripts(page!).Contains(System.Text.Json.JsonSerializer.Serialize("请先登录账号，再兑换内测邀请码")), "refused invite");
            Post(page!, "2", "{\"type\":\"feature\",\"action\":\"account-logout\"}");
            Pump(() => Scripts(page!).Contains(System.Text.Json.JsonSerializer.Serialize("已退出登录")), "sign-out");
        });
    }

    // The session's panel opened for the font is switched to the similar select: the page gets the UI state
    // after the switch, as a panel opened for it does.
    [Fact]
    public void APanelSwitchedToAnotherFeatureGetsItsUiState()
    {
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("font", IntPtr.Zero);
            string? page = null;
            Pump(() => (page = FindPage("font")) is not null && Scripts(page).Contains("setUiState("), "font state");

            form.OpenSessionSurface("similar", IntPtr.Zero);

            var scripts = Scripts(page!);
            Assert.Contains("setUiState(", scripts.Substring(scripts.IndexOf("switchFeature(\"similar\")", StringComparison.Ordinal)));
        });
    }

    // Dreamina is experimental: without a signed-in account whose beta grant the service confirmed,
    // the session refuses to open it and says why.
    [Fact]
    public void AnExperimentalFeatureStaysClosedWithoutAVerifiedBetaGrant()
    {
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("dreamina", IntPtr.Zero);
            Pump(() => form.SessionScaleState.Status.Contains("测试资格验证失败"), "refusal");

            Assert.Equal("会话功能：dreamina：测试资格验证失败：未登录", form.SessionScaleState.Status);
            Assert.Null(FindPage("dreamina"));
        });
    }

    // The settings' shortcut messages (posted here through a panel page; both reach MainForm's handler):
    // a lone modifier waits for its key, a key another shortcut holds is refused with the conflict, a free
    // chord is taken and shown; it and a shortcut turned off are saved to the shared config.
    [Fact]
    public void ARecordedKeyIsCheckedTakenAndSavedToTheSharedShortcutConfig()
    {
        using var profile = new SharedConfigProfile();
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("similar", IntPtr.Zero);
            string? page = null;
            Pump(() => (page = FindPage("similar")) is not null && Scripts(page).Contains("setUiState("), "ui state");
            JsonElement Settings() => JsonDocument.Parse(Scripts(page!).Split('\n').Last(line => line.Contains("setUiState(")).Split(new[] { "setUiState(" }, 2, StringSplitOptions.None)[1].TrimEnd(';', ')')).RootElement.GetProperty("settings");
            JsonElement Rectangle() => Settings().GetProperty("shortcuts").EnumerateArray().Single(shortcut => shortcut.GetProperty("id").GetString() == "tool.rectangle");
            void Send(string name, string fields) => Post(page!, name, "{\"type\":\"feature\",\"action\":" + fields + "}");

            Send("1", "\"shortcut-record-start\",\"shortcutId\":\"tool.rectangle\"");
            Send("2", "\"shortcut-record-key\",\"keyCode\":17,\"ctrlKey\":true");
            Send("3", "\"shortcut-record-key\",\"keyCode\":65");
            Pump(() => Scripts(page!).Contains("\"status\":" + JsonSerializer.Serialize("A（矩形、左对齐）云帆内部重复绑定；请只保留一个功能启用。")), "refusal");
            Assert.Equal("tool.rectangle", Settings().GetProperty("recordingShortcutId").GetString());
            Assert.Equal("R", Rectangle().GetProperty("keyText").GetString());

            Send("4", "\"shortcut-record-key\",\"keyCode\":82,\"ctrlKey\":true,\"shiftKey\":true");
            Send("5", "\"shortcut-enabled\",\"shortcutId\":\"align.left\",\"enabled\":false");
            Pump(() => ShortcutSharedConfigStore.Load() is { } saved && saved.ShortcutEnabled.ContainsKey("align.left"), "saved config");
            Pump(() => Settings().GetProperty("recordingShortcutId").ValueKind == JsonValueKind.Null, "binding shown");

            var config = ShortcutSharedConfigStore.Load()!;
            Assert.Equal((int)(Keys.Control | Keys.Shift | Keys.R), config.ShortcutKeys["tool.rectangle"]);
            Assert.False(config.ShortcutEnabled["align.left"]);
            Assert.Equal("Ctrl + Shift + R", Rectangle().GetProperty("keyText").GetString());
        });
    }
}
