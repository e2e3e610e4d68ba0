/*
 * Turns user input into a numeric stock symbol and builds a StockGuideSnapshot from quote, session
 * and history tables read through MarketDataApi. LoadAsync needs the quote, treats the session
 * read as optional, and reuses or refreshes cached daily candles. It then merges the quote as a
 * live candle only when its date matches the session. The candles go to
 * MarketHistoricalAnalysisEngine.Calculate, and the snapshot goes to
 * StockGuideCalculations.AnalyzeSignals.
 */
using System.Data;
using System.Globalization;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

internal sealed class StockGuideService
{
    private readonly Dictionary<string, (DateTime Loaded, List<MarketHistoricalAnalysisEngine.Candle> Bars)> historyCache = new();

    /// <summary>
    /// Riyadh time as a fixed UTC+3 offset; each read takes the clock again.
    /// </summary>
    internal static DateTime RiyadhNow => DateTime.UtcNow.AddHours(3);

    /// <summary>
    /// Parses the invariant text form with NumberStyles.Any, so "1,234.5" gives 1234.5; null,
    /// DBNull and unparseable text give null.
    /// </summary>
    internal static decimal? Number(object? value)
    {
        if (value is null or DBNull) return null;
        return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    private static DateTime? Date(object? value) =>
        value is DateTime date ? date : DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;

    /// <summary>
    /// A candle counts only with positive open, low, close and volume, a high at or above open and
    /// close, a low at or below both, and a day other than Friday or Saturday; open 10 with high
    /// 9.8 fails.
    /// </summary>
    private static bool Valid(MarketHistoricalAnalysisEngine.Candle b) => b.Open > 0 && b.Low > 0 && b.Close > 0 && b.Volume > 0 && b.High >= Math.Max(b.Open, b.Close) && b.Low <= Math.Min(b.Open, b.Close) && b.High >= b.Low && b.Date.DayOfWeek is not DayOfWeek.Friday and not DayOfWeek.Saturday;

    public async Task<string> ResolveSymbolAsync(string input, CancellationToken token)
    {
        input = input.Trim();
        // All-digit input is returned unchecked. Empty input goes on to the name search, where,
        // unless some name is empty, every name contains it and the ambiguity error follows.
        if (input.Length > 0 && input.All(char.IsDigit)) return input;
        using var stocks = await MarketDataApi.ReadTableAsync("api/radars/rebound/stocks", token);
        if (!stocks.Columns.Contains("ID") || !stocks.Columns.Contains("NAME")) throw new InvalidOperationException("البحث بالاسم غير متاح من المصدر؛ استخدم الرمز.");
        var list = stocks.AsEnumerable().Select(r => new { Id = (Convert.ToString(r["ID"]) ?? "").Trim(), Name = (Convert.ToString(r["NAME"]) ?? "").Trim() }).Where(x => x.Id.Length > 0 && x.Id.All(char.IsDigit) && x.Id != "9999").DistinctBy(x => x.Id).ToList();
        var exact = list.Where(x => x.Name.Equals(input, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Exact name matches win; substring matches are used only when there are none.
        var found = exact.Count > 0 ? exact : list.Where(x => x.Name.Contains(input, StringComparison.CurrentCultureIgnoreCase)).ToList();
        if (found.Count == 1) return found[0].Id;
        if (found.Count == 0) throw new InvalidOperationException("لم يُعثر على اسم مطابق؛ جرّب رمز الشركة.");
        throw new InvalidOperationException("الاسم يطابق أكثر من شركة: " + string.Join("، ", found.Take(5).Select(x => x.Name + " (" + x.Id + ")")) + ". أدخل الرمز المطلوب.");
    }

    public async Task<StockGuideSnapshot> LoadAsync(string symbol, bool reload, CancellationToken token)
    {
        string code = Uri.EscapeDataString(symbol);
        using var quote = await MarketDataApi.ReadTableAsync("api/visual/quote?symbol=" + code, token);
        token.ThrowIfCancellationRequested();
        if (quote.Rows.Count == 0) throw new InvalidOperationException("لم يتم العثور على السهم.");
        var values = quote.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => (object?)quote.Rows[0][c], StringComparer.OrdinalIgnoreCase);
        object? Get(string key) => values.TryGetValue(key, out var v) ? v : null;

        DateTime? liveSession = null;
        string warning = "";
        // A failed session read only adds a warning and leaves liveSession null, which blocks the
        // live merge; cancellation is rethrown so the general catch cannot swallow it.
        try
        {
            using var session = await MarketDataApi.ReadTableAsync("api/visual/session?symbol=" + code, token);
            if (session.Rows.Count > 0 && session.Columns.Contains("SessionDate")) liveSession = Date(session.Rows[0]["SessionDate"]);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warning = "تعذر تأكيد جلسة السعر: " + ex.Message;
        }

        DateTime now = RiyadhNow;
        // Refetches on reload, a miss, an entry over five minutes old, or one loaded on an earlier
        // Riyadh day; loaded at 10:00, it is reused at 10:04 and refetched at 10:06.
        if (reload || !historyCache.TryGetValue(symbol, out var cache) || now - cache.Loaded > TimeSpan.FromMinutes(5) || cache.Loaded.Date != now.Date)
        {
            using var data = await MarketDataApi.ReadTableAsync("api/visual/history?symbol=" + code, token);
            if (data.Columns.Count < 6) throw new InvalidOperationException("أعمدة الشموع التاريخية ناقصة.");
            List<MarketHistoricalAnalysisEngine.Candle> bars = [];
            foreach (DataRow row in data.Rows)
            {
                token.ThrowIfCancellationRequested();
                var date = Date(row[0]);
                // Columns 1 to 5 are read by position as open, high, low, close and volume; a
                // missing date or number, or a date after today, drops the row.
                var n = Enumerable.Range(1, 5).Select(i => Number(row[i])).ToArray();
                if (!date.HasValue || date.Value.Date > now.Date || n.Any(v => !v.HasValue)) continue;
                var bar = new MarketHistoricalAnalysisEngine.Candle { Date = date.Value.Date, Open = n[0]!.Value, High = n[1]!.Value, Low = n[2]!.Value, Close = n[3]!.Value, Volume = n[4]!.Value };
                if (Valid(bar)) bars.Add(bar);
            }
            // Keeps the last bar of each date, then sorts ascending by date.
            cache = (now, bars.GroupBy(x => x.Date.Date).Select(g => g.Last()).OrderBy(x => x.Date).ToList());
            historyCache[symbol] = cache;
        }

        var quoteDate = Date(Get("go1m_1"));
        bool matchesSession = liveSession.HasValue && quoteDate.HasValue && liveSession.Value.Date == quoteDate.Value.Date && liveSession.Value.Date <= now.Date;
        MarketHistoricalAnalysisEngine.Candle? live = null;
        // The key order fixes the indices used below; numbers[3] is the last price.
        var numbers = new[] { "OPEN_Price", "HIGH", "LOW", "LAST", "VOLUME" }.Select(k => Number(Get(k))).ToArray();
        if (matchesSession && numbers.All(v => v.HasValue))
        {
            var current = new MarketHistoricalAnalysisEngine.Candle { Date = liveSession!.Value.Date, Open = numbers[0]!.Value, High = numbers[1]!.Value, Low = numbers[2]!.Value, Close = numbers[3]!.Value, Volume = numbers[4]!.Value };
            if (Valid(current)) live = current;
        }
        bool validQuote = live != null;
        if (live == null) warning += " | السعر اللحظي لم يُدمج؛ التحليل حسب آخر جلسة تاريخية صالحة.";
        // Dropping bars on or after the live date keeps that session from appearing twice.
        var history = live != null ? cache.Bars.Where(x => x.Date.Date < live.Date.Date).ToList() : cache.Bars.ToList();
        // Without a usable quote, the newest historical bar serves as the live candle and is
        // removed from the history list.
        if (live == null && history.Count > 0)
        {
            live = history[^1];
            history = history.Take(history.Count - 1).ToList();
        }
        // Checks from the merged candle whether the quote's session date and last price made it
        // into the analysis; SessionConfirmed and SourceTime depend on it.
        bool quoteIncluded = validQuote && matchesSession && live != null && live.Date.Date == liveSession!.Value.Date && numbers[3] == live.Close;

        var analysis = await Task.Run(() => MarketHistoricalAnalysisEngine.Calculate(history, live), token);
        if (analysis.Candles.Count == 0) throw new InvalidOperationException("لا توجد شموع صالحة للتحليل.");
        // The session is the last analysed candle's date and is confirmed only when the quote was
        // included and that date is today; trimming removes the leading separator left when the
        // session read raised no warning.
        var result = new StockGuideSnapshot
        {
            Symbol = symbol,
            Name = Convert.ToString(Get("NAME")) ?? symbol,
            Analysis = analysis,
            Quote = values,
            ReceivedAt = now,
            Session = analysis.Candles[^1].Date.Date,
            SessionConfirmed = quoteIncluded && analysis.Candles[^1].Date.Date == now.Date,
            QuoteIncluded = quoteIncluded,
            SourceTime = quoteIncluded ? quoteDate : null,
            Warning = warning.Trim(' ', '|')
        };
        // Signals are added to the snapshot in place, on the thread pool, before it is returned.
        await Task.Run(() => StockGuideCalculations.AnalyzeSignals(result, token), token);
        return result;
    }
}
