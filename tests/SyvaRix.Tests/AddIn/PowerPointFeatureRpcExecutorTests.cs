using System.Diagnostics;
using System.Text.Json;
using AlvoMex.PptAddIn.Bridge;
using AlvoMex.PptAddIn.Core;
using AlvoMex.Presentation;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.AddIn;

// The executor's own rules, reached the way the shell reaches them: requests made by the shell's
// PowerPointRpcProtocol, replies read back by it.
public class PowerPointFeatureRpcExecutorTests
{
    private static readonly int Pid = Process.GetCurrentProcess().Id;

    [Fact]
    public void Messages_that_are_not_powerPoint_requests_are_left_to_the_other_handlers()
    {
        var executor = new PowerPointFeatureRpcExecutor(new object(), _ => { }, new BoundlessExperimentalEntitlementGate());
        using var dispatcher = new OfficeStaDispatcher();

        Assert.False(executor.TryHandle("{\"protocolVersion\":2,\"type\":\"shortcutConfigReload\",\"schemaVersion\":1}", dispatcher, out _));
        Assert.False(executor.TryHandle("{\"powerPointRequest\":", dispatcher, out _));
    }

    [Theory]
    [InlineData("uniformSize", 1, "powerpoint", "host_identity_mismatch")]
    [InlineData("noSuchOperation", 0, "powerpoint", "unsupported_operation")]
    public void A_request_for_another_host_or_an_unknown_operation_is_answered_with_an_error(string operation, int pidOffset, string hostKind, string expected)
    {
        var executor = new PowerPointFeatureRpcExecutor(new object(), _ => { }, new BoundlessExperimentalEntitlementGate());
        using var dispatcher = new OfficeStaDispatcher();
        var request = PowerPointRpcProtocol.CreateRequest(operation, "c1", new { mode = "both" }, PresentationHostKind.PowerPoint, Pid + pidOffset)
            .Replace("\"hostKind\":\"powerpoint\"", "\"hostKind\":\"" + hostKind + "\"");

        Assert.True(executor.TryHandle(request, dispatcher, out var response));

        Assert.Equal(expected, ReadError(response));
        Assert.False(PowerPointRpcProtocol.TryReadResult<object>(response, "c1", PresentationHostKind.PowerPoint, Pid, out _, out _));
    }

    [Theory]
    [InlineData(4500, "beta_entitlement_unavailable")]
    [InlineData(-1000, "request_expired")]
    public void The_boundless_task_pane_is_refused_without_a_beta_lease_and_past_its_deadline(int deadlineOffsetMs, string expected)
    {
        var shown = new List<bool>();
        var executor = new PowerPointFeatureRpcExecutor(new object(), shown.Add, new BoundlessExperimentalEntitlementGate());
        using var dispatcher = new OfficeStaDispatcher();
        var request = PowerPointRpcProtocol.CreateRequest(
            "setBoundlessTaskPaneVisibility",
            "c2",
            new { value = true, requestedAtUtcTicks = DateTime.UtcNow.AddMilliseconds(deadlineOffsetMs).Ticks },
            PresentationHostKind.PowerPoint,
            Pid);

        Assert.True(executor.TryHandle(request, dispatcher, out var response));

        Assert.Equal(expected, ReadError(response));
        Assert.Empty(shown);
    }

    private static string ReadError(string response)
    {
        using var document = JsonDocument.Parse(response);
        Assert.Equal("powerPointResponse", document.RootElement.GetProperty("type").GetString());
        return document.RootElement.GetProperty("payload").GetProperty("error").GetString() ?? string.Empty;
    }
}
