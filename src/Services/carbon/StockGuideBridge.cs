/*
 * Holds the result of one stock guide load and reshapes it for table-based callers.
 * StockGuideSnapshot carries the session, quote values, analysis, warning and signals, while
 * StockGuideLevel and StockGuideGann group named price levels. QuoteRow copies a quote into a
 * one-row DataTable with extra fixed columns, and Price keeps only finite positive doubles.
 */
using System.Data;

namespace MarketExplorerWinForms;

internal sealed class StockGuideSnapshot
{
    /// <summary>
    /// Fresh only for a confirmed session dated today in Riyadh time, whose source time has a
    /// nonzero time of day and falls between three minutes before and one minute after now; with
    /// now at 10:05, a 10:03 time passes and 10:01 fails.
    /// </summary>
    public bool IntradayFresh => SessionConfirmed && Session == StockGuideService.RiyadhNow.Date && SourceTime.HasValue && SourceTime.Value.TimeOfDay != TimeSpan.Zero && SourceTime.Value >= StockGuideService.RiyadhNow.AddMinutes(-3) && SourceTime.Value <= StockGuideService.RiyadhNow.AddMinutes(1);

    public DateTime ReceivedAt;

    public DateTime Session;

    public DateTime? SourceTime;

    public bool SessionConfirmed;

    public bool QuoteIncluded;

    public string Symbol = "";

    public string Name = "";

    public MarketHistoricalAnalysisEngine.Result Analysis = new();

    public Dictionary<string, object?> Quote = new(StringComparer.OrdinalIgnoreCase);

    public string Warning = "";

    public List<StockGuideSignal> Signals = [];
}

internal sealed class StockGuideLevel
{
    public decimal Price;

    public string Source = "";

    public string Name = "";

    public StockGuideLevel(string source, string name, decimal price)
    {
        Source = source;
        Name = name;
        Price = price;
    }
}

internal sealed class StockGuideGann
{
	public int Size;

	public decimal Unit;

	public List<StockGuideLevel> Levels = [];

	public List<StockGuideLevel> Angles = [];
}

public static class StockGuideBridge
{
    public static DataTable QuoteRow(Dictionary<string, object?> quote, MarketHistoricalAnalysisEngine.Result a, string symbol, string name)
    {
        DataTable table = new();
        foreach (var p in quote)
            if (!table.Columns.Contains(p.Key)) table.Columns.Add(p.Key, typeof(object));
        foreach (var c in new[] { "ID", "NAME", "expert", "trgg2", "zon4yster" })
            if (!table.Columns.Contains(c)) table.Columns.Add(c, typeof(object));
        DataRow row = table.NewRow();
        // The fixed columns are set after the quote values, so they replace any quote entries with
        // the same names; null values become DBNull.
        foreach (var p in quote) row[p.Key] = p.Value ?? DBNull.Value;
        row["ID"] = symbol;
        row["NAME"] = name;
        row["expert"] = (object?)a.DailyFlow ?? DBNull.Value;
        row["trgg2"] = (object?)a.WeeklyFlow ?? DBNull.Value;
        row["zon4yster"] = (object?)a.MonthlyFlow ?? DBNull.Value;
        table.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// NaN, infinity, zero and negative values all give null.
    /// </summary>
    public static decimal? Price(double value) => double.IsNaN(value) || double.IsInfinity(value) || value <= 0 ? null : (decimal)value;
}
