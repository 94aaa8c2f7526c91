/*
 * Result type for radial menu hit tests; None means no hit, sector -1.
 */
namespace SyvaRix.Session;

/// <summary>
/// 径向菜单命中测试的结果：命中类型与扇区索引（未命中扇区时为 -1）。
/// </summary>
internal readonly record struct SessionRadialHit(SessionRadialHitKind Kind, int SectorIndex = -1)
{
    internal static SessionRadialHit None => new(SessionRadialHitKind.None);
}
