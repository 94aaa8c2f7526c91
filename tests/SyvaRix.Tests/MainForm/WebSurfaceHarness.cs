using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace SyvaRix.Tests.MainForm;

// Mono's WinForms pumps one form thread at a time reliably: these tests run alone.
[CollectionDefinition(nameof(WebSurfaceCollection), DisableParallelization = true)]
public sealed class WebSurfaceCollection
{
}

// Runs a body on its own UI thread whose posted work the pump runs, and reads the WebView2 stand-in's
// page folders (source.txt, scripts.log, inbox/) under a user-data folder of this test process.
internal static class WebSurfaceHarness
{
    // The test thread's own queue (WinForms' auto-installed context is switched off meanwhile): Mono's
    // WindowsFormsSynchronizationContext posts to the first thread that used WinForms in the process,
    // which in a test run may be another test's thread.
    private static readonly QueueContext UiThread = new();

    public static readonly string UserData = Path.Combine(Path.GetTempPath(), "syvarix-webview-" + Process.GetCurrentProcess().Id);

    public static void Pump(Func<bool> done, string step)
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

    // The page folder whose document was opened for the feature.
    public static string? FindPage(string feature) =>
        Directory.Exists(Path.Combine(UserData, "FeaturePanels", "Pages"))
            ? Directory.GetDirectories(Path.Combine(UserData, "FeaturePanels", "Pages"), Process.GetCurrentProcess().Id + "-*")
                .FirstOrDefault(folder => File.ReadAllText(Path.Combine(folder, "source.txt")).Contains("feature=" + feature))
            : null;

    public static string Scripts(string page) =>
        File.Exists(Path.Combine(page, "scripts.log")) ? File.ReadAllText(Path.Combine(page, "scripts.log")) : string.Empty;

    public static void Post(string page, string name, string json) => File.WriteAllText(Path.Combine(page, "inbox", name + ".json"), json);

    public static void RunOnUiThread(Action body)
    {
        Environment.SetEnvironmentVariable("DEMO_BRALEFEN_WEBVIEW2_USER_DATA_FOLDER", UserData);
        // An earlier test's page folders stay behind: FindPage must find this test's own.
        var pages = Path.Combine(UserData, "FeaturePanels", "Pages");
        foreach (var folder in Directory.Exists(pages) ? Directory.GetDirectories(pages, Process.GetCurrentProcess().Id + "-*") : [])
        {
            Directory.Delete(folder, true);
        }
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
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _pending = new();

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
