/*
 * One source's signal row for the stock guide; Missing fills in only the source and the reason.
 */
namespace MarketExplorerWinForms;

public sealed class StockGuideSignal
{
    public string Source { get; set; } = "";
    public string State { get; set; } = "غير متاح";
    public string Reason { get; set; } = "";
    /// <summary>
    /// Defaults to 2, and the guide form paints such rows gray.
    /// </summary>
    public int Tone { get; set; } = 2;
    public decimal? Level { get; set; }
    public DateTime? Session { get; set; }

    public static StockGuideSignal Missing(string source, string reason) => new() { Source = source, Reason = reason };
}
