/*
 * Finds an open presentation whose full path or name matches the given values, ignoring case, by
 * checking the active presentation first and then scanning every open presentation. Any exception
 * is swallowed, and null is returned when nothing matches.
 */
using System;

namespace SyvaRix.Services;

public sealed partial class PowerPointService
{
    private object? FindPresentation(string? fullName, string? name)
    {
        try
        {
            var activePresentation = Application.ActivePresentation;
            // Any exception while reading or matching the active presentation drops through to the
            // full scan below.
            if (PresentationMatches(activePresentation, fullName, name))
            {
                return activePresentation;
            }
        }
        catch
        {
        }

        try
        {
            var presentations = Application.Presentations;
            var count = Convert.ToInt32(presentations.Count);
            // The presentations collection is indexed from 1, so the loop runs from 1 to count
            // inclusive.
            for (var index = 1; index <= count; index++)
            {
                var presentation = presentations.Item(index);
                if (PresentationMatches(presentation, fullName, name))
                {
                    return presentation;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static bool PresentationMatches(dynamic presentation, string? fullName, string? name)
    {
        string? candidateFullName = TryReadString(() => Convert.ToString(presentation.FullName));
        // A blank fullName skips the path check and leaves only the name check, so if both are
        // blank nothing matches.
        if (!string.IsNullOrWhiteSpace(fullName) &&
            string.Equals(candidateFullName, fullName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string? candidateName = TryReadString(() => Convert.ToString(presentation.Name));
        return !string.IsNullOrWhiteSpace(name) &&
               string.Equals(candidateName, name, StringComparison.OrdinalIgnoreCase);
    }
}
