/*
 * Part of a WinForms form that loads one stock's session data from a market API, runs the analysis
 * off the UI thread and paints price, liquidity, Williams %R and profit-taking alerts. LoadAsync
 * resolves the symbol, then fetches the session context, samples, candles and the market-watch row
 * in that order, commits the symbol and result, and calls the render methods. RenderLive fills the
 * top tiles, the readings grid and the alert line. The loading and closing flags, with the
 * lifetime token that Dispose cancels, keep refreshes from overlapping and stop UI work after the
 * form closes.
 */
using MarketExplorerWinForms.Services;
using System.Data;
using System.Globalization;
namespace MarketExplorerWinForms;
public sealed partial class LiquidityWave15Form:Form
{
    (string Symbol,DateTime Day,long Id)? lastAlert; bool loading,closing;
    /// <summary>
    /// Builds and shows a modal, tabbed help dialog; the dialog takes this form's colours so it
    /// matches the current theme.
    /// </summary>
    void ShowGuide()
    {
        // The using declaration disposes the dialog and every control on it once ShowDialog
        // returns.
        using var d=new Form{Text="شرح الراصد | V5.1",Size=new(900,650),MinimumSize=new(600,400),StartPosition=FormStartPosition.CenterParent,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true,BackColor=BackColor,ForeColor=ForeColor};
        var tabs=new TabControl{Dock=DockStyle.Fill,RightToLeft=RightToLeft.Yes,RightToLeftLayout=true,Font=new("Segoe UI",11,FontStyle.Bold)};
        // Sec is a local function, so it can be called before its declaration; each array
        // alternates heading and body text, and tabs appear in call order.
        Sec("طريقة الاستخدام",["اختيار السهم","أدخل الرمز واضغط عرض السهم. التحديث دوري ويمكن إيقافه أو تشغيل صوت التنبيه.","الحساسية","حساس 0.20%، متوازن 0.35%، محافظ 0.50% لحركة السعر في تقييم الحالة اللحظية.","البطاقات العلوية","السعر الحالي والأعلى والأدنى والسيولة وعدد الصفقات عند توفره وWilliams وحالة السهم."]);
        Sec("الإشارات والدرجات",["جني الأرباح","ترقب: ضعف قرب القمة. متوقع: تراجع السعر والسيولة. مؤكد بالشروط: تحقق شروط الشمعة والمؤشر.","الارتداد","زخم صاعد: تحسن السيولة مع ثبات السعر أو ارتفاعه. ارتداد متوقع: تحسن السعر والسيولة من القاع. التأكيد يعتمد على الشمعة والمؤشر.","درجة التحذير","تشبع Williams: 15، تراجع السعر: 25، تراجع السيولة: 30، تراجع متتالٍ للسيولة: 15، كسر القاع: 15.","قوة الارتداد","ارتفاع السعر: 25، تحسن السيولة: 30، صعود كافٍ من القاع: 25، تحسن متتالٍ للسيولة: 20. الدرجات ليست احتمالات نجاح.","Williams %R","من صفر إلى سالب 100. فوق سالب 20 تشبع شرائي وتحت سالب 80 تشبع بيعي. التشبع وحده لا يؤكد الانعكاس."]);
        Sec("الجداول والشارت",["الإشارات المباشرة","وقت القراءة والحالة والسعر والدرجة والسبب. يسجل تغير الحالة.","الموجات التاريخية","مستوى الموجة وسعر الرصد ووقت الرصد والتأكيد وتغير السيولة وWilliams عند التأكيد ونتيجة الخطة.","آخر 40 قراءة","تغير السعر والسيولة بين العينات. تظهر الصفقات عند توفرها. تغير السيولة ليس بالضرورة صافي تنفيذ الصفقات.","ألوان الشارت","برتقالي: جني أرباح. أخضر: ارتداد. سماوي: السعر الحالي والشمعة غير المكتملة المبنية على عينات الرصد. مرر الماوس لعرض تفاصيل الشموع والجداول."]);
        Sec("الأهداف والحماية",["الخطة الثابتة","تبدأ من سعر رصد الارتداد ولو لم يتأكد بعد. ATR متوسط 14 نطاقاً حقيقياً لشموع مكتملة قبل الإشارة.","حساب المستويات","هدف 1 = سعر الإشارة + ATR. هدف 2 = سعر الإشارة + ضعفي ATR. الحماية = سعر الإشارة ناقص ATR بحد أدنى صفر.","مثال تعليمي","سعر الإشارة 87.80 وATR افتراضي 1.20: هدف 1 = 89.00، هدف 2 = 90.20، حماية = 86.60.","المتابعة","يراقب البرنامج بلوغ المستويات بالعينات اللاحقة حتى انتهاء الخطة أو ظهور موجة معاكسة."]);
        Sec("الإحصائيات والتنبيهات",["نتائج الخطط","إجمالي الخطط وبلوغ الهدف الأول والثاني والحماية وانتهاء المتابعة بلا هدف والخطط النشطة. قد تتداخل الفئات.","التنبيهات","الصوت ينبه إلى تغير الحالة ونتائج الخطة وفق شروط البرنامج.","حدود البيانات","النتائج مبنية على الأسعار المرصودة لا الصفقات المنفذة. قد تفوت العينات حركات بين القراءات. الأهداف تقديرية وليست توصية أو ضماناً للربح."]);
        var close=new Button{Text="إغلاق الشرح",Dock=DockStyle.Bottom,Height=42,DialogResult=DialogResult.OK};
        // The tabs are added before the bottom-docked button, so the button takes the bottom strip
        // and the tabs fill the rest; CancelButton lets Esc close the dialog.
        d.Controls.Add(tabs);d.Controls.Add(close);d.CancelButton=close;
        void Sec(string title,string[] items)
        {
            var tab=new TabPage(title){BackColor=Color.FromArgb(30,34,45),ForeColor=ForeColor};
            var holder=new Panel{Dock=DockStyle.Fill,Padding=new Padding(16),AutoScroll=true};
            var t=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,RightToLeft=RightToLeft.Yes};
            // Items are read in heading/body pairs; an unpaired last item is skipped.
            for(int i=0;i+1<items.Length;i+=2)
            {
                // Only the first heading has no top padding, which spaces later sections apart.
                var h=new Label{Text="•  "+items[i],Dock=DockStyle.Top,AutoSize=true,ForeColor=Color.Gold,Font=new("Segoe UI",12,FontStyle.Bold),Padding=new(0,(i==0?0:12),0,4),TextAlign=ContentAlignment.MiddleRight};
                // The 520-pixel maximum width with a height of 0 makes long bodies wrap instead of
                // widening the panel.
                var b=new Label{Text=items[i+1],Dock=DockStyle.Top,AutoSize=true,MaximumSize=new(520,0),ForeColor=ForeColor,Font=new("Segoe UI",11),Padding=new(0,0,0,2),TextAlign=ContentAlignment.MiddleRight};
                t.Controls.Add(h);t.Controls.Add(b);
            }
            holder.Controls.Add(t);tab.Controls.Add(holder);tabs.TabPages.Add(tab);
        }
        d.ShowDialog(this);
    }
    protected override void Dispose(bool disposing)
    {
        // The closing flag makes a second Dispose call a no-op; cancelling lifetime ends any
        // in-flight LoadAsync, whose cancellation catch then leaves the UI untouched.
        if(disposing&&!closing){closing=true;timer.Dispose();lifetime.Cancel();lifetime.Dispose();}
        base.Dispose(disposing);
    }
    async Task LoadAsync(bool lookup=false)
    {
        // A refresh is ignored while one is running or after closing, so timer ticks and button
        // clicks never overlap.
        if(closing||loading)return;
        // A lookup reads the search box; otherwise the current symbol is refreshed.
        var requested=lookup?search.Text.Trim():symbol;
        if(requested.Length==0){status.Text="أدخل رمز السهم.";return;}
        loading=true;refresh.Enabled=false;
        var token=lifetime.Token;
        try
        {
            // The name is held in a local so the field changes only after the whole load succeeds.
            var stockName=this.stockName;
            if(lookup)
            {
                using var quote=await MarketDataApi.ReadTableAsync(
                    "api/market/monitor-tools/quote?symbol="+Uri.EscapeDataString(requested),token);
                // A lookup must match exactly one row; the early return still runs the finally
                // block.
                if(quote.Rows.Count!=1){status.Text="تعذر العثور على سهم مطابق للرمز.";return;}
                // The row's ID replaces the typed text, so later requests use the canonical
                // symbol.
                requested=Convert.ToString(quote.Rows[0]["ID"])?.Trim()??requested;
                stockName=Convert.ToString(quote.Rows[0]["NAME"])??requested;
            }
            var key=Uri.EscapeDataString(requested);
            using var context=await MarketDataApi.ReadTableAsync(
                "api/market/monitor-tools/watcher-context?symbol="+key,token);
            // Without exactly one context row there is no server time or session date, so the load
            // fails into the error display.
            if(context.Rows.Count!=1)throw new InvalidOperationException("جلسة الرصد غير متاحة.");
            var now=Convert.ToDateTime(context.Rows[0]["ServerNow"],CultureInfo.InvariantCulture);
            var day=Convert.ToDateTime(context.Rows[0]["SessionDate"],CultureInfo.InvariantCulture).Date;
            // Samples are requested for the session date, not the server date, so a past session
            // can still be shown.
            using var samples=await MarketDataApi.ReadTableAsync(
                "api/market/monitor-tools/watcher-samples?symbol="+key+"&session="+day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),
                token);
            using var candles=await MarketDataApi.ReadTableAsync("api/chart/swing-intraday",token);
            var market=await ReadMarketAsync(requested,token);
            // Analysis runs on the thread pool; the await resumes on the UI thread for the
            // rendering below.
            var result=await Task.Run(()=>Analyze(
                samples,candles, requested,day,now,token),token);
            // A cancellation that arrives during the analysis stops here, before any field or
            // control changes.
            token.ThrowIfCancellationRequested();
            // Symbol, name and result are committed together, only after every request has
            // succeeded.
            symbol=requested;this.stockName=stockName;shown=result;
            Render(day,result);
            RenderLive(day,now,result,market);
            RenderSignals(day,now,result);
        }
        catch(Exception) when(token.IsCancellationRequested){}
        catch(Exception ex)
        {
            // Every panel is reset to placeholders so no stale values stay on screen after a
            // failed refresh.
            status.Text="تعذر تحديث الرصد. "+ex.Message;
            live.Text="تعذر تحديث السعر والصفقات.";
            metrics.Text=explanation.Text="—";risk.Value=reboundBar.Value=0;
            foreach(var tile in tiles)tile.Text="—";
            targets.Text="الأهداف غير متاحة";
            insight.Text="التحليل غير متاح";
            alert.Text="التنبيه اللحظي غير متاح حتى وصول قراءة جديدة.";
            alert.ForeColor=ForeColor;alert.BackColor=BackColor;
        }
        finally
        {
            loading=false;
            // Controls may already be disposed while closing, so the button is re-enabled only on
            // an open form.
            if(!closing)refresh.Enabled=true;
        }
    }
    /// <summary>
    /// Returns close, high, low and trade count from the market-watch row whose symbol matches, or
    /// an all-null reading if the column is missing, no row matches or the request fails;
    /// cancellation is not caught and reaches the caller.
    /// </summary>
    static async Task<MarketReading> ReadMarketAsync(string symbol,CancellationToken token)
    {
        try
        {
            using var table=await MarketDataApi.ReadTableAsync("api/market/watch",token);
            // Rows are compared only when the symbol column exists.
            if(table.Columns.Contains("📌 الرمز"))foreach(DataRow row in table.Rows)
            {
                token.ThrowIfCancellationRequested();
                // Cell text is trimmed before the exact, case-sensitive comparison.
                if(Convert.ToString(row["📌 الرمز"])?.Trim()!=symbol)continue;
                var trades=ReadTradeCount(row);
                return new(ReadValue(row,"الإغلاق"),
                    ReadValue(row,"الاعلى")??ReadValue(row,"الأعلى"),
                    ReadValue(row,"الادنى")??ReadValue(row,"الأدنى"),
                    trades is>=0&&trades==decimal.Truncate(trades.Value)?trades:null);
            }
        }
        catch(Exception) when(!token.IsCancellationRequested){}
        return new(null,null,null,null);
    }
    static decimal? ReadTradeCount(DataRow row)
    {
        // Checks each column name in order and takes the first that exists and parses; a present
        // but unparseable column falls through to the next name.
        decimal? trades=ReadValue(row,
            "TradeCount")??ReadValue(row,"TradesCount")??ReadValue(row,"عدد الصفقات")??ReadValue(row,
            "الصفقات")??ReadValue(row,"TotalTrades")??ReadValue(row,"NumberOfTrades");
        // Accepts only non-negative whole numbers: 12 passes, while 12.5 or -3 become null.
        return trades is>=0&&trades==decimal.Truncate(trades.Value)?trades:null;
    }
    static decimal? ReadValue(DataRow row,string column)
    {
        // Parses with the invariant culture and NumberStyles.Number, so "1,234.50" reads as
        // 1234.50; a DBNull cell turns into an empty string, which fails to parse and gives null.
        return row.Table.Columns.Contains(column)&&decimal.TryParse(Convert.ToString(row[column],
            CultureInfo.InvariantCulture),NumberStyles.Number,CultureInfo.InvariantCulture,out var value)?value:null;
    }
    void RenderLive(DateTime day,DateTime now,Result result,MarketReading market)
    {
        // Williams threshold: the help text treats values above -20 as overbought.
        const int chk=-20;
        var tradesText=market.Trades.HasValue?market.Trades.Value.ToString("N0"):"غير متاح من المصدر";
        var b=result.Recent;var e=b.LastOrDefault();
        // Market-watch high, low, close and trades apply only when the session date is the
        // server's current date and the value is positive; otherwise the values observed in the
        // samples are used, and the labels switch to say so.
        bool sessionDay=day==now.Date;
        decimal? high=sessionDay&&market.High>0?market.High:null;
        decimal? low=sessionDay&&market.Low>0?market.Low:null;
        var state=sessionDay&&market.Close>0?$"السعر الحالي {market.Close:0.00}":
            "آخر سعر مرصود "+(e?.Price.ToString("0.00")??"—");
        var hi=high??result.ObservedHigh;var lo=low??result.ObservedLow;
        var high_text=hi?.ToString("0.00")??"—";
        var low_text=lo?.ToString("0.00")??"—";
        // The change between the last two readings; with fewer than two readings it shows a dash.
        var delta=b.Length>1?(e.Price-b[^2].Price).ToString("+0.00;-0.00;0.00"):"—";
        live.Text=$"{state}  |  {(high is null?"أعلى مرصود":"أعلى الجلسة")} {high_text}  |  " +
            $"{(low is null?"أدنى مرصود":"أدنى الجلسة")} {low_text}  |  " +
            $"عدد الصفقات {(sessionDay?tradesText:"—")}  |  تغيّر آخر قراءة {delta}";
        tiles[0].Text=sessionDay&&market.Close>0?
            market.Close.Value.ToString("0.00"):(e?.Price.ToString("0.00")??"—");
        tiles[0].ForeColor=Color.DeepSkyBlue;tiles[1].Text=high_text;tiles[2].Text=low_text;
        tiles[3].Text=sessionDay&&market.Trades.HasValue?tradesText:
            (e?.Trades?.ToString("N0")??"غير متاح");
        tiles[1].ForeColor=Color.MediumAquamarine;tiles[2].ForeColor=Color.Salmon;
        // The chart gets every reading, the waves and the plan from BuildPlan, and is redrawn on
        // each refresh.
        flowPlot.SetData(symbol,result.AllReadings,result.Waves,BuildPlan(result,null));
        RenderTargets(day,now,result);
        tiles[4].Text=e!=null?e.Flow.ToString("N0"):"—";
        tiles[4].ForeColor=e==null?ForeColor:e.Flow>=0?Color.MediumAquamarine:Color.Salmon;
        tiles[5].Text=LiveWilliams(result)?.ToString("0.0")??"—";
        // A null Williams value compares false, so the tile keeps the default colour.
        tiles[5].ForeColor=LiveWilliams(result)>=chk?Color.Orange:ForeColor;
        // The scroll position is saved before the rows are cleared and restored once the rows are
        // rebuilt.
        int old=readingsGrid.FirstDisplayedScrollingRowIndex;
        readingsGrid.Rows.Clear();
        bool hasTradeTotals=b.Any(x=>x.Trades.HasValue);
        bool hasTradeDelta=false;
        // Rows are added newest first, each compared with the reading just before it in time.
        for(int i=b.Length-1;i>=0;i--)
        {
            var x=b[i];var p=i>0?b[i-1]:null;
            var tradeDelta="—";
            // A trade delta is shown only when both totals exist and did not fall; a drop shows a
            // dash.
            if(p is not null&&x.Trades.HasValue&&p.Trades.HasValue&&x.Trades.Value>=p.Trades.Value)
            {
                tradeDelta=(x.Trades.Value-p.Trades.Value).ToString("N0");
                hasTradeDelta=true;
            }
            int r=readingsGrid.Rows.Add(x.At.ToString("HH:mm:ss"),x.Price.ToString("0.00"),
                p is null?"—":(x.Price-p.Price).ToString("+0.00;-0.00;0.00"),x.Flow.ToString("N0"),
                p is null?"—":(x.Flow-p.Flow).ToString("+#,##0;-#,##0;0"),
                x.Trades?.ToString("N0")??"—",tradeDelta);
            if(p is not null&&x.Flow!=p.Flow)readingsGrid.Rows[r].Cells[4].Style.ForeColor=x.Flow>p.Flow?Color.MediumAquamarine:Color.Salmon;
            if(p is not null&&x.Price!=p.Price)readingsGrid.Rows[r].Cells[2].Style.ForeColor=x.Price>p.Price?Color.MediumAquamarine:Color.Salmon;
        }
        ConfigureReadingsGridCompactLayout(
            hasTradeTotals,hasTradeDelta);
        // An index of 0 or -1 needs no restore; a larger one is clamped to the new row count.
        if(old>0&&readingsGrid.Rows.Count>0)readingsGrid.FirstDisplayedScrollingRowIndex=Math.Min(old,readingsGrid.Rows.Count-1);
        alert.ForeColor=ForeColor;alert.BackColor=BackColor;
        // The alert requires today's session and a latest reading no more than 90 seconds older
        // than server time.
        if(day!=now.Date||e is null||now-e.At>TimeSpan.FromSeconds(90))
        {
            alert.Text="بانتظار قراءة لحظية حديثة من جلسة اليوم.";return;
        }
        var last=result.Waves.LastOrDefault();
        // The early watch is checked only when no active profit-taking wave exists: none, a
        // rebound wave, a confirmed wave or an expired wave.
        if(last is null||!last.Profit||last.ConfirmedAt.HasValue||last.Expired)
        {
            // Needs the last three readings within 120 seconds, liquidity strictly falling twice,
            // price not rising, analysed Williams at or above -20, and price within 0.35% of the
            // observed high; with a high of 100.00 the price must be at least 99.65.
            if(b.Length>=3&&result.Williams>=chk&&e.At-b[^3].At<=TimeSpan.FromSeconds(120)&&e.Flow<b[^2].Flow&&
                b[^2].Flow<b[^3].Flow&&e.Price<=b[^2].Price&&b[^2].Price<=b[^3].Price&&
                result.ObservedHigh is decimal h&&e.Price>=h*0.9965m)
            {
                alert.ForeColor=Color.Gold;
                alert.Text=$"ترقّب جني أرباح | السعر قرب أعلى الجلسة المرصود {result.ObservedHigh:0.00} والسيولة تراجعت في قراءتين متتاليتين.";
                return;
            }
            alert.Text="مراقبة مباشرة | لا يوجد تنبيه جني أرباح أولي نشط.";return;
        }
        // The liquidity change from the wave's peak reading to its detection reading; a negative
        // value means liquidity fell.
        var change=last.Observed.Flow-last.Extreme.Flow;
        alert.ForeColor=Color.Orange;alert.BackColor=Color.FromArgb(65,45,28);
        alert.Text=$"تنبيه أولي: احتمال جني أرباح منذ {last.Observed.At:HH:mm:ss}  |  القمة {last.Extreme.Price:0.00}  |  سعر الرصد {last.Observed.Price:0.00}  |  تغيّر السيولة {change:N0}";
        var key=(symbol,day,last.Observed.Id);
        // Records the wave by symbol, session day and detection reading id, so the same wave keeps
        // one key across refreshes.
        if(lastAlert is null||lastAlert.Value.Symbol!=key.symbol||lastAlert.Value.Day!=key.day||lastAlert.Value.Id!=key.Id)
        {
            lastAlert=key;
        }
    }
    /// <summary>Keeps the reading columns compact and shows the trade columns only when trade data is available.
    /// With fewer than seven columns the grid is not configured yet and nothing is changed.</summary>
    void ConfigureReadingsGridCompactLayout(
        bool hasTradeTotals,bool hasTradeDelta)
    {
        // Seven columns are expected: time, price, price change, liquidity, liquidity change,
        // session trades and trade change.
        if(readingsGrid.Columns.Count<7)
            return;

        readingsGrid.AutoSizeColumnsMode=
            DataGridViewAutoSizeColumnsMode.Fill;

        // Fill weights are relative, so the liquidity columns get the larger shares of the width.
        int[] weights=[90,95,80,125,120,100,100];
        for(int i=0;i<weights.Length;i++)
        {
            var column=readingsGrid.Columns[i];
            // The liquidity and liquidity-change columns hold the widest numbers, so they get a
            // larger minimum width.
            column.MinimumWidth=i is 3 or 4
                ? 95
                : 68;
            column.FillWeight=weights[i];

            // Fill keeps every column's bounds inside the grid viewport.
            column.AutoSizeMode=
                DataGridViewAutoSizeColumnMode.Fill;
            column.DefaultCellStyle.Alignment=
                DataGridViewContentAlignment.MiddleCenter;
        }

        // The trade columns are hidden when the source has no trade data, giving their width to
        // the remaining columns.
        readingsGrid.Columns[5].Visible=hasTradeTotals;
        readingsGrid.Columns[6].Visible=hasTradeDelta;
        readingsGrid.Columns[5].HeaderText="صفقات الجلسة";
        readingsGrid.Columns[6].HeaderText="فرق الصفقات";
    }

    }
