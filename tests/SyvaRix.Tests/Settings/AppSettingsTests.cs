using System.Reflection;
using SyvaRix.Models;
using SyvaRix.Tests.Shortcuts;
using Xunit;

namespace SyvaRix.Tests.Settings;

// Writes the shell's settings.json, which other tests' sessions read: it runs alone.
[Collection(nameof(SharedConfigCollection))]
public sealed class AppSettingsTests
{
    // A sign-in a start saved (its token protected) is still signed in at the next start.
    [Fact]
    public void A_saved_sign_in_is_still_signed_in_after_a_restart()
    {
        using var saved = new SavedSettingsFile();
        Directory.CreateDirectory(Path.GetDirectoryName(SavedSettingsFile.FilePath)!);
        new AppSettings { BralefenAccount = { SignedIn = true, Email = "person@example.org", SessionToken = "session-token" } }.Save();

        var account = AppSettings.Load().BralefenAccount;

        Assert.True(account.SignedIn);
        Assert.Equal("session-token", account.SessionToken);
    }
}

// The shell's settings.json (its path is fixed at AppSettings' first use) is put back as it was before a test
// that saves it, so no sign-in or usage count reaches the tests after it.
internal sealed class SavedSettingsFile : IDisposable
{
    public static readonly string FilePath = (string)typeof(AppSettings).GetField("SettingsPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private readonly string? before = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;

    public void Dispose()
    {
        if (before is null) File.Delete(FilePath);
        else File.WriteAllText(FilePath, before);
    }
}
