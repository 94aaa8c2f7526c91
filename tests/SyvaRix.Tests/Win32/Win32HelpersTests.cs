using AlvoMex.Presentation;
using SyvaRix.Utilities;
using Xunit;

namespace SyvaRix.Tests.Win32;

// Through stubs/win32 there is no desktop: the host lookups answer "none" instead of throwing.
public class Win32HelpersTests
{
    [Fact]
    public void Host_window_and_running_object_lookups_find_no_PowerPoint()
    {
        Assert.False(SyvaRix.Utilities.Win32.IsForegroundProcess("POWERPNT"));
        Assert.False(SyvaRix.Utilities.Win32.HasForegroundCaret(PresentationHostKind.PowerPoint, false));
        Assert.Equal(IntPtr.Zero, SyvaRix.Utilities.Win32.FindPresentationFrameWindow(PresentationHostKind.PowerPoint));
        Assert.Null(ComHelpers.GetActiveObject("PowerPoint.Application"));
    }
}
