/*
 * Fetches a JSON update manifest over HTTP, turns it into a VersionUpdateInfo, and decides whether
 * it names a newer build than the running one. CheckAsync runs one check at a time. Unless forced,
 * it answers from throttling state (last check time, last error) kept in the shared
 * VersionUpdateState, and after each completed fetch it saves that state through the injected
 * callback. ShouldPrompt and MarkPrompted use the same state to limit prompts for one version to
 * one per 24 hours. VersionUpdateStateStore keeps that state in its own small JSON file and falls
 * back to the full app settings.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyvaRix.Models;
using SyvaRix.Settings;

namespace SyvaRix.Services;

/// <summary>
/// FetchManifestAsync always sets InstallMode to "verified-installer". InstallerSize is 0 when the
/// manifest omits it or gives a value that is not an integer.
/// </summary>
internal sealed record VersionUpdateInfo(
    bool Enabled,
    string Channel,
    string LatestVersion,
    string MinVersion,
    string Title,
    string Copy,
    string VersionText,
    string InstallMode,
    string Url,
    string InstallerSha256,
    long InstallerSize,
    string PrimaryText,
    string LaterText);

/// <summary>
/// Checks the product's update manifest and remembers check and prompt state.
/// </summary>
internal sealed class VersionUpdateService
{
    /// <summary>
    /// A successful check is reused for this long before the manifest is fetched again.
    /// </summary>
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// After a failed check, unforced calls within this window return null without touching the
    /// network.
    /// </summary>
    internal static readonly TimeSpan FailureRetryInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PromptInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// The manifest body is capped at 256 KiB, enforced in ReadManifestTextAsync.
    /// </summary>
    private const int MaximumManifestBytes = 262144;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a non-success status and fails the
    /// check with its HTTP code.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };
    private readonly AppSettings _settings;
    private readonly Action _saveSettings;
    private readonly HttpClient _http;
    private readonly TimeProvider _clock;
    private readonly string _currentVersion;
    /// <summary>
    /// Set only by a successful fetch in this process. Until then the four-hour cache cannot
    /// answer, so the first unforced check after startup fetches even if the persisted check is
    /// recent.
    /// </summary>
    private VersionUpdateInfo? _lastManifest;
    private readonly SemaphoreSlim _checkGate = new(1, 1);
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe initialisation, so CreateCurrent runs once, on the
    /// first read of Current.
    /// </summary>
    private static readonly Lazy<VersionUpdateService> Shared = new(CreateCurrent);

    public static VersionUpdateService Current => Shared.Value;
    public VersionUpdateInfo? AvailableUpdate { get; private set; }
    public string? LastError => _settings.VersionUpdate.LastError;

    /// <summary>
    /// Replaces the VersionUpdate section of the loaded settings with the dedicated state file's
    /// copy. The save callback writes only that state file, never the full settings.
    /// </summary>
    private static VersionUpdateService CreateCurrent()
    {
        var settings = AppSettings.Load();
        settings.VersionUpdate = VersionUpdateStateStore.Load();
        return new VersionUpdateService(settings, () => VersionUpdateStateStore.Save(settings.VersionUpdate));
    }
    /// <summary>
    /// The optional parameters let callers substitute the HTTP client, the clock and the running
    /// version. When they are null the shared client, the system clock and the built-in version
    /// string are used.
    /// </summary>
    public VersionUpdateService(AppSettings settings, Action saveSettings, HttpClient? http = null, TimeProvider? clock = null, string? currentVersion = null)
    {
        _settings = settings;
        _saveSettings = saveSettings;
        _http = http ?? Http;
        _clock = clock ?? TimeProvider.System;
        _currentVersion = currentVersion ?? "26.1003.1-bralefen-beta";
        _settings.VersionUpdate.Normalize();
    }

    /// <summary>
    /// The semaphore makes concurrent callers wait. A caller that waits behind a fetch then sees
    /// the saved state and usually gets the cached answer. If cancellation fires while waiting,
    /// WaitAsync throws before the try, so nothing is released.
    /// </summary>
    public async Task<VersionUpdateInfo?> CheckAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        await _checkGate.WaitAsync(cancellationToken);
        try
        {
            return await CheckCoreAsync(force, cancellationToken);
        }
        finally
        {
            _checkGate.Release();
        }
    }

    private async Task<VersionUpdateInfo?> CheckCoreAsync(bool force, CancellationToken cancellationToken)
    {
        var state = _settings.VersionUpdate;
        state.Normalize();
        var now = _clock.GetUtcNow().UtcDateTime;
        // With no earlier check, elapsed is MaxValue, which fails both "less than" tests below, so
        // a fetch happens. If the clock moved backwards, elapsed is negative and both throttles
        // are skipped.
        var elapsed = state.LastCheckedAtUtc.HasValue ? now - state.LastCheckedAtUtc.Value : TimeSpan.MaxValue;
        if (!force && elapsed >= TimeSpan.Zero)
        {
            // Example: a check failed at 10:00. A call at 10:10 (10 minutes elapsed) returns null.
            // A call at 10:20 fetches again.
            if (!string.IsNullOrEmpty(state.LastError) && elapsed < FailureRetryInterval)
            {
                return null;
            }
            // The cached answer is used only when the last check succeeded and produced a manifest
            // in this process.
            if (_lastManifest is not null && string.IsNullOrEmpty(state.LastError) && elapsed < CheckInterval)
            {
                return AvailableUpdate;
            }
        }

        try
        {
            var manifest = await FetchManifestAsync(cancellationToken);
            _lastManifest = manifest;
            // The check time, the manifest's version and the cleared error are saved before
            // deciding whether the update applies. LastCheckedVersion therefore records versions
            // that are not newer as well.
            state.LastCheckedAtUtc = now;
            state.LastCheckedVersion = manifest.LatestVersion;
            state.LastError = string.Empty;
            SaveState();
            // An update is offered only if it is enabled, its channel matches, and its version is
            // strictly greater. Example: "26.1004.0" against "26.1003.1" compares parts 26=26,
            // then 1004>1003, giving a positive result.
            AvailableUpdate = manifest.Enabled
                && IsChannelMatch(manifest.Channel)
                && CompareVersions(manifest.LatestVersion, _currentVersion) > 0
                    ? manifest
                    : null;
            return AvailableUpdate;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is not an update-service failure. Do not persist an
            // error/check marker or materialize an update prompt.
            throw;
        }
        catch (Exception ex)
        {
            // The failure time is stored so the 15-minute retry throttle applies. The exception
            // message becomes LastError.
            state.LastCheckedAtUtc = now;
            state.LastError = ex.Message;
            SaveState();
            return null;
        }
    }

    /// <summary>
    /// Returns true when the version differs from the last one prompted (ignoring case), when the
    /// clock went backwards, or when 24 hours have passed. Example: prompted for a version at
    /// 08:00, asked again for it at 20:00 gives false. At 08:00 the next day it gives true.
    /// </summary>
    public bool ShouldPrompt(string latestVersion)
    {
        var state = _settings.VersionUpdate;
        var elapsed = state.LastPromptedAtUtc.HasValue ? _clock.GetUtcNow().UtcDateTime - state.LastPromptedAtUtc.Value : TimeSpan.MaxValue;
        return !string.Equals(state.LastPromptedVersion, latestVersion, StringComparison.OrdinalIgnoreCase)
            || elapsed < TimeSpan.Zero
            || elapsed >= PromptInterval;
    }

    private void SaveState()
    {
        try
        {
            _saveSettings();
        }
        catch (Exception)
        {
        }
    }

    public void MarkPrompted(string latestVersion)
    {
        var state = _settings.VersionUpdate;
        // A null version is stored as empty, and surrounding spaces are dropped so that later
        // comparisons in ShouldPrompt match.
        state.LastPromptedVersion = (latestVersion ?? string.Empty).Trim();
        state.LastPromptedAtUtc = _clock.GetUtcNow().UtcDateTime;
        state.Normalize();
        SaveState();
    }

    private async Task<VersionUpdateInfo> FetchManifestAsync(CancellationToken cancellationToken)
    {
        // The Unix-seconds "t" parameter plus the no-cache headers keep intermediaries from
        // serving a stale manifest. The separator is "&" when the address already has a query and
        // "?" otherwise.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var url = OnUpdateServer(ProductInfo.UpdateManifestUrl).ToString();
        var separator = url.Contains('?') ? "&" : "?";
        url = $"{url}{separator}t={timestamp}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
        request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
        request.Headers.UserAgent.ParseAdd("AlvoMex/26.1003.1-bralefen-beta");

        // Only the headers are awaited here. The body is then streamed through
        // ReadManifestTextAsync, which enforces the size cap instead of buffering everything
        // first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"版本检查失败：HTTP {(int)response.StatusCode}");
        }

        var rawJson = await ReadManifestTextAsync(
            response.Content,
            cancellationToken);
        // A blank body is parsed as "{}", so it ends in the missing-latestVersion error rather
        // than a JSON parse exception.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson);
        var root = SelectChannelNode(document.RootElement);
        // Each field has fallbacks. latestVersion falls back to version. downloadUrl falls back to
        // installerUrl and then url. copy falls back to changelog and then fixed text.
        var latestVersion = ReadString(root, "latestVersion");
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            latestVersion = ReadString(root, "version");
        }
        if (string.IsNullOrWhiteSpace(latestVersion))
        {
            throw new InvalidOperationException("版本清单缺少 latestVersion");
        }
        var downloadUrl = ReadString(root, "downloadUrl");
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            downloadUrl = ReadString(root, "installerUrl");
        }
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            downloadUrl = ReadString(root, "url");
        }
        // Any exception from normalising the address reaches the catch in CheckCoreAsync and is
        // recorded as LastError.
        downloadUrl = NormalizeDownloadUrl(downloadUrl);
        var copy = ReadString(root, "copy");
        if (string.IsNullOrWhiteSpace(copy))
        {
            copy = ReadString(root, "changelog");
        }
        if (string.IsNullOrWhiteSpace(copy))
        {
            copy = "安装包将在后台下载并完成大小、SHA-256 与正式发布者签名校验。";
        }
        // enabled defaults to true and channel defaults to "beta", so a manifest without either
        // field passes both checks in CheckCoreAsync.
        return new VersionUpdateInfo(
            ReadBool(root, "enabled", true),
            ReadString(root, "channel", "beta"),
            latestVersion.Trim(),
            ReadString(root, "minVersion"),
            ReadString(root, "title", "演示云帆有新版本"),
            copy,
            ReadString(root, "versionText", "最新版本：" + latestVersion.Trim()),
            "verified-installer",
            downloadUrl,
            ReadString(root, "installerSha256"),
            ReadInt64(root, "installerSize"),
            ReadString(root, "primaryText", "下载并安装"),
            ReadString(root, "laterText", "稍后"));
    }

    /// <summary>
    /// Prefers channels.beta, then channels.stable. If "channels" is missing or neither entry is an
    /// object, the top-level object is used, so flat manifests also work.
    /// </summary>
    private static JsonElement SelectChannelNode(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("channels", out var channels)
            && channels.ValueKind == JsonValueKind.Object)
        {
            if (channels.TryGetProperty("beta", out var beta) && beta.ValueKind == JsonValueKind.Object)
            {
                return beta;
            }
            if (channels.TryGetProperty("stable", out var stable) && stable.ValueKind == JsonValueKind.Object)
            {
                return stable;
            }
        }
        return root;
    }
    // The update server: the code's, or the one UpdateServerUrl names when that is a loopback address (as
    // the account service's ApiBaseUrl). The manifest, the installer and the website are its paths.
    internal Uri UpdateServer => IsLoopbackUpdateServer() ? new Uri(_settings.UpdateServerUrl) : new Uri(new Uri(ProductInfo.UpdateManifestUrl), "/");

    private Uri OnUpdateServer(string address) => new(UpdateServer, new Uri(address).PathAndQuery);

    private bool IsLoopbackUpdateServer()
    {
        // The address must parse as absolute, and Uri.IsLoopback holds for localhost, 127.x.x.x
        // and ::1.
        return Uri.TryCreate(_settings.UpdateServerUrl, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    internal string NormalizeDownloadUrl(string? value)
    {
        var mode = "verified-installer";
        if (string.Equals(mode, "manual-website", StringComparison.OrdinalIgnoreCase))
        {
            return NormalizeManualWebsiteUrl(value);
        }
        // An empty value becomes the default installer address on the update server. A value
        // starting with "/" is resolved against UpdateServer before the final check.
        var raw = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return OnUpdateServer(ProductInfo.InstallerDownloadUrl).ToString();
        }
        if (raw.StartsWith('/'))
        {
            raw = new Uri(UpdateServer, raw).ToString();
        }
        return VerifiedInstallerUpdateService.GetTrustedInstallerUri(raw, UpdateServer).ToString();
    }

    private string NormalizeManualWebsiteUrl(string? value)
    {
        var root = OnUpdateServer(ProductInfo.WebsiteUrl);
        var trusted = new UriBuilder(root)
        {
            Path = root.AbsolutePath.TrimEnd('/') + "/",
            Fragment = "download",
        }.Uri;
        var raw = string.IsNullOrWhiteSpace(value) ? trusted.ToString() : value.Trim();
        if (raw.StartsWith('/'))
        {
            raw = new Uri(new Uri(root.GetLeftPart(UriPartial.Authority)), raw).ToString();
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.IdnHost, root.IdnHost, StringComparison.OrdinalIgnoreCase)
            || uri.Port != root.Port
            || !string.Equals(uri.AbsolutePath.TrimEnd('/'), root.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || (!string.IsNullOrEmpty(uri.Fragment) && !string.Equals(uri.Fragment, "#download", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("版本清单中的手动更新地址不是演示云帆受控官网入口。");
        }
        return uri.ToString();
    }

    /// <summary>
    /// After trimming, the match is case-insensitive. Empty, "all" and "beta" match. Any other
    /// name, such as "stable", does not.
    /// </summary>
    private static bool IsChannelMatch(string? channel)
    {
        var normalized = (channel ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized)
            || string.Equals(normalized, "all", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "beta", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing parts count as 0, so "1.2" equals "1.2.0". Text between numbers is ignored, so
    /// "1.2-beta" also equals "1.2".
    /// </summary>
    private static int CompareVersions(string? left, string? right)
    {
        var leftParts = NumericParts(left);
        var rightParts = NumericParts(right);
        var count = Math.Max(leftParts.Length, rightParts.Length);
        for (var index = 0; index < count; index++)
        {
            var leftPart = index < leftParts.Length ? leftParts[index] : 0;
            var rightPart = index < rightParts.Length ? rightParts[index] : 0;
            var partCompare = leftPart.CompareTo(rightPart);
            if (partCompare != 0)
                return partCompare;
        }
        return 0;
    }

    /// <summary>
    /// Takes every run of digits, at most six. A run too large for int becomes 0. Example:
    /// "26.1003.1-rc2" gives [26, 1003, 1, 2].
    /// </summary>
    private static int[] NumericParts(string? value)
    {
        return Regex.Matches(value ?? string.Empty, "\\d+").Cast<Match>()
            .Select(match => int.TryParse(match.Value, out var number) ? number : 0)
            .Take(6)
            .ToArray();
    }

    /// <summary>
    /// A property that exists but is not a string yields the fallback. For example,
    /// "latestVersion": 2 yields "", which sends FetchManifestAsync on to "version".
    /// </summary>
    private static string ReadString(JsonElement root, string name, string fallback = "")
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value))
        {
            return fallback;
        }
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    }

    private static bool ReadBool(JsonElement root, string name, bool fallback)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value))
        {
            return fallback;
        }
        // bool.TryParse ignores case, so the strings "true" and "False" are both accepted. Numbers
        // and null fall back.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            _ => fallback,
        };
    }

    private static long ReadInt64(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value))
        {
            return 0;
        }
        // Accepts a JSON integer or a numeric string. A fractional number such as 12.5 fails
        // TryGetInt64 and gives 0.
        return value.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(value.GetString(), out var parsed) => parsed,
            JsonValueKind.Number when value.TryGetInt64(out var parsed) => parsed,
            _ => 0,
        };
    }

    /// <summary>
    /// A declared Content-Length over the cap is rejected before reading. The byte count is also
    /// checked during reading, so a missing or wrong header cannot get past the cap. Example: after
    /// 32 full 8192-byte reads, output holds exactly 262144 bytes, and any further byte throws.
    /// </summary>
    internal static async Task<string> ReadManifestTextAsync(
        HttpContent content,
        CancellationToken cancellationToken = default)
    {
        var declaredLength = content.Headers.ContentLength;
        if (declaredLength is > MaximumManifestBytes)
        {
            throw new InvalidOperationException("版本清单超过允许的大小。");
        }
        using var stream = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(
                buffer.AsMemory(0, buffer.Length),
                cancellationToken);
            if (read == 0)
            {
                break;
            }
            if (output.Length + read > MaximumManifestBytes)
            {
                throw new InvalidOperationException("版本清单超过允许的大小。");
            }
            output.Write(buffer, 0, read);
        }
        // The collected bytes are decoded as UTF-8 only after the whole body is read, so a
        // multi-byte character split across reads is decoded correctly.
        return Encoding.UTF8.GetString(output.ToArray());
    }
}

internal static class VersionUpdateStateStore
{
    /// <summary>
    /// Stored beside the other settings files in AppSettingsStore.ConfigDirectory.
    /// </summary>
    private static readonly string StatePath = Path.Combine(AppSettingsStore.ConfigDirectory, "version-update.json");

    public static VersionUpdateState Load()
    {
        try
        {
            // A file over 16 KiB is not read, and loading falls through to the full settings.
            if (File.Exists(StatePath) && new FileInfo(StatePath).Length <= 16_384)
            {
                var state = JsonSerializer.Deserialize<VersionUpdateState>(File.ReadAllText(StatePath));
                if (state is not null)
                {
                    state.Normalize();
                    return state;
                }
            }
        }
        catch (Exception)
        {
            // A corrupt optional marker is ignorable; the full settings are used instead.
        }
        // Reached when the file is missing, oversized, unreadable or deserialises to null.
        return AppSettings.Load().VersionUpdate;
    }

    /// <summary>
    /// Creates the configuration directory if needed. Write errors propagate to the caller, and the
    /// service's SaveState catches them.
    /// </summary>
    public static void Save(VersionUpdateState state)
    {
        Directory.CreateDirectory(AppSettingsStore.ConfigDirectory);
        AppSettingsStore.WriteAtomic(StatePath, JsonSerializer.Serialize(state));
    }
}
