/*
 * Maps a free-form apply mode string onto one of two fixed values.
 */
using System;

namespace SyvaRix.Services;

public static class AnimationLibraryApplyModes
{
    public const string Replace = "replace";
    public const string Append = "append";

    /// <summary>
    /// The match is case-insensitive. For example, "APPEND" yields "append", while null, empty or
    /// "merge" all yield "replace".
    /// </summary>
    public static string Normalize(string? applyMode)
    {
        return string.Equals(applyMode, Append, StringComparison.OrdinalIgnoreCase)
            ? Append
            : Replace;
    }
}
