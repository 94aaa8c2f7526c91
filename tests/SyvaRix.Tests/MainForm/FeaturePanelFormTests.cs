using SyvaRix.Forms;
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
            Pump(() => form.WebReady && ready.Contains("font"), "page ready");
            var page = FindPage("font")!;

            Post(page, "1", "{\"type\":\"drag-end\"}");
            Post(page, "2", "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}");
            Pump(() => messages.Count > 0, "message");
            form.SwitchFeature("theme");

            Assert.Equal(new[] { "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}" }, messages);
            Assert.Contains("window.SolveriaBridge.switchFeature(\"theme\")", Scripts(page));
            Assert.Equal(new[] { "font", "theme" }, ready);
        });
    }
}
