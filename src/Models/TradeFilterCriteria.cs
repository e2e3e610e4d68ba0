/*
 * Holds optional filter limits and turns them into one Arabic label for the filter that is active.
 */
namespace MarketExplorerWinForms.Models
{
    public class TradeFilterCriteria
    {
        public string Advice { get; set; }
        public int? MaxRSI { get; set; }
        public int? MinWilliams { get; set; }
        public double? MinWeeklyLiquidity { get; set; }
        public double? MinMonthlyLiquidity { get; set; }

        /// <summary>
        /// Checks run in a fixed order, and the first match wins: advice, then RSI, then Williams,
        /// then liquidity. If Advice is set, every other limit is ignored for the label.
        /// </summary>
        public string GetFilterType()
        {
            // إذا كان هذا فلترة بالنصيحة
            if (!string.IsNullOrEmpty(Advice))
                return "نصيحة: " + Advice;

            // إذا كان RSI متحكم فيه
            if (MaxRSI.HasValue)
            {
                // 25 gives the low label and 45 the medium label. Any value above 50, for example
                // 65 or 90, falls through to the last label.
                if (MaxRSI.Value <= 30)
                    return "RSI منخفض (أقل من 30)";
                if (MaxRSI.Value <= 50)
                    return "RSI متوسط (أقل من 50)";
                return "RSI مرتفع (أقل من 70)";
            }

            // إذا كان Williams متحكم فيه
            if (MinWilliams.HasValue && MinWilliams.Value <= -85)
                return "تشبع بيعي / وليامز منخفض";

            // إذا كانت هناك معايير سيولة
            if (MinWeeklyLiquidity.HasValue && MinMonthlyLiquidity.HasValue)
                return "فلتر استثماري";

            return "فلتر عام";
        }
    }
}
