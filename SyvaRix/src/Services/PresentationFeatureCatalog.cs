/*
 * Builds a fixed, case-insensitive table of presentation features and shortcuts, each with a
 * maturity level and the host capability flags it requires. It also lets callers look features up
 * by full id or by a short session alias. The table is filled once, when the class is first used,
 * by BuildDeclarations. Named features are added first, then every shortcut id under the
 * "shortcut:" prefix. A repeated id throws during that build, so the class cannot be used at all.
 * Both lookups go through TryGet, which rejects blank ids before querying the table.
 */
using AlvoMex.Presentation;

namespace SyvaRix.Services
{
    /// <summary>
    /// Immutable entry of the catalog. RequiredCapabilities is a flag combination that a host must
    /// offer for the feature, built with bitwise OR in the declarations below.
    /// </summary>
    internal sealed record PresentationFeatureDeclaration(
        string FeatureId,
        PresentationFeatureMaturity Maturity,
        PresentationHostCapabilities RequiredCapabilities);

    /// <summary>
    /// Callers cannot change the catalog: the table is filled once during static initialization,
    /// and only read-only views and copies are exposed.
    /// </summary>
    internal static class PresentationFeatureCatalog
    {
        /// <summary>
        /// Shortcut ids such as "align.left" are stored as "shortcut:align.left". The prefix keeps
        /// them apart from "feature:" ids with the same suffix, so
        /// "shortcut:efficiency.similarSelect" and "feature:efficiency.similarSelect" are two
        /// separate entries.
        /// </summary>
        private const string ShortcutPrefix = "shortcut:";

        /// <summary>
        /// Initialized through BuildDeclarations with an OrdinalIgnoreCase comparer, so
        /// "FEATURE:efficiency.fontReplace" finds the same entry as the lower-case id.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, PresentationFeatureDeclaration> Declarations = BuildDeclarations();
        /// <summary>
        /// Maps short session names to full feature ids, ignoring case. Mixed-case keys such as
        /// "adaptiveTouchKeyboard" therefore also match "adaptivetouchkeyboard". The empty key
        /// sends a missing or blank session name to the shortcut settings feature. Every target id
        /// must exist in Declarations, or TryGetSessionFeature reports false for that alias.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> SessionFeatureIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [string.Empty] = "feature:shortcut.settings",
                ["settings"] = "feature:shortcut.settings",
                ["imageeffects"] = "feature:efficiency.imageEffects",
                ["dreamina"] = "feature:efficiency.dreamina",
                ["ocr"] = "feature:efficiency.imageTextExtract",
                ["backgroundremoval"] = "feature:efficiency.backgroundRemoval",
                ["similar"] = "feature:efficiency.similarSelect",
                ["theme"] = "feature:efficiency.themeReplace",
                ["timeline"] = "feature:efficiency.animationTimeline",
                ["font"] = "feature:efficiency.fontReplace",
                ["material"] = "feature:experiment.materialExpress",
                ["adaptiveTouchKeyboard"] = "feature:experimental.adaptiveTouchKeyboard"
            };

        /// <summary>
        /// Creates a new array on each access, so callers get a snapshot they cannot use to alter
        /// the catalog.
        /// </summary>
        public static IReadOnlyCollection<PresentationFeatureDeclaration> All => Declarations.Values.ToArray();

        /// <summary>
        /// Exact-id lookup, ignoring case but not trimmed: " feature:efficiency.scale" with a
        /// leading space is not found.
        /// </summary>
        public static bool TryGet(string featureId, out PresentationFeatureDeclaration declaration)
        {
            // The blank check comes first because a null key would make the dictionary lookup
            // throw. Null, empty or whitespace ids simply return false.
            if (!string.IsNullOrWhiteSpace(featureId) && Declarations.TryGetValue(featureId, out declaration!))
            {
                return true;
            }

            // On a miss the out value is null despite the non-nullable type, so callers must check
            // the return value before using it.
            declaration = null!;
            return false;
        }

