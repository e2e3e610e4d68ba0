/*
 * Builds an in-memory DataTable of four sample stocks with symbol, name, indicator, advice and
 * liquidity columns, shaped like the market data the other helpers read. Each call returns a new
 * table, so callers may change it freely.
 */
using System.Data;

namespace MarketExplorerWinForms.Helpers
{
    public static class MockDataProvider
    {
        public static DataTable GetFakeMarketData()
        {
            var table = new DataTable();

            // الأعمدة
            table.Columns.Add("📌 الرمز");
            table.Columns.Add("الاسم");
            table.Columns.Add("RSI");
            table.Columns.Add("Williams %R");
            table.Columns.Add("MACD");
            table.Columns.Add("VWAP");
            table.Columns.Add("النصيحة");
            table.Columns.Add("الاختراق");
            table.Columns.Add("سعر الخروج");
            table.Columns.Add("سيولة يومية");
            table.Columns.Add("سيولة أسبوعية");
            table.Columns.Add("سيولة شهرية");

            // بيانات تجريبية
            table.Rows.Add("1211", "شركة التعدين", "27.5", "-89", "إشارة إيجابية", "دخول", "شراء فوري", "اختراق المقاومة القوية", "", "500000", "2000000", "8000000");
            table.Rows.Add("2020", "شركة الكهرباء", "45.1", "-70", "إشارة سلبية", "خروج", "كن حذر", "لم يتم", "", "100000", "500000", "3000000");
            table.Rows.Add("3030", "شركة الطاقة", "68.3", "-40", "إشارة قوية", "دخول", "شراء فوري", "اختراق المقاومة القوية", "", "150000", "400000", "3500000");
            table.Rows.Add("4040", "شركة الصناعة", "31.2", "-91", "إشارة إيجابية", "دخول", "شراء فوري", "اختراق المقاومة القوية", "", "90000", "600000", "2000000");

            return table;
        }
    }
}
