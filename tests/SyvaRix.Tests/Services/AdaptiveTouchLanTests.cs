/*
 * The first test drives the whole phone path. AdaptiveTouchLanService serves a page and a command
 * endpoint on loopback, and each posted command goes through the supplied delegate into
 * AdaptiveTouchKeyboardService and on to PowerPointService. The other two tests use
 * AdaptiveTouchLanCommandScheduler alone. They hold its executor on an event so commands pile up,
 * then read what ran, and in what order, from a list.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using SyvaRix.Services;
using SyvaRix.Tests.PowerPointService;
using Xunit;

namespace SyvaRix.Tests.Services;

// The adaptive touch keyboard's phone side (experimental: the shell's gate refuses it; these start it directly).
public sealed class AdaptiveTouchLanTests
{
    [Fact]
    public async Task ThePhonePageIsServedAndAPostedMoveRunsThroughTheSchedulerOnTheSelectedShape()
    {
        var deck = new StandInDeck(StandInDeck.Slide1(StandInDeck.Box(2, "A", 100, 80, 200, 100)), "[2]");
        var keyboard = new AdaptiveTouchKeyboardService(deck.Service);
        // The first delegate turns each posted command into a keyboard Execute call. Loopback
        // keeps the listener off the network.
        var lan = new AdaptiveTouchLanService((command, value, value2, text) => Task.FromResult(keyboard.Execute(command, value, value2, text)), () => { }, IPAddress.Loopback);

        var state = lan.Start();

        // Status supplies the failure message if the service did not start.
        Assert.True(state.Running && state.MobilePageAvailable, state.Status);
        Assert.StartsWith("http://127.0.0.1:", state.Address);
        Assert.StartsWith("data:image/png;base64,iVBORw0KGgo", state.QrDataUrl);
        using var http = new HttpClient { BaseAddress = new Uri(state.Address) };
        var page = Path.Combine(AppContext.BaseDirectory, "Assets", "FigmaUi", "ppt-plugin", "adaptive-touch-keyboard.html");
        // The root address returns the asset file's exact contents.
        Assert.Equal(File.ReadAllText(page), await http.GetStringAsync(""));

        foreach (var body in new[] { "{\"command\":\"moveBegin\"}", "{\"command\":\"moveObject\",\"value\":0.5,\"value2\":0.25}", "{\"command\":\"moveEnd\"}" })
        {
            var reply = await http.PostAsync("api/command", new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        }
        // moveObject with 0.5 and 0.25, between moveBegin and moveEnd, moved the box from (100,
        // 80) to (380, 110), which is 280 and 30 points.
        Assert.Equal((380f, 110f), (deck.Shape("A").Left, deck.Shape("A").Top));
        // The single HttpClient counts as one connected device.
        Assert.Equal(1, lan.GetClientState().ConnectedDevices);

        lan.PublishState(keyboard.CaptureState());
        Assert.Contains("\"selectionCount\":1", await http.GetStringAsync("api/state"));

        lan.Dispose();
        // Once the service is disposed, its listener is gone and requests fail.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("api/state"));
    }

    // Updates coalesce per command (relative deltas add up) and keep their place among ordered commands.
    [Fact]
    public void UpdatesCoalesceAndKeepTheirPlaceAmongOrderedCommands()
    {
        var run = new List<string>();
        var first = new ManualResetEventSlim();
        var scheduler = new AdaptiveTouchLanCommandScheduler(command =>
        {
            // Holding every call here keeps moveBegin running while all four updates and moveEnd
            // are queued behind it.
            first.Wait();
            lock (run) run.Add(command.Command + " " + command.Value);
            return Task.FromResult(string.Empty);
        });

        var begin = scheduler.ExecuteOrderedAsync(Command("moveBegin"));
        scheduler.EnqueueUpdate(Command("moveObject", 0.1));
        scheduler.EnqueueUpdate(Command("ringBy", 2));
        scheduler.EnqueueUpdate(Command("moveObject", 0.9));
        scheduler.EnqueueUpdate(Command("ringBy", 3));
        var end = scheduler.ExecuteOrderedAsync(Command("moveEnd"));
        first.Set();

        Assert.True(Task.WaitAll(new Task[] { begin, end }, TimeSpan.FromSeconds(10)));
        // moveObject 0.1 then 0.9 collapse to the last value, 0.9, while ringBy 2 and 3 add up to
        // 5. Both merged updates run between the ordered moveBegin and moveEnd.
        Assert.Equal(new[] { "moveBegin 0", "moveObject 0.9", "ringBy 5", "moveEnd 0" }, run);
    }

    // An update refused while the queue is full of ordered commands leaves nothing behind: the next one runs alone.
    [Fact]
    public void AnUpdateRefusedByAFullQueueDoesNotBlockTheNextOne()
    {
        var run = new List<string>();
        var started = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var scheduler = new AdaptiveTouchLanCommandScheduler(command =>
        {
            started.Set();
            release.Wait();
            lock (run) run.Add(command.Command + " " + command.Value);
            return Task.FromResult(string.Empty);
        });
        var ordered = new List<Task<string>> { scheduler.ExecuteOrderedAsync(Command("next")) };
        // Waiting until the first command is inside the executor ensures that the next 64 stay
        // queued.
        Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
        ordered.AddRange(Enumerable.Range(0, 64).Select(_ => scheduler.ExecuteOrderedAsync(Command("next"))));

        // With 64 ordered commands waiting, the queue has no room, and the update is refused by an
        // exception.
        Assert.Throws<InvalidOperationException>(() => scheduler.EnqueueUpdate(Command("ringBy", 3)));
        release.Set();
        Assert.True(Task.WaitAll(ordered.ToArray(), TimeSpan.FromSeconds(10)));
        scheduler.EnqueueUpdate(Command("ringBy", 2));

        Assert.True(scheduler.FlushAsync().Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("ringBy 2", run.Last());
        // The count is 65 ordered runs plus one update. The last run is ringBy 2, not 5, so the
        // refused ringBy 3 was not kept to merge.
        Assert.Equal(66, run.Count);
    }

    /// <summary>
    /// Builds a command with only a name and a first value set.
    /// </summary>
    private static AdaptiveTouchLanCommand Command(string command, double value = 0) => new(command, value, 0, string.Empty, string.Empty);
}
