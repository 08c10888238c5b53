/*
 * Fits a form's client size to a root table layout's preferred size and keeps that layout centred
 * in its host panel; a second helper centres one text box vertically in its host with fixed side
 * insets. When the form is shown or the root layout resizes, the form is fitted first and the
 * layout centred after, so centring uses the final host size. A host resize only re-centres.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;

namespace StoreMonitor.Ui;

internal static partial class Program
{
    private sealed class CenteredContentLayout
    {
        /// <summary>
        /// Set while FitFormToContent runs, so a nested call made from resize events that the fit
        /// itself raises returns at once.
        /// </summary>
        public bool fittingContent;
        public Form form = default!;
        public TableLayoutPanel rootLayout = default!;
        public Panel shellPanel = default!;
        public Panel centerHost = default!;

        internal void FitFormToContent()
        {
            if (fittingContent || form.IsDisposed)
            {
                return;
            }

            fittingContent = true;
            try
            {
                rootLayout.PerformLayout();
                // An empty proposed size asks the layout for its unconstrained preferred size.
                var preferred = rootLayout.GetPreferredSize(Size.Empty);
                var workingArea = Screen.FromControl(form).WorkingArea;
                var borderWidth = Math.Max(0, form.Width - form.ClientSize.Width);
                var borderHeight = Math.Max(0, form.Height - form.ClientSize.Height);
                // The upper bound: the working area less the frame and a
                // 32-pixel margin, but never under 360 by 240.
                var maxClientWidth = Math.Max(360, workingArea.Width - borderWidth - 32);
                var maxClientHeight = Math.Max(240, workingArea.Height - borderHeight - 32);
                // The form only grows, never shrinks, then is capped; e.g. client 400x300,
                // preferred 500x200, padding 20 each way gives 520x300.
                var targetClientSize = new Size(
                    Math.Min(maxClientWidth, Math.Max(form.ClientSize.Width, preferred.Width + shellPanel.Padding.Horizontal)),
                    Math.Min(maxClientHeight, Math.Max(form.ClientSize.Height, preferred.Height + shellPanel.Padding.Vertical)));

                // The form is re-centred only when its size changes, so a user-moved form stays
                // put otherwise.
                if (form.ClientSize.Width != targetClientSize.Width || form.ClientSize.Height != targetClientSize.Height)
                {
                    form.ClientSize = targetClientSize;
                    // Max(0) pins the form to the working area's left or top edge when it is
                    // larger than the screen.
                    var centeredX = workingArea.Left + Math.Max(0, (workingArea.Width - form.Width) / 2);
                    var centeredY = workingArea.Top + Math.Max(0, (workingArea.Height - form.Height) / 2);
                    form.Location = new Point(centeredX, centeredY);
                }

                // When the cap leaves the client smaller than the content, the host can scroll to
                // the rest.
                centerHost.AutoScrollMinSize = preferred;
            }
            finally
            {
                // Cleared in finally so one failed layout pass cannot block every later fit.
                fittingContent = false;
            }
        }

        internal void CenterRootLayout()
        {
            var preferred = rootLayout.PreferredSize;
            // E.g. host 600 wide, layout 400 wide gives x = 100; a wider layout is pinned at 0.
            var centeredX = Math.Max(0, (centerHost.ClientSize.Width - preferred.Width) / 2);
            var centeredY = Math.Max(0, (centerHost.ClientSize.Height - preferred.Height) / 2);
            rootLayout.Location = new Point(centeredX, centeredY);
        }

        internal void OnCenterHostSizeChanged(object? sender, EventArgs e)
        {
            CenterRootLayout();
        }

        internal void OnFormShown(object? sender, EventArgs e)
        {
            FitFormToContent();
            CenterRootLayout();
        }

        internal void OnRootLayoutSizeChanged(object? sender, EventArgs e)
        {
            FitFormToContent();
            CenterRootLayout();
        }
    }

    private sealed class CenteredTextBoxLayout
    {
        public TextBox textBox = default!;
        public Panel inputHost = default!;

        internal void UpdateTextBoxBounds()
        {
            var desiredHeight = textBox.PreferredHeight;
            var top = Math.Max(0, (inputHost.ClientSize.Height - desiredHeight) / 2);
            // Leaves an 8-pixel inset on each side; the width bottoms out at zero in a narrow
            // host.
            textBox.SetBounds(8, top, Math.Max(0, inputHost.ClientSize.Width - 16), desiredHeight);
        }

        internal void OnInputHostSizeChanged(object? sender, EventArgs e)
        {
            UpdateTextBoxBounds();
        }
    }
}
