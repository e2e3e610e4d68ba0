/*
 * Shows a ColumnChooserControl for the given grid in a fixed, centered dialog without maximize or
 * minimize boxes; the control closes this form itself on save or cancel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class ColumnChooserForm : Form
    {
        public ColumnChooserForm(DataGridView grid)
        {
            InitializeComponent();
            this.Text = "🛠️ إظهار/إخفاء الأعمدة";
            this.Size = new Size(400, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var chooserControl = new ColumnChooserControl(grid)
            {
                Dock = DockStyle.Fill
            };
            this.Controls.Add(chooserControl);
        }
    }
}
