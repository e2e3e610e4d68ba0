/*
 * Holds one on/off flag per Weinstein stage-analysis event kind and tells whether alerts of a
 * given kind are enabled.
 */
using MarketExplorerWinForms;

namespace MarketExplorerWinForms;

public sealed record WeinsteinAlertOptions
{
    /// <summary>
    /// Every flag defaults to true, so new WeinsteinAlertOptions() enables all kinds, and a caller
    /// turns one off by name, e.g. Buy: false.
    /// </summary>
    public WeinsteinAlertOptions(bool Trend = true, bool Base = true, bool Breakout = true, bool Retest = true, bool Buy = true, bool Failure = true)
    {
        this.Trend = Trend;
        this.Base = Base;
        this.Breakout = Breakout;
        this.Retest = Retest;
        this.Buy = Buy;
        this.Failure = Failure;
    }
    public bool Trend { get; init; }
    public bool Base { get; init; }
    public bool Breakout { get; init; }
    public bool Retest { get; init; }
    public bool Buy { get; init; }
    public bool Failure { get; init; }

    /// <summary>
    /// Any kind not named in the switch falls through to the Failure flag.
    /// </summary>
    public bool Enabled(WeinsteinStageAnalyzer.EventKind kind) => kind switch {
        WeinsteinStageAnalyzer.EventKind.TrendShift => Trend,
        WeinsteinStageAnalyzer.EventKind.BaseFound => Base,
        WeinsteinStageAnalyzer.EventKind.Breakout => Breakout,
        WeinsteinStageAnalyzer.EventKind.Retest => Retest,
        WeinsteinStageAnalyzer.EventKind.Buy => Buy,
        _ => Failure
    };

    /// <summary>
    /// The out parameters follow the constructor's order, so var (t, b, _, _, _, f) = opts lines up
    /// with it.
    /// </summary>
    public void Deconstruct(out bool Trend, out bool Base, out bool Breakout, out bool Retest, out bool Buy, out bool Failure)
    {
        Trend = this.Trend;
        Base = this.Base;
        Breakout = this.Breakout;
        Retest = this.Retest;
        Buy = this.Buy;
        Failure = this.Failure;
    }
}
