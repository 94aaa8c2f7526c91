namespace SyvaRix.Settings;

// Where the shell keeps its settings files, and the one way it writes them.
internal static class AppSettingsStore
{
    // The shell's settings.json sits beside shortcuts.v1.json: the shortcut store imports its legacy values from it.
    public static string ConfigDirectory => AlvoMex.Shortcuts.ShortcutSharedConfigStore.ConfigDirectory;

    // Writes beside the target and then moves over it, so a reader never sees half a file.
    public static void WriteAtomic(string path, string text)
    {
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        if (File.Exists(path))
        {
            File.Replace(temporary, path, null);
            return;
        }
        File.Move(temporary, path);
    }
}
