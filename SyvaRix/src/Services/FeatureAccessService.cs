/*
 * Decides whether a feature route may run, checking in turn the current presentation host's
 * capabilities, build and account gates for test-only or experimental features, and the per-module
 * and per-feature policies and usage counters held in AppSettings. Routes are registered into a
 * catalog that GetClientState turns into a sorted list of access-controlled items, each with its
 * current decision, policy and counters. Callers check with CanExecute or CanConsumeUsage, then
 * record use with RecordExecution or TryConsumeUsage. All reads and writes of the policy and usage
 * dictionaries and of the route catalog take _sync. Each mutating call then invokes the save
 * callback after releasing the lock.
 */
using SyvaRix.Models;
using System.Text.Json;
using AlvoMex.Presentation;

namespace SyvaRix.Services;

internal sealed class FeatureAccessService
{
    /// <summary>
    /// Shared settings object; its FeaturePolicies and FeatureUsage dictionaries are the stored
    /// policy and usage state, read and changed in place.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Persists _settings; invoked after every change to policies or usage, always outside the
    /// lock.
    /// </summary>
    private readonly Action _saveSettings;
    private readonly PresentationHostKind _hostKind;
    /// <summary>
    /// Only when true can TestOnly routes pass CanExecute.
    /// </summary>
    private readonly bool _includeLabs;
    /// <summary>
    /// Keyed by RouteCatalogKey, so the same route key under two kinds gives two entries.
    /// </summary>
    private readonly Dictionary<string, FeatureRouteDescriptor> _routes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _routes and both settings dictionaries. The C# lock is reentrant, so GetClientState
    /// can call CanExecute while already holding it.
    /// </summary>
    private readonly object _sync = new();

    public FeatureAccessService(
        AppSettings settings,
        Action saveSettings,
        PresentationHostKind hostKind = PresentationHostKind.PowerPoint,
        bool? includeLabs = null)
    {
        _settings = settings;
        _saveSettings = saveSettings;
        _hostKind = hostKind;
        // A null argument means labs are excluded.
        _includeLabs = includeLabs.GetValueOrDefault();
        // The case-insensitive comparer applies only when the dictionary is created here; an
        // existing one keeps its own comparer.
        _settings.FeaturePolicies ??= new Dictionary<string, FeatureAccessPolicy>(StringComparer.OrdinalIgnoreCase);
        _settings.FeatureUsage ??= new Dictionary<string, FeatureUsageRecord>(StringComparer.OrdinalIgnoreCase);
    }

    public void RegisterRoute(FeatureRouteDescriptor descriptor)
    {
        lock (_sync)
        {
            // Registering the same kind and route key again replaces the earlier descriptor.
            _routes[RouteCatalogKey(descriptor.Kind, descriptor.RouteKey)] = descriptor;
        }
    }

    /// <summary>
    /// Gates run in a fixed order and the first denial wins: host support, then the labs build
    /// gate, then the account gate, then stored policies. Policy checks apply only to
    /// access-controlled routes, and the module policy is tested before the feature policy.
    /// </summary>
    public FeatureAccessDecision CanExecute(FeatureRouteDescriptor descriptor)
    {
        var hostDecision = CheckHostSupport(descriptor);
        if (!hostDecision.Allowed)
        {
            return hostDecision;
        }

        if (descriptor.Maturity == PresentationFeatureMaturity.TestOnly && !_includeLabs)
        {
            return FeatureAccessDecision.Deny(descriptor, $"{descriptor.DisplayName}：当前构建不包含测试专用功能");
        }

        // TestOnly routes are excluded here because the labs gate above already decided them.
        // Developer-only or experimental routes need an account that UserPanelStateService
        // accepts.
        if (descriptor.Maturity != PresentationFeatureMaturity.TestOnly
            && (descriptor.DeveloperOnly || descriptor.Maturity == PresentationFeatureMaturity.Experimental)
            && !UserPanelStateService.CanUseExperimentalFeatures(_settings.BralefenAccount))
        {
            return FeatureAccessDecision.Deny(descriptor, $"{descriptor.DisplayName}：当前账号尚未获得内测资格");
        }

        if (!descriptor.AccessControlled)
        {
            return FeatureAccessDecision.Allow(descriptor);
        }

        lock (_sync)
        {
            var modulePolicy = CheckPolicy(FeatureIds.Module(descriptor.ModuleId), descriptor);
            if (!modulePolicy.Allowed)
            {
                return modulePolicy;
            }

            return CheckPolicy(descriptor.FeatureId, descriptor);
        }
    }

