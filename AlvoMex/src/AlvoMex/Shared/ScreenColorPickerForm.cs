using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlvoMex.Shared
{
    /// <summary>
    /// A full-screen eyedropper: it freezes the screen into a picture, shows it under a crosshair,
    /// and reports the colour under a left click. Escape or a right click cancels; a failure to
    /// capture the screen is reported through Failed. The form closes itself after any outcome.
    /// </summary>
    internal sealed class ScreenColorPickerForm : Form
    {
        private Bitmap screen;
        private bool finished;

        public ScreenColorPickerForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            Bounds = SystemInformation.VirtualScreen;
            DoubleBuffered = true;
        }

        public event Action<Color> ColorPicked;
        public event Action Canceled;
        public event Action<Exception> Failed;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                Rectangle bounds = SystemInformation.VirtualScreen;
                screen = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics graphics = Graphics.FromImage(screen))
                {
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
                BackgroundImage = screen;
            }
            catch (Exception exception)
            {
                Finish(() => Failed?.Invoke(exception));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
            {
                Finish(() => Canceled?.Invoke());
                return;
            }
            if (e.Button != MouseButtons.Left || screen == null) return;
            if (e.X < 0 || e.Y < 0 || e.X >= screen.Width || e.Y >= screen.Height) return;
            Color picked = Color.FromArgb(255, screen.GetPixel(e.X, e.Y));
            Finish(() => ColorPicked?.Invoke(picked));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) Finish(() => Canceled?.Invoke());
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closing any other way (owner closed, Alt+F4) counts as a cancel.
            if (!finished)
            {
                finished = true;
                Canceled?.Invoke();
            }
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                BackgroundImage = null;
                screen?.Dispose();
                screen = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>One outcome per picker: the first one wins and closes the form.</summary>
        private void Finish(Action report)
        {
            if (finished) return;
            finished = true;
            Hide();
            report();
            BeginInvoke(new Action(Close));
        }
    }
}
