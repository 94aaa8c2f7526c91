// Stand-in for material express (素材快递), the transfer program AlvoMex.Transfer.App, which is not in the
// tree: nothing here says how material moves, so its window only names the account material would be sent
// to and moves nothing.
namespace AlvoMex.Transfer.App;

internal sealed record MaterialExpressAccount(string SessionToken, string AccountId, string Email, string UserName);

// One window at a time, showing the account of the latest Open; Opened is raised when it shows, Closed
// when it closes.
internal static class MaterialExpressFeature
{
    private static Form? _window;
    private static Label? _recipient;

    public static event EventHandler? Opened;

    public static event EventHandler? Closed;

    public static void Open(MaterialExpressAccount account)
    {
        if (_window is { IsDisposed: false })
        {
            _recipient!.Text = RecipientText(account);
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
        var recipient = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = RecipientText(account)
        };
        window.Controls.Add(recipient);
        window.Shown += (_, _) => Opened?.Invoke(window, EventArgs.Empty);
        window.FormClosed += (_, _) =>
        {
            _window = null;
            Closed?.Invoke(window, EventArgs.Empty);
        };
        _window = window;
        _recipient = recipient;
        window.Show();
    }

    public static void Close() => _window?.Close();

    private static string RecipientText(MaterialExpressAccount account) =>
        "素材将发送到：" + (string.IsNullOrWhiteSpace(account.UserName) ? account.Email : account.UserName);
}
