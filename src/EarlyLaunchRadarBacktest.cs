/*
 * Loads one symbol's daily OHLCV bars from two market-data endpoints, drops invalid rows, puts
 * today's live quote in place of any stored bar for today, and caches the list per symbol. Helpers
 * then compute the 50-bar moving average at the last two positions and detect a close that crosses
 * above it. Observe folds each new sighting of a crossing into a per-session Crossing record.
 * FillDailyLiquidity writes a one-candle flow reading into a DataRow. ScanCache holds the shared
 * state, and LoadChartBarsAsync is the only method here that takes its Gate.
 */
using MarketExplorerWinForms.Services;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;

namespace MarketExplorerWinForms;

public static class EarlyLaunchRadarBacktest
{
    public const int AveragePeriod = 50;

    public static async Task<IReadOnlyList<Row>> LoadChartBarsAsync(int symbol, string name, ScanCache cache, CancellationToken token = default)
    {
        // The gate admits one caller at a time, so loads for all symbols run one after another. If
        // WaitAsync is cancelled it throws before the try, so no Release runs for a wait that
        // never succeeded.
        await cache.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var stock = new Stock(symbol, name);
            // Bars dated after this offset-adjusted calendar day are discarded below.
            var today = RiyadhNow.Date;
            using var history = await MarketDataApi.ReadTableAsync(
                $"api/explorer-scalper/early-history?symbol={symbol.ToString(CultureInfo.InvariantCulture)}",
                token).ConfigureAwait(false);
            if (!history.Columns.Contains(@"History_date"))
                throw new InvalidOperationException(@"تاريخ شموع الشارت غير متاح.");
            // Parse returns null for unusable rows. Duplicate dates keep the last row in table
            // order, and the list is then sorted by ascending date.
            var loaded = history.AsEnumerable().Select(r => Parse(r, stock, @"History_date"))
                .Where(r => r != null && r.Date <= today).Select(r => r!)
                .GroupBy(r => r.Date).Select(g => g.Last()).OrderBy(r => r.Date).ToList();
            using var quote = await MarketDataApi.ReadTableAsync(
                $"api/radars/rebound/current?symbol={symbol.ToString(CultureInfo.InvariantCulture)}",
                token).ConfigureAwait(false);
            if (!quote.Columns.Contains(@"go1m_1"))
                throw new InvalidOperationException(@"تاريخ السعر اللحظي غير متاح.");
            // Here the quote's go1m_1 column serves as the bar date. Only a row dated today
            // counts, and if there are several the last one wins.
            var current = quote.AsEnumerable().Select(r => Parse(r, stock, @"go1m_1"))
                .LastOrDefault(r => r != null && r.Date == today);
            // Removing before adding keeps exactly one bar for today, and that bar is the live
            // one.
            if (current != null) { loaded.RemoveAll(b => b.Date == today); loaded.Add(current); }
            var result = loaded.OrderBy(b => b.Date).ToList().AsReadOnly();
            // Overwrites any earlier list for this symbol. TryGetBars reads from this dictionary.
            cache.ChartBars[symbol] = result;
            return result;
        }
        finally { cache.Gate.Release(); }
    }

    /// <summary>
    /// Uses a fixed UTC+3 offset with no daylight-saving adjustment.
    /// </summary>
    private static DateTime RiyadhNow => DateTime.UtcNow.AddHours(3);

    /// <summary>
    /// For example, Percent(105, 100) is 5 and Percent(95, 100) is -5. A reference of zero or less
    /// returns 0 instead of dividing.
    /// </summary>
    public static decimal Percent(decimal price, decimal reference) =>
        reference > 0 ? 100m * (price / reference - 1m) : 0;

    /// <summary>
    /// For example, a previous close of 9.9 against a previous average of 10, then a price of 10.2
    /// against an average of 10.05, is a crossing. A price exactly equal to the average is not.
    /// </summary>
    public static bool IsCrossing(decimal previousClose, decimal previousAverage, decimal price, decimal average) =>
        previousClose > 0 && previousAverage > 0 && price > 0 && average > 0 &&
        previousClose <= previousAverage && price > average;

    public static (decimal PreviousAverage, decimal Average)? CalculateAverages(IReadOnlyList<Row> bars)
    {
        // 51 bars are needed so that the previous window, which ends one bar before the last,
        // still holds a full AveragePeriod closes.
        if (bars.Count < 51) return null;
        var end = bars.Count - 1;
        var previous = 0m;
        var current = 0m;
        // With 51 bars, end is 50. The previous window sums indexes 0 to 49 and the current window
        // sums 1 to 50, so the two windows share 49 bars.
        for (var i = end - AveragePeriod; i < end; i++) previous += bars[i].Close;
        for (var i = end - AveragePeriod + 1; i <= end; i++) current += bars[i].Close;
        return (previous / AveragePeriod, current / AveragePeriod);
    }

    /// <summary>
    /// Pass null on the first sighting, then the record this method returned last time. First-seen
    /// fields are carried forward, and last-seen fields come from current. A record for another
    /// symbol or session throws.
    /// </summary>
    public static Crossing Observe(
        Crossing? first,
        Row previous,
        Row current,
        decimal previousAverage,
        decimal average,
        DateTime receivedAt)
    {
        // Session is compared with current.Date, so every call for one record must use the same
        // bar date.
        if (first is not null && (first.Symbol != current.Symbol || first.Session != current.Date))
            throw new ArgumentException(@"سجل الرصد يخص سهمًا أو جلسة أخرى.");
        // When first has no HighestObservedPrice, the larger of its FirstPrice and LastPrice is
        // used. For example, first 10, last 10.4 and current 10.2 give 10.4. On a first sighting
        // the result is current.Close.
        return new Crossing
        {
            Symbol = current.Symbol,
            Name = current.Name,
            Session = current.Date,
            FirstPrice = first?.FirstPrice ?? current.Close,
            FirstSeen = first?.FirstSeen ?? receivedAt,
            AverageAtFirstSeen = first?.AverageAtFirstSeen ?? average,
            LastPrice = current.Close,
            HighestObservedPrice = Math.Max(current.Close, first?.HighestObservedPrice ?? Math.Max(first?.FirstPrice ?? current.Close, first?.LastPrice ?? current.Close)),
            LastAverage = average,
            PreviousClose = previous.Close,
            PreviousAverage = previousAverage,
            PreviousSession = previous.Date,
            LastSeen = receivedAt
        };
    }

    /// <summary>
    /// DateTime values are used directly. Anything else goes through invariant-culture parsing. The
    /// time of day is dropped in both cases.
    /// </summary>
    private static bool TryDate(object? value, out DateTime date)
    {
        if (value is DateTime actual) { date = actual.Date; return true; }
        var ok = DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
        date = date.Date;
        return ok;
    }

    /// <summary>
    /// Commas are stripped because NumberStyles.Float does not accept thousands separators, so
    /// "1,234.5" becomes 1234.5. DBNull and unparseable text both yield null.
    /// </summary>
    private static decimal? Number(object? value)
    {
        if (value == DBNull.Value) return null;
        return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture)?.Replace(",", ""),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    private static Row? Parse(DataRow r, Stock stock, string dateColumn)
    {
        // A row whose date will not parse is skipped, but a missing OHLCV column makes the whole
        // load throw.
        if (!TryDate(r[dateColumn], out var date)) return null;
        string[] required = { "LAST", "OPEN_Price", "HIGH", "LOW", "VOLUME" };
        if (required.Any(c => !r.Table.Columns.Contains(c)))
            throw new InvalidOperationException(@"أعمدة الشمعة OHLCV ناقصة.");
        var close = Number(r["LAST"]);
        var open = Number(r["OPEN_Price"]);
        var high = Number(r["HIGH"]);
        var low = Number(r["LOW"]);
        var volume = Number(r["VOLUME"]);
        // The pattern is not > 0 is also true for null. For example, open 10, close 10.5 and high
        // 10.4 is rejected because the high is below the close.
        if (close is not > 0 || open is not > 0 || low is not > 0 ||
            high is null || high < Math.Max(open.Value, close.Value) ||
            low > Math.Min(open.Value, close.Value) || high < low || volume is null || volume < 0)
            return null;
        return new Row { Symbol = stock.Id, Name = stock.Name, Date = date, Close = close.Value,
            Open = open.Value, High = high.Value, Low = low.Value, Volume = volume.Value };
    }

    /// <summary>
    /// Gives the date as yyyyMMdd, a colon, then the symbol. Invariant formatting keeps the digits
    /// the same in every culture.
    /// </summary>
    private static string Key(int symbol, DateTime date) => FormattableString.Invariant($@"{date:yyyyMMdd}:{symbol}");

    internal sealed record Stock(int Id, string Name);
    internal sealed record HistoryEntry(List<Row> Bars, DateTime LoadedUtc);
    /// <summary>
    /// ClearHistory resets Histories and Stocks but leaves ChartBars, so bars already loaded stay
    /// readable.
    /// </summary>
    public sealed class ScanCache
    {
        internal readonly ConcurrentDictionary<int, HistoryEntry> Histories = new();
        internal readonly SemaphoreSlim Gate = new(1, 1);
        internal readonly ConcurrentDictionary<int, IReadOnlyList<Row>> ChartBars = new();
        internal Stock[]? Stocks;
        public void ClearHistory() { Histories.Clear(); Stocks = null; }
        public bool TryGetBars(int symbol, out IReadOnlyList<Row>? bars) => ChartBars.TryGetValue(symbol, out bars);
    }

    /// <summary>
    /// The record is immutable, so Observe builds a new instance for each sighting.
    /// </summary>
    public sealed record Crossing
    {
        public int Symbol { get; init; }
        public string Name { get; init; } = "";
        public DateTime Session { get; init; }
        public decimal FirstPrice { get; init; }
        public DateTime FirstSeen { get; init; }
        public decimal AverageAtFirstSeen { get; init; }
        public decimal LastPrice { get; init; }
        public decimal? HighestObservedPrice { get; init; }
        public decimal LastAverage { get; init; }
        public decimal PreviousClose { get; init; }
        public decimal PreviousAverage { get; init; }
        public DateTime PreviousSession { get; init; }
        public DateTime LastSeen { get; init; }
    }


    /// <summary>
    /// Parse never sets DailyFlow, so it stays null for loaded bars.
    /// </summary>
    public sealed class Row
    {
        public int Symbol { get; init; }
        public string Name { get; init; } = "";
        public DateTime Date { get; init; }
        public decimal Open { get; init; }
        public decimal High { get; init; }
        public decimal Low { get; init; }
        public decimal Close { get; init; }
        public decimal Volume { get; init; }
        public decimal? DailyFlow { get; init; }
    }

    public static void FillDailyLiquidity(DataRow row, IReadOnlyList<Row> bars, bool refreshed)
    {
        // Each cell is reset to unavailable first, so any early return below leaves no stale value
        // from an earlier fill.
        row[@"السيولة اليومية"] = DBNull.Value;
        row[@"السيولة اليومية %"] = DBNull.Value;
        row[@"جلسة السيولة"] = DBNull.Value;
        row[@"حالة السيولة"] = @"غير متاحة / لم يُؤكد تحديث القراءة";
        if (!refreshed || bars.Count == 0) return;
        // Sorting here means the method does not rely on the order of the list it is given.
        var current = bars.OrderBy(x => x.Date).Last();
        if (current.Volume <= 0 || current.High <= current.Low ||
            current.Date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday) return;
        // When the follow-up session column exists, it must hold the latest bar's date. A null
        // value or a different date skips the fill.
        if (row.Table.Columns.Contains(@"جلسة المتابعة") &&
            (row.IsNull(@"جلسة المتابعة") || Convert.ToDateTime(row[@"جلسة المتابعة"]).Date != current.Date.Date)) return;
        // Only the latest candle is passed, and the second argument is null.
        var result = MarketHistoricalAnalysisEngine.Calculate(
            new[] { new MarketHistoricalAnalysisEngine.Candle
            {
                Date = current.Date,
                Open = current.Open,
                High = current.High,
                Low = current.Low,
                Close = current.Close,
                Volume = current.Volume
            } }, null);
        if (result.DailyFlow is null) return;
        row[@"السيولة اليومية"] = result.DailyFlow.Value;
        // A null FlowPercent is stored as DBNull, because a DataRow cell cannot hold a CLR null.
        row[@"السيولة اليومية %"] = result.FlowPercent ?? (object)DBNull.Value;
        row[@"جلسة السيولة"] = current.Date.Date;
        // Zero flow gets the neutral label rather than the positive or negative one.
        row[@"حالة السيولة"] = result.DailyFlow.Value > 0 ? @"موجبة" : result.DailyFlow.Value < 0 ? @"سالبة" : @"محايدة";
    }
}
