/*
 * Carries one triggered alert: the stock's symbol and name, its close, liquidity and net flow, the
 * alert kind and detail text.
 */
namespace MarketExplorerWinForms.Models
{
    public class AlertResult
    {
        public string Symbol { get; set; }
        public string Name { get; set; }
        public double Close { get; set; }
        public double Liquidity { get; set; }
        public double NetFlow { get; set; }
        public string AlertType { get; set; }
        public string Details { get; set; }
    }
}
