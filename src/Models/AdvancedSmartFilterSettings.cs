/*
 * Holds the choices of an advanced filter: lists of accepted text values per indicator plus three
 * liquidity switches.
 */
using System.Collections.Generic;

namespace MarketExplorerWinForms.Models
{
    public class AdvancedSmartFilterSettings
    {
        /// <summary>
        /// Every list starts empty rather than null, so callers can add to it or enumerate it
        /// without checks.
        /// </summary>
        public List<string> AdviceSelections { get; set; } = new();
        public List<string> ArrowCaseSelections { get; set; } = new();
        public List<string> MACDSelections { get; set; } = new();
        public List<string> MACDYesterdaySelections { get; set; } = new();
        public List<string> TrendSelections { get; set; } = new();
        public List<string> WeeklyCloseSelections { get; set; } = new();
        public List<string> IndicatorSignals { get; set; } = new();
        public bool ExpertLiquidityPositive { get; set; }
        public bool WeeklyLiquidityPositive { get; set; }
        public bool WeeklyLiquidityZonePositive { get; set; }
    }
}
