/*
 * Lets the user pick a trading mode, scan the market through SmartTradingAdvisorEngine, follow one
 * returned candidate and review the followed recommendations kept by
 * SmartTradingAdvisorRepository. The scan result is held in candidates and copied row by row into
 * the upper grid's table, so a table row's position is the candidate's index, which
 * FollowSelectedAsync relies on. Every button and the load handler run through RunAsync, which
 * disables the three buttons and turns the filtered failures into status text. scanCts lets a new
 * scan, or closing the form, cancel the previous scan's token.
 */
using System.Data;

namespace MarketExplorerWinForms
{
    // المستشار الذكي للتداول: فحص السوق بالنمط المختار (أفضل خمس فرص)، متابعة الفرصة، وقائمة المتابعة بحالاتها.
    public sealed class SmartTradingAdvisorForm : Form
    {
        private readonly SmartTradingAdvisorEngine engine = new();
        private readonly SmartTradingAdvisorRepository repository = new();
        private readonly ComboBox cmbMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        private readonly Button btnScan = new() { Text = "🔍 فحص السوق", AutoSize = true };
        private readonly Button btnFollow = new() { Text = "⭐ متابعة الفرصة", AutoSize = true };
        private readonly Button btnUpdate = new() { Text = "🔄 تحديث الحالات", AutoSize = true };
        private readonly CheckBox chkClosed = new() { Text = "عرض المغلقة", AutoSize = true };
        private readonly Label lblStatus = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleRight };
        internal readonly DataGridView gridCandidates = NewGrid();
        internal readonly DataGridView gridFollows = NewGrid();
        private List<AdvisorCandidate> candidates = new();
        private CancellationTokenSource? scanCts;

        /// <summary>
        /// The order matches the combo box items, so the selected index picks the mode here.
        /// </summary>
        private static readonly (AdvisorTradingMode Mode, string Text)[] Modes =
        {
            (AdvisorTradingMode.Intraday, "مضارب لحظي"),
            (AdvisorTradingMode.ConfirmedBuy, "شراء مؤكد (مضارب يومي)")
        };

        public SmartTradingAdvisorForm()
        {
            Name = "SmartTradingAdvisorForm";
            Text = "🧠 المستشار الذكي للتداول";
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 720);
            Font = new Font("Segoe UI", 10F);

