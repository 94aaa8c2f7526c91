/*
 * Returns the app icon, trying in turn: `Assets\AppIcon.ico` at the requested size, then the
 * executable's associated icon, then a clone of the system application icon. Any exception along
 * the way falls through to that last option.
 */
using System.Drawing;

namespace SyvaRix.Utilities;

internal static class AppIconLoader
{
    public static Icon Load(int size = 32)
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath, size, size);
            }
            var extracted = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (extracted is not null)
            {
                return extracted;
            }
        }
        catch
        {
        }
        return (Icon)SystemIcons.Application.Clone();
    }
}
