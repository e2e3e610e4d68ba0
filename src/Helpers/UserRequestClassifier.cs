/*
 * Maps free text to a RequestType by searching it for fixed keywords per category. The first
 * keyword found while enumerating the dictionary decides, and text with none of them gives
 * Unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MarketExplorerWinForms.Helpers
{
    public class UserRequestClassifier
    {
        public static RequestType Classify(string input)
        {
            input = input.ToLower(CultureInfo.InvariantCulture);
            var typeKeywords = new Dictionary<RequestType, string[]>
            {
                { RequestType.Speculation, new[] { "مضاربة", "ترشيح", "فرصة سريعة", "شراء سريع", "فرصة اليوم" } },
                { RequestType.Investment, new[] { "استثمار", "بعيد المدى", "قوي مالياً", "قيمة عادلة", "شركة مستقرة" } },
                { RequestType.TechnicalAnalysis, new[] { "تحليل", "rsi", "macd", "فيبوناتشي", "الاتجاه", "المؤشرات", "زاوية" } },
                { RequestType.Suggestion, new[] { "اقترح", "ساعدني", "ارشدني", "اقتراح", "مساعدة" } }
            };

            foreach (var pair in typeKeywords)
            {
                foreach (var keyword in pair.Value)
                {
                    // Matching is by substring, so "التحليل" contains "تحليل". Input is lowercased
                    // with invariant culture, so "MACD" matches "macd".
                    if (input.Contains(keyword))
                        return pair.Key;
                }
            }
            return RequestType.Unknown;
        }
    }
}
