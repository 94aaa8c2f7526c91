/*
 * Reads values from shape objects through dynamic access or delegates, turning any thrown
 * exception into a fallback: an empty string, a default number, null or false. The double readers
 * also turn NaN and infinity into that fallback. GetShapeKey builds an identifying string, and
 * FeatureModel stores a shape's geometry and style, deriving its edges, centre and aspect ratio
 * from Left, Top, Width and Height.
 */
using System;

namespace SyvaRix.Services;

/// <summary>
/// 相似元素选择会话
/// </summary>
public sealed partial class SimilarSelectSession
{
    #region Helpers

    /// <summary>
    /// Uses a non-blank Name as it is, then "id:" plus a non-blank Id, then "hash:" plus the hash
    /// code; e.g. a blank Name and Id 7 give "id:7".
    /// </summary>
    private static string GetShapeKey(dynamic shape)
    {
        try
        {
            var name = Convert.ToString(shape.Name);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch { }
        try
        {
            var id = Convert.ToString(shape.Id);
            if (!string.IsNullOrWhiteSpace(id)) return "id:" + id;
        }
        catch { }
        return "hash:" + shape.GetHashCode();
    }

    private static string ReadString(Func<object?> read)
    {
        // Convert.ToString gives an empty string for a null result, and the ?? covers a null
        // return as well.
        try { return Convert.ToString(read()) ?? string.Empty; }
        catch { return string.Empty; }
    }

    private static int ReadInt(Func<object?> read, int fallback)
    {
        // A null read gives 0, not the fallback, because Convert treats null as zero; fractions
        // round to even, so 2.5 gives 2.
        try { return Convert.ToInt32(read()); }
        catch { return fallback; }
    }

    private static int? ReadNullableInt(Func<object?> read)
    {
        // As with ReadInt, a null read gives 0, not null.
        try { return Convert.ToInt32(read()); }
        catch { return null; }
    }

    private static double ReadDouble(Func<object?> read, double fallback)
    {
        try
        {
            double value = Convert.ToDouble(read());
            return double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }
        catch { return fallback; }
    }

    private static double? ReadNullableDouble(Func<object?> read)
    {
        try
        {
            double value = Convert.ToDouble(read());
            return double.IsNaN(value) || double.IsInfinity(value) ? null : value;
        }
        catch { return null; }
    }

    private static bool ReadBool(Func<bool> read)
    {
        try { return read(); }
        catch { return false; }
    }

    /// <summary>安全读取数值，失败或无效时返回 false</summary>
    private static bool TryRead(Func<object?> read, out double value)
    {
        // Starts at 0 so the out value is always set; a NaN or infinite read returns false but
        // leaves that value in place.
        value = 0;
        try
        {
            value = Convert.ToDouble(read());
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
        catch { return false; }
    }
    #endregion

    private sealed partial class FeatureModel
    {
        public required string Key { get; init; }
        public ObjectKind Kind { get; init; }
        public int NativeShapeType { get; init; }
        public int PlaceholderRole { get; init; }
        public double Left { get; init; }
        public double Top { get; init; }
        public double Width { get; init; }
        public double Height { get; init; }
        public double Right => Left + Width;
        public double Bottom => Top + Height;
        public double CenterX => Left + Width / 2d;
        public double CenterY => Top + Height / 2d;
        /// <summary>
        /// A height of 0.01 or less returns the raw Width to avoid dividing by near zero; e.g.
        /// 100×0 gives 100, while 100×50 gives 2.
        /// </summary>
        public double AspectRatio => Height <= 0.01 ? Width : Width / Height;
        public int? FillColor { get; init; }
        public int? StrokeColor { get; init; }
        public int? TextColor { get; init; }
        public double? StrokeWidth { get; init; }
        public bool HasStroke { get; init; }
        public double? Radius { get; init; }
        public double? FillTransparency { get; init; }
        public double? StrokeTransparency { get; init; }
        public double? OverallTransparency { get; init; }
    }
}