        /// <summary>
        /// Resolves a session alias in two steps: alias to feature id through SessionFeatureIds,
        /// then feature id to declaration through TryGet.
        /// </summary>
        public static bool TryGetSessionFeature(string sessionFeatureId, out PresentationFeatureDeclaration declaration)
        {
            // Null becomes the empty string and surrounding spaces are trimmed. For example, null,
            // "" and "  " all resolve to "feature:shortcut.settings", and " OCR " resolves to
            // "feature:efficiency.imageTextExtract".
            var normalized = (sessionFeatureId ?? string.Empty).Trim();
            if (SessionFeatureIds.TryGetValue(normalized, out var featureId))
            {
                return TryGet(featureId, out declaration);
            }

            declaration = null!;
            return false;
        }

        /// <summary>
        /// Tests only the prefix, ignoring case, not whether the id is in the table.
        /// "feature:anything" returns true even if TryGet would fail for it, and blank input
        /// returns false.
        /// </summary>
        public static bool IsCatalogManagedId(string featureId)
            => !string.IsNullOrWhiteSpace(featureId) &&
               (featureId.StartsWith("feature:", StringComparison.OrdinalIgnoreCase) ||
                featureId.StartsWith(ShortcutPrefix, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Fills the table in two stages: named features with their own capability sets, then all
        /// shortcut ids. Add rejects duplicates across both stages.
        /// </summary>
        private static IReadOnlyDictionary<string, PresentationFeatureDeclaration> BuildDeclarations()
        {
            // Uses the same case-insensitive comparer as the lookups, so two ids differing only in
            // case count as duplicates here.
            var declarations = new Dictionary<string, PresentationFeatureDeclaration>(StringComparer.OrdinalIgnoreCase);

            Add(declarations, "feature:efficiency.fontReplace", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.Text |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.themeReplace", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.Text |
                PresentationHostCapabilities.Theme |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.similarSelect", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.swapObjects", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.splitParagraphs", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.Text |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.visibility", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.uniformSize", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.cropExtra", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.snapshot", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.PictureExport |
                PresentationHostCapabilities.SlideSnapshotRpc);
            Add(declarations, "feature:efficiency.imageTextExtract", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.Text |
                PresentationHostCapabilities.PictureExport |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.backgroundRemoval", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.PictureInsert |
                PresentationHostCapabilities.PictureExport |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.imageEffects", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.PictureInsert |
                PresentationHostCapabilities.PictureExport |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            // Both shortcut features need only in-process shortcut support, with no selection or
            // RPC flags.
            Add(declarations, "feature:shortcut.customization", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.InProcessShortcuts);
            Add(declarations, "feature:shortcut.settings", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.InProcessShortcuts);
            Add(declarations, "feature:efficiency.scale", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.StatefulScale |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:efficiency.animationTimeline", PresentationFeatureMaturity.Production,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.AnimationTimeline |
                PresentationHostCapabilities.ExtendedFeatureRpc);

            // This experimental entry lists direct host flags such as ComAutomation, ExecuteMso
            // and ApplicationEvents instead of ExtendedFeatureRpc.
            Add(declarations, "feature:experimental.adaptiveTouchKeyboard", PresentationFeatureMaturity.Experimental,
                PresentationHostCapabilities.ComAutomation |
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.Text |
                PresentationHostCapabilities.ShapeFormatting |
                PresentationHostCapabilities.UndoBoundary |
                PresentationHostCapabilities.Theme |
                PresentationHostCapabilities.ApplicationEvents |
                PresentationHostCapabilities.ExecuteMso |
                PresentationHostCapabilities.NativeDrawingTools |
                PresentationHostCapabilities.StatefulScale);
            Add(declarations, "feature:efficiency.dreamina", PresentationFeatureMaturity.Experimental,
                PresentationHostCapabilities.Selection |
                PresentationHostCapabilities.PictureInsert |
                PresentationHostCapabilities.PictureExport |
                PresentationHostCapabilities.ApplicationEvents |
                PresentationHostCapabilities.ExtendedFeatureRpc);
            Add(declarations, "feature:experiment.materialExpress", PresentationFeatureMaturity.Experimental,
                PresentationHostCapabilities.PictureInsert |
                PresentationHostCapabilities.ThumbnailDrop |
                PresentationHostCapabilities.ExtendedFeatureRpc);

            // Runs after the named features so that one dictionary holds both kinds. A shortcut id
            // only clashes with a named one if the prefixed strings match.
            AddShortcutDeclarations(declarations);

            return declarations;
        }

        /// <summary>
        /// Groups shortcut ids by shared capability needs. Each group always includes
        /// InProcessShortcuts, plus whatever extra host support its actions use.
        /// </summary>
        private static void AddShortcutDeclarations(IDictionary<string, PresentationFeatureDeclaration> declarations)
        {
            const PresentationHostCapabilities inProcess =
                PresentationHostCapabilities.InProcessShortcuts;

            AddShortcuts(declarations, inProcess,
                "ui.cursorRadialPanel");

            AddShortcuts(declarations, inProcess | PresentationHostCapabilities.NativeDrawingTools,
                "tool.rectangle", "tool.oval", "tool.line", "tool.arrowLine", "tool.textBox");
            AddShortcuts(declarations, inProcess | PresentationHostCapabilities.ExecuteMso,
                "tool.fillEyedropper", "tool.textEyedropper", "view.guidesToggle", "view.masterToggle");
            // Alignment, distribution, layering, duplication and flipping shortcuts all act on a
            // shape selection, so they share Selection and BasicShapes.
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Selection | PresentationHostCapabilities.BasicShapes,
                "align.left", "align.right", "align.top", "align.bottom", "align.centerH", "align.centerV",
                "distribute.horizontal", "distribute.vertical",
                "layer.toBack", "layer.toFront", "layer.backward", "layer.forward",
                "duplicate.inPlace",
                "transform.flipHorizontal", "transform.flipVertical");
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Selection | PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ExtendedFeatureRpc,
                "efficiency.similarSelect");
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.PictureExport | PresentationHostCapabilities.SlideSnapshotRpc,
                "efficiency.imageStamp");
            AddShortcuts(declarations, inProcess | PresentationHostCapabilities.PictureExport,
                "efficiency.copyOriginalImage", "efficiency.copyBackgroundImage");
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Text | PresentationHostCapabilities.ExtendedFeatureRpc,
                "edit.pastePlainText");
            // Stored as "shortcut:scale.k". It needs StatefulScale, like the
            // "feature:efficiency.scale" entry, but not ExtendedFeatureRpc.
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Selection | PresentationHostCapabilities.StatefulScale,
                "scale.k");
            AddShortcuts(declarations, inProcess | PresentationHostCapabilities.ObjectFormatPane,
                "format.objectPane", "format.objectPaneCycle");
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Selection | PresentationHostCapabilities.Text |
                PresentationHostCapabilities.ExtendedFeatureRpc,
                "format.textWrapToggle");
            AddShortcuts(declarations,
                inProcess | PresentationHostCapabilities.Selection | PresentationHostCapabilities.BasicShapes |
                PresentationHostCapabilities.ShapeFormatting,
                "format.copyStyle", "format.applyStyle", "format.clearFill");
        }

        /// <summary>
        /// Every shortcut gets Production maturity. Only the required capabilities vary between
        /// groups.
        /// </summary>
        private static void AddShortcuts(
            IDictionary<string, PresentationFeatureDeclaration> declarations,
            PresentationHostCapabilities requiredCapabilities,
            params string[] shortcutIds)
        {
            foreach (var shortcutId in shortcutIds)
            {
                // For example, "format.copyStyle" becomes the key "shortcut:format.copyStyle".
                Add(declarations, ShortcutPrefix + shortcutId,
                    PresentationFeatureMaturity.Production,
                    requiredCapabilities);
            }
        }

        /// <summary>
        /// The single entry point for inserting into the table, so duplicate detection covers both
        /// named features and shortcuts.
        /// </summary>
        private static void Add(
            IDictionary<string, PresentationFeatureDeclaration> declarations,
            string featureId,
            PresentationFeatureMaturity maturity,
            PresentationHostCapabilities requiredCapabilities)
        {
            var declaration = new PresentationFeatureDeclaration(featureId, maturity, requiredCapabilities);
            // Because this runs inside the static initializer, the exception makes first use of
            // PresentationFeatureCatalog fail with a type initialization error rather than quietly
            // replacing an entry.
            if (!declarations.TryAdd(featureId, declaration))
            {
                throw new InvalidOperationException("Duplicate presentation feature declaration: " + featureId);
            }
        }
    }
}
