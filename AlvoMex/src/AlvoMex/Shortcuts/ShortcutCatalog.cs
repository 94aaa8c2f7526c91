/*
 * Holds the fixed table of built-in shortcuts. Each entry pairs a command id with a display
 * category and name, a default key value, key-repeat settings and whether it may fire while text
 * is being edited. The table is built once in a static array and exposed read-only. Lookups scan
 * it by id, ignoring case, and the two policy helpers answer from the found entry, returning false
 * for any id the table lacks. Key values put modifier flags in bits above the key itself, so one
 * key with and without a modifier forms two distinct entries.
 */
using AlvoMex.Presentation;

namespace AlvoMex.Shortcuts
{
    /// <summary>
    /// Whether a shortcut may run while text is being edited; an entry that sets no policy gets
    /// CanvasOnly through E.
    /// </summary>
    public enum ShortcutTextInputPolicy
    {
        CanvasOnly,
        TextEditingAllowed
    }

    public static class ShortcutCatalog
    {
        /// <summary>
        /// Modifier bits added to a key value: 65536, 131072 and 262144 are bits 16, 17 and 18, so
        /// they combine with | without colliding with a key value below 65536. For example, Control
        /// | 49 = 131121, which is the cycling variant of the accent fill bound to plain 49.
        /// </summary>
        private const int Shift = 65536;
        private const int Control = 131072;
        private const int Alt = 262144;

        /// <summary>
        /// Returns the same array instance typed as IReadOnlyList, not a copy.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ShortcutCatalogEntry> Entries
        {
            get { return EntriesInternal; }
        }

