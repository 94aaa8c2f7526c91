/*
 * Checks pure policy functions with no processes or windows. These cover the radial hit test,
 * merging repeated radial requests, when the radial is warmed or released, reading input-state
 * feature ids, and when a lost shortcut listener is recovered.
 */
using System.Diagnostics;
using System.Drawing;
using SyvaRix.Services;
using SyvaRix.Session;
using Xunit;

namespace SyvaRix.Tests.Shell;

// Rules the session's start and radial rest on.
public class SessionRulesTests
{
    [Theory]
    [InlineData(160, 160, "Center", -1)]
    [InlineData(280, 150, "Sector", 2)]
    [InlineData(5, 5, "Backdrop", -1)]
    public void The_radial_hit_test_finds_the_centre_the_sectors_clockwise_from_the_top_and_the_backdrop(int x, int y, string kind, int sector)
    {
        // The sector count is taken from SessionCloudieRadialForm.Sectors. Per the data, (160,160)
        // is the centre, (280,150) is sector 2 and (5,5) is the backdrop.
        var hit = SessionCloudieRadialForm.HitTest(new Point(x, y), SessionCloudieRadialForm.Sectors.Length);

        // The kind name is turned into the enum with Enum.Parse, and hits without a sector use -1.
        Assert.Equal(new SessionRadialHit((SessionRadialHitKind)Enum.Parse(typeof(SessionRadialHitKind), kind), sector), hit);
    }

    [Theory]
    [InlineData(100, 0, true)]
    [InlineData(400, 0, false)]
    [InlineData(100, 20, false)]
    public void A_radial_request_repeated_at_the_same_place_within_the_window_is_one_press(int afterMilliseconds, int moved, bool coalesced)
    {
        // Times are Stopwatch ticks. first is 10 seconds' worth, and 100 ms later is first +
        // Frequency/10.
        var first = Stopwatch.Frequency * 10;
        var now = first + (Stopwatch.Frequency * afterMilliseconds / 1000);

        // A repeat 100 ms later at the same point is merged. One 400 ms later, or one 20 px to the
        // right, is a new press.
        Assert.Equal(coalesced, RadialInvocationReliabilityPolicy.ShouldCoalesceDuplicate(first, new Point(100, 100), now, new Point(100 + moved, 100)));
        // A first timestamp of 0 is never merged with, even at the same point.
        Assert.False(RadialInvocationReliabilityPolicy.ShouldCoalesceDuplicate(0, Point.Empty, now, Point.Empty));
    }

    [Theory]
    [InlineData(false, "tray", 4242, true)]
    [InlineData(false, "settings", 4242, false)]
    [InlineData(false, "tray", 0, false)]
    [InlineData(true, "tray", 4242, false)]
    public void The_radial_is_warmed_once_a_host_is_bound_outside_the_startup_probe(bool probe, string surface, int hostPid, bool warm)
    {
        // Prewarming needs three things: no startup probe, the tray surface and a non-zero host
        // pid. Any one missing gives false.
        Assert.Equal(warm, RadialWarmupPolicy.ShouldPrewarm(probe, surface, hostPid));
        // When host pid 0 means no host is bound, the radial form is released only outside the
        // probe.
        Assert.Equal(!probe, RadialWarmupPolicy.ShouldReleaseAfterHostDetach(probe, 0, hasRadialForm: true));
        // The form is never released while a host is bound. A pid of 0 is replaced by 1 so this
        // check always uses a bound host.
        Assert.False(RadialWarmupPolicy.ShouldReleaseAfterHostDetach(probe, hostPid == 0 ? 1 : hostPid, hasRadialForm: true));
    }

    [Theory]
    [InlineData("INPUTSTATECOMMAND", true, "Command")]
    [InlineData("inputStateTyping", false, "Unknown")]
    [InlineData("themePaletteToggle", false, "Unknown")]
    public void Input_state_commands_are_read_from_the_feature_id(string featureId, bool parsed, string mode)
    {
        // The id is matched without regard to case. Ids that are not recognized return false, and
        // the out value is Unknown.
        Assert.Equal(parsed, SessionShortcutInputStatePolicy.TryParseFeatureId(featureId, out var actual));
        Assert.Equal(mode, actual.ToString());
    }

    [Theory]
    [InlineData(true, true, true, false, false, 0, false)]
    [InlineData(true, false, true, true, false, 0, true)]
    [InlineData(true, false, true, false, false, 500, false)]
    [InlineData(true, false, true, false, false, 5000, true)]
    [InlineData(true, true, true, false, true, 0, true)]
    [InlineData(true, false, false, true, false, 0, false)]
    [InlineData(false, false, true, true, true, 5000, false)]
    public void A_lost_shortcut_listener_is_recovered_when_powerpoint_comes_forward_or_after_the_cooldown_and_one_turned_off_stays_off(
        bool enabled, bool hookInstalled, bool foreground, bool activated, bool switched, long cooldownElapsed, bool recover)
    {
        // Starts from the Unavailable status and marks it available and ready with reliability
        // policy version 4. Only HookInstalled varies.
        var status = AddInShortcutRuntimeStatus.Unavailable with { Available = true, HookInstalled = hookInstalled, Ready = true, ReliabilityPolicyVersion = 4 };

        // Per the rows, recovery happens when the listener is enabled and either the hook is
        // missing while PowerPoint is activated or the cooldown reaches 5000 ms, or a switch
        // happens while the hook is installed. A cooldown of 500 ms is too short, a listener not
        // in the foreground is not recovered, and a disabled listener never is.
        Assert.Equal(recover, ShortcutStateRecoveryPolicy.ShouldRecover(status, enabled, foreground, activated, switched, cooldownElapsed));
        Assert.False(ShortcutStateRecoveryPolicy.RequiresLegacyStateKeepAlive(status, false, true));
        // With these same flags, only policy version 3, not 4, needs the legacy keep-alive.
        Assert.True(ShortcutStateRecoveryPolicy.RequiresLegacyStateKeepAlive(status with { ReliabilityPolicyVersion = 3 }, false, true));
    }
}
