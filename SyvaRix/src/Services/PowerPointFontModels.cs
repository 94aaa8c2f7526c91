namespace SyvaRix.Services;

// Fonts: the deck's font scan, the theme fonts and the font replacement requests and results.
public sealed class FontUsageInfo
{
    public string Name { get; set; } = string.Empty;

    public int Weight { get; set; }

    public bool Bold { get; set; }

    public string DisplayName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public int Occurrences { get; set; }
}

public sealed class ThemeFontDefaults
{
    public string ChineseTitleFont { get; set; } = string.Empty;

    public string ChineseBodyFont { get; set; } = string.Empty;

    public string EnglishTitleFont { get; set; } = string.Empty;

    public string EnglishBodyFont { get; set; } = string.Empty;
}

public sealed class ThemeSupplementalFontDefaults
{
    public string MajorEastAsian { get; set; } = string.Empty;

    public string MinorEastAsian { get; set; } = string.Empty;
}

public sealed class FontApplyResult
{
    public int SelectedObjects { get; set; }

    public int FailedObjects { get; set; }
}

public sealed class PresentationFontReplaceRequest
{
    public string ZhTitle { get; set; } = string.Empty;

    public string ZhBody { get; set; } = string.Empty;

    public string EnTitle { get; set; } = string.Empty;

    public string EnBody { get; set; } = string.Empty;

    public List<string> ProtectedFonts { get; set; } = new();

    public string Scope { get; set; } = string.Empty;

    public bool NearestWeight { get; set; }

    // All four theme fonts must be chosen before the whole presentation is replaced.
    public bool HasUsableTargets() =>
        new[] { ZhTitle, ZhBody, EnTitle, EnBody }.All(font => !string.IsNullOrWhiteSpace(font));
}

public sealed class PresentationFontReplaceResult
{
    public bool Success { get; set; }

    public string Error { get; set; } = string.Empty;

    public int SlideObjects { get; set; }

    public int MasterObjects { get; set; }

    public int NotesObjects { get; set; }

    public int TitleRuns { get; set; }

    public int BodyRuns { get; set; }

    public int ReplacedRuns { get; set; }

    public int ThemeBoundRuns { get; set; }

    public int ProtectedRuns { get; set; }

    public int SkippedObjects { get; set; }

    public int FailedObjects { get; set; }

    public int UpdatedThemeSlots { get; set; }
}
