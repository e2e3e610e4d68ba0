/*
 * Grid cell that draws its value as a horizontal bar with a centred percentage label. The value is
 * read as a fraction, where 0.5 means half full.
 */
using System.Drawing;
using System.Windows.Forms;

public class DataGridViewProgressBarCell : DataGridViewTextBoxCell
{
    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
    {
        // Empty strings go to the base painter so it draws the background and border but not the
        // raw number under the bar.
        base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, "", "", errorText, cellStyle, advancedBorderStyle, paintParts);

        // A null or non-numeric value leaves the cell blank.
        if (value != null && double.TryParse(value.ToString(), out double progress))
        {
            // تحويل القيمة إلى نسبة مئوية
            int percentage = (int)(progress * 100);

            // حجم المستطيل داخل الخلية (يراعي الحشو)
            int barWidth = (int)((cellBounds.Width - 4) * progress);
            // The bar is inset 2 pixels on each side. For example, a 104-pixel cell with value 0.5
            // gives a 50-pixel bar and a label of 50%, which is drawn green.
            Rectangle progressRect = new Rectangle(cellBounds.X + 2, cellBounds.Y + 2, barWidth, cellBounds.Height - 4);

            // اختيار اللون
            Color barColor = percentage >= 50 ? Color.Green : Color.Orange;

            using (SolidBrush brush = new SolidBrush(barColor))
            {
                graphics.FillRectangle(brush, progressRect);
            }

            // عرض النص في منتصف الخلية
            string text = $"{percentage}%";
            // The text is drawn after the bar so that it sits on top, centred in the whole cell.
            TextRenderer.DrawText(graphics, text, cellStyle.Font, cellBounds, Color.Black,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
