/*
 * Declares the fixed table of keyboard shortcuts: their ids, categories, display names, default
 * key data, repeat behaviour and whether they may fire while text is being edited. Default key
 * data uses the Windows Forms Keys layout, with modifier flags ORed above the key code. Lookups
 * find entries by id without regard to case. Hosts are then checked separately, and only
 * PowerPoint passes. Other shortcut code can read default bindings and policies from here by id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AlvoMex.Presentation;

namespace AlvoMex.Shortcuts
{
    /// <summary>
    /// Immutable description of one shortcut. The constructor copies its arguments without checking
    /// them.
    /// </summary>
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
        public int DefaultKeyData { get; private set; }
        public bool RepeatWhileHeld { get; private set; }
        public int RepeatIntervalMs { get; private set; }
        public ShortcutTextInputPolicy TextInputPolicy { get; private set; }
    }

    public static class ShortcutCatalog
    {
        /// <summary>
        /// These match the Keys.Shift, Keys.Control and Keys.Alt flag values. For example, Control
        /// | Shift | Keys.D is 0x20000 | 0x10000 | 0x44 = 0x30044.
        /// </summary>
        private const int Shift = 0x00010000;
        private const int Control = 0x00020000;
        private const int Alt = 0x00040000;

        /// <summary>
        /// Table order is the order Entries returns. The two entries with Keys.None have default
        /// key data 0, which means no default key. Apart from those two, no two entries share a
        /// default key data value. The layer entries repeat while held every 70 ms, and the rest do
        /// not repeat. Four entries allow text editing; every other entry is CanvasOnly.
        /// </summary>
        private static readonly ShortcutCatalogEntry[] EntriesInternal =
        {
            E("ui.cursorRadialPanel", "界面", "打开圆盘", (int)Keys.Tab, false, 80, ShortcutTextInputPolicy.TextEditingAllowed),
            E("tool.rectangle", "工具", "矩形", (int)Keys.R),
            E("tool.oval", "工具", "椭圆", (int)Keys.O),
            E("tool.line", "工具", "直线", (int)Keys.L),
            E("tool.arrowLine", "工具", "箭头线", Shift | (int)Keys.L),
            E("tool.textBox", "工具", "文本框", (int)Keys.T),
            E("tool.fillEyedropper", "工具", "填充取色", (int)Keys.I),
            E("tool.textEyedropper", "工具", "文本取色", Alt | (int)Keys.I, false, 80, ShortcutTextInputPolicy.TextEditingAllowed),
            E("efficiency.similarSelect", "效率", "相似选中", (int)Keys.F),
            E("efficiency.imageStamp", "效率", "高清页面快照", (int)Keys.P),
            E("efficiency.copyOriginalImage", "效率", "复制原图", (int)Keys.OemQuestion),
            E("efficiency.copyBackgroundImage", "效率", "提取背景原图", Shift | (int)Keys.OemQuestion),
            E("align.left", "对齐", "左对齐", (int)Keys.A),
            E("align.right", "对齐", "右对齐", (int)Keys.D),
            E("align.top", "对齐", "上对齐", (int)Keys.W),
            E("align.bottom", "对齐", "下对齐", (int)Keys.S),
            E("align.centerH", "对齐", "水平居中", (int)Keys.H),
            E("align.centerV", "对齐", "垂直居中", (int)Keys.V),
            E("view.guidesToggle", "视图", "参考线开关", Alt | (int)Keys.Q, false, 80, ShortcutTextInputPolicy.TextEditingAllowed),
            E("distribute.horizontal", "分布", "横向分布", Shift | (int)Keys.H),
            E("distribute.vertical", "分布", "纵向分布", Shift | (int)Keys.V),
            E("layer.toBack", "图层", "置于底层", (int)Keys.OemOpenBrackets, true, 70),
            E("layer.toFront", "图层", "置于顶层", (int)Keys.OemCloseBrackets, true, 70),
            E("layer.backward", "图层", "下移一层", Control | (int)Keys.OemOpenBrackets, true, 70),
            E("layer.forward", "图层", "上移一层", Control | (int)Keys.OemCloseBrackets, true, 70),
            E("edit.pastePlainText", "编辑/剪贴板", "纯文本粘贴", Alt | (int)Keys.T, false, 80, ShortcutTextInputPolicy.TextEditingAllowed),
            E("duplicate.inPlace", "复制", "原位复制", Control | Shift | (int)Keys.D),
            E("scale.k", "缩放", "无界缩放圆环", (int)Keys.None),
            E("format.objectPane", "格式", "对象属性面板", (int)Keys.Q),
            E("format.objectPaneCycle", "格式", "属性大类切换", Shift | (int)Keys.Q),
            E("format.textWrapToggle", "格式", "自动换行", (int)Keys.E),
            E("format.copyStyle", "格式", "复制格式", (int)Keys.C),
            E("format.applyStyle", "格式", "应用格式", (int)Keys.None),
            E("format.clearFill", "格式", "无填充", (int)Keys.X),
            E("view.masterToggle", "视图", "母版 / 普通视图切换", (int)Keys.M),
            E("transform.flipHorizontal", "变换", "水平翻转", Alt | (int)Keys.H),
            E("transform.flipVertical", "变换", "垂直翻转", Alt | (int)Keys.V)
        };

        public static IReadOnlyList<ShortcutCatalogEntry> Entries { get { return EntriesInternal; } }

        /// <summary>
        /// Linear scan that returns the first case-insensitive id match. A null or unknown id
        /// returns false with a null entry.
        /// </summary>
        public static bool TryGet(string id, out ShortcutCatalogEntry entry)
        {
            foreach (ShortcutCatalogEntry candidate in EntriesInternal)
            {
                if (string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    entry = candidate;
                    return true;
                }
            }

            entry = null;
            return false;
        }

        /// <summary>
        /// Unknown ids return false, so they are treated as canvas-only.
        /// </summary>
        public static bool AllowsTextEditing(string id)
        {
            ShortcutCatalogEntry entry;
            return TryGet(id, out entry) && entry.TextInputPolicy == ShortcutTextInputPolicy.TextEditingAllowed;
        }

        // Every shortcut currently supports PowerPoint slide actions. This central
        // check deliberately avoids a chain of host switches at call sites.
        public static bool CanInterceptInHost(string id, PresentationHostKind hostKind)
        {
            // An unknown id is rejected for every host, including PowerPoint. A known id depends
            // only on the host kind.
            ShortcutCatalogEntry entry;
            if (!TryGet(id, out entry))
                return false;

            return hostKind == PresentationHostKind.PowerPoint;
        }

        /// <summary>
        /// Short factory used to keep the table rows compact. Its defaults match the constructor's
        /// defaults.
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
    }
}
