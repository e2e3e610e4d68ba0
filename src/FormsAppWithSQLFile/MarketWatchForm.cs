/*
 * Declares a private four-level tone scale, from neutral through positive and caution to warning,
 * nested inside the market watch form.
 */
using ClosedXML.Excel;

using MarketExplorerWinForms.Services;



using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms
{
    public partial class MarketWatchForm : Form
    {
        #region المكتبات / السحب المحتوى

        private enum MarketTone
        {
            Neutral,
            Positive,
            Caution,
            Warning
        }

        #endregion
    }
}
