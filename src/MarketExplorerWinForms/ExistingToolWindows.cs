namespace MarketExplorerWinForms
{
    // Tools of the main window whose job an existing window already does: each opens that window under the name its handler uses.

    /// <summary>The explorer's filtered view: the explorer radar with its search, readiness, order and best-10 filters.</summary>
    public sealed class ExplorerFilteredViewForm : ExplorerRadarForm { }

    /// <summary>The breakout explorer (titled "مستكشف الاختراقات" by its handler): the breakout scanner over dbo.sp_ScanBreakouts.</summary>
    public sealed class MediumTraderForm : MultiStrategyScannerForm { }

    /// <summary>The market wave scanner: the Elliott wave radar over every stock.</summary>
    public sealed class MarketWaveScannerForm : ElliottImpulseRadarForm { }

    /// <summary>The liquidity floor: the bottoms-and-liquidity radar (weekly, monthly and 52-week lows with liquidity) over every stock.</summary>
    public sealed class LiquidityFloorForm : LowLiquidityRadarForm { }

    /// <summary>The candle signal lab: the candle explorer over PatternDetector's bullish candle signals.</summary>
    public sealed class CandleSignalLabForm : BullishPatternsForm { }
}