    /// <summary>
    /// Builds a non-access-controlled UiAction descriptor for a catalog feature id and runs it
    /// through CanExecute, so only the host and maturity gates apply. Null or blank input trims to
    /// an empty id, and the title falls back to "Session feature".
    /// </summary>
    public FeatureAccessDecision CanExecuteCatalogFeature(string featureId, string? displayName = null)
    {
        var normalizedId = (featureId ?? string.Empty).Trim();
        var title = string.IsNullOrWhiteSpace(displayName)
            ? normalizedId.Length == 0 ? "Session feature" : normalizedId
            : displayName.Trim();

        // An id missing from the catalog gets HostDeclarationPresent false, so CheckHostSupport
        // denies it on one of its two deny paths.
        if (!PresentationFeatureCatalog.TryGet(normalizedId, out var declaration))
        {
            var unknown = new FeatureRouteDescriptor(
                "presentation-session",
                FeatureRouteKind.UiAction,
                normalizedId,
                normalizedId,
                title,
                AccessControlled: false,
                DeveloperOnly: false,
                TrackUsage: false,
                Maturity: PresentationFeatureMaturity.Production,
                RequiredCapabilities: PresentationHostCapabilities.None,
                HostDeclarationPresent: false);
            return CanExecute(unknown);
        }

        // Maturity and capabilities are copied from the catalog declaration, so the consistency
        // check in CheckHostSupport passes and the decision rests on the host's capabilities and
        // the maturity gates.
        var descriptor = new FeatureRouteDescriptor(
            "presentation-session",
            FeatureRouteKind.UiAction,
            normalizedId,
            declaration.FeatureId,
            title,
            AccessControlled: false,
            DeveloperOnly: false,
            TrackUsage: false,
            Maturity: declaration.Maturity,
            RequiredCapabilities: declaration.RequiredCapabilities,
            HostDeclarationPresent: true);
        return CanExecute(descriptor);
    }

    /// <summary>
    /// Counts one use against both the module policy id and the feature id, matching the two
    /// policies CanExecute checks. Routes that are not access-controlled or not tracked are ignored
    /// and nothing is saved.
    /// </summary>
    public void RecordExecution(FeatureRouteDescriptor descriptor)
    {
        if (!descriptor.AccessControlled || !descriptor.TrackUsage)
        {
            return;
        }

        lock (_sync)
        {
            IncrementUsage(FeatureIds.Module(descriptor.ModuleId));
            IncrementUsage(descriptor.FeatureId);
        }
        _saveSettings();
    }

    public bool SetFeatureEnabled(string policyId, bool enabled)
    {
        if (string.IsNullOrWhiteSpace(policyId))
        {
            return false;
        }

        lock (_sync)
        {
            GetOrCreatePolicy(policyId).Enabled = enabled;
        }
        _saveSettings();
        return true;
    }

    public bool SetFeatureUnlocked(string policyId, bool unlocked)
    {
        if (string.IsNullOrWhiteSpace(policyId))
        {
            return false;
        }

        lock (_sync)
        {
            GetOrCreatePolicy(policyId).Unlocked = unlocked;
        }
        _saveSettings();
        return true;
    }

    /// <summary>
    /// Negative limits become null, meaning no limit. A limit of 0 blocks every use, since any
    /// count is at least 0.
    /// </summary>
    public bool SetUsageLimits(string policyId, int? totalLimit, int? dailyLimit)
    {
        if (string.IsNullOrWhiteSpace(policyId))
        {
            return false;
        }

        lock (_sync)
        {
            var policy = GetOrCreatePolicy(policyId);
            policy.TotalLimit = NormalizeLimit(totalLimit);
            policy.DailyLimit = NormalizeLimit(dailyLimit);
        }
        _saveSettings();
        return true;
    }

    /// <summary>
    /// Removes all counters for the id, both total and daily; the policy and its limits stay.
    /// </summary>
    public bool ResetUsage(string policyId)
    {
        if (string.IsNullOrWhiteSpace(policyId))
        {
            return false;
        }

        lock (_sync)
        {
            _settings.FeatureUsage.Remove(policyId);
        }
        _saveSettings();
        return true;
    }

