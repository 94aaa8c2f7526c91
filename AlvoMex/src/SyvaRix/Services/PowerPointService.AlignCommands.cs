/*
 * Runs built-in Office ribbon commands by id, keeps a lock-guarded cache that maps tool names to
 * command ids, and aligns the selected shapes. The command path runs only when the host reports
 * the ExecuteMso capability. All cache reads and writes share the _nativeToolCommandSync lock. The
 * public Align methods pass a direction string to Align, which moves shapes relative to either the
 * slide or the selection's bounding box.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;
using AlvoMex.Presentation;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Returns false without calling Office when the host lacks ExecuteMso support, and turns
        /// any exception from the command into false, so a caller can try another route.
        /// </summary>
        private bool TryExecuteMso(string id)
        {
            if (!_host.Supports(PresentationHostCapabilities.ExecuteMso))
            {
                return false;
            }

            try
            {
                Application.CommandBars.ExecuteMso(id);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryGetCachedNativeToolCommand(string tool, out string commandId)
        {
            lock (_nativeToolCommandSync)
            {
                return _nativeToolCommandCache.TryGetValue(tool, out commandId);
            }
        }

        private void CacheNativeToolCommand(string tool, string commandId)
        {
            lock (_nativeToolCommandSync)
            {
                _nativeToolCommandCache[tool] = commandId;
            }
        }

        /// <summary>
        /// Removes the entry only while it still maps to this command id (ignoring case), so a
        /// different id cached later for the same tool is kept.
        /// </summary>
        private void ClearCachedNativeToolCommand(string tool, string commandId)
        {
            lock (_nativeToolCommandSync)
            {
                string cachedCommand;
                if (_nativeToolCommandCache.TryGetValue(tool, out cachedCommand) &&
                    string.Equals(cachedCommand, commandId, StringComparison.OrdinalIgnoreCase))
                {
                    _nativeToolCommandCache.Remove(tool);
                }
            }
        }

        public void AlignLeft() => Align("left");
        public void AlignRight() => Align("right");
        public void AlignTop() => Align("top");
        public void AlignBottom() => Align("bottom");
        public void AlignCenterH() => Align("centerH");
        public void AlignCenterV() => Align("centerV");

        private void Align(string type)
        {
            var shapes = GetSelectedShapes();
            if (shapes.Count == 0)
            {
                return;
            }

            double left;
            double top;
            double right;
            double bottom;
            double hCenter;
            double vCenter;
            // Slide bounds are used in Slide mode and also when only one shape is selected,
            // because a lone shape's own bounds would leave it where it is.
            if (CurrentAlignMode == AlignMode.Slide || shapes.Count < 2)
            {
                var slideSize = GetSlideSize();
                double slideWidth = slideSize.Item1;
                double slideHeight = slideSize.Item2;
                left = 0.0;
                top = 0.0;
                right = slideWidth;
                bottom = slideHeight;
                hCenter = slideWidth / 2;
                vCenter = slideHeight / 2;
            }
            else
            {
                // For shapes with Left 10 Width 20 and Left 50 Width 30, this gives left 10, right
                // 80 and hCenter 45.
                left = shapes.Min(s => (double)((dynamic)s).Left);
                top = shapes.Min(s => (double)((dynamic)s).Top);
                right = shapes.Max(s => (double)((dynamic)s).Left + (double)((dynamic)s).Width);
                bottom = shapes.Max(s => (double)((dynamic)s).Top + (double)((dynamic)s).Height);
                hCenter = (left + right) / 2;
                vCenter = (top + bottom) / 2;
            }

            // Each shape is moved on its own, and a failure on one is ignored so the rest still
            // move. A type string that matches no case leaves every shape unchanged.
            foreach (dynamic s in shapes)
            {
                try
                {
                    double w = s.Width;
                    double h = s.Height;
                    switch (type)
                    {
                        case "left": s.Left = left; break;
                        case "right": s.Left = right - w; break;
                        case "top": s.Top = top; break;
                        case "bottom": s.Top = bottom - h; break;
                        // With hCenter 45, a shape 20 wide gets Left 35, so its midpoint lands on
                        // 45.
                        case "centerH": s.Left = hCenter - w / 2; break;
                        case "centerV": s.Top = vCenter - h / 2; break;
                    }
                }
                catch { }
            }
        }
    }
}
