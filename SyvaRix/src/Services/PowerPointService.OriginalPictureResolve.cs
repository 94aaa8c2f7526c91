/*
 * Helpers that walk a PowerPoint presentation through late-bound COM objects and test whether a
 * selection holds exactly one original picture. Both tests rely on
 * CollectOriginalPictureShapeCandidates and judge only by how many candidates it gathers.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private static List<dynamic> GetAllSlides(dynamic presentation)
    {
        var list = new List<dynamic>();
        var slidesObj = presentation.Slides;
        var count = Convert.ToInt32(slidesObj.Count);
        // PowerPoint collections are 1-based, so the loop runs from 1 through Count inclusive.
        for (var i = 1; i <= count; i++)
        {
            list.Add(slidesObj.Item(i));
        }

        return list;
    }

    internal static bool IsLoadablePictureShape(dynamic shapeObject)
    {
        var candidates = new List<dynamic>();
        CollectOriginalPictureShapeCandidates(shapeObject, candidates);
        return candidates.Count > 0;
    }

    private static bool TryResolveSingleOriginalPictureShape(dynamic selectedShape, out dynamic shape, out string error)
    {
        var candidates = new List<dynamic>();
        CollectOriginalPictureShapeCandidates(selectedShape, candidates);
        if (candidates.Count == 1)
        {
            shape = candidates[0];
            error = string.Empty;
            return true;
        }

        // On failure the out value is null despite its type, so callers must check the return
        // value first.
        shape = null!;
        // Zero candidates means the selection holds no picture; two or more means a group with
        // several pictures.
        error = candidates.Count == 0
            ? "所选对象不是图片或图片填充的色块"
            : "当前组合中包含多张图片；请进入组合后单独选择一张图片再复制原图";
        return false;
    }
}
