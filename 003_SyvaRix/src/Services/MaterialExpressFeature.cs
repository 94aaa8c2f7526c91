namespace AlvoMex.Transfer.App;

internal sealed record MaterialExpressAccount(string SessionToken, string AccountId, string Email, string UserName);

// Material express (素材快递): the window that receives material for the signed-in account. One window
// at a time; Opened is raised when it shows, Closed when it closes.
internal static class MaterialExpressFeature
{
    private static Form? _window;

    public static event EventHandler? Opened;

    public static event EventHandler? Closed;

    public static void Open(MaterialExpressAccount account)
    {
        if (_window is { IsDisposed: false })
        {
            _window.Activate();
            Opened?.Invoke(_window, EventArgs.Empty);
            return;
        }
        var window = new Form
        {
            Text = "素材快递",
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(360, 240),
            ShowInTaskbar = true
        };
        window.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "素材将发送到：" + (string.IsNullOrWhiteSpace(account.UserName) ? account.Email : account.UserName)
        });
        window.Shown += (_, _) => Opened?.Invoke(window, EventArgs.Empty);
        window.FormClosed += (_, _) =>
        {
            _window = null;
            Closed?.Invoke(window, EventArgs.Empty);
        };
        _window = window;
        window.Show();
    }

    public static void Close() => _window?.Close();
}
