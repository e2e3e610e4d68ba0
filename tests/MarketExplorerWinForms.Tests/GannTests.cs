/*
 * Drives the Gann master window through its tabs against prices that the server fixture writes,
 * then checks grid cells on the UI thread. Each UI test logs in, writes rows, opens the master
 * with OpenMaster and selects a tab with Tab. It polls with WaitFor until the loads land, and
 * closes the master in a finally block so the next test finds a single GannMasterForm. DoubleClick
 * reaches the grid's protected handler through reflection. The last test calls GannSkyModel
 * directly, with no UI.
 */
using System.Reflection;

namespace MarketExplorerWinForms.Tests;

// The Gann suite as GannMasterForm.Open() hosts it: one test per tab on written rows, and the astronomy.
[Collection("server")]
public sealed class GannTests(ServerFixture server)
{
    /// <summary>
    /// Depth-first walk of the control tree: each child comes before its own descendants, and the
    /// root itself is left out. Tabs and scan windows are searched this way for their forms, grids
    /// and buttons.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Single throws if none opened or if a master from an earlier test is still open.
    /// </summary>
    static GannMasterForm OpenMaster()
    {
        GannMasterForm.Open();
        return Application.OpenForms.OfType<GannMasterForm>().Single();
    }

    static T Tab<T>(GannMasterForm master, int index) where T : Form
    {
        // The tab's form can appear after the selection, so WaitFor polls before Single is taken.
        // Single also fails if two forms of that type are present.
        All(master).OfType<TabControl>().Single().SelectedIndex = index;
        ServerFixture.WaitFor(() => All(master).OfType<T>().Any());
        return All(master).OfType<T>().Single();
    }

