/*
 * Runs a daily stock scan supplied by a derived form and shows the results in a grid. Each derived
 * form implements ScanAsync to return a DataTable. RefreshResultsAsync runs that scan when the
 * form loads and when the refresh button is clicked, binds the table to the grid, and reports
 * either the row count or the error in the status bar. Double-clicking a bound row passes its
 * DataRow to OpenStock, which by default opens a StockChartUI. ReadDailyBarsAsync is a shared
 * helper: for each stock it merges the stored closed daily bars with today's live bar.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

/// <summary>نافذة فحص يومي: شبكة نتائج يحسبها المحرك من الشموع اليومية المخزنة، تحديث، والنقر المزدوج يفتح أداة السهم.</summary>
public abstract class DailyScanForm : Form
{
    protected readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
    protected readonly FlowLayoutPanel toolbar = new() { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
    protected readonly Label status = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleRight };
    private readonly Button refresh = new() { Text = "🔄 تحديث", AutoSize = true };
    /// <summary>
    /// Stops a second scan from starting while one is pending. The check and the set both run on
    /// the UI thread before the first await, so two clicks cannot both pass the check.
    /// </summary>
    private bool loading;

    protected DailyScanForm(string name, string title)
    {
        Name = name; Text = title;
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Size = new Size(1250, 700); MinimumSize = new Size(800, 400); StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Tahoma", 9f);
        toolbar.Controls.Add(refresh);
        Controls.Add(grid); Controls.Add(toolbar); Controls.Add(status);
        refresh.Click += async (_, _) => await RefreshResultsAsync();
        // A RowIndex of -1 is the header row. DataBoundItem is a DataRowView only while the grid
        // is bound to a DataTable, so unbound rows are ignored.
        grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].DataBoundItem is DataRowView view) OpenStock(view.Row); };
        Load += async (_, _) => await RefreshResultsAsync();
    }

    /// <summary>يحسب جدول النتائج؛ أول عمودين: الرمز ثم السهم.</summary>
    protected abstract Task<DataTable> ScanAsync();

    protected virtual void OpenStock(DataRow row)
    {
        var chart = new StockChartUI { StartPosition = FormStartPosition.CenterScreen };
        // Passes column 1 and then column 0 as text. A null value becomes an empty string.
        chart.LoadChartForSymbol(Convert.ToString(row[1]) ?? "", Convert.ToString(row[0]) ?? "", null);
        chart.Show(this);
    }

    protected async Task RefreshResultsAsync()
    {
        if (loading) return;
        loading = true; refresh.Enabled = false; status.Text = "جاري الفحص...";
        try
        {
            var table = await ScanAsync();
            grid.DataSource = table;
            status.Text = $"عدد النتائج: {table.Rows.Count} | آخر تحديث {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex) { status.Text = "تعذر الفحص: " + ex.Message; }
        finally { loading = false; refresh.Enabled = true; }
    }

    /// <summary>
    /// LiveLast is true once the stock's final bar came from the live table rather than from the
    /// stored history.
    /// </summary>
    internal sealed record StockBars(string Symbol, string Name, List<EarlyLaunchRadarBacktest.Row> Bars, bool LiveLast);

    /// <summary>شموع كل سهم اليومية المغلقة (api/chart/swing-history) ثم شمعة اليوم الحية (api/chart/swing-live) إذا كانت أحدث.</summary>
    internal static async Task<List<StockBars>> ReadDailyBarsAsync()
    {
        using var history = await MarketDataApi.ReadTableAsync("api/chart/swing-history");
        using var live = await MarketDataApi.ReadTableAsync("api/chart/swing-live");
        // Stocks are keyed by the trimmed ID using exact ordinal matching.
        var stocks = new Dictionary<string, StockBars>(StringComparer.Ordinal);
        void add(DataRow r, bool isLive)
        {
            string id = Convert.ToString(r["ID"])?.Trim() ?? "";
            if (!stocks.TryGetValue(id, out var stock)) stocks[id] = stock = new StockBars(id, Convert.ToString(r["NAME"]) ?? "", new(), false);
            var date = Convert.ToDateTime(r["Date"]).Date;
            // A live bar is added only if it is dated after the stock's current last bar. A stock
            // with no history rows takes the live bar as its only bar.
            if (isLive && stock.Bars.Count > 0 && stock.Bars[^1].Date >= date) return;
            stock.Bars.Add(new EarlyLaunchRadarBacktest.Row
            {
                Symbol = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0, Name = stock.Name, Date = date,
                Open = Convert.ToDecimal(r["Open"]), High = Convert.ToDecimal(r["High"]), Low = Convert.ToDecimal(r["Low"]),
                Close = Convert.ToDecimal(r["Close"]), Volume = Convert.ToDecimal(r["Volume"])
            });
            // The with expression copies the record but keeps the same Bars list. The live row's
            // NAME then replaces the stored name, and LiveLast is set.
            if (isLive) stocks[id] = stock with { Name = Convert.ToString(r["NAME"]) ?? stock.Name, LiveLast = true };
        }
        foreach (DataRow r in history.Rows) add(r, false);
        foreach (DataRow r in live.Rows) add(r, true);
        // Ordinal string ordering puts "10" before "9", because IDs are compared as text.
        return stocks.Values.OrderBy(s => s.Symbol, StringComparer.Ordinal).ToList();
    }
}
