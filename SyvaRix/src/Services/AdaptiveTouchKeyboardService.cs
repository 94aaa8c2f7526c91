/*
 * Immutable positional records hold a snapshot of the adaptive touch keyboard's state: context,
 * ring mode, slide show position, zoom, selection, color-wheel data and a revision number, with
 * theme colors as their own records.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace SyvaRix.Services;

/// <summary>
/// As a record, two states are equal only when every component is equal; list components use their
/// own Equals.
/// </summary>
internal sealed record AdaptiveTouchKeyboardState(
    string Context,
    string ContextLabel,
    string RingMode,
    string RingLabel,
    bool Connected,
    bool SlideShowActive,
    int SlideIndex,
    int SlideCount,
    int ZoomPercent,
    int SelectionCount,
    string SelectionKey,
    int TextLineCount,
    string Detail,
    bool ColorWheelEnabled,
    bool ColorWheelAvailable,
    string SelectedColorHex,
    IReadOnlyList<AdaptiveTouchThemeColor> ThemeColors,
    IReadOnlyList<string> UsedColors,
    IReadOnlyList<AdaptiveTouchSelectionItem> SelectionItems,
    int ActiveSelectionShapeId,
    bool SelectionItemsTruncated,
    AdaptiveTouchObjectMoveState ObjectMove,
    AdaptiveTouchObjectProperties ObjectProperties,
    long Revision);

/// <summary>
/// One theme color entry, carrying an index, key, label and hex string.
/// </summary>
internal sealed record AdaptiveTouchThemeColor(int Index, string Key, string Label, string Hex);
