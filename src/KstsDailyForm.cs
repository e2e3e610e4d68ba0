/*
 * Runs the daily KSTS reading for every stock. For each stock's merged daily bars it calls
 * KstsDailyEngine.Calculate on a worker thread with 0.01. From the last reading it writes one row:
 * direction, latest signal and its session, levels, strength, score, regime, volatility, forecast,
 * and the active position's entry, stop and three targets.
 */
using System.Data;

namespace MarketExplorerWinForms;

/// <summary>قراءة KSTS اليومية لكل سهم: الاتجاه والنظام والتوقع لعشرين جلسة والصفقة النشطة، من الشموع اليومية المخزنة.</summary>
public sealed class KstsDailyForm : DailyScanForm
{
    public KstsDailyForm() : base("KstsDailyForm", "KSTS اليومي | الاتجاه والتوقع والثقة") { }

    protected override async Task<DataTable> ScanAsync()
    {
        var stocks = await ReadDailyBarsAsync();
        return await Task.Run(() =>
        {
            var table = new DataTable();
            foreach (var (name, type) in new[] { ("الرمز", typeof(string)), ("السهم", typeof(string)), ("الجلسة", typeof(DateTime)), ("الإغلاق", typeof(double)),
                ("الاتجاه", typeof(string)), ("آخر إشارة", typeof(string)), ("جلسة الإشارة", typeof(DateTime)), ("المستوى", typeof(double)), ("الوقف المتحرك", typeof(double)),
                ("مستوى الكسر", typeof(double)), ("القوة", typeof(double)), ("الثقة", typeof(int)), ("نسبة التباين", typeof(double)), ("النظام", typeof(string)),
                ("نسبة التذبذب", typeof(double)), ($"توقع {KstsDailyEngine.ForecastSessions} جلسة", typeof(double)), ("عرض التوقع ±", typeof(double)),
                ("الصفقة", typeof(string)), ("الدخول", typeof(double)), ("الوقف", typeof(double)), ("الهدف 1", typeof(double)), ("الهدف 2", typeof(double)), ("الهدف 3", typeof(double)) })
                table.Columns.Add(name, type);
            foreach (var stock in stocks)
            {
                var candles = stock.Bars.Select(b => new KstsDailyEngine.Candle(b.Date, (double)b.Open, (double)b.High, (double)b.Low, (double)b.Close)).ToList();
                // The code indexes readings and candles with the same index, so readings[i] is
                // read as the reading for candles[i].
                var readings = KstsDailyEngine.Calculate(candles, 0.01);
                int last = readings.Length - 1;
                // Stocks whose last reading index is below Warmup get no row.
                if (last < KstsDailyEngine.Warmup) continue;
                var r = readings[last];
                // Entries may be null and are skipped. With no non-zero signal the index is -1,
                // which leaves the signal text empty and the signal date blank.
                int signalAt = Array.FindLastIndex(readings, x => x != null && x.Signal != 0);
                var p = r.Active;
                // All five trade columns are DBNull when there is no active position.
                object trade(Func<KstsDailyEngine.Position, double> value) => p == null ? DBNull.Value : Math.Round(value(p), 2);
                // A Regime of 1 shows as trending, -1 as mean-reverting and anything else as
                // neutral. SecondHit is checked before FirstHit, so the higher target reached is
                // the one shown.
                table.Rows.Add(stock.Symbol, stock.Name, candles[last].Date, candles[last].Close, r.Direction == 1 ? "صاعد" : "هابط",
                    signalAt < 0 ? "" : readings[signalAt].Signal == 1 ? "شراء" : "بيع", signalAt < 0 ? DBNull.Value : candles[signalAt].Date,
                    Math.Round(r.Level, 2), Math.Round(r.Trail, 2), Math.Round(r.Break, 2), Math.Round(r.Strength, 2), r.Score, Math.Round(r.VarianceRatio, 2),
                    r.Regime == 1 ? "اتجاهي" : r.Regime == -1 ? "ارتدادي" : "محايد", Math.Round(r.VolatilityRatio, 2), Math.Round(r.Forecast, 2), Math.Round(r.ForecastWidth, 2),
                    p == null ? "لا توجد" : (p.Side == 1 ? "شراء" : "بيع") + (p.SecondHit ? " · تحقق الهدف 2" : p.FirstHit ? " · تحقق الهدف 1" : ""),
                    trade(x => x.Entry), trade(x => x.Stop), trade(x => x.Target(1)), trade(x => x.Target(2)), trade(x => x.Target(3)));
            }
            return table;
        });
    }
}
