/*
 * Parses and tidies image-effect mask layers from JSON. Each layer is either a linear gradient
 * with up to eight opacity stops or a brush whose strokes are kept as a text path. FromJson reads
 * each property with a fallback that depends on the layer type, then always runs the result
 * through Normalize. Normalize clamps coordinates and percentages to 0–100, filters the id, and
 * rebuilds the stops so that a linear layer has at least two, sorted by position. The layer's
 * StartOpacity and EndOpacity are then taken from its first and last stops.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SyvaRix.Services;

internal sealed record ImageEffectGradientStop(
    string Id,
    double Position,
    double Opacity)
{
    public ImageEffectGradientStop Normalize(int index)
    {
        // Keeps only letters, digits, '-' and '_', up to 40 characters. An empty result becomes a
        // one-based id, so index 0 gives "stop-1".
        var safeId = new string((Id ?? string.Empty)
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Take(40)
            .ToArray());

        return this with
        {
            Id = string.IsNullOrWhiteSpace(safeId) ? $"stop-{index + 1}" : safeId,
            Position = Math.Clamp(Position, 0, 100),
            Opacity = Math.Clamp(Opacity, 0, 100)
        };
    }

    public static ImageEffectGradientStop FromJson(JsonElement element, int index)
    {
        // The first stop defaults to position 0 and opacity 0, and every later stop to 100 and
        // 100, so missing fields give a transparent start and an opaque end.
        return new ImageEffectGradientStop(
            ReadString(element, "id", $"stop-{index + 1}"),
            ReadDouble(element, "position", index == 0 ? 0 : 100),
            ReadDouble(element, "opacity", index == 0 ? 0 : 100))
            .Normalize(index);
    }

    private static string ReadString(JsonElement element, string name, string fallback)
    {
        return element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? fallback
            : fallback;
    }

    private static double ReadDouble(JsonElement element, string name, double fallback)
    {
        // Accepts only JSON numbers, so a numeric string such as "50" falls back here, unlike the
        // layer's own ReadDouble.
        return element.TryGetProperty(name, out var property)
               && property.ValueKind == JsonValueKind.Number
               && property.TryGetDouble(out var value)
            ? value
            : fallback;
    }
}

internal sealed record ImageEffectMaskLayer(
    string Id,
    string Type,
    bool Enabled,
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    double StartOpacity,
    double EndOpacity,
    string BrushPath,
    string BrushMode,
    double BrushSize,
    double BrushBlur,
    double BrushOpacity,
    IReadOnlyList<ImageEffectGradientStop> GradientStops)
{
    public static ImageEffectMaskLayer Linear(string id, double startX = 15, double startY = 50, double endX = 85, double endY = 50, double startOpacity = 0, double endOpacity = 100)
    {
        // The stops mirror startOpacity and endOpacity, and the values are not clamped until
        // Normalize runs.
        return new ImageEffectMaskLayer(
            id,
            "linear",
            true,
            startX,
            startY,
            endX,
            endY,
            startOpacity,
            endOpacity,
            string.Empty,
            "hide",
            8,
            20,
            100,
            new[]
            {
                new ImageEffectGradientStop("start", 0, startOpacity),
                new ImageEffectGradientStop("end", 100, endOpacity)
            });
    }

    public static ImageEffectMaskLayer Brush(string id, string mode = "hide")
    {
        // Brush layers carry no stops, and both opacities default to 100.
        return new ImageEffectMaskLayer(
            id,
            "brush",
            true,
            0,
            0,
            100,
            0,
            100,
            100,
            string.Empty,
            mode,
            8,
            20,
            100,
            Array.Empty<ImageEffectGradientStop>());
    }

    public bool EquivalentTo(ImageEffectMaskLayer? other)
    {
        if (other is null)
        {
            return false;
        }

        // Record equality would compare the stop lists by reference. Both lists are therefore
        // swapped for the same empty array before the other fields are compared, and the real
        // stops are then compared element by element by value. A null list counts as empty.
        var emptyStops = Array.Empty<ImageEffectGradientStop>();
        var left = GradientStops ?? emptyStops;
        var right = other.GradientStops ?? emptyStops;
        return this with { GradientStops = emptyStops } == other with { GradientStops = emptyStops }
            && left.SequenceEqual(right);
    }

    public ImageEffectMaskLayer Normalize(int index)
    {
        var safeId = new string((Id ?? string.Empty)
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Take(40)
            .ToArray());
        // The match is case-sensitive, so any other value, including "Brush", becomes linear.
        var type = Type == "brush" ? "brush" : "linear";
        var gradientStops = type == "linear"
            ? NormalizeGradientStops(GradientStops, StartOpacity, EndOpacity)
            : Array.Empty<ImageEffectGradientStop>();

        return this with
        {
            Id = string.IsNullOrWhiteSpace(safeId) ? $"mask-{index + 1}" : safeId,
            Type = type,
            StartX = Math.Clamp(StartX, 0, 100),
            StartY = Math.Clamp(StartY, 0, 100),
            EndX = Math.Clamp(EndX, 0, 100),
            EndY = Math.Clamp(EndY, 0, 100),
            StartOpacity = gradientStops.Length > 0 ? gradientStops[0].Opacity : Math.Clamp(StartOpacity, 0, 100),
            EndOpacity = gradientStops.Length > 0 ? gradientStops[^1].Opacity : Math.Clamp(EndOpacity, 0, 100),
            BrushPath = NormalizeBrushPath(BrushPath),
            BrushMode = BrushMode == "reveal" ? "reveal" : "hide",
            BrushSize = Math.Clamp(BrushSize, 1, 30),
            BrushBlur = Math.Clamp(BrushBlur, 0, 100),
            BrushOpacity = Math.Clamp(BrushOpacity, 0, 100),
            GradientStops = gradientStops
        };
    }

    public static ImageEffectMaskLayer FromJson(JsonElement element, int index)
    {
        var type = ReadString(element, "type", "linear");
        var startOpacity = ReadDouble(element, "startOpacity", type == "brush" ? 100 : 0);
        var endOpacity = ReadDouble(element, "endOpacity", 100);
        // If "brushBlur" is present in any form, it is read with a default of 20. Otherwise blur
        // is derived from hardness: a hardness of 35 gives a blur of 65, and a missing hardness of
        // 80 gives 20.
        var brushBlur = element.TryGetProperty("brushBlur", out _)
            ? ReadDouble(element, "brushBlur", 20)
            : 100 - ReadDouble(element, "brushHardness", 80);
        return new ImageEffectMaskLayer(
            ReadString(element, "id", $"mask-{index + 1}"),
            type,
            ReadBool(element, "enabled", true),
            ReadDouble(element, "startX", type == "brush" ? 0 : 15),
            ReadDouble(element, "startY", 50),
            ReadDouble(element, "endX", type == "brush" ? 100 : 85),
            ReadDouble(element, "endY", 50),
            startOpacity,
            endOpacity,
            ReadString(element, "brushPath", string.Empty),
            ReadString(element, "brushMode", "hide"),
            ReadDouble(element, "brushSize", 8),
            brushBlur,
            ReadDouble(element, "brushOpacity", 100),
            ReadGradientStops(element, startOpacity, endOpacity)).Normalize(index);
    }

    private static IReadOnlyList<ImageEffectGradientStop> ReadGradientStops(JsonElement element, double startOpacity, double endOpacity)
    {
        // A missing or non-array property yields a start/end pair. An empty array yields no stops,
        // and Normalize later replaces that with the same pair.
        if (!element.TryGetProperty("gradientStops", out var property)
            || property.ValueKind != JsonValueKind.Array)
        {
            return new[]
            {
                new ImageEffectGradientStop("start", 0, startOpacity),
                new ImageEffectGradientStop("end", 100, endOpacity)
            };
        }

        var stops = new List<ImageEffectGradientStop>(8);
        foreach (var item in property.EnumerateArray())
        {
            // Non-object entries are skipped and not counted. Each stop's index is the count of
            // stops accepted so far, so defaults follow its place among the kept stops.
            if (stops.Count >= 8)
            {
                break;
            }

            if (item.ValueKind == JsonValueKind.Object)
            {
                stops.Add(ImageEffectGradientStop.FromJson(item, stops.Count));
            }
        }

        return stops;
    }

    private static ImageEffectGradientStop[] NormalizeGradientStops(IReadOnlyList<ImageEffectGradientStop> values, double startOpacity, double endOpacity)
    {
        // Only the first eight stops in input order are kept. Each is normalized with its input
        // index before sorting, and the sort is stable, so stops at equal positions keep their
        // input order.
        var normalized = (values ?? Array.Empty<ImageEffectGradientStop>())
            .Take(8)
            .Select((stop, index) => stop.Normalize(index))
            .OrderBy(stop => stop.Position)
            .ToList();
        if (normalized.Count == 0)
        {
            normalized.Add(new ImageEffectGradientStop("start", 0, startOpacity).Normalize(0));
            normalized.Add(new ImageEffectGradientStop("end", 100, endOpacity).Normalize(1));
        }
        else if (normalized.Count == 1)
        {
            var first = normalized[0];
            // A single stop is completed with an opposite end. For example, a stop at 30 gets an
            // end stop at 100 with endOpacity, while a stop at 70 gets a start stop at 0 with
            // startOpacity. The list is then re-sorted.
            normalized.Add(first.Position <= 50
                ? new ImageEffectGradientStop("end", 100, endOpacity).Normalize(1)
                : new ImageEffectGradientStop("start", 0, startOpacity).Normalize(0));
            normalized = normalized.OrderBy(stop => stop.Position).ToList();
        }

        return normalized.ToArray();
    }

    private static string NormalizeBrushPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var strokes = new List<string>(32);
        // The path format is strokes separated by '|', points separated by ';', and each point
        // written as "x,y". At most 64 strokes and 512 points per stroke are kept.
        foreach (var rawStroke in path.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (strokes.Count >= 64)
            {
                break;
            }

            var points = new List<string>(128);
            foreach (var rawPoint in rawStroke.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (points.Count >= 512)
                {
                    break;
                }

                // Points without exactly two parts, or that fail to parse in invariant culture,
                // are dropped. Values are clamped and rounded to three decimals, so "150,-2.12345"
                // becomes "100,0".
                var parts = rawPoint.Split(',', StringSplitOptions.TrimEntries);
                if (parts.Length != 2
                    || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                {
                    continue;
                }

                points.Add(Math.Clamp(x, 0, 100).ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + Math.Clamp(y, 0, 100).ToString("0.###", CultureInfo.InvariantCulture));
            }

            // Strokes left with no valid points are omitted entirely.
            if (points.Count > 0)
            {
                strokes.Add(string.Join(';', points));
            }
        }

        return string.Join('|', strokes);
    }

    private static double ReadDouble(JsonElement root, string name, double fallback)
    {
        if (!root.TryGetProperty(name, out var property))
        {
            return fallback;
        }

        // Accepts JSON numbers and also numeric strings such as "42.5". Anything else falls back.
        if (property.ValueKind == JsonValueKind.Number && property.TryGetDouble(out var value))
        {
            return value;
        }

        return property.ValueKind == JsonValueKind.String
            && double.TryParse(property.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value
            : fallback;
    }

    private static string ReadString(JsonElement root, string name, string fallback)
    {
        return root.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? fallback
            : fallback;
    }

    private static bool ReadBool(JsonElement root, string name, bool fallback)
    {
        // Only true and false tokens are read. Strings such as "true" or numbers fall back.
        return root.TryGetProperty(name, out var property)
               && property.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? property.GetBoolean()
            : fallback;
    }
}
