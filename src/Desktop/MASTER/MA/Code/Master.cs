/*
 * Shows three Gann tool forms as borderless children inside tabs, creating each one only when its
 * tab is first shown or a toolbar button needs it. SyncPage runs on every tab change and on Shown.
 * It reads the symbol from the page being left and pushes it into the page being entered, so the
 * chosen symbol carries across tools. EnsurePage builds and embeds a child through the factories
 * array, which lines up index for index with children and the tab pages. The closing flag set in
 * OnFormClosing stops any further creation or syncing while the children are torn down.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public sealed class GannMasterForm : Form
    {
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, RightToLeftLayout = false };
        /// <summary>
        /// Slots indexed like the tab pages; a null or disposed entry means the page still has to
        /// be built.
        /// </summary>
        private readonly Form[] children = new Form[3];
        private bool closing;
        /// <summary>
        /// Index of the last page synced, or -1 before the first sync, used to read the symbol from
        /// the page being left.
        /// </summary>
        private int previousPage = -1;
        /// <summary>
        /// Last non-null symbol read from a child; it survives a page that reports no symbol.
        /// </summary>
        private string selectedSymbol;
        private readonly Func<Form>[] factories =
        {
            () => new GannPriceTimeForm(),
            () => new GA(),
            () => new GannReversalForm()
        };

        public GannMasterForm()
        {
            Name = nameof(GannMasterForm);
            Text = "مستكشف جان الشامل";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1000, 700);
            BackColor = Color.FromArgb(7, 18, 37);
            ForeColor = Color.WhiteSmoke;
            Font = new Font("Tahoma", 10F, FontStyle.Bold);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(4) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var title = new Label { Text = "مستكشف جان الشامل", ForeColor = Color.Turquoise, AutoSize = true, Font = new Font("Tahoma", 16F, FontStyle.Bold), Margin = new Padding(12, 9, 12, 0) };
            Button radar = new Button { Text = "رادار تجاوزات الزوايا", AutoSize = true, Height = 36, BackColor = Color.FromArgb(25, 80, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }, settings = new Button { Text = "إعدادات مربع جان / إخفاء", AutoSize = true, Height = 36, BackColor = Color.FromArgb(25, 80, 85), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Setting SelectedIndex fires SelectedIndexChanged only when the tab actually changes,
            // so EnsurePage makes sure the form exists when tab 1 was already selected.
            radar.Click += (_, __) => { tabs.SelectedIndex = 1; EnsurePage(1); if (children[1] is GA master) master.OpenMasterAngleScanner(); };
            settings.Click += (_, __) => { tabs.SelectedIndex = 1; SyncPage(1); if (children[1] is GA master) master.ToggleMasterSettings(); };
            toolbar.Controls.Add(title); toolbar.Controls.Add(radar); toolbar.Controls.Add(settings);
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.ItemSize = new Size(235, 36);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.DrawItem += (_, e) => {
                if (e.Index < 0 || e.Index >= tabs.TabCount) return;
                var bounds = e.Bounds;
                // The selected tab gets a lighter fill so it stands out in the owner-drawn strip.
                using var brush = new SolidBrush(e.Index == tabs.SelectedIndex ? Color.FromArgb(23, 76, 91) : Color.FromArgb(18, 35, 55));
                e.Graphics.FillRectangle(brush, bounds);
                TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, bounds, Color.WhiteSmoke,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.RightToLeft);
            };
            foreach (var name in new[] { "دائرة جان والسعر والزمن", "مربعات جان والدورات", "محلل جان والانعكاسات" })
                tabs.TabPages.Add(new TabPage(name) { BackColor = BackColor, ForeColor = Color.WhiteSmoke, RightToLeft = RightToLeft.Yes });
            root.Controls.Add(toolbar, 0, 0); root.Controls.Add(tabs, 0, 1); Controls.Add(root);
            tabs.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set to 0 and the initial page is
            // built from Shown, so no child form is created inside the constructor.
            tabs.SelectedIndexChanged += (_, __) => SyncPage(tabs.SelectedIndex);
            Shown += (_, __) => SyncPage(tabs.SelectedIndex);
        }

        /// <summary>
        /// Returns null for a negative index, an empty slot or a form type not listed here.
        /// </summary>
        private string ReadSymbol(int index) => index < 0 ? null : children[index] switch {
            GannPriceTimeForm form => form.MasterSymbol,
            GA form => form.MasterSymbol,
            GannReversalForm form => form.MasterSymbol,
            _ => null
        };

        private void SyncPage(int index)
        {
            if (index < 0 || closing) return;
            // Reading the symbol only on an actual page change lets a repeated sync of the same
            // page keep the stored value; the ?? keeps the old symbol when the page left has none.
            if (previousPage >= 0 && previousPage != index) selectedSymbol = ReadSymbol(previousPage) ?? selectedSymbol;
            EnsurePage(index);
            // For example, leaving tab 0 with symbol X for tab 2 stores X, builds tab 2 if needed
            // and then calls MasterSelect(X) on it.
            if (!string.IsNullOrWhiteSpace(selectedSymbol)) switch (children[index]) {
                case GannPriceTimeForm form: form.MasterSelect(selectedSymbol); break;
                case GA form: form.MasterSelect(selectedSymbol); break;
                case GannReversalForm form: form.MasterSelect(selectedSymbol); break;
            }
            previousPage = index;
        }

        public static void Open()
        {
            // Keeps one live instance: an existing window is restored from minimized and brought
            // forward rather than opening a second one.
            var form = Application.OpenForms.OfType<GannMasterForm>().FirstOrDefault(f => !f.IsDisposed);
            if (form is null) { new GannMasterForm().Show(); return; }
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Maximized;
            form.Activate(); form.BringToFront();
        }

        private void EnsurePage(int index)
        {
            // Returns early for an out-of-range index or a live child, so repeated calls reuse the
            // same form.
            if (closing || index < 0 || index >= children.Length || children[index] is { IsDisposed: false }) return;
            Form child = null;
            try
            {
                child = factories[index]();
                // TopLevel must be false before the form is added to the tab's Controls, since
                // WinForms rejects a top-level form as a child control.
                child.TopLevel = false;
                child.FormBorderStyle = FormBorderStyle.None;
                child.WindowState = FormWindowState.Normal;
                child.MinimumSize = Size.Empty;
                child.Dock = DockStyle.Fill;
                tabs.TabPages[index].Controls.Add(child);
                children[index] = child;
                child.Show();
            }
            catch (Exception ex)
            {
                // Clearing the slot lets a later tab selection try creating the form again.
                child?.Dispose(); children[index] = null;
                MessageBox.Show(this, "تعذر فتح أداة جان: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The flag is set only after the base handlers had a chance to cancel, so a cancelled
            // close leaves paging working.
            base.OnFormClosing(e); if (e.Cancel) return; closing = true;
            // Dispose is called only when Close did not already dispose the child.
            foreach (var child in children) if (child is not null && !child.IsDisposed) { child.Close(); if (!child.IsDisposed) child.Dispose(); }
        }
    }
}
