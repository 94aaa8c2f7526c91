/*
 * Crops a picture shape in place so its visible area fits a target rectangle, and refuses locked
 * or rotated shapes. It reads the current crop, computes the crop for the target and applies it,
 * then reads it back; if the values differ or a call throws, it reapplies the original crop and
 * returns false.
 */
using System;
using System.IO.Compression;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    internal static bool TryCropPictureToSlideInPlace(dynamic shape, double targetLeft, double targetTop, double targetWidth, double targetHeight)
    {
        try {
            // If Locked cannot be read, the exception is swallowed and the shape is treated as
            // unlocked.
            if (Convert.ToInt32(shape.Locked) != 0) return false;
        } catch {}
        if (!IsEffectivelyUnrotated(shape)) return false;
        dynamic? pictureFormat = null;
        dynamic? crop = null;
        PictureCropGeometry originalCropGeometry = new();
        // Set only after the original crop has been read, so the catch block never reapplies a
        // geometry it did not capture.
        bool cropGeometryAvailable = false;
        try {
            pictureFormat = shape.PictureFormat;
            crop = pictureFormat.Crop;
            if (!TryReadPictureCropGeometry(crop, out originalCropGeometry)) return false;
            cropGeometryAvailable = true;
            if (!TryCalculatePictureCropGeometry(
                originalCropGeometry,
                targetLeft,
                targetTop,
                targetWidth,
                targetHeight,
                out var expectedCropGeometry)) return false;
            ApplyPictureCropGeometry(crop, expectedCropGeometry);
            PictureCropGeometry actualCropGeometry;
            if (!TryReadPictureCropGeometry(crop, out actualCropGeometry) ||
                !PictureCropGeometryMatches(actualCropGeometry, expectedCropGeometry))
            {
                ApplyPictureCropGeometry(crop, originalCropGeometry);
                return false;
            }
            return true;
        } catch {
            try { if (cropGeometryAvailable && crop != null) ApplyPictureCropGeometry(crop, originalCropGeometry); } catch {}
            return false;
        } finally {
            // Runs on every path, including the early returns inside the try.
            ReleaseComReference(crop);
            ReleaseComReference(pictureFormat);
        }
    }
}
