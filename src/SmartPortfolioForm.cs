/*
 * Keeps a per-user record of buy lots, sales and capital that a server holds, and shows it with
 * current quote prices as open positions, a sales journal, six summary figures and the cash left
 * to buy. Each load goes through ReadStateAsync, which first resends any unconfirmed command, then
 * fetches state and quotes and replaces all the fields together. RebuildTables turns that state
 * into DataTables, and ApplyFilters binds filtered copies of them to the two grids. Each change
 * (capital, buy, sell, lot edit or delete, sale delete) goes through ExecuteMutationAsync, stamped
 * with the last state revision. The busy, ready and dialogOpen flags keep the timer refresh, the
 * dialogs and the commands from overlapping.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;
using MarketExplorerWinForms.Services;

namespace MarketExplorerWinForms;

// Records the user's own trades and tracks positions, sales and profit.
// It sends no orders to a broker.
public class SmartPortfolioForm : Form
{
    /// <summary>
    /// Points at the most recently constructed form. It is cleared when that form closes, or when
    /// OpenTradeForStockAsync throws away a form it created.
    /// </summary>
    public static SmartPortfolioForm? Instance { get; private set; }
    /// <summary>
    /// Sent with every PortfolioHttp call and checked with VerifyUser before each read.
    /// OpenTradeForStockAsync also uses it to find a window that is already open for the same user.
    /// </summary>
    private readonly Guid userId;
    /// <summary>
    /// busy marks a load or command in flight. ready is set by each successful load and cleared
    /// when a command fails. dialogOpen marks a modal dialog or confirmation from this form. The
    /// timer refresh, the context menu and every action check these flags before they start.
    /// </summary>
    private bool busy, ready, dialogOpen;
    /// <summary>
    /// Local time of the last ReadStateAsync that completed. The status line and the report show
    /// it.
    /// </summary>
    private DateTime? lastUpdate;
    /// <summary>
    /// Null until the server reports a capital. While it is null, buying first opens the capital
    /// dialog and the cash summary asks for a value; AvailableCash counts it as 0.
    /// </summary>
    private decimal? portfolioCapital;
    /// <summary>
    /// Buy lots from the last snapshot, including fully sold ones with RemainingQuantity 0.
    /// ReadStateAsync replaces the list as a whole and never edits it in place.
    /// </summary>
    private List<StockTransaction> portfolio = new();
    /// <summary>
    /// Recorded sale rows, each carrying its own stored Profit. The totals sum these values and
    /// never recompute them from current prices.
    /// </summary>
    private List<TradeLogEntry> tradeLog = new();
    /// <summary>
    /// Maps a quote key (a numeric code, or a name that belongs to one quote) to its LAST price.
    /// Only positive prices are stored, so a missing key means the price is unavailable.
    /// </summary>
    private Dictionary<string, decimal> lastPrices = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer refreshTimer = new();
    /// <summary>
    /// Revision string from the last state snapshot. ExecuteMutationAsync copies it onto each
    /// outgoing command.
    /// </summary>
    private string portfolioRevision = "";
    /// <summary>
    /// The command that was sent but not yet confirmed. It stays set until the server confirms it,
    /// or rejects it with 400 or 409. While it is set, ExecuteMutationAsync refuses new commands
    /// and each ReadStateAsync sends it again before reading.
    /// </summary>
    private PortfolioCommand? pendingOperation;
    /// <summary>
    /// Quote map from the last ReadQuotesAsync. StockKey and StockName use it to turn names into
    /// codes and codes into names.
    /// </summary>
    private Dictionary<string,MarketQuote> marketQuotes=new(StringComparer.OrdinalIgnoreCase);
    private Label cashSummary = null!, status = null!, details = null!;
    private DataGridView holdingsGrid = null!, historyGrid = null!;
    private TextBox search = null!;
    private ComboBox filter = null!;
    private TabControl tabs = null!;
    /// <summary>
    /// Unfiltered tables built by RebuildTables. The grids show filtered clones of them, while the
    /// report exports them in full.
    /// </summary>
    private DataTable? holdingsTable, historyTable;
    /// <summary>
    /// Kept in the order of the AddAction calls. SetActions keeps index 3 (refresh) and index 5
    /// (help) enabled while the form is not ready.
    /// </summary>
    private readonly List<Button> actionButtons = new();
    /// <summary>
    /// The six value labels, in card order. RebuildTables, SetMetric and Report address them by
    /// index 0 to 5.
    /// </summary>
    private readonly List<Label> metrics = new();
    private IContainer? components = null;
    // Identical depth rows for one symbol are a market snapshot; any
    // divergence represents genuine conflicting evidence.
    private sealed class MarketQuote{public string Id="",Name="";public decimal Last,Bid,Offer,BidQty,OfferQty;public string Note="";public override string ToString()=>Id+" — "+Name;}
    /// <summary>
    /// Builds the quote map. Depth rows for one key are kept only when they all agree; LAST is kept
    /// only when one distinct positive value exists. Names are added as extra keys when they are
    /// unambiguous. Throws when the read fails, which aborts the whole ReadStateAsync.
    /// </summary>
    private async Task<Dictionary<string,MarketQuote>> ReadQuotesAsync()
    {
        var rows=new List<MarketQuote>();
        PortfolioHttp.VerifyUser(userId);
        using(var table=await MarketDataApi.ReadTableAsync("api/smart-portfolio/quotes"))
        {
            // Id and Name go through Key, so digit shapes and leading zeros compare equal. Numeric
            // cells go through QuoteNumber, so an unreadable cell becomes 0.
            foreach(DataRow r in table.Rows)rows.Add(new MarketQuote{Id=Key(Convert.ToString(r["ID"])),Name=Key(Convert.ToString(r["NAME"])),Last=QuoteNumber(r["LAST"]),Bid=QuoteNumber(r["BID_PRICE"]),BidQty=QuoteNumber(r["BID_QTY"]),Offer=QuoteNumber(r["OFFER_PRICE"]),OfferQty=QuoteNumber(r["OFFER_QTY"]),Note=Convert.ToBoolean(r["BookIncomplete"])?"بعض بيانات الطلب والعرض غير متاحة في المصدر.":""});
        }
        // Rows are grouped by code, or by name when the code is empty. If any row disagrees with
        // the first on a bid or offer field, every row in the group loses its depth and gets a
        // note instead.
        foreach(var group in rows.GroupBy(x=>x.Id.Length>0?x.Id:x.Name,StringComparer.OrdinalIgnoreCase))
        {
            var first=group.First();
            if(group.Any(x=>x.Bid!=first.Bid||x.BidQty!=first.BidQty||x.Offer!=first.Offer||x.OfferQty!=first.OfferQty))
                foreach(var q in group){q.Bid=q.BidQty=q.Offer=q.OfferQty=0;q.Note="بيانات طلب وعرض متعددة ومختلفة لهذا السهم.";}
        }
        // The second pass builds the result from the same row objects, so depth zeroed above stays
        // zeroed.
        var result=new Dictionary<string,MarketQuote>(StringComparer.OrdinalIgnoreCase);
        foreach(var group in rows.GroupBy(x=>x.Id.Length>0?x.Id:x.Name,StringComparer.OrdinalIgnoreCase))
        {
            // Rows with neither code nor name produce an empty key and are dropped.
            if(group.Key.Length==0)continue;
            // For example, LAST values 24, 24 and 0 in one group leave a single distinct positive
            // price, 24. Values 24 and 25 leave two, so Last becomes 0 and the stock is treated as
            // unpriced.
            var q=group.First();var validPrices=group.Where(x=>x.Last>0).Select(x=>x.Last).Distinct().ToList();q.Last=validPrices.Count==1?validPrices[0]:0;
            if(validPrices.Count>1)q.Note="توجد أسعار LAST مختلفة لنفس الرمز؛ يلزم تحديد السجل الحالي في المصدر.";
            result[group.Key]=q;
        }
        // Adds each name as an extra key pointing to its quote, but only when exactly one entry
        // carries that name and the name is not already a key. Two codes sharing a name therefore
        // leave the name unmapped, and StockKey keeps it as typed.
        foreach(var group in result.Values.ToList().Where(x=>x.Name.Length>0).GroupBy(x=>x.Name,StringComparer.OrdinalIgnoreCase))
            if(group.Count()==1&&!result.ContainsKey(group.Key))result[group.Key]=group.First();
        return result;
    }
    // Resolve a symbol or name to its official numeric code when the quote
    // map knows it, so both spellings compare as the same stock.
    private string StockKey(string? value)
    {
        // Only a quote with a non-empty Id resolves. An entry keyed by name alone returns the
        // normalized input unchanged.
        if(marketQuotes.TryGetValue(Key(value),out var q)&&q.Id.Length>0)return q.Id;
        return Key(value);
    }
    /// <summary>
    /// Two spellings match when they resolve to the same code, for example a unique company name
    /// and its numeric code.
    /// </summary>
    private bool SameStock(string? a,string? b)=>string.Equals(StockKey(a),StockKey(b),StringComparison.OrdinalIgnoreCase);
    private string StockName(string symbol)
        =>marketQuotes.TryGetValue(Key(symbol),out var q)?q.Name:Key(symbol);
    private readonly Color ink=Color.FromArgb(32,53,75), green=Color.FromArgb(16,115,83), red=Color.FromArgb(155,38,63);
    /// <summary>
    /// Cash is capital plus every recorded sale result minus the cost of shares still held. For
    /// example, capital 10,000, a lot of 100 at 20 with 60 remaining, and 40 sold at 25 for a
    /// profit of 200 give 10,000 + 200 − 1,200 = 9,000. Deleting a lot or a sale row changes this
    /// figure directly.
    /// </summary>
    private decimal AvailableCash=>(portfolioCapital??0m)
        +tradeLog.Sum(x=>x.Profit)
        -portfolio.Sum(x=>x.RemainingQuantity*x.PurchasePrice);
    private void OpenCapitalDialog()
    {
        // Returns without action while a load, command or other dialog is active, so two capital
        // commands cannot be in flight at once.
        if(!ready||busy||dialogOpen)return;
        using var f=Dialog("رأس مال المحفظة",350);var t=Fields(f);
        var note=new Label{Dock=DockStyle.Fill,Text="أدخل إجمالي رأس المال الأصلي، شاملا المبالغ المستخدمة في الأسهم الحالية. تعديل هذا الرقم يستبدل رأس المال ولا يضاف إليه. الرصيد المتاح يحسب بعد المشتريات والمبيعات، قبل الرسوم."};
        // Number applies a positive minimum to prices, so the minimum is lowered to 0 here before
        // the current capital is set.
        var amount=Number(portfolioCapital??0,false);amount.Minimum=0;amount.Value=portfolioCapital??0;
        var save=new Button{Text="حفظ رأس المال",Dock=DockStyle.Fill};
        Field(t,"طريقة الحساب",note,115);Field(t,"رأس المال",amount,45);Field(t,"",save,45);
        // A capital reset must not race a sale settlement.
        save.Click+=async(_,_)=>{save.Enabled=amount.Enabled=false;f.ControlBox=false;var ok=await ExecuteMutationAsync(new PortfolioCommand{Action="capital",Capital=amount.Value});f.ControlBox=true;save.Enabled=amount.Enabled=true;if(ok)f.Close();};
        // Closing is refused while the command runs. dialogOpen holds back the timer refresh until
        // the dialog closes.
        f.FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};dialogOpen=true;try{f.ShowDialog(this);}finally{dialogOpen=false;}
    }
    // The order-book buy dialog records its buy through the same command as the trade dialog.
    private void OpenBuyStockForm()
    {
        if(!ready||busy||dialogOpen)return;
        // The callback's bool result is ExecuteMutationAsync's result. The symbol goes through
        // StockKey first, so a name is recorded as its code. The date is the local time marked
        // Unspecified, as in the trade dialog.
        using var f=new BuyStockForm(async(symbol,qty,price)=>await ExecuteMutationAsync(new PortfolioCommand{Action="buy",Symbol=StockKey(symbol),Quantity=qty,Price=price,Date=DateTime.SpecifyKind(DateTime.Now,DateTimeKind.Unspecified)}));
        dialogOpen=true;try{f.ShowDialog(this);}finally{dialogOpen=false;}
    }
    // Quote cells may arrive as native numbers or as text written in the
    // current or the invariant culture.
    private static decimal QuoteNumber(object? value)
    {
        // A missing cell reads as 0, which the rest of the form treats as no value.
        if(value==null||value==DBNull.Value)return 0;
        // Native numbers are converted directly. Only strings go through culture parsing.
        if(value is not string)return Convert.ToDecimal(value,CultureInfo.InvariantCulture);
        var text=value.ToString()!.Trim();
        // The current culture is tried before the invariant one. Text that neither can parse gives
        // 0 rather than an exception.
        return decimal.TryParse(text,System.Globalization.NumberStyles.Number,CultureInfo.CurrentCulture,out var regional)?regional:
            (decimal.TryParse(text,System.Globalization.NumberStyles.Number,CultureInfo.InvariantCulture,out var invariant)?invariant:0);
    }

    public SmartPortfolioForm(Guid userId)
    {
        // InitializeComponent runs first; SetupPortfolioUI then clears its controls and replaces
        // its title.
        InitializeComponent();
        this.userId = userId;
        SetupPortfolioUI();
        // Instance is set before any data loads, so it can point at a form that is not ready yet.
        Instance = this;
        refreshTimer.Interval = 10_000;
        // Timer refreshes pass false, so a failed background refresh updates only the status line
        // and shows no message box.
        refreshTimer.Tick += async (_, _) => await ReloadAsync(false);
        // OpenTradeForStockAsync may already have loaded the state before showing the form, and
        // ready skips a second load. The timer starts only after this first load.
        Shown += async (_, _) => { if (!ready) await ReloadAsync(true); if (!IsDisposed) refreshTimer.Start(); };
        // Closing is blocked during a load or command, so no awaited step resumes on a closed
        // form.
        FormClosing += (_, e) => { if (busy){ e.Cancel = true; MessageBox.Show(this, "يرجى انتظار اكتمال العملية الحالية."); } };
        // The timer is stopped and disposed here because it was never added to components.
        // Instance is cleared only if it still points at this form.
        FormClosed += (_, _) => { refreshTimer.Stop(); refreshTimer.Dispose(); if (Instance == this) Instance = null; };
    }

    /// <summary>
    /// Opens a buy or sell dialog for a symbol from another window. It reuses this user's portfolio
    /// window, or creates one, and loads fresh state before the dialog opens. It throws if that
    /// load fails.
    /// </summary>
    public static async Task OpenTradeForStockAsync(Form owner, Guid currentUserId, string symbol, bool sell)
    {
        if (currentUserId == Guid.Empty) { MessageBox.Show(owner, "يرجى تسجيل الدخول أولا."); return; }
        symbol = Key(symbol);
        if (symbol.Length == 0) return;
        // Only an undisposed form of the same user is reused; other users' windows are ignored.
        var form = Application.OpenForms.OfType<SmartPortfolioForm>().FirstOrDefault(x => !x.IsDisposed && x.userId == currentUserId);
        bool created = form == null;
        form ??= new SmartPortfolioForm(currentUserId);
        // A running load or an open dialog in that window blocks the request instead of queueing
        // it.
        if (form.busy || form.dialogOpen) { MessageBox.Show(owner, "أكمل العملية المفتوحة في المحفظة أو انتظر انتهاء التحديث ثم أعد المحاولة."); return; }
        // busy is set by hand here because ReloadAsync would swallow the error, while this path
        // needs the exception to reach the caller.
        form.busy = true;
        form.SetActions(false);
        try
        {
            await form.ReadStateAsync();
            form.ready = true;
            form.RebuildTables();
        }
        catch
        {
            // A form created by this call is disposed before the error is rethrown, so a failed
            // load leaves no hidden window or running timer. An existing form is kept.
            if (created) { if (Instance == form) Instance = null; form.refreshTimer.Dispose(); form.Dispose(); }
            throw;
        }
        finally
        {
            form.busy = false;
            // A form disposed in the catch above is skipped, since its buttons no longer exist.
            if (!form.IsDisposed) form.SetActions(form.ready);
        }
        // The owner can close during the await. A form created here is then thrown away instead of
        // being shown without a parent.
        if (owner.IsDisposed)
        {
            if (created) { if (Instance == form) Instance = null; form.refreshTimer.Dispose(); form.Dispose(); }
            return;
        }
        // Restore a minimized portfolio before opening the trade dialog.
        if (!form.Visible) form.Show(owner);
        if (form.WindowState==FormWindowState.Minimized)form.WindowState=FormWindowState.Normal;
        form.BringToFront(); form.Activate();
        // Selling is refused when no lot of this stock has shares left. Matching goes through
        // SameStock, so a name and its code count as the same stock.
        if (sell && !form.portfolio.Any(x => form.SameStock(x.Symbol, symbol) && x.RemainingQuantity > 0))
        {
            MessageBox.Show(form, "لا توجد كمية مملوكة لهذا السهم في المحفظة الذكية يمكن بيعها.", "بيع سهم", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        form.OpenTradeDialog(sell, symbol);
    }

    private void SetupPortfolioUI()
    {
        // Controls.Clear removes whatever InitializeComponent added. WindowState is maximized
        // before the form is shown.
        SuspendLayout(); Controls.Clear(); Text = "مستكشف السوق | المحفظة"; WindowState=FormWindowState.Maximized;MinimumSize = new Size(1000, 700);
        Font = new Font("Tahoma", 10F, FontStyle.Bold); BackColor = Color.FromArgb(242,246,250); ForeColor = ink;
        RightToLeft=RightToLeft.Yes;
        // The whole form uses the same direction as its Arabic table headers.
        RightToLeftLayout=true;
        // Seven rows from top to bottom: title, metric cards, action buttons, search bar, tabs,
        // details label and status line. Only the tabs row stretches.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(14) };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 65)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 160)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(new Label{ Text="مستكشف السوق  |  محفظتي\nمتابعة المراكز والمبيعات والأرباح والخسائر", Dock=DockStyle.Fill, Font=new Font("Tahoma",15F,FontStyle.Bold), TextAlign=ContentAlignment.MiddleCenter },0,0);

        var metricPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2 };
        for(int i=0;i<3;i++) metricPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));
        for(int i=0;i<2;i++) metricPanel.RowStyles.Add(new RowStyle(SizeType.Percent,50));
        // The six card captions, in order: open cost, market value, unrealized, sale profits, sale
        // losses, overall result. metrics gets the value labels in this same order.
        foreach(var x in new[]{"تكلفة المراكز المفتوحة","القيمة السوقية للأسهم","غير المحقق","أرباح المبيعات","خسائر المبيعات","النتيجة الإجمالية"})
        {
            var card = new TableLayoutPanel { Dock=DockStyle.Fill, BackColor=Color.White, Margin=new Padding(5), Padding=new Padding(8), ColumnCount=1, RowCount=2 };
            card.RowStyles.Add(new RowStyle(SizeType.Absolute,24)); card.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            card.Controls.Add(new Label{ Text=x, Dock=DockStyle.Fill, ForeColor=ink, TextAlign=ContentAlignment.MiddleRight },0,0);
            var val=new Label{ Text="—", Dock=DockStyle.Fill, Font=new Font("Tahoma",13F,FontStyle.Bold), TextAlign=ContentAlignment.MiddleRight };
            card.Controls.Add(val,0,1); metrics.Add(val); metricPanel.Controls.Add(card);
        }
        root.Controls.Add(metricPanel,0,1);

        var actionsHost=new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true, FlowDirection=FlowDirection.LeftToRight, WrapContents=true };
        // The order of these calls fixes the indexes in actionButtons that SetActions depends on.
        AddAction(actionsHost,"تسجيل شراء",()=>OpenTradeDialog(false),green);
        AddAction(actionsHost,"بيع السهم المحدد",()=>OpenTradeDialog(true),red);
        AddAction(actionsHost,"دفعات الشراء / تصحيح",()=>OpenLots(false),ink);
        // Refresh passes true, so a failure triggered by the user also shows a message box.
        AddAction(actionsHost,"تحديث",async()=>await ReloadAsync(true),ink);
        AddAction(actionsHost,"تصدير التقرير",ExportReport,ink);
        AddAction(actionsHost,"شرح الاستخدام",ShowHelp,ink);
        // Index 6. Its target depends on the selected tab, so the same button can delete either a
        // sale row or a buy lot.
        AddAction(actionsHost,"حذف المحدد",async () =>
        {
            // On the sales-history tab this deletes the selected sale row;
            // otherwise it opens the buy lots in delete mode.
            if(tabs.SelectedIndex==1)await DeleteSelectedSaleAsync();
            else OpenLots(true);
        },red);
        AddAction(actionsHost,"رأس مال المحفظة",OpenCapitalDialog,green);
        AddAction(actionsHost,"🛒 شراء من دفتر الأوامر",OpenBuyStockForm,green);
        cashSummary=new Label{AutoSize=true,Margin=new Padding(10),ForeColor=green};
        actionsHost.Controls.Add(cashSummary);
        root.Controls.Add(actionsHost,0,2);

        var searchBar=new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.LeftToRight, Padding=new Padding(4), WrapContents=false };
        searchBar.Controls.Add(new Label{Text="بحث عن سهم",AutoSize=true,Margin=new Padding(8)});
        search=new TextBox{Width=220,Margin=new Padding(4)}; filter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=170,Margin=new Padding(4)}; filter.Items.AddRange(new object[]{"كل المراكز","المراكز الرابحة","المراكز الخاسرة","سعر غير متاح"}); filter.SelectedIndex=0;
        searchBar.Controls.Add(search); searchBar.Controls.Add(filter); searchBar.Controls.Add(new Label{Text="تحديث تلقائي كل 10 ثوانٍ",AutoSize=true,Margin=new Padding(12,8,4,4),ForeColor=green});
        root.Controls.Add(searchBar,0,3);

        // Both grids share CreateGrid's styling and sign colouring.
        holdingsGrid=CreateGrid(); historyGrid=CreateGrid();
        tabs=new TabControl{Dock=DockStyle.Fill,RightToLeftLayout=true};TabPage p1=new("المراكز المفتوحة"){Padding=new Padding(4)},p2=new("سجل المبيعات"){Padding=new Padding(4)};p1.Controls.Add(holdingsGrid);p2.Controls.Add(historyGrid);tabs.TabPages.Add(p1);tabs.TabPages.Add(p2);
        root.Controls.Add(tabs,0,4);

        details=new Label{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(12),TextAlign=ContentAlignment.MiddleRight,Text="حدد سهما لعرض تفاصيله. النقر المزدوج يفتح معاينة البيع. زر الفأرة الأيمن يعرض أدوات التحليل."};
        root.Controls.Add(details,0,5);
        status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,Text="جارٍ تحميل المحفظة..."};root.Controls.Add(status,0,6);
        Controls.Add(root);
        // Every keystroke refilters from the stored tables without a server call. A change of
        // selection only refreshes the details label.
        search.TextChanged+=(_,_)=>ApplyFilters(); filter.SelectedIndexChanged+=(_,_)=>ApplyFilters(); holdingsGrid.SelectionChanged+=(_,_)=>UpdateDetails();
        // The header row gives RowIndex −1, so a header double click does not open a sale.
        holdingsGrid.CellDoubleClick+=(_,e)=>{ if(e.RowIndex>=0 && ready && !busy) OpenTradeDialog(true); };
        AttachAnalysisMenu(holdingsGrid);
        AttachAnalysisMenu(historyGrid);
        // Buttons stay disabled, apart from refresh and help, until the first load sets ready.
        SetActions(false); ResumeLayout(true);
    }
    /// <summary>
    /// Gives a grid a right-click menu whose items act on the stock in the clicked row. The menu's
    /// closure keeps menuSymbol and invalidMouseTarget for that grid only.
    /// </summary>
    private void AttachAnalysisMenu(DataGridView source)
    {
        var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        string menuSymbol = "";
        bool invalidMouseTarget = false;
        var heading = new ToolStripMenuItem("أدوات تحليل السهم") { Enabled = false };
        menu.Items.Add(heading);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("🧠 المحلل الذكي", null, (_, _) => OpenPortfolioAnalysis(menuSymbol, true)));
        menu.Items.Add(new ToolStripMenuItem("📈 مراقب المضاربة", null, (_, _) => OpenPortfolioAnalysis(menuSymbol, false)));
        menu.Items.Add(new ToolStripMenuItem("📊 عرض الشارت", null, async (_, _) => await OpenPortfolioChartAsync(menuSymbol)));
        source.MouseDown += (_, e) =>
        {
            // Only the right button changes selection here; the left button keeps the grid's
            // default behaviour.
            if (e.Button != MouseButtons.Right) return;
            menuSymbol = "";
            var hit = source.HitTest(e.X, e.Y);
            // A click outside any data row clears the selection, so Opening sees no current row
            // and cancels the menu.
            invalidMouseTarget = hit.RowIndex < 0;
            if (invalidMouseTarget)
            {
                source.ClearSelection();
                source.CurrentCell = null;
            }
            else
            {
                var row = source.Rows[hit.RowIndex];
                if (row.IsNewRow) { invalidMouseTarget = true; return; }
                // A click on a row outside any column falls back to the first visible column,
                // because CurrentCell needs a cell to select the row.
                var column = hit.ColumnIndex >= 0 ? source.Columns[hit.ColumnIndex]
                    : source.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
                if (column == null) { invalidMouseTarget = true; return; }
                // Preserve the visible section when the contextual command
                // selects the clicked row.
                int scroll = source.HorizontalScrollingOffset;
                // Setting CurrentCell can scroll the grid sideways, so the offset saved above is
                // written back after the row is selected.
                source.ClearSelection();
                source.CurrentCell = row.Cells[column.Index];
                row.Selected = true;
                source.HorizontalScrollingOffset = scroll;
            }
        };
        menu.Opening += (_, e) =>
        {
            var row = source.CurrentRow;
            // The menu is cancelled for a click on empty space, while the form is loading, busy or
            // showing a dialog, or when the grid has no stock column yet, for example before the
            // first bind. The flag is reset so the next right click starts fresh.
            if (invalidMouseTarget || !ready || busy || dialogOpen || row == null || row.IsNewRow || !source.Columns.Contains("السهم"))
            {
                invalidMouseTarget = false;
                menuSymbol = "";
                e.Cancel = true;
                return;
            }
            // The grid cell may hold a name or a code; StockKey turns it into the code the
            // analysis and chart calls receive.
            menuSymbol = StockKey(Convert.ToString(row.Cells["السهم"].Value));
            if (string.IsNullOrWhiteSpace(menuSymbol))
            {
                e.Cancel = true;
                return;
            }
            // The disabled first item becomes a header showing the code and name of the chosen
            // stock.
            heading.Text = menuSymbol + " — " + StockName(menuSymbol);
        };
        // Attaching the menu lets the grid open it on right click. The grid's Disposed event
        // disposes it, since no container owns it.
        source.ContextMenuStrip = menu;
        source.Disposed += (_, _) => menu.Dispose();
    }
    private bool portfolioChartLoading;
    /// <summary>
    /// Loads price history for one stock and opens a chart window. Only one load runs at a time,
    /// and a failure shows a message instead of throwing.
    /// </summary>
    private async Task OpenPortfolioChartAsync(string symbol)
    {
        // The flag drops repeated clicks while a history request is in flight.
        if(portfolioChartLoading||string.IsNullOrWhiteSpace(symbol)||IsDisposed)return;
        portfolioChartLoading=true;
        string name=StockName(symbol);
        StockChartUI? chart=null;
        try
        {
            PortfolioHttp.VerifyUser(userId);
            // The symbol is escaped because it can be a typed name with spaces or non-Latin
            // letters.
            var history=await MarketDataApi.ReadTableAsync("api/chart/history?symbol="+Uri.EscapeDataString(symbol));
            // The form can close while the request is awaited. Nothing more is shown after that.
            if(IsDisposed||Disposing)return;
            if(history.Rows.Count==0)
            {
                MessageBox.Show(this,"لا توجد بيانات تاريخية للسهم "+symbol,"عرض الشارت",MessageBoxButtons.OK,MessageBoxIcon.Information);
                return;
            }
            chart=new StockChartUI();
            chart.LoadChartForSymbol(name,symbol,history);
            chart.Show(this);
        }
        catch(Exception ex)
        {
            // A chart window that was created but failed while loading or showing is disposed
            // here.
            chart?.Dispose();
            if(!IsDisposed&&!Disposing)MessageBox.Show(this,"تعذر فتح الشارت: "+ex.Message,"عرض الشارت",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
        finally{portfolioChartLoading=false;}
    }
    /// <summary>
    /// Opens one of two analysis windows, chosen by the flag, for the given symbol. A constructor
    /// or Show failure is reported in a message box.
    /// </summary>
    private void OpenPortfolioAnalysis(string symbol,bool smartAnalyzer)
    {
        // A cleared menu symbol must not open an analysis window.
        if(string.IsNullOrWhiteSpace(symbol)||IsDisposed)return;
        Form? form=null;
        try
        {
            // true chooses StockVisualAnalysisForm, false chooses Speculation_Monitor; both
            // receive the resolved code.
            form=smartAnalyzer?new StockVisualAnalysisForm(symbol):new Speculation_Monitor(symbol);
            form.StartPosition=FormStartPosition.CenterScreen; form.Show(this);
        }
        catch(Exception ex){form?.Dispose();MessageBox.Show(this,"تعذر فتح أداة التحليل للسهم "+symbol+":\n"+ex.Message,"أدوات التحليل",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
    /// <summary>
    /// Builds one coloured action button and records it in actionButtons, whose order SetActions
    /// relies on.
    /// </summary>
    private void AddAction(FlowLayoutPanel parent,string text,Action action,Color color)
    { var b=new Button{Text=text,AutoSize=true,Height=38,Padding=new Padding(9,5,9,5),BackColor=color,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Margin=new Padding(4)}; b.FlatAppearance.BorderSize=0; b.Click+=(_,_)=>action(); parent.Controls.Add(b); actionButtons.Add(b); }
    /// <summary>
    /// With busy set every button is off. Otherwise the buttons follow enabled, except refresh
    /// (index 3) and help (index 5), which stay on so a failed first load can be retried.
    /// </summary>
    private void SetActions(bool enabled) {for(int i=0;i<actionButtons.Count;i++)actionButtons[i].Enabled=!busy && (enabled||i==3||i==5);}
    /// <summary>
    /// Builds a read-only grid with single full-row selection that shows DBNull cells as a dash.
    /// </summary>
    private DataGridView CreateGrid()
    {
        var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows=false, MultiSelect=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible=false, BackgroundColor=Color.White, BorderStyle=BorderStyle.None, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None, EnableHeadersVisualStyles=false, ColumnHeadersVisible=true, ColumnHeadersHeight=44, ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing, RightToLeft=RightToLeft.Yes, AllowUserToOrderColumns=true };
        g.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=ink,ForeColor=Color.White,SelectionBackColor=ink,SelectionForeColor=Color.White,Font=Font,Alignment=DataGridViewContentAlignment.MiddleCenter};
        g.DefaultCellStyle=new DataGridViewCellStyle{Font=Font,BackColor=Color.White,ForeColor=ink,SelectionBackColor=Color.FromArgb(218,234,248),SelectionForeColor=ink,Padding=new Padding(4),NullValue="—",Alignment=DataGridViewContentAlignment.MiddleCenter};
        g.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(246,249,252);g.RowTemplate.Height=37;
        g.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = g.Columns[e.ColumnIndex].Name;
            // Sign colouring applies to profit, return, unrealized and price-difference columns,
            // and only to decimal values; a DBNull cell keeps the default ink. For example, −150
            // turns red and 0 turns green.
            if((col.Contains("ربح")||col.Contains("عائد")||col=="غير المحقق"||col=="فرق السعر") && e.Value is decimal v) e.CellStyle.ForeColor=v<0?red:green;
        };
        return g;
    }
    // Accept the broker's Arabic, Persian and Latin digit shapes, and the same
    // instrument written as a symbol followed by its official numeric code.
    private static string Key(string? s){ var text=new System.Text.StringBuilder(); foreach(var original in s??""){ var c=original; if(char.GetUnicodeCategory(c)==System.Globalization.UnicodeCategory.Format)continue; if(c>='\u0660'&&c<='\u0669')text.Append((char)('0'+(c-'\u0660'))); else if(c>='\u06f0'&&c<='\u06f9')text.Append((char)('0'+(c-'\u06f0'))); else text.Append(c); } var t=text.ToString().Trim(); int separator=t.IndexOfAny(new[]{'—','–','-'}); if(separator>0){ var code=t[..separator].Trim(); if(code.Length>0&&code.All(ch=>ch>='0'&&ch<='9'))t=code; } return decimal.TryParse(t,System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var value)&&value>=0&&value==decimal.Truncate(value)?value.ToString("0",CultureInfo.InvariantCulture):t; }
    /// <summary>
    /// Reads the stock cell of the current holdings row as it is shown, which is the code used as
    /// the group key.
    /// </summary>
    private string? SelectedSymbol()=>holdingsGrid.CurrentRow?.Cells["السهم"]?.Value?.ToString();

    /// <summary>
    /// The symbol goes through StockKey first, so a name and its code find the same price. It
    /// returns false for a missing or ambiguous LAST.
    /// </summary>
    public bool TryGetPrice(string symbol, out decimal price) => lastPrices.TryGetValue(StockKey(symbol), out price);
    /// <summary>
    /// Reloads state for the timer and the refresh button. A failure leaves the previous data and
    /// ready unchanged and only updates the status line, plus a message box when showError is true.
    /// </summary>
    private async Task ReloadAsync(bool showError)
    {
        // A refresh is skipped while a dialog is open, so an open dialog's preview is not
        // recomputed against new lots underneath it.
        if (busy || dialogOpen || IsDisposed) return; busy = true; SetActions(false);
        try { await ReadStateAsync(); ready = true; RebuildTables(); status.ForeColor = green; status.Text = $"آخر جلب ناجح: {lastUpdate:HH:mm:ss}  |  الأسعار من DailyPrice  |  النتائج قبل الرسوم والضرائب"; }
        catch (Exception ex) { status.ForeColor = red; status.Text = $"تعذر التحديث؛ البيانات المعروضة من آخر جلب ناجح. {(lastUpdate.HasValue?lastUpdate.Value.ToString("HH:mm:ss"):"")}"; if(showError) MessageBox.Show(this,"تعذر تحميل المحفظة:\n" + ex.Message); }
        finally { busy = false; SetActions(ready); }
    }
    /// <summary>
    /// Reads the complete state; it throws without changing any field when a step fails. The fields
    /// are replaced only in the final assignment, so a partial read never mixes old and new data.
    /// </summary>
    private async Task ReadStateAsync()
    {
        PortfolioHttp.VerifyUser(userId);
        // An unconfirmed command is resent first. If it is still unconfirmed this call throws, so
        // no state is shown until the earlier change is resolved.
        if(pendingOperation!=null)await CompletePendingAsync();
        var snapshot=await PortfolioHttp.SendAsync<PortfolioStateReply>(userId,HttpMethod.Get,"api/smart-portfolio/state");
        var capital=snapshot.Capital;
        var positions=snapshot.Positions;
        var sales=snapshot.Sales;
        var prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var quotes=await ReadQuotesAsync();
        // Only positive LAST prices enter the price map, so an ambiguous or missing price leaves
        // the stock unpriced.
        foreach(var pair in quotes)if(pair.Value.Last>0)prices[pair.Key]=pair.Value.Last;
        // A corrupt lot would otherwise silently change capital, exposure
        // and result totals.
        if (positions.Any(p=>p.Quantity<=0||p.RemainingQuantity<0||p.RemainingQuantity>p.Quantity||p.PurchasePrice<=0)) throw new InvalidOperationException("توجد دفعة بكمية أو سعر غير صالح في البيانات القديمة؛ يلزم تصحيحها قبل متابعة الحساب.");
        // All the snapshot fields are assigned together, so revision, lots, sales and prices
        // always come from the same read.
        portfolioRevision=snapshot.Revision;portfolioCapital=capital;portfolio = positions; tradeLog = sales; lastPrices = prices;marketQuotes=quotes;lastUpdate = DateTime.Now;
    }
    /// <summary>
    /// Builds a table whose first column is the text stock column, followed by one decimal column
    /// for each name given.
    /// </summary>
    private static DataTable NewTable(params string[] numeric) { var t=new DataTable(); t.Columns.Add("السهم",typeof(string)); foreach(var c in numeric)t.Columns.Add(c,typeof(decimal)); return t; }
    /// <summary>
    /// Turns the current state into the holdings and sales tables, fills the six metric cards and
    /// the cash summary, then reapplies the filters.
    /// </summary>
    private void RebuildTables()
    {
        var holdings=NewTable("الكمية المتبقية","متوسط سعر الشراء","سعر الإغلاق","فرق السعر","تكلفة المركز","القيمة السوقية","غير المحقق","العائد %"); holdings.Columns.Add("حالة السعر");holdings.Columns.Add("اسم الشركة");
        decimal cost=0, marketValue=0; int missing=0;
        // Only lots with shares left are counted. They are grouped by StockKey, so lots recorded
        // under a name and under its code form one row.
        foreach(var grp in portfolio.Where(p=>p.RemainingQuantity>0).GroupBy(p=>StockKey(p.Symbol),StringComparer.OrdinalIgnoreCase))
        {
            // For example, lots of 60 at 20 and 40 at 25 give quantity 100, cost 2,200 and an
            // average of 22. At price 24 the market value is 2,400, unrealized 200 and return 200
            // / 2,200 × 100 ≈ 9.09%. An unpriced stock adds its cost but increases missing instead
            // of the market value.
            decimal qty=grp.Sum(p=>p.RemainingQuantity), c=grp.Sum(p=>p.PurchasePrice*p.RemainingQuantity); bool hasPrice=TryGetPrice(grp.Key,out var px); decimal m=px*qty; cost+=c; if(hasPrice)marketValue+=m; else missing++;
            // Without a price, each price-based cell is DBNull, which shows as a dash and is
            // excluded by the winners and losers filters.
            holdings.Rows.Add(grp.Key,qty,c/qty,hasPrice?px:DBNull.Value,hasPrice?px-c/qty:DBNull.Value,c,hasPrice?m:DBNull.Value,hasPrice?m-c:DBNull.Value,hasPrice?(m-c)/c*100:DBNull.Value,hasPrice?"متاح":"غير متاح / ملتبس",StockName(grp.Key));
        }
        holdingsTable=holdings;

        // A quote disappearing from the current provider snapshot does not
        // mean a recorded sale changed. The sales journal keeps its recorded
        // result instead of recalculating it from a later snapshot.
        var history=NewTable("الكمية","سعر الشراء","سعر البيع","تكلفة المباع","حصيلة البيع","الربح / الخسارة","العائد %");
        // The hidden sale-id column is what BindPreservingView uses to keep the selection and what
        // DeleteSelectedSaleAsync reads.
        history.Columns.Add("تاريخ الشراء",typeof(DateTime));history.Columns.Add("تاريخ البيع",typeof(DateTime));history.Columns.Add("معرف البيع",typeof(Guid));
        // Newest sales come first. The return is left empty when the recorded buy price is not
        // positive, which avoids dividing by zero.
        foreach(var s in tradeLog.OrderByDescending(x=>x.SellDate)) history.Rows.Add(s.Symbol,s.Quantity,s.BuyPrice,s.SellPrice,s.BuyPrice*s.Quantity,s.SellPrice*s.Quantity,s.Profit,s.BuyPrice>0?(s.SellPrice-s.BuyPrice)/s.BuyPrice*100:DBNull.Value,s.BuyDate,s.SellDate,s.TradeId);
        historyTable=history;
        decimal profit=tradeLog.Sum(x=>x.Profit);
        // Market value, unrealized and overall result are shown only when every open stock has a
        // price; a single missing price blanks all three.
        SetMetric(0,cost); SetMetric(1,missing==0?marketValue:null); SetMetric(2,missing==0?marketValue-cost:null);
        SetMetric(3,tradeLog.Where(x=>x.Profit>0).Sum(x=>x.Profit)); SetMetric(4,tradeLog.Where(x=>x.Profit<0).Sum(x=>x.Profit)); SetMetric(5,missing==0?profit+marketValue-cost:null);
        // The blanked cards get explanatory text, and card 2 shows how many stocks lack a price.
        if(missing>0) { metrics[1].Text="التقييم غير مكتمل"; metrics[2].Text=$"سعر {missing} سهم غير متاح"; metrics[5].Text="التقييم غير مكتمل"; }
        // The cash line appears only once a capital exists. Its figure comes from AvailableCash,
        // so it counts all lots, not just the filtered ones.
        cashSummary.Text=portfolioCapital==null?"حدد رأس مال المحفظة لتفعيل الشراء":$"رأس المال: {portfolioCapital:N2} | المتاح للشراء: {AvailableCash:N2} ريال";
        ApplyFilters();
    }
    /// <summary>
    /// A null value shows a dash. Negative values are red; other values are green from card 2
    /// onward and ink for the two cost and value cards.
    /// </summary>
    private void SetMetric(int i,decimal? n){var l=metrics[i];l.Text=n.HasValue?n.Value.ToString("N2")+" ريال":"—";l.ForeColor=n<0?red:i>=2?green:ink;}
    /// <summary>
    /// Filters the stored tables by the search text and the status filter, binds the results,
    /// updates the tab counts and the details label.
    /// </summary>
    private void ApplyFilters()
    {
        // Before the first successful load there is nothing to filter. historyTable is set in the
        // same pass, so it is non-null whenever holdingsTable is.
        if (holdingsTable == null) return;
        // The search matches code or company name. Filter 1 keeps rows with a positive unrealized
        // result, filter 2 a negative one, filter 3 only unpriced rows. Unpriced rows never count
        // as winners or losers, and a zero result appears in neither group.
        string text=search.Text.Trim(); var dt=holdingsTable.Clone(); foreach(DataRow r in holdingsTable.Rows){ if(r["السهم"].ToString().IndexOf(text,StringComparison.OrdinalIgnoreCase)<0 && r["اسم الشركة"].ToString().IndexOf(text,StringComparison.OrdinalIgnoreCase)<0)continue; bool unrealized=r["غير المحقق"]!=DBNull.Value; decimal pv=unrealized?(decimal)r["غير المحقق"]:0; if((filter.SelectedIndex==1&&(!unrealized||pv<=0))||(filter.SelectedIndex==2&&(!unrealized||pv>=0))||(filter.SelectedIndex==3&&unrealized))continue; dt.ImportRow(r);} BindPreservingView(holdingsGrid,dt,"السهم");
        // Sales are matched on the stock column only, because the sales table has no company-name
        // column.
        var hist=historyTable.Clone(); foreach(DataRow r in historyTable.Rows) if(r["السهم"].ToString().IndexOf(text,StringComparison.OrdinalIgnoreCase)>=0) hist.ImportRow(r); BindPreservingView(historyGrid,hist,"معرف البيع");
        tabs.TabPages[0].Text=$"المراكز المفتوحة ({dt.Rows.Count})"; tabs.TabPages[1].Text=$"سجل المبيعات ({hist.Rows.Count})"; UpdateDetails();
    }

    /// <summary>
    /// Rebinds a grid to a new table while keeping the selected row, the scroll positions, the
    /// sort, the column widths and the user's column order. Setting DataSource regenerates the
    /// columns, which would otherwise lose all of these.
    /// </summary>
    private void BindPreservingView(DataGridView g,DataTable t,string key)
    {
        // The selection is remembered by the key column's value, not by index, because the new
        // table can have different rows in a different order.
        string? selected=g.CurrentRow?.Cells[key]?.Value?.ToString(); int scroll=g.FirstDisplayedScrollingRowIndex; int hScroll=g.HorizontalScrollingOffset;
        string? sortColumn=g.SortedColumn?.Name; ListSortDirection sortDirection=g.SortOrder==System.Windows.Forms.SortOrder.Descending?ListSortDirection.Descending:ListSortDirection.Ascending;
        var widths=g.Columns.Cast<DataGridViewColumn>().ToDictionary(c=>c.Name,c=>c.Width); var preferredOrder=g.Columns.Cast<DataGridViewColumn>().OrderBy(c=>c.DisplayIndex).Select(c=>c.Name).ToList();
        g.DataSource=t;
        // Saved widths win. New columns get 85 for the stock, 155 for the company name and 115
        // otherwise. Quantity columns show no decimals, other decimals two, and the sale id stays
        // hidden.
        foreach(DataGridViewColumn c in g.Columns){c.Width=widths.ContainsKey(c.Name)?widths[c.Name]:c.Name=="السهم"?85:c.Name=="اسم الشركة"?155:115;c.SortMode=DataGridViewColumnSortMode.Automatic;if(c.ValueType==typeof(decimal))c.DefaultCellStyle.Format=c.Name.Contains("الكمية")?"N0":"N2";if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="yyyy-MM-dd HH:mm";if(c.Name=="معرف البيع")c.Visible=false;}
        for(int i=0;i<preferredOrder.Count;i++)if(g.Columns.Contains(preferredOrder[i]))g.Columns[preferredOrder[i]].DisplayIndex=i;
        // The default order is applied only on the first bind of the holdings grid. The sales
        // grid, which has no company column, keeps its table order.
        if (preferredOrder.Count==0 && g.Columns.Contains("اسم الشركة")) { string[] order={"السهم","اسم الشركة","الكمية المتبقية","متوسط سعر الشراء","سعر الإغلاق","فرق السعر","غير المحقق","العائد %","تكلفة المركز","القيمة السوقية","حالة السعر"}; for(int i=0;i<order.Length;i++)g.Columns[order[i]].DisplayIndex=i; }
        if(sortColumn!=null && g.Columns.Contains(sortColumn)) g.Sort(g.Columns[sortColumn],sortDirection);
        // Setting CurrentCell to the matching row restores the selection, and with it the details
        // label.
        if(selected!=null) foreach(DataGridViewRow r in g.Rows) if(r.Cells[key].Value?.ToString()==selected){ g.CurrentCell=r.Cells["السهم"]; break; }
        // A saved scroll row past the end of a shorter table is ignored rather than throwing.
        if(scroll>=0&&scroll<g.Rows.Count)g.FirstDisplayedScrollingRowIndex=scroll; g.HorizontalScrollingOffset=hScroll;
    }
    /// <summary>
    /// Shows the average cost, latest price and current result of the selected stock, plus the
    /// realized total over all its sales.
    /// </summary>
    private void UpdateDetails()
    {
        string? symbol=SelectedSymbol();
        // An empty selection means the filter left no rows or no lots are open.
        if(string.IsNullOrEmpty(symbol)){details.Text="لا توجد مراكز ضمن البحث الحالي. استخدم تسجيل شراء لإضافة صفقة.";return;}
        // These figures are recomputed from the lots with SameStock instead of read from the grid
        // row, so they do not depend on the row's rounding.
        var lots=portfolio.Where(p=>SameStock(p.Symbol,symbol) && p.RemainingQuantity>0).ToList();
        decimal profit=tradeLog.Where(x=>SameStock(x.Symbol,symbol)).Sum(x=>x.Profit);
        decimal qty=lots.Sum(x=>x.RemainingQuantity),cost=lots.Sum(x=>x.RemainingQuantity*x.PurchasePrice);
        // For example, an average of 22 and a price of 24 with 100 shares give a difference of
        // +2.00 and a current result of 200. The format string prints the difference with an
        // explicit sign.
        decimal avg=qty>0?cost/qty:0; if(TryGetPrice(symbol,out var px)){decimal diff=px-avg,u=diff*qty;details.ForeColor=u<0?red:green;details.Text=$"{symbol} — {StockName(symbol)}  |  متوسط الشراء: {avg:N2}  ←  آخر سعر: {px:N2}  |  فرق السهم: {diff:+0.00;-0.00;0.00} ريال\nالربح / الخسارة الحالية: {u:N2} ريال  |  العائد: {(cost>0?u/cost*100:0):N2}%  |  صافي المحقق: {profit:N2} ريال (قبل الرسوم)";}
        else {details.ForeColor=red;details.Text=$"{symbol} — {StockName(symbol)} | متوسط الشراء: {avg:N2} | آخر سعر غير متاح؛ المقارنة متوقفة حتى وصول السعر.";}
    }
    /// <summary>
    /// Builds a fixed-size, right-to-left dialog with the form's font and colours, centred on its
    /// parent.
    /// </summary>
    private Form Dialog(string title,int height=460){ var f=new Form{Text=title,Size=new Size(650,height),StartPosition=FormStartPosition.CenterParent,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true,Font=Font,BackColor=BackColor,ForeColor=ink,MinimizeBox=false,MaximizeBox=false,FormBorderStyle=FormBorderStyle.FixedDialog}; return f; }
    /// <summary>
    /// A quantity field takes whole numbers from 1 to int.MaxValue; a price field takes 0.0001 to
    /// 1,000,000,000 with four decimals. The initial value is clamped into that range, so 0 becomes
    /// the minimum.
    /// </summary>
    private NumericUpDown Number(decimal value,bool quantity) { var n=new NumericUpDown{Minimum=quantity?1:.0001m,Maximum=quantity?int.MaxValue:1000000000,DecimalPlaces=quantity?0:4,ThousandsSeparator=true,Dock=DockStyle.Fill}; n.Value=Math.Max(n.Minimum,Math.Min(n.Maximum,value)); return n; }
    private TableLayoutPanel Fields(Form f) {var t=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(18),AutoScroll=true};t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,150));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));f.Controls.Add(t);return t;}
    /// <summary>
    /// Each call adds one fixed-height row to the panel, with the caption in column 0 and the
    /// control in column 1.
    /// </summary>
    private void Field(TableLayoutPanel p,string title,Control c,int height=45){int r=p.RowCount++;p.RowStyles.Add(new RowStyle(SizeType.Absolute,height));p.Controls.Add(new Label{Text=title,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight},0,r);p.Controls.Add(c,1,r);}

    /// <summary>
    /// Opens the buy or sell dialog. It shows the live quote and a preview before costs, and sends
    /// one command on confirmation. Buying can compute the quantity from an amount and the
    /// available cash; selling previews a first-in, first-out split across lots.
    /// </summary>
    private void OpenTradeDialog(bool sell,string? requestedSymbolCode=null)
    {
        if (!ready||busy || dialogOpen) return;
        // Buying needs a capital. The capital dialog is opened first, and the buy dialog continues
        // only if a capital was then saved and the save left the form ready.
        if (!sell && portfolioCapital==null)
        {
            OpenCapitalDialog();
            if (portfolioCapital==null || !ready) return;
        }
        // A symbol passed in goes through Key; otherwise the selected holdings row is used.
        string? selected=string.IsNullOrWhiteSpace(requestedSymbolCode) ? SelectedSymbol() : Key(requestedSymbolCode);
        if(sell&&string.IsNullOrEmpty(selected)){MessageBox.Show(this,"حدد السهم من جدول المراكز أولا.");return;}
        using var f=Dialog(sell?"تسجيل بيع — الأسعار والمقارنة":"تسجيل شراء — الأسعار والمقارنة",690);
        var panel=Fields(f);
        var symbol=new ComboBox{Dock=DockStyle.Fill,AutoCompleteMode=AutoCompleteMode.None,AutoCompleteSource=AutoCompleteSource.None,DropDownStyle=sell?ComboBoxStyle.DropDownList:ComboBoxStyle.DropDown};
        // A sale lists only the chosen stock. A buy lists each quote once, deduplicated by code or
        // name and ordered by code, with the code-and-name text from ToString.
        if(sell)symbol.Items.Add(selected!);else symbol.Items.AddRange(marketQuotes.Values.GroupBy(x=>x.Id.Length>0?x.Id:x.Name).Select(x=>x.First()).OrderBy(x=>x.Id).Cast<object>().ToArray());
        if(sell)symbol.SelectedIndex=0;else if(!string.IsNullOrEmpty(selected))for(int i=0;i<symbol.Items.Count;i++)if(SameStock(((MarketQuote)symbol.Items[i]).Id,selected)){symbol.SelectedIndex=i;break;}
        // An unmatched requested Buy symbol is shown as typed text; otherwise
        // the first quote is preselected.
        if(!sell&&symbol.SelectedIndex<0){if(!string.IsNullOrWhiteSpace(requestedSymbolCode))symbol.Text=selected!;else if(symbol.Items.Count>0)symbol.SelectedIndex=0;}
        // The buy quantity may be 0 here, because update computes it from the amount and can
        // result in zero whole shares.
        var qty=Number(1,true);if(!sell)qty.Minimum=0;var price=Number(0,false);price.Minimum=0;price.Value=0;
        var date=new DateTimePicker{Dock=DockStyle.Fill,Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd HH:mm",Value=DateTime.Now,MaxDate=DateTime.Now};
        // Works out the symbol a command would record. A sale uses the resolved selected stock. A
        // buy uses the selected quote's code, or its name when it has none, as long as the typed
        // text is empty or matches that quote; otherwise the typed text goes through StockKey.
        string dialogSymbol()
        {
            if(sell)return StockKey(selected);
            var typed=Key(symbol.Text);
            if(symbol.SelectedItem is MarketQuote selectedQuote&&(typed.Length==0||typed==Key(selectedQuote.ToString())||typed==Key(selectedQuote.Id)||typed==Key(selectedQuote.Name)))
                return selectedQuote.Id.Length>0?selectedQuote.Id:selectedQuote.Name;
            // StockKey is the canonical fallback for a typed symbol.
            return StockKey(typed);
        }
        var preview=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight};
        var save=new Button{Text=sell?"تأكيد تسجيل البيع":"تأكيد تسجيل الشراء",Dock=DockStyle.Fill,BackColor=sell?red:green,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        var book=new Label{Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=ink,Padding=new Padding(8),TextAlign=ContentAlignment.MiddleRight,Text="اختر السهم لعرض آخر سعر والطلب والعرض."};
        var useLast=new Button{Text="استخدام آخر سعر",AutoSize=true,BackColor=Color.FromArgb(219,237,248),FlatStyle=FlatStyle.Flat};
        var allocation=new ComboBox{Dock=DockStyle.Fill,DropDownStyle=ComboBoxStyle.DropDownList};allocation.Items.AddRange(new object[]{"مبلغ جزئي","كامل الرصيد المتاح","إدخال الكمية يدويا"});allocation.SelectedIndex=0;
        // calculating guards update against itself, because setting budget or qty below raises
        // ValueChanged, which calls update again.
        var budget=Number(0,false);budget.Minimum=0;budget.Value=0;bool calculating=false;
        // Recomputes the preview and decides whether saving is allowed. It runs on every input
        // change, after each quote fetch, and once more just before saving.
        Action update=()=>
        {
            if(calculating)return;
            if(!sell)
            {
                // Negative cash is treated as zero, so any buy is then refused.
                decimal available=Math.Max(0m,AvailableCash);
                calculating=true;try{
                    // Mode 0 takes an amount, mode 1 uses the whole available cash, mode 2 takes a
                    // typed quantity. Only the field that mode uses stays editable.
                    budget.Enabled=allocation.SelectedIndex==0;qty.Enabled=allocation.SelectedIndex==2;
                    if(allocation.SelectedIndex==1)budget.Value=Math.Min(budget.Maximum,available);
                    // The quantity is the whole number of shares the amount buys. For example, an
                    // amount of 5,000 at price 24 gives floor(208.33) = 208 shares costing 4,992,
                    // leaving 4,008 of 9,000. An amount above the cash is capped to the cash here,
                    // but the ok check below still refuses it.
                    if(allocation.SelectedIndex!=2)qty.Value=price.Value>0?Math.Min(qty.Maximum,Math.Floor(Math.Min(budget.Value,available)/price.Value)):0;
                }finally{calculating=false;}
                var cost=qty.Value*price.Value;
                // Saving needs at least one share, a positive price, a cost within the cash and a
                // symbol. In amount mode the typed amount itself must not exceed the cash.
                bool ok=qty.Value>=1&&price.Value>0&&cost<=available&&dialogSymbol().Length>0
                        &&(allocation.SelectedIndex!=0||budget.Value<=available);
                preview.Text=$"الرصيد المتاح: {available:N2} ريال | الكمية: {qty.Value:N0}\n"+
                    $"تكلفة الشراء: {cost:N2} | المتبقي بعد الشراء: {available-cost:N2} ريال\n"+
                    (allocation.SelectedIndex==0&&budget.Value>available?"المبلغ المدخل أكبر من الرصيد المتاح.":qty.Value<1?"المبلغ لا يكفي لشراء سهم واحد بالسعر الحالي.":"الكمية أسهم كاملة؛ الحساب قبل الرسوم والضرائب.");
                preview.ForeColor=ok?ink:red;save.Enabled=ok;return;
            }
            try
            {
                // PlanSale throws for a quantity above the shares held, for an earlier date or for
                // a zero price. The message then becomes the preview and saving is disabled.
                var plan=PlanSale(selected!,(int)qty.Value,price.Value,date.Value); var sold=plan.Sum(x=>x.BuyPrice*x.Quantity); var proceeds=qty.Value*price.Value; var pl=proceeds-sold;
                // The available count is summed as long, so many large lots cannot overflow the
                // figure.
                preview.Text=$"المتاح: {portfolio.Where(p=>SameStock(p.Symbol,selected) && p.RemainingQuantity>0).Sum(p=>(long)p.RemainingQuantity):N0} | حصيلة البيع: {proceeds:N2}\nتكلفة المباع: {sold:N2} | الربح / الخسارة: {pl:N2} ريال\nالعائد: {(sold>0?pl/sold*100:0):N2}% — قبل الرسوم";
                preview.ForeColor=pl<0?red:green; save.Enabled=true;
            }
            catch(Exception ex){preview.Text=ex.Message;preview.ForeColor=red;save.Enabled=false;}
        };
        // requestVersion counts quote requests. Each response is used only if it is still the
        // newest, which discards a slow earlier reply.
        allocation.SelectedIndexChanged+=(_,_)=>update(); budget.ValueChanged+=(_,_)=>update(); qty.ValueChanged+=(_,_)=>update(); price.ValueChanged+=(_,_)=>update();date.ValueChanged+=(_,_)=>update();int requestVersion=0;bool quotePending=false,committing=false;string? requestedSymbol=null;
        // Fetches quotes for the dialog's symbol and shows price and depth. When fillPrice is true
        // it also clears and then refills the execution price with LAST. Results are dropped if a
        // newer request started, the symbol changed, saving began or the dialog closed.
        async Task refreshQuote(bool fillPrice)
        {
            var symbolValue=dialogSymbol();
            if(string.IsNullOrWhiteSpace(symbolValue)){book.Text="اختر السهم أو أدخل رقمه لعرض الأسعار.";price.Value=0;return;}
            // A timer refresh is skipped while another fetch is in flight. A user-driven refresh
            // starts anyway and makes the earlier one stale.
            if(quotePending&&!fillPrice)return;int version=++requestVersion;requestedSymbol=symbolValue;quotePending=true;
            if(fillPrice){price.Value=0;book.Text="جارٍ جلب آخر سعر والطلب والعرض...";}
            try
            {
                var quotes=await ReadQuotesAsync();
                // The symbol is checked again after the await, because the user may have switched
                // stocks while the request ran.
                if(f.IsDisposed||version!=requestVersion||committing||symbolValue!=dialogSymbol())return;
                if(!quotes.TryGetValue(symbolValue,out var q)){book.Text="لا يوجد سجل سعر وحيد مطابق لهذا الرقم أو الاسم. أدخل سعر التنفيذ يدويا إن لزم.";return;}
                // Keep the form's quote and price maps in step with this fetch.
                marketQuotes=quotes;
                // The price map is rebuilt from the same fetch, so TryGetPrice and the save check
                // see these prices at once.
                lastPrices=quotes.Where(x=>x.Value.Last>0).ToDictionary(x=>x.Key,x=>x.Value.Last,StringComparer.OrdinalIgnoreCase);
                string good(decimal v)=>v>0?v.ToString("N2"):"—";
                book.Text=$"{q.Id} — {q.Name}\nآخر سعر (LAST): {good(q.Last)} ريال\nالطلب: {good(q.Bid)}  |  كمية الطلب: {q.BidQty:N0}\nالعرض: {good(q.Offer)}  |  كمية العرض: {q.OfferQty:N0}\nآخر جلب: {DateTime.Now:HH:mm:ss}  {q.Note}";
                // Zero means no LAST, so the price field is left at 0 for the user to type.
                if(fillPrice&&q.Last>0)price.Value=Math.Min(price.Maximum,q.Last);
            }catch{if(!f.IsDisposed&&version==requestVersion){book.Text="تعذر جلب الأسعار. سعر التنفيذ المدخل لم يتغير؛ حاول التحديث لاحقا.";}}
            finally { if (!f.IsDisposed && version == requestVersion) { quotePending = false; update(); } }
        }
        // The refresh is posted with BeginInvoke so it runs after the selection change has
        // finished and the new text is in place. No refresh is posted before the dialog's handle
        // exists.
        symbol.SelectedIndexChanged+=(_,_)=>{if(f.IsHandleCreated)f.BeginInvoke(new Action(async()=>{if(!f.IsDisposed&&!committing)await refreshQuote(true);}));};
        // Leaving the field after typing fetches only when the resolved symbol differs from the
        // last one requested.
        symbol.Leave+=async(_,_)=>{if(requestedSymbol!=dialogSymbol())await refreshQuote(true);};
        useLast.Click+=async(_,_)=>await refreshQuote(true);
        var quoteTimer=new System.Windows.Forms.Timer{Interval=10_000};
        quoteTimer.Tick+=async(_,_)=>{if(!committing)await refreshQuote(false);};
        f.Shown+=async(_,_)=>{await refreshQuote(true);if(!f.IsDisposed)quoteTimer.Start();};
        // Bumping the version makes any reply still in flight stale, so it does not write to the
        // closed dialog.
        f.FormClosed+=(_,_)=>{requestVersion++;quoteTimer.Stop();quoteTimer.Dispose();}; // late manual response must not touch a disposed dialog
        // A buy shows the mode and amount fields; a sale does not. The rest of the layout is the
        // same.
        if(!sell){Field(panel,"السهم",symbol);Field(panel,"بيانات السوق",book,125);Field(panel,"",useLast,36);Field(panel,"طريقة الشراء",allocation);Field(panel,"مبلغ الشراء",budget);Field(panel,"الكمية",qty);Field(panel,"سعر التنفيذ",price);}else{Field(panel,"السهم",symbol);Field(panel,"بيانات السوق",book,125);Field(panel,"",useLast,36);Field(panel,"الكمية",qty);Field(panel,"سعر التنفيذ",price);}
        Field(panel,"تاريخ التنفيذ",date);Field(panel,"معاينة قبل الرسوم",preview,100);Field(panel,"",save);
        save.Click+=async(_,_)=>
        {
            if(committing)return;
            // Re-evaluate the exact inputs on this final click.
            update();
            if(!save.Enabled)return;
            string? sym=dialogSymbol();
            if(price.Value<=0){
                MessageBox.Show(f,"أدخل سعر تنفيذ أكبر من صفر أو استخدم آخر سعر.");return;
            }
            if(sym.Length==0){
                MessageBox.Show(f,"أدخل اسم السهم كما يظهر في قاعدة الأسعار.");return;
            }
            // A buy for a symbol without a known price needs a yes to the confirmation, so a typo
            // is not recorded silently.
            if(!sell&&!lastPrices.ContainsKey(sym)&&
               // Do not persist a private Buy symbol just because market
               // data is unavailable. An operator must explicitly confirm a
               // manually typed symbol before it enters the ledger.
               MessageBox.Show(f,"لا يوجد سعر متاح لهذا الاسم. هل تريد تسجيل الشراء بالاسم المدخل؟","التحقق من اسم السهم",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            // committing stops the timer and makes the in-flight quote replies stale, so no price
            // or symbol changes while the command runs.
            committing=true;quoteTimer.Stop();requestVersion++;
            allocation.Enabled=budget.Enabled=false;save.Enabled=false;
            symbol.Enabled=qty.Enabled=price.Enabled=date.Enabled=useLast.Enabled=false;f.ControlBox=false;
            // The quantity is cast to int; NumericUpDown limits it to whole values up to
            // int.MaxValue. The date is sent marked Unspecified, as picked.
            var ok=await ExecuteMutationAsync(new PortfolioCommand{
                Action=sell?"sell":"buy",Symbol=sym,
                Quantity=(int)qty.Value,Price=price.Value,
                Date=DateTime.SpecifyKind(date.Value,DateTimeKind.Unspecified)});
            f.ControlBox=true;
            // Close only after a confirmed financial commit. A failed commit
            // keeps the operator's rejected inputs and current quote context.
            if(ok){f.DialogResult=DialogResult.OK;f.Close();}
            else{committing=false;allocation.Enabled=true;symbol.Enabled=qty.Enabled=price.Enabled=date.Enabled=useLast.Enabled=true;
                // quotePending is cleared here because the stale request's finally block did not
                // clear it. update then re-enables the amount field for the current mode.
                quotePending=false;quoteTimer.Start();update();}
        }; f.FormClosing+=(_,e)=>{if(busy)e.Cancel=true;}; update(); dialogOpen=true;try{f.ShowDialog(this);}finally{dialogOpen=false;}
    }
    /// <summary>
    /// Splits a sale across open lots, oldest purchase first, and returns one sale row per lot
    /// used. Ties in date are broken by lot id. Only the preview calls it.
    /// </summary>
    private List<TradeLogEntry> PlanSale(string symbol,int quantity,decimal price,DateTime date)
    {
        if(quantity<=0||price<=0)throw new InvalidOperationException("الكمية والسعر يجب أن يكونا أكبر من صفر.");
        var lots=portfolio.Where(p=>SameStock(p.Symbol,symbol) && p.RemainingQuantity>0).OrderBy(p=>p.PurchaseDate).ThenBy(p=>p.TransactionId).ToList();
        // Summing as long keeps a large total from overflowing before it is compared.
        if(lots.Sum(x=>(long)x.RemainingQuantity)<quantity)throw new InvalidOperationException("الكمية المطلوبة أكبر من الكمية المتاحة للبيع.");
        // A sale dated before an already recorded sale of the same stock is refused.
        if(tradeLog.Any(x=>SameStock(x.Symbol,symbol)&&x.SellDate>date))throw new InvalidOperationException("تاريخ البيع يجب ألا يسبق آخر بيع مسجل لهذا السهم.");
        var plan=new List<TradeLogEntry>();int remaining=quantity;
        foreach(var lot in lots)
        {
            // Only lots actually consumed are checked against the sale date; the loop stops as
            // soon as the quantity is covered.
            if(remaining==0)break; if(lot.PurchaseDate>date)throw new InvalidOperationException("تاريخ البيع يسبق تاريخ إحدى دفعات الشراء المطلوبة.");
            int used=Math.Min(remaining,lot.RemainingQuantity);
            // For example, with lots of 60 at 20 and 40 at 25, selling 80 at 30 uses 60 from the
            // first lot and 20 from the second. That is a cost of 1,200 + 500 = 1,700 against
            // proceeds of 2,400, a result of 700.
            plan.Add(new TradeLogEntry{TradeId=Guid.NewGuid(),Symbol=lot.Symbol,Quantity=used,BuyPrice=lot.PurchasePrice,SellPrice=price,BuyDate=lot.PurchaseDate,SellDate=date}); remaining-=used;
        }
        return plan;
    }

    /// <summary>
    /// Sends the pending command and clears it only on confirmation. A Success of false, or a
    /// network error, throws and leaves it pending, so the next ReadStateAsync sends the same
    /// command again.
    /// </summary>
    private async Task CompletePendingAsync()
    {
        if(pendingOperation==null)return;
        // Resend the pending command; a rejected command is dropped, an
        // unconfirmed one stays pending for the next refresh.
        try{var result=await PortfolioHttp.SendAsync<PortfolioCommandReply>(userId,HttpMethod.Post,"api/smart-portfolio/command",pendingOperation);if(!result.Success)throw new InvalidOperationException("لم يصل تأكيد حفظ العملية.");pendingOperation=null;}
        catch(HttpRequestException ex) when(ex.StatusCode==System.Net.HttpStatusCode.BadRequest||ex.StatusCode==System.Net.HttpStatusCode.Conflict){pendingOperation=null;throw;}
    }

    // Return true only when this mutation is confirmed committed.
    private async Task<bool> ExecuteMutationAsync(PortfolioCommand command)
    {
        // New commands are refused while another runs, before any load has succeeded, or while an
        // earlier one is unconfirmed.
        if(busy||!ready||pendingOperation!=null)return false;busy=true;SetActions(false); bool committedToServer=false;
        try
        {
            PortfolioHttp.VerifyUser(userId);
            // The revision from the last snapshot goes with the command.
            command.Revision=portfolioRevision;
            // The command is stored as pending before sending, so a lost reply can be resent
            // unchanged later.
            pendingOperation=command;
            await CompletePendingAsync();
            // From this point the command is confirmed, and an error in the reload below no longer
            // means it failed.
            committedToServer=true;
            await ReadStateAsync();ready=true;RebuildTables();status.ForeColor=green;status.Text=$"تم حفظ العملية | آخر جلب: {lastUpdate:HH:mm:ss} | الحسابات قبل الرسوم";
            return true;
        }
        catch(Exception ex){
            // Any error clears ready, which disables most actions until a refresh succeeds.
            ready=false; status.ForeColor=red;
            // The message depends on the stage reached: confirmed but not reloaded, sent but
            // unconfirmed (pending still set), or rejected.
            string reason=committedToServer?"تم حفظ العملية؛ أغلق الحوار واضغط تحديث. لا تكرر تسجيلها.":
                pendingOperation!=null?"لم يصل تأكيد العملية؛ أغلق الحوار واضغط تحديث للتحقق بنفس رقم العملية قبل تسجيل أي عملية جديدة.":
                "رفض الخادم العملية. أغلق الحوار واضغط تحديث قبل إعادة المحاولة.";
            // A confirmed command returns true even if the reload failed, so the calling dialog
            // closes and the command is not repeated.
            status.Text=reason; MessageBox.Show(this,reason+"\n"+ex.Message);return committedToServer;
        }
        finally{busy=false;SetActions(ready);}
    }

    // Removes a mistaken sale row; its profit or loss leaves the totals and
    // the shares are not restored to open positions.
    private async Task DeleteSelectedSaleAsync()
    {
        // Deletes the sale row selected in the sales grid after a warning that shows the effect on
        // cash.
        if(!ready || busy || dialogOpen)return;
        var row=historyGrid.CurrentRow;
        // The id comes from the hidden sale-id column, so the row is found by identity and not by
        // its position in a possibly filtered or resorted grid.
        if(row==null||!Guid.TryParse(Convert.ToString(row.Cells["معرف البيع"].Value),out var tradeId))
        {
            MessageBox.Show(this,"حدد صفا من سجل المبيعات أولا.");return;
        }
        var sale=tradeLog.FirstOrDefault(x=>x.TradeId==tradeId);
        // A row not found in the current tradeLog means a refresh changed the data since it was
        // shown.
        if(sale==null){MessageBox.Show(this,"حدّث المحفظة وأعد اختيار الصف.");return;}
        // Removing a sale removes its result from cash. For example, 9,000 with a profit of 200
        // becomes 8,800, and with a loss of −50 becomes 9,050.
        decimal cashAfter=AvailableCash-sale.Profit;
        string message="حذف صف البيع التجريبي المحدد؟\n"+
            $"السهم: {sale.Symbol} — {StockName(sale.Symbol)}\n"+
            $"الكمية: {sale.Quantity:N0} | تاريخ البيع: {sale.SellDate:yyyy-MM-dd HH:mm}\n"+
            $"الربح / الخسارة المراد إزالته: {sale.Profit:N2} ريال\n"+
            (portfolioCapital==null?"":"الرصيد المتاح بعد الحذف: "+cashAfter.ToString("N2")+" ريال\n")+
            "\nسيحذف هذا الصف فقط ويستبعد ربحه أو خسارته من الحسابات. لن تعاد الأسهم للمراكز المفتوحة ولن يتغير رأس المال. لا يمكن التراجع عن الحذف من هذه النافذة.";
        // dialogOpen is set during the confirmation so the timer refresh does not replace the
        // state behind it.
        dialogOpen=true;
        try
        {
            // No is the default button, so pressing Enter does not delete.
            if(MessageBox.Show(this,message,"حذف سجل تجريبي",MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
            await ExecuteMutationAsync(new PortfolioCommand{Action="delete-sale",Id=sale.TradeId});
        }
        finally{dialogOpen=false;}
    }

    /// <summary>
    /// Lists every buy lot of the selected stock, including fully sold ones, and offers to correct
    /// or delete one that was never sold from. Delete mode hides the correct button.
    /// </summary>
    private void OpenLots(bool deleteMode = false)
    {
        string? symbol = SelectedSymbol(); if (!ready || busy || dialogOpen || string.IsNullOrEmpty(symbol)) return;
        using var f = Dialog("دفعات الشراء — " + symbol, 520);
        // lots is fixed when the dialog opens, so list indexes stay aligned with it even though no
        // refresh runs while the dialog is open.
        var list=new ListBox{Dock=DockStyle.Fill,IntegralHeight=false}; var lots=portfolio.Where(x=>SameStock(x.Symbol,symbol)).OrderBy(x=>x.PurchaseDate).ToList();
        foreach(var p in lots)list.Items.Add($"{p.PurchaseDate:yyyy-MM-dd HH:mm} | الأصل: {p.Quantity} | المتبقي: {p.RemainingQuantity} | السعر: {p.PurchasePrice:N4}");
        var caption=new Label{Dock=DockStyle.Top,Height=75,Padding=new Padding(10),Text="اختر دفعة بعينها لتصحيح شراء أدخل بالخطأ. لا يمكن تعديل أو حذف دفعة بيع منها جزء؛ حفاظا على سجل الأرباح. الحذف ليس عملية بيع."};
        var actionsHost=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=55,FlowDirection=FlowDirection.LeftToRight};
        var edit=new Button{Text="تصحيح الدفعة",AutoSize=true,Height=40};var delete=new Button{Text="حذف إدخال خاطئ",AutoSize=true,Height=40};
        actionsHost.Controls.Add(edit);actionsHost.Controls.Add(delete);f.Controls.Add(list);f.Controls.Add(caption);f.Controls.Add(actionsHost);
        if(lots.Count>0)list.SelectedIndex=0;
        if(deleteMode){f.Text="حذف إدخال لم ينفذ — "+symbol;edit.Visible=false;}
        // Never persist against the index of a list rebuilt during refresh.
        // The command names the exact buy lot identifier chosen here.
        System.Func<StockTransaction?> chosen=()=>list.SelectedIndex>=0?lots[list.SelectedIndex]:null;
        // Lots partly or fully sold are refused because their sales refer to them. The correction
        // sub-dialog sends only when closed with its save button, which returns OK.
        edit.Click+=async(_,_)=>{var p=chosen();if(p==null)return;if(p.Quantity!=p.RemainingQuantity){MessageBox.Show(f,"لا يمكن تعديل دفعة بيع منها جزء.");return;}using var d=Dialog("تصحيح دفعة الشراء",280);var t=Fields(d);var q=Number(p.Quantity,true);var u=Number(p.PurchasePrice,false);var s=new Button{Text="حفظ التصحيح",Dock=DockStyle.Fill,DialogResult=DialogResult.OK};Field(t,"الكمية",q);Field(t,"سعر الشراء",u);Field(t,"",s);if(d.ShowDialog(f)!=DialogResult.OK)return;
            // The command names the lot by its TransactionId. On failure the buttons are
            // re-enabled so the user can try again or close.
            edit.Enabled=delete.Enabled=false;f.ControlBox=false;var ok=await ExecuteMutationAsync(new PortfolioCommand{Action="edit-lot",Id=p.TransactionId,Quantity=(int)q.Value,Price=u.Value});f.ControlBox=true;if(ok)f.Close();else {edit.Enabled=delete.Enabled=true;}
        };
        delete.Click+=async(_,_)=>{var p=chosen();if(p==null)return;if(p.Quantity!=p.RemainingQuantity){MessageBox.Show(f,"لا يمكن حذف دفعة بيع منها جزء.");return;}
            if(MessageBox.Show(f,"حذف دفعة الشراء المحددة لأنها إدخال خاطئ؟ لن يسجل هذا ربحا أو خسارة.","تأكيد الحذف",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            // Deletion sends only the lot id; the server recalculates cash from the remaining
            // lots.
            edit.Enabled=delete.Enabled=false;f.ControlBox=false;var ok=await ExecuteMutationAsync(new PortfolioCommand{Action="delete-lot",Id=p.TransactionId});f.ControlBox=true;if(ok)f.Close();else {edit.Enabled=delete.Enabled=true;}
        };
        // Closing is refused while a command runs, so the await does not resume into a closed
        // dialog.
        f.FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};dialogOpen=true;try{f.ShowDialog(this);}finally{dialogOpen=false;}}
    /// <summary>
    /// Builds a tab-separated text report. It takes the summary from the metric labels as currently
    /// shown and the tables in full, regardless of search and filter.
    /// </summary>
    private string Report()
    {
        var sb=new StringBuilder(); sb.AppendLine("مستكشف السوق — تقرير المحفظة"); sb.AppendLine("تاريخ التقرير: "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); sb.AppendLine("آخر جلب ناجح: "+(lastUpdate?.ToString("yyyy-MM-dd HH:mm:ss")??"غير متاح"));
        sb.AppendLine("الأرباح قبل الرسوم والضرائب. القيمة السوقية للأسهم لا تشمل النقد. البيع بطريقة FIFO.");
        // These labels parallel the six cards in order; the values are the cards' text, including
        // any incomplete-valuation note.
        var labels=new[]{"تكلفة المراكز","القيمة السوقية","غير المحقق","أرباح المبيعات","خسائر المبيعات","النتيجة الإجمالية"}; for(int i=0;i<labels.Length;i++)sb.AppendLine($"{labels[i]}: {metrics[i].Text}");
        sb.AppendLine(cashSummary.Text);sb.AppendLine("صافي المحقق: "+tradeLog.Sum(x=>x.Profit).ToString("N2")+" ريال");
        // The hidden sale id is left out. Empty cells print an unavailable marker, decimals use
        // invariant format with up to four decimals, and dates use minutes.
        foreach(var table in new[]{holdingsTable,historyTable}){sb.AppendLine();sb.AppendLine(table==holdingsTable?"المراكز المفتوحة":"سجل المبيعات (قد يتوزع البيع على عدة دفعات)");var cols=table.Columns.Cast<DataColumn>().Where(c=>c.ColumnName!="معرف البيع").ToArray();sb.AppendLine(string.Join("\t",cols.Select(c=>c.ColumnName)));foreach(DataRow r in table.Rows)sb.AppendLine(string.Join("\t",cols.Select(c=>r[c]==DBNull.Value?"غير متاح":r[c] is decimal v?v.ToString("0.####",CultureInfo.InvariantCulture):r[c] is DateTime d?d.ToString("yyyy-MM-dd HH:mm"):r[c].ToString())));}
        return sb.ToString();
    }
    /// <summary>
    /// Nothing is exported before the first load. The file is written as UTF-8 with a byte-order
    /// mark, and a write error becomes a message box.
    /// </summary>
    private void ExportReport(){if(!ready)return;using var dialog=new SaveFileDialog{Filter="تقرير نصي (*.txt)|*.txt",FileName="Portfolio_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".txt"};if(dialog.ShowDialog(this)==DialogResult.OK){try{File.WriteAllText(dialog.FileName,Report(),new UTF8Encoding(true));MessageBox.Show(this,"تم حفظ التقرير الكامل.");}catch(Exception ex){MessageBox.Show(this,"تعذر حفظ التقرير: "+ex.Message);}}}
    /// <summary>
    /// Shows the usage text, which states the first-in, first-out rule, the cash formula and that
    /// nothing goes to a broker.
    /// </summary>
    private void ShowHelp()=>MessageBox.Show(this,"1. حدد رأس مال المحفظة، ثم اختر كامل الرصيد أو مبلغا جزئيا لحساب الكمية تلقائيا، أو أدخل الكمية يدويا. يمنع تجاوز الرصيد.\n2. حدد سهما ثم اضغط بيع، أو انقر عليه مرتين، لمعاينة الحصيلة والربح قبل الحفظ.\n3. البيع الجزئي يخصم من أقدم دفعة أولا (FIFO).\n4. غير المحقق = القيمة الحالية ناقص تكلفة الكمية المتبقية.\n5. المحقق = حصيلة المبيعات ناقص تكلفة الكميات المباعة.\n6. النتيجة الإجمالية = المحقق + غير المحقق، قبل الرسوم والضرائب.\n7. المتاح للشراء = رأس المال + الربح المحقق - تكلفة المراكز المفتوحة. البيع يعيد حصيلته للرصيد. تعديل رأس المال يستبدل القيمة السابقة. الحساب قبل الرسوم والتوزيعات.\n8. السعر المفقود يظهر بشرطة ويوقف اكتمال التقييم؛ لا يستخدم سعر تقديري.\n9. اضغط عنوان أي عمود للفرز، واستخدم البحث وفلتر حالة المركز. الملخص والتقرير يشملان كامل المحفظة.\n10. زر حذف المحدد في المراكز المفتوحة يلغي إدخالا خاطئا ويعيد تكلفته للمتاح، ولا يحذف دفعة بيع منها جزء. عند وجود عدة دفعات اختر الدفعة المطلوبة.\n11. في سجل المبيعات حدد الصف التجريبي ثم اضغط حذف المحدد. يحذف الصف ويستبعد ربحه أو خسارته من الرصيد، دون إعادة الأسهم أو تغيير رأس المال. إذا توزع البيع على عدة صفوف، يحذف الصف المحدد فقط.\n\nهذه العمليات تسجل صفقاتك في البرنامج ولا ترسل أوامر للوسيط.","شرح المحفظة",MessageBoxButtons.OK,MessageBoxIcon.Information);

    // Returns the best offer and bid with their quantities for a symbol,
    // or ok=false when the quotes cannot be read or the symbol is unknown.
    public async Task<(bool ok,decimal offer,int offerQty,decimal bid,int bidQty)> TryGetOrderBookAsync(string symbol)
    {
        try
        {
            // Each call makes its own quote read and does not update the form's stored maps.
            var quotes=await ReadQuotesAsync();
            // Lookup goes through Key, not StockKey; the quote map itself carries unique-name
            // keys. Quantities are truncated to int.
            if(quotes.TryGetValue(Key(symbol),out var q))return (true,q.Offer,(int)q.OfferQty,q.Bid,(int)q.BidQty);
        }
        catch{}
        return (false,0,0,0,0);
    }

    protected override void Dispose(bool disposing)
    {
        // components is created only by designer code and stays null here, so the timers and menus
        // are disposed by their own handlers.
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer-style setup of the icon, the scaling and a first title; SetupPortfolioUI replaces
    /// the title and the controls afterwards.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(SmartPortfolioForm));
        SuspendLayout();
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "SmartPortfolioForm";
        RightToLeft = RightToLeft.Yes;
        Text = "المحفظة الذكية ";
        ResumeLayout(false);
    }
}
