/*
 * Holds one immutable snapshot of the image-effects client: flags, status and error text, source
 * and preview URIs, image size, effect parameters and background-removal quota.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace SyvaRix.Services;

/// <summary>
/// The trailing optional members let callers omit quota data, which leaves the two quota counts
/// null.
/// </summary>
internal sealed record ImageEffectsClientState(
    bool Available,
    bool Loaded,
    bool Busy,
    string Status,
    string LastError,
    string SourceName,
    string SourceFileUri,
    string PreviewFileUri,
    int Width,
    int Height,
    ImageEffectParameters Parameters,
    bool AdvancedBackgroundRemoval = true,
    bool OrdinaryUser = true,
    int BackgroundRemovalUsedToday = 0,
    int? BackgroundRemovalDailyLimit = null,
    int? BackgroundRemovalRemainingToday = null)
{
    /// <summary>
    /// Starting state: available but not loaded, zero size, empty texts, initial color parameters.
    /// </summary>
    public static ImageEffectsClientState Empty { get; } = new(
        true,
        false,
        false,
        "请选择一张 PPT 图片",
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        0,
        0,
        ImageEffectParameters.InitialColor);
}
