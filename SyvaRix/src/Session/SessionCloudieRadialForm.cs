/*
 * Shows a round, top-most action wheel for reuse: the constructor clips a 300-pixel square window
 * to a circle, and ShowAt moves it so it is centred on an anchor and kept inside that screen's
 * working area. HitTest maps each client point to the backdrop, the centre disc or one of the
 * Sectors entries, and the mouse handlers use it. Moving the mouse tracks the hovered sector for
 * painting. Releasing over a sector raises ActionRequested, and releasing over the backdrop or
 * pressing Esc raises Dismissed. The mouse wheel is forwarded to ScaleInteraction, and OnPaint
 * reads ReadScaleState each time it draws the centre. Once Shutdown sets its flag, later ShowAt
 * and Prewarm calls do nothing.
 */
using System.Drawing.Drawing2D;

namespace SyvaRix.Session;

/// <summary>
/// The cursor radial ("cloudie wheel"): a round, borderless, top-most window at the pointer with one
/// sector per action around a centre that shows the selection's scale. Clicking a sector raises
/// ActionRequested; the wheel over the centre steps the scale; Esc or a click outside the ring
/// dismisses it. The wheel is drawn with GDI+.
/// </summary>
internal sealed class SessionCloudieRadialForm : Form
{
    /// <summary>
    /// Used by HitTest, OnPaint and PlaceAt alike, so changing it resizes the window, the hit
    /// circle and the drawing together; the outer radius is 150.
    /// </summary>
    internal const int DiameterPixels = 300;
    /// <summary>
    /// Points at or within 58 pixels of the centre hit the scale disc; labels sit halfway out, at
    /// (150 + 58) / 2 = 104.
    /// </summary>
    internal const int InnerRadiusPixels = 58;

    /// <summary>
    /// The array order is the clockwise sector order from twelve o'clock; with 9 entries each
    /// sector spans 40 degrees, so entry 2 covers 80–120 degrees.
    /// </summary>
    internal static readonly (string Action, string Label)[] Sectors =
    [
        ("fontreplace", "字体替换"),
        ("themereplace", "主题替换"),
        ("timeline", "动画时间轴"),
        ("dreamina", "即梦 AI"),
        ("imagetextextract", "图片取字"),
        ("backgroundremoval", "背景移除"),
        ("imageeffects", "图片效果"),
        ("material", "素材"),
        ("settings", "设置")
    ];

