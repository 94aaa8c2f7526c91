/*
 * Each test gives VersionUpdateService an HttpClient whose handler answers only the manifest path
 * with the given JSON, then runs a forced check. The tests inspect the offered version, the
 * download address, LastError, or the install offer built from the result.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using SyvaRix.Models;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class VersionUpdateTests
{
    /// <summary>
    /// 64 hex digits, the length of a SHA-256 digest, so the manifest's installer hash is well
    /// formed.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Only the first manifest, a beta channel entry with a download path, yields an offer. A bare
    /// version, a disabled entry and a stable-channel entry yield none, and none of the four sets
    /// an error.
    /// </summary>
    [Theory]
    [InlineData("{\"channels\":{\"beta\":{\"latestVersion\":\"26.1004.0\",\"downloadUrl\":\"/downloads/AlvoMexSetup.exe\"}}}", "26.1004.0")]
    [InlineData("{\"latestVersion\":\"26.1003.1\"}", null)]
    [InlineData("{\"latestVersion\":\"27.0.0\",\"enabled\":false}", null)]
    [InlineData("{\"latestVersion\":\"27.0.0\",\"channel\":\"stable\"}", null)]
    public async Task OnlyAnEnabledNewerBetaVersionIsOffered(string manifest, string? offered)
    {
        var update = new VersionUpdateService(new AppSettings(), () => { }, new HttpClient(new ManifestHandler(manifest)));

        var info = await update.CheckAsync(force: true);

        Assert.Equal(offered, info?.LatestVersion);
        Assert.Equal(string.Empty, update.LastError);
    }

    /// <summary>
    /// A loopback setting moves both the manifest request and the download address to that server.
    /// Any other setting is ignored, and the built-in update host is used.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:8123/", "http://127.0.0.1:8123/downloads/")]
    [InlineData("https://mirror.example/", "https://updates.example/downloads/")]
    public async Task TheUpdateServerSettingIsFollowedOnlyForALoopbackAddress(string setting, string downloads)
    {
        var handler = new ManifestHandler("{\"latestVersion\":\"27.0.0\",\"downloadUrl\":\"/downloads/AlvoMexSetup.exe\"}");
        var update = new VersionUpdateService(new AppSettings { UpdateServerUrl = setting }, () => { }, new HttpClient(handler));

        var info = await update.CheckAsync(force: true);

        // The manifest request carries a t query value after the file name.
        Assert.StartsWith(downloads + "AlvoMexVersion.json?t=", handler.RequestedUri);
        Assert.Equal(downloads + "AlvoMexSetup.exe", info?.Url);
    }

    [Fact]
    public async Task AnInstallerOnAnotherHostIsRefusedAndTheCheckRemembersWhy()
    {
        var update = new VersionUpdateService(new AppSettings(), () => { }, new HttpClient(new ManifestHandler(
            "{\"latestVersion\":\"27.0.0\",\"downloadUrl\":\"https://elsewhere.example/AlvoMexSetup.exe\"}")));

        // A download address on another host makes the whole check return null, and the reason is
        // kept in LastError.
        Assert.Null(await update.CheckAsync(force: true));
        Assert.Equal("安装包地址不是受信任的更新地址", update.LastError);
    }

    [Fact]
    public async Task AnUnsignedProgramIsSentToTheWebsiteInsteadOfInstallingInTheApp()
    {
        var update = new VersionUpdateService(new AppSettings(), () => { }, new HttpClient(new ManifestHandler(
            "{\"latestVersion\":\"27.0.0\",\"installerSha256\":\"" + Sha + "\",\"installerSize\":1024}")));
        var info = await update.CheckAsync(force: true);

        // The file checked is the main program's assembly. It fails the publisher signature check
        // here, so in-app install is refused with a manual-install reason.
        var offer = VerifiedInstallerUpdateService.EvaluateInstallOffer(info!, typeof(SyvaRix.MainForm).Assembly.Location);

        Assert.False(offer.CanInstallInApp);
        Assert.StartsWith("当前程序未通过正式发布者签名校验", offer.ManualInstallReason);
    }

    // The update server's answer to the manifest request.
    private sealed class ManifestHandler(string manifest) : HttpMessageHandler
    {
        public string RequestedUri { get; private set; } = string.Empty;

        /// <summary>
        /// Records the requested address so a test can check where the manifest was fetched. Any
        /// path other than the manifest gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestedUri = request.RequestUri!.ToString();
            return Task.FromResult(request.RequestUri.AbsolutePath == "/downloads/AlvoMexVersion.json"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(manifest, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
