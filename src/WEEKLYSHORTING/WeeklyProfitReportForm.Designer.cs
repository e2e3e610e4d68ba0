namespace MarketExplorerWinForms
{
    partial class WeeklyProfitReportForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WeeklyProfitReportForm));
            this.SuspendLayout();
            // 
            // WeeklyProfitReportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "WeeklyProfitReportForm";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.Text = "📄 تقرير الأرباح الأسبوعية";
            this.ResumeLayout(false);
        }
    }
}
