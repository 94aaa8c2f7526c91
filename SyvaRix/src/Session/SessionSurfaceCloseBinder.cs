namespace SyvaRix.Session;

/// <summary>
/// A session surface is reused: when the user closes it, it is hidden instead and the session is
/// told, so it can return to the tray.
/// </summary>
internal static class SessionSurfaceCloseBinder
{
    public static void Bind(Form form, Action closed)
    {
        form.FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing)
            {
                return;
            }
            e.Cancel = true;
            form.Hide();
            closed();
        };
    }
}
