using Microsoft.Office.Interop.PowerPoint.InMemory;
using SyvaRix.Services;
using Xunit;

namespace SyvaRix.Tests.PowerPoint;

// The PowerPoint stand-in (stubs/Office) holds the presentation; the service reaches it late-bound as it reaches PowerPoint.
public class AlignDistributeTests
{
    [Fact]
    public void Three_selected_shapes_aligned_left_then_distributed_vertically_end_where_PowerPoint_puts_them()
    {
        var application = new PptApplication();
        var slide = application.Presentations.Add().Slides.Add(1);
        var top = slide.Shapes.AddShape(1, 300, 100, 120, 50);
        var middle = slide.Shapes.AddShape(1, 180, 150, 200, 80);
        var bottom = slide.Shapes.AddShape(1, 240, 400, 60, 60);
        var unselected = slide.Shapes.AddShape(1, 500, 20, 40, 40);
        bottom.Select(-1);
        top.Select(0);
        middle.Select(0);

        var service = new PowerPointService(application);
        service.AlignLeft();
        service.DistributeVertical();

        Assert.All(new[] { top, middle, bottom }, shape => Assert.Equal(180f, (float)shape.Left));
        // The first top and the last bottom stay; the 170 points between the three heights split into two equal gaps.
        Assert.Equal(100f, (float)top.Top);
        Assert.Equal(235f, (float)middle.Top);
        Assert.Equal(400f, (float)bottom.Top);
        Assert.Equal(new[] { 500f, 20f }, new[] { (float)unselected.Left, (float)unselected.Top });
    }
}