    /// <summary>
    /// Uses the effective policy, so the background-removal cap for ordinary users shows up here.
    /// Example: daily limit 3, used today 5 gives 0 remaining, not -2. Remaining is null when there
    /// is no daily limit.
    /// </summary>
    public FeatureUsageSummary GetUsageSummary(string policyId)
    {
        lock (_sync)
        {
            var policy = GetEffectivePolicy(policyId);
            var usage = GetUsageSnapshot(policyId);
            int? remainingToday = policy.DailyLimit.HasValue
                ? Math.Max(0, policy.DailyLimit.Value - usage.UsedToday)
                : null;
            return new FeatureUsageSummary(
                usage.TotalUsed,
                usage.UsedToday,
                policy.TotalLimit,
                policy.DailyLimit,
                remainingToday,
                IsOrdinaryUser());
        }
    }

    public bool CanConsumeUsage(string policyId, string displayName, int count, out string message)
    {
        lock (_sync)
        {
            return CanConsumeUsageLocked(policyId, displayName, Math.Max(1, count), out message);
        }
    }

    /// <summary>
    /// Check and increment happen under one lock, so two callers can't both pass the check and then
    /// exceed the limit together. Counts below 1 are treated as 1.
    /// </summary>
    public bool TryConsumeUsage(string policyId, string displayName, int count, out string message)
    {
        count = Math.Max(1, count);
        lock (_sync)
        {
            if (!CanConsumeUsageLocked(policyId, displayName, count, out message))
            {
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                // Only the given policy id is counted here, unlike RecordExecution, which also
                // counts the module.
                IncrementUsage(policyId);
            }
        }
        _saveSettings();
        return true;
    }

    /// <summary>
    /// Overwrites today's count with an external value, clamped to at least 0. TotalUsed is raised
    /// so it is never below UsedToday; for example, total 2 synced with 5 becomes 5.
    /// </summary>
    public void SyncDailyUsage(string policyId, int usedToday)
    {
        if (string.IsNullOrWhiteSpace(policyId))
        {
            return;
        }

        lock (_sync)
        {
            var usage = GetOrCreateUsage(policyId);
            usage.DayKey = TodayKey();
            usage.UsedToday = Math.Max(0, usedToday);
            usage.TotalUsed = Math.Max(usage.TotalUsed, usage.UsedToday);
            usage.LastUsedUtc = DateTime.UtcNow;
        }
        _saveSettings();
    }

    public FeatureAccessClientState GetClientState()
    {
        lock (_sync)
        {
            // Only access-controlled routes are listed, ordered by module id, then by the kind's
            // enum order, then by route key.
            var items = _routes.Values
                .Where(route => route.AccessControlled)
                .OrderBy(route => route.ModuleId, StringComparer.OrdinalIgnoreCase)
                .ThenBy(route => route.Kind)
                .ThenBy(route => route.RouteKey, StringComparer.OrdinalIgnoreCase)
                .Select(route =>
                {
                    var decision = CanExecute(route);
                    var policy = GetEffectivePolicy(route.FeatureId);
                    var usage = GetUsageSnapshot(route.FeatureId);
                    return new FeatureAccessClientItem(
                        route.ModuleId,
                        RouteKindName(route.Kind),
                        route.RouteKey,
                        route.FeatureId,
                        route.DisplayName,
                        decision.Allowed,
                        decision.Message,
                        policy.Enabled,
                        policy.Unlocked,
                        usage.TotalUsed,
                        usage.UsedToday,
                        policy.TotalLimit,
                        policy.DailyLimit);
                })
                .ToArray();

            return new FeatureAccessClientState(items);
        }
    }

