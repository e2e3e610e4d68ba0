/*
 * Saves each user's column layout for each form as a JSON file under local application data, and
 * applies it to a DataGridView again later. The layout covers which columns are shown, their order
 * and their width. Apply starts from the default visible set with clamped widths, then lays saved
 * visibility and width on top, then reorders columns by saved position or by the default list
 * order. Save records the live columns, keyed by DataPropertyName or Name, and writes them through
 * a temporary file. Reset deletes the file, reapplies the defaults and saves them. ShowChooser
 * opens a modal checklist whose toggles change the grid and save at once.
 */
namespace MarketExplorerWinForms
{
    internal static class UnifiedMarketColumns
    {
        /// <summary>
        /// Default visible columns, in their default display order. They are matched without regard
        /// to case against each column's key (DataPropertyName, else Name), not against its header
        /// text.
        /// </summary>
        private static readonly string[] DefaultColumns =
        {
            "📌 الرمز", "الاسم", "الإغلاق", "التغير", "التغير%", "النصيحة", "حالة السهم",
            "سعر الدخول", "سعر الخروج", "الهامور", "الافتتاح", "الاعلى", "أدنى", "ايقاف الخسارة",
            "الأعلى السنوي"
        };

        /// <summary>
        /// One serialized entry per grid column: Name holds the column key and Position holds its
        /// DisplayIndex at save time.
        /// </summary>
        private sealed class ColumnState
        {
            public string Name { get; set; } = "";
            public bool Visible { get; set; }
            public int Position { get; set; }
            public int Width { get; set; }
        }

        /// <summary>
        /// Creates the folder if it is missing. Only letters and digits are kept from user (the
        /// first 64) and from form, so a user of "a.b-c" gives "abc_&lt;form&gt;.json". A null
        /// user, or one with nothing left after stripping, becomes "unknown".
        /// </summary>
        private static string FilePath(string form, string user)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketExplorer", "GridPreferences");
            Directory.CreateDirectory(dir);
            var safeUser = new string((user ?? "unknown").Where(char.IsLetterOrDigit).Take(64).ToArray());
            if (safeUser.Length == 0) safeUser = "unknown";
            var safeForm = new string(form.Where(char.IsLetterOrDigit).ToArray());
            return Path.Combine(dir, safeUser + "_" + safeForm + ".json");
        }

        private static string Key(DataGridViewColumn c) => string.IsNullOrWhiteSpace(c.DataPropertyName) ? c.Name : c.DataPropertyName;

