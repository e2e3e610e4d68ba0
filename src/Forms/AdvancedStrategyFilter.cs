/*
 * Lets the user build filter conditions in a grid and applies them as a DataView row filter over
 * OriginalData. It also saves, reloads and deletes named sets of those conditions in the
 * StrategyFilters table. On load, the grid columns are built and the combo box is filled with the
 * distinct strategy names. Picking a name reloads that strategy's rows ordered by Id, and saving
 * replaces every stored row for that name.
 */
namespace MarketExplorerWinForms;

using Microsoft.Data.SqlClient;
using System.Data;
using System.Linq; // Ensure this is present for LINQ operations

public class AdvancedStrategyFilter : Form
{
    private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
    private System.Windows.Forms.ComboBox cmbStrategies;
    private System.Windows.Forms.Button btnSaveStrategy;
    private System.Windows.Forms.Button btnDeleteStrategy;
    private System.Windows.Forms.Button btnAddCondition;
    private System.Windows.Forms.Button btnApplyFilter;
    private System.Windows.Forms.DataGridView dgvConditions;
    private System.Windows.Forms.DataGridView dgvResults;
    /// <summary>
    /// Source table for the filter, set by the caller before applying. Field labels are bracketed
    /// as column names, so they must match this table's columns.
    /// </summary>
    public DataTable OriginalData { get; set; }
    private System.ComponentModel.IContainer components = null;

    public AdvancedStrategyFilter()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
        this.cmbStrategies = new System.Windows.Forms.ComboBox();
        this.btnSaveStrategy = new System.Windows.Forms.Button();
        this.btnDeleteStrategy = new System.Windows.Forms.Button();
        this.btnAddCondition = new System.Windows.Forms.Button();
        this.btnApplyFilter = new System.Windows.Forms.Button();
        this.dgvConditions = new System.Windows.Forms.DataGridView();
        this.dgvResults = new System.Windows.Forms.DataGridView();

        this.SuspendLayout();

