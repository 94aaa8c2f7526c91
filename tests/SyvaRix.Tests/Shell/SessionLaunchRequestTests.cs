/*
 * Checks SessionLaunchRequest from command-line switches and from JSON pipe messages. Switch names
 * and values are normalized, unknown surfaces fall back to settings, --host-pid wins over
 * --ppt-pid and an unknown host is rejected. A request written by ToMessage must parse back, and
 * TryParseMessage names each error.
 */
using System.Drawing;
using AlvoMex.Presentation;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Shell;

public class SessionLaunchRequestTests
{
    [Fact]
    public void Parse_reads_the_launcher_switches_and_the_legacy_ppt_pid()
    {
        // These switches mix letter case ("--HOST"), padded values (" font ") and a negative
        // --ui-pid, and the assertions show how each is normalized.
        var request = SessionLaunchRequest.Parse(new[]
        {
            "--surface", "Feature", "--feature", " font ", "--HOST", "POWERPNT.exe",
            "--ppt-pid", "4242", "--owner-hwnd", "65540", "--ui-pid", "-3", "--anchor-x", "10", "--anchor-y", "20"
        });

        Assert.Equal("feature", request.Surface);
        Assert.Equal("font", request.FeatureId);
        Assert.Equal(PresentationHostKind.PowerPoint, request.HostKind);
        // POWERPNT.exe is read as PowerPoint, and --ppt-pid supplies the host pid when --host-pid
        // is absent.
        Assert.Equal(4242, request.HostProcessId);
        Assert.Equal(65540L, request.OwnerWindow);
        // The negative --ui-pid of -3 comes out as 0.
        Assert.Equal(0, request.UiProcessId);
        Assert.Equal(new Point(10, 20), request.Anchor);
    }

    [Fact]
    public void Parse_falls_back_to_settings_and_prefers_host_pid_over_the_legacy_switch()
    {
        // Here --feature is followed by another switch, and --anchor-x has no value. The test
        // expects an empty feature id and no exception.
        var request = SessionLaunchRequest.Parse(new[] { "--surface", "bogus", "--host-pid", "7", "--ppt-pid", "8", "--feature", "--anchor-x" });

        Assert.Equal("settings", request.Surface);
        Assert.Equal(string.Empty, request.FeatureId);
        // --host-pid 7 wins even though --ppt-pid 8 comes after it.
        Assert.Equal(7, request.HostProcessId);
    }

    [Fact]
    public void Parse_refuses_an_unknown_host()
    {
        Assert.Throws<ArgumentException>(() => SessionLaunchRequest.Parse(new[] { "--host", "keynote" }));
    }

    [Fact]
    public void A_message_written_by_ToMessage_parses_back()
    {
        // UiProcessId is set through the initializer rather than the constructor, and it must
        // still survive the round trip.
        var sent = new SessionLaunchRequest("radial", "timeline", 99, 1234, new Point(5, 6)) { UiProcessId = 12 };

        Assert.True(SessionLaunchRequest.TryParseMessage(sent.ToMessage(), out var received, out var error), error);
        Assert.Equal(sent.Surface, received.Surface);
        Assert.Equal(sent.FeatureId, received.FeatureId);
        Assert.Equal(99, received.HostProcessId);
        Assert.Equal(1234L, received.OwnerWindow);
        Assert.Equal(12, received.UiProcessId);
        Assert.Equal(new Point(5, 6), received.Anchor);
    }

    [Theory]
    [InlineData("{\"protocolVersion\":1,\"type\":\"activate\",\"payload\":{}}", "unsupported_protocol")]
    [InlineData("{\"protocolVersion\":2,\"type\":\"ping\",\"payload\":{}}", "invalid_message")]
    [InlineData("{\"protocolVersion\":2,\"type\":\"activate\",\"payload\":{\"hostKind\":\"keynote\"}}", "unsupported_host")]
    [InlineData("{not json", "invalid_json")]
    public void TryParseMessage_names_what_is_wrong(string message, string expected)
    {
        // The rows are protocol version 1, a version-2 message of type ping, an unknown hostKind
        // and malformed JSON.
        Assert.False(SessionLaunchRequest.TryParseMessage(message, out _, out var error));
        Assert.Equal(expected, error);
    }
}
