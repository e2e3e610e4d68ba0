using System.Data.SqlClient;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class Speculation_Monitor : Form
    {
    }
}
