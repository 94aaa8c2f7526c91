/*
 * Builds string keys that identify a selection within a presentation by joining a hashed scope
 * token, the slide index, the selection type and a shape signature. Shape keys use the sorted
 * shape ids, and fall back to the range's count or to "unknown". Text keys try the selection's
 * shape range first, then the id of the text range's parent's parent. Because the ids are sorted,
 * the same set of shapes gives the same key whatever its order.
 */
using System;

namespace SyvaRix.Services;

internal sealed partial class AdaptiveTouchKeyboardService
{
    private static string ReadSelectionSignature(dynamic rangeObject)
    {
        try
        {
            dynamic shapeCollection = rangeObject;
            int count = Convert.ToInt32(shapeCollection.Count);
            int[] ids = new int[count];
            // The collection is read with 1-based indices, so index 1 fills ids[0].
            for (int index = 1; index <= count; index++)
            {
                ids[index-1] = Convert.ToInt32(shapeCollection.Item(index).Id);
            }

            Array.Sort(ids);
            return string.Join(',', ids);
        }
        catch
        {
            // Any failure while reading ids gives an empty string, which the caller treats as "no
            // signature".
            return string.Empty;
        }
    }

    private static string BuildSelectionScopeToken(string presentationScope)
    {
        // This is 64-bit FNV-1a over the trimmed, upper-cased scope, so scopes that differ only in
        // case or surrounding whitespace share a token.
        ulong hash = 14695981039346656037UL;
        string normalized = presentationScope.Trim().ToUpperInvariant();
        foreach (char character in normalized)
        {
            hash ^= character;
            hash *= 1099511628211UL;
        }

        return hash.ToString("X16");
    }

    private static string BuildShapeSelectionKey(string presentationScope, int slideIndex, int selectionType, dynamic rangeObject)
    {
        string signature = ReadSelectionSignature(rangeObject);
        // Empty also covers a range with zero shapes, because joining no ids gives an empty
        // string.
        if (string.IsNullOrEmpty(signature))
        {
            try
            {
                signature = $"count:{Convert.ToInt32(rangeObject.Count)}";
            }
            catch
            {
                signature = "unknown";
            }
        }

        return $"scope:{BuildSelectionScopeToken(presentationScope)}|slide:{slideIndex}|type:{selectionType}|shapes:{signature}";
    }

    private static string BuildTextSelectionKey(string presentationScope, int slideIndex, int selectionType, dynamic selectionObject)
    {
        dynamic selectionSource = selectionObject;
        try
        {
            return BuildShapeSelectionKey(presentationScope, slideIndex, selectionType, selectionSource.ShapeRange);
        }
        catch
        {
        }

        try
        {
            // Takes the parent of the text range's parent as the owning shape and keys on its id
            // alone.
            dynamic parentShape = selectionSource.TextRange2.Parent.Parent;
            return $"scope:{BuildSelectionScopeToken(presentationScope)}|slide:{slideIndex}|type:{selectionType}|shapes:{Convert.ToInt32(parentShape.Id)}";
        }
        catch
        {
            return $"scope:{BuildSelectionScopeToken(presentationScope)}|slide:{slideIndex}|type:{selectionType}|shapes:unknown";
        }
    }
}
