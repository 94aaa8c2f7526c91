/*
 * Helpers for intersecting shapes and measuring them through the PowerPoint COM object model.
 * TryMergeIntersect first calls MergeShapes on a shape range. If that throws, it selects the
 * range, runs the ShapesIntersect ribbon command and reads the result back from the window
 * selection through TryGetFirstSelectedShape. TryGetLastShape reads the final item of a slide's
 * Shapes collection. TryGetShapeBoundsUnion folds the per-shape bounds from TryGetShapeBounds into
 * one enclosing rectangle. Each helper turns COM failures into a false or null result instead of
 * throwing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Data;
using System.Drawing.Drawing2D;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq.Expressions;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using System;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using AppClipboard = System.Windows.Forms.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;
using MouseButtons = System.Windows.Forms.MouseButtons;
using HBITMAP = System.IntPtr;
using COLORREF = System.Int32;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private bool TryMergeIntersect(object range, object primary, out object merged)
    {
        // merged stays null on every failing path; the second attempt sets it only to whatever is
        // selected after the command runs.
        merged = null;
        try
        {
            // This is a late-bound call, so a missing member and a COM error both end up in the
            // empty catch, which lets the ribbon fallback run.
            merged = ((dynamic)range).MergeShapes(msoMergeIntersect, primary);
            return true;
        }
        catch
        {
        }

        // The fallback depends on the selection: the range must be selected before ExecuteMso, and
        // the intersect result is taken to be the first selected shape afterwards.
        try
        {
            ((dynamic)range).Select();
            Application.CommandBars.ExecuteMso("ShapesIntersect");
            merged = TryGetFirstSelectedShape();
            return merged != null;
        }
        catch
        {
            return false;
        }
    }

    private object TryGetFirstSelectedShape()
    {
        try
        {
            dynamic selection = Application.ActiveWindow.Selection;
            dynamic shapes = selection.ShapeRange;
            // An empty selection returns null instead of asking for Item(1) on an empty
            // collection.
            if (Convert.ToInt32(shapes.Count) < 1)
            {
                return null;
            }

            return shapes.Item(1);
        }
        catch
        {
            return null;
        }
    }

    private static object TryGetLastShape(object slide)
    {
        try
        {
            dynamic shapes = ((dynamic)slide).Shapes;
            int count = Convert.ToInt32(shapes.Count);
            if (count < 1)
            {
                return null;
            }

            // Shapes is 1-based, so Item(count) is the last entry; for example, a count of 4 reads
            // Item(4).
            return shapes.Item(count);
        }
        catch
        {
            return null;
        }
    }

    private static bool TryGetShapeBoundsUnion(IEnumerable<object> shapes, out double left, out double top, out double width, out double height)
    {
        // All outputs are zeroed so callers see 0 values when no shape yields bounds.
        left = top = width = height = 0f;
        bool has = false;
        double minLeft = 0f;
        double minTop = 0f;
        double maxRight = 0f;
        double maxBottom = 0f;

        foreach (var shape in shapes)
        {
            // Shapes whose bounds cannot be read are skipped rather than failing the whole union.
            if (!TryGetShapeBounds(shape, out double l, out double t, out double w, out double h))
            {
                continue;
            }

            double r = l + w;
            double b = t + h;
            // The first readable shape seeds the extremes; seeding with 0 instead would drag the
            // union toward the origin.
            if (!has)
            {
                minLeft = l;
                minTop = t;
                maxRight = r;
                maxBottom = b;
                has = true;
                continue;
            }

            minLeft = Math.Min(minLeft, l);
            minTop = Math.Min(minTop, t);
            maxRight = Math.Max(maxRight, r);
            maxBottom = Math.Max(maxBottom, b);
        }

        if (!has)
        {
            return false;
        }

        left = minLeft;
        top = minTop;
        // Example: shapes (10,20,30,40) and (50,5,10,10) as left, top, width, height give rights
        // 40 and 60 and bottoms 60 and 15, so the union is left 10, top 5, width 50, height 55. A
        // zero-size result is raised to 1.
        width = Math.Max(1f, maxRight - minLeft);
        height = Math.Max(1f, maxBottom - minTop);
        return true;
    }
}
