namespace SyvaRix.Services;

// Parts of the adaptive touch keyboard state the touch page reads.
// X and Y place the selection within its free range on the slide, 0..1.
internal sealed record AdaptiveTouchObjectMoveState(
    bool IsKnown,
    double SlideWidth,
    double SlideHeight,
    double Left,
    double Top,
    double Width,
    double Height,
    double MinLeft,
    double MaxLeft,
    double MinTop,
    double MaxTop,
    double X,
    double Y);

internal sealed record AdaptiveTouchSelectionItem(int ShapeId, string Name, string ShapeTypeName, int ZOrderPosition, bool Selected);

internal sealed record AdaptiveTouchGradientStop(string Hex, double Position, double Opacity);
