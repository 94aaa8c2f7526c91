/*
 * Parses, then normalizes, a brush path. Spaces are trimmed, 150 and -5 are clamped to 100 and 0,
 * and the "x,1" point, empty points and empty strokes are dropped.
 */
using System.Text.Json;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.Services;

public sealed class ImageEffectMaskLayerTests
{
    [Fact]
    public void BrushPathsAreTrimmedClampedAndStrippedOfBadPoints()
    {
        using var json = JsonDocument.Parse("{\"maskLayers\":[{\"type\":\"brush\",\"brushPath\":\" 10, 20 ; 150,-5 ; x,1 ;; | ; | 5,5 \"}]}");

        var parameters = ImageEffectParameters.FromJson(json.RootElement).Normalize();

        Assert.Equal("10,20;100,0|5,5", parameters.MaskLayers.Single().BrushPath);
    }
}
