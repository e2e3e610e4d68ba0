/*
 * Scans each stock's stored daily candles for Fibonacci zone setups. It returns one row per setup
 * from that stock's latest confirmation session. ScanAsync reads the bars, then on a worker thread
 * converts them to FibonacciZonesEngine.Bar values and asks FibonacciZonesEngine.Analyze for
 * setups meeting the chosen minimum reward/risk. It fills a fixed column set, and StateText turns
 * each setup's state into its label.
 */
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>مناطق فيبوناتشي (تصحيح مع الموجة، الانعكاس الأول والثاني) لآخر موجة A–B في كل سهم، من الشموع اليومية المخزنة.</summary>
public sealed class FibonacciZonesForm : DailyScanForm
{
    /// <summary>
    /// Minimum reward/risk passed to the engine: 0.5 to 10 in steps of 0.5, starting at 1.5.
    /// </summary>
    private readonly NumericUpDown minimumRewardRisk = new() { Minimum = 0.5m, Maximum = 10, Value = 1.5m, DecimalPlaces = 1, Increment = 0.5m, Width = 60 };

    public FibonacciZonesForm() : base("FibonacciZonesForm", "مناطق فيبوناتشي | التصحيح والامتداد")
    {
        toolbar.Controls.Add(new Label { Text = "أدنى عائد/مخاطرة", AutoSize = true, Margin = new Padding(8, 8, 2, 0) });
        toolbar.Controls.Add(minimumRewardRisk);
    }

    /// <summary>
    /// Any state not listed falls to the cancelled label.
    /// </summary>
    internal static string StateText(FibonacciZonesEngine.SetupState state) => state switch
    {
        FibonacciZonesEngine.SetupState.Waiting => "بانتظار وصول السعر",
        FibonacciZonesEngine.SetupState.Near => "يقترب من المنطقة",
        FibonacciZonesEngine.SetupState.Touched => "لمس المنطقة",
        FibonacciZonesEngine.SetupState.Pending => "بانتظار افتتاح الشمعة التالية",
        FibonacciZonesEngine.SetupState.Confirmed => "صفقة مفتوحة",
        FibonacciZonesEngine.SetupState.FirstTarget => "تحقق الهدف الأول",
        FibonacciZonesEngine.SetupState.Target => "تحقق الهدف الثاني",
        FibonacciZonesEngine.SetupState.Stopped => "ضرب الوقف",
        FibonacciZonesEngine.SetupState.Ambiguous => "الهدف والوقف في شمعة واحدة",
        _ => "ملغى"
    };

    protected override async Task<DataTable> ScanAsync()
    {
        var stocks = await ReadDailyBarsAsync();
        // Read on the calling thread before Task.Run, because the value is then used inside the
        // worker.
        double minimum = (double)minimumRewardRisk.Value;
        return await Task.Run(() =>
        {
            var table = new DataTable();
            foreach (var (name, type) in new[] { ("الرمز", typeof(string)), ("السهم", typeof(string)), ("النموذج", typeof(string)), ("الاتجاه", typeof(string)),
                ("جلسة التأكيد", typeof(DateTime)), ("بداية الموجة A", typeof(double)), ("نهاية الموجة B", typeof(double)), ("المنطقة من", typeof(double)),
                ("المنطقة إلى", typeof(double)), ("الحالة", typeof(string)), ("الدخول", typeof(double)), ("الوقف", typeof(double)), ("الهدف 1", typeof(double)),
                ("الهدف 2", typeof(double)), ("العائد/المخاطرة", typeof(double)), ("المحفز", typeof(string)), ("التفاصيل", typeof(string)) })
                table.Columns.Add(name, type);
            foreach (var stock in stocks)
            {
                var bars = stock.Bars.Select(b => new FibonacciZonesEngine.Bar(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToArray();
                // Passing CancellationToken.None means a started scan runs to the end.
                var setups = FibonacciZonesEngine.Analyze(bars, minimum, CancellationToken.None);
                if (setups.Count == 0) continue;
                // The Born of the last setup in the list marks the latest session; every setup
                // sharing that bar index is listed, so one stock can give several rows.
                int latest = setups[^1].Born;
                foreach (var t in setups.Where(s => s.Born == latest))
                {
                    // When Signal is negative, the entry, stop, target and reward/risk cells get
                    // DBNull and show empty; otherwise they are rounded to 2 decimals.
                    object level(double v) => t.Signal >= 0 ? Math.Round(v, 2) : DBNull.Value;
                    // Born indexes bars, so bars[t.Born].Start is the date of the confirmation
                    // session.
                    table.Rows.Add(stock.Symbol, stock.Name, t.BreakKind, t.Side == 1 ? "شراء" : "بيع", bars[t.Born].Start, Math.Round(t.Origin, 2),
                        Math.Round(t.Extreme, 2), Math.Round(t.ZoneLow, 2), Math.Round(t.ZoneHigh, 2), StateText(t.State), level(t.Entry), level(t.Stop),
                        level(t.Target1), level(t.Target), level(t.RewardRisk), t.Trigger, t.Detail);
                }
            }
            return table;
        });
    }
}
