// SmartVwapPeriod/SmartVwapTrend are issue 3's (SMART VWAP); they stand here only so that
// SmartTradingAdvisorLogic.cs (which also holds SmartVwapEngine) builds until issue 3 lands them.
namespace MarketExplorerWinForms
{
    public enum SmartVwapPeriod { Daily, Weekly, Monthly, Yearly }
    public enum SmartVwapTrend { Unavailable, Rising, Falling, Sideways }
}
