using System.Diagnostics;
using System.Windows.Forms;
using SyvaRix.Forms;
using Xunit;

namespace SyvaRix.Tests.MainForm;

// Mono's WinForms pumps one form thread at a time reliably: these tests run alone.
[CollectionDefinition(nameof(WebSurfaceCollection), DisableParallelization = true)]
public sealed class WebSurfaceCollection
{
}

[Collection(nameof(WebSurfaceCollection))]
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
            Pump(() => form.WebReady && ready.Contains("font"), "page ready");
            var page = Directory.GetDirectories(Path.Combine(UserData, "FeaturePanels", "Pages"), Process.GetCurrentProcess().Id + "-*")
                .Single(folder => File.ReadAllText(Path.Combine(folder, "source.txt")).Contains("feature=font"));

            File.WriteAllText(Path.Combine(page, "inbox", "1.json"), "{\"type\":\"drag-end\"}");
            File.WriteAllText(Path.Combine(page, "inbox", "2.json"), "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}");
            Pump(() => messages.Count > 0, "message");
            form.SwitchFeature("theme");

            Assert.Equal(new[] { "{\"type\":\"feature\",\"key\":\"font\",\"action\":\"font-apply\"}" }, messages);
            Assert.Contains("window.SolveriaBridge.switchFeature(\"theme\")", File.ReadAllText(Path.Combine(page, "scripts.log")));
            Assert.Equal(new[] { "font", "theme" }, ready);
        });
    }

    // The test thread's own queue (WinForms' auto-installed context is switched off meanwhile): Mono's
    // WindowsFormsSynchronizationContext posts to the first thread that used WinForms in the process,
    // which in a test run may be another test's thread.
    private static readonly QueueContext UiThread = new();

    private static void Pump(Func<bool> done, string step)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "timed out waiting for the " + step);
            UiThread.RunPending();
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
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(UiThread);
                body();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                WindowsFormsSynchronizationContext.AutoInstall = true;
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

    private sealed class QueueContext : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();

        public override void Post(SendOrPostCallback d, object? state) => _pending.Enqueue((d, state));

        public void RunPending()
        {
            while (_pending.TryDequeue(out var item))
            {
                item.Callback(item.State);
            }
        }
    }
}