    /// <summary>
    /// Shared by every instance and never disposed; Lazy's default thread-safe mode lets
    /// WarmLabelFont build it on a pool thread while a paint waits for that same instance.
    /// </summary>
    private static readonly Lazy<Font> LabelFont = new(() => new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point));
    /// <summary>
    /// Set by ShowAt and compared in CanInteractWithOwner.
    /// </summary>
    private IntPtr _owner;
    /// <summary>
    /// -1 means the pointer is over no sector; this is also the value after each ShowAt.
    /// </summary>
    private int _hoverSector = -1;
    /// <summary>
    /// Set on the first OnShown and never cleared, so SurfaceReady fires once per form.
    /// </summary>
    private bool _ready;
    private bool _shutdown;

    public SessionCloudieRadialForm(Point anchor)
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(248, 249, 254);
        DoubleBuffered = true;
        Text = "Cloudie Radial";
        ClientSize = new Size(DiameterPixels, DiameterPixels);
        // The Region limits the window, including its mouse input, to the ellipse, so the square's
        // corners are not part of it.
        using var outline = new GraphicsPath();
        outline.AddEllipse(0, 0, DiameterPixels, DiameterPixels);
        Region = new Region(outline);
        Location = PlaceAt(anchor);
    }

    public event EventHandler<RadialActionRequest>? ActionRequested;

    public event EventHandler? Dismissed;

    public event EventHandler? SurfaceReady;

    public RadialScaleInteraction? ScaleInteraction { get; set; }

    public Func<RadialScaleState>? ReadScaleState { get; set; }

    public bool IsSurfaceReady => _ready && !_shutdown;

    /// <summary>Builds the shared label font off the UI thread before the first radial is drawn.</summary>
    public static void WarmLabelFont()
    {
        ThreadPool.QueueUserWorkItem(_ => _ = LabelFont.Value);
    }

    /// <summary>Creates the window handle ahead of use, without showing it.</summary>
    public void Prewarm()
    {
        if (!IsHandleCreated && !_shutdown)
        {
            CreateHandle();
        }
    }

    public void ShowAt(Point anchor, IntPtr owner)
    {
        if (_shutdown)
        {
            return;
        }
        _owner = owner;
        // Clears a highlight left over from the previous showing, before the first mouse move
        // arrives.
        _hoverSector = -1;
        Location = PlaceAt(anchor);
        // Show is skipped when the window is already visible, but Activate runs every time so that
        // keyboard focus, and with it Esc, goes to the wheel.
        if (!Visible)
        {
            Show();
        }
        Activate();
        Invalidate();
    }

    public void HideSurface()
    {
        // The scale interaction is ended even when the window is already hidden.
        ScaleInteraction?.End();
        if (Visible)
        {
            Hide();
        }
    }

    public void Shutdown()
    {
        // Set before hiding and closing, so an ShowAt or Prewarm call during or after teardown
        // returns at once.
        _shutdown = true;
        HideSurface();
        Close();
    }

    public bool CanInteractWithOwner(IntPtr owner)
    {
        // A zero handle never matches, even before ShowAt has stored an owner.
        return !_shutdown && Visible && owner != IntPtr.Zero && owner == _owner;
    }

    /// <summary>What a point in the window's client area hits: the centre, a sector, or the backdrop.</summary>
    internal static SessionRadialHit HitTest(Point point, int sectorCount)
    {
        // Example: point (290,150) gives dx = 140, dy = 0 and distance 140, which is past 58, so
        // it is a sector; Atan2(140, 0) is 90 degrees, and 90 / 40 = 2.25 gives sector 2. Point
        // (150,10) gives 0 degrees, which is sector 0.
        var radius = DiameterPixels / 2.0;
        var dx = point.X - radius;
        var dy = point.Y - radius;
        var distance = Math.Sqrt((dx * dx) + (dy * dy));
        if (distance > radius)
        {
            return new SessionRadialHit(SessionRadialHitKind.Backdrop);
        }
        if (distance <= InnerRadiusPixels)
        {
            return new SessionRadialHit(SessionRadialHitKind.Center);
        }

        // Sector 0 starts at twelve o'clock; sectors run clockwise.
        var degrees = (Math.Atan2(dx, -dy) * 180 / Math.PI + 360) % 360;
        // Atan2(dx, -dy) measures clockwise from straight up, and adding 360 before % 360 maps
        // negative angles into [0, 360); the final % keeps the index below sectorCount.
        return new SessionRadialHit(SessionRadialHitKind.Sector, (int)(degrees / (360.0 / sectorCount)) % sectorCount);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!_ready)
        {
            _ready = true;
            // Posted with BeginInvoke so handlers run after OnShown and the first show have
            // finished.
            BeginInvoke(new Action(() => SurfaceReady?.Invoke(this, EventArgs.Empty)));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.Location, Sectors.Length);
        // Pointing at the centre or the backdrop counts as no sector, and the form repaints only
        // when the hovered index changes.
        var sector = hit.Kind == SessionRadialHitKind.Sector ? hit.SectorIndex : -1;
        if (sector != _hoverSector)
        {
            _hoverSector = sector;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var hit = HitTest(e.Location, Sectors.Length);
        if (hit.Kind == SessionRadialHitKind.Sector)
        {
            // Every button other than the right one, including the middle button, is reported as
            // "left"; a release over the centre does nothing.
            var button = e.Button == MouseButtons.Right ? "right" : "left";
            ActionRequested?.Invoke(this, new RadialActionRequest(Sectors[hit.SectorIndex].Action, (ModifierKeys & Keys.Control) != 0, button));
        }
        else if (hit.Kind == SessionRadialHitKind.Backdrop)
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Read once, so the three modifier flags come from the same moment; the handler does no
        // hit test, and Math.Sign turns any delta into a single step of -1, 0 or 1.
        var modifiers = ModifierKeys;
        ScaleInteraction?.Step(new SessionRadialInputEvent(
            SessionRadialInputKind.Wheel,
            Math.Sign(e.Delta),
            (modifiers & Keys.Control) != 0,
            (modifiers & Keys.Shift) != 0,
            (modifiers & Keys.Alt) != 0));
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview lets the form see Esc before any control that has focus.
        if (e.KeyCode == Keys.Escape)
        {
            Dismissed?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // 360 / 9 = 40 degrees per sector.
        var sweep = 360f / Sectors.Length;
        using var ring = new Pen(Color.FromArgb(216, 220, 237));
        using var hover = new SolidBrush(Color.FromArgb(92, 106, 210));
        using var ink = new SolidBrush(Color.FromArgb(38, 41, 64));
        using var inverse = new SolidBrush(Color.White);
        using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // Inset by one pixel so the outer ring line is not cut off by the elliptical Region.
        var bounds = new Rectangle(1, 1, DiameterPixels - 2, DiameterPixels - 2);
        for (var index = 0; index < Sectors.Length; index++)
        {
            // GDI+ measures angles clockwise from three o'clock, so -90 puts sector 0 at twelve
            // o'clock, which matches HitTest; sector 1 starts at -50.
            var start = -90f + (index * sweep);
            if (index == _hoverSector)
            {
                graphics.FillPie(hover, bounds, start, sweep);
            }
            graphics.DrawPie(ring, bounds, start, sweep);
            // Example for sector 0: the middle is -70 degrees, so the label centre is (150 +
            // cos(-70°)·104, 150 + sin(-70°)·104) ≈ (185.6, 52.3).
            var middle = (start + (sweep / 2)) * Math.PI / 180;
            var labelRadius = (DiameterPixels / 2f + InnerRadiusPixels) / 2f;
            var labelCenter = new PointF(
                DiameterPixels / 2f + (float)(Math.Cos(middle) * labelRadius),
                DiameterPixels / 2f + (float)(Math.Sin(middle) * labelRadius));
            graphics.DrawString(Sectors[index].Label, LabelFont.Value, index == _hoverSector ? inverse : ink, labelCenter, centered);
        }

        // The rectangle is (92, 92, 116, 116). It is filled after the pies, so it covers their
        // inner ends and leaves only the ring parts visible.
        var center = new Rectangle(DiameterPixels / 2 - InnerRadiusPixels, DiameterPixels / 2 - InnerRadiusPixels, InnerRadiusPixels * 2, InnerRadiusPixels * 2);
        graphics.FillEllipse(Brushes.White, center);
        graphics.DrawEllipse(ring, center);
        var scale = ReadScaleState?.Invoke();
        // With no reader the centre is blank; otherwise it shows the percentage while active and
        // the status text when not.
        var text = scale is null ? string.Empty : scale.Active ? $"{scale.Percent}%" : scale.Status;
        graphics.DrawString(text, LabelFont.Value, ink, center, centered);
    }

    private static Point PlaceAt(Point anchor)
    {
        // Example: anchor (10, 500) on a working area of 0..1920 × 0..1040 gives x = max(0,
        // min(-140, 1620)) = 0 and y = max(0, min(350, 740)) = 350.
        var area = Screen.FromPoint(anchor).WorkingArea;
        var x = Math.Max(area.Left, Math.Min(anchor.X - DiameterPixels / 2, area.Right - DiameterPixels));
        var y = Math.Max(area.Top, Math.Min(anchor.Y - DiameterPixels / 2, area.Bottom - DiameterPixels));
        return new Point(x, y);
    }
}
