using System.Diagnostics;
using System.Windows.Forms;
using SyvaRix.Forms;
using Xunit;

namespace SyvaRix.Tests.MainForm;

public sealed class FeaturePanelFormTests
{
    private static readonly string UserData = Path.Combine(Path.GetTempPath(), "syvarix-webview-" + Process.GetCurrentProcess().Id);

    [Fact]
    public void PageMessagesReachTheHandlerAndScriptsReachThePage()
    {
        Environment.SetEnvironmentVariable("DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER", UserData);
        RunOnUiThread(() =>
        {
            var messages = new List<string>();
            var ready = new List<string>();
            using var form = new FeaturePanelForm("font", null, true, messages.Add, ready.Add, () => "zh-CN");
            Pump(() => form.WebReady && ready.Contains("font"));
            var page = Directory.GetDirectories(Path.Combine(UserData, "FeaturePanels", "Pages"), Process.GetCurrentProcess().Id + "-*")
                .Single(folder => File.ReadAllText(Path.Combine(folder, "source.txt")).Contains("feature=font"));

            File.WriteAllText(Path.Combine(page, "inbox", "1.json"), "{\"type\":\"drag-end\"}");
            File.WriteAllText(Path.Combine(page, "inbox", "2.json"), "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}");
            Pump(() => messages.Count > 0);
            form.SwitchFeature("theme");

            Assert.Equal(new[] { "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}" }, messages);
            Assert.Contains("window.SolveriaBridge.switchFeature(\"theme\")", File.ReadAllText(Path.Combine(page, "scripts.log")));
            Assert.Equal(new[] { "font", "theme" }, ready);
        });
    }

    private static void Pump(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void RunOnUiThread(Action body)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                body();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            throw new Xunit.Sdk.XunitException(failure.ToString());
        }
    }
}
