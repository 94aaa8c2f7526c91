/*
 * Chooses whether a shortcut is limited to the canvas or also allowed during text editing.
 */
namespace AlvoMex.Shortcuts
{
    public enum ShortcutTextInputPolicy
    {
        CanvasOnly,
        TextEditingAllowed
    }
}
