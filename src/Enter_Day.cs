/*
 * Lists the breakout targets for one stock. When first shown, it loads the stock's daily history,
 * sorts it by date and, if there are at least six sessions, asks BreakoutTargetCalculator for
 * targets from the last session's date and close. Each target appears in the grid with its
 * percentage distance from that close, its source and its basis. A short history or any error is
 * reported in the status label, and the grid stays empty.
 */
using System.Data;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

/// <summary>🎯 أهداف السهم: أهداف الاختراق (مقاومات مؤكدة وموجة فيبو ABC) فوق آخر سعر، بحساب BreakoutTargetCalculator من الشموع السابقة لآخر جلسة.</summary>
public sealed class Enter_Day : Form
{
    /// <summary>أقل عدد جلسات يكفي لقمة مؤكدة (جلستان قبلها وجلستان بعدها) مع جلسة المرجع.</summary>
    private const int MinimumSessions = 6;

    private readonly string symbol;
    private readonly Label lblInfo = new() { Dock = DockStyle.Top, Height = 54, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label lblStatus = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Gainsboro, Text = "جاري تحميل الشموع..." };
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White
    };

    public Enter_Day(string symbol, string name)
    {
        this.symbol = symbol;
        Text = $"🎯 أهداف السهم - {name} ({symbol})";
        Size = new Size(900, 420);
        StartPosition = FormStartPosition.CenterScreen;
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10);
        grid.Columns.Add("No", "#");
        grid.Columns.Add("Target", "الهدف");
        grid.Columns.Add("Distance", "المسافة من آخر سعر %");
        grid.Columns.Add("Source", "المصدر");
        grid.Columns.Add("Basis", "الأساس");
        // The fill weights are 15 and 220 against the default 100, so the number column stays
        // narrow and the basis text gets the most room.
        grid.Columns["No"].FillWeight = 15;
        grid.Columns["Basis"].FillWeight = 220;
        // The grid is added first, so it sits behind the docked labels. WinForms docks later-added
        // controls first, which leaves the grid the space between the status and info bars.
        Controls.Add(grid);
        Controls.Add(lblStatus);
        Controls.Add(lblInfo);
        // Loading starts on Shown, so the window is already visible with its loading text while
        // the request runs.
        Shown += async (_, _) => await LoadTargetsAsync();
    }

    private async Task LoadTargetsAsync()
    {
        try
        {
            // The symbol is URL-escaped before it goes into the query string.
            using var history = await MarketDataApi.ReadTableAsync("api/chart/history?symbol=" + Uri.EscapeDataString(symbol));
            var bars = history.AsEnumerable().Select(r => new EarlyLaunchRadarBacktest.Row
            {
                Date = Convert.ToDateTime(r["Date"]).Date, Open = Convert.ToDecimal(r["Open"]), High = Convert.ToDecimal(r["High"]),
                Low = Convert.ToDecimal(r["Low"]), Close = Convert.ToDecimal(r["Close"]), Volume = Convert.ToDecimal(r["Volume"])
            }).OrderBy(b => b.Date).ToList();
            // For example, 5 sessions stops here with the message, and the grid stays empty.
            if (bars.Count < MinimumSessions)
            {
                lblStatus.Text = $"بيانات غير كافية لحساب الأهداف: {bars.Count} جلسة (يلزم {MinimumSessions} على الأقل).";
                return;
            }

            var last = bars[^1];
            var targets = BreakoutTargetCalculator.Calculate(bars, last.Date, last.Close);
            lblInfo.Text = $"آخر سعر: {last.Close:N2} | جلسة {last.Date:yyyy-MM-dd} | الأهداف من آخر 180 جلسة سابقة";
            for (int i = 0; i < targets.Count; i++)
                grid.Rows.Add(i + 1, targets[i].Price.ToString("N2"), EarlyLaunchRadarBacktest.Percent(targets[i].Price, last.Close).ToString("N2"), targets[i].Source, targets[i].Basis);
            lblStatus.Text = targets.Count == 0 ? "لا توجد مقاومات أو موجة فيبو مؤكدة فوق آخر سعر" : $"عدد الأهداف: {targets.Count}";
        }
        catch (Exception ex)
        {
            // Any exception, including a failed request or a column that cannot be converted, ends
            // in this message.
            lblStatus.Text = "تعذر تحميل الأهداف: " + ex.Message;
        }
    }
}
