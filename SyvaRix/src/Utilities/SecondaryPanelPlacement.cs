/*
 * Chooses where to place a secondary panel beside a rectangle it must not cover, inside a screen
 * work area. Resolve tries four sides in an order derived from where the anchor lies relative to
 * the rectangle's centre. Each candidate is clamped into the work area; the first one that stays
 * clear of the rectangle grown by the gap is returned, otherwise the one with the smallest
 * overlap. NeedsReposition applies the same gap-grown test to an already placed panel.
 */
namespace SyvaRix.Utilities;

internal static class SecondaryPanelPlacement
{
    private const int WorkAreaMargin = 12;
    private enum PlacementDirection
    {
        Right,
        Bottom,
        Left,
        Top
    }

    public static Point Resolve(Rectangle avoidBounds, Size panelSize, Rectangle workingArea, Point anchor, int gap)
    {
        // A 12-pixel margin from the work-area edges is kept only when the panel still fits inside
        // the smaller area; otherwise the whole work area is used.
        var safeArea = Rectangle.Inflate(workingArea, -WorkAreaMargin, -WorkAreaMargin);
        if (safeArea.Width < panelSize.Width || safeArea.Height < panelSize.Height)
        {
            safeArea = workingArea;
        }

        var preferred = PreferredDirections(avoidBounds, anchor);
        var clearance = Rectangle.Inflate(avoidBounds, gap, gap);
        Point? best = null;
        var bestOverlapArea = int.MaxValue;
        foreach (var direction in preferred)
        {
            var candidate = Clamp(
                Candidate(direction, avoidBounds, panelSize, anchor, gap),
                safeArea,
                panelSize);
            // Overlap is measured against the avoided rectangle grown by gap, so a panel closer
            // than gap counts as overlapping.
            var overlap = Rectangle.Intersect(new Rectangle(candidate, panelSize), clearance);
            if (overlap.IsEmpty)
            {
                return candidate;
            }

            var overlapArea = overlap.Width * overlap.Height;
            // Strict less-than keeps the earlier direction on ties, so the preference order
            // decides between equal overlaps.
            if (overlapArea < bestOverlapArea)
            {
                best = candidate;
                bestOverlapArea = overlapArea;
            }
        }

        // Falls back to the anchor clamped into the safe area when no candidate was recorded.
        return best ?? Clamp(anchor, safeArea, panelSize);
    }

    public static bool NeedsReposition(Rectangle panelBounds, Rectangle avoidBounds, int gap) =>
        panelBounds.IntersectsWith(Rectangle.Inflate(avoidBounds, gap, gap));

    private static IReadOnlyList<PlacementDirection> PreferredDirections(
        Rectangle avoidBounds,
        Point anchor)
    {
        // dx and dy are the anchor's offset from the rectangle's centre, and the dominant axis is
        // tried first, horizontal on ties. Example: an anchor 300 right and 50 below gives Right,
        // Bottom, Top, Left.
        var dx = anchor.X - (avoidBounds.Left + avoidBounds.Width / 2);
        var dy = anchor.Y - (avoidBounds.Top + avoidBounds.Height / 2);
        var horizontal = dx >= 0 ? PlacementDirection.Right : PlacementDirection.Left;
        var vertical = dy >= 0 ? PlacementDirection.Bottom : PlacementDirection.Top;
        var oppositeHorizontal = horizontal == PlacementDirection.Right ? PlacementDirection.Left : PlacementDirection.Right;
        var oppositeVertical = vertical == PlacementDirection.Bottom ? PlacementDirection.Top : PlacementDirection.Bottom;

        return Math.Abs(dx) < Math.Abs(dy)
            ? [vertical, horizontal, oppositeHorizontal, oppositeVertical]
            : [horizontal, vertical, oppositeVertical, oppositeHorizontal];
    }

    /// <summary>
    /// Side placements sit gap pixels outside the rectangle and centre the panel on the anchor
    /// along the other axis; any other direction value is treated as Top.
    /// </summary>
    private static Point Candidate(
        PlacementDirection direction,
        Rectangle avoidBounds,
        Size panelSize,
        Point anchor,
        int gap) =>
        direction switch
        {
            PlacementDirection.Right => new Point(avoidBounds.Right + gap, anchor.Y - panelSize.Height / 2),
            PlacementDirection.Left => new Point(avoidBounds.Left - gap - panelSize.Width, anchor.Y - panelSize.Height / 2),
            PlacementDirection.Bottom => new Point(anchor.X - panelSize.Width / 2, avoidBounds.Bottom + gap),
            _ => new Point(anchor.X - panelSize.Width / 2, avoidBounds.Top - gap - panelSize.Height)
        };

    /// <summary>
    /// The upper bound never drops below the lower one, so a panel larger than the area is pinned
    /// to its left or top edge instead of making Math.Clamp throw.
    /// </summary>
    private static Point Clamp(Point location, Rectangle area, Size size) =>
        new(
            Math.Clamp(location.X, area.Left, Math.Max(area.Left, area.Right - size.Width)),
            Math.Clamp(location.Y, area.Top, Math.Max(area.Top, area.Bottom - size.Height)));
}
