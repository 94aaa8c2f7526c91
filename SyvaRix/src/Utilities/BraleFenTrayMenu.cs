/*
 * Gives a WinForms tray context menu a fixed look: font, colours, no image or check margins, a
 * drop shadow, a custom renderer and DPI-scaled item sizes. Configure applies the styling once and
 * hooks Fit to the menu's Opening event, so item sizes are recomputed from the menu's current
 * DeviceDpi on every open as well as immediately. The nested Renderer paints a gradient
 * background, a one-pixel border, a rounded gradient highlight behind the hovered enabled item, a
 * centred separator line, and text colours chosen by tag and item state.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using AlvoMex.Shared;

namespace SyvaRix.Utilities;

internal static class BraleFenTrayMenu
{
    internal static void Configure(ContextMenuStrip menu)
    {
        menu.Font = BraleFenTypography.Create(10f);
        menu.BackColor = Color.FromArgb(248, 249, 254);
        menu.ForeColor = BraleFenPalette.Ink;
        menu.ShowImageMargin = false;
        menu.ShowCheckMargin = false;
        menu.DropShadowEnabled = true;
        menu.Renderer = new Renderer();
        // Refitting on each open picks up DPI changes and items added after Configure; the direct
        // call below sizes the items for the first show.
        menu.Opening += (_, _) => Fit(menu);
        Fit(menu);
    }

    internal static void Fit(ContextMenuStrip menu)
    {
        // Sizes are designed at 96 DPI; at 144 DPI scale is 1.5, so a 264 by 40 item becomes 396
        // by 60 and the padding of 8 becomes 12.
        var scale = (float)menu.DeviceDpi / 96f;
        int Scale(int value) => (int)Math.Round(value * scale);
        menu.Padding = new Padding(Scale(8));
        foreach (ToolStripItem item in menu.Items)
        {
            item.AutoSize = false;
            // Separators get 12 units of height, items tagged "caption" get 26, and every other
            // item gets 40; AutoSize is switched off just above so these fixed sizes are kept.
            item.Size = new Size(Scale(264), Scale(item is ToolStripSeparator ? 12 : Equals(item.Tag, "caption") ? 26 : 40));
            item.Padding = new Padding(Scale(12), 0, Scale(12), 0);
            item.Margin = Padding.Empty;
        }
    }

    private sealed class Renderer : ToolStripProfessionalRenderer
    {
        internal Renderer()
        {
            RoundedEdges = false;
        }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            using var brush = new LinearGradientBrush(e.ToolStrip.ClientRectangle, Color.FromArgb(253, 254, 255), Color.FromArgb(241, 240, 251), 65f);
            e.Graphics.FillRectangle(brush, e.ToolStrip.ClientRectangle);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(216, 220, 237));
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled or unhovered items paint nothing here, so the strip's gradient background
            // shows through behind them.
            if (!e.Item.Enabled || !e.Item.Selected)
            {
                return;
            }

            var rect = new Rectangle(0, 1, e.Item.Width - 1, e.Item.Height - 2);
            // The radius is 8 scaled by DPI and never less than 4; at 96 DPI it is 8, giving
            // 16-pixel corner arcs. The rectangle is one pixel shorter at top and bottom than the
            // item.
            var radius = Math.Max(4, (int)(8 * e.ToolStrip.DeviceDpi / 96f));
            using var path = new GraphicsPath();
            var diameter = radius * 2;
            // Four quarter arcs, clockwise from the top-left corner, form the rounded highlight;
            // CloseFigure joins the last arc back to the first.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new LinearGradientBrush(rect, Color.FromArgb(92, 106, 210), Color.FromArgb(126, 99, 202), 20f);
            e.Graphics.FillPath(brush, path);
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // A "brand" tag takes precedence even over disabled or hovered state; otherwise
            // disabled items use the secondary ink, hovered items use white over the highlight,
            // and the rest use normal ink.
            e.TextColor = Equals(e.Item.Tag, "brand")
                ? Color.FromArgb(91, 91, 173)
                : !e.Item.Enabled
                    ? BraleFenPalette.InkSecondary
                    : e.Item.Selected
                        ? Color.White
                        : BraleFenPalette.Ink;
            // Text moves right by 6 scaled pixels and loses twice that from its width, keeping at
            // least 1 pixel so a narrow item never gets a zero or negative width.
            var leftInset = (int)(6 * e.ToolStrip.DeviceDpi / 96f);
            var rect = e.TextRectangle;
            e.TextRectangle = new Rectangle(rect.X + leftInset, rect.Y, Math.Max(1, rect.Width - leftInset * 2), rect.Height);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(222, 225, 240));
            var inset = (int)(12 * e.ToolStrip.DeviceDpi / 96f);
            // The line runs across the vertical middle of the separator, inset 12 scaled pixels
            // from each side.
            e.Graphics.DrawLine(pen, inset, e.Item.Height / 2, e.Item.Width - inset, e.Item.Height / 2);
        }

        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }
    }
}
