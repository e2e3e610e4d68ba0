/*
 * Shows a fixed dialog of technical-indicator labels as checkboxes, pre-checking the labels the
 * caller passes in. Pressing Save copies the checked labels into SelectedIndicators and closes
 * with OK. The caller reads SelectedIndicators after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public class IndicatorSelectorForm : Form
    {
        private CheckedListBox checkedListBoxIndicators;
        private Button btnSave;
        /// <summary>
        /// Empty until Save is clicked, so a dialog closed another way leaves an empty list.
        /// </summary>
        public List<string> SelectedIndicators { get; private set; } = new();
        private IContainer components = null;

        // المؤشرات المعروضة
        private static readonly string[] DefaultIndicators =
        {
            "RSI - مؤشر القوة النسبية", "MACD - مؤشر التقارب والتباعد", "EMA 20 - المتوسط المتحرك الأسي 20",
            "EMA 50 - المتوسط المتحرك الأسي 50", "SMA 200 - المتوسط المتحرك البسيط 200", "Bollinger Bands - نطاقات بولينجر",
            "ATR - متوسط المدى الحقيقي", "Stochastic Oscillator - مؤشر الاستوكاستك", "VWAP - متوسط السعر المرجح بالحجم",
            "Volume - حجم التداول"
        };

        public IndicatorSelectorForm(IEnumerable<string> currentSelected = null)
        {
            // This must run before LoadIndicators, which fills the list box it creates.
            InitializeComponent();
            LoadIndicators(currentSelected);
        }

        private void LoadIndicators(IEnumerable<string> currentSelected)
        {
            // Matching ignores case, so "rsi - ..." still pre-checks the RSI entry. A null
            // argument checks nothing, and labels not in DefaultIndicators are ignored.
            var selectedSet = new HashSet<string>(currentSelected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            checkedListBoxIndicators.Items.Clear();
            foreach (var item in DefaultIndicators)
            {
                bool isChecked = selectedSet.Contains(item);
                checkedListBoxIndicators.Items.Add(item, isChecked);
            }
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Items come back in list order with the default label text, not in the order they
            // were clicked.
            SelectedIndicators = checkedListBoxIndicators.CheckedItems.Cast<string>().ToList();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(IndicatorSelectorForm));
            checkedListBoxIndicators = new CheckedListBox();
            btnSave = new Button();
            SuspendLayout();

            checkedListBoxIndicators.CheckOnClick = true;
            checkedListBoxIndicators.FormattingEnabled = true;
            checkedListBoxIndicators.Location = new Point(12, 12);
            checkedListBoxIndicators.Name = "checkedListBoxIndicators";
            checkedListBoxIndicators.Size = new Size(260, 202);
            checkedListBoxIndicators.TabIndex = 0;

            btnSave.Location = new Point(197, 232);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(75, 30);
            btnSave.TabIndex = 1;
            btnSave.Text = "💾 حفظ";
            btnSave.UseVisualStyleBackColor = true;
            btnSave.Click += btnSave_Click;

            AcceptButton = btnSave;
            AutoScaleDimensions = new SizeF(8f, 20f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 275);
            Controls.Add(btnSave);
            Controls.Add(checkedListBoxIndicators);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "IndicatorSelectorForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "⚙\uFE0F المؤشرات الفنية";
            ResumeLayout(false);
        }
    }
}
