/*
 * Loads and saves the shell's settings as one JSON document, and brings every loaded or saved
 * object into a normalized shape. Load reads the file if it exists. When the file is missing,
 * unreadable or not valid JSON, Load uses defaults instead. It then restores the session token
 * from its protected form and normalizes. Save normalizes, protects the token again and writes
 * through AppSettingsStore.WriteAtomic under a lock shared by the whole process. The nested
 * classes each hold one area of the settings, and AppSettings.Normalize calls the Normalize method
 * of each one that has it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyvaRix.Settings;
using SyvaRix.Utilities;

namespace SyvaRix.Models;

// The shell's settings, kept as settings.json in the config directory. The account's session token is
// stored only DPAPI-protected (SessionTokenProtected); where it cannot be protected it is not stored.
public sealed class AppSettings
{
    /// <summary>
    /// Fixed once from AppSettingsStore.ConfigDirectory when the type is initialized; Load and Save
    /// both use it.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppSettingsStore.ConfigDirectory, "settings.json");
    /// <summary>
    /// Static, so Save calls on separate AppSettings instances in this process do not create the
    /// directory or write the file at the same time.
    /// </summary>
    private static readonly object SaveSync = new();

    public BralefenAccountState BralefenAccount { get; set; } = new();

    /// <summary>
    /// Keys compare case-insensitively. A dictionary built by deserialization does not get this
    /// comparer, so Normalize copies it into one that has it.
    /// </summary>
    public Dictionary<string, FeatureAccessPolicy> FeaturePolicies { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same comparer rule as FeaturePolicies, restored by Normalize after deserialization.
    /// </summary>
    public Dictionary<string, FeatureUsageRecord> FeatureUsage { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public VersionUpdateState VersionUpdate { get; set; } = new();

    // The update server's address (VersionUpdateService follows it only when it is a loopback address).
    public string UpdateServerUrl { get; set; } = string.Empty;

    public WheelAppearanceSettings WheelAppearance { get; set; } = new();

    public ImageTextExtractSettings ImageTextExtract { get; set; } = new();

    public string ChineseTitleFont { get; set; } = string.Empty;

    public string ChineseBodyFont { get; set; } = string.Empty;

    public string EnglishTitleFont { get; set; } = string.Empty;

    public string EnglishBodyFont { get; set; } = string.Empty;

    public List<string> ProtectedFonts { get; set; } = [];

    public bool AltTakeoverEnabled { get; set; } = true;

    public bool ShortcutLayerEnabled { get; set; } = true;

    public bool WheelSectorsAlwaysVisible { get; set; }

    public static AppSettings Load()
    {
        // Stays null when the file is missing. Only I/O, access and JSON errors are caught, and
        // they also leave it null. A file holding the JSON literal null deserializes to null too,
        // so all these cases fall back to defaults below.
        AppSettings? settings = null;
        try
        {
            if (File.Exists(SettingsPath))
            {
                settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = null;
        }
        settings ??= new AppSettings();
        // A JSON null for the account would otherwise make the next lines throw.
        settings.BralefenAccount ??= new BralefenAccountState();
        var account = settings.BralefenAccount;
        // The token is restored only when a protected value exists and unprotects. Otherwise
        // SessionToken keeps its empty default, and Normalize then clears SignedIn.
        if (!string.IsNullOrWhiteSpace(account.SessionTokenProtected)
            && LocalDataProtector.TryUnprotectFromBase64(account.SessionTokenProtected, out var token))
        {
            account.SessionToken = token;
        }
        // Must run after the token is restored, because account normalization keeps SignedIn only
        // when a token is present.
        settings.Normalize();
        return settings;
    }

    public void Save()
    {
        // Normalizes first, so the trimmed token is the one that gets protected and the file has
        // the normalized shape.
        Normalize();
        var account = BralefenAccount;
        // If protection fails, the stored field becomes empty. The next Load then starts with no
        // token and, through Normalize, signed out.
        account.SessionTokenProtected = LocalDataProtector.TryProtectToBase64(account.SessionToken, out var protectedToken)
            ? protectedToken
            : string.Empty;
        lock (SaveSync)
        {
            // Created inside the lock on every save, so the first save works even when the config
            // directory does not exist yet.
            Directory.CreateDirectory(AppSettingsStore.ConfigDirectory);
            // SessionToken carries JsonIgnore, so only its protected form reaches the file.
            AppSettingsStore.WriteAtomic(SettingsPath, JsonSerializer.Serialize(this));
        }
    }

    /// <summary>
    /// Replaces nulls that JSON may leave with defaults and trims strings, so each top-level member
    /// is non-null after Load or Save.
    /// </summary>
    private void Normalize()
    {
        BralefenAccount ??= new BralefenAccountState();
        BralefenAccount.Normalize();
        FeaturePolicies = new Dictionary<string, FeatureAccessPolicy>(FeaturePolicies ?? [], StringComparer.OrdinalIgnoreCase);
        FeatureUsage = new Dictionary<string, FeatureUsageRecord>(FeatureUsage ?? [], StringComparer.OrdinalIgnoreCase);
        VersionUpdate ??= new VersionUpdateState();
        VersionUpdate.Normalize();
        UpdateServerUrl = (UpdateServerUrl ?? string.Empty).Trim();
        WheelAppearance ??= new WheelAppearanceSettings();
        WheelAppearance.Normalize();
        ImageTextExtract ??= new ImageTextExtractSettings();
        ChineseTitleFont ??= string.Empty;
        ChineseBodyFont ??= string.Empty;
        EnglishTitleFont ??= string.Empty;
        EnglishBodyFont ??= string.Empty;
        // Example: [" Arial", "arial", "", null] becomes ["Arial"]. Blanks and nulls are dropped,
        // entries are trimmed, and case-insensitive duplicates are removed, keeping the first one.
        ProtectedFonts = (ProtectedFonts ?? []).Where(font => !string.IsNullOrWhiteSpace(font)).Select(font => font.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

// The signed-in account as the account service last confirmed it (BralefenAccountService writes it).
public sealed class BralefenAccountState
{
    public bool SignedIn { get; set; }

    public string ApiBaseUrl { get; set; } = string.Empty;

    public string AccountId { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string UserName { get; set; } = string.Empty;

    [JsonIgnore]
    public string SessionToken { get; set; } = string.Empty;

    public string SessionTokenProtected { get; set; } = string.Empty;

    public string EntitlementTier { get; set; } = "free";

    public string EntitlementStatus { get; set; } = "free";

    public DateTime? EntitlementExpiresAtUtc { get; set; }

    public string BetaAccessStatus { get; set; } = "none";

    public string[] BetaAccessScopes { get; set; } = [];

    public string BetaAccessMessage { get; set; } = string.Empty;

    public DateTime? BetaAccessGrantedAtUtc { get; set; }

    public DateTime? BetaAccessExpiresAtUtc { get; set; }

    // Set only by an answer of the account service in this process; never persisted.
    [JsonIgnore]
    public bool BetaAccessVerifiedOnline { get; set; }

    public string LastError { get; set; } = string.Empty;

    public DateTime? LastSyncedAtUtc { get; set; }

    public void Normalize()
    {
        ApiBaseUrl = (ApiBaseUrl ?? string.Empty).Trim();
        AccountId = (AccountId ?? string.Empty).Trim();
        Email = (Email ?? string.Empty).Trim();
        UserName = (UserName ?? string.Empty).Trim();
        SessionToken = (SessionToken ?? string.Empty).Trim();
        SessionTokenProtected ??= string.Empty;
        // Tier, status and beta status are lower-cased, and they fall back to "free", "free" and
        // "none" when blank. For example, " Pro " becomes "pro".
        EntitlementTier = string.IsNullOrWhiteSpace(EntitlementTier) ? "free" : EntitlementTier.Trim().ToLowerInvariant();
        EntitlementStatus = string.IsNullOrWhiteSpace(EntitlementStatus) ? "free" : EntitlementStatus.Trim().ToLowerInvariant();
        BetaAccessStatus = string.IsNullOrWhiteSpace(BetaAccessStatus) ? "none" : BetaAccessStatus.Trim().ToLowerInvariant();
        // Blank scopes are dropped and the rest trimmed. Unlike ProtectedFonts, duplicate scopes
        // are kept.
        BetaAccessScopes = (BetaAccessScopes ?? []).Where(scope => !string.IsNullOrWhiteSpace(scope)).Select(scope => scope.Trim()).ToArray();
        BetaAccessMessage ??= string.Empty;
        LastError ??= string.Empty;
        // SignedIn survives only with both an email and a token. This line can clear it but never
        // set it.
        SignedIn = SignedIn && Email.Length > 0 && SessionToken.Length > 0;
    }
}

// A local policy for one feature or module id. A feature without a stored policy is enabled and unlocked:
// the access service applies it to every access-controlled route, including the everyday ones.
public sealed class FeatureAccessPolicy
{
    public bool Enabled { get; set; } = true;

    public bool Unlocked { get; set; } = true;

    public int? TotalLimit { get; set; }

    public int? DailyLimit { get; set; }
}

public sealed class FeatureUsageRecord
{
    public string DayKey { get; set; } = string.Empty;

    public int TotalUsed { get; set; }

    public int UsedToday { get; set; }

    public DateTime? LastUsedUtc { get; set; }
}

public sealed class VersionUpdateState
{
    public DateTime? LastCheckedAtUtc { get; set; }

    public string LastCheckedVersion { get; set; } = string.Empty;

    public string LastError { get; set; } = string.Empty;

    public DateTime? LastPromptedAtUtc { get; set; }

    public string LastPromptedVersion { get; set; } = string.Empty;

    public void Normalize()
    {
        LastCheckedVersion = (LastCheckedVersion ?? string.Empty).Trim();
        LastError ??= string.Empty;
        LastPromptedVersion = (LastPromptedVersion ?? string.Empty).Trim();
    }
}

public sealed class WheelAppearanceSettings
{
    public bool AdaptiveTouchColorWheelEnabled { get; set; } = true;

    /// <summary>
    /// Has nothing to normalize; AppSettings.Normalize calls it anyway.
    /// </summary>
    public void Normalize()
    {
    }
}

public sealed class ImageTextExtractSettings
{
    public string LastScope { get; set; } = string.Empty;

    // The OCR service's address; empty leaves image-text extraction unavailable.
    public string ServiceUrl { get; set; } = string.Empty;
}
