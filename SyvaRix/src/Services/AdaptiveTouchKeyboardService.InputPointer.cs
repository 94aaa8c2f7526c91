/*
 * Holds helpers used across the partial class: text-range lookup through TextRange2, conversions
 * between packed 0xRRGGBB numbers, hex strings, Color, and Office's RGB integers with red in the
 * low byte, and a relative pointer mover. Pointer interactions run Begin, then Move calls, then
 * End. Begin caches the target window and bounds and resets the sub-pixel remainders. Move
 * accumulates fractional deltas and keeps the cursor inside the bounds. End clears the cache.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using SyvaRix.Utilities;
using Forms = System.Windows.Forms;

namespace SyvaRix.Services
{
    internal sealed partial class AdaptiveTouchKeyboardService
    {
        /// <summary>
        /// Returns the TextRange2 of a text selection, or of the single selected shape when it has
        /// a text frame. Otherwise, for example with two shapes selected, it throws
        /// InvalidOperationException.
        /// </summary>
        private dynamic GetSelectedTextRange2()
        {
            dynamic selection = _ppt.Application.ActiveWindow.Selection;
            if (Convert.ToInt32(selection.Type) == SelectionText) return selection.TextRange2;
            if (Convert.ToInt32(selection.Type) == SelectionShapes)
            {
                dynamic shapes = selection.ShapeRange;
                if (Convert.ToInt32(shapes.Count) == 1)
                {
                    dynamic shape = shapes.Item(1);
                    if (Convert.ToInt32(shape.HasTextFrame) == MsoTrue) return shape.TextFrame2.TextRange;
                }
            }
            throw new InvalidOperationException("当前选择不包含可编辑文字");
        }

        private static Color PackedToColor(double value)
        {
            // The value is rounded and clamped to 0–0xFFFFFF, so a negative input becomes black.
            // The split keeps the top byte as red, so 0x123456 gives R 0x12, G 0x34 and B 0x56.
            int rgb = Math.Clamp((int)Math.Round(value), 0, 0xFFFFFF);
            return Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }

        private static int HexToPacked(string hex)
        {
            // Parses the hex digits left after a leading '#' is removed. A null or non-hex string
            // makes the parse throw, and the method then returns the fixed fallback value.
            try { return int.Parse(hex.TrimStart('#'), System.Globalization.NumberStyles.HexNumber); }
            catch { return 0x5EA1A1; }
        }

        private static Color HexToColor(string hex) => PackedToColor(HexToPacked(hex));
        /// <summary>
        /// Office keeps red in the low byte, so R 0x12, G 0x34 and B 0x56 give 0x563412.
        /// </summary>
        private static int ColorToOfficeRgb(Color color) => color.R | (color.G << 8) | (color.B << 16);
        private static double TryReadDouble(Func<double> reader, double fallback) { try { return reader(); } catch { return fallback; } }
        /// <summary>
        /// Reverses ColorToOfficeRgb by reading the low byte as red, so 0x563412 gives "#123456".
        /// </summary>
        private static string OfficeRgbToHex(int rgb) => $"#{rgb & 255:X2}{(rgb >> 8) & 255:X2}{(rgb >> 16) & 255:X2}";

        private string BeginInputPointerInteraction()
        {
            // On failure the out fields have already been reset to zero and default, and the
            // interaction stays inactive.
            if (!TryGetActivePptWindow(out _inputPointerWindowHandle, out _inputPointerBounds)) return "无法定位 PowerPoint 窗口";
            _inputPointerInteractionActive = true;
            _transientInteractionLastActivityUtc = DateTime.UtcNow;
            _inputPointerRemainderX = 0;
            _inputPointerRemainderY = 0;
            return "";
        }

        private string EndInputPointerInteraction()
        {
            _inputPointerInteractionActive = false;
            _inputPointerWindowHandle = IntPtr.Zero;
            _inputPointerBounds = default;
            _inputPointerRemainderX = 0;
            _inputPointerRemainderY = 0;
            return "";
        }

        /// <summary>
        /// Without an active interaction, the bounds are looked up on every call.
        /// </summary>
        private string MoveInputPointer(double deltaX, double deltaY)
        {
            Win32.WindowRect bounds = _inputPointerBounds;
            if (!_inputPointerInteractionActive && !TryGetActivePptWindow(out _, out bounds)) return "无法定位 PowerPoint 窗口";
            _transientInteractionLastActivityUtc = DateTime.UtcNow;
            Point point = Win32.GetCursorScreenPosition();
            // A cursor outside the bounds jumps to the window centre, and any carried fraction is
            // dropped.
            if (!Contains(bounds, point))
            {
                point = new Point((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
                _inputPointerRemainderX = 0;
                _inputPointerRemainderY = 0;
            }
            // Deltas are clamped to ±160 pixels, and the fraction left from the previous call is
            // added.
            double rawX = Math.Clamp(deltaX, -160, 160) + _inputPointerRemainderX;
            double rawY = Math.Clamp(deltaY, -160, 160) + _inputPointerRemainderY;
            // Truncation moves toward zero and keeps the rest as the new remainder. For example, a
            // remainder of 0.4 plus 2.7 moves 3 pixels and keeps about 0.1, while -1.5 moves -1
            // and keeps -0.5.
            int moveX = (int)Math.Truncate(rawX);
            int moveY = (int)Math.Truncate(rawY);
            _inputPointerRemainderX = rawX - moveX;
            _inputPointerRemainderY = rawY - moveY;
            // The position is clamped to the last pixel inside the window. Math.Max keeps the
            // range valid when the window width or height is zero.
            int nextX = Math.Clamp(point.X + moveX, bounds.Left, Math.Max(bounds.Left, bounds.Right - 1));
            int nextY = Math.Clamp(point.Y + moveY, bounds.Top, Math.Max(bounds.Top, bounds.Bottom - 1));
            Win32.SetCursorPos(nextX, nextY);
            return "";
        }
    }
}
