/*
 * Hosts two report pages in one window, with at most one window at a time: the static Open reuses
 * the instance in a static field or creates a new one. Each page is created on its first selection
 * and embedded as a borderless child form in its own panel; later switches only hide and show the
 * panels. The picks page and its button need Helpers.Session.CurrentUserAcc of 2 or more, checked
 * again on every selection. Closing clears the static instance and disposes the embedded pages.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public sealed class VwapMasterForm : Form
    {
        private static VwapMasterForm? instance;
        private readonly Panel content = new() { Dock = DockStyle.Fill };
        private readonly Panel structure = new() { Dock = DockStyle.Fill };
        private readonly Panel picks = new() { Dock = DockStyle.Fill, Visible = false };
        private readonly Button structureButton = new();
        private readonly Button picksButton = new();
        private bool closing;

        public static void Open(bool showPicks = false)
        {
            // A user below level 2 who asks for picks gets a message and no window at all, not
            // even the structure page.
            if (showPicks && Helpers.Session.CurrentUserAcc < 2)
            {
               MessageBox.Show("هذه الميزة متاحة للباقة الكاملة أو المدير.", "صلاحيات غير كافية");
                return;
            }
            // A new window is made only when none exists or the last one was disposed; otherwise
            // the open one is reused.
            if (instance == null || instance.IsDisposed)
            {
                instance = new VwapMasterForm();
                instance.Show();
            }
            // With showPicks false no page is selected, so a reused window keeps the page it last
            // showed.
            if (showPicks && instance.canUsePicks) instance.SelectPage(true);
            if (instance.WindowState == FormWindowState.Minimized) instance.WindowState = FormWindowState.Maximized;
            instance.Activate();
        }

        public VwapMasterForm()
        {
            Text = "مستكشف الفيواب الشامل";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1050, 650);
            BackColor = Color.FromArgb(15, 24, 38);
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Tahoma", 11, FontStyle.Bold);
            Label title = new() { Text = "مستكشف الفيواب الشامل", Dock = DockStyle.Top, Height = 48, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(12,0,12,0), ForeColor = Color.Turquoise, Font = new Font("Tahoma", 17, FontStyle.Bold) };
            FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 56, BackColor = BackColor, FlowDirection = FlowDirection.RightToLeft, RightToLeft = RightToLeft.No, WrapContents = false, Padding = new Padding(8,4,8,4) };
            ConfigureButton(structureButton, "إعادة الاختبار والأهداف");
            ConfigureButton(picksButton, "اختراقات الفيواب وتوافق الفواصل");
            structureButton.Click += (_, __) => SelectPage(false);
            picksButton.Click += (_, __) => SelectPage(true);
            bar.Controls.Add(structureButton);
            // picksButton exists either way, so the SetButtonState calls on it below are harmless
            // when it is not shown.
            if (canUsePicks) bar.Controls.Add(picksButton);
            content.BackColor = picks.BackColor = structure.BackColor = BackColor;
            content.Controls.Add(picks); content.Controls.Add(structure);
            Controls.Add(content); Controls.Add(bar); Controls.Add(title);
            SetButtonState(structureButton, true);
            SetButtonState(picksButton, false);
            // Loads the structure page on first display only if neither panel has a page yet, so a
            // picks page that Open already loaded is not replaced.
            Shown += (_, __) => { if (structure.Controls.Count == 0 && picks.Controls.Count == 0) SelectPage(false); };
            // The identity check keeps an older window's close from clearing a newer instance.
            FormClosed += (_, __) => { if (instance == this) instance = null; };
        }

        static readonly Color ActiveColor = Color.FromArgb(22, 107, 101), InactiveColor = Color.FromArgb(38, 53, 71);

        private bool canUsePicks => Helpers.Session.CurrentUserAcc >= 2;

        private static void ConfigureButton(Button button, string text)
        {
            button.Text = text;
            button.Size = new Size(310, 44);
            button.Margin = new Padding(4, 0, 4, 0);
            button.RightToLeft = RightToLeft.Yes;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.ForeColor = Color.White;
            button.Cursor = Cursors.Hand;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(44, 87, 100);
            button.FlatAppearance.MouseDownBackColor = ActiveColor;
        }

        private static void SetButtonState(Button button, bool active)
        {
            button.BackColor = active ? ActiveColor : InactiveColor;
            button.FlatAppearance.BorderColor = active ? Color.Turquoise : Color.FromArgb(72, 91, 111);
        }

        private void SelectPage(bool showPicks)
        {
            // closing stops new pages from being created while OnFormClosing tears the panels
            // down.
            if (closing || (showPicks && !canUsePicks)) return;
            var active = showPicks ? picks : structure;
            var hidden = showPicks ? structure : picks;
            hidden.Hide();
            active.Show();
            active.BringToFront();
            SetButtonState(structureButton, !showPicks);
            SetButtonState(picksButton, showPicks);
            // Each panel is filled once; later selections reuse its page.
            if (active.Controls.Count > 0) return;
            Form page = showPicks ? StockChartUI.CreateSmartVwapPicksPage() : new StructureVwapForm();
            // A Form can be added to another control only once it is no longer top-level. Clearing
            // MinimumSize lets the page shrink with its panel.
            page.TopLevel = false;
            page.FormBorderStyle = FormBorderStyle.None;
            page.WindowState = FormWindowState.Normal;
            page.MinimumSize = Size.Empty;
            page.Dock = DockStyle.Fill;
            active.Controls.Add(page);
            page.Show();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Base runs first so FormClosing handlers can cancel; a cancelled close leaves the
            // pages in place.
            if (e.Cancel) return;
            closing = true;
            foreach (Panel panel in new[] { structure, picks })
                while (panel.Controls.Count > 0)
                {
                    // Index 0 is taken each time because removal shifts the rest down. Embedded
                    // forms get Close so their own closing logic runs before disposal.
                    Control control = panel.Controls[0];
                    if (control is Form owned) owned.Close();
                    panel.Controls.Remove(control);
                    control.Dispose();
                }
        }
    }
}
