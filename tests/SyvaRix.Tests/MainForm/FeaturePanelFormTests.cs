/*
 * Drives FeaturePanelForm on the harness's UI thread. Messages go in as files in a page folder's
 * inbox, and the form's scripts and navigated address are read back from that folder. Each test
 * pumps the thread until the page is ready or a message arrives, and only then asserts.
 */
using AlvoMex.Presentation;
using SyvaRix.Forms;
using SyvaRix.Models;
using Xunit;
using static SyvaRix.Tests.MainForm.WebSurfaceHarness;

namespace SyvaRix.Tests.MainForm;

[Collection(nameof(WebSurfaceCollection))]
public sealed class FeaturePanelFormTests
{
    [Fact]
    public void PageMessagesReachTheHandlerAndScriptsReachThePage()
    {
        RunOnUiThread(() =>
        {
            var messages = new List<string>();
            var ready = new List<string>();
            using var form = new FeaturePanelForm("font", null, true, messages.Add, ready.Add, () => "zh-CN");
            // Waiting on both WebReady and the ready callback means the page folder exists before
            // FindPage looks for it.
            Pump(() => form.WebReady && ready.Contains("font"), "page ready");
            var page = FindPage("font")!;

            // The drag-end message never reaches the handler: the assertion expects only the
            // feature message in the list.
            Post(page, "1", "{\"type\":\"drag-end\"}");
            Post(page, "2", "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}");
            Pump(() => messages.Count > 0, "message");
            form.SwitchFeature("theme");

            Assert.Equal(new[] { "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}" }, messages);
            Assert.Contains("window.SolveriaBridge.switchFeature(\"theme\")", Scripts(page));
            Assert.Equal(new[] { "font", "theme" }, ready);
        });
    }

    // The build puts the pages beside SyvaRix.exe; the touch keyboard's panel (behind the beta gate from a
    // shell start) and the settings window navigate to theirs.
    [Fact]
    public void ThePagesShipBesideTheShellAndTheWindowsNavigateToThem()
    {
        var pages = Path.Combine(AppContext.BaseDirectory, "Assets", "FigmaUi", "ppt-plugin");
        RunOnUiThread(() =>
        {
            var ready = new List<string>();
            var settingsReady = false;
            using var form = new FeaturePanelForm("adaptiveTouchKeyboard", null, true, _ => { }, ready.Add, () => "zh-CN");
            using var settings = new SettingsPanelForm(null, true, _ => { }, () => settingsReady = true, new AppSettings(), PresentationHostKind.PowerPoint);
            settings.ShowSettings(0);
            Pump(() => ready.Contains("adaptiveTouchKeyboard") && settingsReady, "pages ready");

            // source.txt holds the navigated address: the file URI of the page beside the test
            // binaries, followed by the feature query.
            Assert.StartsWith(new Uri(Path.Combine(pages, "adaptive-touch-keyboard.html")).AbsoluteUri + "?feature=adaptiveTouchKeyboard", File.ReadAllText(Path.Combine(FindPage("adaptiveTouchKeyboard")!, "source.txt")));
        });
    }
}
