using System.Globalization;
using Microsoft.Data.SqlClient;

namespace MarketExplorerWinForms;

// Members the other parts of LiquidityWave15Form call and that no part held.
public sealed partial class LiquidityWave15Form : Form
{
    ComboBox chartMode = null!; CheckBox fullScale = null!;
    Result? shown;

    /// <summary>Applies the chart mode (0 candles+flow, 1 price+flow, 2 price, 3 flow) and the full-scale option.</summary>
    void RedrawCharts()
    {
        flowPlot.Mode = chartMode.SelectedIndex; flowPlot.FullScale = fullScale.Checked;
        flowPlot.Invalidate(); plot.Invalidate();
    }

    /// <summary>The fixed plan of a rebound wave in the analysis on screen.</summary>
    TradePlan? PlanPin(Wave wave) => shown is null ? null : BuildPlan(shown, wave);

    /// <summary>The time a reading counts at when following a wave.</summary>
    static DateTime WindowAt(Sample sample) => sample.At;

    void Info(string text) => MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

    sealed record TriggerPerformance(decimal Price, decimal MaximumProfitPercent, int MaximumDurationMinutes, int MaximumPauseMinutes, decimal MinimumRetracementPercent);

    static class Db
    {
        /// <summary>
        /// Today's stored observations of the stock after the price first reached the threshold: the last price, the highest
        /// rise above the threshold and the minutes it took, the longest time without a new high, and the deepest fall below it.
        /// </summary>
        public static async Task<TriggerPerformance?> PerformanceAfterTrigger(string symbol, decimal threshold, CancellationToken token)
        {
            var readings = new List<(DateTime At, decimal Price)>();
            using (var connection = new SqlConnection(MarketExplorer.Database.ConnectionString))
            {
                await connection.OpenAsync(token);
                // Only today's rows by the server's clock (from midnight), oldest first; readings
                // with no LAST are left out.
                using var command = new SqlCommand(@"SELECT ObservedAt, LAST FROM dbo.LiquidityWatcherSample
WHERE ID = @id AND LAST IS NOT NULL AND ObservedAt >= CAST(GETDATE() AS date) ORDER BY ObservedAt", connection);
                command.Parameters.AddWithValue("@id", symbol);
                using var reader = await command.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token)) readings.Add((reader.GetDateTime(0), Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture)));
            }
            // The start is the first reading at or below the threshold; every figure below is
            // measured from it on.
            var start = readings.FindIndex(r => r.Price <= threshold);
            // No reading that low today, or a threshold of zero or less (it is divided by below),
            // gives null.
            if (start < 0 || threshold <= 0) return null;
            var after = readings.Skip(start).ToList();
            var best = after[0]; var pause = TimeSpan.Zero;
            // Only a strictly higher price is a new high; the pause is the longest gap between
            // successive highs.
            foreach (var r in after) { if (r.Price > best.Price) { pause = Max(pause, r.At - best.At); best = r; } }
            // The time from the last high to the final reading also counts as a pause.
            pause = Max(pause, after[^1].At - best.At);
            // Threshold 10, best 10.5, lowest 9.8: profit 5%, retracement -2%. Minutes are
            // truncated. The start reading is at or below the threshold, so retracement is at most
            // 0.
            return new(after[^1].Price, (best.Price / threshold - 1) * 100, (int)(best.At - after[0].At).TotalMinutes,
                (int)pause.TotalMinutes, (after.Min(r => r.Price) / threshold - 1) * 100);
            static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
        }
    }
}
