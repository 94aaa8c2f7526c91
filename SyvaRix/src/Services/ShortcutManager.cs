using AlvoMex.Shortcuts;
using SyvaRix.Models;

namespace SyvaRix.Services;

// The shell's shortcut set, handed to the keyboard hook. The add-in owns the live shortcut table: it
// reloads the shared config (AlvoMex.Shortcuts.ShortcutSharedConfig) the shell keeps here, the catalog's
// shortcuts with the user's keys and switches. A change is checked before it is taken: the key must be one
// the config keeps and the shortcut's text-input policy allows, and no other enabled shortcut may hold it.
public sealed class ShortcutManager
{
    private const int MaxVirtualKey = 0xFF;

    // The shortcuts whose switch and key the shared config keeps (the theme palettes are not among them).
    private static readonly HashSet<string> Configurable = new(
        ShortcutSharedConfig.NormalizeBindings(ShortcutCatalog.Entries.ToDictionary(entry => entry.Id, entry => entry)).Keys,
        StringComparer.OrdinalIgnoreCase);

    private ShortcutSharedConfig _config = ShortcutSharedConfigStore.Load() ?? new ShortcutSharedConfig();

    /// <summary>The shortcuts the settings offer, in the catalog's order, as the add-in runs them.</summary>
    public IReadOnlyList<ShortcutDefinition> Shortcuts => Definitions(_config).Where(shortcut => Configurable.Contains(shortcut.Id)).ToArray();

    /// <summary>A chord's modifier alone: a recorder waits for the key that follows it.</summary>
    public static bool IsModifierKey(Keys keyCode) =>
        keyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin
            or >= Keys.LShiftKey and <= Keys.RMenu;

    public bool TryBind(string id, Keys keyData, out string message)
    {
        if (ShortcutCatalog.TryGet(id, out var entry) && !IsUsableKey(entry, keyData))
        {
            message = ShortcutDefinition.ShortcutText(keyData) + " 不能用作快捷键";
            return false;
        }
        return TryChange(id, config => config.ShortcutKeys[id] = (int)keyData, out message);
    }

    public bool TrySetEnabled(string id, bool enabled, out string message) =>
        TryChange(id, config => config.ShortcutEnabled[id] = enabled, out message);

    /// <summary>Back to the catalog's key: the config drops the user's one.</summary>
    public bool TryReset(string id, out string message) =>
        TryChange(id, config => config.ShortcutKeys.Remove(id), out message);

    /// <summary>Writes the shared config with the settings' layer and Alt switches; false when it cannot be written.</summary>
    public bool Save(bool shortcutLayerEnabled, bool altTakeoverEnabled)
    {
        _config.ShortcutLayerEnabled = shortcutLayerEnabled;
        _config.AltTakeoverEnabled = altTakeoverEnabled;
        try
        {
            ShortcutSharedConfigStore.Save(_config);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private bool TryChange(string id, Action<ShortcutSharedConfig> change, out string message)
    {
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(id) || !Configurable.Contains(id))
        {
            return false;
        }
        var candidate = new ShortcutSharedConfig
        {
            ShortcutLayerEnabled = _config.ShortcutLayerEnabled,
            AltTakeoverEnabled = _config.AltTakeoverEnabled,
            ShortcutEnabled = new Dictionary<string, bool>(_config.ShortcutEnabled, StringComparer.OrdinalIgnoreCase),
            ShortcutKeys = new Dictionary<string, int>(_config.ShortcutKeys, StringComparer.OrdinalIgnoreCase)
        };
        change(candidate);
        candidate.Normalize();
        var definitions = Definitions(candidate).ToArray();
        var changed = definitions.First(shortcut => string.Equals(shortcut.Id, id, StringComparison.OrdinalIgnoreCase));
        var keyText = ShortcutDefinition.ShortcutText(changed.KeyData & (Keys.KeyCode | Keys.Shift | Keys.Control | Keys.Alt));
        var taken = ShortcutConflictDiagnostics.Build(definitions, ShortcutRegistrationDiagnostics.Unavailable, false).Issues
            .FirstOrDefault(issue => issue.Kind == "internal" && issue.Key == keyText && changed.Enabled);
        if (taken is not null)
        {
            message = $"{taken.Key}（{taken.Commands}）{taken.Detail}";
            return false;
        }
        _config = candidate;
        return true;
    }

    // A key the config keeps for the shortcut (it unbinds scale.k from K and Space), with a key code a
    // hotkey can carry; a shortcut that also runs while text is edited takes no key that types.
    private static bool IsUsableKey(ShortcutCatalogEntry entry, Keys keyData)
    {
        var keyCode = keyData & Keys.KeyCode;
        var kept = new ShortcutSharedConfig();
        kept.ShortcutKeys[entry.Id] = (int)keyData;
        kept.Normalize();
        if (keyCode == Keys.None || (int)keyCode > MaxVirtualKey || IsModifierKey(keyCode) || kept.ShortcutKeys[entry.Id] != (int)keyData)
        {
            return false;
        }
        return entry.TextInputPolicy != ShortcutTextInputPolicy.TextEditingAllowed
            || (keyData & (Keys.Control | Keys.Alt)) != Keys.None
            || !IsTypingKey(keyCode);
    }

    private static bool IsTypingKey(Keys keyCode) =>
        keyCode is Keys.Space or >= Keys.D0 and <= Keys.Z or >= Keys.NumPad0 and <= Keys.Divide
            or >= Keys.OemSemicolon and <= Keys.Oemtilde or >= Keys.OemOpenBrackets and <= Keys.OemQuotes or Keys.OemBackslash;

    // The catalog overlaid with the config, as the add-in's ShortcutRuntimeConfig.Apply does it.
    private static IEnumerable<ShortcutDefinition> Definitions(ShortcutSharedConfig config) =>
        ShortcutCatalog.Entries.Select(entry => new ShortcutDefinition
        {
            Id = entry.Id,
            Category = entry.Category,
            Name = entry.Name,
            KeyData = (Keys)(config.ShortcutKeys.TryGetValue(entry.Id, out var key) && key >= 0 ? key : entry.DefaultKeyData),
            Enabled = !config.ShortcutEnabled.TryGetValue(entry.Id, out var enabled) || enabled,
            RepeatWhileHeld = entry.RepeatWhileHeld,
            RepeatIntervalMs = entry.RepeatIntervalMs
        });
}
