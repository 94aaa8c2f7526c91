/*
 * Exposes the surface of a keyboard hook, but only the launcher settings hold state: the status
 * properties return fixed values, and Start, Stop, recording, text-state updates and Dispose
 * return without doing anything.
 */
namespace SyvaRix.Services;

using System;
using System.Windows.Forms;
using SyvaRix.Models;

public sealed class KeyboardHookService : IDisposable
{
    public bool TabLauncherOnly { get; set; } = true;
    /// <summary>
    /// Starts as Tab; ConfigureLauncher replaces it with the key code alone.
    /// </summary>
    public Keys LauncherKey { get; set; } = Keys.Tab;

    /// <summary>
    /// Throws ArgumentNullException if any of the first four arguments is null; the optional fifth
    /// may be null; no argument is kept.
    /// </summary>
    public KeyboardHookService(
        ShortcutManager shortcuts,
        PowerPointService powerPoint,
        Func<AppSettings> settings,
        Func<string, bool> isFeatureActive,
        Func<string, bool>? shouldPassThroughToInProcessShortcut = null)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        ArgumentNullException.ThrowIfNull(powerPoint);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(isFeatureActive);
    }

    public event Action<string>? CommandTriggered;
    public event Action<string>? CommandReleased;
    public event Action<string, Keys>? ShortcutCaptured;
    public event Func<bool>? EscapePressed;
    public event Func<bool>? UndoPressed;
    public event Action<bool>? TabStateChanged;

    public bool IsRunning => false;
    /// <summary>
    /// Stays false even after TabLauncherEnabled is set to true.
    /// </summary>
    public bool LauncherEnabled => false;
    public bool TabLauncherEnabled { get; set; }
    public DateTime LastKeyEventUtc => DateTime.MinValue;
    public DateTime LastContextActiveUtc => DateTime.MinValue;
    public DateTime LastShortcutMatchUtc => DateTime.MinValue;
    public string LastShortcutMatchId => string.Empty;

    public void UpdateTextEditingState(TextEditingState state)
    {
    }

    public void Start()
    {
    }

    public void Stop()
    {
    }

    public void ConfigureLauncher(Keys key, bool enabled)
    {
        // Masking with KeyCode removes modifier flags, so Control plus Tab is stored as Tab alone.
        LauncherKey = key & Keys.KeyCode;
        TabLauncherEnabled = enabled;
    }

    public void BeginRecording(string shortcutId)
    {
    }

    public void CancelRecording()
    {
    }

    public void FinishRecording()
    {
    }

    public void Dispose()
    {
    }
}
