/*
 * Reshapes a market DataTable for two uses. Both methods return null for a null or empty source or
 * when too few expected columns exist. Otherwise they copy the expected columns that are present
 * into a new table. The weekly version adds a sell-target number and a Williams %R zone label, and
 * the alerts version blanks numeric cells that don't parse.
 */
using System.Data;
using System.Linq;

namespace MarketExplorerWinForms.Models
{
    internal static class DataHelper
    {
        public static DataTable? PrepareForWeeklyAnalysis(DataTable? source)
        {
            if (source == null || source.Rows.Count == 0)
                return null;

            string[] requiredColumns = {
                "📌 الرمز", "الاسم", "الاغلاق", "أعلى", "أدنى", "الافتتاح",
                "التغير", "التغير%", "الاتجاه", "النصيحة", "مخطط السيولة%",
                "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية",
                "RSI", "MACD", "Williams %R",
                "بيع مؤكد", "بيع ثالث", "بيع ثاني", "بيع اول",
                "مقاومة قوية", "شراء اول", "شراء ثاني", "شراء ثالث", "شراء رابع", "قاع متوقع",
                "R3", "R2", "R1", "Pivot Point", "S1", "S2", "S3"
            };

            var cols = requiredColumns.Where(c => source.Columns.Contains(c)).ToArray();
            // Of the 34 expected columns at least 10 must exist. The sample table from
            // MockDataProvider has 9 of them, so it yields null.
            if (cols.Length < 10)
                return null;

            // ToTable copies the rows visible through the source's default view, so any filter or
            // sort set there carries over. Distinct is false, so duplicate rows are kept.
            var dt = source.DefaultView.ToTable(false, cols);

            // إضافة عمود "هدف البيع المتوقع" (بيع ثاني)
            if (!dt.Columns.Contains("هدف البيع المتوقع"))
                dt.Columns.Add("هدف البيع المتوقع", typeof(double));

            // إضافة عمود "منطقة وليامز"
            if (!dt.Columns.Contains("منطقة وليامز"))
                dt.Columns.Add("منطقة وليامز", typeof(string));

            foreach (DataRow row in dt.Rows)
            {
                // تعبئة "هدف البيع المتوقع" من "بيع ثاني"
                if (dt.Columns.Contains("بيع ثاني"))
                {
                    var saleText = row["بيع ثاني"]?.ToString();
                    // Parsed with the current culture. Text that doesn't parse stores DBNull, and
                    // when the column is missing the target stays DBNull.
                    if (double.TryParse(saleText, out double sale))
                        row["هدف البيع المتوقع"] = sale;
                    else
                        row["هدف البيع المتوقع"] = System.DBNull.Value;
                }

                // تحليل وليامز %R وتصنيف المنطقة
                string wmText = null;
                if (dt.Columns.Contains("Williams %R"))
                {
                    if (row["Williams %R"] != System.DBNull.Value)
                        wmText = row["Williams %R"].ToString().Replace("%", "").Trim();
                }

                if (double.TryParse(wmText, out double wmValue))
                {
                    // Both bounds are strict: -89 is oversold and -10 overbought, while exactly
                    // -85 or -20 counts as neutral.
                    if (wmValue < -85)
                        row["منطقة وليامز"] = "تشبع بيعي";
                    else if (wmValue > -20)
                        row["منطقة وليامز"] = "تشبع شرائي";
                    else
                        row["منطقة وليامز"] = "محايد";
                }
                else
                {
                    row["منطقة وليامز"] = "غير معروف";
                }
            }

            return dt;
        }


        public static DataTable? PrepareForSmartAlerts(DataTable? source)
        {
            if (source == null || source.Rows.Count == 0)
                return null;

            string[] requiredColumns = {
                "📌 الرمز",
                "الاسم",
                "الإغلاق",
                "مخطط السيولة%",
                "سيولة يومية"
            };

            var cols = requiredColumns.Where(c => source.Columns.Contains(c)).ToArray();
            // Unlike the weekly method, all five columns are required.
            if (cols.Length < requiredColumns.Length)
                return null;

            var dt = source.DefaultView.ToTable(false, cols);

            // تحويل الأعمدة الرقمية إن لزم
            foreach (DataRow row in dt.Rows)
            {
                foreach (string col in new[] { "الإغلاق", "مخطط السيولة%", "سيولة يومية" })
                {
                    if (dt.Columns.Contains(col))
                    {
                        var valueStr = row[col]?.ToString();
                        // Cells that don't parse as a number under the current culture become
                        // DBNull, so the three numeric columns hold either parseable text or an
                        // empty cell.
                        if (!double.TryParse(valueStr, out double dummy))
                            row[col] = System.DBNull.Value;
                    }
                }
            }

            return dt;
        }
    }
}
