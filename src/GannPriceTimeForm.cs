/*
 * Builds a maximized Windows Forms screen for one market symbol. It reads a reference price for a
 * chosen session and places price levels and theoretical dates for 120°, 240° and 360° on a Gann
 * wheel, on a level-and-date projection, or on a chart of archived closes. Symbol loading, quote
 * refreshes and angle analysis each call MarketDataApi asynchronously. Quote results are checked
 * against quoteGeneration and a busy/pending pair, and analysis results against requestVersion, so
 * data for an outdated selection is dropped. AnalyzeAsync fills grid rows whose AngleReview tags
 * feed the cards and the drawings. RefreshQuoteAsync sets livePrice, which UpdateNearby turns into
 * nearby support and resistance levels, while three timers debounce analysis, poll quotes and
 * blink the live-price cell.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public sealed class GannPriceTimeForm : Form
    {
        /// <summary>
        /// AngleColor maps 120° to Accent, 240° to Blue and any other angle to Gold. Accent also
        /// marks rises and supports, while the system Salmon colour marks falls and resistances.
        /// </summary>
        private static readonly Color Surface = Color.FromArgb(7, 18, 37);
        private static readonly Color Ink = Color.FromArgb(234, 240, 248);
        private static readonly Color Accent = Color.FromArgb(0, 235, 205);
        private static readonly Color Gold = Color.FromArgb(245, 190, 83);
        private static readonly Color Blue = Color.FromArgb(102, 169, 255);

        /// <summary>
        /// Result of the last history analysis for the selected symbol. RenderFibonacci reads its
        /// monthly levels and range from it, and it is null until a refresh succeeds or after
        /// ClearQuote.
        /// </summary>
        private MarketHistoricalAnalysisEngine.Result visualAnalysis;
        /// <summary>
        /// Grid row picked by double-click; the closes chart (mode 2) draws the archived sessions
        /// around its session.
        /// </summary>
        private AngleReview activeReview;
        /// <summary>
        /// Price read for the anchor session by AnalyzeAsync. Null means there is no current
        /// analysis, and each drawing and nearby-level step tests it before using priceSquare.
        /// </summary>
        private decimal? referencePrice;
        /// <summary>
        /// Integer matrix and decimal step used as a pair: a cell's price is matrix[row, column] *
        /// step, both in the tooltip and in the wheel grid.
        /// </summary>
        private (int[,], decimal) priceSquare;
        /// <summary>
        /// Incremented by ClearReview. AnalyzeAsync keeps the value it started with and abandons
        /// its work after any await once the two differ.
        /// </summary>
        private int requestVersion;
        /// <summary>
        /// History candles cached per symbol for one minute, so the five-second quote poll does not
        /// reload the archive on every tick.
        /// </summary>
        private List<MarketHistoricalAnalysisEngine.Candle> cachedHistory;
        private DateTime historyFetchedUtc;
        private string cachedHistorySymbol;
        /// <summary>
        /// Symbol id asked for through MasterSelect that the list cannot select yet; FilterSymbols
        /// selects it and clears this field once the filtered list contains it.
        /// </summary>
        private string masterPendingSymbol;
        /// <summary>
        /// Last positive LAST value from the quote endpoint. It drives the nearby levels, the cell
        /// highlights, the Fibonacci colours and the price badge.
        /// </summary>
        private decimal? livePrice;
        /// <summary>
        /// quoteBusy allows only one refresh in flight; quotePending records that another refresh
        /// was asked for meanwhile, so exactly one follow-up runs after it.
        /// </summary>
        private bool quoteBusy;
        private bool glow;
        private bool quotePending;
        /// <summary>
        /// Incremented by ClearQuote; a refresh compares it with the value it captured and throws
        /// away its results when the symbol changed in between.
        /// </summary>
        private int quoteGeneration;
        /// <summary>
        /// Wheel offset in screen pixels. DrawGannWheel applies it before scaling, so a drag moves
        /// the drawing by exactly the mouse distance at any zoom.
        /// </summary>
        private PointF pan;
        private Point dragOrigin;
        private bool dragging;
        /// <summary>
        /// Unzoomed rectangle of the price matrix, recorded on each wheel paint; the mouse-move
        /// tooltip hit-tests against it.
        /// </summary>
        private RectangleF matrixBounds;

        private readonly TextBox search = new TextBox { Width = 105, PlaceholderText = "الرمز أو الاسم" };
        private readonly ComboBox symbols = new ComboBox { Width = 235, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox priceField = new ComboBox { Width = 135, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly DateTimePicker anchor = new DateTimePicker { Width = 118, Format = DateTimePickerFormat.Short };
        private readonly DateTimePicker reviewThrough = new DateTimePicker { Width = 118, Format = DateTimePickerFormat.Short };
        private readonly Button run = new Button { Text = "احسب الزوايا", AutoSize = true, Enabled = false };
        private readonly Label status = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
        /// <summary>
        /// Double-buffered canvas onto which all three chart modes are painted by DrawChart.
        /// </summary>
        private readonly Panel chart = new BufferedCanvas { Dock = DockStyle.Fill, BackColor = Surface, MinimumSize = new Size(0, 250) };
        /// <summary>
        /// Holds one row per angle, and each row's Tag is its AngleReview, which the cards, the
        /// double-click handler and the drawings read back.
        /// </summary>
        private readonly DataGridView rows = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = Surface
        };
        private readonly Label fiboTitle = new Label { Dock = DockStyle.Fill, Text = "الفيبوناتشي", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Gold, AutoEllipsis = true };
        /// <summary>
        /// Eleven slots, one per Fibonacci ratio, indexed like the FibonacciMonthly array of the
        /// analysis result.
        /// </summary>
        private readonly Label[] fiboPrices = new Label[11];
        private readonly Panel[] fiboTiles = new Panel[11];
        private Stock[] stocks = Array.Empty<Stock>();
        private SessionClose[] history = Array.Empty<SessionClose>();
        private readonly ComboBox chartMode = new ComboBox { Width = 155, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox polygons = new CheckBox { Text = "الأشكال الهندسية", AutoSize = true, Checked = true };
        /// <summary>
        /// Debounce timer: ScheduleAnalysis restarts it on every input change, so a burst of edits
        /// less than 300 ms apart leads to one AnalyzeAsync call.
        /// </summary>
        private readonly System.Windows.Forms.Timer analyzeTimer = new System.Windows.Forms.Timer { Interval = 300 };
        private readonly Label[] quoteLabels = new Label[7];
        private readonly Label levelPanel = new Label { Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label quoteStatus = new Label { AutoSize = true, ForeColor = Color.Silver };
        /// <summary>
        /// Five-second quote poll; a tick does nothing while the form is hidden or the auto-refresh
        /// box is cleared.
        /// </summary>
        private readonly System.Windows.Forms.Timer liveTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        private readonly Label smartReading = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = Gold, Font = new Font("Tahoma", 10f, FontStyle.Bold) };
        /// <summary>
        /// Flips glow twice a second, so the live-price cell alternates between two opacities.
        /// </summary>
        private readonly System.Windows.Forms.Timer glowTimer = new System.Windows.Forms.Timer { Interval = 500 };
        /// <summary>
        /// Up to three angle levels above and three below the live price, as (angle, price) pairs
        /// built by UpdateNearby.
        /// </summary>
        private (int, decimal)[] nearby = Array.Empty<(int, decimal)>();
        private readonly CheckBox showLive = new CheckBox { Text = "إضاءة السعر والمستويات", Checked = true, AutoSize = true };
        private readonly CheckBox autoLive = new CheckBox { Text = "تحديث كل 5 ثوانٍ", Checked = true, AutoSize = true };
        private readonly Label[] targetCards = new Label[3];
        private readonly Label[] targetDates = new Label[3];
        private readonly Label stockHeading = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        private readonly Label currentValue = new Label { Dock = DockStyle.Fill, Text = "—", ForeColor = Gold, Font = new Font("Tahoma", 25f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label adviceValue = new Label { Dock = DockStyle.Fill, Text = "—", ForeColor = Accent, TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true };
        private readonly Label resistanceValue = new Label { Dock = DockStyle.Fill, Text = "—", ForeColor = Color.Salmon, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label supportValue = new Label { Dock = DockStyle.Fill, Text = "—", ForeColor = Accent, TextAlign = ContentAlignment.MiddleCenter };
        private readonly CheckBox showGrid = new CheckBox { Text = "مربع التسعة", Checked = true, AutoSize = true };
        private readonly CheckBox showSquare = new CheckBox { Text = "المربع 90°", Checked = true, AutoSize = true };
        private readonly CheckBox showPentagon = new CheckBox { Text = "الخماسي 72°", AutoSize = true };
        private readonly CheckBox showHexagon = new CheckBox { Text = "السداسي 60°", AutoSize = true };
        private readonly CheckBox showRays = new CheckBox { Text = "محاور الزوايا", Checked = true, AutoSize = true };
        private readonly Label zoomLabel = new Label { Text = "100%", AutoSize = true, ForeColor = Accent };
        private readonly ToolTip wheelTip = new ToolTip();
        /// <summary>
        /// Wheel scale factor, kept within 0.65 to 3.5 by SetZoom.
        /// </summary>
        private float zoom = 1f;

        /// <summary>
        /// Returns the pending id first, so callers see a requested symbol even before the list has
        /// loaded or been filtered to it.
        /// </summary>
        internal string MasterSymbol => masterPendingSymbol ?? (symbols.SelectedItem as Stock)?.Id;

        /// <summary>
        /// Lets other code drive the selection. An empty id, or the id already selected, only
        /// clears a pending request. Otherwise the id is parked. Before the symbols load it waits
        /// for FilterSymbols. An unknown id is dropped. A known id is reached by clearing the
        /// search box, whose TextChanged handler refilters, or by refiltering directly when the box
        /// is already empty.
        /// </summary>
        internal void MasterSelect(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || (symbols.SelectedItem as Stock)?.Id == id)
            {
                masterPendingSymbol = null;
                return;
            }

            masterPendingSymbol = id;
            if (stocks.Length == 0)
                return;
            if (!stocks.Any(x => x.Id == id))
                masterPendingSymbol = null;
            else if (search.Text.Length > 0)
                search.Text = "";
            else
                FilterSymbols();
        }

        /// <summary>
        /// Builds the whole layout in code and then wires the events. Work that needs data starts
        /// only in the Shown handler, after the symbols are loaded.
        /// </summary>
        public GannPriceTimeForm()
        {
            Text = "مستكشف جان الشامل | دائرة السعر والزمن";
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1200, 780);
            MinimumSize = new Size(980, 680);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = false;
            BackColor = Color.FromArgb(3, 10, 25);
            ForeColor = Ink;
            Font = new Font("Tahoma", 10f);

            // Today's date on a fixed UTC+3 clock, used as the latest allowed value so neither
            // picker can select a future session.
            DateTime today = DateTime.UtcNow.AddHours(3).Date;
            anchor.MaxDate = reviewThrough.MaxDate = today;
            anchor.Value = reviewThrough.Value = today;
            // Item order must match the field array in AnalyzeAsync: index 0 is LAST, 1 HIGH, 2
            // LOW and 3 OPEN_Price.
            priceField.Items.AddRange(new object[] { "الإغلاق / آخر سعر", "أعلى الجلسة", "أدنى الجلسة", "الافتتاح" });
            priceField.SelectedIndex = 0;

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 5, 0, 5)
            };
            toolbar.Controls.AddRange(new Control[] { search, symbols, FieldLabel("جلسة المرجع"), anchor, priceField, FieldLabel("مراجعة حتى"), reviewThrough, run });

            rows.EnableHeadersVisualStyles = false;
            rows.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(38, 53, 73);
            rows.ColumnHeadersDefaultCellStyle.ForeColor = Ink;
            rows.ColumnHeadersHeight = 36;
            rows.RowTemplate.Height = 34;
            rows.DefaultCellStyle.BackColor = Surface;
            rows.DefaultCellStyle.ForeColor = Ink;
            rows.DefaultCellStyle.SelectionBackColor = Color.FromArgb(42, 77, 100);
            // Sorting is disabled so the rows stay in angle order 120, 240, 360, which UpdateCards
            // relies on when it copies rows 0 to 2 into the three cards.
            foreach (string title in new[] { "الزاوية", "مستوى السعر", "التاريخ النظري", "جلسة المراجعة", "إغلاق الجلسة", "فرق الإغلاق" })
                rows.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = title, SortMode = DataGridViewColumnSortMode.NotSortable });

            // Index 0 is the wheel, 1 the projection and 2 the closes chart; DrawChart, the mouse
            // handlers and the glow timer test these indexes.
            chartMode.Items.AddRange(new object[] { "دائرة جان", "مخطط السعر والزمن", "شارت الإغلاقات" });
            chartMode.SelectedIndex = 0;
            var modeBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            modeBar.Controls.AddRange(new Control[] { chartMode, polygons, showGrid, showSquare, showPentagon, showHexagon, showRays, zoomLabel });
            toolbar.Controls.Add(modeBar);
            // Wheel-only options are enabled only in mode 0. Any mode change also resets zoom and
            // pan, so each view starts at 100% and centred.
            chartMode.SelectedIndexChanged += (_, _) =>
            {
                foreach (CheckBox option in new[] { polygons, showGrid, showSquare, showPentagon, showHexagon, showRays })
                    option.Enabled = chartMode.SelectedIndex == 0;
                ResetView();
                chart.Invalidate();
            };
            foreach (CheckBox option in new[] { polygons, showGrid, showSquare, showPentagon, showHexagon, showRays })
                option.CheckedChanged += (_, _) => chart.Invalidate();

            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Tahoma", 9f, FontStyle.Regular);
            MinimumSize = new Size(1000, 700);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                Padding = new Padding(12, 4, 12, 6),
                BackColor = this.BackColor,
                RightToLeft = RightToLeft.No
            };
            // Layout rows are the title, the quote strip, the angle cards, the toolbar and then
            // the fill row for the body. Rows 5 and 6 start at zero height and are given heights
            // further down when the status line and the reading label are added.
            foreach (int height in new[] { 38, 68, 80, 84 })
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.Controls.Add(new Label
            {
                Text = "دائرة جان والسعر والزمن",
                Dock = DockStyle.Fill,
                ForeColor = Accent,
                Font = new Font("Tahoma", 15f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            }, 0, 0);

            var quoteRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, RightToLeft = RightToLeft.No };
            quoteRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            string[] captions = { "النصيحة", "الأعلى", "الافتتاح", "السيولة اليومية التقديرية", "آخر سعر / إغلاق", "الأدنى" };
            // order[column] picks which quoteLabels entry each column shows, and captions[column]
            // has to describe that entry. For example, column 4 shows quoteLabels[0], the last
            // price, and column 3 shows quoteLabels[5], the flow value. quoteLabels[4] is not in
            // this strip; it goes to the side panel.
            int[] order = { 6, 2, 1, 5, 0, 3 };
            // Seven labels are created: 0 last price, 1 open, 2 high, 3 low, 4 change percent, 5
            // flow and 6 advice, matching the writes in RefreshQuoteAsync.
            for (int index = 0; index < 7; index++)
            {
                quoteLabels[index] = new Label
                {
                    Text = "—",
                    Dock = DockStyle.Fill,
                    ForeColor = Ink,
                    Font = new Font("Tahoma", 11f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter,
                    AutoEllipsis = true
                };
            }
            for (int column = 0; column < 6; column++)
            {
                quoteRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666f));
                Panel frame = FramedPanel(Color.FromArgb(27, 57, 83));
                var cell = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = Padding.Empty };
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                cell.RowStyles.Add(new RowStyle(SizeType.Absolute, 22f));
                cell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                cell.Controls.Add(Caption(captions[column], Color.Silver), 0, 0);
                cell.Controls.Add(quoteLabels[order[column]], 0, 1);
                frame.Controls.Add(cell);
                quoteRow.Controls.Add(frame, column, 0);
            }
            quoteLabels[6].ForeColor = Accent;
            quoteLabels[6].BorderStyle = BorderStyle.FixedSingle;
            adviceValue.BorderStyle = BorderStyle.FixedSingle;
            layout.Controls.Add(quoteRow, 0, 1);
            // The side panel mirrors the last price and the advice through these handlers, so code
            // only writes to quoteLabels.
            quoteLabels[0].TextChanged += (_, _) => currentValue.Text = quoteLabels[0].Text;
            quoteLabels[6].TextChanged += (_, _) => adviceValue.Text = quoteLabels[6].Text;

            var cards = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, RightToLeft = RightToLeft.No };
            cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            for (int index = 0; index < 3; index++)
            {
                cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
                // Cards are built for 120°, 240° and 360°, in the same order as the grid rows that
                // UpdateCards copies into them.
                int angle = (index + 1) * 120;
                Panel frame = FramedPanel(AngleColor(angle));
                var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, RightToLeft = RightToLeft.No };
                card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
                card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
                card.RowStyles.Add(new RowStyle(SizeType.Absolute, 27f));
                card.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                card.Controls.Add(new Label
                {
                    Text = angle + "°",
                    ForeColor = AngleColor(angle),
                    Dock = DockStyle.Fill,
                    Font = new Font("Tahoma", 14f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                }, 0, 0);
                targetCards[index] = new Label
                {
                    Text = "—",
                    ForeColor = Ink,
                    Dock = DockStyle.Fill,
                    Font = new Font("Tahoma", 21f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                targetDates[index] = Caption("التاريخ النظري", Color.Silver);
                card.Controls.Add(targetCards[index], 0, 1);
                card.Controls.Add(targetDates[index], 1, 0);
                card.SetRowSpan(targetDates[index], 2);
                frame.Controls.Add(card);
                cards.Controls.Add(frame, index, 0);
            }
            layout.Controls.Add(cards, 0, 2);

            toolbar.AutoSize = false;
            toolbar.AutoScroll = true;
            toolbar.WrapContents = true;
            toolbar.BackColor = Surface;
            search.Width = 135;
            search.PlaceholderText = "ابحث بالرمز أو الاسم";
            symbols.Width = 245;
            layout.Controls.Add(toolbar, 0, 3);
            foreach (Control control in toolbar.Controls)
                StyleInput(control);

            // The body has a fixed 220-px side panel, the chart in the middle and a fixed 240-px
            // Fibonacci column, plus a 150-px second row where the grid spans all three columns.
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, RightToLeft = RightToLeft.No, Margin = Padding.Empty };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            Panel sidePanel = FramedPanel(Color.FromArgb(25, 54, 80));
            var side = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 10, ColumnCount = 1, Padding = new Padding(8), RightToLeft = RightToLeft.Yes };
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            foreach (int height in new[] { 40, 36, 24, 48, 24 })
                side.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            side.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            side.Controls.Add(stockHeading, 0, 0);
            side.Controls.Add(adviceValue, 0, 1);
            side.Controls.Add(Caption("السعر الحالي", Color.Silver), 0, 2);
            side.Controls.Add(currentValue, 0, 3);
            side.Controls.Add(Caption("المقاومات", Color.Salmon), 0, 4);
            side.Controls.Add(resistanceValue, 0, 5);
            side.Controls.Add(Caption("الدعوم", Accent), 0, 6);
            side.Controls.Add(supportValue, 0, 7);
            Button saveButton = ToolButton("حفظ الرسم PNG", SaveDrawing);
            saveButton.Dock = DockStyle.Fill;
            side.Controls.Add(saveButton, 0, 8);
            // The change-percent label sits at the bottom of the side panel. RefreshQuoteAsync
            // colours it together with the last price.
            side.Controls.Add(quoteLabels[4], 0, 9);
            sidePanel.Controls.Add(side);
            body.Controls.Add(sidePanel, 0, 0);

            chart.BackColor = this.BackColor;
            chart.Margin = new Padding(3);
            body.Controls.Add(chart, 1, 0);
            body.Controls.Add(BuildFibonacciPanel(), 2, 0);
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 150f));
            body.Controls.Add(rows, 0, 1);
            body.SetColumnSpan(rows, 3);
            // Double-clicking a row opens the closes chart for that angle. Header clicks report
            // RowIndex -1 and are ignored.
            rows.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && rows.Rows[e.RowIndex].Tag is AngleReview review) { activeReview = review; chartMode.SelectedIndex = 2; chart.Invalidate(); } };
            toolbar.Controls.Remove(run);

            quoteStatus.AutoSize = false;
            quoteStatus.Dock = DockStyle.Fill;
            quoteStatus.Font = new Font("Tahoma", 8f);
            layout.Controls.Add(quoteStatus, 0, 5);
            // Gives the status row and the reading row their heights now that their controls are
            // placed.
            layout.RowStyles[5].Height = 25f;
            layout.Controls.Add(body, 0, 4);
            layout.RowStyles[6].Height = 44f;
            layout.Controls.Add(smartReading, 0, 6);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RightToLeft = RightToLeft.No };
            footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185f));
            status.Font = new Font("Tahoma", 8f);
            status.ForeColor = Color.Silver;
            footer.Controls.Add(status, 0, 0);
            showLive.Text = "إضاءة المستويات";
            autoLive.Text = "تحديث 5 ثوانٍ";
            footer.Controls.Add(showLive, 1, 0);
            footer.Controls.Add(autoLive, 2, 0);
            layout.Controls.Add(footer, 0, 7);
            Controls.Add(layout);

            showLive.CheckedChanged += (_, _) => chart.Invalidate();
            // Polling is skipped while the form is hidden or the option is off. A tick that
            // arrives during a running refresh is merged into one follow-up by RefreshQuoteAsync.
            liveTimer.Tick += async (_, _) =>
            {
                if (Visible && autoLive.Checked)
                    await RefreshQuoteAsync();
            };
            // The flag flips even when nothing is repainted, so blinking resumes as soon as the
            // wheel is shown again with a live price.
            glowTimer.Tick += (_, _) =>
            {
                glow = !glow;
                if (livePrice.HasValue && showLive.Checked && chartMode.SelectedIndex == 0)
                    chart.Invalidate();
            };
            // Mouse-wheel messages go to the focused control, so the canvas takes focus when the
            // pointer enters it.
            chart.MouseEnter += (_, _) => chart.Focus();
            // Each notch scales by 1.15 or by its inverse. From 100%, nine notches up give about
            // 351.8%, clamped to 350%; four notches down give about 57.2%, clamped to 65%.
            chart.MouseWheel += (_, e) =>
            {
                if (chartMode.SelectedIndex == 0)
                    SetZoom(zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f));
            };
            // Dragging starts only with the left button on the wheel view. Mouse capture keeps
            // MouseMove and MouseUp arriving while the pointer is outside the canvas.
            chart.MouseDown += (_, e) =>
            {
                if (e.Button == MouseButtons.Left && chartMode.SelectedIndex == 0)
                {
                    dragging = true;
                    dragOrigin = e.Location;
                    chart.Capture = true;
                    chart.Cursor = Cursors.Hand;
                }
            };
            chart.MouseUp += (_, _) =>
            {
                dragging = false;
                chart.Capture = false;
                chart.Cursor = Cursors.Default;
            };
            // Ends the drag when capture is lost without a MouseUp, so the hand cursor and the
            // drag state do not stick.
            chart.MouseCaptureChanged += (_, _) =>
            {
                if (!chart.Capture)
                {
                    dragging = false;
                    chart.Cursor = Cursors.Default;
                }
            };
            chart.MouseMove += (_, e) =>
            {
                if (dragging)
                {
                    // Adds the movement since the last event and then moves the origin forward, so
                    // each pixel of movement is counted once.
                    pan.X += e.X - dragOrigin.X;
                    pan.Y += e.Y - dragOrigin.Y;
                    dragOrigin = e.Location;
                    chart.Invalidate();
                    return;
                }

                string tip = "";
                if (referencePrice.HasValue && chartMode.SelectedIndex == 0 && showGrid.Checked &&
                    priceSquare.Item1 != null && matrixBounds.Width > 0f)
                {
                    // Inverts the wheel transform (translate by centre plus pan, scale by zoom,
                    // translate back). With an 800-px-wide canvas, zoom 2 and no pan, mouse x =
                    // 500 maps to (500 − 400) / 2 + 400 = 450 in matrix coordinates.
                    float centerX = chart.Width / 2f;
                    float centerY = chart.Height / 2f;
                    var point = new PointF((e.X - centerX - pan.X) / zoom + centerX, (e.Y - centerY - pan.Y) / zoom + centerY);
                    if (matrixBounds.Contains(point))
                    {
                        int size = priceSquare.Item1.GetLength(0);
                        // The cell index is the fraction of the way across the matrix times its
                        // size. A point exactly on the right or bottom edge would give size, so
                        // the index is clamped to size − 1.
                        int cellColumn = Math.Min(size - 1, (int)((point.X - matrixBounds.Left) / matrixBounds.Width * size));
                        int cellRow = Math.Min(size - 1, (int)((point.Y - matrixBounds.Top) / matrixBounds.Height * size));
                        tip = $"السعر: {priceSquare.Item1[cellRow, cellColumn] * priceSquare.Item2:0.####}";
                    }
                }
                // Sets the tooltip only when its text changes, instead of resetting it on every
                // mouse move.
                if (wheelTip.GetToolTip(chart) != tip)
                    wheelTip.SetToolTip(chart, tip);
            };
            // Disposes the timers and the shared tooltip when the form closes, so no further ticks
            // reach the closed window.
            FormClosed += (_, _) =>
            {
                liveTimer.Dispose();
                glowTimer.Dispose();
                analyzeTimer.Dispose();
                wheelTip.Dispose();
                rows.Dispose();
            };
            // Symbols are loaded before the timers start, so the first tick and the first refresh
            // have a selection to work with.
            Shown += async (_, _) =>
            {
                await LoadSymbolsAsync();
                if (IsDisposed)
                    return;
                liveTimer.Start();
                glowTimer.Start();
                await RefreshQuoteAsync();
            };
            // One-shot timer: it is stopped at once so that the next tick does not start the
            // analysis again while a slow one is still running.
            analyzeTimer.Tick += async (_, _) =>
            {
                analyzeTimer.Stop();
                if (IsDisposed)
                    return;
                await AnalyzeAsync();
            };
            search.TextChanged += (_, _) => FilterSymbols();
            // A new symbol first voids the old quote (ClearQuote bumps quoteGeneration) and resets
            // the view. It then schedules the analysis and fetches the new quote.
            symbols.SelectedIndexChanged += async (_, _) =>
            {
                ClearQuote();
                ResetView();
                ScheduleAnalysis();
                await RefreshQuoteAsync();
            };
            anchor.ValueChanged += (_, _) => ScheduleAnalysis();
            reviewThrough.ValueChanged += (_, _) => ScheduleAnalysis();
            priceField.SelectedIndexChanged += (_, _) => ScheduleAnalysis();
            run.Click += async (_, _) => await AnalyzeAsync();
            chart.RightToLeft = RightToLeft.No;
            chart.Paint += DrawChart;
            chart.Resize += (_, _) => chart.Invalidate();
        }

        /// <summary>
        /// Formats with two to four decimals, so 12.5 becomes "12.50" and 12.34567 becomes
        /// "12.3457"; null becomes a dash.
        /// </summary>
        private static string Num(decimal? value) => value?.ToString("0.00##") ?? "—";

        /// <summary>
        /// Returns null when the column is missing or holds DBNull, so optional fields such as
        /// Advice can be probed without throwing.
        /// </summary>
        private static string ReadText(DataRow row, string field) =>
            row.Table.Columns.Contains(field) && row[field] != DBNull.Value ? Convert.ToString(row[field]) : null;

        /// <summary>
        /// Parses with the current culture; a missing or unparsable value becomes null instead of
        /// raising an error.
        /// </summary>
        private static decimal? ReadNumber(DataRow row, string field) =>
            decimal.TryParse(ReadText(row, field), out decimal value) ? value : null;

        /// <summary>
        /// Resets every quote-derived display. It increments quoteGeneration first, so a refresh
        /// still in flight for the previous symbol discards its results.
        /// </summary>
        private void ClearQuote()
        {
            quoteGeneration++;
            livePrice = null;
            visualAnalysis = null;
            RenderFibonacci();
            foreach (Label label in quoteLabels)
            {
                if (label != null)
                {
                    label.Text = "—";
                    label.ForeColor = Ink;
                }
            }
            quoteStatus.Text = "بانتظار تحديث السهم";
            UpdateNearby();
        }

        /// <summary>
        /// Loads the quote, the session date and, when the cache is stale, the history for the
        /// selected symbol. It then runs the history engine and fills the quote strip, the
        /// Fibonacci column and the nearby levels. If a refresh is already running, the call only
        /// sets quotePending.
        /// </summary>
        private async Task RefreshQuoteAsync()
        {
            if (IsDisposed || symbols.SelectedItem is not Stock stock)
                return;
            if (quoteBusy)
            {
                quotePending = true;
                return;
            }

            quoteBusy = true;
            // Captured before any await; every later check compares it with quoteGeneration so
            // results for a symbol that is no longer selected are dropped.
            int generation = quoteGeneration;
            try
            {
                try
                {
                    // Today's date on the same UTC+3 clock, taken before the awaits; the status
                    // line later flags a session date that differs from it.
                    DateTime day = DateTime.UtcNow.AddHours(3).Date;
                    using DataTable data = await MarketDataApi.ReadTableAsync(
                        "api/visual/quote?symbol=" + Uri.EscapeDataString(stock.Id), CancellationToken.None);
                    using DataTable dates = await MarketDataApi.ReadTableAsync(
                        "api/visual/session?symbol=" + Uri.EscapeDataString(stock.Id), CancellationToken.None);
                    if (IsDisposed || generation != quoteGeneration)
                        return;

                    // The quote must be exactly one row. A missing table or any other row count
                    // clears every quote-derived display.
                    if (data == null || data.Rows.Count != 1)
                    {
                        livePrice = null;
                        visualAnalysis = null;
                        RenderFibonacci();
                        foreach (Label label in quoteLabels)
                            label.Text = "—";
                        quoteStatus.Text = "لا توجد بيانات للسهم";
                        UpdateNearby();
                        return;
                    }

                    // The session date comes from the first row of the session endpoint and is
                    // null when that table is missing or empty.
                    DateTime? sessionDate = dates == null || dates.Rows.Count <= 0 ? null : DateOf(dates.Rows[0]);
                    MarketHistoricalAnalysisEngine.Result analysis = null;
                    bool historyFailed = false;
                    try
                    {
                        // Reloads history when nothing is cached, when the symbol changed, or when
                        // the cached copy is at least one minute old.
                        if (cachedHistory == null || cachedHistorySymbol != stock.Id ||
                            DateTime.UtcNow - historyFetchedUtc >= TimeSpan.FromMinutes(1))
                        {
                            using DataTable archive = await MarketDataApi.ReadTableAsync(
                                "api/visual/history?symbol=" + Uri.EscapeDataString(stock.Id), CancellationToken.None);
                            if (IsDisposed || generation != quoteGeneration)
                                return;

                            var candles = new List<MarketHistoricalAnalysisEngine.Candle>();
                            if (archive != null)
                            {
                                using DataTableReader reader = archive.CreateDataReader();
                                while (reader.Read())
                                {
                                    // A row needs at least six fields, and none of the first six
                                    // may be DBNull; their order is date, open, high, low, close,
                                    // volume.
                                    if (reader.FieldCount < 6 || Enumerable.Range(0, 6).Any(reader.IsDBNull))
                                        continue;
                                    candles.Add(new MarketHistoricalAnalysisEngine.Candle
                                    {
                                        Date = Convert.ToDateTime(reader.GetValue(0)),
                                        Open = reader.GetDecimal(1),
                                        High = reader.GetDecimal(2),
                                        Low = reader.GetDecimal(3),
                                        Close = reader.GetDecimal(4),
                                        Volume = reader.GetDecimal(5)
                                    });
                                }
                            }
                            // A missing archive is thrown into the surrounding catch, which sets
                            // historyFailed instead of failing the whole quote update.
                            if (archive == null)
                                throw new InvalidOperationException("History unavailable");
                            cachedHistory = candles;
                            cachedHistorySymbol = stock.Id;
                            historyFetchedUtc = DateTime.UtcNow;
                        }

                        // The engine works on a copy, so the background calculation does not share
                        // the cached list.
                        var snapshot = cachedHistory.ToList();
                        DataRow quote = data.Rows[0];
                        decimal? open = ReadNumber(quote, "OPEN_Price");
                        decimal? high = ReadNumber(quote, "HIGH");
                        decimal? low = ReadNumber(quote, "LOW");
                        decimal? close = ReadNumber(quote, "LAST");
                        decimal? volume = ReadNumber(quote, "VOLUME");
                        MarketHistoricalAnalysisEngine.Candle live = null;
                        // A live candle is built only when the session date and all five quote
                        // numbers parse. ReadNumber, unlike ValueOf, also accepts zero here.
                        if (sessionDate.HasValue && open.HasValue && high.HasValue && low.HasValue && close.HasValue && volume.HasValue)
                        {
                            live = new MarketHistoricalAnalysisEngine.Candle
                            {
                                Date = sessionDate.Value,
                                Open = open.Value,
                                High = high.Value,
                                Low = low.Value,
                                Close = close.Value,
                                Volume = volume.Value
                            };
                        }
                        // The calculation runs on the thread pool, and the form's fields are
                        // touched again only after the await returns.
                        analysis = await Task.Run(() => MarketHistoricalAnalysisEngine.Calculate(snapshot, live));
                    }
                    catch (Exception)
                    {
                        historyFailed = true;
                    }

                    // A second staleness check, because the history load and the calculation both
                    // awaited.
                    if (IsDisposed || generation != quoteGeneration)
                        return;

                    visualAnalysis = analysis;
                    DataRow row = data.Rows[0];
                    // The labels use ValueOf, which turns zero or negative prices into null and
                    // therefore into a dash.
                    livePrice = ValueOf(row, "LAST");
                    decimal? sessionOpen = ValueOf(row, "OPEN_Price");
                    quoteLabels[0].Text = Num(livePrice);
                    quoteLabels[1].Text = Num(sessionOpen);
                    quoteLabels[2].Text = Num(ValueOf(row, "HIGH"));
                    quoteLabels[3].Text = Num(ValueOf(row, "LOW"));
                    // Percent change from the session open: a last price of 10.5 and an open of 10
                    // give (1.05 − 1) × 100 = 5, shown as +5.00%. The sign sets the colour of both
                    // the last price and the change.
                    decimal? change = livePrice.HasValue && sessionOpen.HasValue && sessionOpen.Value > 0
                        ? (livePrice.Value / sessionOpen.Value - 1) * 100
                        : null;
                    quoteLabels[4].Text = change.HasValue ? change.Value.ToString("+0.00;-0.00;0.00") + "%" : "—";
                    quoteLabels[0].ForeColor = quoteLabels[4].ForeColor =
                        change.HasValue ? (change.Value >= 0 ? Accent : Color.Salmon) : Ink;

                    decimal? flow = analysis?.DailyFlow;
                    string advice = ReadText(row, "Advice");
                    quoteLabels[5].Text = flow.HasValue ? flow.Value.ToString("N2") : "غير متاحة";
                    // Flow is coloured by its sign and shown in silver when the engine gave no
                    // value.
                    quoteLabels[5].ForeColor = flow.HasValue ? (flow >= 0 ? Accent : Color.Salmon) : Color.Silver;
                    quoteLabels[6].Text = string.IsNullOrWhiteSpace(advice) ? "غير متاحة" : advice;
                    wheelTip.SetToolTip(quoteLabels[5], flow.HasValue
                        ? "تدفق يومي تقديري من نفس محرك المحلل الذكي (Chaikin)، وليس صافي تنفيذ فعلي"
                        : "لم تتوفر بيانات المحرك لحساب التدفق");
                    wheelTip.SetToolTip(quoteLabels[6], string.IsNullOrWhiteSpace(advice)
                        ? "الخادم لم يُرجع النصيحة Advice لهذه الجلسة"
                        : advice);
                    quoteStatus.Text = "جلسة " + (sessionDate.HasValue ? FormatDate(sessionDate.Value) : "غير مؤكدة") +
                        " | تحديث " + DateTime.UtcNow.AddHours(3).ToString("HH:mm:ss") +
                        (historyFailed ? " | تعذر حساب السيولة والفيبو" : " | السيولة تقديرية من المحلل الذكي");
                    // A null session date also differs from today's date, so it gets the same
                    // warning.
                    if (sessionDate != day)
                        quoteStatus.Text += " | ليست جلسة اليوم";
                    RenderFibonacci();
                    UpdateNearby();
                }
                catch (Exception)
                {
                    // On failure, clears the displays only if this refresh is still current, so an
                    // error from an old symbol does not blank the new one.
                    if (!IsDisposed && generation == quoteGeneration)
                    {
                        quoteStatus.Text = "تعذر التحديث — البيانات السابقة غير حديثة";
                        foreach (Label label in quoteLabels)
                            label.Text = "—";
                        livePrice = null;
                        visualAnalysis = null;
                        RenderFibonacci();
                        UpdateNearby();
                    }
                }
            }
            finally
            {
                // Runs on every exit, early returns included. A refresh requested while this one
                // was busy is started now without being awaited, and it reads whatever symbol is
                // selected at that moment.
                quoteBusy = false;
                if (quotePending && !IsDisposed)
                {
                    quotePending = false;
                    _ = RefreshQuoteAsync();
                }
            }
        }

        /// <summary>
        /// Rebuilds nearby from priceSquare and livePrice, then updates the text panels, the
        /// side-panel resistance and support lists, the heading and the smart reading, and
        /// repaints. It is called after every change to either input.
        /// </summary>
        private void UpdateNearby()
        {
            nearby = Array.Empty<(int, decimal)>();
            if (livePrice is decimal price && referencePrice.HasValue && priceSquare.Item1 != null)
            {
                var levels = GA.GetNearbyPriceTimeLevels(priceSquare.Item1, priceSquare.Item2);
                // Keeps the three nearest levels strictly above and the three nearest strictly
                // below. With price 10 and levels 9, 9.5, 10, 10.5, 11, 11.5, 12, it keeps 10.5,
                // 11, 11.5 and then 9.5, 9; the level equal to the price is left out.
                nearby = levels.Where(x => x.Item2 > price).OrderBy(x => x.Item2).Take(3)
                    .Concat(levels.Where(x => x.Item2 < price).OrderByDescending(x => x.Item2).Take(3))
                    .ToArray();

                string Describe(bool above) => string.Join("  |  ", nearby
                    .Where(x => above ? x.Item2 > price : x.Item2 < price)
                    .Select(x => $"{x.Item2:0.####} ({x.Item1}°)"));

                string upper = Describe(true);
                string lower = Describe(false);
                levelPanel.Text = "المقاومات: " + (upper.Length == 0 ? "خارج النطاق" : upper) +
                    "\nالدعوم: " + (lower.Length == 0 ? "خارج النطاق" : lower);
            }
            else
            {
                levelPanel.Text = "المقاومات والدعوم — احسب المرجع وانتظر سعر اليوم";
            }

            // The side lists reuse nearby, so they list at most three prices on each side, in the
            // order they were collected.
            resistanceValue.Text = livePrice is decimal resistanceBase
                ? string.Join(Environment.NewLine, nearby.Where(x => x.Item2 > resistanceBase).Select(x => x.Item2.ToString("0.00##")))
                : "—";
            supportValue.Text = livePrice is decimal supportBase
                ? string.Join(Environment.NewLine, nearby.Where(x => x.Item2 < supportBase).Select(x => x.Item2.ToString("0.00##")))
                : "—";
            stockHeading.Text = symbols.SelectedItem is Stock stock ? stock.Display : "اختر السهم";

            if (livePrice is decimal current && referencePrice.HasValue)
            {
                var above = nearby.Where(x => x.Item2 > current).OrderBy(x => x.Item2).ToArray();
                smartReading.Text = above.Length == 0
                    ? "لا توجد مقاومة زاوية أعلى السعر ضمن المربع الحالي."
                    : $"أقرب زاوية أعلى السعر: {above[0].Item1}° عند {above[0].Item2:0.00} | المسافة {(above[0].Item2 - current) / current * 100:0.00}% | راقب تأكيد الإغلاق والسيولة؛ ليس هدفاً مضموناً.";
                // Turns Salmon when the nearest resistance is within 1%: a price of 10 and a level
                // of 10.08 give 0.8%. livePrice only holds positive values from ValueOf, so the
                // division is defined.
                smartReading.ForeColor = above.Length != 0 && (above[0].Item2 - current) / current <= 0.01m
                    ? Color.Salmon
                    : Gold;
            }
            else
            {
                smartReading.Text = "بانتظار السعر والمرجع المؤكد.";
            }
            chart.Invalidate();
        }

        private static Color AngleColor(int angle) => angle switch
        {
            120 => Accent,
            240 => Blue,
            _ => Gold
        };

        /// <summary>
        /// Flat button that runs the given action on click; used for the PNG export.
        /// </summary>
        private Button ToolButton(string text, Action action)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(39, 53, 72),
                ForeColor = Ink,
                Cursor = Cursors.Hand,
                Height = 32
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => action();
            return button;
        }

        /// <summary>
        /// Clamps, updates the percent label and repaints; the wheel handler and ResetView both go
        /// through here.
        /// </summary>
        private void SetZoom(float value)
        {
            zoom = Math.Clamp(value, 0.65f, 3.5f);
            zoomLabel.Text = $"{zoom * 100f:0}%";
            chart.Invalidate();
        }

        /// <summary>
        /// Returns the wheel to the centre at 100%.
        /// </summary>
        private void ResetView()
        {
            pan = PointF.Empty;
            SetZoom(1f);
        }

        /// <summary>
        /// Copies the level and theory date of grid rows 0 to 2 into the three angle cards, and
        /// shows dashes for any card without a row.
        /// </summary>
        private void UpdateCards()
        {
            for (int index = 0; index < 3; index++)
            {
                if (targetCards[index] == null)
                    continue;
                var review = index < rows.Rows.Count ? rows.Rows[index].Tag as AngleReview : null;
                targetCards[index].Text = review?.Level?.ToString("0.00##") ?? "—";
                targetDates[index].Text = review == null
                    ? "التاريخ النظري\n—".Replace("\n", Environment.NewLine)
                    : "التاريخ النظري" + Environment.NewLine + FormatDate(review.Theory);
            }
        }

        /// <summary>
        /// Builds the Fibonacci column: a title, eleven ratio tiles and a colour legend. Each price
        /// label and tile is stored under its ratio index for RenderFibonacci.
        /// </summary>
        private Control BuildFibonacciPanel()
        {
            Panel frame = FramedPanel(Color.FromArgb(26, 85, 103));
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            layout.Controls.Add(fiboTitle, 0, 0);

            var levels = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 11, Margin = Padding.Empty };
            levels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            string[] ratios = { "0%", "14.6%", "23.6%", "38.2%", "50%", "61.8%", "76.4%", "78.6%", "88.6%", "100%", "127.2%" };
            for (int row = 0; row < 11; row++)
            {
                levels.RowStyles.Add(new RowStyle(SizeType.Percent, 9.090909f));
                // Rows are filled top-down from the highest ratio, so row 0 holds index 10
                // (127.2%) and row 10 holds index 0 (0%).
                int index = 10 - row;
                Panel tile = FramedPanel(Color.FromArgb(24, 51, 70));
                tile.Margin = new Padding(3, 1, 3, 1);
                var content = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    RightToLeft = RightToLeft.No,
                    Margin = Padding.Empty
                };
                content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
                content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
                content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                content.Controls.Add(Caption(ratios[index], Color.Silver), 0, 0);
                fiboPrices[index] = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "—",
                    ForeColor = Ink,
                    Font = new Font("Tahoma", 11f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                content.Controls.Add(fiboPrices[index], 1, 0);
                tile.Controls.Add(content);
                fiboTiles[index] = tile;
                levels.Controls.Add(tile, 0, row);
            }
            layout.Controls.Add(levels, 0, 1);
            layout.Controls.Add(Caption("أخضر: أسفل السعر | أحمر: أعلاه", Color.Silver), 0, 2);
            frame.Controls.Add(layout);
            return frame;
        }

        /// <summary>
        /// Writes the analysis's eleven monthly levels into the tiles. Each level is coloured by
        /// where it lies relative to the live price, and the two levels closest on either side of
        /// the price are shaded.
        /// </summary>
        private void RenderFibonacci()
        {
            decimal?[] levels = visualAnalysis?.FibonacciMonthly;
            fiboTitle.Text = "الفيبوناتشي" + Environment.NewLine + (visualAnalysis?.MonthlyRange ?? "بانتظار البيانات");
            decimal[] known = levels == null
                ? Array.Empty<decimal>()
                : levels.Where(x => x.HasValue).Select(x => x.Value).ToArray();
            // Finds the nearest level at or below and the nearest at or above the live price. A
            // level equal to the price counts as both, and either value is null when no level lies
            // on that side.
            decimal? below = livePrice.HasValue
                ? known.Where(x => x <= livePrice.Value).OrderByDescending(x => x).Select(x => (decimal?)x).FirstOrDefault()
                : null;
            decimal? above = livePrice.HasValue
                ? known.Where(x => x >= livePrice.Value).OrderBy(x => x).Select(x => (decimal?)x).FirstOrDefault()
                : null;

            for (int index = 0; index < 11; index++)
            {
                if (fiboPrices[index] == null)
                    continue;
                // A missing level array, or one shorter than eleven entries, leaves the extra
                // tiles showing a dash.
                decimal? level = levels == null || index >= levels.Length ? null : levels[index];
                fiboPrices[index].Text = Num(level);
                fiboPrices[index].ForeColor = level.HasValue && livePrice.HasValue
                    ? (level == livePrice ? Gold : level < livePrice ? Accent : Color.Salmon)
                    : Ink;
                fiboTiles[index].BackColor = level.HasValue && (level == below || level == above)
                    ? Color.FromArgb(28, 55, 79)
                    : Surface;
            }
        }

        private static Panel FramedPanel(Color border)
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = Surface, Margin = new Padding(4), Padding = new Padding(2) };
            panel.Paint += (_, e) =>
            {
                using var pen = new Pen(border);
                // Draws the border one pixel inside the edge; Math.Max keeps the size non-negative
                // while the panel is collapsed.
                e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, panel.Width - 1), Math.Max(0, panel.Height - 1));
            };
            return panel;
        }

        private static Label Caption(string text, Color color) => new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            ForeColor = color,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Tahoma", 9f),
            AutoEllipsis = true
        };

        /// <summary>
        /// Applies the dark input colours to text boxes and combo boxes; other controls only get
        /// the ink colour.
        /// </summary>
        private static void StyleInput(Control control)
        {
            control.ForeColor = Ink;
            if (control is TextBox || control is ComboBox)
                control.BackColor = Color.FromArgb(13, 30, 48);
            if (control is ComboBox combo)
                combo.FlatStyle = FlatStyle.Flat;
        }

        /// <summary>
        /// Asks for a file name based on the selected symbol id and saves the canvas as a PNG. A
        /// failure to create or write the image is shown in a message box instead of propagating.
        /// </summary>
        private void SaveDrawing()
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                FileName = "Gann-" + (symbols.SelectedItem is Stock stock ? stock.Id : "Chart") + ".png"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            try
            {
                using var image = new Bitmap(chart.Width, chart.Height);
                // Renders the canvas as currently painted, at its on-screen size, with the wheel's
                // zoom and pan.
                chart.DrawToBitmap(image, chart.ClientRectangle);
                image.Save(dialog.FileName, ImageFormat.Png);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "تعذر حفظ الرسم: " + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static Label FieldLabel(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(4, 8, 4, 0) };

        /// <summary>
        /// Reads the symbol list once from the API and hands it to FilterSymbols; an error is shown
        /// in the status line only if the form still exists.
        /// </summary>
        private async Task LoadSymbolsAsync()
        {
            status.Text = "جارٍ تحميل رموز السوق…";
            try
            {
                using DataTable table = await MarketDataApi.ReadTableAsync("api/gann/symbols", CancellationToken.None);
                if (IsDisposed)
                    return;
                // Each row needs ID and NAME columns. A null table gives an empty list, which
                // FilterSymbols then reports as no match.
                stocks = table?.Rows.Cast<DataRow>()
                    .Select(row => new Stock(Convert.ToString(row["ID"]), Convert.ToString(row["NAME"])))
                    .ToArray() ?? Array.Empty<Stock>();
                FilterSymbols();
            }
            catch (Exception error)
            {
                if (!IsDisposed)
                    status.Text = "تعذر تحميل الرموز. " + error.Message;
            }
        }

        /// <summary>
        /// Refilters the symbol list by the search text and reselects the pending or current symbol
        /// when it is still listed. It then schedules a new analysis, which also clears the
        /// previous one.
        /// </summary>
        private void FilterSymbols()
        {
            // Folds any Unicode decimal digit to its ASCII digit, so a digit from another script,
            // such as U+0663, is searched as '3'.
            string query = string.Concat(search.Text.Trim().Select(c =>
            {
                int digit = CharUnicodeInfo.GetDecimalDigitValue(c);
                return digit < 0 ? c : (char)('0' + digit);
            }));
            symbols.DisplayMember = "Display";
            // Captured before the data source is replaced, because rebinding changes the
            // selection.
            string keep = masterPendingSymbol ?? MasterSymbol;
            // Matches the query anywhere in "id — name", ignoring case, so an empty query lists
            // every symbol.
            Stock[] matches = stocks.Where(stock => stock.Display.Contains(query, StringComparison.OrdinalIgnoreCase)).ToArray();
            symbols.DataSource = matches;
            int index = Array.FindIndex(matches, x => x.Id == keep);
            if (index >= 0)
            {
                symbols.SelectedIndex = index;
                masterPendingSymbol = null;
            }
            ScheduleAnalysis();
        }

        /// <summary>
        /// Restarts the debounce and clears the current review right away, so stale angles are
        /// never shown while new inputs wait. The analysis is queued only when a symbol is
        /// selected.
        /// </summary>
        private void ScheduleAnalysis()
        {
            analyzeTimer.Stop();
            ClearReview();
            // Switching back to the wheel raises the mode handler when another mode was shown,
            // which also resets zoom and pan.
            chartMode.SelectedIndex = 0;
            if (symbols.SelectedItem is Stock)
                analyzeTimer.Start();
        }

        /// <summary>
        /// Invalidates any analysis in flight by incrementing requestVersion, then empties the
        /// grid, the history, the reference and the cards. The run button is enabled only when a
        /// symbol is selected.
        /// </summary>
        private void ClearReview()
        {
            requestVersion++;
            rows.Rows.Clear();
            history = Array.Empty<SessionClose>();
            activeReview = null;
            referencePrice = null;
            UpdateNearby();
            UpdateCards();
            chart.Invalidate();
            run.Enabled = symbols.SelectedItem is Stock;
            status.Text = run.Enabled ? "جارٍ تجهيز دائرة السهم…" : "لا توجد رموز مطابقة.";
        }

        /// <summary>
        /// Reads the reference price for the anchor session and derives three theory dates. It
        /// scans archived sessions around each date up to the review end and writes one grid row
        /// per angle. Each await is followed by a version check so a newer request wins.
        /// </summary>
        private async Task AnalyzeAsync()
        {
            if (symbols.SelectedItem is not Stock stock)
                return;

            ClearReview();
            // Captured after this method's own ClearReview, so only a later clear or symbol change
            // makes the request stale.
            int version = requestVersion;
            DateTime start = anchor.Value.Date;
            DateTime end = reviewThrough.Value.Date;
            if (end < start)
            {
                status.Text = "تاريخ المراجعة يجب أن يكون في جلسة المرجع أو بعدها.";
                return;
            }

            // Maps the price-field choice to its column name; the order must follow the combo
            // items added in the constructor.
            string field = new[] { "LAST", "HIGH", "LOW", "OPEN_Price" }[priceField.SelectedIndex];
            run.Enabled = false;
            status.Text = "جارٍ تحميل المرجع والجلسات المؤرشفة…";
            try
            {
                using DataTable reference = await MarketDataApi.ReadTableAsync(
                    "api/gann/session?symbol=" + Uri.EscapeDataString(stock.Id) + "&date=" + FormatDate(start),
                    CancellationToken.None);
                if (IsDisposed || version != requestVersion)
                    return;
                // The reference has to be one row dated exactly on the anchor session, with a
                // positive value in the chosen field.
                if (reference == null || reference.Rows.Count != 1 || DateOf(reference.Rows[0]) != start ||
                    ValueOf(reference.Rows[0], field) is not decimal price)
                {
                    status.Text = "السعر المرجعي غير متاح. اختر جلسة تداول لها بيانات لهذا السهم.";
                    return;
                }

                priceSquare = GA.GetPriceTimeSquare(price);
                referencePrice = price;
                UpdateNearby();
                chart.Invalidate();

                var levels = GA.GetPriceTimeLevels(price);
                int[] angles = { 120, 240, 360 };
                // Number of days in the year following the anchor: 365, or 366 when that span
                // includes a leap day.
                int yearDays = (start.AddYears(1) - start).Days;
                // Each theory date is that year scaled by angle / 360 and rounded up. With 365
                // days, 120° gives ceil(121.67) = 122 days, 240° gives ceil(243.33) = 244 and 360°
                // gives 365; with 366 days they are 122, 244 and 366.
                DateTime[] theories = angles.Select(angle => start.AddDays(Math.Ceiling(yearDays * angle / 360d))).ToArray();
                bool complete = true;
                // The archive is scanned only when at least the first theory date falls on or
                // before the review end.
                if (theories[0] <= end)
                {
                    try
                    {
                        // Keyed and sorted by day, so overlapping scan windows overwrite a session
                        // instead of duplicating it, and history ends up in date order for the
                        // lookups and the closes chart.
                        var sessions = new SortedDictionary<DateTime, SessionClose>();
                        foreach (DateTime theory in theories.Where(date => date <= end))
                        {
                            // The scan date is 21 days after the theory, or the review end if that
                            // comes earlier.
                            DateTime until = theory.AddDays(21) < end ? theory.AddDays(21) : end;
                            using DataTable scan = await MarketDataApi.ReadTableAsync(
                                "api/gann/scan?date=" + FormatDate(until) + "&includeLive=false", CancellationToken.None);
                            if (IsDisposed || version != requestVersion)
                                return;
                            if (scan == null)
                            {
                                complete = false;
                                continue;
                            }

                            foreach (var group in scan.Rows.Cast<DataRow>()
                                .Where(row => Convert.ToString(row["ID"]) == stock.Id)
                                .GroupBy(DateOf))
                            {
                                // Keeps a day only inside [theory − 21 days, until], only when the
                                // symbol has exactly one row that day, and only with a positive
                                // LAST value.
                                if (group.Key is DateTime day && day >= theory.AddDays(-21) && day <= until &&
                                    group.Count() == 1 && ValueOf(group.First(), "LAST") is decimal close)
                                {
                                    sessions[day] = new SessionClose(day, close);
                                }
                            }
                        }
                        history = sessions.Values.ToArray();
                    }
                    catch (Exception)
                    {
                        if (IsDisposed || version != requestVersion)
                            return;
                        complete = false;
                    }
                }

                for (int index = 0; index < angles.Length; index++)
                {
                    int angle = angles[index];
                    DateTime theory = theories[index];
                    // Because history is sorted, this picks the earliest archived close from the
                    // theory date to 21 days later, never after the review end.
                    SessionClose session = history.FirstOrDefault(item =>
                        item.Day >= theory && item.Day <= end && item.Day <= theory.AddDays(21));
                    // levels is read by angle. A null level is shown as outside the square and
                    // leaves the difference column as a dash.
                    decimal? level = levels[angle];
                    int rowIndex = rows.Rows.Add(
                        angle + "°",
                        level?.ToString("0.####") ?? "خارج المربع",
                        FormatDate(theory),
                        session == null ? (theory > end ? "موعد قادم" : "لا توجد جلسة مؤرشفة") : FormatDate(session.Day),
                        session?.Close.ToString("0.####") ?? "—",
                        level.HasValue && session != null ? (session.Close - level.Value).ToString("+0.####;-0.####;0") : "—");
                    // The tag carries everything the cards and the drawings need, so they never
                    // have to parse the cell text.
                    rows.Rows[rowIndex].Tag = new AngleReview(angle, level, theory, session);
                    rows.Rows[rowIndex].Cells[0].Style.ForeColor = AngleColor(angle);
                    rows.Rows[rowIndex].Cells[1].Style.ForeColor = AngleColor(angle);
                    // The difference is green when the close is at or above the level and Salmon
                    // when it is below.
                    if (level.HasValue && session != null)
                        rows.Rows[rowIndex].Cells[5].Style.ForeColor = session.Close >= level.Value ? Accent : Color.Salmon;
                }

                priceSquare = GA.GetPriceTimeSquare(price);
                referencePrice = price;
                UpdateNearby();
                // Starting a quote refresh here updates the live price and the nearby highlights
                // against the new reference; it is not awaited.
                _ = RefreshQuoteAsync();
                UpdateCards();
                // Returns from the closes chart to the wheel, since the review shown there came
                // from the previous analysis.
                if (chartMode.SelectedIndex == 2)
                    chartMode.SelectedIndex = 0;
                rows.ClearSelection();
                status.Text = stock.Display + "  |  المرجع " + price.ToString("0.####") + "  |  " +
                    (complete
                        ? "دائرة جان | التواريخ نظرية | عجلة الماوس للتكبير والسحب للتحريك"
                        : "تعذر تحميل بعض بيانات الأرشيف.");
                chart.Invalidate();
            }
            catch (Exception error)
            {
                if (!IsDisposed && version == requestVersion)
                    status.Text = "تعذر إكمال التحليل. " + error.Message;
            }
            finally
            {
                // Re-enables the run button only for the current request; a newer request owns the
                // button otherwise.
                if (!IsDisposed && version == requestVersion)
                    run.Enabled = true;
            }
        }

        /// <summary>
        /// Parses SessionDate through its string form with the current culture and drops the time;
        /// an unparsable value gives null.
        /// </summary>
        private static DateTime? DateOf(DataRow row) =>
            DateTime.TryParse(Convert.ToString(row["SessionDate"]), out DateTime day) ? day.Date : null;

        /// <summary>
        /// Only positive numbers count as prices; zero, negative or unparsable values give null.
        /// </summary>
        private static decimal? ValueOf(DataRow row, string field) =>
            ReadNumber(row, field) is decimal value && value > 0 ? value : null;

        /// <summary>
        /// Invariant culture keeps the yyyy-MM-dd text the same for API query strings and for
        /// labels.
        /// </summary>
        private static string FormatDate(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Draws the reference as a dashed horizontal line and each angle as a dotted vertical line
        /// at its theory date, with a dot at its price level when it has one. The highlighted
        /// review is drawn in the accent colour.
        /// </summary>
        private void DrawProjection(Graphics graphics, Brush textBrush, Brush accentBrush)
        {
            if (referencePrice is not decimal reference)
            {
                graphics.DrawString("اختر السهم لعرض الرسم تلقائيًا.", Font, textBrush, 16f, 18f);
                return;
            }

            AngleReview[] reviews = rows.Rows.Cast<DataGridViewRow>().Select(row => (AngleReview)row.Tag).ToArray();
            decimal[] prices = reviews.Where(review => review.Level.HasValue).Select(review => review.Level.Value)
                .Append(reference).ToArray();
            decimal minimum = prices.Min();
            // The range is at least 0.01, so the scale stays defined when every level equals the
            // reference.
            decimal range = Math.Max(prices.Max() - minimum, 0.01m);
            int left = 80;
            int right = chart.Width - 80;
            int top = 53;
            int bottom = chart.Height - 48;
            if (right <= left || bottom <= top)
                return;

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.DrawString("مستويات جان وتواريخ المراجعة", Font, textBrush, 16f, 12f);
            using var referencePen = new Pen(Accent) { DashStyle = DashStyle.Dash };
            using var datePen = new Pen(Color.FromArgb(75, 94, 119)) { DashStyle = DashStyle.Dot };
            float referenceY = PriceY(reference);
            graphics.DrawLine(referencePen, left, referenceY, right, referenceY);
            graphics.DrawString(reference.ToString("0.####"), Font, accentBrush, 8f, referenceY - 9f);
            graphics.DrawString(FormatDate(anchor.Value), Font, textBrush, left - 40, bottom + 8);
            graphics.DrawString("المرجع", Font, accentBrush, left - 22, bottom + 25);
            // The horizontal axis runs from the anchor date to the last review's theory. With a
            // 365-day span, the 120° line at day 122 sits about 33% of the way across.
            double span = reviews.Length == 0 ? 1d : (reviews.Last().Theory - anchor.Value.Date).TotalDays;
            foreach (AngleReview review in reviews)
            {
                float x = left + (right - left) * (float)((review.Theory - anchor.Value.Date).TotalDays / span);
                bool active = review == activeReview;
                Brush brush = active ? accentBrush : textBrush;
                graphics.DrawLine(datePen, x, top, x, bottom);
                graphics.DrawString(FormatDate(review.Theory), Font, brush, x - 40f, bottom + 8);
                graphics.DrawString(review.Angle + "°", Font, brush, x - 15f, bottom + 25);
                if (review.Level is not decimal level)
                    continue;
                float y = PriceY(level);
                graphics.FillEllipse(active ? accentBrush : Brushes.Goldenrod, x - 5f, y - 5f, 10f, 10f);
                graphics.DrawString(level.ToString("0.####"), Font, brush, x + 8f, y - 17f);
            }

            // Adds 12% of the range as margin above and below: the minimum maps to 0.12 / 1.24,
            // about 9.7% above the bottom, and the maximum to about 90.3%.
            float PriceY(decimal value) =>
                bottom - (bottom - top) * (float)((value - minimum + range * 0.12m) / (range * 1.24m));
        }

        /// <summary>
        /// Draws the wheel inside a zoom-and-pan transform: the rings, degree ticks, the price
        /// matrix with its reference, review, live and nearby highlights, the angle rays, the
        /// optional polygons and the review markers. The live-price badge is drawn after the
        /// transform is restored.
        /// </summary>
        private void DrawGannWheel(Graphics graphics, Brush ink)
        {
            if (referencePrice is not decimal reference)
            {
                graphics.DrawString("اختر السهم لعرض دائرة جان تلقائيًا.", Font, ink, 16f, 18f);
                return;
            }

            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The radius leaves room for labels: a 900 × 600 canvas gives min(516, 800) / 2 = 258.
            // Below 55 px nothing is drawn.
            float radius = Math.Min(chart.Height - 84f, chart.Width - 100f) / 2f;
            if (radius < 55f)
                return;
            float cx = chart.Width / 2f;
            float cy = chart.Height / 2f;
            // Scales about the canvas centre and then offsets by pan; the mouse-move tooltip
            // inverts exactly this order.
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(cx + pan.X, cy + pan.Y);
            graphics.ScaleTransform(zoom, zoom);
            graphics.TranslateTransform(-cx, -cy);

            using var ringPen = new Pen(Color.FromArgb(11, 139, 185), 1.2f);
            using var gridPen = new Pen(Color.FromArgb(26, 85, 103));
            using var fill = new SolidBrush(Color.FromArgb(4, 15, 31));
            using var labelFont = new Font("Tahoma", 8f, FontStyle.Regular);
            using var cellFont = new Font("Tahoma", 7f, FontStyle.Bold);
            using var centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            graphics.FillEllipse(fill, cx - radius, cy - radius, radius * 2f, radius * 2f);
            foreach (float ratio in new[] { 0.8f, 0.89f, 1f })
            {
                float ring = radius * ratio;
                graphics.DrawEllipse(ringPen, cx - ring, cy - ring, ring * 2f, ring * 2f);
            }
            // Ticks every 5°; every 15° the tick is longer and drawn with the ring pen.
            for (int degree = 0; degree < 360; degree += 5)
            {
                bool major = degree % 15 == 0;
                graphics.DrawLine(major ? ringPen : gridPen, OnCircle(degree, radius * (major ? 0.9f : 0.96f)), OnCircle(degree, radius));
                // Skips the 0°, 120° and 240° labels, the positions where the 360°, 120° and 240°
                // review markers write their own labels further out.
                if (major && degree != 0 && degree != 120 && degree != 240)
                    graphics.DrawString(degree + "°", labelFont, ink, OnCircle(degree, radius + 17f), centered);
            }

            var (matrix, step) = priceSquare;
            int size = matrix.GetLength(0);
            // The matrix square is 1.39 times the radius across, split into size cells; a size of
            // 9 at radius 258 would give cells of about 39.8 px.
            float side = radius * 1.39f;
            float cell = side / size;
            float left = cx - side / 2f;
            float top = cy - side / 2f;
            // Recorded on every paint so the tooltip hit-test follows the current canvas size.
            matrixBounds = new RectangleF(left, top, side, side);
            AngleReview[] reviews = rows.Rows.Cast<DataGridViewRow>().Select(row => (AngleReview)row.Tag).ToArray();
            // Rounds the reference to the nearest grid step and keeps it inside the matrix. With
            // step 0.5 and reference 10.3, 20.6 rounds to 21, giving 10.5; a value past the last
            // cell clamps to size² × step.
            decimal referenceCell = Math.Clamp(Math.Round(reference / step, MidpointRounding.AwayFromZero), 1m, size * size) * step;

            if (showGrid.Checked)
            {
                using var background = new SolidBrush(Color.FromArgb(6, 27, 41));
                graphics.FillRectangle(background, matrixBounds);
                for (int rowIndex = 0; rowIndex < size; rowIndex++)
                {
                    for (int columnIndex = 0; columnIndex < size; columnIndex++)
                    {
                        decimal value = matrix[rowIndex, columnIndex] * step;
                        var box = new RectangleF(left + columnIndex * cell, top + rowIndex * cell, cell, cell);
                        AngleReview match = reviews.FirstOrDefault(r => r.Level == value);
                        // The live price is snapped to the grid in the same way, but a price
                        // outside 1 to size² steps marks no cell.
                        bool atPrice = showLive.Checked && livePrice is decimal live &&
                            live / step >= 1 && live / step <= size * size &&
                            value == Math.Round(live / step, MidpointRounding.AwayFromZero) * step;
                        bool resistance = showLive.Checked && livePrice.HasValue &&
                            nearby.Any(x => x.Item2 == value && x.Item2 > livePrice.Value);
                        bool support = showLive.Checked && livePrice.HasValue &&
                            nearby.Any(x => x.Item2 == value && x.Item2 < livePrice.Value);

                        if (match != null || value == referenceCell)
                        {
                            using var mark = new SolidBrush(Color.FromArgb(120, match != null ? AngleColor(match.Angle) : Color.White));
                            graphics.FillRectangle(mark, box);
                        }
                        // Highlights are layered over the review or reference fill. The live-price
                        // cell uses gold and alternates between two opacities as glow flips.
                        if (resistance | support | atPrice)
                        {
                            Color highlightColor = atPrice ? Gold : resistance ? Color.Salmon : Accent;
                            using var highlight = new SolidBrush(Color.FromArgb(atPrice ? (glow ? 235 : 160) : 110, highlightColor));
                            graphics.FillRectangle(highlight, box);
                            using var outline = new Pen(highlightColor, atPrice ? 2.5f : 1.3f);
                            graphics.DrawRectangle(outline, box.X, box.Y, box.Width, box.Height);
                        }
                        // Grid lines are drawn only when a cell is at least 4 screen pixels wide,
                        // and values only when it is at least 16 px wide, unless the cell is
                        // highlighted.
                        if (cell * zoom >= 4f)
                            graphics.DrawRectangle(gridPen, box.X, box.Y, box.Width, box.Height);
                        if (cell * zoom >= 16f | atPrice | resistance | support)
                        {
                            graphics.DrawString(value.ToString("0.####"), cellFont,
                                atPrice ? Brushes.Black : resistance ? Brushes.MistyRose : support ? Brushes.Honeydew : ink,
                                box, centered);
                        }
                    }
                }
            }

            if (showRays.Checked)
            {
                using var rayPen = new Pen(Color.FromArgb(150, 28, 170, 216), 1f);
                for (int degree = 0; degree < 360; degree += 45)
                    graphics.DrawLine(rayPen, new PointF(cx, cy), OnCircle(degree, radius * 0.98f));
            }

            // Vertices lie at 0.79 of the radius, just inside the inner ring. The four-sided shape
            // starting at 0° is drawn in every case, and the 45° start gives an axis-aligned
            // square.
            Polygon(4, 0d, Blue);
            if (polygons.Checked)
                Polygon(3, 0d, Accent);
            if (showSquare.Checked)
                Polygon(4, 45d, Gold);
            if (showPentagon.Checked)
                Polygon(5, 90d, Color.Orchid);
            if (showHexagon.Checked)
                Polygon(6, 0d, Gold);

            foreach (AngleReview review in reviews)
            {
                Color color = AngleColor(review.Angle);
                using var pen = new Pen(color, 2f);
                using var brush = new SolidBrush(color);
                PointF marker = OnCircle(review.Angle, radius);
                if (showRays.Checked)
                    graphics.DrawLine(pen, new PointF(cx, cy), OnCircle(review.Angle, radius * 0.8f));
                graphics.FillEllipse(brush, marker.X - 5f, marker.Y - 5f, 10f, 10f);
                graphics.DrawString(review.Angle + "°", labelFont, brush, OnCircle(review.Angle, radius + 30f), centered);
            }

            // Restoring first keeps the price badge fixed at the bottom centre of the canvas,
            // whatever the zoom and pan.
            graphics.Restore(state);
            if (livePrice is decimal price && showLive.Checked)
            {
                var badge = new RectangleF(chart.Width / 2f - 45f, chart.Height - 29, 90f, 25f);
                using var badgeBrush = new SolidBrush(Gold);
                graphics.FillRectangle(badgeBrush, badge);
                graphics.DrawString(price.ToString("0.00##"), labelFont, Brushes.Black, badge, centered);
            }

            // Angles run counter-clockwise from the right, with y subtracted because screen y
            // grows downwards; 90° lands directly above the centre.
            PointF OnCircle(double angle, float distance)
            {
                double radians = angle * Math.PI / 180d;
                return new PointF(cx + distance * (float)Math.Cos(radians), cy - distance * (float)Math.Sin(radians));
            }

            // Places count vertices evenly from the start angle; a start of 90° puts a pentagon's
            // apex at the top.
            void Polygon(int count, double start, Color color)
            {
                using var outline = new Pen(Color.FromArgb(220, color), 1.5f);
                graphics.DrawPolygon(outline, Enumerable.Range(0, count)
                    .Select(i => OnCircle(start + i * 360d / count, radius * 0.79f))
                    .ToArray());
            }
        }

        /// <summary>
        /// Paints the selected mode: the wheel, the projection, or the closes around the active
        /// review's session together with its level.
        /// </summary>
        private void DrawChart(object sender, PaintEventArgs e)
        {
            using var inkBrush = new SolidBrush(Ink);
            using var accentBrush = new SolidBrush(Accent);
            if (chartMode.SelectedIndex == 0)
            {
                DrawGannWheel(e.Graphics, inkBrush);
                return;
            }
            if (chartMode.SelectedIndex == 1)
            {
                DrawProjection(e.Graphics, inkBrush, accentBrush);
                return;
            }
            // The closes chart needs a review with an archived session; otherwise only a hint is
            // drawn.
            if (activeReview?.Session == null)
            {
                e.Graphics.DrawString("انقر مرتين على زاوية لها جلسة مؤرشفة لعرض الإغلاقات.", Font, inkBrush, 16f, 18f);
                return;
            }

            SessionClose session = activeReview.Session;
            // Takes the archived closes within 18 days on either side of the session. Since
            // history is sorted by day, the points run left to right in date order.
            SessionClose[] window = history.Where(item => Math.Abs((item.Day - session.Day).Days) <= 18).ToArray();
            List<decimal> prices = window.Select(item => item.Close).ToList();
            if (activeReview.Level is decimal level)
                prices.Add(level);
            decimal min = prices.Min();
            decimal max = prices.Max();
            decimal range = Math.Max(max - min, 0.01m);
            var plot = new Rectangle(64, 44, Math.Max(1, chart.Width - 130), Math.Max(1, chart.Height - 82));

            using var framePen = new Pen(Color.FromArgb(88, 108, 132));
            using var linePen = new Pen(Accent, 2f);
            using var levelPen = new Pen(Color.Goldenrod, 1f) { DashStyle = DashStyle.Dash };
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawRectangle(framePen, plot);
            e.Graphics.DrawString($"{activeReview.Angle}°   |   {FormatDate(session.Day)}   |   {session.Close:0.####}", Font, inkBrush, 16f, 14f);
            if (activeReview.Level is decimal target)
            {
                e.Graphics.DrawLine(levelPen, plot.Left, PriceY(target), plot.Right, PriceY(target));
                e.Graphics.DrawString(target.ToString("0.####"), Font, Brushes.Goldenrod, 3f, PriceY(target) - 8f);
            }

            PointF[] points = window.Select((item, index) => new PointF(ColumnX(index), PriceY(item.Close))).ToArray();
            if (points.Length > 1)
                e.Graphics.DrawLines(linePen, points);
            // The session is itself an item of history, so it lies in its own window and FindIndex
            // locates its point.
            int selected = Array.FindIndex(window, item => item.Day == session.Day);
            PointF point = points[selected];
            e.Graphics.DrawLine(framePen, point.X, plot.Top, point.X, plot.Bottom);
            e.Graphics.FillEllipse(accentBrush, point.X - 5f, point.Y - 5f, 10f, 10f);
            e.Graphics.DrawString(FormatDate(session.Day), Font, inkBrush,
                Math.Clamp(point.X - 42f, 0f, Math.Max(0, chart.Width - 95)), plot.Bottom + 8);

            // Spaces points evenly by index, not by date: three closes sit at 25%, 50% and 75% of
            // the plot width.
            float ColumnX(int index) => plot.Left + plot.Width * (index + 1f) / (window.Length + 1f);

            // Keeps an 8% margin of the range above and below the plotted prices.
            float PriceY(decimal value) =>
                plot.Bottom - plot.Height * (float)((value - min + range * 0.08m) / (range * 1.16m));
        }

        /// <summary>
        /// Display ("id — name") is both the text shown in the list and the text the search filter
        /// matches.
        /// </summary>
        private sealed record Stock(string Id, string Name)
        {
            public string Display => Id + " — " + Name;
        }

        private sealed record SessionClose(DateTime Day, decimal Close);

        /// <summary>
        /// Links an angle with its price level, its theory date and the first archived session
        /// found for it, or null when none was found.
        /// </summary>
        private sealed record AngleReview(int Angle, decimal? Level, DateTime Theory, SessionClose Session);

        /// <summary>
        /// Panel with double buffering, a repaint on every resize, and TabStop switched on, used as
        /// the chart canvas.
        /// </summary>
        private sealed class BufferedCanvas : Panel
        {
            public BufferedCanvas()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                TabStop = true;
            }
        }
    }
}