            foreach (var mode in Modes) cmbMode.Items.Add(mode.Text);
            // Selecting the first entry at once keeps SelectedMode valid before the user touches
            // the list.
            cmbMode.SelectedIndex = 0;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(6), WrapContents = false };
            bar.Controls.AddRange(new Control[] { new Label { Text = "النمط:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, cmbMode, btnScan, btnFollow, btnUpdate, chkClosed });

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            split.Panel1.Controls.Add(gridCandidates);
            split.Panel1.Controls.Add(new Label { Text = "أفضل الفرص", Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold) });
            split.Panel2.Controls.Add(gridFollows);
            split.Panel2.Controls.Add(new Label { Text = "التوصيات المتابعة", Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold) });

            Controls.Add(split);
            Controls.Add(bar);
            Controls.Add(lblStatus);

            btnScan.Click += async (_, _) => await RunAsync(ScanAsync);
            btnFollow.Click += async (_, _) => await RunAsync(FollowSelectedAsync);
            btnUpdate.Click += async (_, _) => await RunAsync(() => LoadFollowsAsync(updateStatuses: true));
            chkClosed.CheckedChanged += async (_, _) => await RunAsync(() => LoadFollowsAsync(updateStatuses: false));
            // The repository's storage is ensured before the first load of follows, which reads
            // without updating statuses.
            Load += async (_, _) => await RunAsync(async () =>
            {
                await repository.EnsureCreatedAsync(CancellationToken.None);
                await LoadFollowsAsync(updateStatuses: false);
            });
            FormClosed += (_, _) => scanCts?.Cancel();
        }

        internal AdvisorTradingMode SelectedMode
        {
            get => Modes[cmbMode.SelectedIndex].Mode;
            set => cmbMode.SelectedIndex = Array.FindIndex(Modes, m => m.Mode == value);
        }

        private static DataGridView NewGrid() => new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
            RightToLeft = RightToLeft.Yes
        };

        private async Task RunAsync(Func<Task> action)
        {
            // While an action runs, the three buttons are off, so a click cannot start a second
            // action; the closed checkbox and the mode list stay enabled.
            btnScan.Enabled = btnFollow.Enabled = btnUpdate.Enabled = false;
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "تم إيقاف العملية.";
            }
            catch (Exception ex) when (ex is HttpRequestException or UnauthorizedAccessException or InvalidOperationException or FormatException or TimeoutException or System.Text.Json.JsonException)
            {
                // Only the exception types in the filter reach here; others leave the async event
                // handler uncaught.
                lblStatus.Text = "❌ " + ex.Message;
            }
            finally
            {
                // The form can close while an action is awaited, so the buttons are touched only
                // if it still exists.
                if (!IsDisposed) btnScan.Enabled = btnFollow.Enabled = btnUpdate.Enabled = true;
            }
        }

        internal async Task ScanAsync()
        {
            // The previous scan's token is cancelled before a new source replaces it, and the mode
            // is read once before awaiting the engine.
            scanCts?.Cancel();
            scanCts = new CancellationTokenSource();
            var mode = SelectedMode;
            lblStatus.Text = "جارٍ فحص السوق…";
            candidates = await engine.ScanAsync(mode, scanCts.Token);

            // Columns added by name alone hold strings, so prices are formatted with two decimals
            // before they go in.
            var table = new DataTable();
            foreach (var column in new[] { "الرمز", "الاسم", "التقييم", "الثقة", "محركات مؤكدة", "السعر", "الدخول من", "الدخول إلى", "الوقف", "الهدف 1", "الهدف 2", "العائد/المخاطرة", "الأسباب", "التحذيرات", "النصيحة" })
                table.Columns.Add(column);
            foreach (var c in candidates)
                table.Rows.Add(c.StockId, c.Name, c.Rating, c.Confidence, c.ConfirmingEngines, c.CurrentPrice.ToString("0.00"), c.EntryLow.ToString("0.00"), c.EntryHigh.ToString("0.00"),
                    c.StopLoss.ToString("0.00"), c.Target1.ToString("0.00"), c.Target2.ToString("0.00"), c.RiskReward.ToString("0.00"), c.Reason, c.Warning, c.Advice);
            gridCandidates.DataSource = table;
            lblStatus.Text = candidates.Count == 0
                ? "لا توجد فرص مكتملة الشروط في نمط " + Modes[cmbMode.SelectedIndex].Text + " الآن."
                : $"أفضل {candidates.Count} فرص — {Modes[cmbMode.SelectedIndex].Text} — {DateTime.Now:HH:mm:ss}";
        }

        internal async Task FollowSelectedAsync()
        {
            // The index comes from the bound DataRow's position in its table, not from the grid
            // row, so it still matches candidates if the grid view is sorted; no current row gives
            // -1.
            int index = gridCandidates.CurrentRow?.DataBoundItem is DataRowView view ? view.Row.Table.Rows.IndexOf(view.Row) : -1;
            // Also rejects an index beyond candidates, so a row with no matching candidate cannot
            // be followed.
            if (index < 0 || index >= candidates.Count)
            {
                lblStatus.Text = "حدد فرصة من القائمة أولًا.";
                return;
            }
            var candidate = candidates[index];
            // The repository returns the new record's number, shown in the status; the follows
            // grid is reloaded without recomputing statuses.
            long id = await repository.AddAsync(candidate, CancellationToken.None);
            await LoadFollowsAsync(updateStatuses: false);
            lblStatus.Text = $"⭐ تمت متابعة {candidate.Name} ({candidate.StockId}) برقم {id}.";
        }

        internal async Task LoadFollowsAsync(bool updateStatuses)
        {
            // With updateStatuses the repository recomputes statuses before reading; the closed
            // checkbox decides whether closed records are included.
            if (updateStatuses) await repository.UpdateStatusesAsync(CancellationToken.None);
            var follows = await repository.LoadAsync(chkClosed.Checked, CancellationToken.None);

            var table = new DataTable();
            foreach (var column in new[] { "الرقم", "الرمز", "الاسم", "النمط", "الحالة", "الدخول من", "الدخول إلى", "سعر الدخول", "السعر الحالي", "الوقف", "الهدف 1", "الهدف 2", "الثقة", "الأسباب", "آخر نصيحة", "تاريخ المتابعة", "تاريخ التفعيل", "آخر تحديث" })
                table.Columns.Add(column);
            // An entry price of zero or less and a missing activation time are both shown as a
            // dash.
            foreach (var r in follows)
                table.Rows.Add(r.Id, r.StockId, r.Name, r.Mode, r.Status, r.EntryLow.ToString("0.00"), r.EntryHigh.ToString("0.00"), r.EntryPrice > 0 ? r.EntryPrice.ToString("0.00") : "—",
                    r.CurrentPrice.ToString("0.00"), r.StopLoss.ToString("0.00"), r.Target1.ToString("0.00"), r.Target2.ToString("0.00"), r.Confidence, r.Reason, r.LastAdvice,
                    r.CreatedAt.ToString("yyyy-MM-dd HH:mm"), r.ActivatedAt?.ToString("yyyy-MM-dd HH:mm") ?? "—", r.UpdatedAt.ToString("yyyy-MM-dd HH:mm"));
            gridFollows.DataSource = table;
            // The status line changes only after an update; a plain reload leaves the previous
            // message.
            if (updateStatuses) lblStatus.Text = $"تم تحديث حالات {follows.Count} توصية — {DateTime.Now:HH:mm:ss}";
        }
    }
}
