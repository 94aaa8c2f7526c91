using System.Drawing;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Shell;

// The add-in's watchdog and launcher talk to the running shell through the AlvoMex.Shell pipe.
// The pipe is machine-wide, so a PowerPoint stand-in running beside the tests may activate too:
// the tests look only for their own requests.
[Collection(ShellActivationPipeTests.PipeCollection)]
public class ShellActivationPipeTests
{
    // The classes that run a server on the one AlvoMex.Shell pipe run one after another, and apart from
    // the other tests (Mono's WinForms loses a session's exit while other threads run message loops).
    public const string PipeCollection = "AlvoMex.Shell pipe";

    [Fact]
    public void A_running_server_answers_ping_and_hands_activations_to_the_session()
    {
        var activated = new TaskCompletionSource<SessionLaunchRequest>();
        var request = new SessionLaunchRequest("feature", "font", 4242, 65540, new Point(10, 20));

        WithServer(r => { if (r.FeatureId == "font") activated.TrySetResult(r); }, _ => false, () =>
        {
            Assert.Contains("\"ok\":true", ShellActivationClient.Send("ping", 2000));
            Assert.True(ShellActivationClient.TryActivate(request, 2000));
            Assert.True(activated.Task.Wait(2000));
        });
        Assert.Equal(request, activated.Task.Result);
    }

    [Theory]
    [InlineData("not json", "invalid_json")]
    public void Requests_the_session_cannot_read_are_refused_and_not_activated(string message, string error)
    {
        var activations = 0;
        var reply = string.Empty;

        WithServer(r => { if (r.Surface == "settings") Interlocked.Increment(ref activations); }, _ => false, () => reply = ShellActivationClient.Send(message, 2000));

        Assert.Contains("\"ok\":false", reply);
        Assert.Contains(error, reply);
        Assert.Equal(0, Volatile.Read(ref activations));
    }

    [Fact]
    public void A_realtime_command_is_answered_on_the_pipe_without_posting_an_activation()
    {
        var activations = 0;
        var command = new SessionLaunchRequest("command", "inputStateEditing", 4242, 0, new Point(1, 1));

        WithServer(r => { if (r.Surface == "command") Interlocked.Increment(ref activations); }, r => r.Surface == "command", () =>
        {
            Assert.True(ShellActivationClient.TryActivate(command, 2000));
            Thread.Sleep(200);
        });
        Assert.Equal(0, Volatile.Read(ref activations));
    }

    private static void WithServer(Action<SessionLaunchRequest> activate, Func<SessionLaunchRequest, bool> realtime, Action body)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            using var server = new ShellActivationServer(activate, realtime);
            server.Start();
            body();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}

[CollectionDefinition(ShellActivationPipeTests.PipeCollection, DisableParallelization = true)]
public class ShellActivationPipeCollection
{
}
