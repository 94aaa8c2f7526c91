using System.Diagnostics;
using SyvaRix.Services;

namespace SyvaRix.Session;

/// <summary>
/// A radial request that repeats the last accepted one (same place, within a short window) is one
/// key press delivered twice (hook and pipe), not a toggle.
/// </summary>
internal static class RadialInvocationReliabilityPolicy
{
    internal const int DuplicateWindowMilliseconds = 250;
    internal const int DuplicateAnchorTolerancePixels = 4;

    public static bool ShouldCoalesceDuplicate(long lastTimestamp, Point lastAnchor, long nowTimestamp, Point anchor)
    {
        if (lastTimestamp <= 0 || nowTimestamp < lastTimestamp)
        {
            return false;
        }

        var elapsedMilliseconds = (nowTimestamp - lastTimestamp) * 1000 / Stopwatch.Frequency;
        return elapsedMilliseconds < DuplicateWindowMilliseconds
            && Math.Abs(anchor.X - lastAnchor.X) <= DuplicateAnchorTolerancePixels
            && Math.Abs(anchor.Y - lastAnchor.Y) <= DuplicateAnchorTolerancePixels;
    }
}

/// <summary>
/// The radial surface is built ahead of use once a host is bound, and released again when the host
/// goes away. Panels (settings, features) load their own WebView first, so their start does not warm it.
/// </summary>
internal static class RadialWarmupPolicy
{
    public static bool ShouldPrewarm(bool startupProbe, string surface, int hostProcessId)
    {
        return !startupProbe
            && hostProcessId > 0
            && surface is "tray" or "radial" or "command";
    }

    public static bool ShouldReleaseAfterHostDetach(bool startupProbe, int hostProcessId, bool hasRadialForm)
    {
        return !startupProbe && hostProcessId <= 0 && hasRadialForm;
    }
}

/// <summary>
/// Input-state commands the add-in sends through the activation pipe ("command" surface):
/// inputStateCommand, inputStateEditing, inputStateUnknown.
/// </summary>
internal static class SessionShortcutInputStatePolicy
{
    private const string Prefix = "inputState";

    public static bool TryParseFeatureId(string featureId, out SessionShortcutInputMode mode)
    {
        mode = SessionShortcutInputMode.Unknown;
        if (string.IsNullOrEmpty(featureId)
            || !featureId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Enum.TryParse(featureId.Substring(Prefix.Length), ignoreCase: true, out mode)
            && Enum.IsDefined(typeof(SessionShortcutInputMode), mode);
    }
}

/// <summary>
/// When the shell re-enables the add-in's shortcut listener while PowerPoint is in front.
/// Add-ins before reliability policy 4 drop the listener state on their own and need a keep-alive;
/// newer ones keep a listener the shell turned off, and are refreshed only when their hook was lost,
/// they are not ready or the bound PowerPoint changed.
/// </summary>
internal static class ShortcutStateRecoveryPolicy
{
    internal const int CurrentReliabilityPolicyVersion = 4;
    internal const long RecoveryCooldownMilliseconds = 3000;

    public static bool RequiresLegacyStateKeepAlive(AddInShortcutRuntimeStatus status, bool enabled, bool powerPointForeground)
    {
        return status.Available
            && powerPointForeground
            && status.ReliabilityPolicyVersion > 0
            && status.ReliabilityPolicyVersion < CurrentReliabilityPolicyVersion
            && (!enabled || !status.HookInstalled);
    }

    public static bool ShouldRecover(
        AddInShortcutRuntimeStatus status,
        bool enabled,
        bool powerPointForeground,
        bool activatedPowerPointForeground,
        bool switchedPowerPoint,
        long cooldownElapsedMilliseconds)
    {
        if (!status.Available || !enabled || !powerPointForeground || !string.IsNullOrEmpty(status.SafetyStopReason))
        {
            return false;
        }

        var broken = !status.HookInstalled || !status.Ready;
        if (!broken && !switchedPowerPoint)
        {
            return false;
        }

        return switchedPowerPoint
            || activatedPowerPointForeground
            || cooldownElapsedMilliseconds >= RecoveryCooldownMilliseconds;
    }
}
