/*
 * Turns a free-text market request into a text reply built from a DataTable. The digits in the
 * input are first tried as a stock symbol. If no row matches, UserRequestClassifier and extra
 * keywords pick speculation, investment or technical analysis, the matching Get method filters the
 * rows, and up to five are listed. LastCategory records the branch taken, and the parse helpers
 * read cells as invariant-culture doubles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MarketExplorerWinForms.Helpers
{
    public static class TradeStrategyEngine
    {
        // آخر فئة تم توليدها
        public static string LastCategory { get; private set; } = string.Empty;

        public static string ClassifyAndExecute(DataTable data, string userInput)
        {
            userInput = userInput.ToLower().Trim();
            // Reset on each call. A direct symbol reply leaves it empty, while each category
            // branch sets it even when it then returns a no-result message.
            LastCategory = string.Empty;

            // تحقق إذا المستخدم أعطى رمز سهم مباشر (مثل 1120)
            string digits = new string(userInput.Where(char.IsDigit).ToArray());
            // All digits are joined, so "سهم 1211" gives "1211". Input like "rsi أقل من 30" gives
            // "30", which matches no sample symbol and falls through.
            if (!string.IsNullOrEmpty(digits))
            {
                var directRow = data.AsEnumerable().FirstOrDefault(r => r.Table.Columns.Contains("📌 الرمز") && r["📌 الرمز"]?.ToString() == digits);
                if (directRow != null)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"🔍 تحليل تفصيلي للسهم {digits}:");
                    sb.AppendLine("📈 السيولة:");
                    sb.AppendLine($"   • يومية: {directRow["سيولة يومية"]}");
                    sb.AppendLine($"   • أسبوعية: {directRow["سيولة أسبوعية"]}");
                    sb.AppendLine($"   • شهرية: {directRow["سيولة شهرية"]}");

                    sb.AppendLine("📉 المؤشرات الفنية:");
                    sb.AppendLine($"   • RSI: {directRow["RSI"]}");
                    sb.AppendLine($"   • Williams %R: {directRow["Williams %R"]}");
                    sb.AppendLine($"   • MACD: {directRow["MACD"]}");

                    return sb.ToString();
                }
            }

            var sbGlobal = new StringBuilder();
            List<DataRow> resultRows;

            var requestType = UserRequestClassifier.Classify(userInput);
            // Speculation wins over every other category whenever the input contains "مضار" or
            // "شراء" or the classifier says so.
            bool speculation = userInput.Contains("مضار") || userInput.Contains("شراء") || requestType == RequestType.Speculation;
            // A Suggestion result is not Unknown, so it passes this check and, lacking investment
            // words, ends in the technical-analysis branch.
            if (requestType == RequestType.Unknown && !speculation)
                return "❓ لم أفهم الطلب؛ اكتب مثلًا: فرصة اليوم، استثمار، تحليل، أو رمز السهم.";

            if (speculation)
            {
                resultRows = GetSpeculationCandidates(data);
                LastCategory = "مضاربة";
                if (resultRows.Any())
                {
                    sbGlobal.AppendLine($"🔹 وجدت {resultRows.Count} سهماً مناسباً للمضاربة:");
                    // Only five rows are listed, but the count above includes all matches. Cells
                    // that don't parse print as 0.
                    foreach (var row in resultRows.Take(5))
                    {
                        var symbol = row.Table.Columns.Contains("📌 الرمز") ? row["📌 الرمز"] : row["الاسم"];
                        double rsiVal = TryParseDouble(row["RSI"]);
                        double weekLiq = TryParseDouble(row["سيولة أسبوعية"]);
                        sbGlobal.AppendLine($"   • {row["الاسم"]} ({symbol}) - RSI: {rsiVal:F1}, سيولة أسبوعية: {weekLiq:N0}");
                    }
                    if (resultRows.Count > 5) sbGlobal.AppendLine("   ...");
                }
                else return "❌ لم نجد أسهم مضاربة حسب الشروط.";
            }
            else if (userInput.Contains("استثمار") || userInput.Contains("rsi أقل") || requestType == RequestType.Investment)
            {
                // "rsi أقل من 30" reaches here: the classifier returns TechnicalAnalysis for
                // "rsi", but the "rsi أقل" substring selects investment.
                resultRows = GetInvestmentCandidates(data);
                LastCategory = "استثمار";
                if (resultRows.Any())
                {
                    sbGlobal.AppendLine($"🔹 وجدت {resultRows.Count} سهماً مناسباً للاستثمار:");
                    foreach (var row in resultRows.Take(5))
                    {
                        var symbol = row.Table.Columns.Contains("📌 الرمز") ? row["📌 الرمز"] : row["الاسم"];
                        double rsiVal = TryParseDouble(row["RSI"]);
                        double weekLiq = TryParseDouble(row["سيولة أسبوعية"]);
                        sbGlobal.AppendLine($"   • {row["الاسم"]} ({symbol}) - RSI: {rsiVal:F1}, سيولة أسبوعية: {weekLiq:N0}");
                    }
                    if (resultRows.Count > 5) sbGlobal.AppendLine("   ...");
                }
                else return "❌ لم نجد أسهم للاستثمار حسب الشروط.";
            }
            else // تحليل فني أو افتراضي
            {
                // Every row is a target, so this lists the table's first five rows and reports
                // nothing found only for an empty table.
                resultRows = GetTechnicalAnalysisTargets(data);
                LastCategory = "تحليل فني";
                if (resultRows.Any())
                {
                    sbGlobal.AppendLine($"🔹 وجدت {resultRows.Count} سهماً لتحليل فني:");
                    foreach (var row in resultRows.Take(5))
                    {
                        var symbol = row.Table.Columns.Contains("📌 الرمز") ? row["📌 الرمز"] : row["الاسم"];
                        double rsiVal = data.Columns.Contains("RSI") ? TryParseDouble(row["RSI"]) : 0;
                        sbGlobal.Append($"   • {row["الاسم"]} ({symbol})");
                        if (data.Columns.Contains("RSI")) sbGlobal.Append($" - RSI: {rsiVal:F1}");
                        sbGlobal.AppendLine();
                    }
                    if (resultRows.Count > 5) sbGlobal.AppendLine("   ...");
                }
                else return "❌ لم نجد أسهم لتحليل فني حسب الشروط.";
            }

            return sbGlobal.ToString();
        }

        /// <summary>
        /// Needs all four status columns or returns an empty list, as it does for the sample table,
        /// which lacks them. Rows must match the three texts exactly, and any target text other
        /// than the achieved one passes, an empty cell included.
        /// </summary>
        public static List<DataRow> GetSpeculationCandidates(DataTable data)
        {
            var cols = data.Columns;
            if (!(cols.Contains("النصيحة") && cols.Contains("حالة السهم") && cols.Contains("مقاومة فيبو") && cols.Contains("هدف الاختراق")))
                return new List<DataRow>();

            return data.AsEnumerable().Where(row =>
                row["النصيحة"]?.ToString() == "شراء فوري" &&
                row["حالة السهم"]?.ToString() == "تجميع لحظي" &&
                row["مقاومة فيبو"]?.ToString() == "تم الاختراق" &&
                row["هدف الاختراق"]?.ToString() != "تحقق الهدف"
            ).ToList();
        }

        /// <summary>
        /// RSI must parse and be below 30, both liquidity values above 0 and Williams %R below -90.
        /// Values that don't parse read as 0 and fail. Sample row 1211 has RSI 27.5 but Williams
        /// -89, so it is excluded.
        /// </summary>
        public static List<DataRow> GetInvestmentCandidates(DataTable data)
        {
            if (!(data.Columns.Contains("RSI") && data.Columns.Contains("سيولة أسبوعية") &&
                  data.Columns.Contains("سيولة شهرية") && data.Columns.Contains("Williams %R")))
                return new List<DataRow>();

            return data.AsEnumerable().Where(row =>
                TryParseInvariant(row["RSI"], out double rsi) && rsi < 30 &&
                TryParseDouble(row["سيولة أسبوعية"]) > 0 &&
                TryParseDouble(row["سيولة شهرية"]) > 0 &&
                TryParseDouble(row["Williams %R"]) < -90
            ).ToList();
        }

        public static List<DataRow> GetTechnicalAnalysisTargets(DataTable data)
        {
            return data.AsEnumerable().ToList();
        }

        public static double TryParseDouble(object? value)
        {
            TryParseInvariant(value, out double result);
            return result;
        }

        /// <summary>
        /// Using invariant culture on both sides means "1,500,000" parses as 1500000 and "27.5" as
        /// 27.5 on any machine. A failed parse leaves the result at 0.
        /// </summary>
        public static bool TryParseInvariant(object? value, out double result) =>
            double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);
    }
}
