/*
 * Holds one read-only catalog entry: id, category, display name, default key as an int, repeat
 * settings and text-input policy. ShortcutRuntimeConfig.Reset casts DefaultKeyData to Keys and
 * maps TextInputPolicy to an input scope.
 */
namespace AlvoMex.Shortcuts
{
    public sealed class ShortcutCatalogEntry
    {
        public ShortcutCatalogEntry(
            string id,
            string category,
            string name,
            int defaultKeyData,
            bool repeatWhileHeld = false,
            int repeatIntervalMs = 80,
            ShortcutTextInputPolicy textInputPolicy = ShortcutTextInputPolicy.CanvasOnly)
        {
            Id = id;
            Category = category;
            Name = name;
            DefaultKeyData = defaultKeyData;
            RepeatWhileHeld = repeatWhileHeld;
            RepeatIntervalMs = repeatIntervalMs;
            TextInputPolicy = textInputPolicy;
        }

        public string Id { get; private set; }
        public string Category { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Reset casts this to Keys, and Normalize then keeps only the low 16-bit key code plus
        /// Control, Alt and Shift.
        /// </summary>
        public int DefaultKeyData { get; private set; }
        public bool RepeatWhileHeld { get; private set; }
        public int RepeatIntervalMs { get; private set; }
        public ShortcutTextInputPolicy TextInputPolicy { get; private set; }
    }
}
