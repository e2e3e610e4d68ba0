/*
 * Grid column whose new cells use the progress-bar cell for painting.
 */
using System.Windows.Forms;

public class DataGridViewProgressBarColumn : DataGridViewColumn
{
    public DataGridViewProgressBarColumn()
    {
        this.CellTemplate = new DataGridViewProgressBarCell();
    }
}
