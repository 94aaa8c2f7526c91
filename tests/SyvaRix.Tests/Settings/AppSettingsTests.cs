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
        var path = (string)typeof(AppSettings).GetField("SettingsPath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            new AppSettings { BralefenAccount = { SignedIn = true, Email = "person@example.org", SessionToken = "session-token" } }.Save();

            var account = AppSettings.Load().BralefenAccount;

            Assert.True(account.SignedIn);
            Assert.Equal("session-token", account.SessionToken);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
