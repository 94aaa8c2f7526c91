/*
 * Pins down how the shared shortcut config loads. Load imports a legacy settings.json from the
 * config directory, but returns null and leaves the saved file untouched when that file cannot be
 * parsed. LoadVersioned reads one explicit path, accepts schemaVersion 1 only, and normalises what
 * it reads.
 */
using AlvoMex.Shortcuts;
using Xunit;

namespace SyvaRix.Tests.Shortcuts;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so these tests and the other users of the
/// config directory never overlap.
/// </summary>
[Collection(nameof(SharedConfigCollection))]
public class ShortcutSharedConfigTests
{
    // A first start imports the settings.json the README has a user write: the fields it leaves out keep
    // the legacy settings' defaults, the shortcut layer and the Alt takeover on.
    [Fact]
    public void A_settings_json_with_only_the_update_server_imports_with_shortcuts_and_Alt_takeover_on()
    {
        using var profile = new SharedConfigProfile();
        Directory.CreateDirectory(ShortcutSharedConfigStore.ConfigDirectory);
        // The file holds only the update server URL, so both flags asserted below must come from
        // the legacy defaults rather than from the file.
        File.WriteAllText(Path.Combine(ShortcutSharedConfigStore.ConfigDirectory, "settings.json"), "{\"UpdateServerUrl\":\"http://127.0.0.1:5123/\"}");

        var config = ShortcutSharedConfigStore.Load()!;

        Assert.True(config.ShortcutLayerEnabled);
        Assert.True(config.AltTakeoverEnabled);
    }

    [Fact]
    public void An_unreadable_saved_file_is_not_overwritten_by_the_legacy_settings()
    {
        using var profile = new SharedConfigProfile();
        Directory.CreateDirectory(ShortcutSharedConfigStore.ConfigDirectory);
        // The saved file exists but is not JSON, and a legacy file that would turn the shortcut
        // layer off sits beside it, so any fallback import would show up in the file's contents.
        File.WriteAllText(ShortcutSharedConfigStore.ConfigPath, "not json");
        File.WriteAllText(Path.Combine(ShortcutSharedConfigStore.ConfigDirectory, "settings.json"), "{\"ShortcutLayerEnabled\":false}");

        // Load gives null rather than the legacy values, and the broken file's text is still on
        // disk afterwards.
        Assert.Null(ShortcutSharedConfigStore.Load());
        Assert.Equal("not json", File.ReadAllText(ShortcutSharedConfigStore.ConfigPath));
    }

    [Fact]
    public void A_saved_file_loads_with_case_insensitive_bindings_without_theme_palettes_and_unbinds_scale_k()
    {
        // A fresh temp path for each run, deleted in finally, keeps this test out of the shared
        // config directory.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path,
            "{\"schemaVersion\":1,\"shortcutLayerEnabled\":false,\"altTakeoverEnabled\":true," +
            "\"shortcutEnabled\":{\"align.left\":false,\"format.themePalette\":true}," +
            "\"shortcutKeys\":{\"scale.k\":75,\"Align.Right\":68,\"format.themeFill.accent1\":49,\"format.themeFillCycle.dark1\":55}}");
        try
        {
            var config = ShortcutSharedConfigStore.LoadVersioned(path);

            Assert.NotNull(config);
            Assert.False(config!.ShortcutLayerEnabled);
            // These lookups use a different case from the file, so both dictionaries compare keys
            // case-insensitively.
            Assert.False(config.ShortcutEnabled["ALIGN.LEFT"]);
            Assert.Equal(68, config.ShortcutKeys["align.right"]);
            // scale.k loads as 0, unbound, even though the file gives it a key.
            Assert.Equal(0, config.ShortcutKeys["scale.k"]);
            // Theme palette ids are dropped on load, and so are the themeFill and themeFillCycle
            // entries.
            Assert.False(config.ShortcutEnabled.ContainsKey("format.themePalette"));
            // Only the two non-theme ids survive, and the stored key keeps the file's casing,
            // Align.Right, which sorts before scale.k ordinally.
            Assert.Equal(new[] { "Align.Right", "scale.k" }, config.ShortcutKeys.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Schema 2 and unparseable text both give null rather than a partial config.
    /// </summary>
    [Theory]
    [InlineData("{\"schemaVersion\":2}")]
    [InlineData("not json")]
    public void Another_schema_or_a_broken_file_loads_as_nothing(string content)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, content);
        try
        {
            Assert.Null(ShortcutSharedConfigStore.LoadVersioned(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
