/*
 * Result container holding a trend value and an up or down flag per point, plus two integer lists
 * for entry and exit signals, all starting empty.
 */
using System.Collections.Generic;

public class SupertrendResult
{
    public List<decimal> TrendLine { get; set; } = new List<decimal>();
    public List<bool> IsUpTrend { get; set; } = new List<bool>();
    public List<int> EntrySignals { get; set; } = new List<int>();
    public List<int> ExitSignals { get; set; } = new List<int>();
}