    /// <summary>
    /// Invokes the protected OnCellDoubleClick with column 0 and the given row, raising
    /// CellDoubleClick handlers as a user double-click would.
    /// </summary>
    static void DoubleClick(DataGridView grid, int row) =>
        typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });

    /// <summary>Weekdays (Sunday–Thursday) ending today, as the fixture writes them.</summary>
    static List<DateTime> Sessions(int count)
    {
        var days = new List<DateTime>();
        // Walks back from today, skips Fridays and Saturdays, and inserts at the front so the list
        // ends oldest first. For example, Sessions(3) on a Monday gives Thursday, Sunday, Monday.
        for (var day = DateTime.Today; days.Count < count; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        return days;
    }

    [Fact]
    public void PriceTimeWheelGivesTheSquareLevelsAndReviewsTheCloseAfterEachAngleDate()
    {
        server.LoginAs(2);
        // 200 sessions; the reference session 130 sessions back closes at exactly 100
        var days = Sessions(200);
        // The closes cycle through 90 to 96 by i % 7, so index 69 (69 % 7 = 6, a close of 96) is
        // overwritten to make the reference close exactly 100.
        var closes = Enumerable.Range(0, 200).Select(i => 90m + i % 7).ToArray();
        closes[69] = 100m;
        server.WritePrices("7121", "شركة الدائرة", closes);
        DateTime reference = days[69];
        // The 120° date is the reference's year length in days, scaled by 120/360 and rounded up.
        // A 365-day year gives ceil(121.67) = 122 days after the reference.
        DateTime theory120 = reference.AddDays(Math.Ceiling((reference.AddYears(1) - reference).Days * 120 / 360d));
        // First written session on or after that date, whose close row 0 must report. FindIndex
        // gives -1 when there is none, and days[reviewed] would then throw.
        int reviewed = days.FindIndex(d => d >= theory120);

        ServerFixture.OnUi(() =>
        {
            var master = OpenMaster();
            try
            {
                var wheel = Tab<GannPriceTimeForm>(master, 0);
                ServerFixture.WaitFor(() => All(wheel).OfType<ComboBox>().First().Items.Count > 0);
                All(wheel).OfType<TextBox>().First().Text = "7121";
                All(wheel).OfType<DateTimePicker>().First().Value = reference;
                var grid = All(wheel).OfType<DataGridView>().Single();
                // The row count alone could be met by an earlier load, so the date in row 0,
                // column 2 confirms that the grid reflects the chosen reference.
                ServerFixture.WaitFor(() => grid.Rows.Count == 3 && Convert.ToString(grid.Rows[0].Cells[2].Value) == theory120.ToString("yyyy-MM-dd"));
                // square of nine from 1 outwards: the 0°/360° axis holds 4k² + k + 1 (6, 19, 40, 69, 106 …); the first at or above 100 is 106
                Assert.Equal("360°", grid.Rows[2].Cells[0].Value);
                Assert.Equal("106", grid.Rows[2].Cells[1].Value);
                // Row 0 reviews the first session on or after the 120° date, with its close
                // formatted to at most four decimals.
                Assert.Equal(days[reviewed].ToString("yyyy-MM-dd"), grid.Rows[0].Cells[3].Value);
                Assert.Equal(closes[reviewed].ToString("0.####"), grid.Rows[0].Cells[4].Value);
            }
            finally { master.Close(); }
        });
    }

    [Fact]
    public void AngleScanListsTheStockWhoseCloseCrossedALevelAndDoubleClickLoadsIt()
    {
        server.LoginAs(2);
        // yesterday 105.5, today 106.3: the close crosses the 360° level 106 upwards
        server.WritePrices("7122", "شركة الزوايا", new[] { 103m, 104m, 104.5m, 105m, 105.5m, 106.3m });
        ServerFixture.OnUi(() =>
        {
            var master = OpenMaster();
            try
            {
                var squares = Tab<GA>(master, 1);
                ServerFixture.WaitFor(() => squares.MasterSymbol != null);
                All(master).OfType<Button>().Single(b => b.Text == "رادار تجاوزات الزوايا").PerformClick();
                // The scan opens as a separate top-level form, found by title prefix. Single fails
                // if another one is still open.
                var scan = Application.OpenForms.OfType<Form>().Single(f => f.Text.StartsWith("فرص مضاربة الزوايا"));
                var grid = All(scan).OfType<DataGridView>().Single();
                ServerFixture.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(r => Convert.ToString(r.Cells["الرمز"].Value) == "7122"));
                var row = grid.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["الرمز"].Value) == "7122");
                Assert.Equal("صعود", row.Cells["الاتجاه"].Value);
                Assert.Equal(106m, Convert.ToDecimal(row.Cells["مستوى التجاوز"].Value));
                Assert.Equal(360m, Convert.ToDecimal(row.Cells["الزاوية"].Value));
                Assert.Equal(105.5m, Convert.ToDecimal(row.Cells["الإغلاق السابق"].Value));

                DoubleClick(grid, row.Index);
                // Both effects of the double-click are polled together: the scan window is
                // disposed, and 7122 reaches the tab-1 form's MasterSymbol.
                ServerFixture.WaitFor(() => scan.IsDisposed && squares.MasterSymbol == "7122");
            }
            finally { master.Close(); }
        });
    }

    [Fact]
    public void ReversalScanListsTheRisingStockWithItsScoreAndReason()
    {
        server.LoginAs(2);
        // today +3% from yesterday and closing near its high: score 2 (change ≥ 2%) + 2 (near the high) + 1 (above mid-range)
        server.WritePrices("7123", "شركة الانعكاس", Enumerable.Range(0, 19).Select(i => 90m + i % 4).Append(100m).Append(103m).ToArray());
        var pins = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MarketExplorerWinForms", "pinned_angles.json");
        // The earlier content is kept so the finally block can restore it, or delete the file if
        // none existed.
        var saved = File.Exists(pins) ? File.ReadAllText(pins) : null;
        ServerFixture.OnUi(() =>
        {
            var master = OpenMaster();
            try
            {
                var reversal = Tab<GannReversalForm>(master, 2);
                DataRow? listed = null;
                // Acts as the user while the results dialog is open. It waits until the dialog is
                // visible and bound to a DataTable, stops itself and records the 7123 row. It then
                // double-clicks that row, or row 0 when the row is absent, which leaves listed
                // null for the assertion below.
                var watch = new System.Windows.Forms.Timer { Interval = 100 };
                watch.Tick += (_, _) =>
                {
                    var dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text.StartsWith("نتائج فحص السوق"));
                    var grid = dialog is null ? null : All(dialog).OfType<DataGridView>().Single();
                    if (grid?.DataSource is not DataTable table || !dialog!.Visible) return;
                    watch.Stop();
                    listed = table.AsEnumerable().SingleOrDefault(r => Convert.ToString(r["ID"]) == "7123");
                    DoubleClick(grid, listed is null ? 0 : table.Rows.IndexOf(listed));
                };
                // Started before the click, so the ticks are already running on the UI loop when
                // the dialog appears.
                watch.Start();
                All(reversal).OfType<Button>().Single(b => b.Text.Contains("فحص السوق")).PerformClick();
                ServerFixture.WaitFor(() => reversal.MasterSymbol == "7123");
                Assert.NotNull(listed);
                Assert.Equal(5, Convert.ToInt32(listed!["قوة الإشارة"]));
                Assert.Equal("تغير إيجابي + قرب القمة + فوق منتصف النطاق", listed["السبب"]);

                // another stock's pinned line stays when the pins file cannot be read at the moment this one's are saved
                Directory.CreateDirectory(Path.GetDirectoryName(pins)!);
                File.WriteAllText(pins, "[{\"Symbol\":\"7124\",\"Angle\":45}]");
                // The reader allows only FileShare.Write, so while it is held the file can be
                // written but not read. Closing the master saves this stock's pins during that
                // time, and the assertion checks that the 7124 entry written above survived.
                using (new FileStream(pins, FileMode.Open, FileAccess.Read, FileShare.Write)) master.Close();
                Assert.Contains("7124", File.ReadAllText(pins));
            }
            finally { master.Close(); if (saved == null) File.Delete(pins); else File.WriteAllText(pins, saved); }
        });
    }

    [Fact]
    public void SkyModelPutsTheSunAtTheEquinoxPointAndTheMoonOnTheSunAtTheEclipse()
    {
        // March equinox 2024: 20 March 03:06 UTC (06:06 in Riyadh), the Sun's longitude is 0°
        var equinox = GannSkyModel.Calculate(new DateTime(2024, 3, 20, 6, 6, 0), 3, 24.7136, 46.6753, false);
        Assert.InRange(GannSkyModel.SignedDelta(equinox.Longitude[0], 0), -1, 1);
        // total solar eclipse of 8 April 2024, greatest at 18:17 UTC: Moon and Sun at the same longitude
        var eclipse = GannSkyModel.Calculate(new DateTime(2024, 4, 8, 21, 17, 0), 3, 24.7136, 46.6753, false);
        Assert.InRange(GannSkyModel.SignedDelta(eclipse.Longitude[1], eclipse.Longitude[0]), -1, 1);
    }
}
