/*
 * Turns on visual styles, GDI-based text rendering and per-monitor V2 DPI awareness, before any
 * form is created.
 */
using System.Windows.Forms;

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
