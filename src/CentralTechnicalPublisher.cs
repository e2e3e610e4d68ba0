/*
 * Publishes one symbol's daily technical snapshot: it reads up to 250 earlier daily candles and
 * the current live candle, computes indicators with MarketHistoricalAnalysisEngine, and saves them
 * through a stored procedure. Each row passes through TryCandle, so malformed rows are dropped
 * rather than failing the run. History is reversed to ascending date order before calculation.
 * Nothing is saved when the live candle is missing, invalid or reported as not included.
 */
using System.Data;

using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms;

public static class CentralTechnicalPublisher
{
    public static async Task PublishDailySymbolAsync(int symbol, CancellationToken ct = default)
    {
        // Symbol 9999 returns at once, before any database work.
        if (symbol == 9999) return;
        using SqlConnection conn = MarketExplorer.Database.GetConnection();
        // OpenAsync is called only if the connection is not already open.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync(ct);

        var history = new List<MarketHistoricalAnalysisEngine.Candle>();
        MarketHistoricalAnalysisEngine.Candle? live = null;
        // The first result set holds history strictly before the live row's go1m_1 date, newest
        // first so TOP keeps the latest 250; the second result set is the live row.
        const string q = """
            SELECT TOP (250) History_date, [OPEN_Price], [HIGH], [LOW], [LAST], [VOLUME]
            FROM dbo.DailyPrice_History
            WHERE ID=@symbol AND History_date <
                (SELECT go1m_1 FROM dbo.DailyPrice WHERE ID=@symbol)
            ORDER BY History_date DESC;
            SELECT go1m_1, [OPEN_Price], [HIGH], [LOW], [LAST], [VOLUME]
            FROM dbo.DailyPrice WHERE ID=@symbol;
            """;
        DateTime sessionDate; decimal sourcePrice;
        using (var cmd = new SqlCommand(q, conn) { CommandTimeout = 30 })
        {
            cmd.Parameters.Add("@symbol", SqlDbType.Int).Value = symbol;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) if (TryCandle(reader, out var h)) history.Add(h!);
            // A missing second result set, an empty one, or an invalid live row ends the method
            // without saving.
            if (!(await reader.NextResultAsync(ct)) || !(await reader.ReadAsync(ct)) || !TryCandle(reader, out live))
                return;
            // The time part is dropped, so the session date is the calendar day of the live
            // candle.
            sessionDate = live!.Date.Date; sourcePrice = live.Close;
        }
        // The query returned newest first; reversing gives oldest-first order.
        history.Reverse();
        var r = MarketHistoricalAnalysisEngine.Calculate(history, live);
        if (!r.LiveIncluded) return;

        using var save = new SqlCommand("dbo.SaveStockTechnicalSnapshot", conn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 30 };
        save.Parameters.Add("@Symbol", SqlDbType.Int).Value = symbol;
        save.Parameters.Add("@SessionDate", SqlDbType.Date).Value = sessionDate;
        AddDecimal(save, "@SourcePrice", sourcePrice);
        // This count is taken after invalid rows were dropped.
        save.Parameters.Add("@HistoricalCandleCount", SqlDbType.Int).Value = history.Count;
        save.Parameters.Add("@AlgorithmVersion", SqlDbType.NVarChar, 30).Value = "MHAE-D1";
        AddDecimal(save, "@EMA20", r.Ema20); AddDecimal(save, "@EMA50", r.Ema50); AddDecimal(save, "@EMA200", r.Ema200);
        AddDecimal(save, "@RSI14", r.Rsi14); AddDecimal(save, "@MACD", r.Macd); AddDecimal(save, "@MACDSignal", r.MacdSignal);
        AddDecimal(save, "@StochK", r.StochK); AddDecimal(save, "@StochD", r.StochD); AddDecimal(save, "@SuperTrend", r.SuperTrend);
        // An undetermined trend direction is stored as NULL.
        save.Parameters.Add("@SuperTrendBullish", SqlDbType.Bit).Value = r.SuperTrendBullish.HasValue ? r.SuperTrendBullish.Value : DBNull.Value;
        save.Parameters.Add("@TechnicalState", SqlDbType.NVarChar, 60).Value = "بيانات فنية محسوبة - دون توصية دخول";
        await save.ExecuteNonQueryAsync(ct);
    }

    private static void AddDecimal(SqlCommand cmd, string name, decimal? value)
    {
        // Every decimal parameter uses precision 18 and scale 6, and a null value becomes DBNull.
        var p = cmd.Parameters.Add(name, SqlDbType.Decimal); p.Precision = 18; p.Scale = 6;
        p.Value = value.HasValue ? value.Value : DBNull.Value;
    }

    private static bool TryCandle(SqlDataReader r, out MarketHistoricalAnalysisEngine.Candle? c)
    {
        // A NULL date rejects the row before any conversion.
        c = null; if (r.IsDBNull(0)) return false;
        try
        {
            var x = new MarketHistoricalAnalysisEngine.Candle { Date = Convert.ToDateTime(r.GetValue(0)), Open=Convert.ToDecimal(r.GetValue(1)), High=Convert.ToDecimal(r.GetValue(2)), Low=Convert.ToDecimal(r.GetValue(3)), Close=Convert.ToDecimal(r.GetValue(4)), Volume=Convert.ToDecimal(r.GetValue(5)) };
            // Bars must be internally consistent: for example, Open 10, Close 12 and High 11 is
            // rejected because High is below 12.
            if (x.Open <= 0 || x.High <= 0 || x.Low <= 0 || x.Close <= 0 || x.Volume < 0 || x.High < Math.Max(x.Open,x.Close) || x.Low > Math.Min(x.Open,x.Close)) return false;
            c = x; return true;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return false; }
    }
}
