// Stand-in for PowerPoint's main window: draws the shown slide (or the running slide show's), keeps the
// selection from clicks (Shift adds, double-click edits text, PageUp/PageDown change slide, Escape clears
// or ends the show; a chord an add-in holds as a hotkey goes to it first) and connects the add-in, then hands it the
// task-pane factory as Office does. It announces itself to stubs/win32 as PowerPoint's frame window (FrameWindowRecord)
// and delivers the messages posted to its process's windows (WindowMessages).
using System.Drawing;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint.InMemory;

namespace PowerPointHost;

internal sealed class HostForm : Form
{
    private const int Margin = 20;
    private readonly PptApplication application;
    private readonly string statePath;
    private readonly IDTExtensibility2 addIn;
    private readonly System.Windows.Forms.Timer stateTimer = new() { Interval = 100 };
    private string lastState;
    private int checkQueued;

    public HostForm(PptApplication application, string statePath, IDTExtensibility2 addIn)
    {
        this.application = application;
        this.statePath = statePath;
        this.addIn = addIn;
        Text = application.ActivePresentation.Name + " - PowerPoint";
        ClientSize = new Size(1000, 600);
        BackColor = Color.FromArgb(230, 230, 230);
        DoubleBuffered = true;
        KeyPreview = true;
        stateTimer.Tick += (sender, args) => CheckState();
        application.PresentationChanged += (sender, args) => OnPresentationChanged();
        FrameWindowRecord.Announce(this);
        WindowMessages.PostThrough(this);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        application.HWND = Handle.ToInt32();
        CheckState();
        stateTimer.Start();
        if (addIn != null)
        {
            Array custom = Array.Empty<object>();
            addIn.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            (addIn as ICustomTaskPaneConsumer)?.CTPFactoryAvailable(new PptTaskPaneFactory());
            addIn.OnStartupComplete(ref custom);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (addIn != null)
        {
            Array custom = Array.Empty<object>();
            addIn.OnBeginShutdown(ref custom);
            addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }
        stateTimer.Stop();
        CheckState();
        base.OnFormClosing(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var show = application.SlideShowWindows.Count > 0 ? application.SlideShowWindows.Item(1).View : null;
        var slide = show?.Slide ?? application.ActiveWindow.View.Slide;
        if (slide == null)
        {
            return;
        }
        var page = application.ActivePresentation.PageSetup;
        var (scale, origin) = Fit(page.SlideWidth, page.SlideHeight);
        var state = e.Graphics.Save();
        e.Graphics.TranslateTransform(origin.X, origin.Y);
        e.Graphics.ScaleTransform(scale, scale);
        bool blackScreen = show != null && Convert.ToInt32(show.State) == 3;
        e.Graphics.FillRectangle(blackScreen ? Brushes.Black : Brushes.White, 0, 0, page.SlideWidth, page.SlideHeight);
        if (!blackScreen)
        {
            SlideRenderer.Draw(e.Graphics, slide);
        }
        using (var pen = new Pen(Color.FromArgb(0, 120, 215), 1.5f / scale) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
        {
            foreach (PptShape shape in SelectedShapes())
            {
                e.Graphics.DrawRectangle(pen, (float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height);
            }
        }
        e.Graphics.Restore(state);
        TextRenderer.DrawText(e.Graphics, "Slide " + slide.SlideIndex + " / " + application.ActivePresentation.Slides.Count, Font,
            new Point(Margin, ClientSize.Height - Margin + 2), Color.DimGray);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var hit = HitTest(e.Location);
        if (application.ActiveWindow.PendingTool != null)
        {
            UsePendingTool(e.Location, hit);
        }
        else if (hit == null)
        {
            application.ActiveWindow.Selection.Unselect();
        }
        else if (e.Clicks > 1 && hit.HasTextFrame != 0)
        {
            hit.TextFrame.TextRange.Select();
        }
        else
        {
            hit.Select((ModifierKeys & Keys.Shift) != 0 ? 0 : -1);
        }
    }

    /// <summary>As Windows does before a window sees a key: a chord a hotkey holds goes to its window as WM_HOTKEY.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        return WindowMessages.PressHotKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var view = application.ActiveWindow.View;
        int index = view.Slide?.SlideIndex ?? 0, count = application.ActivePresentation.Slides.Count;
        if (e.KeyCode == Keys.PageDown && index < count)
        {
            view.GotoSlide(index + 1);
        }
        else if (e.KeyCode == Keys.PageUp && index > 1)
        {
            view.GotoSlide(index - 1);
        }
        else if (e.KeyCode == Keys.Escape && application.SlideShowWindows.Count > 0)
        {
            application.SlideShowWindows.Item(1).View.Exit();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            application.ActiveWindow.Selection.Unselect();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            stateTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Changes the model reports are checked at once, on the UI thread, one check for a burst of them.</summary>
    private void OnPresentationChanged()
    {
        if (IsHandleCreated && Interlocked.Exchange(ref checkQueued, 1) == 0)
        {
            BeginInvoke(new Action(() =>
            {
                checkQueued = 0;
                CheckState();
            }));
        }
    }

    /// <summary>Describes the presentation and compares it with the last description (the timer also catches
    /// changes no event reports): a change repaints the window and is written to the state file.</summary>
    private void CheckState()
    {
        string state = PresentationFile.Write(application.ActivePresentation, application.ActiveWindow);
        if (state == lastState)
        {
            return;
        }
        lastState = state;
        Invalidate();
        if (statePath != null)
        {
            File.WriteAllText(statePath, state);
        }
    }

    /// <summary>As PowerPoint does on a click: a drawing tool inserts its default-sized shape there and
    /// selects it; an eyedropper gives the selected shapes the colour of the shape clicked.</summary>
    private void UsePendingTool(Point point, PptShape hit)
    {
        var window = application.ActiveWindow;
        string tool = window.PendingTool;
        window.PendingTool = null;
        var shapes = window.View.Slide?.Shapes;
        var (x, y) = ToSlide(point);
        PptShape added = tool switch
        {
            "ShapeRectangle" => shapes?.AddShape(1, x, y, 72, 72),
            "ShapeOval" => shapes?.AddShape(9, x, y, 72, 72),
            "ShapeStraightConnector" or "ShapeStraightConnectorArrow" => shapes?.AddLine(x, y, x + 72, y),
            "TextBoxInsertHorizontal" => shapes?.AddTextbox(1, x, y, 72, 28),
            _ => null
        };
        if (added != null)
        {
            added.Select(-1);
            return;
        }
        if (hit == null || window.Selection.Type == 0)
        {
            return;
        }
        int rgb = hit.Fill.ForeColor.RGB;
        foreach (PptShape shape in window.Selection.ShapeRange)
        {
            if (tool == "EyedropperFillText" && shape.HasTextFrame != 0)
            {
                shape.TextFrame.TextRange.Font.Color.RGB = rgb;
            }
            else
            {
                shape.Fill.Visible = -1;
                shape.Fill.ForeColor.RGB = rgb;
            }
        }
    }

    private IEnumerable<object> SelectedShapes()
    {
        var selection = application.ActiveWindow.Selection;
        return selection.Type == 0 ? Enumerable.Empty<object>() : selection.ShapeRange.Cast<object>();
    }

    /// <summary>The front-most shape under the point; a click inside a group picks the group.</summary>
    private PptShape HitTest(Point point)
    {
        var (x, y) = ToSlide(point);
        return application.ActiveWindow.View.Slide?.Shapes.Cast<PptShape>().Reverse().FirstOrDefault(shape =>
            x >= (float)shape.Left && x <= (float)shape.Left + (float)shape.Width &&
            y >= (float)shape.Top && y <= (float)shape.Top + (float)shape.Height);
    }

    private (float X, float Y) ToSlide(Point point)
    {
        var page = application.ActivePresentation.PageSetup;
        var (scale, origin) = Fit(page.SlideWidth, page.SlideHeight);
        return ((point.X - origin.X) / scale, (point.Y - origin.Y) / scale);
    }

    private (float Scale, PointF Origin) Fit(float slideWidth, float slideHeight)
    {
        float scale = Math.Min((ClientSize.Width - 2f * Margin) / slideWidth, (ClientSize.Height - 2f * Margin) / slideHeight);
        scale = Math.Max(0.05f, scale);
        return (scale, new PointF((ClientSize.Width - slideWidth * scale) / 2f, (ClientSize.Height - slideHeight * scale) / 2f));
    }
}
