/*
 * Builds a borderless, always-on-top notification window in the bottom-right corner of the primary
 * screen, which closes itself about 2.5 seconds after construction.
 */
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    public class ToastForm : Form
    {
        private Timer toastTimer;

        public ToastForm(string message)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            // Manual placement makes the form use the Location set below.
            this.StartPosition = FormStartPosition.Manual;
            this.Width = 320;
            this.Height = 60;
            this.BackColor = Color.FromArgb(40, 167, 69);
            this.ForeColor = Color.White;
            this.Font = new Font("Tahoma", 10, FontStyle.Bold);
            this.ShowInTaskbar = false;
            this.TopMost = true;

            Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
            // Uses the working area, which leaves out the taskbar; a 1920x1040 area gives (1580,
            // 960), a 20-pixel margin.
            this.Location = new Point(screenArea.Right - this.Width - 20, screenArea.Bottom - this.Height - 20);

            Label lbl = new Label()
            {
                Text = message,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false
            };
            this.Controls.Add(lbl);

            toastTimer = new Timer() { Interval = 2500 };
            // Stopping first prevents a second tick from calling Close again.
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); this.Close(); };
            toastTimer.Start();
        }
    }
}
