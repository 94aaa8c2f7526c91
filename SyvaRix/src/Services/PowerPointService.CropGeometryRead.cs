/*
 * Reads the eight position and size values of a PowerPoint picture crop object into a
 * PictureCropGeometry, and reports success only when every value converts and the geometry's own
 * IsValid check passes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyvaRix.Models;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static bool TryReadPictureCropGeometry(dynamic crop, out PictureCropGeometry geometry)
    {
        geometry = default;
        try
        {
            geometry = new PictureCropGeometry(
                Convert.ToDouble(crop.ShapeLeft),
                Convert.ToDouble(crop.ShapeTop),
                Convert.ToDouble(crop.ShapeWidth),
                Convert.ToDouble(crop.ShapeHeight),
                Convert.ToDouble(crop.PictureWidth),
                Convert.ToDouble(crop.PictureHeight),
                Convert.ToDouble(crop.PictureOffsetX),
                Convert.ToDouble(crop.PictureOffsetY));
            return geometry.IsValid;
        }
        catch
        {
            geometry = default;
            return false;
        }
    }
}
