/*
 * Keeps a sample shape across calls and has PowerPointService select the shapes that FindMatches
 * returns for a chosen similarity mode. Apply and ApplyAuto first refresh the sample through
 * EnsureSample, then pass the matches to SelectShapes and report how many there were. _sample,
 * _sampleKey and _currentMode are shared state, and End resets all three.
 */
using SyvaRix.Models;

namespace SyvaRix.Services;

public sealed partial class SimilarSelectSession
{
    private const int MsoAutoShape = 1;
    private const int MsoChart = 3;
    private const int MsoFreeform = 5;
    private const int MsoGroup = 6;
    private const int MsoLine = 9;
    private const int MsoLinkedPicture = 11;
    private const int MsoPicture = 13;
    private const int MsoPlaceholder = 14;
    private const int MsoTextBox = 17;
    private const int MsoTable = 19;
    private const int MsoGraphic = 28;
    private const double PositionTolerance = 3;

    private readonly PowerPointService _ppt;
    /// <summary>
    /// The shape that matches are measured against. It is held between calls, and _sampleKey is how
    /// EnsureSample recognises it within a later selection.
    /// </summary>
    private dynamic? _sample;
    private SimilarSelectMode _currentMode;

    public string CurrentCondition => LabelForMode(_currentMode);

    private string _sampleKey = string.Empty;

    public SimilarSelectSession(PowerPointService ppt)
    {
        _ppt = ppt;
    }

    /// <summary>
    /// Unknown or null input still sets mode to Smart but returns false, so callers can tell a
    /// fallback from an explicit "smart".
    /// </summary>
    public static bool TryParseMode(string? raw, out SimilarSelectMode mode)
    {
        mode = raw switch
        {
            "smart" => SimilarSelectMode.Smart,
            "sameType" => SimilarSelectMode.SameType,
            "sameStyle" => SimilarSelectMode.SameStyle,
            "sameColor" => SimilarSelectMode.SameColor,
            "sameSize" => SimilarSelectMode.SameSize,
            "sameWidth" => SimilarSelectMode.SameWidth,
            "sameHeight" => SimilarSelectMode.SameHeight,
            "sameRadius" => SimilarSelectMode.SameRadius,
            "sameStroke" => SimilarSelectMode.SameStroke,
            "sameShadow" => SimilarSelectMode.SameShadow,
            "sameOpacity" => SimilarSelectMode.SameOpacity,
            "sameFont" => SimilarSelectMode.SameFont,
            "sameTextLevel" => SimilarSelectMode.SameTextLevel,
            "samePositionPattern" => SimilarSelectMode.SamePositionPattern,
            "sameStructure" => SimilarSelectMode.SameStructure,
            _ => SimilarSelectMode.Smart
        };
        // Repeats the strings the switch recognises, so the result is true only for them. Matching
        // is case-sensitive: "SameType" returns false.
        return raw is "smart" or "sameType" or "sameSize" or "sameFont" or "sameStyle" or "sameColor" or "sameWidth" or "sameHeight" or "sameRadius" or "sameStroke" or "sameShadow" or "sameOpacity" or "sameTextLevel" or "sameStructure" or "samePositionPattern";
    }

    public static string LabelForMode(SimilarSelectMode mode)
    {
        return mode switch
        {
            SimilarSelectMode.Smart => "智能相似",
            SimilarSelectMode.SameType => "同类型",
            SimilarSelectMode.SameStyle => "同样式",
            SimilarSelectMode.SameColor => "同颜色",
            SimilarSelectMode.SameSize => "同尺寸",
            SimilarSelectMode.SameWidth => "同宽度",
            SimilarSelectMode.SameHeight => "同高度",
            SimilarSelectMode.SameRadius => "同圆角",
            SimilarSelectMode.SameStroke => "同描边",
            SimilarSelectMode.SameShadow => "同阴影",
            SimilarSelectMode.SameOpacity => "同透明度",
            SimilarSelectMode.SameFont => "同字体",
            SimilarSelectMode.SameTextLevel => "同层级文本",
            SimilarSelectMode.SamePositionPattern => "同位置规律",
            SimilarSelectMode.SameStructure => "同结构",
            _ => "智能相似"
        };
    }

    /// <summary>
    /// Next and Previous both re-run a Smart-mode selection against the current sample.
    /// </summary>
    public int Next()
    {
        return Apply(SimilarSelectMode.Smart);
    }

    public int Previous()
    {
        return Apply(SimilarSelectMode.Smart);
    }

    public int Apply(SimilarSelectMode mode)
    {
        // The mode is recorded before the sample check, so CurrentCondition reflects the request
        // even when 0 is returned.
        _currentMode = mode;
        if (!EnsureSample())
        {
            return 0;
        }

        var matches = FindMatches(mode);
        _ppt.SelectShapes(matches);
        return matches.Count;
    }

    /// <summary>
    /// The flag is true only when more than one shape matched. For example, a lone match gives
    /// (Smart, 1, false).
    /// </summary>
    public SimilarSelectResult ApplyAuto()
    {
        if (!EnsureSample())
        {
            return new SimilarSelectResult(SimilarSelectMode.Smart, 0, false);
        }

        _currentMode = SimilarSelectMode.Smart;
        var matches = FindMatches(SimilarSelectMode.Smart);
        _ppt.SelectShapes(matches);
        return new SimilarSelectResult(SimilarSelectMode.Smart, matches.Count, matches.Count > 1);
    }

    /// <summary>
    /// Once cleared, the next EnsureSample adopts the first selected shape as a fresh sample.
    /// </summary>
    public void End()
    {
        _sample = null;
        _sampleKey = string.Empty;
        _currentMode = SimilarSelectMode.Smart;
    }

    private bool EnsureSample()
    {
        var selected = _ppt.GetSelectedShapes();
        if (selected.Count == 0)
        {
            // An empty selection keeps the previous sample. This is false only when no sample
            // exists yet.
            return _sample != null;
        }

        // If the sample's key (compared ordinally) is still among the selected shapes, the sample
        // is kept. This keeps it stable after a previous Apply has selected its matches.
        if (_sample != null && selected.Any((Func<dynamic, bool>)(shape => string.Equals(GetShapeKey(shape), _sampleKey, StringComparison.Ordinal))))
        {
            return true;
        }

        // Otherwise the first selected shape becomes the new sample.
        _sample = selected[0];
        _sampleKey = GetShapeKey(_sample);
        return true;
    }
}
