namespace SyvaRix.Services;

// The shell's shortcut set, handed to the keyboard hook. The add-in owns the live shortcut table
// (AlvoMex.Shortcuts.ShortcutSharedConfig); the shell keeps no state of its own here.
public sealed class ShortcutManager
{
}
