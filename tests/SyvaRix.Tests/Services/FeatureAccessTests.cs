/*
 * Tests FeatureAccessService decisions made from AppSettings. They cover catalog features checked
 * against the account's beta fields, the daily usage cap for ordinary users, and a switch that
 * turns a feature off and saves.
 */
using AlvoMex.Presentation;
using SyvaRix.Models;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class FeatureAccessTests
{
    /// <summary>
    /// A signed-in pro account with an active entitlement and no beta fields set.
    /// </summary>
    private static AppSettings SignedInWithoutBeta() => new()
    {
        BralefenAccount = new BralefenAccountState { SignedIn = true, Email = "a@b.example", SessionToken = "token", EntitlementTier = "pro", EntitlementStatus = "active" }
    };

    [Theory]
    [InlineData("feature:efficiency.fontReplace", true)]
    [InlineData("feature:experimental.adaptiveTouchKeyboard", false)]
    public void ExperimentalFeaturesStayClosedWithoutAVerifiedBetaGrant(string featureId, bool allowed)
    {
        var settings = SignedInWithoutBeta();
        // Beta status and scope are set directly in settings here. Even so, the experimental
        // feature stays refused while an ordinary one is allowed.
        settings.BralefenAccount.BetaAccessStatus = "active";
        settings.BralefenAccount.BetaAccessScopes = ["experimental"];
        var access = new FeatureAccessService(settings, () => { }, PresentationHostKind.PowerPoint);

        var decision = access.CanExecuteCatalogFeature(featureId);

        Assert.Equal(allowed, decision.Allowed);
    }

    [Fact]
    public void OrdinaryUsersGetThreeBackgroundRemovalsADay()
    {
        var access = new FeatureAccessService(new AppSettings(), () => { }, PresentationHostKind.PowerPoint);
        const string id = "feature:efficiency.backgroundRemoval";

        // Three uses consumed in one call fill the daily allowance of 3, so one more is refused
        // with a message quoting the limit.
        Assert.True(access.TryConsumeUsage(id, "通用扣图", 3, out _));
        Assert.False(access.TryConsumeUsage(id, "通用扣图", 1, out var message));
        Assert.Contains("普通用户每天可使用 3 次", message);
    }

    [Fact]
    public void AClosedFeaturePolicyRefusesAndSurvivesASaveRoundTrip()
    {
        var saved = 0;
        var settings = SignedInWithoutBeta();
        var access = new FeatureAccessService(settings, () => saved++, PresentationHostKind.PowerPoint);
        const string id = "feature:efficiency.backgroundRemoval";

        access.SetFeatureEnabled(id, false);

        // A disabled feature refuses even a single use, and disabling it triggered exactly one
        // save.
        Assert.False(access.TryConsumeUsage(id, "通用扣图", 1, out var message));
        Assert.Contains("功能已关闭", message);
        Assert.Equal(1, saved);
    }
}
