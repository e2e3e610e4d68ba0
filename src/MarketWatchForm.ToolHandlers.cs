/*
 * Event handlers for the main market window that check the user's access level and open analysis
 * tool windows, plus helpers for the tools tab layout, the scrolling status ticker and a
 * horizontal track bar tied to the market grid. Most tool handlers read Session.CurrentUserAcc and
 * refuse when it is below 2, either silently or with a popup. Allowed requests create the tool
 * window directly, reuse an open instance found in Application.OpenForms, or pass a factory to
 * OpenOrActivateForm, sometimes with a string key. The ticker handlers move marketStatus across
 * the ticker panel on each timer tick. The grid handlers recompute the track bar's range whenever
 * columns, data or scrolling change.
 */
using System.IO.Compression;
using System.Drawing.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Drawing.Drawing2D;
using System.Data;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms
{
    public partial class MarketWatchForm : Form
    {
        /// <summary>
        /// Refusal text shown by most gated handlers when the access level is below 2.
        /// </summary>
        private const string FullPackageOnlyMessage =
            "❌ هذه الميزة متاحة فقط للمشتركين في الباقة الكاملة أو المدراء.";
        /// <summary>
        /// Softer refusal text, used only by the scalping robot, Elliott impulse and harmonic radar
        /// handlers.
        /// </summary>
        private const string FullPackageNoticeMessage =
            "هذه الميزة متاحة للمشتركين في الباقة الكاملة أو المدراء.";
        private const string InsufficientPermissionsTitle = "صلاحيات غير كافية";

        /// <summary>
        /// Declared with null! to silence nullable warnings, so each of these fields must be
        /// assigned before any handler that reads it runs, or a NullReferenceException follows.
        /// </summary>
        private Button btnReboundMonitor = null!;
        private Button btnLiquidityMonitor = null!;
        private Button btnEarlyLaunchRadar = null!;
        private Button btnVolumeProfile = null!;
        private TabControl tabs = null!;
        private TableLayoutPanel layout = null!;
        private Panel ticker = null!;
        /// <summary>
        /// Ticker timer; UpdateTickerTimer enables or disables it and DisposeTickerTimer releases
        /// it.
        /// </summary>
        private System.Windows.Forms.Timer timer = null!;
        /// <summary>
        /// Track bar that acts as a horizontal scroller for dgvMarket. UpdateMarketHorizontalScroll
        /// sets its range, and ApplyMarketHorizontalScroll copies its value back to the grid.
        /// </summary>
        private TrackBar horizontal = null!;

        /// <summary>
        /// Opens the Gann tool through its static Open method, with no access check.
        /// </summary>
        private void OpenGannForm(object? s, EventArgs e)
        {
            GannMasterForm.Open();
        }

        /// <summary>
        /// Gated at level 2: level 0 or 1 gets the popup, level 2 or higher continues. Only one
        /// live radar window is kept: an existing undisposed instance is reused rather than a
        /// second one being created.
        /// </summary>
        private void OpenExplorerRadar(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            // Disposed forms can still be enumerated briefly, so they are skipped to avoid reusing
            // a dead window.
            var radar = Application.OpenForms.OfType<ExplorerRadarForm>()
                .FirstOrDefault(f => !f.IsDisposed);
            if (radar == null)
            {
                radar = new ExplorerRadarForm();
                radar.Show();
            }
            else
            {
                // A minimized window comes back maximized, not in its normal size.
                if (radar.WindowState == FormWindowState.Minimized)
                    radar.WindowState = FormWindowState.Maximized;
                // Show covers a hidden instance; BringToFront and Activate then put it on top and
                // give it focus.
                radar.Show();
                radar.BringToFront();
                radar.Activate();
            }
        }

        /// <summary>
        /// Same single-instance pattern as OpenExplorerRadar, for the peaks and valleys window.
        /// </summary>
        private void OpenPeaksValleys(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var peaksValleys = Application.OpenForms.OfType<PeaksValleysForm>()
                .FirstOrDefault(f => !f.IsDisposed);
            if (peaksValleys == null)
            {
                peaksValleys = new PeaksValleysForm();
                peaksValleys.Show();
            }
            else
            {
                if (peaksValleys.WindowState == FormWindowState.Minimized)
                    peaksValleys.WindowState = FormWindowState.Maximized;
                peaksValleys.Show();
                peaksValleys.BringToFront();
                peaksValleys.Activate();
            }
        }

        /// <summary>
        /// Low access levels return silently here with no message. Each click creates a new history
        /// window, owned by this form because it is shown with Show(this).
        /// </summary>
        private void OpenMarketHistory(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                return;

            var history = new MarketHistoryForm(null);
            history.Show(this);
        }

        /// <summary>
        /// Uses MessageBox directly instead of ShowPopupMessage. Each allowed click opens a new
        /// owned scanner window.
        /// </summary>
        private void OpenMarketWaveScanner(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                MessageBox.Show(FullPackageOnlyMessage, InsufficientPermissionsTitle,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            new MarketWaveScannerForm().Show(this);
        }

        /// <summary>
        /// Each allowed click creates a new, unowned window; earlier instances are not looked up.
        /// </summary>
        private void OpenBullishPatterns(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var patterns = new BullishPatternsForm();
            patterns.Show();
        }

        private void OpenWolfeWatchlist(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var wolfe = new WolfeWatchlistForm();
            wolfe.Show();
        }

        private void OpenBreakoutExplorer(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            // Reuses MediumTraderForm and replaces its caption with the breakout explorer title.
            var trader = new MediumTraderForm { Text = "🔍 مستكشف الاختراقات" };
            trader.Show();
        }

        private void OpenFilterReader(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var reader = new FilterReaderForm();
            reader.Show();
        }

        private void OpenPreMoveScanner(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var scanner = new PreMoveStockScannerForm();
            scanner.Show();
        }

        private void OpenReboundStrategy(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var strategy = new ReboundStrategyForm();
            strategy.Show();
        }

        private void OpenMultiStrategyScanner(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var scanner = new MultiStrategyScannerForm();
            // Centered on the screen rather than at the default position.
            scanner.StartPosition = FormStartPosition.CenterScreen;
            scanner.Show();
        }

        /// <summary>
        /// Uses the generic OpenOrActivateForm overload, which takes a type argument and no string
        /// key.
        /// </summary>
        private void OpenScalperPro(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<ScalperProForm>(() => new ScalperProForm());
        }

        private void OpenReboundRadar(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<ReboundRadarForm>(() => new ReboundRadarForm());
        }

        private void OpenCandleControl(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<CandleControlForm>(() => new CandleControlForm());
        }

        /// <summary>
        /// Recomputes visibility from the current access level each time the event is raised, so
        /// the button follows changes to the level at run time.
        /// </summary>
        private void UpdateReboundMonitorButtonVisibility(object? s, EventArgs e)
            => btnReboundMonitor.Visible = Session.CurrentUserAcc >= 2;

        /// <summary>
        /// Refuses silently like OpenMarketHistory. Allowed requests go to the key-based
        /// OpenOrActivateForm overload.
        /// </summary>
        private void OpenReboundMonitor(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                return;

            OpenOrActivateForm(() => new ReboundMonitorForm(), "ReboundMonitorForm");
        }

        private void UpdateLiquidityMonitorButtonVisibility(object? s, EventArgs e)
            => btnLiquidityMonitor.Visible = Session.CurrentUserAcc >= 2;

        private void UpdateEarlyLaunchRadarButtonVisibility(object? s, EventArgs e)
            => btnEarlyLaunchRadar.Visible = Session.CurrentUserAcc >= 2;

        private void OpenLiquidityMonitor(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                return;

            OpenOrActivateForm(() => new LiquidityMonitorForm(), "LiquidityMonitorForm");
        }

        private void UpdateVolumeProfileButtonVisibility(object? s, EventArgs e)
            => btnVolumeProfile.Visible = Session.CurrentUserAcc >= 2;

        private void OpenVolumeProfileScanner(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                return;

            OpenOrActivateForm(() => new VolumeProfileScannerForm(), "VolumeProfileScannerForm");
        }

        private void OpenTrendAnalyzer(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<TrendAnalyzerForm>(() => new TrendAnalyzerForm());
        }

        private void OpenFiboTrendAnalyzer(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<FiboTrendAnalyzerForm>(() => new FiboTrendAnalyzerForm());
        }

        private void OpenSmartTradingAdvisor(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm(() => new SmartTradingAdvisorForm(), "SmartTradingAdvisorForm");
        }

        /// <summary>
        /// Behaves the same as OpenPreMoveScanner: gated, and a new scanner each click.
        /// </summary>
        private void OpenPreMoveScannerFromTools(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
            {
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
                return;
            }

            var scanner = new PreMoveStockScannerForm();
            scanner.Show();
        }

        /// <summary>
        /// Ignores changes made while syncingMarketTheme is set and changes with no selection
        /// (index -1). Index 0 passes true to ThemeManager.SetTheme; any other index passes false.
        /// </summary>
        private void HandleMarketThemeSelected(object? sender, EventArgs args)
        {
            if (syncingMarketTheme || marketThemeSelector.SelectedIndex < 0)
                return;

            ThemeManager.SetTheme(marketThemeSelector.SelectedIndex == 0);
        }

        /// <summary>
        /// Has no sync guard: it sets marketDark (true only for index 0) and then reapplies colors
        /// starting from this form.
        /// </summary>
        private void ApplySelectedMarketTheme(object? sender, EventArgs args)
        {
            marketDark = marketThemeSelector.SelectedIndex == 0;
            ApplyMarketTheme(this);
        }

        /// <summary>
        /// This and the following one-line openers have no access check.
        /// </summary>
        private void OpenExplorerFilteredView(object? s, EventArgs e)
            => OpenOrActivateForm(() => new ExplorerFilteredViewForm(), "ExplorerFilteredViewForm");

        private void OpenAlModareb(object? s, EventArgs e)
            => OpenOrActivateForm(() => new AlModarebForm(), "AlModarebForm");

        /// <summary>
        /// Both portfolio windows are built for Session.CurrentUserId.
        /// </summary>
        private void OpenMyPortfolio(object? s, EventArgs e)
            => OpenOrActivateForm(() => new MyPortfolioForm(Session.CurrentUserId), "MyPortfolioForm");

        private void OpenSmartPortfolio(object? s, EventArgs e)
            => OpenOrActivateForm(() => new SmartPortfolioForm(Session.CurrentUserId), "SmartPortfolioForm");

        /// <summary>
        /// Needs market data to be loaded first: a symbol column that FindPriceSymbolColumn can
        /// find and at least one row. Otherwise it shows a wait message and stops.
        /// </summary>
        private void OpenLowLiquidityRadar(object? s, EventArgs e)
        {
            string? symbolColumn = FindPriceSymbolColumn(originalData);
            if (symbolColumn == null || originalData.Rows.Count == 0)
            {
                MessageBox.Show(this, "انتظر تحميل بيانات شاشة السوق ثم افتح الراصد.",
                    "راصد القيعان والسيولة", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Skips null cells, trims the rest, and drops empty codes and the code "9999", keeping
            // the first occurrence of each code. Example: " 1010", "1010", "9999", "" gives just
            // ["1010"].
            string[] symbols = originalData.AsEnumerable()
                .Where(row => !row.IsNull(symbolColumn))
                .Select(row => Convert.ToString(row[symbolColumn])!.Trim())
                .Where(code => code.Length > 0 && code != "9999")
                .Distinct()
                .ToArray();

            // Rows can all be filtered out even when the table is not empty, so an empty result
            // gets its own message.
            if (symbols.Length == 0)
            {
                MessageBox.Show(this, "لا توجد رموز أسهم صالحة في شاشة السوق.");
                return;
            }

            OpenOrActivateForm(() => new LowLiquidityRadarForm(symbols), "LowLiquidityRadarForm");
        }

        private void OpenCandleControlFromTools(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageOnlyMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm<CandleControlForm>(() => new CandleControlForm());
        }

        private void OpenFibonacciElliottFilter(object? s, EventArgs e)
            => OpenOrActivateForm(() => new FibonacciElliottFilterForm(), "FibonacciElliottFilterForm");

        /// <summary>
        /// Unlike OpenLowLiquidityRadar, this also guards against originalData being null. It
        /// builds (symbol, name) pairs for the 20-session rebound filter.
        /// </summary>
        private void OpenRebound20(object? s, EventArgs e)
        {
            DataTable data = originalData;
            string? symbolColumn = data == null ? null : FindPriceSymbolColumn(data);
            if (symbolColumn == null || data!.Rows.Count == 0)
            {
                MessageBox.Show(this, "انتظر تحميل بيانات شاشة السوق ثم افتح الفلتر.", "ارتداد قاع 20 جلسة");
                return;
            }

            // Names come from the "الاسم" column when it exists; otherwise every name is "".
            // Convert.ToString turns a DBNull symbol into "", so the length filter removes it.
            bool hasName = data.Columns.Contains("الاسم");
            (string Symbol, string Name)[] stocks = data.AsEnumerable()
                .Select(row => (Symbol: Convert.ToString(row[symbolColumn])!.Trim(),
                    Name: hasName ? Convert.ToString(row["الاسم"])!.Trim() : ""))
                .Where(stock => stock.Symbol.Length > 0 && stock.Symbol != "9999")
                .GroupBy(stock => stock.Symbol)
                .Select(group => group.First())
                .ToArray();

            if (stocks.Length == 0)
            {
                MessageBox.Show(this, "لا توجد رموز أسهم في بيانات السوق.", "ارتداد قاع 20 جلسة");
                return;
            }

            // Passes this form's current colors so the new window matches them.
            OpenOrActivateForm(() => new Rebound20Form(stocks, BackColor, ForeColor), "Rebound20Form");
        }

        private void OpenAdaptiveTrendRadar(object? s, EventArgs e)
            => OpenOrActivateForm(() => new AdaptiveTrendRadarForm(), "AdaptiveTrendRadarForm");

        private void OpenFibonacciStructure(object? s, EventArgs e)
            => OpenOrActivateForm(() => new FibonacciStructureForm(), "FibonacciStructureForm");

        private void OpenFibonacciZones(object? s, EventArgs e)
            => OpenOrActivateForm(() => new FibonacciZonesForm(), "FibonacciZonesForm");

        private void OpenSweepCisdRadar(object? s, EventArgs e)
            => OpenOrActivateForm(() => new SweepCisdRadarForm(), "SweepCisdRadarForm");

        /// <summary>
        /// Opens the sweep/CISD radar form with its constructor flag set to true, under the key
        /// "ScalpingOpportunityRobot" rather than "SweepCisdRadarForm".
        /// </summary>
        private void OpenScalpingOpportunityRobot(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageNoticeMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm(() => new SweepCisdRadarForm(true), "ScalpingOpportunityRobot");
        }

        private void OpenLiquidityFloor(object? s, EventArgs e)
            => OpenOrActivateForm(() => new LiquidityFloorForm(), "LiquidityFloorForm");

        private void OpenMarketStructureBreak(object? s, EventArgs e)
            => OpenOrActivateForm(() => new MarketStructureBreakForm(), "MarketStructureBreakForm");

        private void OpenCandleSignalLab(object? s, EventArgs e)
            => OpenOrActivateForm(() => new CandleSignalLabForm(), "CandleSignalLabForm");

        private void OpenLiquidityWave15(object? s, EventArgs e)
            => OpenOrActivateForm(() => new LiquidityWave15Form(), "LiquidityWave15Form");

        private void OpenWyckoffRange(object? s, EventArgs e)
            => OpenOrActivateForm(() => new WyckoffRangeForm(), "WyckoffRangeForm");

        private void OpenKstsDaily(object? s, EventArgs e)
            => OpenOrActivateForm(() => new KstsDailyForm(), "KstsDailyForm");

        /// <summary>
        /// Gated like the scalping robot, with the softer notice text.
        /// </summary>
        private void OpenElliottImpulseRadar(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageNoticeMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm(() => new ElliottImpulseRadarForm(), "ElliottImpulseRadarForm");
        }

        private void OpenChartPatternDetector(object? s, EventArgs e)
            => OpenOrActivateForm(() => new ChartPatternDetectorForm(), "ChartPatternDetectorForm");

        private void OpenHarmonicRadar(object? s, EventArgs e)
        {
            if (Session.CurrentUserAcc < 2)
                ShowPopupMessage(FullPackageNoticeMessage, InsufficientPermissionsTitle);
            else
                OpenOrActivateForm(() => new HarmonicRadarForm(), "HarmonicRadarForm");
        }

        /// <summary>
        /// Admin only: requires an authenticated session and an access level of exactly 3. Any
        /// other state returns silently.
        /// </summary>
        private void OpenAdminUsers(object? sender, EventArgs e)
        {
            if (!Session.IsAuthenticated || Session.CurrentUserAcc != 3)
                return;

            // Shown modally, so the using declaration disposes the form once ShowDialog returns.
            // marketDark is passed so the dialog opens in the current theme.
            using var adminUsers = new AdminUsersForm(marketDark);
            adminUsers.ShowDialog(this);
        }

        /// <summary>
        /// Repaints the tab strip first, then resizes the tabs to fit the layout.
        /// </summary>
        private void RefreshMarketToolsTabs(object? s, EventArgs e)
        {
            tabs.Invalidate();
            ResizeMarketToolsTabs(tabs, layout);
        }

        private void HandleMarketToolsResize(object? s, EventArgs e)
            => ResizeMarketToolsTabs(tabs, layout);

        /// <summary>
        /// BeginInvoke needs a created window handle and defers the resize until the current
        /// message has been handled. The guard skips the call on a disposed form or one with no
        /// handle.
        /// </summary>
        private void ScheduleMarketToolsResize(object? s, EventArgs e)
        {
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(ResizeMarketToolsLayout));
        }

        /// <summary>
        /// Runs later from the message queue, so disposal is checked again before the controls are
        /// touched.
        /// </summary>
        private void ResizeMarketToolsLayout()
        {
            if (IsDisposed || layout.IsDisposed)
                return;

            ResizeMarketToolsTabs(tabs, layout);
            layout.PerformLayout();
        }

        /// <summary>
        /// Right-aligns the status label in the ticker and centers it vertically. Example: client
        /// 800x30 and label 120x20 give Left 680 and Top 5.
        /// </summary>
        private void PositionMarketStatus()
        {
            marketStatus.Left = ticker.ClientSize.Width - marketStatus.Width;
            marketStatus.Top = (ticker.ClientSize.Height - marketStatus.Height) / 2;
        }

        private void UpdateTickerPosition(object sender, EventArgs args)
            => PositionMarketStatus();

        /// <summary>
        /// Called on each tick: the label moves 2 pixels to the right. Once its left edge reaches
        /// the panel's right side, it jumps to minus its own width so it slides back in from the
        /// left. Example: width 800 and label 120 give Left 800 then -120 then -118.
        /// </summary>
        private void MoveMarketStatus(object sender, EventArgs args)
        {
            if (marketStatus.Left >= ticker.ClientSize.Width)
                marketStatus.Left = -marketStatus.Width;
            else
                marketStatus.Left += 2;
        }

        /// <summary>
        /// The ticker runs only while its panel is visible and has a handle, so no animation
        /// happens off screen.
        /// </summary>
        private void UpdateTickerTimer(object sender, EventArgs args)
            => timer.Enabled = ticker.Visible && ticker.IsHandleCreated;

        private void DisposeTickerTimer(object sender, EventArgs args)
            => timer.Dispose();

        /// <summary>
        /// Works out how much of the grid's total visible column width lies past the viewport, and
        /// maps that onto the track bar.
        /// </summary>
        private void UpdateMarketHorizontalScroll()
        {
            if (dgvMarket.IsDisposed || horizontal.IsDisposed)
                return;

            int totalWidth = dgvMarket.Columns.GetColumnsWidth(DataGridViewElementStates.Visible);
            // A visible vertical scrollbar inside the grid takes width from the viewport, so the
            // system scrollbar width is subtracted.
            int scrollbarWidth = dgvMarket.Controls.OfType<VScrollBar>().Any(bar => bar.Visible)
                ? SystemInformation.VerticalScrollBarWidth
                : 0;
            // The floor of 1 keeps the viewport positive on a tiny or collapsed grid, so
            // LargeChange stays valid.
            int viewable = Math.Max(1, dgvMarket.ClientSize.Width
                - (dgvMarket.RowHeadersVisible ? dgvMarket.RowHeadersWidth : 0)
                - scrollbarWidth);

            // Example: columns 1500, client 900, row headers 40, scrollbar 17 give viewable 843
            // and Maximum 657. The bar is enabled only when the columns are wider than the
            // viewport; otherwise Maximum is 0.
            horizontal.Maximum = Math.Max(0, totalWidth - viewable);
            horizontal.LargeChange = viewable;
            horizontal.Enabled = totalWidth > viewable;
            // The grid offset is clamped into 0..Maximum because assigning a TrackBar value
            // outside its range throws.
            horizontal.Value = Math.Clamp(dgvMarket.HorizontalScrollingOffset, 0,
                Math.Max(0, totalWidth - viewable));
        }

        /// <summary>
        /// Moving the track bar scrolls the grid by the same number of pixels.
        /// </summary>
        private void ApplyMarketHorizontalScroll(object sender, EventArgs args)
            => dgvMarket.HorizontalScrollingOffset = horizontal.Value;

        /// <summary>
        /// This and the following grid event handlers all call UpdateMarketHorizontalScroll, so the
        /// track bar follows scrolling, data, column and binding changes.
        /// </summary>
        private void HandleMarketScroll(object sender, ScrollEventArgs args)
            => UpdateMarketHorizontalScroll();

        private void HandleMarketDataChanged(object sender, EventArgs args)
            => UpdateMarketHorizontalScroll();

        private void HandleMarketColumnChanged(object? sender, DataGridViewColumnEventArgs? args)
            => UpdateMarketHorizontalScroll();

        private void HandleMarketColumnStateChanged(object? sender,
            DataGridViewColumnStateChangedEventArgs? args)
            => UpdateMarketHorizontalScroll();

        private void HandleMarketBindingComplete(object? sender,
            DataGridViewBindingCompleteEventArgs? args)
            => UpdateMarketHorizontalScroll();
    }
}
