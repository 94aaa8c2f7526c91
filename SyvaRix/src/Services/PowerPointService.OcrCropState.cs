/*
 * Fault-tolerant readers for COM properties used by the OCR code. ReadOcrCropState copies the four
 * PictureFormat crop values onto a PptOcrImageSource and sets HasCrop when any of them exceeds
 * 0.01 in magnitude. The TryRead helpers run a delegate and return 0 or an empty string if it
 * throws.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static void ReadOcrCropState(dynamic shape, PptOcrImageSource source)
    {
        // Each side is read on its own, so one failing property leaves only that side at the value
        // it already had.
        try { source.CropLeft = Convert.ToDouble(shape.PictureFormat.CropLeft); } catch { }
        try { source.CropRight = Convert.ToDouble(shape.PictureFormat.CropRight); } catch { }
        try { source.CropTop = Convert.ToDouble(shape.PictureFormat.CropTop); } catch { }
        try { source.CropBottom = Convert.ToDouble(shape.PictureFormat.CropBottom); } catch { }
        // Example: a crop of 0.005 on every side leaves HasCrop false, while 0.02 on any one side
        // sets it.
        source.HasCrop = Math.Abs(source.CropLeft) > 0.01
            || Math.Abs(source.CropRight) > 0.01
            || Math.Abs(source.CropTop) > 0.01
            || Math.Abs(source.CropBottom) > 0.01;
    }

    private static int TryReadInt(Func<int> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return 0;
        }
    }

    private static double TryReadDouble(Func<double> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return 0;
        }
    }

    private static string TryReadString(Func<string> read)
    {
        try
        {
            // A null result is turned into an empty string as well, so callers never receive null.
            return read() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
