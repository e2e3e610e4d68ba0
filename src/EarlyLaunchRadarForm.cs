/*
 * Runs the early-launch radar for the chosen crossing session. It fetches that session's results
 * from the server, adds liquidity columns and the breakout-target columns, and then fills each row
 * from chart bars loaded through a ScanCache. Double-clicking a row opens a Sma50CrossingChartForm
 * from the bars already held in that cache.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

/// <summary>رادار الانطلاقة المبكرة: الأسهم التي عبرت متوسط 50 جلسة في الجلسة المختارة مع أهداف الاختراق؛ النقر المزدوج يفتح شارت العبور.</summary>
public sealed class EarlyLaunchRadarForm : DailyScanForm
{
    private readonly DateTimePicker session = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    /// <summary>
    /// Lives as long as the form, so later refreshes and OpenStock reuse the bars loaded during a
    /// scan.
    /// </summary>
    private readonly EarlyLaunchRadarBacktest.ScanCache cache = new();

    public EarlyLaunchRadarForm() : base("EarlyLaunchRadarForm", "🚀 رادار الانطلاقة المبكرة | عبور SMA50 والأهداف")
    {
        toolbar.Controls.Add(new Label { Text = "جلسة العبور", AutoSize = true, Margin = new Padding(8, 8, 2, 0) });
        toolbar.Controls.Add(session);
    }

    protected override async Task<DataTable> ScanAsync()
    {
        // The session date is formatted with the invariant culture as yyyy-MM-dd, so the query
        // does not depend on the user's locale.
        var table = await MarketDataApi.ReadTableAsync("api/radars/early-launch/results?session=" + session.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        table.Columns.Add("السيولة اليومية", typeof(decimal)); table.Columns.Add("السيولة اليومية %", typeof(decimal));
        table.Columns.Add("جلسة السيولة", typeof(DateTime)); table.Columns.Add("حالة السيولة", typeof(string));
        BreakoutTargetCalculator.EnsureColumns(table);
        foreach (DataRow row in table.Rows)
        {
            // Rows are filled one after another, each waiting for its bars. A non-numeric symbol
            // makes int.Parse throw, and the base form reports that in the status bar.
            var bars = await EarlyLaunchRadarBacktest.LoadChartBarsAsync(int.Parse(Convert.ToString(row["الرمز"])!, CultureInfo.InvariantCulture), Convert.ToString(row["الاسم"]) ?? "", cache);
            BreakoutTargetCalculator.FillRow(row, bars);
            EarlyLaunchRadarBacktest.FillDailyLiquidity(row, bars, true);
        }
        return table;
    }

    protected override void OpenStock(DataRow row)
    {
        string id = Convert.ToString(row["الرمز"]) ?? "";
        int symbol = int.Parse(id, CultureInfo.InvariantCulture);
        // Nothing opens for a symbol whose bars are not in the cache.
        if (!cache.TryGetBars(symbol, out var bars)) return;
        new Sma50CrossingChartForm(id, Convert.ToString(row["الاسم"]) ?? "", bars!, null, null,
            () => cache.TryGetBars(symbol, out var latest) ? latest! : bars!, row.Field<DateTime>("تاريخ بداية العبور"), null,
            () => (grid.DataSource as DataTable)?.AsEnumerable().FirstOrDefault(r => Convert.ToString(r["الرمز"]) == id)).Show(this);
    }
}
