/*
 * Runs a structure-break and Fibonacci scan over every stock. It reads the merged daily bars, then
 * on a worker thread runs FibonacciStructureEngine over each stock's bars with the chosen minimum
 * reward/risk. Only the last setup the engine returns is kept, giving one row per stock with the
 * break, wave ends, four retracement levels, zone, state and trade figures. StateText turns each
 * setup state into the Arabic label shown in the grid.
 */
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>كسور الهيكل (BOS / CHoCH) ومناطق رجوع فيبوناتشي لآخر موجة في كل سهم، من الشموع اليومية المخزنة.</summary>
public sealed class FibonacciStructureForm : DailyScanForm
{
    /// <summary>
    /// Accepts 0.5 to 10 in steps of 0.5, with 1.5 as the default.
    /// </summary>
    private readonly NumericUpDown minimumRewardRisk = new() { Minimum = 0.5m, Maximum = 10, Value = 1.5m, DecimalPlaces = 1, Increment = 0.5m, Width = 60 };

    public FibonacciStructureForm() : base("FibonacciStructureForm", "هيكل السوق وفيبوناتشي | كسر الهيكل ومناطق الرجوع")
    {
        toolbar.Controls.Add(new Label { Text = "أدنى عائد/مخاطرة", AutoSize = true, Margin = new Padding(8, 8, 2, 0) });
        toolbar.Controls.Add(minimumRewardRisk);
    }

    /// <summary>
    /// Any state not listed below shows the cancelled label.
    /// </summary>
    internal static string StateText(FibonacciStructureEngine.SetupState state) => state switch
    {
        FibonacciStructureEngine.SetupState.Waiting => "بانتظار الرجوع",
        FibonacciStructureEngine.SetupState.Near => "يقترب من المنطقة",
        FibonacciStructureEngine.SetupState.Touched => "لمس المنطقة",
        FibonacciStructureEngine.SetupState.Confirmed => "إشارة مؤكدة",
        FibonacciStructureEngine.SetupState.Target => "تحقق الهدف",
        FibonacciStructureEngine.SetupState.Stopped => "ضرب الوقف",
        FibonacciStructureEngine.SetupState.Ambiguous => "الهدف والوقف في شمعة واحدة",
        _ => "ملغى"
    };

    protected override async Task<DataTable> ScanAsync()
    {
        var stocks = await ReadDailyBarsAsync();
        // The control is read on the UI thread, before Task.Run, because the worker thread must
        // not touch it.
        double minimum = (double)minimumRewardRisk.Value;
        // The table is built off the UI thread. The base form binds it to the grid after the
        // await.
        return await Task.Run(() =>
        {
            var table = new DataTable();
            foreach (var (name, type) in new[] { ("الرمز", typeof(string)), ("السهم", typeof(string)), ("نوع الكسر", typeof(string)), ("الاتجاه", typeof(string)),
                ("جلسة الكسر", typeof(DateTime)), ("المستوى المكسور", typeof(double)), ("بداية الموجة", typeof(double)), ("نهاية الموجة", typeof(double)),
                ("فيبو 38.2%", typeof(double)), ("فيبو 50%", typeof(double)), ("فيبو 61.8%", typeof(double)), ("فيبو 78.6%", typeof(double)),
                ("المنطقة من", typeof(double)), ("المنطقة إلى", typeof(double)), ("الحالة", typeof(string)), ("الدخول", typeof(double)),
                ("الوقف", typeof(double)), ("الهدف", typeof(double)), ("العائد/المخاطرة", typeof(double)), ("المحفز", typeof(string)), ("التفاصيل", typeof(string)) })
                table.Columns.Add(name, type);
            foreach (var stock in stocks)
            {
                // Prices are converted from decimal to double for the engine, keeping the same bar
                // order.
                var bars = stock.Bars.Select(b => new FibonacciStructureEngine.Bar(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToArray();
                // Passing CancellationToken.None means the scan cannot be cancelled. Stocks for
                // which the engine yields nothing get no row.
                var t = FibonacciStructureEngine.Analyze(bars, minimum, CancellationToken.None).LastOrDefault();
                if (t == null) continue;
                // Entry, stop, target and reward/risk appear only when Signal is 0 or more.
                // Otherwise DBNull leaves those cells blank.
                object level(double v) => t.Signal >= 0 ? Math.Round(v, 2) : DBNull.Value;
                // t.Born is an index into this stock's bars array, used to show the break session.
                // A Side of 1 shows as bullish and any other value as bearish.
                table.Rows.Add(stock.Symbol, stock.Name, t.BreakKind, t.Side == 1 ? "صاعد" : "هابط", bars[t.Born].Start, Math.Round(t.Level, 2),
                    Math.Round(t.Origin, 2), Math.Round(t.Extreme, 2), Math.Round(t.Fib(.382), 2), Math.Round(t.Fib(.5), 2), Math.Round(t.Fib(.618), 2),
                    Math.Round(t.Fib(.786), 2), Math.Round(t.ZoneLow, 2), Math.Round(t.ZoneHigh, 2), StateText(t.State), level(t.Entry), level(t.Stop),
                    level(t.Target), level(t.RewardRisk), t.Trigger, t.Detail);
            }
            return table;
        });
    }
}
