/*
 * Persists shortcut settings as JSON in the roaming application-data SyvaRix folder. Load reads
 * shortcuts.v1.json, converts settings.json only when that file does not exist, and tries to save
 * the result. Load and LoadVersioned return null for unreadable files or any other schema version.
 * Normalize runs on each successful load and before each save: it rebuilds both dictionaries as
 * case-insensitive, drops blank and theme-palette keys, and clears a scale.k binding to K or
 * Space. Save writes a uniquely named temp file, then replaces or moves it onto the config path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace AlvoMex.Shortcuts
{
    [DataContract]
    public sealed class ShortcutSharedConfig
    {
        [DataMember(Name = "schemaVersion", Order = 0)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "shortcutLayerEnabled", Order = 1)]
        public bool ShortcutLayerEnabled { get; set; }

        [DataMember(Name = "altTakeoverEnabled", Order = 2)]
        public bool AltTakeoverEnabled { get; set; }

        [DataMember(Name = "shortcutEnabled", Order = 3)]
        public Dictionary<string, bool> ShortcutEnabled { get; set; }

        [DataMember(Name = "shortcutKeys", Order = 4)]
        public Dictionary<string, int> ShortcutKeys { get; set; }

        /// <summary>
        /// The serializer does not run this constructor, so a file that omits schemaVersion reads
        /// as 0 and is rejected. A file that omits a flag reads it as false.
        /// </summary>
        public ShortcutSharedConfig()
        {
            SchemaVersion = ShortcutSharedConfigStore.CurrentSchemaVersion;
            ShortcutLayerEnabled = true;
            AltTakeoverEnabled = true;
            ShortcutEnabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            ShortcutKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        internal void Normalize()
        {
            // Rebuilding also merges keys that differ only by case into one entry, with the one
            // the source enumerates later winning.
            ShortcutEnabled = NormalizeBindings(ShortcutEnabled);
            ShortcutKeys = NormalizeBindings(ShortcutKeys);

            int scaleKey;
            // The lookup ignores case after normalization, so "Scale.K" matches too, and the
            // binding is set to Keys.None rather than removed.
            if (ShortcutKeys.TryGetValue("scale.k", out scaleKey) && (scaleKey == (int)Keys.K || scaleKey == (int)Keys.Space))
                ShortcutKeys["scale.k"] = (int)Keys.None;

        }

        // Theme palettes are shared visual state, not shortcut enablement or key bindings.
        public static Dictionary<string, TValue> NormalizeBindings<TValue>(IDictionary<string, TValue> source)
        {
            // A null source gives an empty dictionary. Matching ignores case:
            // format.themeFill.accent1 and FORMAT.THEMEPALETTE are dropped, while
            // format.themeFillColor is kept because it lacks the dot after themeFill.
            Dictionary<string, TValue> bindings = new Dictionary<string, TValue>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
                return bindings;

            foreach (KeyValuePair<string, TValue> pair in source)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) &&
                    !string.Equals(pair.Key, "format.themePalette", StringComparison.OrdinalIgnoreCase) &&
                    !pair.Key.StartsWith("format.themeFill.", StringComparison.OrdinalIgnoreCase) &&
                    !pair.Key.StartsWith("format.themeFillCycle.", StringComparison.OrdinalIgnoreCase))
                    bindings[pair.Key] = pair.Value;
            }

            return bindings;
        }

    }

    public static class ShortcutSharedConfigStore
    {
        public const int CurrentSchemaVersion = 1;

        public static string ConfigDirectory
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SyvaRix");
            }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(ConfigDirectory, "shortcuts.v1.json"); }
        }

        public static ShortcutSharedConfig Load()
        {
            ShortcutSharedConfig config = TryRead(ConfigPath);
            // Migration runs only when no shortcuts file exists, so a file that exists but fails
            // to read yields null and is not overwritten from settings.json.
            if (config == null && !File.Exists(ConfigPath))
            {
                config = TryMigrateLegacySettings();
                if (config != null)
                {
                    // A failed save is ignored and the converted settings are still returned, so
                    // migration is tried again on the next Load.
                    try { Save(config); } catch { }
                }
            }

            // A migrated config passes this check because its object initializer runs the
            // constructor, which sets the current version.
            if (config == null || config.SchemaVersion != CurrentSchemaVersion)
                return null;

            config.Normalize();
            return config;
        }

        internal static ShortcutSharedConfig LoadVersioned(string path)
        {
            ShortcutSharedConfig config = TryRead(path);
            if (config == null || config.SchemaVersion != CurrentSchemaVersion)
                return null;

            config.Normalize();
            return config;
        }

        public static void Save(ShortcutSharedConfig config)
        {
            if (config == null)
                throw new ArgumentNullException("config");

            // The caller's object is changed in place: the version is overwritten and the bindings
            // are normalized.
            config.SchemaVersion = CurrentSchemaVersion;
            config.Normalize();
            Directory.CreateDirectory(ConfigDirectory);
            // A GUID in N format makes the temp name unique, and CreateNew throws rather than
            // overwrite a file that already has that name.
            string tempPath = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    CreateSerializer(typeof(ShortcutSharedConfig)).WriteObject(stream, config);
                    // Flush(true) pushes the data to disk before the rename makes it the config
                    // file.
                    stream.Flush(true);
                }

                // Errors from writing, replacing or moving reach the caller after the finally
                // block runs.
                if (File.Exists(ConfigPath))
                    File.Replace(tempPath, ConfigPath, null);
                else
                    File.Move(tempPath, ConfigPath);
            }
            finally
            {
                // After a successful replace or move the temp file is already gone, so it exists
                // here only after a failure, and deleting it is best effort.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { }
            }
        }

        private static ShortcutSharedConfig TryRead(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return CreateSerializer(typeof(ShortcutSharedConfig)).ReadObject(stream) as ShortcutSharedConfig;
            }
            catch
            {
                return null;
            }
        }

        [DataContract]
        private sealed class LegacyShortcutSettings
        {
            [DataMember(Name = "ShortcutLayerEnabled")]
            public bool ShortcutLayerEnabled { get; set; }

            [DataMember(Name = "AltTakeoverEnabled")]
            public bool AltTakeoverEnabled { get; set; }

            [DataMember(Name = "ShortcutEnabled")]
            public Dictionary<string, bool> ShortcutEnabled { get; set; }

            [DataMember(Name = "ShortcutKeys")]
            public Dictionary<string, int> ShortcutKeys { get; set; }

            public LegacyShortcutSettings()
            {
                ShortcutLayerEnabled = true;
                AltTakeoverEnabled = true;
                ShortcutEnabled = new Dictionary<string, bool>();
                ShortcutKeys = new Dictionary<string, int>();
            }

            // DataContractJsonSerializer runs no constructor: the fields a settings.json leaves out keep its defaults.
            [OnDeserializing]
            private void KeepDefaults(StreamingContext context)
            {
                ShortcutLayerEnabled = true;
                AltTakeoverEnabled = true;
                ShortcutEnabled = new Dictionary<string, bool>();
                ShortcutKeys = new Dictionary<string, int>();
            }
        }

        private static ShortcutSharedConfig TryMigrateLegacySettings()
        {
            try
            {
                string legacyPath = Path.Combine(ConfigDirectory, "settings.json");
                if (!File.Exists(legacyPath))
                    return null;

                LegacyShortcutSettings legacy;
                using (FileStream stream = new FileStream(legacyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    legacy = CreateSerializer(typeof(LegacyShortcutSettings)).ReadObject(stream) as LegacyShortcutSettings;

                if (legacy == null)
                    return null;

                // These dictionaries may still hold mixed-case duplicates or theme keys, and
                // Normalize in Save and Load rebuilds them.
                return new ShortcutSharedConfig
                {
                    ShortcutLayerEnabled = legacy.ShortcutLayerEnabled,
                    AltTakeoverEnabled = legacy.AltTakeoverEnabled,
                    ShortcutEnabled = legacy.ShortcutEnabled,
                    ShortcutKeys = legacy.ShortcutKeys
                };
            }
            catch
            {
                return null;
            }
        }

        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            // With the simple dictionary format, a dictionary is read and written as a JSON object
            // of key-value members, for both the current and the legacy file.
            return new DataContractJsonSerializer(
                type,
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }
    }
}
