/*
 * Fills market watch rows with indicator columns computed from archived daily candles plus each
 * row's current session candle. ApplyAsync asks ReadHistoryAsync for a snapshot. That method
 * serialises access through a single-slot semaphore and serves a cached snapshot for ten minutes.
 * On a cache miss it loads one through ReadCompleteSnapshotAsync, which groups archive rows into
 * per-ID candle lists. After an HTTP failure or cancellation it returns null for one minute
 * without calling the source again. Set and SetText write results back, creating any missing
 * column as a string column.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.Net.Http;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

internal static class MarketWatchHistoricalBridge
{
    /// <summary>
    /// One permit, so concurrent callers wait rather than each refreshing the shared cache and
    /// retry fields below.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Shared between calls, and read and written only while Gate is held.
    /// </summary>
    private static Snapshot? _cached;
    private static DateTime _cacheAtUtc = DateTime.MinValue;
    private static DateTime _retryHistoryAfterUtc = DateTime.MinValue;

    /// <summary>
    /// Returns true if any SQL error number, or the native code of any Win32Exception found along
    /// the inner-exception chain, is in the fixed lists below. Anything else counts as not
    /// temporary.
    /// </summary>
    private static bool IsTemporaryHistoryError(SqlException exception)
    {
        foreach (SqlError error in exception.Errors)
        {
            switch (error.Number)
            {
                case -2:
                case 64:
                case 121:
                case 233:
                case 10053:
                case 10054:
                case 10060:
                case 10061:
                    return true;
            }
        }

        for (var current = exception.InnerException; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception win32 &&
                win32.NativeErrorCode is 64 or 121 or 10053 or 10054 or 10060 or 10061)
            {
                return true;
            }
        }

        return false;
    }

    private sealed class Snapshot
    {
        public DateTime Session;
        public readonly Dictionary<int, List<MarketHistoricalAnalysisEngine.Candle>> History = new();
    }

    private static async Task<Snapshot?> ReadHistoryAsync()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var now = DateTime.UtcNow;
            // A stale cache is not returned during the retry window; the caller gets null instead.
            if (_cached is not null && now - _cacheAtUtc < CacheDuration) return _cached;
            if (now < _retryHistoryAfterUtc) return null;
            var snapshot = await ReadCompleteSnapshotAsync().ConfigureAwait(false);
            _cached = snapshot;
            _cacheAtUtc = DateTime.UtcNow;
            _retryHistoryAfterUtc = DateTime.MinValue;
            return snapshot;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            _retryHistoryAfterUtc = DateTime.UtcNow.Add(RetryDelay);
            System.Diagnostics.Debug.WriteLine(
                $"تعذرت قراءة أرشيف متابعة السوق. رقم الخطأ {exception.GetType().Name}. " +
                $"ستُعاد المحاولة بعد دقيقة. {exception.Message}");
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task<Snapshot> ReadCompleteSnapshotAsync()
    {
        // The returned table is disposed when the block ends, so candles copy values out of it
        // rather than keeping rows.
        var (session, data) = await MarketDataApi.ReadHistoryAsync().ConfigureAwait(false);
        using (data)
        {
            var snapshot = new Snapshot { Session = session };

            foreach (DataRow row in data.Rows)
            {
                // A row is dropped if its ID or any of the five numeric fields fails to parse.
                // Candles keep the source row order within each ID.
                if (!int.TryParse(Convert.ToString(row["ID"]), out var id) ||
                    !TryDecimal(row["OPEN_Price"], out var open) ||
                    !TryDecimal(row["HIGH"], out var high) ||
                    !TryDecimal(row["LOW"], out var low) ||
                    !TryDecimal(row["LAST"], out var close) ||
                    !TryDecimal(row["VOLUME"], out var volume))
                    continue;
                if (!snapshot.History.TryGetValue(id, out var candles))
                    snapshot.History[id] = candles = new();
                candles.Add(new MarketHistoricalAnalysisEngine.Candle
                {
                    Date = Convert.ToDateTime(row["History_date"]),
                    Open = open, High = high, Low = low, Close = close, Volume = volume
                });
            }
            return snapshot;
        }
    }

    /// <summary>
    /// Tries invariant culture first, then the current culture with looser styles. For example,
    /// "1,5" fails the invariant Float parse because thousands separators are not allowed. Under a
    /// culture whose decimal separator is a comma, the second attempt gives 1.5. Null and DBNull
    /// give false with result 0.
    /// </summary>
    private static bool TryDecimal(object? value, out decimal result)
    {
        result = 0;
        if (value is null || value == DBNull.Value) return false;
        return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ||
               decimal.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture), NumberStyles.Any, CultureInfo.CurrentCulture, out result);
    }

    /// <summary>
    /// The first listed column that exists and parses wins. This allows alternate spellings of the
    /// same header.
    /// </summary>
    private static decimal? ReadNumber(DataRow row, params string[] names)
    {
        foreach (var name in names)
        {
            if (row.Table.Columns.Contains(name) && TryDecimal(row[name], out var value)) return value;
        }
        return null;
    }

    /// <summary>
    /// A missing column is added as a string column. Null clears the cell. A string column gets two
    /// decimals plus an optional " | description", so 12.3 with a description becomes "12.30 |
    /// description". Typed columns get a converted value, or DBNull if conversion fails.
    /// </summary>
    private static void Set(DataRow row, string key, decimal? number, string? description = null)
    {
        var column = row.Table.Columns[key] ?? row.Table.Columns.Add(key, typeof(string));
        if (number is null)
        {
            row[column] = DBNull.Value;
            return;
        }
        if (column.DataType == typeof(string))
        {
            var text = number.Value.ToString("0.00", CultureInfo.InvariantCulture);
            row[column] = description is null ? text : $"{text} | {description}";
            return;
        }
        try
        {
            row[column] = Convert.ChangeType(number.Value, column.DataType, CultureInfo.InvariantCulture) ?? DBNull.Value;
        }
        catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException)
        {
            row[column] = DBNull.Value;
        }
    }

    /// <summary>
    /// An existing column that is not a string column is left untouched.
    /// </summary>
    private static void SetText(DataRow row, string key, string text)
    {
        var column = row.Table.Columns[key] ?? row.Table.Columns.Add(key, typeof(string));
        if (column.DataType == typeof(string)) row[column] = text;
    }

    public static async Task ApplyAsync(DataTable? data)
    {
        // Returns without work on empty input or when no snapshot is available, so rows keep their
        // previous values.
        if (data is null || data.Rows.Count == 0) return;
        var snapshot = await ReadHistoryAsync().ConfigureAwait(false);
        if (snapshot is null) return;

        await Task.Run(() =>
        {
            foreach (DataRow row in data.Rows)
            {
                // Rows need an integer symbol that matches a history key; otherwise they are
                // skipped.
                var idText = data.Columns.Contains("📌 الرمز") ? Convert.ToString(row["📌 الرمز"]) : null;
                if (!int.TryParse(idText, out var id) || !snapshot.History.TryGetValue(id, out var history))
                    continue;

                var close = ReadNumber(row, "الإغلاق");
                var open = ReadNumber(row, "الافتتاح");
                var high = ReadNumber(row, "الاعلى", "الأعلى");
                var low = ReadNumber(row, "أدنى", "الادنى", "الأدنى");
                var liveVolume = ReadNumber(row, "حجم التحليل");

                // All four prices and a non-negative volume are required to build the live candle.
                if (close is null || open is null || high is null || low is null || liveVolume is null || liveVolume < 0)
                    continue;
                var live = new MarketHistoricalAnalysisEngine.Candle
                {
                    Date = snapshot.Session,
                    Open = open.Value,
                    High = high.Value,
                    Low = low.Value,
                    Close = close.Value,
                    Volume = liveVolume.Value,
                    IsLive = true
                };
                var result = MarketHistoricalAnalysisEngine.Calculate(history, live);
                // Results built on fewer than 26 candles are discarded and no cells are written
                // for that row.
                if (result.Candles.Count < 26) continue;

                Set(row, "MACD", result.Macd);
                Set(row, "MACD Signal", result.MacdSignal);
                Set(row, "RSI", result.Rsi14);
                Set(row, "Williams %R", result.WilliamsR);
                Set(row, "OBV", result.Obv);
                // Any value of SuperTrendBullish other than true, including null, gets the second
                // label.
                Set(row, "SUPER TREND", result.SuperTrend,
                    result.SuperTrendBullish == true ? "صاعد" : "هابط");
                Set(row, "VWAP_PRICE", result.VwapProxy);
                if (result.VwapProxy is not null)
                {
                    SetText(row, "VWAP", close >= result.VwapProxy
                        ? "فوق المتوسط التقريبي"
                        : "تحت المتوسط التقريبي");
                }
                Set(row, "EMA20", result.Ema20);
                Set(row, "EMA50", result.Ema50);
                Set(row, "EMA200", result.Ema200);
                Set(row, "Parabolic SAR", result.ParabolicSar);
                Set(row, "Stochastic %K", result.StochK);
                Set(row, "Stochastic %D", result.StochD);
                if (result.StochK is not null && result.StochD is not null)
                {
                    // %K above %D gives the first label, below gives the second, and equal gives
                    // the neutral one.
                    var state = result.StochK > result.StochD ? "إيجابي" : result.StochK < result.StochD ? "سلبي" : "محايد";
                    SetText(row, "stochastic", state);
                }
                if (result.Ema20 is not null)
                {
                    SetText(row, "BUY ABOVE EMA", close > result.Ema20 ? "دخول" : "خروج");
                }
                Set(row, "سيولة يومية", result.DailyFlow);
                Set(row, "سيولة أسبوعية", result.WeeklyFlow);
                Set(row, "سيولة شهرية", result.MonthlyFlow);
                Set(row, "مخطط السيولة%", result.FlowPercent);
            }
        }).ConfigureAwait(false);
    }
}
