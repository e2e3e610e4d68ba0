/*
 * Builds a separate scanner window that runs ScanRecentAngles on a background task and shows the
 * resulting DataTable in a grid. The scan runs once when the window is first shown and again on
 * each click of the run button. The last table is kept in results; applyFilter then builds a view
 * from it, either one best row per symbol or all rows filtered by direction, and re-runs on each
 * filter change without a new scan. Double-clicking a row pushes that symbol, its signal date and
 * the scan's settings back into the owning form, awaits LoadSelected, and closes the window.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MarketExplorerWinForms;
public partial class GA : Form
{
    void OpenRecentAngleScanner()
    {
        var window=new Form{Text="فرص مضاربة الزوايا 120° / 240° / 360°",Size=new Size(1450,800),WindowState=FormWindowState.Maximized,BackColor=Color.FromArgb(9,19,34),ForeColor=Color.WhiteSmoke,MinimumSize=new Size(950,550),StartPosition=FormStartPosition.CenterParent,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true,Font=new Font("Tahoma",10,FontStyle.Bold)};
        // Three rows: the toolbar is fixed at 80 pixels and the status line at 64, and the grid
        // takes whatever height remains.
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=3,ColumnCount=1,Padding=new Padding(8)};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,64));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        var controls=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};
        // The as-of date starts from the owning form's cycleDate; it is read again on every scan.
        var asOf=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="yyyy/MM/dd",Value=cycleDate.Value,Width=130};
        var sessions=new NumericUpDown{Minimum=1,Maximum=20,Value=3,Width=55};
        var direction=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=110};direction.Items.AddRange(new object[]{"الكل","صعود","هبوط"});direction.SelectedIndex=0;
        var mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=155};mode.Items.AddRange(new object[]{"فرص مضاربة","جميع التجاوزات"});mode.SelectedIndex=0;
        var maxDistance=new NumericUpDown{Minimum=.1M,Maximum=20,DecimalPlaces=2,Increment=.25M,Value=2,Width=70};
        var profitMargin=new NumericUpDown{Minimum=.1M,Maximum=5,DecimalPlaces=2,Increment=.1M,Value=.5M,Width=65};
        var includeLive=new CheckBox{Text="تضمين اليوم (مبدئي)",Checked=true,AutoSize=true};
        var run=new Button{Text="فحص السوق",AutoSize=true,Height=32,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(18,100,108),ForeColor=Color.White};
        var details=new CheckBox{Text="عرض جميع الأعمدة",AutoSize=true};
        controls.Controls.AddRange(new Control[]{new Label{Text="حتى تاريخ",AutoSize=true},asOf,new Label{Text="آخر جلسات",AutoSize=true},sessions,mode,direction,new Label{Text="أقصى ابتعاد %",AutoSize=true},maxDistance,new Label{Text="هامش الجني %",AutoSize=true},profitMargin,includeLive,run,details});
        // Labels and check boxes are given a light colour so they show on the window's dark
        // background.
        foreach(Control item in controls.Controls){item.Margin=new Padding(4,7,4,3);if(item is Label or CheckBox)item.ForeColor=Color.WhiteSmoke;}
        var info=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,AutoEllipsis=true,ForeColor=Color.FromArgb(93,221,210),BackColor=Color.FromArgb(19,35,53),Padding=new Padding(8)};
        var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,BackgroundColor=Color.FromArgb(12,23,39),BorderStyle=BorderStyle.None,GridColor=Color.FromArgb(42,59,78),EnableHeadersVisualStyles=false,ColumnHeadersHeight=48,ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing,AllowUserToResizeRows=false,RowTemplate={Height=38}};
        grid.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(28,51,72),ForeColor=Color.WhiteSmoke,Font=new Font("Tahoma",10,FontStyle.Bold),Alignment=DataGridViewContentAlignment.MiddleCenter,WrapMode=DataGridViewTriState.True};
        grid.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.FromArgb(15,29,46),ForeColor=Color.WhiteSmoke,SelectionBackColor=Color.FromArgb(35,87,110),SelectionForeColor=Color.White,Alignment=DataGridViewContentAlignment.MiddleCenter,Font=new Font("Tahoma",10,FontStyle.Bold)};
        grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(20,36,54);
        // These columns form the compact view, and their order here is the order arrange gives
        // them on screen.
        string[] compact={"الرمز","الشركة","آخر قراءة","مستوى التجاوز","الزاوية","الابتعاد %","منطقة الجني القريبة","المسافة للجني %","حالة الجني","الاتجاه","قراءة الإشارة"};
        // Columns are regenerated each time DataSource changes, so arrange has to run after every
        // rebind. The recent-reading column stays hidden in both views. Angle and square size are
        // shown as whole numbers, unit with up to four decimals, and other decimals with two.
        Action arrange=()=>{
            grid.AutoSizeColumnsMode=details.Checked?DataGridViewAutoSizeColumnsMode.AllCells:DataGridViewAutoSizeColumnsMode.Fill;
            foreach(DataGridViewColumn c in grid.Columns)
            {
                c.Visible=c.Name!="قراءة حديثة"&&(details.Checked||compact.Contains(c.Name));
                c.MinimumWidth=48;c.FillWeight=c.Name=="الشركة"?145:c.Name=="حالة الجني"||c.Name=="منطقة الجني القريبة"||c.Name=="قراءة الإشارة"?135:80;
                if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format=c.Name=="الزاوية"||c.Name=="حجم المربع"?"0":c.Name=="الوحدة"?"0.####":"0.00";
            }
            // Compact columns that exist get display indexes 0, 1, 2 and so on in array order, so
            // symbol comes first and company second.
            int display=0;foreach(string name in compact)if(grid.Columns.Contains(name))grid.Columns[name].DisplayIndex=display++;
        };
        details.CheckedChanged+=(s,e)=>arrange();
        layout.Controls.Add(controls,0,0);layout.Controls.Add(info,0,1);layout.Controls.Add(grid,0,2);window.Controls.Add(layout);
        // results stays null until a scan completes. busy drops a second scan while one is
        // running.
        DataTable results=null;bool busy=false;
        // These are read once, when the window opens. Later changes in the owning form do not
        // affect scans here, and a double-click restores these same values.
        bool autoScale=automaticUnit.Checked,fitSize=automaticSquare.Checked;decimal manualScale=unitInput.Value;int scanSize=matrixSize;
        Action applyFilter=()=>{
            if(results==null)return;
            // The profit zone is recomputed in place on every row with the current margin, so
            // changing the margin needs no rescan.
            foreach(DataRow row in results.Rows)UpdateProfitZone(row,profitMargin.Value);
            DataView view=new(results);
            bool opportunityMode=mode.SelectedIndex==0;
            // Direction applies only to the all-breaches mode and maximum distance only to the
            // opportunity mode, so each control is disabled in the other mode.
            direction.Enabled=!opportunityMode;maxDistance.Enabled=opportunityMode;
            if(opportunityMode)
            {
                DataTable best=results.Clone();
                // An opportunity row must not be the 9999 row, must be rising, must be flagged
                // recent, and must lie above the level by more than 0% and at most maxDistance.
                var rows=results.Rows.Cast<DataRow>().Where(r=>Convert.ToString(r["الرمز"])!="9999"&&Convert.ToString(r["الاتجاه"])=="صعود"&&Convert.ToBoolean(r["قراءة حديثة"])&&Convert.ToDecimal(r["الابتعاد %"])>0&&Convert.ToDecimal(r["الابتعاد %"])<=maxDistance.Value);
                // One row is kept per symbol: the smallest distance, with ties going to the later
                // signal date. For example, rows at 0.8% and 1.5% keep 0.8%.
                foreach(var group in rows.GroupBy(r=>Convert.ToString(r["الرمز"])))best.ImportRow(group.OrderBy(r=>Convert.ToDecimal(r["الابتعاد %"])).ThenByDescending(r=>Convert.ToDateTime(r["تاريخ الإشارة"])).First());
                view=new DataView(best){Sort="[الابتعاد %] ASC, [تاريخ الإشارة] DESC"};
            }
            else if(direction.SelectedIndex>0)view.RowFilter="[الاتجاه] = '"+direction.Text+"'";
            grid.DataSource=view;
            // Inserting the columns in reverse at index 2 leaves them in listed order from
            // position 2 onward. arrange then moves the compact columns back to the front.
            foreach(string col in new[]{"آخر قراءة","الابتعاد %","منطقة الجني القريبة","المسافة للجني %","سبب مستوى الجني","حالة الجني"}.Reverse())
                if(grid.Columns.Contains(col))grid.Columns[col].DisplayIndex=2;
            if(grid.Columns.Contains("قراءة حديثة"))grid.Columns["قراءة حديثة"].Visible=false;
            foreach(DataGridViewColumn column in grid.Columns)
            {
                if(column.ValueType==typeof(decimal))column.DefaultCellStyle.Format=column.Name=="الابتعاد %"||column.Name=="المسافة للجني %"?"0.00":"0.####";
                if(column.ValueType==typeof(DateTime))column.DefaultCellStyle.Format="yyyy/MM/dd";
            }
            arrange();
            // The summary comes from the scan table's ExtendedProperties. A second fixed line
            // explains how breaches and distances are measured.
            info.Text="المعروض: "+view.Count+(opportunityMode?" فرصة | أعلى المقاومة حتى "+maxDistance.Value.ToString("0.##")+"%":" تجاوز")+" | "+Convert.ToString(results.ExtendedProperties["Summary"])+
                "\r\nالاختراق بآخر سعر/الإغلاق وليس أعلى الجلسة. دبل كلك يفتح جلسة الإشارة. اللحظي مبدئي؛ القرب لا يضمن الصعود. المسافة للجني إلى بداية المنطقة؛ القمم ضمن السجل المتاح.";
        };
        direction.SelectedIndexChanged+=(s,e)=>applyFilter();mode.SelectedIndexChanged+=(s,e)=>applyFilter();maxDistance.ValueChanged+=(s,e)=>applyFilter();profitMargin.ValueChanged+=(s,e)=>applyFilter();
        Func<Task> scan=async()=>{
            if(busy)return;
            // Dates after today, taken as UTC plus three hours, are rejected before any state
            // changes.
            if(asOf.Value.Date>DateTime.UtcNow.AddHours(3).Date){info.Text="اختر تاريخًا غير مستقبلي.";return;}
            // Only inputs that feed the scan are disabled; mode and direction stay usable, and
            // applyFilter returns early while results is null.
            busy=true;run.Enabled=false;asOf.Enabled=includeLive.Enabled=sessions.Enabled=false;results=null;grid.DataSource=null;info.Text="جار فحص الأسهم والمؤشر 9999...";
            // Control values are copied on the UI thread, so the background task never touches
            // controls.
            DateTime date=asOf.Value.Date;int count=(int)sessions.Value;bool live=includeLive.Checked;
            try
            {
                var result=await Task.Run(()=>ScanRecentAngles(date,count,live,autoScale,manualScale,scanSize,fitSize));
                // The window may have been closed during the await. In that case the result is
                // dropped rather than written to disposed controls.
                if(window.IsDisposed||window.Disposing)return;results=result;applyFilter();
            }
            catch(Exception ex){if(!window.IsDisposed)info.Text="تعذر الفحص: "+ex.Message;}
            finally{busy=false;if(!window.IsDisposed){run.Enabled=true;asOf.Enabled=includeLive.Enabled=sessions.Enabled=true;}}
        };
        run.Click+=async(_,_)=>await scan();
        window.Shown+=async(_,_)=>await scan();
        // Colours are chosen per cell from the bound row. Header cells (index below 0) and unbound
        // rows are skipped.
        grid.CellFormatting+=(s,e)=>{
            if(e.RowIndex<0||grid.Rows[e.RowIndex].DataBoundItem is not DataRowView row)return;if(e.ColumnIndex<0)return;string col=grid.Columns[e.ColumnIndex].Name;
            bool rising=Convert.ToString(row["الاتجاه"])=="صعود";var green=Color.FromArgb(82,225,165);var red=Color.FromArgb(255,130,140);
            if(col=="الاتجاه"||col=="الابتعاد %")e.CellStyle.ForeColor=rising?green:red;
            if(col=="آخر قراءة")e.CellStyle.ForeColor=Color.FromArgb(89,213,245);
            if(col=="منطقة الجني القريبة"||col=="حالة الجني"||col=="المسافة للجني %")
            {
                // Rows inside the profit zone get red text on dark red across all three zone
                // columns, and other rows get amber.
                bool inside=Convert.ToString(row["حالة الجني"])=="داخل منطقة الجني";
                e.CellStyle.BackColor=inside?Color.FromArgb(100,44,47):Color.FromArgb(43,47,45);
                e.CellStyle.ForeColor=inside?red:Color.FromArgb(249,210,120);
            }
            if(col=="قراءة الإشارة"&&Convert.ToString(e.Value).Contains("لحظية"))e.CellStyle.ForeColor=Color.FromArgb(249,210,120);
        };
        grid.CellDoubleClick+=async(s,e)=>
        {
            if(e.RowIndex<0||grid.Rows[e.RowIndex].DataBoundItem is not DataRowView row)return;
            string selectedId=Convert.ToString(row["الرمز"]);symbolSearch.Text="";
            // binding is held true only while the selection changes, and finally resets it even if
            // the loop throws.
            binding=true;try
            {
                for(int i=0;i<symbols.Items.Count;i++)
                {
                    if(symbols.Items[i] is DataRowView stock&&Convert.ToString(stock["ID"])==selectedId){symbols.SelectedIndex=i;break;}
                }
            }finally{binding=false;}
            // If the symbol is not in the current list, the selection did not move, so the method
            // stops before changing any settings.
            if(symbols.SelectedItem is not DataRowView selected||Convert.ToString(selected["ID"])!=selectedId)
            {info.Text="الرمز غير موجود في قائمة الأسهم الحالية.";return;}
            // Restoring the scan-time scaling and the row's square size makes the loaded chart use
            // the same parameters the scan used.
            automaticSquare.Checked=fitSize;sizes.SelectedItem=Convert.ToInt32(row["حجم المربع"]);
            automaticUnit.Checked=autoScale;if(!autoScale)unitInput.Value=manualScale;
            priceKind.SelectedIndex=2;priceDate.Value=Convert.ToDateTime(row["تاريخ الإشارة"]);
            // The scanner closes only after LoadSelected finishes. The owning form is then brought
            // forward if it is still alive.
            await LoadSelected();
            if(!window.IsDisposed)window.Close();
            if(!IsDisposed){Activate();BringToFront();}
        };
        // Show with an owner opens the window non-modally, so the owning form stays usable while
        // scans run.
        window.Show(this);
    }
}
