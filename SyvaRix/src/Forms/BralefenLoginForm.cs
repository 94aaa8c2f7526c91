/*
 * Shows a borderless modal dialog that signs a user in with a code sent by email. The send button
 * asks the account service for a code, and the verify button submits the email and code. A
 * successful verify closes the dialog with DialogResult.OK. Both actions run through RunBusyAsync,
 * which locks the inputs, swaps the button caption and turns any thrown exception into a red
 * message instead of closing. A code returned as a preview is kept in a field so a later verify
 * can reuse it, and dragging the header moves the window in place of a title bar.
 */
using AlvoMex.Shared;
using SyvaRix.Services;
using SyvaRix.Utilities;
using SyvaRix.Models;

namespace SyvaRix.Forms;

internal sealed class BralefenLoginForm : DisplayAwareForm
{
    private readonly BralefenAccountService _account;
    private readonly TextBox _emailBox = new();
    private readonly TextBox _codeBox = new();
    private readonly CheckBox _consentBox = new();
    private readonly Button _sendButton = new();
    private readonly Button _verifyButton = new();
    private readonly Button _cancelButton = new();
    private readonly Label _messageLabel = new();
    private readonly Icon _windowIcon;
    private readonly Bitmap _brandBitmap;
    /// <summary>
    /// Preview code from the most recent send, or empty when that send returned none; VerifyAsync
    /// copies it back into the code box if the user left the box blank.
    /// </summary>
    private string _lastPreviewCode = string.Empty;
    /// <summary>
    /// Mouse position inside the header at the last press, used as the anchor for dragging the
    /// window.
    /// </summary>
    private Point _dragStart;

