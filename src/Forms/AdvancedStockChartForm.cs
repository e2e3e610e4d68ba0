/*
 * Chart form that runs on the advanced engine. The symbol constructor sets swing confirmation
 * first, then loads that symbol's chart once the form is first shown.
 */
namespace MarketExplorerWinForms
{
    public sealed class AdvancedStockChartForm : StockChartUI
    {
        public AdvancedStockChartForm() : base(useAdvancedEngine: true)
        {
        }

        public AdvancedStockChartForm(string symbol, string name, int confirmation = 1)
            : this()
        {
            SetSwingConfirmation(confirmation);
            Shown += (_, _) => LoadChartForSymbol(name, symbol, null);
        }
    }
}
