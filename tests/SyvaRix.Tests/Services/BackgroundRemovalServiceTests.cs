using System.Drawing;
using System.Drawing.Imaging;
using AccountServiceStandIn;
using AlvoMex.Presentation;
using SyvaRix.Models;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class BackgroundRemovalServiceTests
{
    // Signed in on the account stand-in, a free account gets three cut-outs a day (the picture's white
    // border made transparent, the red square kept). The fourth is refused by the local cap with its
    // message; with the local count lost the service refuses; neither asks for PowerPoint's own removal,
    // which is asked for only when the service cannot be reached.
    [Fact]
    public async Task ThreeCutOutsADayThenTheQuotaRefusesAndOnlyAnUnreachableServiceFallsBack()
    {
        var server = new AccountServer();
        var settings = new AppSettings { BralefenAccount = new BralefenAccountState { ApiBaseUrl = server.BaseUrl } };
        var account = new BralefenAccountService(settings, () => { });
        var code = await account.SendLoginCodeAsync("person@example.org");
        await account.VerifyLoginCodeAsync("person@example.org", code.PreviewCode);
        var removal = new BackgroundRemovalService(settings, account, new FeatureAccessService(settings, () => { }, PresentationHostKind.PowerPoint), () => { }, _ => Task.FromResult(false));
        var picture = Path.Combine(removal.TempDirectory, "test-source-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new Bitmap(60, 40))
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.Red, 20, 10, 20, 20);
            bitmap.Save(picture, ImageFormat.Png);
        }
        try
        {
            var remaining = new List<int?>();
            for (var i = 0; i < 3; i++)
            {
                var result = await removal.ProcessAsync(picture, 1, 1, CancellationToken.None);
                Assert.True(result.Success, result.Error);
                remaining.Add(result.RemainingToday);
                using var cutout = new Bitmap(result.ResultPath);
                Assert.Equal((0, 255), (cutout.GetPixel(0, 0).A, cutout.GetPixel(30, 20).A));
                BackgroundRemovalService.TryDelete(result.ResultPath);
            }
            Assert.Equal(new int?[] { 2, 1, 0 }, remaining);

            var capped = await removal.ProcessAsync(picture, 1, 1, CancellationToken.None);
            Assert.Equal((false, false), (capped.Success, capped.ShouldUseNativeFallback));
            Assert.Contains("普通用户每天可使用 3 次，今日剩余 0 次", capped.Error);

            settings.FeatureUsage.Clear();
            var refused = await removal.ProcessAsync(picture, 1, 1, CancellationToken.None);
            Assert.Equal((false, false, 0), (refused.Success, refused.ShouldUseNativeFallback, refused.RemainingToday));
            Assert.Equal("今日云端扣图次数已用完", refused.Error);

            server.Dispose();
            var unreachable = await removal.ProcessAsync(picture, 1, 1, CancellationToken.None);
            Assert.Equal((false, true), (unreachable.Success, unreachable.ShouldUseNativeFallback));
        }
        finally
        {
            server.Dispose();
            File.Delete(picture);
        }
    }
}
