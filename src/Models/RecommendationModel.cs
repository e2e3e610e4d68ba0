/*
 * Works out display text for a recommendation: gain or loss against the entry price, as an amount
 * and a percentage, plus Arabic status and target labels.
 */
using System;

namespace MarketExplorerWinForms.Models
{
    public class RecommendationModel
    {
        public string Symbol { get; set; }
        public string StockName { get; set; }
        public string Type { get; set; }
        public double EntryPrice { get; set; }
        public double ExitPrice { get; set; }
        public DateTime CreatedAt { get; set; }
        public double CurrentPrice { get; set; }
        public double HighPrice { get; set; }
        public string Change { get; set; }

        public double Difference => CurrentPrice - EntryPrice;
        public string DifferenceFormatted => Difference >= 0 ? $"+{Difference:F2}" : $"{Difference:F2}";

        /// <summary>
        /// An entry price of 0 or less gives 0 and avoids dividing by zero. Entry 20 and current 22
        /// give Difference 2, shown as "+2.00", and 10, shown as "+10.00%".
        /// </summary>
        public double PercentageValue => EntryPrice > 0 ? (Difference / EntryPrice) * 100 : 0;
        public string Percentage => PercentageValue >= 0 ? $"+{PercentageValue:F2}%" : $"{PercentageValue:F2}%";

        /// <summary>
        /// Exactly zero difference gives the no-change label. Any other value gives the profit or
        /// loss label, according to its sign.
        /// </summary>
        public string Status
        {
            get
            {
                if (Difference > 0) return "✅ ربح";
                else if (Difference < 0) return "❌ خسارة";
                else return "⚪ بدون تغيير";
            }
        }

        /// <summary>
        /// Reaching ExitPrice exactly already counts as met. Nothing checks HighPrice or the dates.
        /// </summary>
        public string TargetAchieved => CurrentPrice >= ExitPrice ? "✔\uFE0F تم تحقيق الهدف" : "❌ لم يتحقق";
    }
}
