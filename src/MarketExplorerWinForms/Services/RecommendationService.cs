/*
 * Builds the day's recommendations from the market watch table, storing each pick's close in
 * RecommendationCache and reading the entry price back from it.
 */
using System.Data;
using MarketExplorerWinForms.Models;

namespace MarketExplorerWinForms.Services
{
    internal static class RecommendationService
    {
        // توصيات اليوم: أعلى خمسة أسهم ارتفاعًا (أكثر من 3%) بسيولة يومية فوق مليون، تُحفظ مرة واحدة في اليوم لكل سهم.
        // تعيد التوصيات بسعر دخولها المحفوظ وسعرها الحالي، وهدفها 5% فوق سعر الدخول.
        public static async Task<List<RecommendationModel>> UpdateRecommendationsAsync()
        {
            using var market = await MarketDataApi.ReadTableAsync("api/market/watch").ConfigureAwait(false);
            // Rows with no change value are left out. For example, a 4.2% gain qualifies, but
            // exactly 3.0% does not, since the test is strictly greater. The survivors are sorted
            // by change from highest to lowest, and the first five are kept.
            var picks = market.AsEnumerable()
                .Where(r => r["التغير%"] != DBNull.Value && Convert.ToDecimal(r["سيولة يومية"]) > 1_000_000 && Convert.ToDecimal(r["التغير%"]) > 3.0m)
                .OrderByDescending(r => Convert.ToDecimal(r["التغير%"]))
                .Take(5);
            var recommendations = new List<RecommendationModel>();
            foreach (DataRow row in picks)
            {
                string symbol = Convert.ToString(row["📌 الرمز"])!;
                double close = Convert.ToDouble(row["الإغلاق"]);
                RecommendationCache.StorePrice("يومية", symbol, close);
                // The entry is whatever the cache returns for the symbol under "يومية", or today's
                // close when it returns null. The exit price is derived from the entry: an entry
                // of 20.00 gives 21.00.
                double entry = RecommendationCache.GetStoredPrice("يومية", symbol) ?? close;
                recommendations.Add(new RecommendationModel
                {
                    Symbol = symbol,
                    StockName = Convert.ToString(row["الاسم"]),
                    Type = "يومية",
                    EntryPrice = entry,
                    ExitPrice = Math.Round(entry * 1.05, 2),
                    CurrentPrice = close,
                    HighPrice = Convert.ToDouble(row["الاعلى"]),
                    Change = row["التغير%"] + "%",
                    CreatedAt = DateTime.Today
                });
            }
            return recommendations;
        }
    }
}
