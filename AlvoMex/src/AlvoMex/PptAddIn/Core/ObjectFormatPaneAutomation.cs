/*
 * Drives the native format pane through UI Automation. Each public entry point rebuilds a
 * FormatPaneContext by scanning the PowerPoint window for a pane with a format caption or id, and
 * for the major category tabs right of the window's middle. It then derives a search rectangle
 * from the tabs' positions. Switching category selects a tab through SelectionItem, Invoke or
 * Toggle, sleeps briefly, then reruns section expansion, which rescans the rectangle for collapsed
 * headers and expands them in up to four passes. Every UIA call is wrapped, so failures become
 * false or skipped elements rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using Condition = System.Windows.Automation.Condition;

namespace AlvoMex.PptAddIn.Core
{
    /// <summary>
    /// 额外能力：在右侧格式面板中展开当前主分类下的子章节。
    /// 仅操作已经存在的 UI 控件；不读取库、不创建对象、不修改任何 Shape/坐标/属性。
    /// 调用方必须保证原生 PowerPoint 格式面板已显示。
    /// </summary>
    internal static class ObjectFormatPaneAutomation
    {
        /// <summary>
        /// Expanding a section can reveal more collapsed headers, so the scan repeats; this caps it
        /// at four rounds even if every round keeps finding new sections.
        /// </summary>
        private const int MaxExpansionPasses = 4;
        /// <summary>
        /// Context creation is tried up to three times, sleeping only between attempts, so at most
        /// 200 ms is spent waiting before giving up.
        /// </summary>
        private const int MaxContextAttempts = 3;
        private const int ContextRetryDelayMs = 100;

        /// <summary>
        /// Returns false only when no context can be built; otherwise it returns true even if
        /// nothing expanded, and expandedCount sums the successful expansions over all passes. The
        /// context is built once, so its region bounds stay fixed while sections expand.
        /// </summary>
        internal static bool TryExpandCurrentCategory(IntPtr powerPointWindow, out int expandedCount)
        {
            expandedCount = 0;
            if (!TryCreateContextWithRetry(powerPointWindow, out FormatPaneContext context)) return false;

            for (int pass = 0; pass < MaxExpansionPasses; pass++)
            {
                // Rescanned on each pass because an expansion may change which headers are present
                // and which are collapsed.
                List<AutomationElement> collapsed = FindCollapsedSections(context);
                if (collapsed.Count == 0) break;
                int thisPass = 0;
                foreach (AutomationElement element in collapsed)
                {
                    if (TryExpandSection(element)) thisPass++;
                }
                expandedCount += thisPass;
                // If every element in a pass refused to expand, the next pass would find the same
                // list, so the loop stops.
                if (thisPass == 0) break;
            }
            return true;
        }

        /// <summary>
        /// Prefers the fill-and-line tab (index 0) and otherwise takes the lowest-indexed tab
        /// found, since categories arrive sorted by index. selectedIndex stays -1 on failure, and a
        /// failed expansion after a successful select still returns true.
        /// </summary>
        internal static bool TrySelectFirstCategory(IntPtr powerPointWindow, out int selectedIndex, out int expandedCount)
        {
            selectedIndex = -1;
            expandedCount = 0;
            if (!TryCreateContextWithRetry(powerPointWindow, out FormatPaneContext context)) return false;

            var first = FindCategoryElement(context.MajorCategories, ObjectFormatPaneAutomationPolicy.FillAndLineCategory)
                ?? context.MajorCategories.FirstOrDefault();
            if (first == null || !TryInvoke(first.Element)) return false;

            selectedIndex = first.CategoryIndex;
            // Gives the pane 80 ms to switch content; the expansion call then builds its own fresh
            // context.
            Thread.Sleep(80);
            TryExpandCurrentCategory(powerPointWindow, out expandedCount);
            return true;
        }

        /// <summary>
        /// Moves to the tab after the currently selected one, wrapping around. If no tab reports
        /// selection, fallbackIndex stands in for the current one, and if the requested tab is
        /// absent, the next present index is used.
        /// </summary>
        internal static bool TryCycleCategory(
            IntPtr powerPointWindow,
            int fallbackIndex,
            out int selectedIndex,
            out int expandedCount)
        {
            selectedIndex = -1;
            expandedCount = 0;
            if (!TryCreateContextWithRetry(powerPointWindow, out FormatPaneContext context)) return false;

            // Example: with tab 2 selected the request is (2+1)%3 = 0; with none selected and
            // fallbackIndex 1 it is 2; if both are unusable it is 0.
            int requestedIndex = ObjectFormatPaneAutomationPolicy.GetNextCategoryIndex(
                ReadSelectedCategoryIndex(context.MajorCategories), fallbackIndex);
            MajorCategoryElement target = FindNextAvailableCategory(context.MajorCategories, requestedIndex);
            if (target == null || !TryInvoke(target.Element)) return false;

            selectedIndex = target.CategoryIndex;
            Thread.Sleep(80);
            TryExpandCurrentCategory(powerPointWindow, out expandedCount);
            return true;
        }

        /// <summary>
        /// Locates the pane and its category tabs and derives the rectangle in which section
        /// headers are searched. Any UIA exception yields false with context left null.
        /// </summary>
        private static bool TryCreateContext(IntPtr powerPointWindow, out FormatPaneContext context)
        {
            context = null;
            if (powerPointWindow == IntPtr.Zero) return false;
            try
            {
                AutomationElement root = AutomationElement.FromHandle(powerPointWindow);
                if (root == null) return false;

                Rect rootBounds = root.Current.BoundingRectangle;
                AutomationElement pane = FindNamedPane(root, rootBounds);
                AutomationElement searchRoot = pane ?? root;
                // When a named pane exists, its subtree is searched first. If no tabs are found
                // there, the whole window is searched, while searchRoot remains the pane.
                List<MajorCategoryElement> categories = FindMajorCategories(searchRoot, rootBounds);
                if (categories.Count == 0 && pane != null)
                {
                    categories = FindMajorCategories(root, rootBounds);
                }
                if (categories.Count == 0) return false;

                // The leftmost tab edge marks the pane's left side. If no tab bounds can be read,
                // the point at 58% of the window width is used, e.g. 580 for a window at x=0 that
                // is 1000 wide.
                double leftEdge = categories.Select(item => SafeLeft(item.Element))
                    .Where(value => !double.IsNaN(value))
                    .DefaultIfEmpty(double.NaN)
                    .Min();
                if (double.IsNaN(leftEdge)) leftEdge = rootBounds.Left + rootBounds.Width * 0.58;

                // Headers must lie below the lowest tab bottom; if no bottom can be read, 100
                // units below the window top is used.
                double contentTop = categories.Select(item => SafeBottom(item.Element))
                    .Where(value => !double.IsNaN(value))
                    .DefaultIfEmpty(double.NaN)
                    .Max();
                if (double.IsNaN(contentTop)) contentTop = rootBounds.Top + 100;

                // regionLeft reaches 48 units left of the tabs but never past the window edge, so
                // tabs at 700 give 652. The extra 2 units on contentTop keep the tab row itself
                // out of the header search.
                context = new FormatPaneContext(
                    searchRoot: searchRoot,
                    regionRight: rootBounds.Right,
                    regionLeft: Math.Max(rootBounds.Left, leftEdge - 48),
                    contentTop: contentTop + 2,
                    majorCategories: categories);
                return true;
            }
            catch
            {
            }
            return false;
        }

        private static bool TryCreateContextWithRetry(IntPtr powerPointWindow, out FormatPaneContext context)
        {
            for (int attempt = 0; attempt < MaxContextAttempts; attempt++)
            {
                if (TryCreateContext(powerPointWindow, out context)) return true;
                if (attempt + 1 < MaxContextAttempts) Thread.Sleep(ContextRetryDelayMs);
            }

            context = null;
            return false;
        }

        /// <summary>
        /// Scans all descendants in tree order and returns the first pane, group or custom element
        /// that passes every check. Its caption or automation id must mark it as a format pane, and
        /// it must be on-screen. Its right edge must pass 72% of the window width, its top must sit
        /// at least 70 units below the window top, and it must be at least 150 tall. Returns null
        /// if none qualifies or the scan throws.
        /// </summary>
        private static AutomationElement FindNamedPane(AutomationElement root, Rect rootBounds)
        {
            try
            {
                AutomationElementCollection all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                for (int i = 0; i < all.Count; i++)
                {
                    AutomationElement element = all[i];
                    // Per-element errors are swallowed, so one stale element does not abort the
                    // scan.
                    try
                    {
                        ControlType type = element.Current.ControlType;
                        if (type != ControlType.Pane && type != ControlType.Group && type != ControlType.Custom) continue;

                        string name = element.Current.Name ?? string.Empty;
                        string automationId = element.Current.AutomationId ?? string.Empty;
                        bool nameMatches = ObjectFormatPaneAutomationPolicy.IsFormatPaneCaption(name);
                        bool idMatches = automationId.IndexOf("formatpane", StringComparison.OrdinalIgnoreCase) >= 0
                            || automationId.IndexOf("formattingpane", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!nameMatches && !idMatches) continue;

                        Rect bounds = element.Current.BoundingRectangle;
                        if (bounds.IsEmpty || element.Current.IsOffscreen) continue;
                        if (bounds.Right < rootBounds.Left + rootBounds.Width * 0.72) continue;
                        if (bounds.Top < rootBounds.Top + 70) continue;
                        if (bounds.Height < 150) continue;

                        return element;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Collects on-screen elements whose captions map to a category index, that start in the
        /// right 48% of frameBounds and at least 70 units below its top. Only the first element per
        /// index in tree order is kept. The result is sorted by index, so lookups and the
        /// first-category fallback see 0, 1, 2 in order.
        /// </summary>
        private static List<MajorCategoryElement> FindMajorCategories(AutomationElement root, Rect frameBounds)
        {
            List<MajorCategoryElement> results = new List<MajorCategoryElement>();
            try
            {
                AutomationElementCollection all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                for (int i = 0; i < all.Count; i++)
                {
                    AutomationElement element = all[i];
                    try
                    {
                        if (!ObjectFormatPaneAutomationPolicy.TryGetMajorCategoryIndex(
                            element.Current.Name, out int categoryIndex)) continue;
                        if (element.Current.IsOffscreen) continue;

                        Rect bounds = element.Current.BoundingRectangle;
                        if (bounds.IsEmpty) continue;
                        if (bounds.Left < frameBounds.Left + frameBounds.Width * 0.52) continue;
                        if (bounds.Top < frameBounds.Top + 70) continue;
                        if (results.Any(item => item.CategoryIndex == categoryIndex)) continue;
                        results.Add(new MajorCategoryElement(categoryIndex, element));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return results.OrderBy(item => item.CategoryIndex).ToList();
        }

        /// <summary>
        /// Finds candidate section headers: on-screen groups, buttons, headers, tree items or
        /// custom elements. Each must sit inside the context rectangle (with 4 units of slack on
        /// the right) and below the tab row, be 18 to 60 tall, and be at least 62% of the region
        /// width but no less than 140. Tabs are excluded by caption, so they are never toggled.
        /// Only elements reporting a collapsed state are returned.
        /// </summary>
        private static List<AutomationElement> FindCollapsedSections(FormatPaneContext context)
        {
            var results = new List<AutomationElement>();
            try
            {
                AutomationElementCollection all = context.SearchRoot.FindAll(TreeScope.Descendants, Condition.TrueCondition);
                for (int i = 0; i < all.Count; i++)
                {
                    AutomationElement element = all[i];
                    try
                    {
                        if (element.Current.IsOffscreen) continue;
                        if (ObjectFormatPaneAutomationPolicy.TryGetMajorCategoryIndex(element.Current.Name, out int _)) continue;

                        ControlType type = element.Current.ControlType;
                        if (type != ControlType.Group && type != ControlType.Button &&
                            type != ControlType.Header && type != ControlType.TreeItem &&
                            type != ControlType.Custom) continue;

                        Rect bounds = element.Current.BoundingRectangle;
                        if (bounds.IsEmpty) continue;
                        if (bounds.Left < context.RegionLeft || bounds.Right > context.RegionRight + 4) continue;
                        if (bounds.Top < context.ContentTop) continue;
                        double regionWidth = context.RegionRight - context.RegionLeft;
                        // Example: a region from 652 to 1000 is 348 wide, so headers must be at
                        // least 215.76 wide; a region narrower than about 226 falls back to the
                        // 140 floor.
                        double minSectionWidth = Math.Max(140, regionWidth * 0.62);
                        if (bounds.Width < minSectionWidth) continue;
                        if (bounds.Height < 18 || bounds.Height > 60) continue;

                        if (IsCollapsedSection(element)) results.Add(element);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// An element counts as collapsed when its ExpandCollapse state is Collapsed, or else when
        /// its Toggle state is Off. An element whose ExpandCollapse state is not collapsed still
        /// has its Toggle state checked.
        /// </summary>
        private static bool IsCollapsedSection(AutomationElement element)
        {
            try
            {
                object expandPatternObject;
                if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out expandPatternObject))
                {
                    ExpandCollapsePattern pattern = (ExpandCollapsePattern)expandPatternObject;
                    if (pattern.Current.ExpandCollapseState == ExpandCollapseState.Collapsed) return true;
                }

                object togglePatternObject;
                if (element.TryGetCurrentPattern(TogglePattern.Pattern, out togglePatternObject))
                {
                    TogglePattern pattern = (TogglePattern)togglePatternObject;
                    if (pattern.Current.ToggleState == ToggleState.Off) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// ExpandCollapse takes precedence here: if that pattern exists and is not collapsed,
        /// Toggle is never tried. Returns true once the expand or toggle call is issued, without
        /// rereading the state.
        /// </summary>
        private static bool TryExpandSection(AutomationElement element)
        {
            try
            {
                object expandPatternObject;
                if (element.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out expandPatternObject))
                {
                    ExpandCollapsePattern pattern = (ExpandCollapsePattern)expandPatternObject;
                    if (pattern.Current.ExpandCollapseState != ExpandCollapseState.Collapsed) return false;
                    pattern.Expand();
                    return true;
                }

                object togglePatternObject;
                if (element.TryGetCurrentPattern(TogglePattern.Pattern, out togglePatternObject))
                {
                    TogglePattern pattern = (TogglePattern)togglePatternObject;
                    if (pattern.Current.ToggleState != ToggleState.Off) return false;
                    pattern.Toggle();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first tab, in index order, whose SelectionItem reports selected
        /// or whose Toggle state is On. Returns -1 when none does, which GetNextCategoryIndex
        /// treats as unsupported.
        /// </summary>
        private static int ReadSelectedCategoryIndex(IEnumerable<MajorCategoryElement> categories)
        {
            foreach (MajorCategoryElement category in categories)
            {
                try
                {
                    object selectionPatternObject;
                    if (category.Element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out selectionPatternObject))
                    {
                        var pattern = (SelectionItemPattern)selectionPatternObject;
                        if (pattern.Current.IsSelected) return category.CategoryIndex;
                    }

                    object togglePatternObject;
                    if (category.Element.TryGetCurrentPattern(TogglePattern.Pattern, out togglePatternObject))
                    {
                        var pattern = (TogglePattern)togglePatternObject;
                        if (pattern.Current.ToggleState == ToggleState.On) return category.CategoryIndex;
                    }
                }
                catch
                {
                }
            }
            return -1;
        }

        private static MajorCategoryElement FindCategoryElement(
            IEnumerable<MajorCategoryElement> categories,
            int categoryIndex)
        {
            return categories.FirstOrDefault(item => item.CategoryIndex == categoryIndex);
        }

        /// <summary>
        /// Walks forward from requestedIndex, wrapping modulo CategoryCount, and returns the first
        /// index that has a tab. Example: requesting 1 with tabs 0 and 2 checks 1, then returns 2.
        /// Returns null only when no tabs exist.
        /// </summary>
        private static MajorCategoryElement FindNextAvailableCategory(
            IReadOnlyCollection<MajorCategoryElement> categories,
            int requestedIndex)
        {
            for (int step = 0; step < ObjectFormatPaneAutomationPolicy.CategoryCount; step++)
            {
                int candidateIndex = (requestedIndex + step) % ObjectFormatPaneAutomationPolicy.CategoryCount;
                MajorCategoryElement category = FindCategoryElement(categories, candidateIndex);
                if (category != null) return category;
            }
            return null;
        }

        /// <summary>
        /// Activates a tab through the first pattern it supports, in the order SelectionItem,
        /// Invoke, Toggle. True means the call was issued, not that the pane changed.
        /// </summary>
        private static bool TryInvoke(AutomationElement element)
        {
            try
            {
                object selectionPatternObject;
                if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out selectionPatternObject))
                {
                    ((SelectionItemPattern)selectionPatternObject).Select();
                    return true;
                }

                object invokePatternObject;
                if (element.TryGetCurrentPattern(InvokePattern.Pattern, out invokePatternObject))
                {
                    ((InvokePattern)invokePatternObject).Invoke();
                    return true;
                }

                object togglePatternObject;
                if (element.TryGetCurrentPattern(TogglePattern.Pattern, out togglePatternObject))
                {
                    ((TogglePattern)togglePatternObject).Toggle();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returning NaN on failure lets TryCreateContext filter out unreadable bounds before
        /// taking the minimum or maximum.
        /// </summary>
        private static double SafeLeft(AutomationElement element)
        {
            try
            {
                return element.Current.BoundingRectangle.Left;
            }
            catch
            {
                return double.NaN;
            }
        }

        private static double SafeBottom(AutomationElement element)
        {
            try
            {
                return element.Current.BoundingRectangle.Bottom;
            }
            catch
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// Result of the pane lookup: SearchRoot is the subtree scanned for headers, and the three
        /// coordinates, in UIA screen units, bound the header search area.
        /// </summary>
        private sealed class FormatPaneContext
        {
            internal FormatPaneContext(
                AutomationElement searchRoot,
                double regionRight,
                double regionLeft,
                double contentTop,
                List<MajorCategoryElement> majorCategories)
            {
                SearchRoot = searchRoot;
                RegionRight = regionRight;
                RegionLeft = regionLeft;
                ContentTop = contentTop;
                MajorCategories = majorCategories;
            }

            internal AutomationElement SearchRoot { get; }
            internal double RegionRight { get; }
            internal double RegionLeft { get; }
            internal double ContentTop { get; }
            internal List<MajorCategoryElement> MajorCategories { get; }
        }

        /// <summary>
        /// Pairs a policy category index with the UI element that carries that caption.
        /// </summary>
        private sealed class MajorCategoryElement
        {
            internal MajorCategoryElement(int categoryIndex, AutomationElement element)
            {
                CategoryIndex = categoryIndex;
                Element = element;
            }

            internal int CategoryIndex { get; }
            internal AutomationElement Element { get; }
        }
    }
}
