/*
 * Aligns the selected shapes either to the slide's edges and centre or to the bounding box of the
 * whole selection, moving each shape only along one axis. It also holds helpers that run a
 * built-in command by its id when the host supports that. A dictionary maps tool names to command
 * ids, and every read or write of it goes through one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using AlvoMex.Presentation;
using SyvaRix.Models;

namespace SyvaRix.Services
{
    public sealed partial class PowerPointService
    {
        /// <summary>
        /// Returns false without trying when the host lacks the capability, and turns any exception
        /// from the command into false, so callers can branch on the result instead of catching.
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
                // When the tool is absent, commandId holds the default value; the null-forgiving
                // operator only silences the compiler.
                return _nativeToolCommandCache.TryGetValue(tool, out commandId!);
            }
        }

        private void CacheNativeToolCommand(string tool, string commandId)
        {
            lock (_nativeToolCommandSync)
            {
                _nativeToolCommandCache[tool] = commandId;
            }
        }

        private void ClearCachedNativeToolCommand(string tool, string commandId)
        {
            lock (_nativeToolCommandSync)
            {
                // The entry is removed only while it still maps to this id (compared ignoring
                // case), so a different id cached later for the same tool survives.
                if (_nativeToolCommandCache.TryGetValue(tool, out var cached) &&
                    string.Equals(cached, commandId, StringComparison.OrdinalIgnoreCase))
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

        /// <summary>
        /// Any type other than the six handled strings leaves every shape where it was.
        /// </summary>
        private void Align(string type)
        {
            var shapes = GetSelectedShapes();
            if (shapes.Count == 0) return;

            double minLeft, minTop, maxRight, maxBottom, centerX, centerY;

            // One shape always aligns to the slide, because its own bounding box equals the shape
            // and nothing would move.
            if (CurrentAlignMode == AlignMode.Slide || shapes.Count < 2)
            {
                // 整页模式: 以整个幻灯片为参考
                var (slideW, slideH) = GetSlideSize();
                minLeft = 0;
                minTop = 0;
                maxRight = slideW;
                maxBottom = slideH;
                centerX = slideW / 2;
                centerY = slideH / 2;
            }
            else
            {
                // 选定对象模式: 以选定对象为参考
                minLeft = shapes.Min(s => (double)s.Left);
                minTop = shapes.Min(s => (double)s.Top);
                maxRight = shapes.Max(s => (double)s.Left + (double)s.Width);
                maxBottom = shapes.Max(s => (double)s.Top + (double)s.Height);
                centerX = (minLeft + maxRight) / 2;
                centerY = (minTop + maxBottom) / 2;
            }

            foreach (var s in shapes)
            {
                // A failure on one shape is swallowed, so the remaining shapes are still aligned.
                try
                {
                    double width = s.Width;
                    double height = s.Height;

                    switch (type)
                    {
                        case "left":
                            s.Left = minLeft;
                            break;

                        case "right":
                            s.Left = maxRight - width;
                            break;

                        case "top":
                            s.Top = minTop;
                            break;

                        case "bottom":
                            s.Top = maxBottom - height;
                            break;

                        case "centerH":
                            s.Left = centerX - width / 2;
                            break;

                        case "centerV":
                            s.Top = centerY - height / 2;
                            break;
                    }
                }
                catch
                {
                }
            }
        }

}

}
