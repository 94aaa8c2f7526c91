/*
 * Immutable value holding a shape's identifier, position, size and rotation.
 */
namespace SyvaRix.Services;

/// <summary>
/// Rotation defaults to 0; equality compares all six values.
/// </summary>
internal sealed record AdaptiveTouchMoveObject(
    int ShapeId,
    double Left,
    double Top,
    double Width,
    double Height,
    double Rotation = 0);
