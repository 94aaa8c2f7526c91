/*
 * Drives BralefenAccountService against a local AccountServer. A code is requested, the server's
 * PreviewCode is sent back to verify it, and the tests check the account state written into
 * settings. Input checks fail before any request, and a wrong code leaves the account signed out.
 */
using AccountServiceStandIn;
using SyvaRix.Models;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class BralefenAccountServiceTests
{
    [Fact]
    public async Task SignInByCodeGivesAFreeAccountWithoutBetaAndAnInviteIsRefused()
    {
        using var server = new AccountServer();
        var settings = new AppSettings { BralefenAccount = new BralefenAccountState { ApiBaseUrl = server.BaseUrl } };
        var saves = 0;
        // The save callback counts its calls, which shows that the account asked for its state to
        // be saved.
        var account = new BralefenAccountService(settings, () => saves++);

        var code = await account.SendLoginCodeAsync("Person@Example.org");
        // The code was requested for a mixed-case address and is verified with the lower-case one,
        // and the sign-in still succeeds.
        var signIn = await account.VerifyLoginCodeAsync("person@example.org", code.PreviewCode);

        Assert.True(signIn.Ok);
        Assert.Equal("账号已创建并登录", signIn.Message);
        Assert.True(account.SignedIn);
        Assert.Equal("free", settings.BralefenAccount.EntitlementTier);
        Assert.Equal("none", settings.BralefenAccount.BetaAccessStatus);
        Assert.False(UserPanelStateService.CanUseExperimentalFeatures(settings.BralefenAccount));
        // The invite is refused by a BralefenApiException carrying the server's message, not by a
        // false result.
        var invite = await Assert.ThrowsAsync<BralefenApiException>(() => account.RedeemBetaInviteAsync("BETA-2026-ALPHA"));
        Assert.Equal("内测邀请码无效", invite.Message);
        Assert.True(saves > 0);
    }

    [Theory]
    [InlineData("not-an-email", "123456", "请输入正确的邮箱地址")]
    [InlineData("person@example.org", "12-34", "请输入 6 位验证码")]
    public async Task BadInputIsRefusedBeforeAnyRequest(string email, string code, string message)
    {
        // Each case has one bad field: a malformed address, or a code that is not six digits.
        var account = new BralefenAccountService(new AppSettings(), () => { });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => account.VerifyLoginCodeAsync(email, code));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task AWrongCodeLeavesTheAccountSignedOut()
    {
        using var server = new AccountServer();
        var settings = new AppSettings { BralefenAccount = new BralefenAccountState { ApiBaseUrl = server.BaseUrl } };
        var account = new BralefenAccountService(settings, () => { });
        var code = await account.SendLoginCodeAsync("person@example.org");
        // Picks a six-digit code that is guaranteed to differ from the real one.
        var wrong = code.PreviewCode == "000000" ? "111111" : "000000";

        await Assert.ThrowsAsync<BralefenApiException>(() => account.VerifyLoginCodeAsync("person@example.org", wrong));

        Assert.False(account.SignedIn);
    }
}