    /// <summary>
    /// Catalog-managed or access-controlled routes must match their catalog declaration: the same
    /// required capabilities, and the same maturity, or a developer-only Experimental route over a
    /// Production declaration. Every route must carry a host declaration. Its required capabilities
    /// must also be a subset of the resolved host profile's capabilities.
    /// </summary>
    private FeatureAccessDecision CheckHostSupport(FeatureRouteDescriptor descriptor)
    {
        var presentationManaged = descriptor.AccessControlled
            || PresentationFeatureCatalog.IsCatalogManagedId(descriptor.FeatureId);
        if (presentationManaged)
        {
            if (!PresentationFeatureCatalog.TryGet(descriptor.FeatureId, out var declaration))
            {
                return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：功能标识未登记宿主能力，已安全关闭");
            }

            var maturityMatches = descriptor.Maturity == declaration.Maturity;
            var developerAliasApproved = descriptor.DeveloperOnly
                && descriptor.Maturity == PresentationFeatureMaturity.Experimental
                && declaration.Maturity == PresentationFeatureMaturity.Production;
            if (descriptor.RequiredCapabilities != declaration.RequiredCapabilities
                || (maturityMatches == false && developerAliasApproved == false))
            {
                return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：路由声明与功能目录不一致，已安全关闭");
            }
        }

        if (!descriptor.HostDeclarationPresent)
        {
            return FeatureAccessDecision.Deny(
                descriptor,
                descriptor.DisplayName + "：未声明宿主能力和成熟度，已安全关闭");
        }

        if (!PresentationHosts.TryResolve(_hostKind, out var profile))
        {
            return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：未识别当前演示宿主，已安全关闭");
        }

        // Keeps the required flags the host lacks; for example, a route needing Text and Theme on
        // a host with only Text leaves Theme, which is named in the message.
        var missing = descriptor.RequiredCapabilities & ~profile.Capabilities;
        if (missing != PresentationHostCapabilities.None)
        {
            return FeatureAccessDecision.Deny(
                descriptor,
                $"{descriptor.DisplayName}：{profile.DisplayName} 暂不支持" +
                $"（缺少宿主能力：{DescribeCapabilities(missing)}）");
        }

        return FeatureAccessDecision.Allow(descriptor);
    }

    private static bool IsPresentationFeatureRoute(FeatureRouteDescriptor descriptor) =>
        descriptor.AccessControlled
        || descriptor.RequiredCapabilities != PresentationHostCapabilities.None
        || PresentationFeatureCatalog.IsCatalogManagedId(descriptor.FeatureId);

    /// <summary>
    /// Lists the names of the known flags fully set in the value, joined with commas. If none
    /// match, for instance with None, the enum's own ToString is returned instead.
    /// </summary>
    private static string DescribeCapabilities(PresentationHostCapabilities capabilities)
    {
        var descriptions = new[]
        {
            (PresentationHostCapabilities.ComAutomation, nameof(PresentationHostCapabilities.ComAutomation)),
            (PresentationHostCapabilities.Selection, nameof(PresentationHostCapabilities.Selection)),
            (PresentationHostCapabilities.BasicShapes, nameof(PresentationHostCapabilities.BasicShapes)),
            (PresentationHostCapabilities.Text, nameof(PresentationHostCapabilities.Text)),
            (PresentationHostCapabilities.ShapeFormatting, nameof(PresentationHostCapabilities.ShapeFormatting)),
            (PresentationHostCapabilities.PictureInsert, nameof(PresentationHostCapabilities.PictureInsert)),
            (PresentationHostCapabilities.PictureExport, nameof(PresentationHostCapabilities.PictureExport)),
            (PresentationHostCapabilities.UndoBoundary, nameof(PresentationHostCapabilities.UndoBoundary)),
            (PresentationHostCapabilities.Theme, nameof(PresentationHostCapabilities.Theme)),
            (PresentationHostCapabilities.ApplicationEvents, nameof(PresentationHostCapabilities.ApplicationEvents)),
            (PresentationHostCapabilities.InProcessShortcuts, nameof(PresentationHostCapabilities.InProcessShortcuts)),
            (PresentationHostCapabilities.NativeTaskPane, nameof(PresentationHostCapabilities.NativeTaskPane)),
            (PresentationHostCapabilities.ExecuteMso, nameof(PresentationHostCapabilities.ExecuteMso)),
            (PresentationHostCapabilities.NativeDrawingTools, nameof(PresentationHostCapabilities.NativeDrawingTools)),
            (PresentationHostCapabilities.ObjectFormatPane, nameof(PresentationHostCapabilities.ObjectFormatPane)),
            (PresentationHostCapabilities.AnimationTimeline, nameof(PresentationHostCapabilities.AnimationTimeline)),
            (PresentationHostCapabilities.ThumbnailDrop, nameof(PresentationHostCapabilities.ThumbnailDrop)),
            (PresentationHostCapabilities.StatefulScale, nameof(PresentationHostCapabilities.StatefulScale)),
            (PresentationHostCapabilities.SlideSnapshotRpc, nameof(PresentationHostCapabilities.SlideSnapshotRpc)),
            (PresentationHostCapabilities.ExtendedFeatureRpc, nameof(PresentationHostCapabilities.ExtendedFeatureRpc))
        }
        .Where(item => (capabilities & item.Item1) == item.Item1)
        .Select(item => item.Item2)
        .ToArray();
        return descriptions.Length == 0 ? capabilities.ToString() : string.Join(", ", descriptions);
    }

