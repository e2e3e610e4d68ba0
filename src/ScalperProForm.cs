/*
 * Shows one central snapshot in two tabs. The base grid holds the scalping results, and a second
 * grid holds all matching stocks. ScanAsync sends the trimmed search text to
 * ExplorerScalperApi.ReadSnapshotAsync, binds the full list to allGrid itself and returns the
 * results for the base class to show.
 */
using System.Data;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

/// <summary>المستكشف + السكالبينج: لقطة المركزي (كل الأسهم ونتائج السكالبينج) لكلمة البحث؛ النقر المزدوج يفتح شارت السهم.</summary>
public sealed class ScalperProForm : DailyScanForm
{
    private readonly TextBox keyword = new() { Width = 160 };
    private readonly DataGridView allGrid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };

    public ScalperProForm() : base("ScalperProForm", "⚡ المستكشف + السكالبينج")
    {
        toolbar.Controls.Add(new Label { Text = "بحث بالرمز أو الاسم", AutoSize = true, Margin = new Padding(8, 8, 2, 0) });
        toolbar.Controls.Add(keyword);
        var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = true };
        // The base grid is moved out of the form and into the first tab.
        Controls.Remove(grid);
        tabs.TabPages.Add(new TabPage("نتائج السكالبينج"));
        tabs.TabPages.Add(new TabPage("كل الأسهم"));
        tabs.TabPages[0].Controls.Add(grid); tabs.TabPages[1].Controls.Add(allGrid);
        // BringToFront puts the tab control first in the z-order, so it docks last and fills the
        // space the toolbar leaves.
        Controls.Add(tabs); tabs.BringToFront();
        // RowIndex is -1 on the header, which is ignored; only rows bound to a DataRowView open a
        // stock.
        allGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && allGrid.Rows[e.RowIndex].DataBoundItem is DataRowView view) OpenStock(view.Row); };
    }

    protected override async Task<DataTable> ScanAsync()
    {
        var (all, results) = await ExplorerScalperApi.ReadSnapshotAsync(keyword.Text.Trim());
        allGrid.DataSource = all;
        return results;
    }
}
