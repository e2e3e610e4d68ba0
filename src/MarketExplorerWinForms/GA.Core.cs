/*
 * Builds the right-to-left main window of a price-square and angle-ring explorer, lays out its
 * controls and wires their events. The constructor styles the form, calls BuildUI, and loads the
 * symbol list only once the form is first shown. BuildUI puts the controls in a sidebar and a
 * drawing area. Most option changes call Recalculate or just repaint the canvas. Choosing a symbol
 * reloads data at once, while price-date and price-kind changes reload through a 400 ms timer. The
 * angle box, start date and rotation date keep one another in step through SyncDateFromAngle and
 * SyncAngleFromDate. Several handlers do nothing while the binding flag is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Net.Http;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    public partial class GA : Form
    {
        /// <summary>
        /// Ten visibility flags that all start true.
        /// </summary>
        private readonly bool[] skyVisible = Enumerable.Repeat(true, 10).ToArray();
        /// <summary>
        /// Fixed five-slot arrays of controls; nothing in this constructor fills them.
        /// </summary>
        private readonly CheckBox[] aspectOptions = new CheckBox[5];
        private readonly NumericUpDown[] aspectOrbs = new NumericUpDown[5];
        /// <summary>
        /// Which price column and display name are in use, defaulting to the last price until a
        /// load replaces them.
        /// </summary>
        private string loadedPriceField = "LAST";
        private string loadedPriceName = "آخر سعر";
        private string loadedPriceSource = "";
        private bool darkDrawing = true;
        private bool masterSidebarVisible = true;
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// Cell rectangles in drawing coordinates; the click handler takes the first one that
        /// contains the pointer.
        /// </summary>
        private readonly List<CellHit> hits = new();
        private readonly List<decimal> supports = new();
        private readonly List<decimal> resistances = new();
        /// <summary>
        /// Starting square size; it matches the item preselected in the sizes box.
        /// </summary>
        private int matrixSize = 17;
        private decimal unit = 1m;
        private string company = "";
        private string symbol = "";
        private string hover = "";
        private string report = "";
        private readonly List<ProfitLevel> profitLevels = new();
        private readonly List<ProfitLevel> displayedProfitLevels = new();
        private readonly Label[] angleTargetCards = new Label[3];
        private string targetReport = "";
        private string previousProfitKey = "";
        private int evaluatedProfitVersion = -1;
        private readonly Color ink = Color.FromArgb(32, 49, 70);
        private readonly Color blue = Color.FromArgb(35, 96, 165);
        private System.ComponentModel.IContainer components = null;

        public GA()
        {
            InitializeComponent();
            Text = "مستكشف السوق | مربعات جان";
            BackColor = Color.FromArgb(7, 18, 37); ForeColor = Color.WhiteSmoke;
            Font = new Font("Tahoma", 10, FontStyle.Bold); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            MinimumSize = new Size(1000, 740); Size = new Size(1380, 880); WindowState = FormWindowState.Maximized;
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; StartPosition = FormStartPosition.CenterScreen;
            // The symbol list loads on Shown rather than here, so the window is on screen before
            // the async query runs. On close, generation is incremented and the reload timer is
            // stopped and disposed before the tooltip is released.
            BuildUI(); Shown += async (s, e) => await LoadSymbols(); FormClosed += (s, e) => { generation++; priceReloadTimer?.Stop(); priceReloadTimer?.Dispose(); tips.Dispose(); };
        }

        /// <summary>
        /// Makes a flat, borderless, auto-sized action button. Buttons placed in the sidebar before
        /// the restyling loop are later fixed at 245 by 28 pixels.
        /// </summary>
        private Button ActionButton(string text, EventHandler handler)
        {
            Button b = new Button { Text = text, AutoSize = true, Height = 36, BackColor = blue, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Padding = new Padding(9, 3, 9, 3), Margin = new Padding(4) };
            b.FlatAppearance.BorderSize = 0; b.Click += handler; return b;
        }

        /// <summary>
        /// Makes a docked, centred label that ends in an ellipsis when its text overflows. These
        /// labels are used for the target cards and the target rows.
        /// </summary>
        private static Label TargetLabel(Color background, Color foreground)
        {
            return new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = background, ForeColor = foreground, AutoEllipsis = true, Margin = new Padding(2), Padding = new Padding(2), RightToLeft = RightToLeft.Yes };
        }

        private Label Caption(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(7, 12, 4, 4) };

        private void BuildUI()
        {
            // The first two rows are zero pixels high, so the heading and anything else there
            // stays collapsed. Row 2 holds the body and row 3 the 32 pixel status bar.
            TableLayoutPanel page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(2) };
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            page.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

            heading = new Label { Dock = DockStyle.Fill, Text = "مستكشف السوق   |   مربعات جان", Font = new Font("Tahoma", 17, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            page.Controls.Add(heading, 0, 0);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = true };
            symbols = new ComboBox { Width = 255, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(4, 8, 4, 4) };
            symbolSearch = new TextBox { Width = 245, PlaceholderText = "اكتب رمز الشركة أو اسمها" };
            symbolSearchCount = new Label { AutoSize = true, MaximumSize = new Size(245, 0), ForeColor = Color.Silver, Text = "" };
            symbolSearch.TextChanged += (s, e) => FilterSymbols();
            // Enter selects the first match if nothing is selected yet, then moves focus to the
            // list. Setting the index raises SelectedIndexChanged, which loads that symbol.
            // SuppressKeyPress keeps the Enter key from going on to the text box.
            symbolSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && symbols.Items.Count > 0) { e.Handled = true; e.SuppressKeyPress = true; if (symbols.SelectedIndex < 0) symbols.SelectedIndex = 0; symbols.Focus(); } };
            // Defaults to the calendar date at UTC plus three hours, not the machine's local date.
            priceDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd", Width = 245, MinDate = new DateTime(1800,1,1), MaxDate=new DateTime(2200,12,31), Value=DateTime.UtcNow.AddHours(3).Date };
            priceKind = new ComboBox { Width = 245, DropDownStyle = ComboBoxStyle.DropDownList };
            priceKind.Items.AddRange(new object[] { "تلقائي: الحالي اليوم / الأعلى تاريخيًا", "أعلى الجلسة", "الإغلاق / آخر سعر", "افتتاح الجلسة", "أدنى الجلسة" });
            priceKind.SelectedIndex = 0; sessionPrices = new Label { AutoSize = true, MaximumSize = new Size(245, 0), ForeColor=Color.LightSkyBlue };
            // The binding check stops a symbol reload when the list is changed from code rather
            // than by the user.
            symbols.DropDownWidth = 330; symbols.SelectedIndexChanged += async (s, e) => { if (!binding) await LoadSelected(); };
            sizes = new ComboBox { Width = 68, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(4, 8, 4, 4) };
            // Items are boxed from PriceSquareSizes, and the handler unboxes them with an int
            // cast. Preselecting 17 therefore works only if 17 is one of those sizes.
            sizes.Items.AddRange(PriceSquareSizes.Cast<object>().ToArray());
            sizes.SelectedItem = 17;
            sizes.SelectedIndexChanged += (s, e) => { if (binding || sizes.SelectedItem == null) return; matrixSize = (int)sizes.SelectedItem; Recalculate(); };
            automaticSquare = new CheckBox { Text = "حجم المربع حسب السعر", Checked = true, AutoSize = true };
            // The size box starts disabled because automatic sizing starts checked. Unticking
            // automatic sizing enables it.
            sizes.Enabled = false;
            automaticSquare.CheckedChanged += (s, e) => { sizes.Enabled = !automaticSquare.Checked; Recalculate(); };
            automaticUnit = new CheckBox { Text = "مقياس تلقائي", Checked = true, AutoSize = true, Margin = new Padding(8, 10, 4, 4) };
            // Manual unit value, limited to 0.0001 through 100,000,000 with four decimals. It
            // stays disabled while automatic scaling is checked.
            unitInput = new NumericUpDown { Minimum = .0001m, Maximum = 100000000m, DecimalPlaces = 4, Increment = .01m, Value = 1m, Width = 120, Enabled=false, Margin = new Padding(4, 8, 4, 4) };
            automaticUnit.CheckedChanged += (s, e) => { unitInput.Enabled = !automaticUnit.Checked; Recalculate(); };
            unitInput.ValueChanged += (s, e) => { if (!binding) Recalculate(); };
            // Profit-taking alert margin in percent, from 0 to 5 in steps of 0.05. It has no
            // binding guard, so every change calls Recalculate.
            profitTolerance = new NumericUpDown { Minimum = 0m, Maximum = 5m, Value = .25m, DecimalPlaces = 2, Increment = .05m, Width = 120 };
            profitTolerance.ValueChanged += (s, e) => Recalculate();
            refresh = ActionButton("تحديث", async (s, e) => await LoadSelected());
            save = ActionButton("حفظ كصورة", (s, e) => SaveImage());
            top.Controls.AddRange(new Control[] {
                Caption("بحث بالرمز أو الاسم"), symbolSearch,symbolSearchCount,Caption("السهم — الرمز / الشركة"),symbols,ActionButton("فرص مضاربة الزوايا",(s,e)=>OpenRecentAngleScanner()),Caption("تاريخ جلسة السعر"),priceDate,Caption("سعر المقارنة مع الزوايا"),priceKind,sessionPrices,automaticSquare,Caption("حجم المربع"),sizes,automaticUnit,Caption("قيمة الوحدة"),unitInput,Caption("هامش تنبيه جني الأرباح %"),profitTolerance,refresh,save,ActionButton("شرح الاستخدام",(s,e)=>ShowHelp()) });
            showRings = new CheckBox { Text = "دائرة الزوايا", Checked = true, AutoSize = true };
            showTriangle = new CheckBox { Text = "مثلث 120°", Checked = true, AutoSize = true };
            showSquare = new CheckBox { Text = "مربع 90°", AutoSize = true };
            // Cumulative rotation in degrees, limited to ±36000, which is 100 full turns either
            // way. Each change recomputes the rotation date.
            angleInput = new NumericUpDown { Minimum = -36000, Maximum = 36000, DecimalPlaces = 2, Increment = 1, Value = 0, Width = 120 };
            foreach (CheckBox option in new[] { showRings, showTriangle, showSquare }) option.CheckedChanged += (s,e)=>canvas.Invalidate();
            angleInput.ValueChanged += (s,e)=>SyncDateFromAngle();
            top.Controls.AddRange(new Control[] { showRings, showTriangle, showSquare,Caption("الدوران التراكمي ° — 360° = سنة"),angleInput,ActionButton("داكن / فاتح",(s,e)=>{darkDrawing=!darkDrawing;canvas.Invalidate();}),ActionButton("تكبير الرسم",(s,e)=>OpenDrawing()) });
            // The start date allows a narrower range (1900 to 2099) than the two date pickers
            // around it (1800 to 2200).
            cycleStart = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd", Width = 245, MinDate=new DateTime(1900,1,1), MaxDate=new DateTime(2099,12,31), Value=DateTime.UtcNow.AddHours(3).Date };
            cycleDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd", Width = 245, MinDate=new DateTime(1800,1,1), MaxDate=new DateTime(2200,12,31), Value=DateTime.UtcNow.AddHours(3).Date };
            cycleInfo = new Label { AutoSize = true, MaximumSize = new Size(245, 0) };
            // These handlers are attached before the price-date sync at the end of BuildUI. A
            // rotation-date change therefore updates the angle first and only then queues the
            // price reload.
            cycleStart.ValueChanged += (s,e)=>SyncDateFromAngle();cycleDate.ValueChanged += (s,e)=>SyncAngleFromDate();
            // The year buttons step the angle by exactly one full turn through SetCycleAngle.
            top.Controls.AddRange(new Control[] { Caption("تاريخ البداية — زاوية صفر"),cycleStart,Caption("التاريخ عند الدوران"),cycleDate,cycleInfo,ActionButton("سنة تالية +360°",(s,e)=>SetCycleAngle(angleInput.Value+360)),ActionButton("سنة سابقة −360°",(s,e)=>SetCycleAngle(angleInput.Value-360)) });

            // Column 0 is the fixed 345 pixel sidebar. Column 1, which holds the panel named left,
            // takes the rest of the width.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, RightToLeft=RightToLeft.No, Margin = Padding.Empty };
            masterBody = body;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 345));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            summary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            canvas = new GannCanvas { Dock = DockStyle.Fill, BackColor = Paper };
            // Painting goes through PaintViewport, which draws into the client rectangle. For that
            // reason every mouse handler maps the pointer with ToDrawing before hit-testing.
            canvas.Paint += (s, e) => canvas.PaintViewport(e.Graphics, g => DrawMatrix(g, canvas.ClientRectangle, true));
            canvas.MouseMove += CanvasMove;
            canvas.MouseDown += (s,e)=>
            {
                // Dragging can start only with the left button, with the ring shown and with data
                // ready.
                if (e.Button!=MouseButtons.Left || !showRings.Checked || !ready) return;
                PointF p=canvas.ToDrawing(e.Location);
                // The ring radius is 0.38 of the smaller canvas side, and only a band from 0.76 to
                // 1.13 of that radius grabs the ring. For a 600 by 500 canvas, r = 190, so presses
                // between about 144 and 215 pixels from the centre start a rotation.
                double dx=p.X-canvas.ClientSize.Width/2.0,dy=p.Y-canvas.ClientSize.Height/2.0,radius=Math.Min(canvas.Width,canvas.Height)*.38,distance=Math.Sqrt(dx*dx+dy*dy);
                if (distance<radius*.76 || distance>radius*1.13) return;
                // Capturing the mouse keeps move and up events coming when the pointer leaves the
                // canvas. The stored pointer angle is the reference point for measuring the drag.
                rotating=true;previousPointerAngle=PointerAngle(e.Location);canvas.Capture=true;canvas.Cursor=Cursors.Hand;
            };
            canvas.MouseUp += (s,e)=>{rotating=false;canvas.Capture=false;canvas.Cursor=Cursors.Default;};
            // If capture is lost without a mouse-up, rotating is cleared here, so the drag does
            // not stay active.
            canvas.MouseCaptureChanged += (s,e)=>{if(!canvas.Capture)rotating=false;};
            canvas.MouseLeave += (s, e) => { tips.SetToolTip(canvas, ""); hover = ""; };
            // A click on a cell sets the selected value, updates the description and repaints to
            // show the selection. Clicks outside every cell, or before data is ready, do nothing.
            canvas.MouseClick += (s, e) => { if (e.Button!=MouseButtons.Left)return; CellHit cell = hits.FirstOrDefault(h => h.Rect.Contains(canvas.ToDrawing(e.Location))); if (cell == null || !ready) return; selectedValue = cell.Value; selectedLabel.Text = CellDescription(cell.Value); canvas.Invalidate(); };
            selectedLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "انقر على أي مربع لعرض قيمته والمسافة عن السعر" };
            profitAlert = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleCenter, RightToLeft=RightToLeft.Yes, BackColor=Color.FromArgb(255,247,230), ForeColor=Color.DarkRed, Font=new Font("Tahoma",10,FontStyle.Bold), Padding=new Padding(4) };
            // Three equal columns hold three angle target cards on row 0. The upside, downside and
            // breakout rows each span all three columns.
            TableLayoutPanel targets = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, RightToLeft=RightToLeft.Yes, Padding=new Padding(3), Margin=Padding.Empty };
            for (int i = 0; i < 3; i++) targets.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
            targets.RowStyles.Add(new RowStyle(SizeType.Absolute,34));
            targets.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
            targets.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
            targets.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            for (int i=0;i<3;i++){angleTargetCards[i]=TargetLabel(Color.MistyRose,Color.DarkRed);targets.Controls.Add(angleTargetCards[i],i,0);}
            upsideTargets = TargetLabel(Color.FromArgb(229,246,236),Color.DarkGreen);
            downsideTargets = TargetLabel(Color.FromArgb(255,235,235),Color.DarkRed);
            breakoutStatus = TargetLabel(Color.FromArgb(235,241,249),ink);
            targets.Controls.Add(upsideTargets,0,1);targets.SetColumnSpan(upsideTargets,3);
            targets.Controls.Add(downsideTargets,0,2);targets.SetColumnSpan(downsideTargets,3);
            targets.Controls.Add(breakoutStatus,0,3);targets.SetColumnSpan(breakoutStatus,3);
            // The targets panel sits in a zero-height row and is also hidden, so it takes no
            // space.
            left.Controls.Add(summary, 0, 0);left.Controls.Add(profitAlert,0,1);left.Controls.Add(targets,0,2);targets.Visible=false; left.Controls.Add(canvas, 0, 3); left.Controls.Add(selectedLabel, 0, 4);
            body.Controls.Add(left, 1, 0);
            TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, RightToLeft=RightToLeft.Yes, Padding = new Padding(3) };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 24));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 24));
            levelsGrid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ColumnHeadersVisible = true, ColumnHeadersHeight = 40, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing };
            levelsGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(224,234,245);
            levelsGrid.ColumnHeadersDefaultCellStyle.ForeColor = ink;
            levelsGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(209,226,246);
            levelsGrid.DefaultCellStyle.SelectionForeColor = ink;
            // With wrapping on and rows auto-sized to all cells, long level descriptions grow
            // their rows instead of being cut off.
            levelsGrid.RowTemplate.Height=48; levelsGrid.DefaultCellStyle.WrapMode=DataGridViewTriState.True; levelsGrid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells;
            levelsGrid.Columns.Add("kind", "المستوى"); levelsGrid.Columns.Add("price", "السعر"); levelsGrid.Columns.Add("distance", "المسافة %");
            // Sorting is turned off so rows stay in the order they were added.
            levelsGrid.Columns[0].FillWeight=150;levelsGrid.Columns[1].FillWeight=85;levelsGrid.Columns[2].FillWeight=65;foreach(DataGridViewColumn column in levelsGrid.Columns) column.SortMode=DataGridViewColumnSortMode.NotSortable;
            // Only rows whose Tag holds a decimal price can be selected. The header, at index −1,
            // is ignored.
            levelsGrid.CellClick += (s, e) => { if (e.RowIndex < 0 || levelsGrid.Rows[e.RowIndex].Tag is not decimal value) return; selectedValue = value; selectedLabel.Text = CellDescription(value); canvas.Invalidate(); };
            analysis = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, ForeColor = ink, BorderStyle = BorderStyle.None, Margin = new Padding(0, 12, 0, 0), Font = new Font("Tahoma", 10.5f, FontStyle.Bold) };
            // The sidebar panel is switched here to a single top-down column that does not wrap,
            // replacing the wrapping set when it was created.
            top.FlowDirection=FlowDirection.TopDown;top.WrapContents=false;top.RightToLeft=RightToLeft.Yes;
            // This pass restyles only the controls already in the sidebar. Controls added later by
            // BuildCelestialUI are not changed by it.
            foreach(Control c in top.Controls){c.Margin=new Padding(2);c.Font=new Font("Tahoma",9,FontStyle.Bold);if(c is Button){c.AutoSize=false;c.Width=245;c.Height=28;}}
            right.Controls.Add(top,0,0);right.Controls.Add(levelsGrid, 0, 1); right.Controls.Add(analysis, 0, 2); body.Controls.Add(right, 0, 0);
            page.Controls.Add(body, 0, 2);
            status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "جار تحميل قائمة الأسهم...", Font = new Font("Tahoma", 9) };
            page.Controls.Add(status, 0, 3);
            // The page panel is brought to the front so it sits above any other control on the
            // form.
            Controls.Add(page); page.BringToFront();
            BuildCelestialUI(right,top);
            OrganizeAnalysisSidebar(top);
            ApplyMasterPalette(this);
            priceReloadTimer=new System.Windows.Forms.Timer{Interval=400};
            // The tick stops the timer before awaiting the load, so one firing leads to one reload
            // instead of a reload every 400 ms.
            priceReloadTimer.Tick+=async(s,e)=>{priceReloadTimer.Stop();await LoadSelected();};
            // A user change to the price date is passed to the rotation date. That change's own
            // handlers then update the angle and queue the price reload.
            priceDate.ValueChanged+=(s,e)=>{if(!syncingPriceDate)cycleDate.Value=priceDate.Value.Date;};
            // The flag stops the price-date handler from writing back to the rotation date while
            // it is being matched. The finally block clears the flag even if the assignment
            // throws. Both pickers share the 1800 to 2200 range, so either value always fits the
            // other.
            cycleDate.ValueChanged+=(s,e)=>{syncingPriceDate=true;try{priceDate.Value=cycleDate.Value.Date;}finally{syncingPriceDate=false;}QueuePriceReload();};
            priceKind.SelectedIndexChanged+=(s,e)=>QueuePriceReload();
            // The empty state and the first angle-to-date sync run last, after every handler has
            // been attached.
            ClearData("اختر سهما لعرض المربع", false);
            SyncDateFromAngle();
        }
    }
}