        /// <summary>
        /// Any read or parse failure leaves saved null, so the grid falls back to the defaults
        /// below.
        /// </summary>
        public static void Apply(DataGridView grid, string form, string user)
        {
            if (grid.Columns.Count == 0) return;
            List<ColumnState>? saved = null;
            try
            {
                string path = FilePath(form, user);
                if (File.Exists(path)) saved = System.Text.Json.JsonSerializer.Deserialize<List<ColumnState>>(File.ReadAllText(path));
            }
            catch
            {
                // Ignore stale or incompatible preference files. The default layout remains usable.
            }
            var validDefaults = new HashSet<string>(DefaultColumns, StringComparer.OrdinalIgnoreCase);
            grid.SuspendLayout();
            try
            {
                foreach (DataGridViewColumn c in grid.Columns)
                {
                    // Visibility is reset before the saved overlay, so columns absent from the
                    // file fall back to default membership.
                    c.Visible = validDefaults.Contains(Key(c));
                    c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    // Clamps to 75..240: a width of 300 becomes 240 and a width of 50 becomes 75.
                    c.Width = Math.Max(75, Math.Min(240, c.Width));
                }
                if (saved != null)
                {
                    foreach (var setting in saved)
                    {
                        var column = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => string.Equals(Key(x), setting.Name, StringComparison.OrdinalIgnoreCase));
                        if (column == null) continue;
                        column.Visible = setting.Visible;
                        // Saved widths outside 45..600 are ignored, which keeps the clamped width
                        // from above.
                        if (setting.Width >= 45 && setting.Width <= 600) column.Width = setting.Width;
                    }
                }
                // With no file, order follows the index in DefaultColumns. Otherwise saved entries
                // are sorted by their stored Position.
                List<ColumnState> ordered = saved == null
                    ? DefaultColumns.Select((n, i) => new ColumnState { Name = n, Position = i }).ToList()
                    : saved.OrderBy(x => x.Position).ToList();
                int display = 0;
                foreach (var setting in ordered)
                {
                    var column = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(x => string.Equals(Key(x), setting.Name, StringComparison.OrdinalIgnoreCase));
                    // The counter only advances for names that match a live column, so stale
                    // entries take no slot.
                    if (column == null) continue;
                    // Min keeps DisplayIndex in range when more entries match than there are
                    // columns.
                    column.DisplayIndex = Math.Min(display++, grid.Columns.Count - 1);
                }
                // If the saved state hid every column, the default visibility is restored so the
                // grid is never left blank.
                if (grid.Columns.Cast<DataGridViewColumn>().All(c => !c.Visible))
                    foreach (DataGridViewColumn c in grid.Columns.Cast<DataGridViewColumn>()) c.Visible = validDefaults.Contains(Key(c));
            }
            finally
            {
                // Runs in finally so layout is resumed even when a step above throws.
                grid.ResumeLayout();
            }
        }

        /// <summary>
        /// Deleting first makes Apply take the default path, and Save then writes those defaults
        /// back. A failed delete throws to the caller.
        /// </summary>
        public static void Reset(DataGridView grid, string form, string user)
        {
            var path = FilePath(form, user);
            if (File.Exists(path)) File.Delete(path);
            Apply(grid, form, user);
            Save(grid, form, user);
        }

        public static void ShowChooser(DataGridView grid, string form, string user, IWin32Window owner)
        {
            using var dialog = new Form();
            dialog.Text = "تخصيص الأعمدة — التغييرات تُطبّق فورًا";
            dialog.Size = new Size(440, 580);
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.RightToLeft = RightToLeft.Yes;
            dialog.RightToLeftLayout = true;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.BackColor = Color.FromArgb(30, 40, 54);
            dialog.ForeColor = Color.White;
            dialog.Font = new Font("Tahoma", 10, FontStyle.Bold);

            var list = new CheckedListBox
            {
                Dock = DockStyle.Fill,
                CheckOnClick = true,
                BackColor = Color.FromArgb(39, 51, 67),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            // List item indices map one-to-one onto this display-ordered list, and ItemCheck
            // relies on that.
            List<DataGridViewColumn> columns = grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).ToList();
            // Rebuilds the items and the columns list together so indices stay aligned after Reset
            // reorders the grid.
            void Refresh()
            {
                list.Items.Clear();
                columns = grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).ToList();
                foreach (var c in columns) list.Items.Add(c.HeaderText, c.Visible);
            }
            Refresh();
            // ItemCheck fires before the check changes, so assigning e.NewValue overrides the
            // user's click.
            list.ItemCheck += (sender, e) =>
            {
                if (e.Index < 0 || e.Index >= columns.Count) return;
                string columnKey = Key(columns[e.Index]);
                var column = grid.Columns.Cast<DataGridViewColumn>()
                    .FirstOrDefault(c => string.Equals(Key(c), columnKey, StringComparison.OrdinalIgnoreCase));
                // A column no longer in the grid is shown unchecked and left alone.
                if (column == null) { e.NewValue = CheckState.Unchecked; return; }
                bool show = e.NewValue == CheckState.Checked;
                // Refuses to hide the last visible column by forcing the item back to checked.
                if (!show && grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) <= 1)
                {
                    e.NewValue = CheckState.Checked;
                    return;
                }
                try
                {
                    // Before the column holding the current cell is hidden, the current cell moves
                    // to another visible, displayed column in the same row, or is cleared if none
                    // exists.
                    if (!show && grid.CurrentCell != null && grid.CurrentCell.OwningColumn == column)
                    {
                        var fallback = grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c != column && c.Visible && c.Displayed);
                        if (fallback != null && grid.CurrentRow != null) grid.CurrentCell = grid.CurrentRow.Cells[fallback.Index];
                        else grid.CurrentCell = null;
                    }
                    column.Visible = show;
                    // Every toggle is saved at once, so Cancel does not undo earlier changes.
                    Save(grid, form, user);
                    if (show && !column.Frozen && grid.IsHandleCreated)
                    {
                        // Scrolls a newly shown column into view. A grid state that rejects this
                        // is ignored.
                        try { grid.FirstDisplayedScrollingColumnIndex = column.Index; }
                        catch (InvalidOperationException) { }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the checkbox mirrors the column's real visibility again.
                    e.NewValue = column.Visible ? CheckState.Checked : CheckState.Unchecked;
                    MessageBox.Show(dialog, "تعذر تغيير العمود: " + ex.Message);
                }
            };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(5) };
            var ok = new Button { Text = "حفظ وإغلاق", AutoSize = true, Height = 36 };
            var reset = new Button { Text = "استعادة الافتراضي", AutoSize = true, Height = 36 };
            var cancel = new Button { Text = "إلغاء", AutoSize = true, Height = 36 };
            ok.Click += (s, e) =>
            {
                // At least one checked item is required before saving and closing.
                if (list.CheckedItems.Count == 0) { MessageBox.Show(dialog, "اختر عمودًا واحدًا على الأقل."); return; }
                Save(grid, form, user); dialog.DialogResult = DialogResult.OK; dialog.Close();
            };
            reset.Click += (s, e) => { try { Reset(grid, form, user); Refresh(); MessageBox.Show(dialog, "تمت استعادة الأعمدة الافتراضية وحفظها."); } catch (Exception ex) { MessageBox.Show(dialog, "تعذرت استعادة الإعدادات: " + ex.Message); } };
            cancel.Click += (s, e) => dialog.Close();
            buttons.Controls.Add(ok); buttons.Controls.Add(reset); buttons.Controls.Add(cancel);
            var help = new Label { Dock = DockStyle.Top, Height = 48, Text = "ضع علامة صح ليظهر العمود مباشرةً في الجدول. يتم حفظ الاختيار تلقائيًا.", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(190, 230, 255) };
            // The Fill list is added first so the top label and the bottom panel claim their edges
            // before the list fills what remains.
            dialog.Controls.Add(list); dialog.Controls.Add(help); dialog.Controls.Add(buttons);
            dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Failures are swallowed, so a write error leaves the previous file in place. Writing to
        /// ".tmp" and then moving it over the target avoids leaving a half-written preference file.
        /// </summary>
        public static void Save(DataGridView grid, string form, string user)
        {
            if (grid.IsDisposed || grid.Columns.Count == 0) return;
            try
            {
                var state = grid.Columns.Cast<DataGridViewColumn>()
                    .Select(c => new ColumnState { Name = Key(c), Visible = c.Visible, Position = c.DisplayIndex, Width = c.Width })
                    .OrderBy(x => x.Position).ToList();
                string path = FilePath(form, user);
                string temp = path + ".tmp";
                File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(state, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, true);
            }
            catch
            {
            }
        }
    }
}
