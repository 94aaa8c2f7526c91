using System.Drawing;
using System.Text.Json;
using AccountServiceStandIn;
using AlvoMex.Presentation;
using SyvaRix.Models;
using SyvaRix.Services;
using SyvaRix.Tests.AddIn;
using SyvaRix.Tests.PowerPointService;
using Xunit;
using static SyvaRix.Tests.MainForm.WebSurfaceHarness;

namespace SyvaRix.Tests.MainForm;

[Collection(nameof(WebSurfaceCollection))]
public sealed class ImageEffectsApplyTests
{
    // The session's image-effects panel on the PowerPoint stand-in with the add-in: the selected picture is
    // loaded and its preview reaches the page; a fading mask is previewed and applied, and the full-size
    // result takes the picture's place (a new shape under its name, at its bounds, fading from the left).
    [Fact]
    public void AnAppliedEffectReplacesThePictureItWasLoadedFrom()
    {
        var deck = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var state = deck + ".state.json";
        var host = PowerPointHostRunTests.StartHost(deck, state,
            "{\"slides\":[" + StandInDeck.Slide1(StandInDeck.Picture(2, "Photo", 100, 80, 400, 200), StandInDeck.Box(3, "Caption", 100, 300, 400, 40)) + "],\"selection\":[2]}");
        try
        {
            PowerPointHostRunTests.SendWhenListening(PresentationHosts.GetInstancePipeName(PresentationHostKind.PowerPoint, host.Id), "ping");
            RunOnUiThread(() =>
            {
                using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint, host.Id);
                form.OpenSessionSurface("imageEffects", IntPtr.Zero);
                string? page = null;
                Pump(() => (page = FindPage("imageEffects")) is not null && Scripts(page).Contains("\"previewFileUri\":\"file:"), "preview state");

                Post(page!, "1", "{\"type\":\"feature\",\"key\":\"imageEffects\",\"action\":\"image-effects-preview\",\"maskLayers\":[{\"type\":\"linear\",\"startX\":0,\"startY\":50,\"endX\":100,\"endY\":50}]}");
                Pump(() => Scripts(page!).Contains("\"maskLayers\":[{"), "masked preview");
                Post(page!, "2", "{\"type\":\"feature\",\"key\":\"imageEffects\",\"action\":\"image-effects-apply\"}");
                Pump(() => Scripts(page!).Contains(JsonSerializer.Serialize("已加载到本页")), "apply");
            });

            Assert.True(PowerPointHostRunTests.WaitForSavedShape(state, 4, shape =>
                shape.GetProperty("name").GetString() == "Photo" && shape.GetProperty("left").GetSingle() == 100f && shape.GetProperty("width").GetSingle() == 400f));
            using var saved = JsonDocument.Parse(File.ReadAllText(state));
            var shapes = saved.RootElement.GetProperty("slides")[0].GetProperty("shapes").EnumerateArray().ToList();
            Assert.Equal(new[] { 4, 3 }, shapes.Select(shape => shape.GetProperty("id").GetInt32()));
            using var picture = new Bitmap(new MemoryStream(Convert.FromBase64String(shapes[0].GetProperty("picture").GetString()!)));
            Assert.True(picture.GetPixel(0, picture.Height / 2).A < picture.GetPixel(picture.Width - 1, picture.Height / 2).A);
        }
        finally
        {
            if (!host.HasExited) host.Kill();
            host.WaitForExit(5000);
            File.Delete(deck);
            File.Delete(state);
        }
    }

    // Signed in on the account stand-in, the session panel's 通用扣图 hands the loaded picture to the cut-out
    // service: the panel switches to background removal, the cut-out comes back into the image-effects
    // workspace, and once image effects is open again 加载到本页 puts it in the picture's place.
    [Fact]
    public async Task TheCutOutOfTheHandedOverPictureReplacesItOnTheSlide()
    {
        await WithTheSelectedPictureHandedToTheCutOutAsync(false, (form, page) =>
        {
            Pump(() => Scripts(page).Contains(JsonSerializer.Serialize("扣图结果已载入图片处理")), "cut-out");
            form.OpenSessionSurface("imageEffects", IntPtr.Zero);
            Pump(() => Scripts(page).Contains("\"sourceName\":" + JsonSerializer.Serialize("通用扣图透明结果.png")), "cut-out in image effects");
            Post(page, "2", "{\"type\":\"feature\",\"key\":\"imageEffects\",\"action\":\"image-effects-apply\"}");
            Pump(() => Scripts(page).Contains(JsonSerializer.Serialize("已加载到本页")), "apply");
        }, state =>
        {
            Assert.True(PowerPointHostRunTests.WaitForSavedShape(state, 3, shape =>
                shape.GetProperty("name").GetString() == "Photo" && shape.GetProperty("left").GetSingle() == 100f && shape.GetProperty("width").GetSingle() == 400f));
            using var saved = JsonDocument.Parse(File.ReadAllText(state));
            var shapes = saved.RootElement.GetProperty("slides")[0].GetProperty("shapes").EnumerateArray().ToList();
            using var picture = new Bitmap(new MemoryStream(Convert.FromBase64String(shapes.Single().GetProperty("picture").GetString()!)));
            Assert.Equal(0, picture.GetPixel(0, 0).A);
        });
    }

    // With the cut-out service stopped, the handed-over picture's failed cut-out is reported in image effects,
    // which keeps its picture (it still read 正在交给专用抠图服务处理).
    [Fact]
    public async Task AFailedCutOutOfTheHandedOverPictureShowsTheServicesErrorInImageEffects()
    {
        await WithTheSelectedPictureHandedToTheCutOutAsync(true, (form, page) =>
        {
            var error = JsonSerializer.Serialize("云端扣图服务暂不可用：").TrimEnd('"');
            Pump(() => Scripts(page).Contains(error), "failed cut-out");
            form.OpenSessionSurface("imageEffects", IntPtr.Zero);
            Pump(() => Scripts(page).Split('\n').Last(line => line.Contains("setImageEffectsState")) is var last &&
                last.Contains("\"lastError\":" + error) && last.Contains("\"loaded\":true"), "error in image effects");
        });
    }

    // A second picture whose preview fails is not shown with the first picture's preview and size.
    [Fact]
    public async Task AFailedPreviewOfANewPictureDropsTheLastPicturesPreview()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var (first, second) = (Path.Combine(folder, "first.png"), Path.Combine(folder, "second.png"));
        File.WriteAllText(first, "");
        File.WriteAllText(second, "");
        var service = new ImageEffectsService((source, output, parameters, maximum, token) =>
            source == second ? throw new IOException("unreadable") : new Size(40, 20), folder);

        await service.LoadSourceAsync(first);
        await service.LoadSourceAsync(second);

        var state = service.GetClientState();
        Assert.Equal((string.Empty, 0, 0), (state.PreviewFileUri, state.Width, state.Height));
        Directory.Delete(folder, true);
    }

    /// <summary>Signs in on the account stand-in (stopped again when <paramref name="stopTheService"/>), opens the session's
    /// image effects on the stand-in host with one selected picture, posts its 通用扣图 and runs the rest on the UI thread,
    /// then the check of the host's state file; settings.json is put back afterwards.</summary>
    private static async Task WithTheSelectedPictureHandedToTheCutOutAsync(bool stopTheService, Action<SyvaRix.MainForm, string> then, Action<string>? afterwards = null)
    {
        using var settingsFile = new SyvaRix.Tests.Settings.SavedSettingsFile();
        using var server = new AccountServer();
        var settings = new AppSettings { BralefenAccount = new BralefenAccountState { ApiBaseUrl = server.BaseUrl } };
        var account = new BralefenAccountService(settings, () => { });
        await account.VerifyLoginCodeAsync("person@example.org", (await account.SendLoginCodeAsync("person@example.org")).PreviewCode);
        if (stopTheService) server.Dispose();
        var deck = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        var state = deck + ".state.json";
        var host = PowerPointHostRunTests.StartHost(deck, state,
            "{\"slides\":[" + StandInDeck.Slide1(StandInDeck.Picture(2, "Photo", 100, 80, 400, 200)) + "],\"selection\":[2]}");
        try
        {
            PowerPointHostRunTests.SendWhenListening(PresentationHosts.GetInstancePipeName(PresentationHostKind.PowerPoint, host.Id), "ping");
            RunOnUiThread(() =>
            {
                using var form = new SyvaRix.MainForm(false, false, true, CancellationToken.None, PresentationHostKind.PowerPoint, host.Id, settings);
                form.OpenSessionSurface("imageEffects", IntPtr.Zero);
                string? page = null;
                Pump(() => (page = FindPage("imageEffects")) is not null && Scripts(page).Contains("\"previewFileUri\":\"file:"), "preview state");
                Post(page!, "1", "{\"type\":\"feature\",\"key\":\"imageEffects\",\"action\":\"image-effects-remove-background\"}");
                then(form, page!);
            });
            afterwards?.Invoke(state);
        }
        finally
        {
            if (!host.HasExited) host.Kill();
            host.WaitForExit(5000);
            File.Delete(deck);
            File.Delete(state);
        }
    }
}
