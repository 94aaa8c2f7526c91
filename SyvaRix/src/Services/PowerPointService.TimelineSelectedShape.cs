/*
 * Fills the timeline state with the ids of the currently selected shapes, up to the batch limit,
 * skipping duplicates and ids that are not positive. The first valid shape also becomes
 * SelectedShapeId with its display name. Any failure, such as having no shape selection, is
 * swallowed, and the state keeps whatever was added before it.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private void ReadSelectedTimelineShape(AnimationTimelineState state)
    {
        try
        {
            dynamic? selection = Application.ActiveWindow.Selection;
            dynamic? shapeRange = null;
            // If ChildShapeRange throws, the top-level ShapeRange is used instead.
            try { shapeRange = selection.ChildShapeRange; }
            catch { shapeRange = selection.ShapeRange; }

            int selectedCount = Math.Min(Convert.ToInt32(shapeRange.Count, CultureInfo.InvariantCulture), AnimationTimelineBatchSelectionLimit);
            for (int index = 1; index <= selectedCount; index++)
            {
                dynamic? candidate = shapeRange[index];
                int id = ReadIntProperty(candidate, "Id", 0);
                if (id <= 0 || state.SelectedShapeIds.Contains(id)) continue;
                state.SelectedShapeIds.Add(id);
                // Only the first accepted id becomes the primary selection, and only if the state
                // had none before.
                if (state.SelectedShapeId == 0)
                {
                    state.SelectedShapeId = id;
                    state.SelectedShapeName = AnimationTimelineDisplayShapeName(candidate, id);
                }
            }
        }
        catch
        {
        }
    }
}