        // tableLayoutPanel1
        this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tableLayoutPanel1.RowCount = 4;
        this.tableLayoutPanel1.ColumnCount = 3;
        this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F)); // DataGridView conditions
        this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 200F)); // Results grid
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));

        // cmbStrategies
        this.cmbStrategies.Dock = System.Windows.Forms.DockStyle.Fill;
        this.cmbStrategies.SelectedIndexChanged += new System.EventHandler(this.cmbStrategies_SelectedIndexChanged);
        this.tableLayoutPanel1.Controls.Add(this.cmbStrategies, 0, 0);

        // btnSaveStrategy
        this.btnSaveStrategy.Text = "📂 حفظ";
        this.btnSaveStrategy.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnSaveStrategy.Click += new System.EventHandler(this.btnSaveStrategy_Click);
        this.tableLayoutPanel1.Controls.Add(this.btnSaveStrategy, 1, 0);

        // btnDeleteStrategy
        this.btnDeleteStrategy.Text = "🗑\uFE0F حذف";
        this.btnDeleteStrategy.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnDeleteStrategy.Click += new System.EventHandler(this.btnDeleteStrategy_Click);
        this.tableLayoutPanel1.Controls.Add(this.btnDeleteStrategy, 2, 0);

        // btnAddCondition
        this.btnAddCondition.Text = "➕ إضافة شرط";
        this.btnAddCondition.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnAddCondition.Click += (s, e) => this.dgvConditions.Rows.Add();
        this.tableLayoutPanel1.Controls.Add(this.btnAddCondition, 0, 1);

        // btnApplyFilter
        this.btnApplyFilter.Text = "✅ تطبيق الفلترة";
        this.btnApplyFilter.Dock = System.Windows.Forms.DockStyle.Fill;
        this.btnApplyFilter.Click += new System.EventHandler(this.btnApplyFilter_Click);
        this.tableLayoutPanel1.Controls.Add(this.btnApplyFilter, 1, 1);
        this.tableLayoutPanel1.SetColumnSpan(this.btnApplyFilter, 2);

        // dgvConditions
        this.dgvConditions.Dock = System.Windows.Forms.DockStyle.Fill;
        this.tableLayoutPanel1.Controls.Add(this.dgvConditions, 0, 2);
        this.tableLayoutPanel1.SetColumnSpan(this.dgvConditions, 3);

        // dgvResults
        this.dgvResults.Dock = System.Windows.Forms.DockStyle.Fill;
        
       
        this.dgvResults.ReadOnly = true;
        this.dgvResults.AllowUserToAddRows = false;
        this.tableLayoutPanel1.Controls.Add(this.dgvResults, 0, 3);
        this.tableLayoutPanel1.SetColumnSpan(this.dgvResults, 3);

        // Form
        this.ClientSize = new System.Drawing.Size(900, 600);
        this.Text = "🔎 فلترة الاستراتيجيات المتقدمة";
        this.Controls.Add(this.tableLayoutPanel1);
        this.Load += new System.EventHandler(this.AdvancedStrategyFilter_Load);

        this.ResumeLayout(false);
    }

    /// <summary>
    /// The grid columns must exist before any condition rows are added. Clearing the selection in
    /// LoadStrategies is harmless because the selection handler returns early on an empty
    /// selection.
    /// </summary>
    private void AdvancedStrategyFilter_Load(object sender, EventArgs e)
    {
        SetupConditionsGrid();
        LoadStrategies();
    }

    private void SetupConditionsGrid()
    {
        dgvConditions.Columns.Clear();

        var colField = new DataGridViewComboBoxColumn
        {
            HeaderText = "العمود",
            Name = "colField"
        };
        // These labels go straight into the filter as column names, for example "[VWAP]", so
        // changing one breaks filtering against OriginalData.
        colField.Items.AddRange("الإغلاق", "مقاومة قوية", "VWAP", "سيولة يومية", "سيولة أسبوعية", "MACD");
        dgvConditions.Columns.Add(colField);

        var colOperator = new DataGridViewComboBoxColumn
        {
            HeaderText = "العملية",
            Name = "colOperator"
        };
        colOperator.Items.AddRange("=", ">", "<", ">=", "<=", "<>", "LIKE");
        dgvConditions.Columns.Add(colOperator);

        var colValue = new DataGridViewTextBoxColumn
        {
            HeaderText = "القيمة",
            Name = "colValue"
        };
        dgvConditions.Columns.Add(colValue);

        // Without the trailing new-row, rows come only from the add button or from a loaded
        // strategy.
        dgvConditions.AllowUserToAddRows = false;
        dgvConditions.RowHeadersVisible = false;
    }

    private void btnApplyFilter_Click(object sender, EventArgs e)
    {
        try
        {
            List<string> conditions = [];

            foreach (DataGridViewRow row in dgvConditions.Rows)
            {
                string? field = row.Cells["colField"].Value?.ToString();
                string? op = row.Cells["colOperator"].Value?.ToString();
                string? value = row.Cells["colValue"].Value?.ToString();

                // A row needs a field and an operator. An empty value string still passes, because
                // only a null value is skipped.
                if (!string.IsNullOrWhiteSpace(field) && !string.IsNullOrWhiteSpace(op) && value != null)
                {
                    string[] textFields = { "MACD", "نصيحة", "حالة السهم" };
                    // A value is quoted when the field contains a listed text name or the operator
                    // is LIKE, and is otherwise inserted raw. For example, field "MACD", operator
                    // "=" and value "O'K" give [MACD] = 'O''K', where the doubled quote keeps the
                    // literal intact. Field "الإغلاق", operator ">" and value "10" give [الإغلاق]
                    // > 10.
                    bool isTextField = textFields.Any(f => field.Contains(f)) || op == "LIKE";
                    string formattedValue = isTextField ? $"'{value.Replace("'", "''")}'" : value;

                    conditions.Add($"[{field}] {op} {formattedValue}");
                }
            }

            // All conditions must hold. With no usable rows the filter is empty, and the view
            // shows every row.
            string rowFilter = string.Join(" AND ", conditions);
            // A fresh view is built on each click so no earlier filter carries over, and
            // OriginalData itself stays unfiltered.
            DataView dv = new(OriginalData);
            dv.RowFilter = rowFilter;
            dgvResults.DataSource = dv;
        }
        catch (Exception ex)
        {
            // Any error is shown here, such as an unknown column or a value that doesn't fit the
            // column's type.
            _ = MessageBox.Show("خطأ أثناء الفلترة:\n" + ex.Message);
        }
    }

    private void btnSaveStrategy_Click(object? sender, EventArgs e)
    {
        // The name comes from the combo box text, so typing a new name creates a strategy and
        // reusing an existing name overwrites it.
        if (string.IsNullOrWhiteSpace(cmbStrategies.Text))
        {
            _ = MessageBox.Show("يرجى إدخال اسم الاستراتيجية");
            return;
        }

        string strategyName = cmbStrategies.Text.Trim();
        using SqlConnection conn = MarketExplorer.Database.GetConnection();
        conn.Open();

        // حذف القيم القديمة لنفس الاسم لتجنب التكرار
        using (SqlCommand cmdDelete = new("DELETE FROM StrategyFilters WHERE StrategyName = @n", conn))
        {
            _ = cmdDelete.Parameters.AddWithValue("@n", strategyName);
            _ = cmdDelete.ExecuteNonQuery();
        }

        // Only complete rows are stored, using the same test as filtering.
        foreach (DataGridViewRow row in dgvConditions.Rows)
        {
            string? field = row.Cells["colField"].Value?.ToString();
            string? op = row.Cells["colOperator"].Value?.ToString();
            string? value = row.Cells["colValue"].Value?.ToString();

            if (string.IsNullOrWhiteSpace(field) || string.IsNullOrWhiteSpace(op) || value == null)
            {
                continue;
            }

            using SqlCommand cmdInsert = new("INSERT INTO StrategyFilters (StrategyName, ColumnName, Operator, Value) VALUES (@s, @f, @o, @v)", conn);
            _ = cmdInsert.Parameters.AddWithValue("@s", strategyName);
            _ = cmdInsert.Parameters.AddWithValue("@f", field);
            _ = cmdInsert.Parameters.AddWithValue("@o", op);
            _ = cmdInsert.Parameters.AddWithValue("@v", value);
            _ = cmdInsert.ExecuteNonQuery();
        }

        // Reloading makes a newly saved name appear in the list and leaves nothing selected.
        LoadStrategies();
        _ = MessageBox.Show("✅ تم حفظ الاستراتيجية.");
    }

    private void btnDeleteStrategy_Click(object? sender, EventArgs e)
    {
        // Deletion works on the selected item, not on the typed text, so a typed name that was
        // never saved does nothing.
        string? selected = this.cmbStrategies.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(selected))
        {
            return;
        }

        DialogResult res = MessageBox.Show($"هل تريد حذف الاستراتيجية ({selected})؟", "تأكيد", MessageBoxButtons.YesNo);
        if (res != DialogResult.Yes)
        {
            return;
        }

        using (SqlConnection conn = MarketExplorer.Database.GetConnection())
        using (SqlCommand cmd = new("DELETE FROM StrategyFilters WHERE StrategyName = @n", conn))
        {
            _ = cmd.Parameters.AddWithValue("@n", selected);
            conn.Open();
            _ = cmd.ExecuteNonQuery();
        }

        // Clearing the selection and the grid keeps the deleted strategy's conditions from staying
        // on screen.
        this.cmbStrategies.SelectedIndex = -1;
        dgvConditions.Rows.Clear();
        LoadStrategies();
    }

    // يعيد شروط الاستراتيجية المختارة إلى جدول الشروط.
    private void cmbStrategies_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // An empty selection returns without touching the grid; this happens when LoadStrategies
        // or a delete resets the index to -1.
        string? selected = this.cmbStrategies.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(selected))
        {
            return;
        }

        dgvConditions.Rows.Clear();
        using SqlConnection conn = MarketExplorer.Database.GetConnection();
        using SqlCommand cmd = new("SELECT ColumnName, Operator, Value FROM StrategyFilters WHERE StrategyName = @n ORDER BY Id", conn);
        _ = cmd.Parameters.AddWithValue("@n", selected);
        conn.Open();
        using SqlDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Values are added by position, in the grid's column order: field, operator, value.
            _ = dgvConditions.Rows.Add(r.GetString(0), r.GetString(1), r.GetString(2));
        }
    }

    private void LoadStrategies()
    {
        // Clearing first stops repeated loads from duplicating names, and DISTINCT gives one entry
        // per strategy.
        cmbStrategies.Items.Clear();
        using (SqlConnection conn = MarketExplorer.Database.GetConnection())
        using (SqlCommand cmd = new("SELECT DISTINCT StrategyName FROM StrategyFilters", conn))
        {
            conn.Open();
            using SqlDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                cmbStrategies.Items.Add(r.GetString(0));
            }
        }
        cmbStrategies.SelectedIndex = -1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
