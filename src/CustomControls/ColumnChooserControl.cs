/*
 * A user control that lets the user choose which columns of a supplied DataGridView are visible,
 * and stores each column's visibility, width and display order in column_settings.xml. The
 * constructor applies the saved settings to the grid first, and then builds a checked list from
 * the grid's current state. List items are matched back to grid columns only by header text. Save
 * applies the checks, writes the file and closes the host form. Reset and the temporary show-all
 * button both make every column visible, but only reset writes the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace MarketExplorerWinForms
{
    public class ColumnChooserControl : UserControl
    {
        private readonly DataGridView _targetGrid;

        /// <summary>
        /// On Save, columns with these headers keep their current visibility, and toggle-all leaves
        /// them alone. They still appear in the list and can be clicked, but that has no effect on
        /// the grid.
        /// </summary>
        readonly HashSet<string> protectedHeaders = new() { "📌 الرمز", "اسم السهم" };

        // ===== Controls =====
        private CheckedListBox clb = new();
        private Button btnSave = new();
        private Button btnCancel = new();
        private Button btnToggleAll = new();
        private Button btnResetDefaults = new();
        private Button btnShowAllTemp = new();

        private IContainer components = null;

        public ColumnChooserControl(DataGridView targetGrid)
        {
            _targetGrid = targetGrid;
            InitializeComponent();
            // Loading must come before InitUI, because ReloadCheckedList reads col.Visible; in the
            // other order the list would show the grid's states from before the load.
            LoadColumnSettingsFromXml();
            InitUI();
        }

        // ===== UI =====
        private void InitUI()
        {
            this.Dock = DockStyle.Fill;

            clb.Dock = DockStyle.Fill;
            clb.Font = new Font("Segoe UI", 10);
            clb.CheckOnClick = true;

            ReloadCheckedList();

            btnSave.Text = "💾 حفظ";
            btnSave.AutoSize = true;
            btnSave.Click += (s, e) =>
            {
                // For each grid column, the loop uses the first list item whose text equals the
                // header. The break means duplicate headers all take that first item's check
                // state, and columns with no matching item are left unchanged.
                foreach (DataGridViewColumn col in _targetGrid.Columns)
                {
                    for (int i = 0; i < clb.Items.Count; i++)
                    {
                        if (clb.Items[i].ToString() == col.HeaderText)
                        {
                            if (!protectedHeaders.Contains(col.HeaderText))
                                col.Visible = clb.GetItemChecked(i);
                            break;
                        }
                    }
                }
                SaveColumnSettingsToXml();
                // The form holding the parent is closed; if the control has no parent, nothing
                // closes.
                this.Parent?.FindForm()?.Close();
            };

            btnCancel.Text = "❌ إغلاق";
            btnCancel.AutoSize = true;
            btnCancel.Click += (s, e) => this.Parent?.FindForm()?.Close();

            btnToggleAll.Text = "🔁 تحديد/إلغاء الكل";
            btnToggleAll.AutoSize = true;
            btnToggleAll.Click += (s, e) =>
            {
                // The result is true unless every item is checked: with 5 of 7 checked, a click
                // checks all; with 7 of 7, it unchecks all. Protected items count toward
                // CheckedItems but are never changed, so an unchecked protected item keeps the
                // count below the total and each click checks everything.
                bool checkAll = clb.CheckedItems.Count != clb.Items.Count;
                for (int i = 0; i < clb.Items.Count; i++)
                {
                    string header = clb.Items[i].ToString();
                    if (!protectedHeaders.Contains(header))
                        clb.SetItemChecked(i, checkAll);
                }
            };

            btnResetDefaults.Text = "↩️ الإعدادات الافتراضية";
            btnResetDefaults.AutoSize = true;
            btnResetDefaults.Click += (s, e) =>
            {
                // Only visibility is reset; the current widths and order are saved along with it.
                foreach (DataGridViewColumn col in _targetGrid.Columns)
                {
                    col.Visible = true;
                }
                SaveColumnSettingsToXml();
                ReloadCheckedList();
                MessageBox.Show("✅ تمت إعادة الإعدادات الافتراضية بنجاح", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            btnShowAllTemp.Text = "🔧 مؤقتًا";
            btnShowAllTemp.AutoSize = true;
            btnShowAllTemp.Click += (_, _) =>
            {
                foreach (DataGridViewColumn col in _targetGrid.Columns)
                {
                    col.Visible = true;
                }
                // Nothing is written here; a later Save persists whatever the list then shows.
                ReloadCheckedList();
                MessageBox.Show("✅ تم إظهار كل الأعمدة مؤقتًا", "تم", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(5),
                Margin = new Padding(5),
                BorderStyle = BorderStyle.FixedSingle
            };

            panel.Controls.AddRange(new Control[]
            {
                btnCancel,
                btnSave,
                btnToggleAll,
                btnResetDefaults,
                btnShowAllTemp
            });

            Controls.Add(clb);
            Controls.Add(panel);
        }

        private void ReloadCheckedList()
        {
            clb.Items.Clear();
            // Sorting by DisplayIndex makes the list follow on-screen order rather than collection
            // order.
            foreach (DataGridViewColumn col in _targetGrid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                clb.Items.Add(col.HeaderText, col.Visible);
            }
        }

        // ✅ حفظ الإعدادات
        private void SaveColumnSettingsToXml()
        {
            var doc    = new XmlDocument();
            var root   = doc.CreateElement("Columns");
            doc.AppendChild(root);

            foreach (DataGridViewColumn col in _targetGrid.Columns)
            {
                var node = doc.CreateElement("Column");
                node.SetAttribute("HeaderText",   col.HeaderText);
                // bool.ToString writes True or False, which bool.TryParse reads back.
                node.SetAttribute("Visible",      col.Visible.ToString());
                node.SetAttribute("Width",        col.Width.ToString());
                node.SetAttribute("DisplayIndex", col.DisplayIndex.ToString()); // الترتيب
                root.AppendChild(node);
            }

            // The relative path resolves against the process's current working directory.
            doc.Save("column_settings.xml");
        }

        // ✅ تحميل الإعدادات
        private void LoadColumnSettingsFromXml()
        {
            if (!File.Exists("column_settings.xml")) return;

            var doc = new XmlDocument();
            doc.Load("column_settings.xml");

            // Saved headers with no matching column are skipped; grid columns missing from the
            // file keep their current state.
            foreach (XmlNode node in doc.SelectNodes("//Column"))
            {
                string? header = node.Attributes?["HeaderText"]?.Value;
                if (string.IsNullOrWhiteSpace(header)) continue;

                var col = _targetGrid.Columns
                                    .Cast<DataGridViewColumn>()
                                    .FirstOrDefault(c => c.HeaderText == header);
                if (col is null) continue;

                // A missing or unparsable Visible value hides the column.
                col.Visible = bool.TryParse(node.Attributes["Visible"]?.Value, out var v) && v;

                if (int.TryParse(node.Attributes["Width"]?.Value,        out var w)) col.Width        = w;
                // When called from the constructor, Parent is still null, so the expression is
                // null rather than false and display order is not applied on that path.
                if (!DesignMode && Parent?.FindForm()?.Modal == false &&
                    int.TryParse(node.Attributes["DisplayIndex"]?.Value, out var di)) col.DisplayIndex = di;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