    public BralefenLoginForm(BralefenAccountService account, string initialEmail)
    {
        _account = account;
        // The icon and the bitmap made from it belong to this form and are released in Dispose.
        _windowIcon = AppIconLoader.Load(32);
        _brandBitmap = _windowIcon.ToBitmap();
        Text = "登录演示云帆账号";
        Icon = _windowIcon;
        StartPosition = FormStartPosition.CenterParent;
        // With no border there is no system title bar, so closing and moving come from the
        // header's close button and drag handlers.
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(282, 400);
        BackColor = SoftUiPalette.BackgroundAlt;
        ForeColor = SoftUiPalette.Ink;
        Font = BraleFenTypography.Create(9F, FontStyle.Regular, GraphicsUnit.Point);
        DoubleBuffered = true;
        // KeyPreview lets the form's KeyDown handler see Escape even when a text box has focus.
        KeyPreview = true;
        BuildLayout(initialEmail);
        // Enter triggers verify, while the cancel button closes the dialog with
        // DialogResult.Cancel.
        AcceptButton = _verifyButton;
        CancelButton = _cancelButton;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        };
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Clips the window to a rounded shape of radius 12, rebuilt on every resize so the rounded
        // corners follow the new size.
        using var path = RoundedRect(new Rectangle(0, 0, Width, Height), 12);
        Region = new Region(path);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(SoftUiPalette.Line);
        // The outline uses Width - 1 and Height - 1 so the right and bottom strokes land on the
        // last pixel inside the window rather than past it.
        using var path = RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        e.Graphics.DrawPath(pen, path);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the icon and bitmap created in the constructor only on the explicit dispose
        // path; when disposing is false, managed objects are left alone.
        if (disposing)
        {
            _brandBitmap.Dispose();
            _windowIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildLayout(string initialEmail)
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 60,
            BackColor = SoftUiPalette.Surface
        };
        header.Paint += (_, e) =>
        {
            using var divider = new Pen(SoftUiPalette.Line);
            e.Graphics.DrawLine(divider, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        // The anchor is in header coordinates, and the header moves with the form, so the delta
        // from the anchor is how far to shift the window. Example: pressing at (100, 20) and
        // moving to (110, 25) shifts the form by (10, 5).
        header.MouseDown += (_, e) => _dragStart = e.Location;
        header.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y);
        };
        var logo = new PictureBox
        {
            Location = new Point(18, 18),
            Size = new Size(28, 28),
            BackColor = Color.Transparent,
            Image = _brandBitmap,
            SizeMode = PictureBoxSizeMode.Zoom,
            TabStop = false
        };
        var title = new Label
        {
            Text = "演示云帆PPT插件",
            AutoSize = false,
            Location = new Point(58, 17),
            Size = new Size(180, 30),
            ForeColor = SoftUiPalette.Ink,
            Font = BraleFenTypography.Create(13F, FontStyle.Bold, GraphicsUnit.Point)
        };
        var close = new Button
        {
            Text = "×",
            Location = new Point(242, 16),
            Size = new Size(28, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = SoftUiPalette.Muted,
            Font = BraleFenTypography.Create(16F, FontStyle.Regular, GraphicsUnit.Point),
            Cursor = Cursors.Hand
        };
        close.FlatAppearance.BorderSize = 0;
        close.FlatAppearance.MouseOverBackColor = SoftUiPalette.Mist;
        close.FlatAppearance.MouseDownBackColor = SoftUiPalette.BrandFog;
        // Same outcome as Escape or the cancel button: the modal dialog closes with Cancel.
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        header.Controls.AddRange([logo, title, close]);
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            BackColor = SoftUiPalette.Background
        };
        footer.Controls.Add(new Label
        {
            Text = ProductInfo.VersionText,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = SoftUiPalette.Muted,
            Font = BraleFenTypography.Create(8.5F, FontStyle.Bold, GraphicsUnit.Point)
        });
        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = SoftUiPalette.BackgroundAlt
        };
        var card = new Panel
        {
            Location = new Point(18, 20),
            Size = new Size(246, 260),
            BackColor = SoftUiPalette.Surface
        };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Fills the rounded card with a vertical gradient before stroking its border, so the
            // panel's square background shows only outside the path.
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(card.ClientRectangle, SoftUiPalette.Surface, Color.FromArgb(251, 249, 255), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            using var pen = new Pen(SoftUiPalette.Line);
            using var path = RoundedRect(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8);
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(pen, path);
        };
        var heading = new Label { Text = "邮箱验证码登录", AutoSize = false, Location = new Point(18, 18), Size = new Size(210, 20), ForeColor = SoftUiPalette.Ink, Font = BraleFenTypography.Create(13F, FontStyle.Bold, GraphicsUnit.Point) };
        var subtitle = new Label { Text = "邮箱验证码登录，登录即注册。新邮箱验证后自动创建账号。", AutoSize = false, Location = new Point(18, 42), Size = new Size(210, 36), ForeColor = SoftUiPalette.Muted, Font = BraleFenTypography.Create(8.7F, FontStyle.Regular, GraphicsUnit.Point) };
        AddFieldLabel(card, "邮箱 / 账号", 84);
        StyleInput(_emailBox, new Point(18, 102), new Size(210, 30), "请输入邮箱");
        // A null initial email becomes an empty box.
        _emailBox.Text = initialEmail ?? string.Empty;
        AddFieldLabel(card, "验证码", 140);
        StyleInput(_codeBox, new Point(18, 158), new Size(120, 30), "6 位验证码");
        // MaxLength limits typed input only, so a preview code assigned to Text in SendCodeAsync
        // is not cut to six characters.
        _codeBox.MaxLength = 6;
        StyleButton(_sendButton, "获取验证码", new Point(144, 158), new Size(84, 30), SoftUiPalette.BrandFog, SoftUiPalette.BrandDeep);
        _sendButton.Click += async (_, _) => await SendCodeAsync();
        _consentBox.Location = new Point(18, 198);
        _consentBox.Size = new Size(210, 22);
        _consentBox.Text = "同意使用邮箱完成登录或注册";
        // Consent starts checked, and both SendCodeAsync and VerifyAsync refuse to run while it is
        // cleared.
        _consentBox.Checked = true;
        _consentBox.BackColor = Color.Transparent;
        _consentBox.ForeColor = SoftUiPalette.Muted;
        _consentBox.Font = BraleFenTypography.Create(8.5F, FontStyle.Regular, GraphicsUnit.Point);
        _messageLabel.Location = new Point(18, 224);
        _messageLabel.Size = new Size(210, 22);
        _messageLabel.ForeColor = SoftUiPalette.BrandDeep;
        _messageLabel.Font = BraleFenTypography.Create(8.5F, FontStyle.Bold, GraphicsUnit.Point);
        card.Controls.AddRange([heading, subtitle, _emailBox, _codeBox, _sendButton, _consentBox, _messageLabel]);
        StyleButton(_cancelButton, "取消", new Point(42, 294), new Size(90, 32), SoftUiPalette.Surface, SoftUiPalette.Ink);
        // Setting DialogResult on the button makes a click close the modal dialog without a
        // handler.
        _cancelButton.DialogResult = DialogResult.Cancel;
        StyleButton(_verifyButton, "登录 / 注册", new Point(148, 294), new Size(90, 32), SoftUiPalette.Brand, Color.White);
        // The handler awaits VerifyAsync, and RunBusyAsync catches the service's exceptions, so a
        // failure surfaces in the message label rather than escaping the event.
        _verifyButton.Click += async (_, _) => await VerifyAsync();
        content.Controls.AddRange([card, _cancelButton, _verifyButton]);
        // Docked children are laid out from the last-added back to the first. Header and footer
        // therefore claim their strips first, and the Fill content panel, added first, takes the
        // remaining height.
        Controls.AddRange([content, footer, header]);
    }

    /// <summary>
    /// Adds a small, bold, muted caption at x 18 inside the given parent, at the given top.
    /// </summary>
    private void AddFieldLabel(Control parent, string text, int top)
    {
        parent.Controls.Add(new Label { Text = text, AutoSize = false, Location = new Point(18, top), Size = new Size(210, 16), ForeColor = SoftUiPalette.Muted, Font = BraleFenTypography.Create(8.5F, FontStyle.Bold, GraphicsUnit.Point) });
    }

    private void StyleInput(TextBox box, Point location, Size size, string placeholder)
    {
        box.Location = location;
        box.Size = size;
        box.BorderStyle = BorderStyle.FixedSingle;
        box.BackColor = SoftUiPalette.Surface;
        box.ForeColor = SoftUiPalette.Ink;
        box.PlaceholderText = placeholder;
        box.Font = BraleFenTypography.Create(10F, FontStyle.Regular, GraphicsUnit.Point);
    }

    private void StyleButton(Button button, string text, Point location, Size size, Color backColor, Color foreColor)
    {
        button.Text = text;
        button.Location = location;
        button.Size = size;
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = backColor;
        button.ForeColor = foreColor;
        button.Font = BraleFenTypography.Create(10F, FontStyle.Bold, GraphicsUnit.Point);
        button.Cursor = Cursors.Hand;
        // A button counts as primary when its back colour has the same ARGB value as
        // SoftUiPalette.Brand; comparing ARGB ignores whether a Color was created by name. Here
        // only the verify button qualifies, and it gets no border and a BrandDeep hover. The
        // others get a one-pixel Line border and a Mist hover.
        var primary = backColor.ToArgb() == SoftUiPalette.Brand.ToArgb();
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = SoftUiPalette.Line;
        button.FlatAppearance.MouseOverBackColor = primary ? SoftUiPalette.BrandDeep : SoftUiPalette.Mist;
        // The primary press colour is BrandDeep darkened slightly; other buttons use BrandFog.
        button.FlatAppearance.MouseDownBackColor = primary
            ? ControlPaint.Dark(SoftUiPalette.BrandDeep, 0.06F)
            : SoftUiPalette.BrandFog;
    }

    private async Task SendCodeAsync()
    {
        if (!_consentBox.Checked)
        {
            SetMessage("请先勾选同意", true);
            return;
        }
        // The service call runs inside RunBusyAsync, so a thrown error becomes a red message and
        // the controls are re-enabled afterwards.
        await RunBusyAsync(_sendButton, async () =>
        {
            var result = await _account.SendLoginCodeAsync(_emailBox.Text);
            // Overwrites any earlier preview with this send's value, so a send without a preview
            // clears the fallback that VerifyAsync uses.
            _lastPreviewCode = result.PreviewCode ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(_lastPreviewCode))
            {
                // When the service returns a preview code, it goes straight into the code box and
                // the emailed-code message is not shown.
                _codeBox.Text = _lastPreviewCode;
                SetMessage("本地预览验证码已自动填入", false);
                return;
            }
            SetMessage("验证码已发送到邮箱，30 分钟内有效", false);
        });
    }

    private async Task VerifyAsync()
    {
        if (!_consentBox.Checked)
        {
            SetMessage("请先勾选同意", true);
            return;
        }
        // Refills a blank code box from the last preview code; a blank box with no preview is
        // passed to the service unchanged.
        if (string.IsNullOrWhiteSpace(_codeBox.Text) && !string.IsNullOrWhiteSpace(_lastPreviewCode))
        {
            _codeBox.Text = _lastPreviewCode;
        }
        await RunBusyAsync(_verifyButton, async () =>
        {
            // If verification throws, the lines after it are skipped and the dialog stays open
            // with the error shown.
            await _account.VerifyLoginCodeAsync(_emailBox.Text, _codeBox.Text);
            DialogResult = DialogResult.OK;
            Close();
        });
    }

    /// <summary>
    /// Saves the caption, disables the inputs and awaits the action, then restores both in finally,
    /// whether the action succeeded, threw or closed the form.
    /// </summary>
    private async Task RunBusyAsync(Button button, Func<Task> action)
    {
        var oldText = button.Text;
        try
        {
            SetBusy(true);
            button.Text = "请稍候";
            await action();
        }
        catch (Exception exception)
        {
            // The exception's Message is shown in the danger colour, and nothing is rethrown.
            SetMessage(exception.Message, true);
        }
        finally
        {
            button.Text = oldText;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // Toggles the three bottom buttons and the three inputs together; the header close button
        // is not part of this set.
        _sendButton.Enabled = !busy;
        _verifyButton.Enabled = !busy;
        _cancelButton.Enabled = !busy;
        _emailBox.Enabled = !busy;
        _codeBox.Enabled = !busy;
        _consentBox.Enabled = !busy;
    }

    private void SetMessage(string message, bool danger)
    {
        _messageLabel.Text = message;
        // When danger is true the Danger colour is used, otherwise BrandDeep.
        _messageLabel.ForeColor = danger ? SoftUiPalette.Danger : SoftUiPalette.BrandDeep;
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs in clockwise order, starting at the
    /// top-left corner; the joins between arcs and CloseFigure supply the straight sides. The
    /// caller owns the returned path and disposes it. Example: radius 12 gives a 24-pixel square
    /// for each corner arc.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedRect(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270F, 90F);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0F, 90F);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90F, 90F);
        path.CloseFigure();
        return path;
    }
}