        /// <summary>
        /// Entry order is the order Entries yields and the order TryGet searches, so if two ids
        /// ever matched ignoring case, the earlier one would win. Two entries, scale.k and
        /// format.applyStyle, carry key value 0. The four layer entries are the only ones that
        /// enable repeat, and they use an interval of 70 instead of the default 80.
        /// </summary>
        private static readonly ShortcutCatalogEntry[] EntriesInternal =
        {
            E("ui.cursorRadialPanel", "界面", "打开圆盘", 9, policy: ShortcutTextInputPolicy.TextEditingAllowed),
            E("tool.rectangle", "工具", "矩形", 82, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.oval", "工具", "椭圆", 79, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.line", "工具", "直线", 76, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.arrowLine", "工具", "箭头线", 0x10004 | 76, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.textBox", "工具", "文本框", 84, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.fillEyedropper", "工具", "填充取色", 73, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("tool.textEyedropper", "工具", "文本取色", Alt | 73, policy: ShortcutTextInputPolicy.TextEditingAllowed),
            E("format.themePalette", "颜色", "显示/隐藏快捷主题填充色板", 71, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("efficiency.similarSelect", "效率", "相似选中", 70, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("efficiency.imageStamp", "效率", "页面快照", 80, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("efficiency.copyOriginalImage", "效率", "复制原图", 191, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("efficiency.copyBackgroundImage", "效率", "提取背景原图", Shift | 191, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent1", "颜色", "着色 1", 49, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent2", "颜色", "着色 2", 50, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent3", "颜色", "着色 3", 51, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent4", "颜色", "着色 4", 52, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent5", "颜色", "着色 5", 53, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.accent6", "颜色", "着色 6", 54, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.dark1", "颜色", "深色 1", 55, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.light1", "颜色", "浅色 1", 56, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.dark2", "颜色", "深色 2", 57, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFill.light2", "颜色", "浅色 2", 48, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent1", "颜色", "着色 1 明暗", Control | 49, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent2", "颜色", "着色 2 明暗", Control | 50, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent3", "颜色", "着色 3 明暗", Control | 51, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent4", "颜色", "着色 4 明暗", Control | 52, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent5", "颜色", "着色 5 明暗", Control | 53, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.accent6", "颜色", "着色 6 明暗", Control | 54, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.dark1", "颜色", "深色 1 明暗", Control | 55, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.light1", "颜色", "浅色 1 明暗", Control | 56, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.dark2", "颜色", "深色 2 明暗", Control | 57, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.themeFillCycle.light2", "颜色", "浅色 2 明暗", Control | 48, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.left", "对齐", "左对齐", 65, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.right", "对齐", "右对齐", 68, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.top", "对齐", "上对齐", 87, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.bottom", "对齐", "下对齐", 83, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.centerH", "对齐", "水平居中", 72, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("align.centerV", "对齐", "垂直居中", 86, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("view.guidesToggle", "视图", "参考线开关", Alt | 81, policy: ShortcutTextInputPolicy.TextEditingAllowed),
            E("distribute.horizontal", "分布", "横向分布", Shift | 72, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("distribute.vertical", "分布", "纵向分布", 0x10004 | 86, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("layer.toBack", "图层", "置于底层", 219, true, 70, ShortcutTextInputPolicy.CanvasOnly),
            E("layer.toFront", "图层", "置于顶层", 221, true, 70, ShortcutTextInputPolicy.CanvasOnly),
            E("layer.backward", "图层", "下移一层", Control | 219, true, 70, ShortcutTextInputPolicy.CanvasOnly),
            E("layer.forward", "图层", "上移一层", Control | 221, true, 70, ShortcutTextInputPolicy.CanvasOnly),
            E("edit.pastePlainText", "编辑/剪贴板", "纯文本粘贴", Alt | 84, policy: ShortcutTextInputPolicy.TextEditingAllowed),
            E("duplicate.inPlace", "复制", "原位复制", 0x30004 | 68, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("scale.k", "缩放", "无界缩放圆环", 0, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.objectPane", "格式", "对象属性面板", 81, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.objectPaneCycle", "格式", "属性大类切换", Shift | 81, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.textWrapToggle", "格式", "自动换行", 69, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.copyStyle", "格式", "复制格式", 67, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.applyStyle", "格式", "应用格式", 0, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("format.clearFill", "格式", "无填充", 88, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("view.masterToggle", "视图", "母版 / 普通视图切换", 77, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("transform.flipHorizontal", "变换", "水平翻转", Alt | 72, policy: ShortcutTextInputPolicy.CanvasOnly),
            E("transform.flipVertical", "变换", "垂直翻转", Alt | 86, policy: ShortcutTextInputPolicy.CanvasOnly)
        };

        /// <summary>
        /// Short factory that keeps the table readable. Repeat defaults to false and interval to 80
        /// whenever an entry omits them, and all arguments are passed to ShortcutCatalogEntry
        /// unchanged.
        /// </summary>
        private static ShortcutCatalogEntry E(
            string id,
            string category,
            string name,
            int keyData,
            bool repeat = false,
            int interval = 80,
            ShortcutTextInputPolicy policy = ShortcutTextInputPolicy.CanvasOnly)
        {
            return new ShortcutCatalogEntry(id, category, name, keyData, repeat, interval, policy);
        }

        /// <summary>
        /// Searches the whole table linearly with ordinal, case-insensitive comparison, so
        /// "Tool.Rectangle" finds the tool.rectangle entry. A null or unknown id finds nothing:
        /// entry is set to null and the result is false, so callers must check the return value
        /// before using entry.
        /// </summary>
        public static bool TryGet(string id, out ShortcutCatalogEntry entry)
        {
            foreach (ShortcutCatalogEntry candidate in EntriesInternal)
            {
                if (string.Equals(candidate.Id, id, System.StringComparison.OrdinalIgnoreCase))
                {
                    entry = candidate;
                    return true;
                }
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// True only when the id exists and its entry is marked TextEditingAllowed, so an unknown
        /// id counts as canvas-only. For example, edit.pastePlainText yields true and
        /// tool.rectangle yields false.
        /// </summary>
        public static bool AllowsTextEditing(string id)
        {
            ShortcutCatalogEntry entry;
            return TryGet(id, out entry)
                && entry.TextInputPolicy == ShortcutTextInputPolicy.TextEditingAllowed;
        }

        /// <summary>
        /// An unknown id is refused before the host is considered. For a known id the answer
        /// depends only on the host kind, so every catalog entry may be intercepted in PowerPoint
        /// and none in an Unknown host.
        /// </summary>
        public static bool CanInterceptInHost(string id, PresentationHostKind hostKind)
        {
            ShortcutCatalogEntry entry;
            if (!TryGet(id, out entry))
            {
                return false;
            }

            return hostKind == PresentationHostKind.PowerPoint;
        }
    }
}
