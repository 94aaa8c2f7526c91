/*
 * Builds the snapshot of account and beta-access state that the user panel shows, reading the
 * account from the settings it is given. GetClientState normalizes that account, then fills a
 * UserPanelClientState from the private helpers, which turn the tier, status, beta fields and sync
 * time into display text. The static checks compare trimmed values case-insensitively, and every
 * beta gate runs through HasActiveBetaScope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyvaRix.Models;

namespace SyvaRix.Services;

internal sealed class UserPanelStateService
{
    private readonly AppSettings _settings;

    public UserPanelStateService(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Normalize runs before any field is read, so the helpers and the returned state all see the
    /// same adjusted account.
    /// </summary>
    public UserPanelClientState GetClientState()
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        // Developer features are gated on the experimental beta scope, not on IsActiveDeveloper.
        var developerFeaturesAvailable = CanUseExperimentalFeatures(account);
        var betaAccessStatus = account.BetaAccessStatus;
        var betaAccessMessage = BetaAccessMessage(account);
        var betaAccessScopes = account.BetaAccessScopes.ToArray();
        var betaAccessVerifiedOnline = account.BetaAccessVerifiedOnline;

        if (account.SignedIn)
        {
            // Falls back to the email when the user name is blank or whitespace.
            var userName = string.IsNullOrWhiteSpace(account.UserName)
                ? account.Email
                : account.UserName;
            var entitlement = EntitlementText(account.EntitlementTier, account.EntitlementStatus);
            return new UserPanelClientState(
                true,
                true,
                true,
                developerFeaturesAvailable,
                betaAccessStatus,
                betaAccessMessage,
                betaAccessScopes,
                betaAccessVerifiedOnline,
                userName,
                account.Email,
                entitlement,
                LastSyncText(account),
                ProductInfo.VersionText);
        }

        // When signed out, the name and email are empty, the entitlement is the basic-tier label
        // and the sync line becomes a sign-in prompt; both branches report the backend ready and
        // login available.
        return new UserPanelClientState(
            true,
            false,
            true,
            developerFeaturesAvailable,
            betaAccessStatus,
            betaAccessMessage,
            betaAccessScopes,
            betaAccessVerifiedOnline,
            string.Empty,
            string.Empty,
            "基础版",
            "登录后同步账号信息",
            ProductInfo.VersionText);
    }

    /// <summary>
    /// True only for a signed-in account whose trimmed tier is "developer" and status is "active",
    /// in any case; a null tier or status counts as empty.
    /// </summary>
    internal static bool IsActiveDeveloper(BralefenAccountState? account)
    {
        if (account is null || !account.SignedIn)
        {
            return false;
        }

        var tier = (account.EntitlementTier ?? string.Empty).Trim();
        if (!string.Equals(tier, "developer", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals((account.EntitlementStatus ?? string.Empty).Trim(), "active", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passing false for includeLabs always denies; null or true defers to the experimental-scope
    /// check.
    /// </summary>
    internal static bool CanUseDeveloperFeatures(BralefenAccountState? account, bool? includeLabs = null)
    {
        if (includeLabs == false)
        {
            return false;
        }

        return CanUseExperimentalFeatures(account);
    }

    internal static bool CanUseExperimentalFeatures(BralefenAccountState? account)
        => HasActiveBetaScope(account, "experimental");

    /// <summary>
    /// Every condition must hold: signed in, non-blank email and session token, online
    /// verification, an "active" status, an expiry that has not passed, and at least one scope
    /// matching after trimming.
    /// </summary>
    private static bool HasActiveBetaScope(BralefenAccountState? account, string requiredScope)
    {
        if (account is null || !account.SignedIn || string.IsNullOrWhiteSpace(account.Email) || string.IsNullOrWhiteSpace(account.SessionToken) || !account.BetaAccessVerifiedOnline)
        {
            return false;
        }

        if (!string.Equals((account.BetaAccessStatus ?? string.Empty).Trim(), "active", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An expiry equal to the current UTC time already counts as expired.
        if (account.BetaAccessExpiresAtUtc is { } expiresAtUtc && expiresAtUtc.ToUniversalTime() <= DateTime.UtcNow)
        {
            return false;
        }

        return (account.BetaAccessScopes ?? Array.Empty<string>()).Any(scope =>
            string.Equals((scope ?? string.Empty).Trim(), requiredScope, StringComparison.OrdinalIgnoreCase));
    }

    private static string BetaAccessMessage(BralefenAccountState account)
    {
        if (!account.SignedIn)
        {
            return "登录后可兑换内测邀请码";
        }

        // Comes before the expiry and stored-message checks, so an unverified account that claims
        // access or holds scopes is asked to verify online first.
        if (!account.BetaAccessVerifiedOnline &&
            (string.Equals(account.BetaAccessStatus, "active", StringComparison.OrdinalIgnoreCase) || (account.BetaAccessScopes?.Length ?? 0) > 0))
        {
            return "需要联网验证内测资格";
        }

        if (account.BetaAccessExpiresAtUtc is { } expiresAtUtc && expiresAtUtc.ToUniversalTime() <= DateTime.UtcNow)
        {
            return "内测资格已过期";
        }

        // A non-blank message stored on the account wins over the computed "granted" and status
        // texts.
        if (!string.IsNullOrWhiteSpace(account.BetaAccessMessage))
        {
            return account.BetaAccessMessage;
        }

        if (CanUseExperimentalFeatures(account))
        {
            return "已获得内测资格";
        }

        // These cases match the raw status exactly, so "Expired" or " expired" falls through to
        // the default unlock prompt.
        return account.BetaAccessStatus switch
        {
            "expired" => "内测资格已过期",
            "revoked" => "内测资格已撤销",
            "suspended" => "内测资格已暂停",
            _ => "输入内测邀请码后解锁",
        };
    }

    /// <summary>
    /// Any status other than "active" gives the basic label whatever the tier; tier " Pro " with
    /// status "ACTIVE" gives the professional label.
    /// </summary>
    private static string EntitlementText(string tier, string status)
    {
        var s = (status ?? string.Empty).Trim().ToLowerInvariant();
        var t = (tier ?? string.Empty).Trim().ToLowerInvariant();
        if (s == "active")
        {
            return t switch
            {
                "team" => "团队版",
                "enterprise" => "企业版",
                "pro" => "专业版",
                "developer" => "开发者账号",
                _ => "基础版",
            };
        }

        return "基础版";
    }

    private static string LastSyncText(BralefenAccountState account)
    {
        // A sync time is shown in local time as month-day hour:minute, and the version text is
        // shown when there is none.
        return account.LastSyncedAtUtc is { } time
            ? $"同步：{time.ToLocalTime():MM-dd HH:mm}"
            : ProductInfo.VersionText;
    }
}

/// <summary>
/// Immutable view model sent to the panel; Entitlement and LastSync hold display text, not raw
/// codes.
/// </summary>
internal sealed record UserPanelClientState(
    bool BackendReady,
    bool SignedIn,
    bool LoginAvailable,
    bool DeveloperFeaturesAvailable,
    string BetaAccessStatus,
    string BetaAccessMessage,
    IReadOnlyList<string> BetaAccessScopes,
    bool BetaAccessVerifiedOnline,
    string UserName,
    string Email,
    string Entitlement,
    string LastSync,
    string VersionText);
