/*
 * Describes one configurable keyboard shortcut with its key combination and repeat settings, and
 * turns a Keys value into readable text through ShortcutText, which DisplayKey uses.
 */
namespace SyvaRix.Models;

using System.Windows.Forms;

public sealed class ShortcutDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Keys KeyData { get; set; } = Keys.None;
    public bool Enabled { get; set; } = true;
    public bool BlockPptKey { get; set; } = true;
    public bool RepeatWhileHeld { get; set; }
    public int RepeatIntervalMs { get; set; } = 80;
    public string DisplayKey => ShortcutText(KeyData);

    /// <summary>
    /// Masks off the modifier bits to get the base key, then lists any modifiers in fixed Ctrl,
    /// Alt, Shift order before the key name. Example: Keys.Control | Keys.Shift | Keys.D1 gives
    /// "Ctrl + Shift + 1", and Keys.None gives "None".
    /// </summary>
    public static string ShortcutText(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        var parts = new List<string>();
        if ((keyData & Keys.Control) == Keys.Control) parts.Add("Ctrl");
        if ((keyData & Keys.Alt) == Keys.Alt) parts.Add("Alt");
        if ((keyData & Keys.Shift) == Keys.Shift) parts.Add("Shift");
        parts.Add(KeyName(key));
        return string.Join(" + ", parts);
    }

    private static string KeyName(Keys key)
    {
        // Digit keys and a few punctuation and named keys get explicit labels; any other key falls
        // back to its enum name, so Keys.F5 gives "F5".
        return key switch
        {
            Keys.D0 => "0",
            Keys.D1 => "1",
            Keys.D2 => "2",
            Keys.D3 => "3",
            Keys.D4 => "4",
            Keys.D5 => "5",
            Keys.D6 => "6",
            Keys.D7 => "7",
            Keys.D8 => "8",
            Keys.D9 => "9",
            Keys.OemOpenBrackets => "[",
            Keys.OemCloseBrackets => "]",
            Keys.OemQuestion => "/",
            Keys.OemPeriod => ">",
            Keys.Oemcomma => "<",
            Keys.Enter => "Enter",
            Keys.Escape => "Esc",
            _ => key.ToString()
        };
    }
}
