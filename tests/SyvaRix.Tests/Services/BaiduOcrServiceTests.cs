/*
 * Checks the OCR service against a local OcrServer. One test draws two lines of text into a PNG
 * and expects them back in reading order, with boxes near where they were drawn. The other shows
 * that an empty address gives an unconfigured client whose recognition fails.
 */
using System.Drawing;
using BaiduOcrStandIn;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class BaiduOcrServiceTests
{
    [Fact]
    public async Task APictureOfTextComesBackAsLinesWithTheirBoxes()
    {
        using var server = new OcrServer();
        var ocr = new BaiduOcrService(server.BaseUrl, () => { });
        var picture = Path.Combine(Path.GetTempPath(), "ocr-test-" + Guid.NewGuid().ToString("N") + ".png");
        using (var bitmap = new Bitmap(640, 200))
        using (var graphics = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 40, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            graphics.Clear(Color.White);
            graphics.DrawString("HELLO WORLD", font, Brushes.Black, 40, 30);
            graphics.DrawString("SLIDE 2026", font, Brushes.Black, 40, 110);
            bitmap.Save(picture);
        }

        var result = await ocr.RecognizeAsync(picture, CancellationToken.None);
        // The picture is removed before the assertions, so a failed check does not leave it
        // behind.
        File.Delete(picture);

        Assert.True(result.Success, result.Error);
        Assert.Equal(new[] { "HELLO WORLD", "SLIDE 2026" }, result.Blocks.Select(block => block.Text));
        Assert.True(result.Blocks[0].Top < result.Blocks[1].Top);
        // The first line was drawn at x 40, so its box must start between 30 and 60.
        Assert.InRange(result.Blocks[0].Left, 30, 60);
    }

    [Fact]
    public async Task WithoutAnAddressTheServiceIsNotConfiguredAndRecognitionFails()
    {
        var ocr = new BaiduOcrService(string.Empty, () => { });

        var result = await ocr.RecognizeAsync("missing.png", CancellationToken.None);

        Assert.False(ocr.GetClientState().Configured);
        Assert.False(result.Success);
        // With no address, the failure is reported as not retryable.
        Assert.False(result.Retryable);
    }
}
