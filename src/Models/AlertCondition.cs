/*
 * Pairs a data column name with the text value an alert expects in it.
 */
namespace MarketExplorerWinForms.Models
{
    public class AlertCondition
    {
        public string ColumnName { get; set; }
        public string Value { get; set; }
    }
}
