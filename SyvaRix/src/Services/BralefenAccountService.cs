/*
 * Keeps a desktop client's account state, held in the shared settings object, in step with a
 * remote account service through JSON POST requests. Every request goes through PostJsonAsync,
 * which picks the base address, adds the bearer session token, parses the reply and throws
 * BralefenApiException unless the reply is a 2xx with "ok": true. Sign-in takes two steps.
 * SendLoginCodeAsync records a purpose per email, and VerifyLoginCodeAsync uses it, stores the
 * session through ApplySiteSession, then loads tier and beta access through
 * ResolveEntitlementAsync. The calls that carry a session token wipe the local session through
 * ClearLocalSession when the service answers with a session error code, and state changes are
 * persisted through the saveSettings callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyvaRix.Models;

namespace SyvaRix.Services;

internal sealed class BralefenAccountService
{
    /// <summary>
    /// Error code the service uses when the daily cut-out quota is spent. FriendlyError maps it to
    /// a message, and because it is public, callers can compare a caught BralefenApiException's
    /// ErrorCode against it.
    /// </summary>
    public const string BackgroundRemovalQuotaExceeded = "background_removal_quota_exceeded";
    /// <summary>
    /// Used by every instance that is not given its own client. The 18-second timeout turns a
    /// stalled request into a cancellation exception, which the callers' catch blocks handle like
    /// any other failure.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(18),
    };

    /// <summary>
    /// Web defaults apply camelCase names when serializing, so properties of the diagnostic event
    /// objects go out in camelCase like the anonymous request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Base address for every request unless the configured ApiBaseUrl parses as a loopback
    /// address; see IsLoopbackApi.
    /// </summary>
    private static readonly Uri OfficialApiBaseUri = new("https://account-service.example/");
    private readonly AppSettings _settings;
    private readonly Action _saveSettings;
    private readonly HttpClient _http;
    /// <summary>
    /// Purpose returned by the send step, keyed by normalized email without regard to case. An
    /// entry is removed only after the server accepts a code, so a rejected code leaves it in place
    /// for the next attempt. Entries live only as long as this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pendingCodePurposes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An injected HttpClient replaces the shared one, which lets tests supply their own handler.
    /// The account state is normalized before anything reads it.
    /// </summary>
    public BralefenAccountService(AppSettings settings, Action saveSettings, HttpClient? httpClient = null)
    {
        _settings = settings;
        _saveSettings = saveSettings;
        _http = httpClient ?? SharedHttp;
        _settings.BralefenAccount.Normalize();
    }

    public bool SignedIn => _settings.BralefenAccount.SignedIn;

    /// <summary>
    /// Returns true only when the service accepted the batch. Every failure, including a bad
    /// session, a timeout or cancellation, ends as false rather than an exception. A rejected
    /// session also clears the local sign-in.
    /// </summary>
    public async Task<bool> UploadOperationDiagnosticsAsync(IReadOnlyList<OperationDiagnosticEvent> events, CancellationToken cancellationToken = default)
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        if (!account.SignedIn || string.IsNullOrWhiteSpace(account.SessionToken) || events is not { Count: > 0 })
        {
            return false;
        }

        // Nulls are dropped first, then the first 12 are taken, then each is normalized on the
        // caller's own objects, and only then are events without Operation or Outcome dropped. So
        // 15 events whose third lacks an Outcome send 11, not 12.
        var normalized = events
            .Where(static item => item is not null)
            .Take(12)
            .Select(static item =>
            {
                item.Normalize();
                return item;
            })
            .Where(static item => !string.IsNullOrWhiteSpace(item.Operation) && !string.IsNullOrWhiteSpace(item.Outcome))
            .ToArray();
        if (normalized.Length == 0)
        {
            return false;
        }

        try
        {
            await PostJsonAsync(
                "/site/api/bralefen/operation-diagnostics",
                new
                {
                    channel = "bralefen",
                    events = normalized,
                },
                cancellationToken,
                account.SessionToken).ConfigureAwait(false);
            return true;
        }
        catch (BralefenApiException ex) when (IsInvalidSession(ex.ErrorCode))
        {
            ClearLocalSession(ex.Message);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The email is checked locally before any request. A server rejection surfaces as
    /// BralefenApiException with a mapped message.
    /// </summary>
    public async Task<BralefenLoginCodeResult> SendLoginCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        var cleanEmail = NormalizeEmail(email);
        if (!IsValidEmail(cleanEmail))
        {
            throw new InvalidOperationException("请输入正确的邮箱地址");
        }

        var json = await PostJsonAsync(
            "/site/api/auth/code/send",
            new
            {
                email = cleanEmail,
                purpose = "access",
                channel = "bralefen",
                deviceId = "bralefen-desktop",
                privacyAccepted = true,
            },
            cancellationToken).ConfigureAwait(false);

        // Anything other than "login" or "register", including a missing purpose, becomes
        // "access". VerifyLoginCodeAsync sends the stored value back.
        var purpose = NormalizeAccessPurpose(ReadString(json, "purpose", "access"));
        _pendingCodePurposes[cleanEmail] = purpose;
        // The resend delay defaults to 60 seconds when the reply lacks it. A preview code is
        // passed on only when talking to a loopback API, and is empty otherwise whatever the
        // server sent.
        return new BralefenLoginCodeResult(
            ReadInt(json, "resendInSeconds", 60),
            IsLoopbackApi() ? ReadString(json, "previewCode", "") : string.Empty,
            purpose);
    }

    public async Task<BralefenAccountSyncResult> VerifyLoginCodeAsync(string email, string code, CancellationToken cancellationToken = default)
    {
        var cleanEmail = NormalizeEmail(email);
        // Non-digits are stripped and at most six digits are kept. For example, "12 34-56" becomes
        // "123456" and "1234567" becomes "123456"; fewer than six digits fails the check below.
        var cleanCode = new string((code ?? string.Empty).Where(char.IsDigit).Take(6).ToArray());
        if (!IsValidEmail(cleanEmail))
        {
            throw new InvalidOperationException("请输入正确的邮箱地址");
        }

        if (cleanCode.Length != 6)
        {
            throw new InvalidOperationException("请输入 6 位验证码");
        }

        // With no recorded purpose, as when the code was requested by another instance, "access"
        // is sent.
        var purpose = _pendingCodePurposes.TryGetValue(cleanEmail, out var pendingPurpose)
            ? pendingPurpose
            : "access";
        var json = await PostJsonAsync(
            "/site/api/auth/code/verify",
            new
            {
                email = cleanEmail,
                code = cleanCode,
                purpose,
                channel = "bralefen",
                deviceId = "bralefen-desktop",
                privacyAccepted = true,
            },
            cancellationToken).ConfigureAwait(false);
        // Reached only when the server accepted the code, because PostJsonAsync throws on any
        // rejection.
        _pendingCodePurposes.TryRemove(cleanEmail, out _);

        // With preserveCachedEntitlement false, a fresh sign-in always discards the cached tier
        // and beta state before the lookup below refills them.
        ApplySiteSession(json, cleanEmail, preserveCachedEntitlement: false);
        var successMessage = ReadBool(json, "isNewUser", false) ? "账号已创建并登录" : "登录成功";
        // The sign-in counts as successful even if the entitlement lookup fails; only a session
        // rejection clears the session and rethrows.
        try
        {
            // The verify reply is passed as fallback, so beta access found there is used when the
            // entitlement reply has none.
            await ResolveEntitlementAsync(cancellationToken, authenticatedBetaFallback: json).ConfigureAwait(false);
            return new BralefenAccountSyncResult(true, successMessage);
        }
        catch (BralefenApiException ex) when (IsInvalidSession(ex.ErrorCode))
        {
            ClearLocalSession(ex.Message);
            throw;
        }
        catch (Exception ex)
        {
            var account = _settings.BralefenAccount;
            account.LastError = ex.Message;
            account.LastSyncedAtUtc = DateTime.UtcNow;
            _saveSettings();
            return new BralefenAccountSyncResult(true, successMessage + "，权益同步暂不可用");
        }
    }

    public async Task<BralefenAccountSyncResult> RefreshSessionAsync(CancellationToken cancellationToken = default)
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        if (!account.SignedIn)
        {
            return new BralefenAccountSyncResult(false, "未登录");
        }

        // Cleared before the request so a failed refresh never leaves beta access marked as
        // verified online. ApplyBetaAccess sets it again on success, and the general catch below
        // persists the cleared flag.
        account.BetaAccessVerifiedOnline = false;
        try
        {
            var json = await PostJsonAsync(
                "/site/api/auth/session",
                new
                {
                    sessionToken = account.SessionToken,
                    channel = "bralefen",
                    deviceId = "bralefen-desktop",
                },
                cancellationToken,
                account.SessionToken).ConfigureAwait(false);
            // Cached entitlement is kept unless the reply carries a different email or account id
            // than the stored one.
            ApplySiteSession(json, account.Email, preserveCachedEntitlement: true);
            await ResolveEntitlementAsync(cancellationToken, authenticatedBetaFallback: json).ConfigureAwait(false);
            return new BralefenAccountSyncResult(true, "账号已同步");
        }
        catch (BralefenApiException ex) when (IsInvalidSession(ex.ErrorCode))
        {
            ClearLocalSession(ex.Message);
            return new BralefenAccountSyncResult(false, ex.Message);
        }
        catch (Exception ex)
        {
            account.LastError = ex.Message;
            account.LastSyncedAtUtc = DateTime.UtcNow;
            _saveSettings();
            return new BralefenAccountSyncResult(false, ex.Message);
        }
    }

    public async Task<BralefenBetaInviteResult> RedeemBetaInviteAsync(string? invitationCode, CancellationToken cancellationToken = default)
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        if (!account.SignedIn || string.IsNullOrWhiteSpace(account.SessionToken))
        {
            throw new InvalidOperationException("请先登录账号，再兑换内测邀请码");
        }

        // NormalizeBetaInviteCode already rejects codes longer than 96 characters or with other
        // characters, so accepted codes are 6 to 96 characters long.
        var cleanCode = NormalizeBetaInviteCode(invitationCode);
        if (cleanCode.Length < 6)
        {
            throw new InvalidOperationException("请输入正确的内测邀请码");
        }

        try
        {
            var response = await PostJsonAsync(
                "/site/api/beta-access/redeem",
                new
                {
                    invitationCode = cleanCode,
                    channel = "bralefen",
                    deviceId = "bralefen-desktop",
                },
                cancellationToken,
                account.SessionToken).ConfigureAwait(false);
            // A reply without a betaAccess object, at the top level or under entitlement, wipes
            // the cached beta state and fails the redemption.
            if (!ApplyBetaAccess(response))
            {
                ResetBetaAccess(account);
                throw new InvalidOperationException("服务器未返回测试资格状态，请刷新后重试");
            }

            account.LastError = string.Empty;
            account.LastSyncedAtUtc = DateTime.UtcNow;
            account.Normalize();
            _saveSettings();
            // The server's own message is shown when it sent one; otherwise a default confirmation
            // is used.
            return new BralefenBetaInviteResult(
                true,
                string.IsNullOrWhiteSpace(account.BetaAccessMessage) ? "内测资格已绑定到当前账号" : account.BetaAccessMessage,
                account.BetaAccessStatus,
                account.BetaAccessScopes);
        }
        catch (BralefenApiException ex) when (IsInvalidSession(ex.ErrorCode))
        {
            ClearLocalSession(ex.Message);
            throw;
        }
    }

    // The cloud cut-out of a PNG picture for the signed-in account: the service counts it against the
    // account's daily quota and answers with the cut-out PNG and what is left of the quota today.
    public async Task<BralefenBackgroundRemovalResult> RemoveBackgroundAsync(byte[] picture, CancellationToken cancellationToken = default)
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        if (!account.SignedIn || string.IsNullOrWhiteSpace(account.SessionToken))
        {
            throw new InvalidOperationException("请先在设置面板登录账号");
        }

        try
        {
            // The picture travels base64-encoded inside the JSON body, so the request is about a
            // third larger than the PNG.
            var json = await PostJsonAsync(
                "/v1/background-removal",
                new
                {
                    image = Convert.ToBase64String(picture),
                    channel = "bralefen",
                    deviceId = "bralefen-desktop",
                    product = "ppt-plugin",
                },
                cancellationToken,
                account.SessionToken).ConfigureAwait(false);
            return new BralefenBackgroundRemovalResult(
                Convert.FromBase64String(ReadString(json, "image")),
                json.TryGetProperty("remainingToday", out _) ? ReadInt(json, "remainingToday") : null);
        }
        catch (BralefenApiException ex) when (IsInvalidSession(ex.ErrorCode))
        {
            ClearLocalSession(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// The result is always a success. Its message only tells whether the server confirmed the
    /// logout, and the finally block clears the local session in every case, cancellation included,
    /// since the bare catch also swallows that.
    /// </summary>
    public async Task<BralefenAccountSyncResult> SignOutAsync(CancellationToken cancellationToken = default)
    {
        var account = _settings.BralefenAccount;
        account.Normalize();
        // Read before the finally block wipes it from the account state.
        var sessionToken = account.SessionToken;
        try
        {
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                await PostJsonAsync(
                    "/site/api/auth/logout",
                    new
                    {
                        sessionToken,
                        channel = "bralefen",
                        deviceId = "bralefen-desktop",
                    },
                    cancellationToken,
                    sessionToken).ConfigureAwait(false);
            }

            return new BralefenAccountSyncResult(true, "已退出登录");
        }
        catch
        {
            return new BralefenAccountSyncResult(true, "已退出本机登录");
        }
        finally
        {
            ClearLocalSession();
        }
    }

    /// <summary>
    /// Fills tier, status and expiry, defaulting to "free" when missing, then beta access from this
    /// reply or else from the fallback reply, and resets beta access if neither has it. Exceptions
    /// are left to the callers, which decide whether to clear the session.
    /// </summary>
    private async Task ResolveEntitlementAsync(CancellationToken cancellationToken, JsonElement? authenticatedBetaFallback = null)
    {
        var account = _settings.BralefenAccount;
        var json = await PostJsonAsync(
            "/v1/entitlements/resolve",
            new
            {
                channel = "bralefen",
                deviceId = "bralefen-desktop",
                product = "ppt-plugin",
            },
            cancellationToken,
            account.SessionToken).ConfigureAwait(false);

        account.EntitlementTier = ReadString(json, "tier", "free");
        account.EntitlementStatus = ReadString(json, "status", "free");
        account.EntitlementExpiresAtUtc = ReadDate(json, "entitlementExpiresAt");
        var betaApplied = ApplyBetaAccess(json);
        if (!betaApplied && authenticatedBetaFallback is { } fallbackRoot)
        {
            betaApplied = ApplyBetaAccess(fallbackRoot);
        }

        if (!betaApplied)
        {
            ResetBetaAccess(account);
        }
        account.LastError = string.Empty;
        account.LastSyncedAtUtc = DateTime.UtcNow;
        account.Normalize();
        _saveSettings();
    }

    /// <summary>
    /// Precedence for email is user.email, then top-level email, then fallbackEmail. The session
    /// token keeps its old value when the reply omits it. The user name falls back from username to
    /// displayName, and the account id falls back to the email.
    /// </summary>
    private void ApplySiteSession(JsonElement json, string fallbackEmail, bool preserveCachedEntitlement)
    {
        var account = _settings.BralefenAccount;
        var previousEmail = account.Email;
        var previousAccountId = account.AccountId;

        account.Email = ReadString(json, "email", fallbackEmail);
        account.SessionToken = ReadString(json, "sessionToken", account.SessionToken);
        if (json.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
        {
            account.Email = ReadString(user, "email", account.Email);
            account.UserName = ReadString(user, "username", account.UserName);
            if (string.IsNullOrWhiteSpace(account.UserName))
            {
                account.UserName = ReadString(user, "displayName", account.UserName);
            }
            account.AccountId = ReadString(user, "accountId", account.AccountId);
        }

        account.AccountId = string.IsNullOrWhiteSpace(account.AccountId) ? account.Email : account.AccountId;
        // SignedIn is derived here and needs both a non-blank email and a non-blank session token.
        account.SignedIn = !string.IsNullOrWhiteSpace(account.Email) && !string.IsNullOrWhiteSpace(account.SessionToken);
        var identityChanged =
            (!string.IsNullOrWhiteSpace(previousEmail) && !string.Equals(previousEmail, account.Email, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(previousAccountId) && !string.Equals(previousAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase));
        if (!preserveCachedEntitlement || identityChanged)
        {
            ResetEntitlement(account);
        }

        account.LastError = string.Empty;
        account.LastSyncedAtUtc = DateTime.UtcNow;
        account.Normalize();
        _saveSettings();
    }

    private async Task<JsonElement> PostJsonAsync(string path, object body, CancellationToken cancellationToken, string bearerToken = "")
    {
        _settings.BralefenAccount.Normalize();
        var uri = new Uri(IsLoopbackApi() ? new Uri(_settings.BralefenAccount.ApiBaseUrl) : OfficialApiBaseUri, path.TrimStart('/'));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.UserAgent.ParseAdd("AlvoMex/1.0");
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }
        request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonElement root;
        try
        {
            // An empty body is parsed as "{}", which then fails the ok check. Clone is needed
            // because the document's memory is released when the using block ends.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            root = doc.RootElement.Clone();
        }
        catch
        {
            // A body that is not JSON reports a format error for 2xx replies and the HTTP status
            // otherwise.
            throw new InvalidOperationException(response.IsSuccessStatusCode ? "接口返回格式异常" : $"请求失败：HTTP {(int)response.StatusCode}");
        }

        // Success needs both a 2xx status and "ok" being the JSON literal true. A 200 reply with
        // "ok": "true" as a string is treated as failure.
        var ok = root.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
        if (!response.IsSuccessStatusCode || !ok)
        {
            var errorCode = ReadString(root, "error", "");
            var detail = ReadString(root, "message", "");
            // The error code is preferred over the detail text for mapping. Unknown values pass
            // through FriendlyError unchanged, and the HTTP status is used only when both are
            // blank.
            var message = FriendlyError(string.IsNullOrWhiteSpace(errorCode) ? detail : errorCode);
            if (string.IsNullOrWhiteSpace(message))
            {
                message = $"请求失败：HTTP {(int)response.StatusCode}";
            }

            throw new BralefenApiException(errorCode, message, (int)response.StatusCode);
        }

        return root;
    }

    private static string NormalizeEmail(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string NormalizeBetaInviteCode(string? value)
    {
        // Upper-casing happens before the character check, so lowercase input is accepted. An
        // empty or null code returns empty and is rejected by the caller's length check.
        var clean = (value ?? string.Empty).Trim().ToUpperInvariant();
        if (clean.Length > 96)
        {
            throw new InvalidOperationException("内测邀请码格式不正确");
        }
        if (clean.Any(static character => !(char.IsAsciiLetterOrDigit(character) || character is '-' or '_')))
        {
            throw new InvalidOperationException("内测邀请码格式不正确");
        }
        return clean;
    }

    private static string NormalizeAccessPurpose(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "login" => "login",
            "register" => "register",
            _ => "access",
        };
    }

    private bool IsLoopbackApi()
    {
        return Uri.TryCreate(_settings.BralefenAccount.ApiBaseUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    /// <summary>
    /// These four codes mean the stored session is no longer usable, and callers react by wiping
    /// the local session.
    /// </summary>
    private static bool IsInvalidSession(string errorCode)
    {
        return string.Equals(errorCode, "session_invalid", StringComparison.OrdinalIgnoreCase)
            || string.Equals(errorCode, "login_required", StringComparison.OrdinalIgnoreCase)
            || string.Equals(errorCode, "user_not_found", StringComparison.OrdinalIgnoreCase)
            || string.Equals(errorCode, "account_missing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also clears the protected copy of the token and resets all entitlement and beta fields
    /// before persisting.
    /// </summary>
    private void ClearLocalSession(string lastError = "")
    {
        var account = _settings.BralefenAccount;
        account.SignedIn = false;
        account.Email = string.Empty;
        account.UserName = string.Empty;
        account.AccountId = string.Empty;
        account.SessionToken = string.Empty;
        account.SessionTokenProtected = string.Empty;
        ResetEntitlement(account);
        account.LastError = lastError;
        account.LastSyncedAtUtc = DateTime.UtcNow;
        account.Normalize();
        _saveSettings();
    }

    private static void ResetEntitlement(BralefenAccountState account)
    {
        account.EntitlementTier = "free";
        account.EntitlementStatus = "free";
        account.EntitlementExpiresAtUtc = null;
        ResetBetaAccess(account);
    }

    /// <summary>
    /// Returns false without touching state when the reply has no betaAccess object. Otherwise it
    /// overwrites all beta fields, with a missing status reading as "none".
    /// </summary>
    private bool ApplyBetaAccess(JsonElement root)
    {
        var account = _settings.BralefenAccount;
        if (!TryReadBetaAccess(root, out var beta))
        {
            return false;
        }

        account.BetaAccessStatus = ReadString(beta, "status", "none");
        account.BetaAccessScopes = ReadStringArray(beta, "scopes");
        account.BetaAccessMessage = ReadString(beta, "message", "");
        account.BetaAccessGrantedAtUtc = ReadDate(beta, "grantedAt");
        account.BetaAccessExpiresAtUtc = ReadDate(beta, "expiresAt");
        account.BetaAccessVerifiedOnline = true;
        return true;
    }

    /// <summary>
    /// Looks first at a top-level betaAccess object, then at entitlement.betaAccess. Values that
    /// are not objects are ignored.
    /// </summary>
    private static bool TryReadBetaAccess(JsonElement root, out JsonElement betaAccess)
    {
        if (root.TryGetProperty("betaAccess", out betaAccess) && betaAccess.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        if (root.TryGetProperty("entitlement", out var entitlement)
            && entitlement.ValueKind == JsonValueKind.Object
            && entitlement.TryGetProperty("betaAccess", out betaAccess)
            && betaAccess.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        betaAccess = default;
        return false;
    }

    private static void ResetBetaAccess(BralefenAccountState account)
    {
        account.BetaAccessStatus = "none";
        account.BetaAccessScopes = Array.Empty<string>();
        account.BetaAccessMessage = string.Empty;
        account.BetaAccessGrantedAtUtc = null;
        account.BetaAccessExpiresAtUtc = null;
        account.BetaAccessVerifiedOnline = false;
    }

    private static bool IsValidEmail(string? value)
    {
        var email = NormalizeEmail(value);
        if (string.IsNullOrWhiteSpace(email) || email.Length > 254 || email.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        var at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@'))
        {
            return false;
        }

        var local = email[..at];
        var domain = email[(at + 1)..];
        if (local.Length == 0 || local.Length > 64 || domain.Length == 0 || domain.Length > 253)
        {
            return false;
        }

        if (!local.All(IsEmailLocalChar))
        {
            return false;
        }

        var labels = domain.Split('.');
        if (labels.Length < 2)
        {
            return false;
        }

        var tld = labels[^1];
        if (tld.Length < 2 || tld.Length > 24 || !tld.All(IsAsciiLetter))
        {
            return false;
        }

        return labels.All(IsEmailDomainLabel);
    }

    private static bool IsEmailLocalChar(char value)
    {
        return IsAsciiLetter(value)
            || IsAsciiDigit(value)
            || value is '!' or '#' or '$' or '%' or '&' or '\'' or '*' or '+' or '-' or '.'
                or '/' or '=' or '?' or '^' or '_' or '`' or '{' or '|' or '}' or '~';
    }

    /// <summary>
    /// Each label is 1 to 63 characters of letters, digits or hyphens, and must not start or end
    /// with a hyphen.
    /// </summary>
    private static bool IsEmailDomainLabel(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 63)
        {
            return false;
        }

        if (!IsAsciiLetterOrDigit(value[0]) || !IsAsciiLetterOrDigit(value[^1]))
        {
            return false;
        }

        return value.All(c => IsAsciiLetterOrDigit(c) || c == '-');
    }

    private static bool IsAsciiLetterOrDigit(char value)
    {
        return IsAsciiLetter(value) || IsAsciiDigit(value);
    }

    /// <summary>
    /// Accepts only lowercase letters, so callers must pass lowercased text, as IsValidEmail does.
    /// </summary>
    private static bool IsAsciiLetter(char value)
    {
        return value is >= 'a' and <= 'z';
    }

    private static bool IsAsciiDigit(char value)
    {
        return value is >= '0' and <= '9';
    }

    /// <summary>
    /// Unknown codes and free-text messages are returned as they are.
    /// </summary>
    private static string FriendlyError(string value)
    {
        return value switch
        {
            "invalid_email" => "请输入正确的邮箱地址",
            "email_domain_typo" => "邮箱域名可能写错了，请检查后重试",
            "invalid_code" => "请输入 6 位验证码",
            "code_missing" => "请先发送验证码",
            "code_expired" => "验证码已过期，请重新发送",
            "code_invalid" => "验证码不正确",
            "privacy_required" => "请先同意使用邮箱完成账号登录",
            "rate_limited" => "操作过快，请稍后再试",
            "mail_unavailable" => "验证码服务暂时不可用，请稍后重试",
            "mail_send_failed" => "验证码邮件暂时无法发送，请稍后重试",
            "session_invalid" => "登录状态已失效，请重新登录",
            "login_required" => "请重新登录账号",
            "account_missing" => "账号状态已变化，请重新获取验证码",
            "user_not_found" => "账号状态已变化，请重新获取验证码",
            "account_exists" => "账号状态已变化，请重新获取验证码",
            "entitlement_upstream_not_configured" => "账号服务尚未配置",
            "beta_invite_required" => "请输入内测邀请码",
            "beta_invite_invalid" => "内测邀请码无效",
            "beta_invite_not_found" => "内测邀请码无效",
            "beta_invite_expired" => "内测邀请码已过期",
            "beta_invite_exhausted" => "内测邀请码已被使用",
            "beta_invite_disabled" => "内测邀请码已停用",
            "beta_invite_account_mismatch" => "该邀请码不能绑定到当前账号",
            "beta_invite_already_bound" => "该邀请码已绑定到其他账号",
            BackgroundRemovalQuotaExceeded => "今日云端扣图次数已用完",
            _ => value,
        };
    }

    /// <summary>
    /// The element must be a JSON object, since TryGetProperty throws otherwise. The fallback
    /// applies only when the property is absent. A non-string value such as 42 comes back as its
    /// text, "42".
    /// </summary>
    private static string ReadString(JsonElement element, string property, string fallback = "")
    {
        if (!element.TryGetProperty(property, out var prop))
        {
            return fallback;
        }

        return prop.ValueKind == JsonValueKind.String ? prop.GetString() ?? fallback : prop.ToString();
    }

    /// <summary>
    /// Accepts integer numbers or numeric strings: 30 or "30" both give 30, while 1.5 or "abc" give
    /// the fallback.
    /// </summary>
    private static int ReadInt(JsonElement element, string property, int fallback = 0)
    {
        if (!element.TryGetProperty(property, out var prop))
        {
            return fallback;
        }

        return prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value)
            ? value
            : int.TryParse(prop.ToString(), out value) ? value : fallback;
    }

    /// <summary>
    /// JSON booleans are read directly. Strings such as "True" or "false" are parsed without regard
    /// to case, and anything else gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonElement element, string property, bool fallback = false)
    {
        if (!element.TryGetProperty(property, out var prop))
        {
            return fallback;
        }

        return prop.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => bool.TryParse(prop.ToString(), out var value) ? value : fallback,
        };
    }

    /// <summary>
    /// Non-string and blank entries are dropped, and a missing or non-array property gives an empty
    /// array.
    /// </summary>
    private static string[] ReadStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var prop) || prop.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return prop.EnumerateArray()
            .Where(static item => item.ValueKind == JsonValueKind.String)
            .Select(static item => item.GetString() ?? string.Empty)
            .Where(static item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }

    /// <summary>
    /// Parsed with the current culture and converted to UTC. A value without an offset is taken as
    /// local time, and a missing or unparseable value gives null.
    /// </summary>
    private static DateTime? ReadDate(JsonElement element, string property)
    {
        return DateTime.TryParse(ReadString(element, property), out var value)
            ? value.ToUniversalTime()
            : null;
    }
}
