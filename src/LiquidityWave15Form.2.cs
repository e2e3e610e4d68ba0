/*
 * Nested record types for the form: 15-minute price bars, waves tied to samples, a result bundling
 * bars, waves and readings, and a trade plan with targets, stop and hit flags.
 */
using System.Text.Json;

namespace MarketExplorerWinForms;

public sealed partial class LiquidityWave15Form : Form
{
    private sealed partial record Sample;

    private sealed record Bar(DateTime Start, decimal Open, decimal High, decimal Low, decimal Close)
    {
        /// <summary>
        /// End is Start plus 15 minutes, so a bar starting 09:30 ends at 09:45.
        /// </summary>
        public DateTime End => Start.AddMinutes(15);
    }

    /// <summary>
    /// The trailing parameters default to null or false, so a Wave can be built from Profit and two
    /// samples alone.
    /// </summary>
    private sealed record Wave(
        bool Profit,
        Sample Extreme,
        Sample Observed,
        DateTime? ConfirmedAt = null,
        decimal? Williams = null,
        bool Expired = false,
        decimal? ObservedWilliams = null);

    private sealed record Result(
        Bar[] Bars,
        Wave[] Waves,
        Sample[] Recent,
        decimal? Williams,
        decimal? ObservedHigh,
        decimal? ObservedLow,
        Sample[] AllReadings)
    {
        /// <summary>
        /// Null when Recent is empty, since LastOrDefault returns the default.
        /// </summary>
        public Sample? LastSample => Recent.LastOrDefault();
    }

    private sealed partial record TradePlan(
        Sample Entry,
        decimal Atr,
        decimal First,
        decimal Second,
        decimal Stop,
        bool Hit1,
        bool Hit2,
        bool Stopped,
        bool Ended,
        bool Near,
        DateTime? Hit1At,
        DateTime? Hit2At,
        DateTime? StopAt);
}