    /// <summary>
    /// Order of checks: enabled, unlocked, total limit, daily limit. A limit is reached when used
    /// is at or above it; for example, daily limit 3 with 3 used today denies. Only the daily-limit
    /// denial uses UsageLimitMessage.
    /// </summary>
    private FeatureAccessDecision CheckPolicy(string policyId, FeatureRouteDescriptor descriptor)
    {
        var policy = GetEffectivePolicy(policyId);
        if (!policy.Enabled)
        {
            return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：功能已关闭");
        }

        if (!policy.Unlocked)
        {
            return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：功能未解锁");
        }

        var usage = GetUsageSnapshot(policyId);
        if (policy.TotalLimit.HasValue && usage.TotalUsed >= policy.TotalLimit.Value)
        {
            return FeatureAccessDecision.Deny(descriptor, descriptor.DisplayName + "：总次数已用完");
        }

        if (policy.DailyLimit.HasValue && usage.UsedToday >= policy.DailyLimit.Value)
        {
            return FeatureAccessDecision.Deny(descriptor, UsageLimitMessage(descriptor.FeatureId, descriptor.DisplayName!, policy, usage, 1));
        }

        return FeatureAccessDecision.Allow(descriptor);
    }

    /// <summary>
    /// Returns a copy, so the background-removal cap below never changes the stored policy. An id
    /// with no stored policy gets a new FeatureAccessPolicy's defaults.
    /// </summary>
    private FeatureAccessPolicy GetEffectivePolicy(string policyId)
    {
        var stored = _settings.FeaturePolicies.TryGetValue(policyId, out var existing)
            ? existing
            : new FeatureAccessPolicy();
        var policy = new FeatureAccessPolicy
        {
            Enabled = stored.Enabled,
            Unlocked = stored.Unlocked,
            TotalLimit = stored.TotalLimit,
            DailyLimit = stored.DailyLimit
        };

        if (string.Equals(policyId, "feature:efficiency.backgroundRemoval", StringComparison.OrdinalIgnoreCase)
            && IsOrdinaryUser())
        {
            // For ordinary users background removal is capped at 3 a day: a stored limit of 10
            // becomes 3, a stored limit of 2 stays 2, and no limit becomes 3.
            policy.DailyLimit = policy.DailyLimit.HasValue
                ? Math.Min(policy.DailyLimit.Value, 3)
                : 3;
        }

        return policy;
    }

