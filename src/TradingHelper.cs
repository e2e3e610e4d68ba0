using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MarketExplorerWinForms.Helpers;

public static class TradingHelper
{
    /// <summary>
    /// استخراج أسهم المضاربة السريعة بناءً على توصية شراء فوري
    /// مع شروط: حالة السهم = تجميع لحظي، مقاومة فيبو = تم الاختراق، هدف الاختراق ≠ تحقق الهدف
    /// </summary>
    public static DataTable FindSpeculationCandidates(DataTable data)
    {
        // Exact text matches; DBNull reads as empty, so a blank breakout target still qualifies.
        var filtered =
             data.AsEnumerable()
            .Where(row =>
                row["النصيحة"]?.ToString() == "شراء فوري" &&
                row["حالة السهم"]?.ToString() == "تجميع لحظي" &&
                row["مقاومة فيبو"]?.ToString() == "تم الاختراق" &&
                row["هدف الاختراق"]?.ToString() != "تحقق الهدف");

        return CopyToDataTableOrNull(filtered);
    }

    /// <summary>
    /// استخراج أسهم للاستثمار بناءً على:
    /// RSI &lt; 30، سيولة أسبوعية وشهرية &gt; 0، Williams %R &lt; -90
    /// </summary>
    public static DataTable FindInvestmentCandidates(DataTable data)
    {
        var filtered =
             data.AsEnumerable()
            .Where(row =>
                TradeStrategyEngine.TryParseInvariant(row["RSI"], out double rsi) && rsi < 30 &&
                TryParseDouble(row["سيولة أسبوعية"]) is var wLiq && wLiq > 0 &&
                TryParseDouble(row["سيولة شهرية"]) is var mLiq && mLiq > 0 &&
                TryParseDouble(row["Williams %R"]) is var willi && willi < -90);

        return CopyToDataTableOrNull(filtered);
    }

    /// <summary>
    /// استخراج أسهم تحليل فني بناءً على وجود مؤشر RSI أو MACD
    /// </summary>
    public static DataTable FindTechnicalAnalysisCandidates(DataTable data)
    {
        // A row qualifies when any one of the three columns holds non-blank text.
        var filtered =
             data.AsEnumerable()
            .Where(row =>
                (HasValue(row, "RSI") || HasValue(row, "MACD")) ||
                HasValue(row, "Williams %R"));

        return CopyToDataTableOrNull(filtered);
    }

    private static bool HasValue(DataRow row, string column)
    {
        // An absent column counts as empty instead of throwing.
        return row.Table.Columns.Contains(column) &&
               !row.IsNull(column) &&
               !string.IsNullOrWhiteSpace(row[column].ToString());
    }

    private static double TryParseDouble(object value)
    {
        return TradeStrategyEngine.TryParseDouble(value);
    }

    public static DataTable CopyToDataTableOrNull(this IEnumerable<DataRow> rows)
    {
        try
        {
            // Returns null rather than an empty table. The rows are enumerated twice, so the
            // filter runs again during the copy, and a filter that throws, such as on a missing
            // column, also yields null.
            return rows.Any() ? rows.CopyToDataTable() : null;
        }
        catch
        {
            return null;
        }
    }

}
