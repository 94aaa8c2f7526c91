using AlvoMex.Presentation;
using SyvaRix.FeatureHosting;
using Xunit;
using static SyvaRix.Tests.MainForm.WebSurfaceHarness;

namespace SyvaRix.Tests.MainForm;

// The catalog's UI action ids reach MainForm's handlers through the plugin modules; with no PowerPoint a
// command's handler answers that it is not connected.
[Collection(nameof(WebSurfaceCollection))]
public sealed class PluginModuleTests
{
    // A panel posts ui-actions: uniform size runs its handler; Dreamina (experimental) is refused by the
    // feature access service before its panel opens.
    [Fact]
    public void APanelsUiActionRunsItsHandlerAndAnExperimentalOneIsRefusedWithoutBeta()
    {
        RunOnUiThread(() =>
        {
            using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint);
            form.OpenSessionSurface("similar", IntPtr.Zero);
            string? page = null;
            Pump(() => (page = FindPage("similar")) is not null, "similar page");

            Post(page!, "1", "{\"type\":\"ui-action\",\"action\":\"uniformSize\"}");
            Pump(() => form.SessionScaleState.Status == "统一大小：未连接到 PowerPoint", "uniform size");
            Post(page!, "2", "{\"type\":\"ui-action\",\"action\":\"dreamina\"}");
            Pump(() => form.SessionScaleState.Status.StartsWith("即梦"), "refusal");

            Assert.Equal("即梦创作：当前账号尚未获得内测资格", form.SessionScaleState.Status);
            Assert.DoesNotContain("switchFeature(\"dreamina\")", Scripts(page!));
        });
    }

    // The radial hands the ids its own switch does not take to the session's feature host.
    [Fact]
    public void TheRadialsOtherActionsRunThroughTheModules()
    {
        RunOnUiThread(() =>
        {
            using var host = new SessionFeatureHost(CancellationToken.None);

            Assert.True(host.ExecuteAction("uniformSize", false, "left"));
            Assert.Equal("统一大小：未连接到 PowerPoint", host.ScaleState.Status);
            Assert.False(host.ExecuteAction("visibility", false, "left"));
        });
    }
}