    /// <summary>
    /// Wraps the policy id in a throwaway access-controlled descriptor so CheckPolicy can be
    /// reused, which denies an already exhausted quota. The second test then denies a request that
    /// would overshoot. Example: daily limit 3, used 1, count 3 gives 1 + 3 = 4 &gt; 3, so it is
    /// denied.
    /// </summary>
    private bool CanConsumeUsageLocked(string policyId, string displayName, int count, out string message)
    {
        var descriptor = new FeatureRouteDescriptor(
            "advanced-compute",
            FeatureRouteKind.UiMessage,
            policyId,
            policyId,
            displayName,
            AccessControlled: true,
            DeveloperOnly: false,
            TrackUsage: false,
            Maturity: PresentationFeatureMaturity.Production,
            RequiredCapabilities: PresentationHostCapabilities.None,
            HostDeclarationPresent: false);
        var decision = CheckPolicy(policyId, descriptor);
        if (!decision.Allowed)
        {
            message = decision.Message!;
            return false;
        }

        var policy = GetEffectivePolicy(policyId);
        var usage = GetUsageSnapshot(policyId);
        if ((policy.TotalLimit.HasValue && usage.TotalUsed + count > policy.TotalLimit.Value)
            || (policy.DailyLimit.HasValue && usage.UsedToday + count > policy.DailyLimit.Value))
        {
            message = UsageLimitMessage(policyId, displayName, policy, usage, count);
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Background removal with a daily limit gets a detailed message with the limit and what
    /// remains today, and mentions the image count only when more than one is requested. Other ids
    /// get a short daily-limit or general shortage message.
    /// </summary>
    private string UsageLimitMessage(string policyId, string displayName, FeatureAccessPolicy policy, FeatureUsageRecord usage, int requestedCount)
    {
        if (string.Equals(policyId, "feature:efficiency.backgroundRemoval", StringComparison.OrdinalIgnoreCase) && policy.DailyLimit.HasValue)
        {
            var remaining = Math.Max(0, policy.DailyLimit.Value - usage.UsedToday);
            var selectedText = requestedCount > 1 ? $"本次选择了 {requestedCount} 张图片，" : string.Empty;
            return $"{displayName}是需要消耗云端算力的高级功能。普通用户每天可使用 {policy.DailyLimit.Value} 次，{selectedText}今日剩余 {remaining} 次。";
        }

        return policy.DailyLimit.HasValue
            ? displayName + "：今日次数已用完"
            : displayName + "：可用次数不足";
    }

    /// <summary>
    /// Signed-out or absent accounts count as ordinary. Signed-in accounts are ordinary unless
    /// their status is "active" and their tier is something other than empty, free, basic or
    /// standard, both compared after trimming and lower-casing. For example, status "Active" with
    /// tier "Pro" is not ordinary.
    /// </summary>
    private bool IsOrdinaryUser()
    {
        var account = _settings.BralefenAccount;
        if (account?.SignedIn != true)
        {
            return true;
        }

        var status = (account.EntitlementStatus ?? string.Empty).Trim().ToLowerInvariant();
        var tier = (account.EntitlementTier ?? string.Empty).Trim().ToLowerInvariant();
        return !string.Equals(status, "active", StringComparison.Ordinal)
            || tier is "" or "free" or "basic" or "standard";
    }

    private FeatureAccessPolicy GetOrCreatePolicy(string policyId)
    {
        if (!_settings.FeaturePolicies.TryGetValue(policyId, out var policy))
        {
            policy = new FeatureAccessPolicy();
            _settings.FeaturePolicies[policyId] = policy;
        }

        return policy;
    }

    /// <summary>
    /// Read-only view of usage: a missing record yields zeros. A record from an earlier day yields
    /// a new record with UsedToday 0 and the stored total, so a day rollover is seen without
    /// changing stored data. A same-day record is returned as the stored object itself.
    /// </summary>
    private FeatureUsageRecord GetUsageSnapshot(string policyId)
    {
        if (!_settings.FeatureUsage.TryGetValue(policyId, out var usage))
        {
            return new FeatureUsageRecord { DayKey = TodayKey() };
        }

        if (!string.Equals(usage.DayKey, TodayKey(), StringComparison.Ordinal))
        {
            return new FeatureUsageRecord
            {
                TotalUsed = usage.TotalUsed,
                DayKey = TodayKey(),
                UsedToday = 0,
                LastUsedUtc = usage.LastUsedUtc
            };
        }

        return usage;
    }

    /// <summary>
    /// Rolls the stored record to today before counting, so UsedToday restarts at 0 on a new day
    /// while TotalUsed keeps growing.
    /// </summary>
    private void IncrementUsage(string policyId)
    {
        var usage = GetOrCreateUsage(policyId);
        if (!string.Equals(usage.DayKey, TodayKey(), StringComparison.Ordinal))
        {
            usage.DayKey = TodayKey();
            usage.UsedToday = 0;
        }

        usage.TotalUsed++;
        usage.UsedToday++;
        usage.LastUsedUtc = DateTime.UtcNow;
    }

    private FeatureUsageRecord GetOrCreateUsage(string policyId)
    {
        if (!_settings.FeatureUsage.TryGetValue(policyId, out var usage))
        {
            usage = new FeatureUsageRecord { DayKey = TodayKey() };
            _settings.FeatureUsage[policyId] = usage;
        }

        return usage;
    }

    private static int? NormalizeLimit(int? value)
    {
        return value is null or < 0 ? null : value.Value;
    }

    private static string RouteCatalogKey(FeatureRouteKind kind, string routeKey)
    {
        return RouteKindName(kind) + ":" + routeKey;
    }

    private static string RouteKindName(FeatureRouteKind kind)
    {
        return kind switch
        {
            FeatureRouteKind.UiAction => "uiAction",
            FeatureRouteKind.UiMessage => "uiMessage",
            FeatureRouteKind.ShortcutCommand => "shortcutCommand",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Day keys use the UTC date, so daily counters roll over at UTC midnight, not local midnight.
    /// </summary>
    private static string TodayKey()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd");
    }
}
