/*
 * Answers a typed market request. TradeStrategyEngine classifies the text and returns an answer,
 * and its LastCategory then picks which TradingHelper finder supplies candidate rows. The grid is
 * rebound to those candidates, or to the full originalData when the category has no finder. The
 * status line reports the count, and the answer is shown in a right-to-left message box.
 */
using System.Data;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms
{
    // صندوق الطلبات في النافذة الرئيسية: طلب مكتوب على جدول السوق (فرصة اليوم، استثمار، تحليل، رمز سهم)
    // يجيب عنه TradeStrategyEngine، ويعرض الجدول مرشحي فئته من TradingHelper.
    public partial class MarketWatchForm
    {
        private readonly TextBox txtMarketRequest = new() { Width = 380, RightToLeft = RightToLeft.Yes };
        private readonly Button btnMarketRequest = new() { Text = "💬 اسأل السوق", AutoSize = true };

        private void AddMarketRequestBox()
        {
            txtMarketRequest.PlaceholderText = "اكتب طلبك: فرصة اليوم، استثمار، تحليل، أو رمز السهم";
            var panel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, WrapContents = false, RightToLeft = RightToLeft.Yes };
            panel.Controls.Add(txtMarketRequest);
            panel.Controls.Add(btnMarketRequest);
            btnMarketRequest.Click += (_, _) => AskMarket();
            txtMarketRequest.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                // Marks Enter as handled so the key goes no further into the text box once the
                // request starts.
                e.SuppressKeyPress = true;
                AskMarket();
            };
            Controls.Add(panel);
        }

        private void AskMarket()
        {
            string answer = TradeStrategyEngine.ClassifyAndExecute(originalData, txtMarketRequest.Text);
            // LastCategory is read after ClassifyAndExecute, so it reflects this request; any
            // category other than the three listed leaves candidates null.
            DataTable? candidates = TradeStrategyEngine.LastCategory switch
            {
                "مضاربة" => TradingHelper.FindSpeculationCandidates(originalData),
                "استثمار" => TradingHelper.FindInvestmentCandidates(originalData),
                "تحليل فني" => TradingHelper.FindTechnicalAnalysisCandidates(originalData),
                _ => null
            };
            bindingSource.DataSource = candidates ?? originalData;
            // Clearing DataSource first makes the grid rebind from scratch, so its columns follow
            // the new table's shape.
            dgvMarket.DataSource = null;
            dgvMarket.DataSource = bindingSource;
            ApplyFilter();
            lblStatus.Text = candidates == null
                ? $"عدد الأسهم: {originalData.Rows.Count}"
                : $"نتيجة الطلب ({TradeStrategyEngine.LastCategory}): {candidates.Rows.Count} سهم — يعود الجدول كاملًا مع التحديث التالي";
            MessageBox.Show(this, answer, "💬 جواب السوق", MessageBoxButtons.OK, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);
        }
    }
}
