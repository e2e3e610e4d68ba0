/*
 * Value holders for the smart advisor: its two trading modes, a scan candidate with entry zone,
 * stop, two targets, risk/reward and confidence, and a recommendation kept by the server with its
 * status, advice and timestamps. None of these types has logic; other code fills them and reads
 * them.
 */
namespace MarketExplorerWinForms
{
    // أنماط المستشار الذكي: المضارب اللحظي، والشراء المؤكد (مضارب يومي).
    public enum AdvisorTradingMode
    {
        Intraday,
        ConfirmedBuy
    }

    // فرصة من فحص المستشار: منطقة الدخول والوقف والأهداف والثقة.
    public sealed class AdvisorCandidate
    {
        public int StockId { get; set; }
        public string Name { get; set; } = string.Empty;
        public AdvisorTradingMode Mode { get; set; }
        public double CurrentPrice { get; set; }
        public double EntryLow { get; set; }
        public double EntryHigh { get; set; }
        public double StopLoss { get; set; }
        public double Target1 { get; set; }
        public double Target2 { get; set; }
        public double RiskReward { get; set; }
        public int Confidence { get; set; }
        public int ConfirmingEngines { get; set; }
        public string Rating { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string Warning { get; set; } = string.Empty;
        public string Advice { get; set; } = string.Empty;
        public DateTime SignalDate { get; set; }
    }

    // توصية متابَعة محفوظة لدى الخادم وحالتها.
    public sealed class AdvisorRecommendation
    {
        public long Id { get; set; }
        public int StockId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Plain text here, unlike AdvisorCandidate.Mode, so any mapping between a candidate and a
        /// recommendation has to convert between the enum and a string.
        /// </summary>
        public string Mode { get; set; } = string.Empty;
        public double EntryLow { get; set; }
        public double EntryHigh { get; set; }
        /// <summary>
        /// EntryPrice is stored beside the EntryLow–EntryHigh zone as a separate value, and nothing
        /// here keeps it inside that zone.
        /// </summary>
        public double EntryPrice { get; set; }
        public double StopLoss { get; set; }
        public double Target1 { get; set; }
        public double Target2 { get; set; }
        public double CurrentPrice { get; set; }
        public int Confidence { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string LastAdvice { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Nullable, so a recommendation can exist with no activation time; CreatedAt and UpdatedAt
        /// are not nullable and hold DateTime.MinValue unless set.
        /// </summary>
        public DateTime? ActivatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }
}
