/*
 * Immutable records for feature access data: each item pairs route and feature identifiers with
 * allow, enable and unlock flags and usage counts, a state wraps a read-only list of items, and a
 * summary holds counts alone.
 */
using System.Collections.Generic;

namespace SyvaRix.Services;

internal sealed record FeatureAccessClientItem(
    string ModuleId,
    string RouteKind,
    string RouteKey,
    string FeatureId,
    string DisplayName,
    bool Allowed,
    string Message,
    bool Enabled,
    bool Unlocked,
    int TotalUsed,
    int UsedToday,
    int? TotalLimit,
    int? DailyLimit);

internal sealed record FeatureAccessClientState(
    IReadOnlyList<FeatureAccessClientItem> Features);

/// <summary>
/// Holds the same four count and limit fields as an item, plus a nullable remaining-today figure
/// and an ordinary-user flag, with no route or feature identity.
/// </summary>
internal sealed record FeatureUsageSummary(
    int TotalUsed,
    int UsedToday,
    int? TotalLimit,
    int? DailyLimit,
    int? RemainingToday,
    bool OrdinaryUser);
