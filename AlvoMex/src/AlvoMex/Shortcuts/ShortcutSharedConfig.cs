/*
 * Stores the user's shortcut settings as a JSON file in a folder under the roaming
 * application-data directory, and answers requests to reload them. ShortcutSharedConfig is the
 * serialized shape; its Normalize step rebuilds both dictionaries with case-insensitive keys and
 * runs after every accepted read and before every write. ShortcutSharedConfigStore turns every
 * read failure into null, imports an older settings.json when no versioned file exists, and writes
 * through a temporary file that is then moved over the target. ShortcutConfigReloadProtocol checks
 * a request's version, type and schema with regex lookups, invokes a caller-supplied reload
 * delegate, and builds the JSON reply by string concatenation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace AlvoMex.Shortcuts
{
    /// <summary>
    /// The Name and Order values fix the JSON keys and the order they are written in; the C#
    /// property names do not appear in the file.
    /// </summary>
    [DataContract]
    public sealed class ShortcutSharedConfig
    {
        [DataMember(Name = "schemaVersion", Order = 0)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "shortcutLayerEnabled", Order = 1)]
        public bool ShortcutLayerEnabled { get; set; }

        [DataMember(Name = "altTakeoverEnabled", Order = 2)]
        public bool AltTakeoverEnabled { get; set; }

        /// <summary>
        /// Per-shortcut switches and key values keyed by command id, such as scale.k; Normalize
        /// rebuilds both before use.
        /// </summary>
        [DataMember(Name = "shortcutEnabled", Order = 3)]
        public Dictionary<string, bool> ShortcutEnabled { get; set; }

        [DataMember(Name = "shortcutKeys", Order = 4)]
        public Dictionary<string, int> ShortcutKeys { get; set; }

        /// <summary>
        /// Defaults for a config created in code. The data-contract deserializer does not run this
        /// constructor, so a file that omits a dictionary yields null there until Normalize
        /// replaces it.
        /// </summary>
        public ShortcutSharedConfig()
        {
            SchemaVersion = ShortcutSharedConfigStore.CurrentSchemaVersion;
            ShortcutLayerEnabled = true;
            AltTakeoverEnabled = true;
            ShortcutEnabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            ShortcutKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each dictionary into a new one using OrdinalIgnoreCase even when it is already
        /// present, because the deserializer builds dictionaries with the default case-sensitive
        /// comparer. If a file holds two keys that differ only in case, the copy constructor throws
        /// ArgumentException, and neither Load nor LoadVersioned catches it.
        /// </summary>
        internal void Normalize()
        {
            ShortcutEnabled = ShortcutEnabled == null
                ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, bool>(ShortcutEnabled, StringComparer.OrdinalIgnoreCase);
            ShortcutKeys = ShortcutKeys == null
                ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, int>(ShortcutKeys, StringComparer.OrdinalIgnoreCase);
            // A stored scale.k value of 0x4b or 0x20 is replaced by 0, the value the catalog
            // itself gives scale.k; any other value is kept.
            int scaleKeyData;
            if (ShortcutKeys.TryGetValue("scale.k", out scaleKeyData)
                && (scaleKeyData == 0x4b || scaleKeyData == 0x20))
            {
                ShortcutKeys["scale.k"] = 0;
            }
        }
    }

    public static class ShortcutSharedConfigStore
    {
        /// <summary>
        /// Written into every saved file and required on every read; Load, LoadVersioned and the
        /// reload protocol reject any other value.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Computed on each access from the current user's roaming application-data folder; Save
        /// creates the folder if it is missing.
        /// </summary>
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

        /// <summary>
        /// Returns null when no usable config exists, so callers must handle null. Migration runs
        /// only when the versioned file is absent, so a file that exists but fails to parse is
        /// never overwritten with legacy data. A migrated config is saved so the next load reads
        /// the versioned file, but a failed save is ignored.
        /// </summary>
        public static ShortcutSharedConfig Load()
        {
            ShortcutSharedConfig config = TryRead(ConfigPath);
            if (config == null && !File.Exists(ConfigPath))
            {
                config = TryMigrateLegacySettings();
                if (config != null)
                {
                    try
                    {
                        Save(config);
                    }
                    catch
                    {
                        // The imported values are still usable for this load.
                    }
                }
            }

            // Covers both a read that produced nothing and a file from another schema. A migrated
            // config passes this check because its constructor set the current version.
            if (config == null || config.SchemaVersion != CurrentSchemaVersion)
            {
                return null;
            }
            config.Normalize();
            return config;
        }

        /// <summary>
        /// Applies the same version check and normalization as Load to an arbitrary path, with no
        /// legacy migration and no write.
        /// </summary>
        internal static ShortcutSharedConfig LoadVersioned(string path)
        {
            ShortcutSharedConfig config = TryRead(path);
            if (config == null || config.SchemaVersion != CurrentSchemaVersion)
            {
                return null;
            }
            config.Normalize();
            return config;
        }

        /// <summary>
        /// Throws ArgumentNullException on null, and lets any I/O failure propagate after the
        /// temporary file is cleaned up. The config passed in is modified: its SchemaVersion is set
        /// and its dictionaries are replaced by Normalize before writing.
        /// </summary>
        public static void Save(ShortcutSharedConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            config.SchemaVersion = CurrentSchemaVersion;
            config.Normalize();
            Directory.CreateDirectory(ConfigDirectory);

            // A fresh GUID in N form (32 hex digits) gives each save its own temporary name beside
            // the target, so CreateNew does not collide with another save's file.
            string temporaryPath = ConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    CreateSerializer(typeof(ShortcutSharedConfig)).WriteObject(stream, config);
                    // Flush(true) forces the data to disk before the file is moved into place.
                    stream.Flush(true);
                }

                // File.Replace requires the destination to exist, so the first save moves the
                // temporary file into place instead.
                if (File.Exists(ConfigPath))
                {
                    File.Replace(temporaryPath, ConfigPath, null);
                }
                else
                {
                    File.Move(temporaryPath, ConfigPath);
                }
            }
            finally
            {
                try
                {
                    // After a successful swap the temporary file no longer exists, so this only
                    // removes it after a failed write or swap.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
                catch
                {
                    // Leaving an orphaned temp file is safer than deleting a recently published config.
                }
            }
        }

        /// <summary>
        /// A missing file, an unreadable file, malformed JSON or a different root type all produce
        /// null. The FileShare.Read setting lets others open the file for reading but not for
        /// writing while it is being read.
        /// </summary>
        private static ShortcutSharedConfig TryRead(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (FileStream stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    return CreateSerializer(typeof(ShortcutSharedConfig))
                        .ReadObject(stream) as ShortcutSharedConfig;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Imports the older settings.json from the same directory, whose keys use the C# property
        /// names. Its dictionaries are passed through as read; Load's Normalize later rebuilds them
        /// with case-insensitive keys and turns a missing one into an empty dictionary. Any failure
        /// yields null, which leaves Load with nothing to return.
        /// </summary>
        private static ShortcutSharedConfig TryMigrateLegacySettings()
        {
            try
            {
                string legacyPath = Path.Combine(ConfigDirectory, "settings.json");
                if (!File.Exists(legacyPath)) return null;
                LegacyShortcutSettings legacy;
                using (FileStream stream = new FileStream(
                    legacyPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                {
                    legacy = CreateSerializer(typeof(LegacyShortcutSettings))
                        .ReadObject(stream) as LegacyShortcutSettings;
                }
                if (legacy == null) return null;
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

        /// <summary>
        /// UseSimpleDictionaryFormat writes dictionaries as plain JSON objects, such as
        /// {"scale.k":0}, instead of arrays of Key/Value pairs. Reading and writing both use this
        /// factory, so the two sides agree.
        /// </summary>
        private static DataContractJsonSerializer CreateSerializer(Type type)
        {
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings
            {
                UseSimpleDictionaryFormat = true
            });
        }

        /// <summary>
        /// Shape of the older settings file; it is used only for reading during migration.
        /// </summary>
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

            /// <summary>
            /// Deserialization bypasses the constructor, so this hook restores the true defaults. A
            /// legacy file that lacks either switch therefore reads as enabled rather than false.
            /// </summary>
            [OnDeserializing]
            private void OnDeserializing(StreamingContext context)
            {
                ShortcutLayerEnabled = true;
                AltTakeoverEnabled = true;
            }
        }
    }

    public static class ShortcutConfigReloadProtocol
    {
        public const int ProtocolVersion = 2;

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the reply: protocol version,
        /// message type, schema version, then the reload delegate. Among the failures, only the
        /// type mismatch reports restartRequired false. For example,
        /// {"protocolVersion":2,"type":"shortcutConfigReload","schemaVersion":1,"correlationId":"a1"}
        /// with a delegate returning true yields ok true, an empty error and correlationId a1.
        /// </summary>
        public static string Handle(string request, Func<bool> reload)
        {
            // Read first so that even rejected requests echo the caller's id; it is empty when
            // absent.
            string correlationId = ReadJsonString(request, "correlationId");
            if (ReadJsonInt(request, "protocolVersion") != ProtocolVersion)
            {
                return Response(false, correlationId, "protocol_version_mismatch", true);
            }
            if (!string.Equals(ReadJsonString(request, "type"), "shortcutConfigReload", StringComparison.Ordinal))
            {
                return Response(false, correlationId, "unknown_message_type", false);
            }
            if (ReadJsonInt(request, "schemaVersion") != ShortcutSharedConfigStore.CurrentSchemaVersion)
            {
                return Response(false, correlationId, "shortcut_schema_mismatch", true);
            }

            bool applied = false;
            // A null delegate, a false result or any exception all count as not applied.
            try
            {
                applied = reload != null && reload.Invoke();
            }
            catch
            {
                applied = false;
            }

            if (!applied)
            {
                return Response(false, correlationId, "shortcut_config_unavailable", true);
            }

            return Response(true, correlationId, string.Empty, false);
        }

        /// <summary>
        /// Takes the first "property": integer match anywhere in the text, at any nesting depth. A
        /// null or empty request, a missing key, a non-integer value or one outside int range gives
        /// -1, which differs from every version the caller compares against.
        /// </summary>
        private static int ReadJsonInt(string json, string property)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                json,
                "\\\"" + System.Text.RegularExpressions.Regex.Escape(property) + "\\\"\\s*:\\s*(-?\\d+)");
            int parsed;
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out parsed)) return -1;
            return parsed;
        }

        /// <summary>
        /// Only values made of letters, digits, underscore, dot and hyphen match; any other value,
        /// including one with spaces or escapes, reads as empty. This keeps quotes out of
        /// correlationId, which Response inserts without escaping.
        /// </summary>
        private static string ReadJsonString(string json, string property)
        {
            if (string.IsNullOrEmpty(json)) return string.Empty;
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                json,
                "\\\"" + System.Text.RegularExpressions.Regex.Escape(property)
                + "\\\"\\s*:\\s*\\\"([A-Za-z0-9_.-]*)\\\"");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Builds the reply by concatenation, with the ok flag written both inside payload and at
        /// the top level. The error strings come only from the fixed codes in Handle.
        /// </summary>
        private static string Response(bool ok, string correlationId, string error, bool restartRequired)
        {
            return "{\"protocolVersion\":" + ProtocolVersion
                + ",\"type\":\"response\",\"correlationId\":\"" + correlationId
                + "\",\"payload\":{\"ok\":" + (ok ? "true" : "false")
                + ",\"error\":\"" + error + "\",\"restartRequired\":"
                + (restartRequired ? "true" : "false") + "},\"ok\":"
                + (ok ? "true" : "false") + "}";
        }
    }
}
