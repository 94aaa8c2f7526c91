using SyvaRix.Services;

namespace SyvaRix;

// The settings' shortcut messages: the page records a new key for a shortcut (its keydowns are posted one
// by one), turns one on or off or resets it. A change the ShortcutManager takes is saved to the shared
// config and reloaded by the add-in; one it refuses gets its message on the status line.
public sealed partial class MainForm
{
    private void StartShortcutRecording(string shortcutId)
    {
        if (!_shortcuts.Shortcuts.Any(shortcut => string.Equals(shortcut.Id, shortcutId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        _recordingShortcutId = shortcutId;
        _recordingShortcutKeys = null;
        _hookValue?.BeginRecording(shortcutId);
        SendUiState();
    }

    private void RecordShortcutKey(int keyCode, bool ctrlKey, bool altKey, bool shiftKey)
    {
        if (_recordingShortcutId is null)
        {
            return;
        }
        _recordingShortcutKeys = ((Keys)keyCode & Keys.KeyCode)
            | (ctrlKey ? Keys.Control : Keys.None) | (altKey ? Keys.Alt : Keys.None) | (shiftKey ? Keys.Shift : Keys.None);
        if (ShortcutManager.IsModifierKey(_recordingShortcutKeys.Value & Keys.KeyCode))
        {
            return;
        }
        if (ApplyShortcutChange(_shortcuts.TryBind(_recordingShortcutId, _recordingShortcutKeys.Value, out var message), message))
        {
            _hookValue?.FinishRecording();
            EndShortcutRecording();
        }
    }

    private void CancelShortcutRecording()
    {
        _hookValue?.CancelRecording();
        EndShortcutRecording();
    }

    private void EndShortcutRecording()
    {
        _recordingShortcutId = null;
        _recordingShortcutKeys = null;
        SendUiState();
    }

    private void SetShortcutEnabled(string shortcutId, bool enabled) =>
        ApplyShortcutChange(_shortcuts.TrySetEnabled(shortcutId, enabled, out var message), message);

    private void ResetShortcut(string shortcutId) =>
        ApplyShortcutChange(_shortcuts.TryReset(shortcutId, out var message), message);

    private bool ApplyShortcutChange(bool accepted, string message)
    {
        if (accepted)
        {
            SyncInProcessShortcutConfig(immediate: true);
        }
        SetStatus(accepted ? string.Empty : message);
        SendUiState();
        return accepted;
    }
}
