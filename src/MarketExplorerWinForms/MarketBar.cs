/*
 * A one-row strip of ten titled cells that shows market figures taken from a DataRow. The
 * constructor builds the whole layout once, and InitLabels hands each cell's value and arrow
 * labels back through out parameters into the fields. After that, UpdateDataFromRow reads named
 * columns and sends each one through SetValue. SetValue decides between number formatting with a
 * colour and a direction arrow, a dash for missing data, or plain right-to-left text. The label
 * fields are the only state that construction and updates share.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public class MarketBar : UserControl
    {
        // Styles constants
        private static readonly Color PositiveColor = Color.FromArgb(125, 245, 165);
        /// <summary>
        /// Only arrows use this colour; negative values keep white text, while positive values use
        /// PositiveColor for both the text and the arrow.
        /// </summary>
        private static readonly Color NegativeArrowColor = Color.FromArgb(255, 130, 140);

        // The single table panel
        private readonly TableLayoutPanel table = new TableLayoutPanel();

        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Controls
        private Label lblIndex;

        private Label lblChange;
        private Label lblChangePercent;
        private Label lblLiquidity;
        private Label lblTrades;
        private Label lblVolume;
        private Label lblValue;
        private Label lblAdviceLive;
        private Label lblAdviceDaily;
        private Label lblOptimism;
        /// <summary>
        /// Only four cells have an arrow label; the other cells pass a discard, so their arrow
        /// labels are never kept.
        /// </summary>
        private Label lblChangeArrow;
        private Label lblChangePercentArrow;
        private Label lblLiquidityArrow;
        private Label lblOptimismArrow;

        public MarketBar()
        {
            // Runs first so the container exists and AutoScaleMode is set before any child
            // controls are added.
            InitializeComponent();
            this.BackColor = Color.Black;
            InitLabels();
        }

        private void InitLabels()
        {
            // Setup the table/panel to be right-aligned and single-row/gridlike
            table.Dock = DockStyle.Fill;
            table.BackColor = Color.Black;
            // Mirrors the columns, so column 0 (the first cell added) sits at the right edge and
            // column 9 at the left.
            table.RightToLeft = RightToLeft.Yes;    // so columns start at right
            table.RowCount = 1;
            // The column count, the ten 10-percent styles below and the ten AddCellToTable calls
            // must agree; adding a cell means changing all three.
            table.ColumnCount = 10;
            table.Padding = new Padding(3);
            table.Margin = Padding.Empty;

            table.ColumnStyles.Clear();
            for (int i = 0; i < 10; i++)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10)); // even width

            table.RowStyles.Clear();
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // one row fills

            Controls.Add(table); // Add it to the UserControl

            // Now add each cell as a styled Panel with title/value
            AddCellToTable(out lblIndex, out _, "المؤشر", 0, 0);
            // emphasize raises the value font from 9pt to 11pt for the change cells.
            AddCellToTable(out lblChange, out lblChangeArrow, "التغير", 1, 0, emphasize: true);
            AddCellToTable(out lblChangePercent, out lblChangePercentArrow, "نسبة التغير", 2, 0, emphasize: true);
            AddCellToTable(out lblLiquidity, out lblLiquidityArrow, "السيولة", 3, 0);
            AddCellToTable(out lblOptimism, out lblOptimismArrow, "التفاؤل", 4, 0);
            AddCellToTable(out lblTrades, out _, "الصفقات", 5, 0);
            AddCellToTable(out lblVolume, out _, "الحجم", 6, 0);
            AddCellToTable(out lblValue, out _, "القيمة", 7, 0);
            AddCellToTable(out lblAdviceLive, out _, "اللحظية", 8, 0);
            AddCellToTable(out lblAdviceDaily, out _, "اليومية", 9, 0);
        }

        /// <summary>
        /// Builds one bordered cell holding a title above a value/arrow pair and places it at (col,
        /// row) in the outer table; both out labels start empty.
        /// </summary>
        private void AddCellToTable(out Label valueLabel, out Label arrowLabel, string title, int col, int row, bool emphasize = false)
        {
            var panel = new Panel
            {
                BackColor = Color.FromArgb(25, 25, 25),
                Dock = DockStyle.Fill,
                Margin = new Padding(1),
                BorderStyle = BorderStyle.FixedSingle
            };

            // Title label
            var titleLabel = new Label
            {
                Text = title,
                ForeColor = Color.FromArgb(220, 225, 232),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 19,
                Padding = new Padding(3, 0, 3, 0),
                TextAlign = ContentAlignment.MiddleRight // Arabic
            };

            // Table for value & arrow (side by side)
            var valueTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                RightToLeft = RightToLeft.No,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                BackColor = Color.Transparent
            };
            valueTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); // value
            // The arrow column sizes to its glyph, so an empty arrow gives the value nearly the
            // full cell width.
            valueTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));       // arrow
            valueTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            // Value label
            valueLabel = new Label
            {
                Text = "",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", emphasize ? 11f : 9f, FontStyle.Bold),
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.No,
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(2,0,2,0),
                UseMnemonic = false
            };

            // Arrow label
            arrowLabel = new Label
            {
                Text = "",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                AutoSize = true,
                Anchor = AnchorStyles.None,
                RightToLeft = RightToLeft.No,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, 2, 0),
                UseMnemonic = false
            };

            valueTable.Controls.Add(valueLabel, 0, 0);
            valueTable.Controls.Add(arrowLabel, 1, 0);

            // Docking works from the last-added control, so the title (added next) takes the top
            // strip first and valueTable fills what remains; reversing the order would let the
            // fill table cover the title.
            panel.Controls.Add(valueTable);
            panel.Controls.Add(titleLabel);

            table.Controls.Add(panel, col, row);
        }

        public void UpdateDataFromRow(DataRow row)
        {
            // A null row leaves the previous values on screen; a row without any of these column
            // names makes the DataRow indexer throw.
            if (row == null) return;

            SetValue(lblIndex, row["General_Index"]);
            // Change gets an arrow but no percent sign, while the other three arrow cells are
            // shown as percentages.
            SetValue(lblChange, row["Change"],       false, lblChangeArrow);
            SetValue(lblChangePercent, row["Declines"], true, lblChangePercentArrow);
            SetValue(lblLiquidity, row["Marketliquity"], true, lblLiquidityArrow);
            SetValue(lblTrades, row["First_resistance"]);
            SetValue(lblVolume, row["Support_II"]);
            SetValue(lblValue, row["Support_I"]);
            SetValue(lblAdviceLive, row["QUANTITIES"]);
            SetValue(lblAdviceDaily, row["Advice"]);
            SetValue(lblOptimism, row["TRANSPORT"], true, lblOptimismArrow);
        }

        // Shows the value in the cell, with an optional direction arrow beside it.
        private void SetValue(Label valueLabel, object value, bool isPercent = false, Label arrowLabel = null)
        {
            // Missing data resets the colour and the arrow, so nothing from an earlier update
            // stays visible.
            if (value == null || value == DBNull.Value)
            {
                valueLabel.Text = "—";
                valueLabel.ForeColor = Color.White;
                if (arrowLabel != null) arrowLabel.Text = "";
                return;
            }
            string strValue = value.ToString();

            // Parsing follows the current culture. Example: -3.456 with isPercent gives "-3.46 %"
            // in white with a ▼ in NegativeArrowColor, while 0 gives "0.00" in white with no
            // arrow.
            if (double.TryParse(strValue, out double d))
            {
                // Numbers: always LTR
                valueLabel.RightToLeft = RightToLeft.No;
                // N2 also adds culture group separators; for example, 1234567.891 becomes
                // "1,234,567.89" under en-US.
                valueLabel.Text = isPercent ? $"{d:N2} %" : $"{d:N2}";
                valueLabel.ForeColor = d > 0 ? PositiveColor : Color.White;

                // For arrow next to value:
                if (arrowLabel != null)
                {
                    arrowLabel.Text = d > 0 ? "▲" : (d < 0 ? "▼" : "");
                    // At zero the colour is set to PositiveColor, but the empty text keeps it from
                    // showing.
                    arrowLabel.ForeColor = d < 0 ? NegativeArrowColor : PositiveColor;
                }
            }
            else
            {
                // Arabic text: valueLabel RTL
                valueLabel.RightToLeft = RightToLeft.Yes;
                valueLabel.Text = strValue;
                valueLabel.ForeColor = Color.White;
                if (arrowLabel != null) arrowLabel.Text = "";
            }
        }
 
        protected override void Dispose(bool disposing)
        {
            // Child controls are released by base.Dispose; this branch only releases the
            // components container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
