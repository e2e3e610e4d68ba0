/*
 * Builds a daily screening table of stocks from a market-data service and shows an embedded chart
 * for the selected row. LoadAsync merges stored history with live price rows and runs
 * FibonacciElliottEngine.Analyze on each symbol off the UI thread. MakeTable then turns the
 * readings into a master DataTable, and ApplyFilter binds a filtered copy of it to the grid.
 * Between full reloads, RefreshQuotesAsync patches the latest bar, the price, the zone flag, the
 * status text and the flow columns in place. The busy, quoteBusy and closing flags keep these
 * passes from overlapping and stop work once the form has closed.
 */
using System.ComponentModel;
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using MarketExplorerWinForms.Services;
namespace MarketExplorerWinForms;
/// <summary>
/// Two timers drive refreshes: the 30-second timer triggers a full LoadAsync and the 5-second
/// quoteTimer a quote patch, and both ticks run only while the auto checkbox is ticked.
/// </summary>
public sealed class FibonacciElliottFilterForm : Form {
    /// <summary>
    /// One static client is shared by every instance of the form and reused across calls; its base
    /// address comes from app settings, with a fallback when the key is absent.
    /// </summary>
    static readonly HttpClient LiveHttp = new() { BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketDataApiUrl"] ?? "https://api.market-data.example/"), Timeout = TimeSpan.FromSeconds(90) };
    private readonly DataGridView grid=new(){Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,RowHeadersVisible=false,AutoGenerateColumns=true,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,EnableHeadersVisualStyles=false};
    /// <summary>
    /// The pivot value is the number of sessions after a swing needed to confirm it, as the status
    /// line reports. lookback and buckets are passed unchanged to the engine as its third and
    /// fourth arguments.
    /// </summary>
    private readonly NumericUpDown pivot=new(){Minimum=2,Maximum=100,Value=21,Width=60},lookback=new(){Minimum=30,Maximum=500,Value=300,Width=65},buckets=new(){Minimum=20,Maximum=300,Value=200,Width=65};
    private readonly ComboBox filter=new(){Width=220,DropDownStyle=ComboBoxStyle.DropDownList};private readonly TextBox search=new(){Width=140,PlaceholderText="الرمز أو الشركة"};
    /// <summary>
    /// The default date and every "today" check in this form use the calendar date at a fixed UTC+3
    /// offset, not the machine's local date.
    /// </summary>
    private readonly DateTimePicker date=new(){Format=DateTimePickerFormat.Short,Width=120,Value=DateTime.UtcNow.AddHours(3).Date};private readonly Button refresh=new(){Text="تحديث",AutoSize=true};private readonly CheckBox auto=new(){Text="تحديث 30 ثانية",Checked=true,AutoSize=true};private readonly Label status=new(){Dock=DockStyle.Bottom,Height=38,TextAlign=System.Drawing.ContentAlignment.MiddleCenter};private readonly System.Windows.Forms.Timer timer=new(){Interval=30000};
    private readonly CancellationTokenSource lifetime=new();
    private readonly System.Windows.Forms.Timer quoteTimer=new(){Interval=5000};private readonly ComboBox degree=new(){Width=135,DropDownStyle=ComboBoxStyle.DropDownList};
    /// <summary>
    /// loadedDate is the cutoff of the last successful full load; quote patches run only while it
    /// equals today and the picker still shows it.
    /// </summary>
    private bool quoteBusy; private DateTime loadedDate;
    /// <summary>
    /// readings maps each symbol to its engine result and is shared by the grid formatting, the
    /// chart and the quote patch. table is the unfiltered master, and the grid binds to a filtered
    /// clone of it. hovered is -1 when no row is under the mouse.
    /// </summary>
    private Dictionary<string,(double d,double w,double m)> flows=[];Dictionary<string,FibReading> readings=[];private DataTable? table;private bool busy,closing; private FibonacciElliottChart? embedded; private readonly Panel chartHost=new(){Dock=DockStyle.Fill}; private int hovered=-1;
    public FibonacciElliottFilterForm(){Text="مستكشف السوق | رادار الموجات والمنطقة الذهبية V2.1 — يومي";WindowState=FormWindowState.Maximized;MinimumSize=new(1050,650);Font=new("Tahoma",10,FontStyle.Bold);RightToLeft=RightToLeft.Yes;RightToLeftLayout=true;BackColor=System.Drawing.Color.FromArgb(22,30,41);ForeColor=System.Drawing.Color.WhiteSmoke;
        // Presets 0 to 2 set the pivot to 5, 10 or 21 and reload; choosing the custom entry (index
        // 3) leaves the pivot alone and does not reload.
        var top=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,FlowDirection=FlowDirection.RightToLeft,Padding=new(8)};degree.Items.AddRange(["قصيرة 5","متوسطة 10","رئيسية 21","مخصص"]);degree.SelectedIndex=2;degree.SelectedIndexChanged+=async(_,__)=>{if(degree.SelectedIndex<3){pivot.Value=new[]{5,10,21}[degree.SelectedIndex];await LoadAsync();}};
        // The helper adds a label and then its control; all labels here are empty, so only the
        // controls show.
        void L(string label,Control c){top.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new(4,8,4,0)});top.Controls.Add(c);}L("",degree);L("",date);L("",pivot);L("",lookback);L("",buckets);filter.Items.AddRange(["عرض الكل","صاعد داخل المنطقة الذهبية","صاعد + ذهبية + POC","ارتداد صاعد مؤكد","موجة دافعة صاعدة مكتملة","رابعة صاعدة محتملة","هابط داخل المنطقة الذهبية","ترقب الثالثة","ترقب الخامسة","اكتمال ABC","فشل الترقيم"]);filter.SelectedIndex=0;
        top.Controls.Add(search);top.Controls.Add(filter);top.Controls.Add(refresh);top.Controls.Add(auto);var help=new Button{Text="شرح",AutoSize=true};top.Controls.Add(help);help.Click+=(_,__)=>MessageBox.Show(this,"نسخة مستقلة مستوحاة من الوصف؛ ليست نسخة مطابقة لكود TradingView.\nالفاصل يومي. القمم تؤكد بعد عدد جلسات الإعداد على يمينها. شمعة اليوم لا تؤكد قمة أو ارتدادًا.\nالذهبية: تصحيح 61.8–78.6% من الحركة. TP1 هو القمة/القاع السابق (100% من بداية الحركة)، وليس امتدادًا إضافيًا.\nالارتداد: شمعة مغلقة تلامس المنطقة، ثم إغلاق تالٍ يتجاوز قمتها للصعود أو قاعها للهبوط.\nPOC تقريبي: توزيع حجم كل شمعة بالتساوي على نطاقها. الرابعة المحتملة ليست تأكيدًا للخامسة.\nالأهداف مناطق محتملة وليست نتائج مضمونة. ضغطة واحدة للشارت.","طريقة القراءة");
        grid.BackgroundColor=BackColor;grid.DefaultCellStyle.BackColor=BackColor;grid.DefaultCellStyle.ForeColor=ForeColor;grid.DefaultCellStyle.SelectionBackColor=System.Drawing.Color.FromArgb(44,75,108);grid.DefaultCellStyle.SelectionForeColor=System.Drawing.Color.White;grid.ColumnHeadersDefaultCellStyle.BackColor=System.Drawing.Color.FromArgb(38,53,73);grid.ColumnHeadersDefaultCellStyle.ForeColor=System.Drawing.Color.White;grid.AlternatingRowsDefaultCellStyle.BackColor=System.Drawing.Color.FromArgb(28,39,53);grid.RowTemplate.Height=34;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;
        // On first show the split is set to half the height, but only when the container is wider
        // than 600 pixels.
        var split=new SplitContainer{Dock=DockStyle.Fill,Orientation=Orientation.Horizontal};split.Panel1.Controls.Add(grid);split.Panel2.Controls.Add(chartHost);Controls.Add(split);Controls.Add(status);Controls.Add(top);Shown+=(_,__)=>{if(split.Width>600)split.SplitterDistance=split.Height/2;};
        quoteTimer.Tick+=async(_,__)=>{if(auto.Checked)await RefreshQuotesAsync();};refresh.Click+=async(_,__)=>await LoadAsync();timer.Tick+=async(_,__)=>{if(auto.Checked)await LoadAsync();};search.TextChanged+=(_,__)=>ApplyFilter();filter.SelectedIndexChanged+=(_,__)=>ApplyFilter();
        grid.CellClick+=(_,e)=>{if(e.RowIndex>=0)ShowChart();};
        // Both the previous and the new hovered rows are invalidated, so CellFormatting repaints
        // one with the plain colour and the other with the hover colour.
        grid.CellMouseEnter+=(_,e)=>{var old=hovered;hovered=e.RowIndex;if(old>=0&&old<grid.RowCount)grid.InvalidateRow(old);if(hovered>=0&&hovered<grid.RowCount)grid.InvalidateRow(hovered);};
        grid.MouseLeave+=(_,__)=>{var old=hovered;hovered=-1;if(old>=0&&old<grid.RowCount)grid.InvalidateRow(old);};
        grid.CellFormatting+=(_,e)=>{if(e.RowIndex<0||grid.Rows[e.RowIndex].DataBoundItem is not DataRowView row)return;
            // The hover colour wins over the alternating colour; otherwise even rows use the form
            // background and odd rows the darker shade.
            e.CellStyle.BackColor=e.RowIndex==hovered?System.Drawing.Color.FromArgb(47,66,82):e.RowIndex%2==0?BackColor:System.Drawing.Color.FromArgb(28,39,53);e.CellStyle.SelectionBackColor=System.Drawing.Color.FromArgb(29,65,70);e.CellStyle.SelectionForeColor=e.CellStyle.ForeColor;
            if(row["داخل الذهبية"] is bool gold && gold && grid.Columns[e.ColumnIndex].Name=="السعر الحالي")e.CellStyle.ForeColor=System.Drawing.Color.Gold;
            // A target price cell (not a percent column) turns turquoise when any bar after B's
            // confirmation reached it. In an up move a bar's high must be at least the target; in
            // a down move its low must be at most the target. Readings without B are never marked.
            if(grid.Columns[e.ColumnIndex].Name.StartsWith("هدف") && !grid.Columns[e.ColumnIndex].Name.Contains("%") && e.Value is double target && readings.TryGetValue(row["الرمز"].ToString()!,out var reading) && reading.B is not null && reading.Bars.Skip(reading.B.Confirmed+1).Any(b=>reading.Bull?b.High>=target:b.Low<=target))e.CellStyle.ForeColor=System.Drawing.Color.Turquoise;};
        // Both timers start only once the form is shown, and the first load follows immediately
        // rather than waiting for a tick.
        Shown+=async(_,__)=>{timer.Start();quoteTimer.Start();await LoadAsync();};
    }
    /// <summary>
    /// The chart form is created once as a borderless non-top-level child docked inside chartHost,
    /// and later selections reuse it through SetReading. A symbol with no flow entry gets three NaN
    /// values.
    /// </summary>
    void ShowChart(){if(grid.CurrentRow?.DataBoundItem is not DataRowView row||!readings.TryGetValue(row["الرمز"].ToString()!,out var r))return;var title=$"{row["الشركة"]} ({row["الرمز"]})";if(embedded is null){embedded=new FibonacciElliottChart(r,title){TopLevel=false,FormBorderStyle=FormBorderStyle.None,Dock=DockStyle.Fill};chartHost.Controls.Add(embedded);embedded.Show();}else embedded.SetReading(r,title);embedded.SetFlows(flows.GetValueOrDefault(row["الرمز"].ToString()!,(double.NaN,double.NaN,double.NaN)));}
    static string S(DataRow r,string k)=>Convert.ToString(r[k],System.Globalization.CultureInfo.InvariantCulture)?.Trim()??"";
    /// <summary>
    /// Unparseable text and infinities both become NaN, which Valid rejects through its
    /// comparisons.
    /// </summary>
    static double N(DataRow r,string k)=>double.TryParse(S(r,k),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:double.NaN;
    /// <summary>
    /// An unparseable date becomes DateTime.MinValue, which Valid treats as invalid.
    /// </summary>
    static DateTime D(DataRow r,string k)=>DateTime.TryParse(S(r,k),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d)?d.Date:DateTime.MinValue;
    static FibBar Bar(DataRow r,string key)=>new(D(r,key),N(r,"OPEN_Price"),N(r,"HIGH"),N(r,"LOW"),N(r,"LAST"),N(r,"VOLUME"));
    /// <summary>
    /// A bar needs a real date, positive prices and a high/low range that encloses both open and
    /// close. For example, open 10, high 11, low 9.5, close 10.5 passes, but a high of 10.2 fails
    /// because it is below the close.
    /// </summary>
    static bool Valid(FibBar b)=>b.Date!=DateTime.MinValue&&b.Open>0&&b.Low>0&&b.High>=Math.Max(b.Open,b.Close)&&b.Low<=Math.Min(b.Open,b.Close)&&b.Close>0;
    /// <summary>
    /// A full load is skipped while another load or a quote patch is running, or after close. The
    /// control values are captured before the first await, so edits made during the load do not
    /// change this pass.
    /// </summary>
    async Task LoadAsync(){if(busy||quoteBusy||closing)return;busy=true;refresh.Enabled=false;status.Text="جار تحميل الأسعار والتاريخ…";var cutoff=date.Value.Date;var today=DateTime.UtcNow.AddHours(3).Date;int p=(int)pivot.Value,l=(int)lookback.Value,k=(int)buckets.Value;try{
            var (session,history)=await MarketDataApi.ReadHistoryAsync();
            using var _=history;using var watch=await MarketDataApi.ReadTableAsync("api/market/watch",lifetime.Token);
            // The selected symbol and the scroll position are remembered here so they can be
            // restored after the grid is rebound.
            if(closing)return;var selected=(grid.CurrentRow?.DataBoundItem as DataRowView)?["الرمز"]?.ToString()??"";int scroll=grid.FirstDisplayedScrollingRowIndex;
            // Names come from the first watch row for each analysis symbol. History bars are kept
            // only up to the cutoff and only if valid; when one date appears twice, the last row
            // wins, and the bars are sorted oldest first.
            var names=watch.Rows.Cast<DataRow>().GroupBy(r=>S(r,"رمز التحليل")).ToDictionary(g=>g.Key,g=>S(g.First(),"الاسم"));var groups=history.Rows.Cast<DataRow>().GroupBy(r=>S(r,"رمز التحليل"))
                .ToDictionary(g=>g.Key,g=>g.Select(r=>Bar(r,"History_date")).Where(b=>b.Date<=cutoff&&Valid(b)).GroupBy(b=>b.Date).Select(g=>g.Last()).OrderBy(b=>b.Date).ToList());
            var live=await ReadLiveAsync(lifetime.Token);if(closing)return;
            // Live bars dated after the cutoff, or failing Valid, are ignored, and the matching
            // watch row is found by a linear search on the analysis symbol.
            foreach(var (symbol,b) in live){if(b.Date>cutoff||!Valid(b))continue;var wr=watch.Rows.Cast<DataRow>().FirstOrDefault(x=>S(x,"رمز التحليل")==symbol);
                // Live rows carry no volume, so it is taken from the watch table's analysis volume
                // column; a missing, NaN or non-positive value becomes 0.
                double volume=wr==null?0:N(wr,"حجم التحليل");var enriched=b with{Volume=double.IsFinite(volume)&&volume>0?volume:0};
                if(!groups.TryGetValue(symbol,out var list))groups[symbol]=list=[];
                // A live bar for a past date never overrides a history bar of that date; only
                // today's bar, or a date not yet in the history, is merged.
                if(b.Date<today && list.Any(x=>x.Date==b.Date))continue;
                // The bar with the same date is replaced and the list re-sorted, so each date
                // occurs once in ascending order.
                list.RemoveAll(x=>x.Date==b.Date);list.Add(enriched);list.Sort((a,z)=>a.Date.CompareTo(z.Date));}
            // Analysis runs on the thread pool with the form's lifetime token. The key "9999" and
            // symbols with no bars are excluded.
            var result=await Task.Run(()=>groups.Where(g=>g.Key!="9999"&&g.Value.Count>0).ToDictionary(g=>g.Key,g=>FibonacciElliottEngine.Analyze(g.Value,p,l,k,today,lifetime.Token)),lifetime.Token);
            // Flows are read only when the cutoff is today. The new table is bound through
            // ApplyFilter before the old one is disposed, so the grid never points at a disposed
            // table.
            if(closing)return;readings=result;loadedDate=cutoff;flows=ReadFlows(watch,cutoff==today);var fresh=MakeTable(result,names);var old=table;table=fresh;ApplyFilter();old?.Dispose();
            // Selection is restored by symbol rather than by index, because filtering and sorting
            // can move rows; the scroll index is restored only if it is still in range.
            foreach(DataGridViewRow row in grid.Rows) if((row.DataBoundItem as DataRowView)?["الرمز"]?.ToString()==selected){grid.CurrentCell=row.Cells[0];break;} if(scroll>=0&&scroll<grid.RowCount)grid.FirstDisplayedScrollingRowIndex=scroll;
            ShowChart();
        status.Text=$"{table.Rows.Count} سهم | آخر تاريخ مستلم: {session:yyyy-MM-dd} | يومي | POC تقريبي | تأكيد القمم بعد {p} جلسة | ضغطة واحدة للشارت";}
        catch(OperationCanceledException) when(lifetime.IsCancellationRequested){}
        catch(Exception ex){if(!closing)status.Text="تعذر التحديث: "+ex.Message;}finally{busy=false;if(!closing)refresh.Enabled=true;}
    }

    /// <summary>
    /// Returns one (symbol, bar) pair for each live price row whose date parses. Each bar has
    /// volume 0, the date truncated to midnight and unparseable prices set to NaN.
    /// </summary>
    static async Task<List<(string Symbol,FibBar Bar)>> ReadLiveAsync(CancellationToken ct){
        string? token=Helpers.Session.AccessToken;
        Guid user=Helpers.Session.CurrentUserId;
        // Throws before any request is made when there is no token or no current user.
        if(string.IsNullOrWhiteSpace(token)||user==Guid.Empty)
            throw new UnauthorizedAccessException("أعد تسجيل الدخول.");
        using var request=new HttpRequestMessage(HttpMethod.Get,"api/market/prices");
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
        using var response=await LiveHttp.SendAsync(request,ct);
        response.EnsureSuccessStatusCode();
        using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // If the session's token or user changed while the request was in flight, the response is
        // discarded by throwing instead of being mixed into the other session's view.
        if(Helpers.Session.AccessToken!=token||Helpers.Session.CurrentUserId!=user)
            throw new UnauthorizedAccessException("تغيرت جلسة المستخدم.");
        // GetProperty throws when a key is missing, so a row without one of the read fields fails
        // the whole call; a present but non-numeric price becomes NaN.
        var result=new List<(string,FibBar)>();string String(string key,JsonElement a)=>a.GetProperty(key).ToString();double Num(string key,JsonElement a)=>double.TryParse(String(key,a),System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:double.NaN;
        foreach(var row in doc.RootElement.GetProperty("rows").EnumerateArray())
            if(DateTime.TryParse(String("go1m_1",row),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d))
                result.Add((String("ID",row).Trim(),new FibBar(d.Date,Num("OPEN_Price",row),Num("HIGH",row),Num("LOW",row),Num("LAST",row),0)));
        return result;
    }

    /// <summary>
    /// Builds the master table with one row per reading, ordered by symbol. Columns for values that
    /// are not positive, or not finite, stay null and are shown as a dash.
    /// </summary>
    DataTable MakeTable(Dictionary<string,FibReading> result,Dictionary<string,string> names){var t=new DataTable();void C(string n,Type ty)=>t.Columns.Add(n,ty);
        C("الرمز",typeof(string));C("الشركة",typeof(string));C("السعر الحالي",typeof(double));C("جلسة السعر",typeof(DateTime));C("الاتجاه",typeof(string));C("سيولة يومية",typeof(double));C("سيولة أسبوعية",typeof(double));C("سيولة شهرية",typeof(double));C("الحالة",typeof(string));C("داخل الذهبية",typeof(bool));C("توافق POC",typeof(bool));C("ارتداد مؤكد",typeof(bool));C("الحد الأدنى للذهبية",typeof(double));C("الحد الأعلى للذهبية",typeof(double));C("POC",typeof(double));
        foreach(var n in new[]{"هدف 1","هدف 2","هدف 3","هدف 4","هدف 5","W5 Min","W5 Max"})C(n,typeof(double));for(int i=1;i<=5;i++)C($"هدف {i} % من 0.618",typeof(double));C("مرحلة إليوت",typeof(string));C("تاريخ تأكيد إليوت",typeof(DateTime));C("بداية الحركة",typeof(DateTime));C("نهاية الحركة",typeof(DateTime));C("تأكيد الطرف الأخير",typeof(DateTime));
        // Percent columns accept any finite value, including negatives; every other column needs a
        // positive value.
        void Add(string name,double v,DataRow row){if(double.IsFinite(v)&&(name.Contains("%")||v>0))row[name]=v;}
        foreach(var x in result.OrderBy(x=>x.Key)){var r=x.Value;var row=t.NewRow();row["الرمز"]=x.Key;row["الشركة"]=names.GetValueOrDefault(x.Key,x.Key);row["السعر الحالي"]=r.Bars[^1].Close;row["جلسة السعر"]=r.Bars[^1].Date;row["الاتجاه"]=r.B is null?"غير محدد":r.Bull?"صاعد":"هابط";row["الحالة"]=r.B is null?"بيانات/قمم غير كافية":r.ConfirmedBounce?"ارتداد مغلق مؤكد":r.InZone?"داخل الذهبية — مراقبة":"خارج المنطقة";row["داخل الذهبية"]=r.InZone;row["توافق POC"]=r.PocConfluence;row["ارتداد مؤكد"]=r.ConfirmedBounce;Add("الحد الأدنى للذهبية",Math.Min(r.Retrace(.618),r.Retrace(.786)),row);Add("الحد الأعلى للذهبية",Math.Max(r.Retrace(.618),r.Retrace(.786)),row);Add("POC",r.Poc,row);
            double[] levels=[1,1.272,1.618,2,2.618];for(int i=0;i<5;i++)Add($"هدف {i+1}",r.Level(levels[i]),row);
            // Each target is expressed as a percent distance from the 0.618 retracement and is
            // sign-flipped for down moves, so a move toward the target reads as positive. For
            // example, with a retracement of 50, an up-move target of 60 gives (60−50)/50×100 =
            // 20, and a down-move target of 40 gives −20×−1 = 20.
            for(int i=0;i<5;i++){double tp1=r.Retrace(.618);if(tp1>0&&r.Level(levels[i])>0)Add($"هدف {i+1} % من 0.618",(r.Level(levels[i])-tp1)/tp1*100*(r.Bull?1:-1),row);}
            VFlow(row,flows.GetValueOrDefault(x.Key,(double.NaN,double.NaN,double.NaN)));Add("W5 Min",r.W5Min,row);Add("W5 Max",r.W5Max,row);row["مرحلة إليوت"]=r.Phase;if(r.WaveConfirmed is DateTime confirmed)row["تاريخ تأكيد إليوت"]=confirmed;
            // Move start, end and confirmation dates are filled only when both swing points A and
            // B exist.
            if(r.A is not null&&r.B is not null){row["بداية الحركة"]=r.Bars[r.A.Index].Date;row["نهاية الحركة"]=r.Bars[r.B.Index].Date;row["تأكيد الطرف الأخير"]=r.Bars[r.B.Confirmed].Date;}
            t.Rows.Add(row);}return t;}
    /// <summary>
    /// Non-finite flow values are written as DBNull, so missing flows display as a dash.
    /// </summary>
    static void VFlow(DataRow row,(double d,double w,double m)flow){row["سيولة يومية"]=double.IsFinite(flow.d)?flow.d:DBNull.Value;row["سيولة أسبوعية"]=double.IsFinite(flow.w)?flow.w:DBNull.Value;row["سيولة شهرية"]=double.IsFinite(flow.m)?flow.m:DBNull.Value;}
    /// <summary>
    /// Returns an empty map unless the data is for today and the watch table has the pinned-symbol
    /// column. A missing flow column yields NaN for that field, and a duplicate symbol keeps its
    /// last row.
    /// </summary>
    static Dictionary<string,(double d,double w,double m)>ReadFlows(DataTable watch,bool current){var result=new Dictionary<string,(double,double,double)>();if(!current||!watch.Columns.Contains("📌 الرمز"))return result;
        double Num(DataRow row,string key)=>watch.Columns.Contains(key)?N(row,key):double.NaN;foreach(DataRow row in watch.Rows)result[S(row,"📌 الرمز")]=(Num(row,"سيولة يومية"),Num(row,"سيولة أسبوعية"),Num(row,"سيولة شهرية"));return result;}
    private async Task RefreshQuotesAsync() {
        // A quote patch runs only when no full load or other patch is active, a table exists, the
        // loaded date is today and the picker still shows that date.
        if (busy || quoteBusy || closing || table is null || loadedDate != DateTime.UtcNow.AddHours(3).Date || date.Value.Date != loadedDate) return;
        quoteBusy = true;
        try {
            using var watch = await MarketDataApi.ReadTableAsync("api/market/watch", lifetime.Token);
            var live = await ReadLiveAsync(lifetime.Token);
            // The date is checked again after the awaits, because the user may have changed the
            // picker while the requests were running.
            if (closing || date.Value.Date != loadedDate) return;
            flows = ReadFlows(watch, true);
            // Only valid quotes dated the loaded session are used, and when a symbol appears twice
            // the later quote wins.
            var byRow = live.Where(q => q.Bar.Date == loadedDate && Valid(q.Bar))
                .GroupBy(q => q.Symbol).ToDictionary(g => g.Key, g => g.Last().Bar);
            foreach (DataRow row in table.Rows) {
                string symbol = row["الرمز"].ToString()!;
                // A symbol is patched only if its reading's last bar is already from the loaded
                // session; otherwise its history is left untouched, and only its flows are
                // refreshed.
                if (byRow.TryGetValue(symbol, out var quote) && readings.TryGetValue(symbol, out var reading) &&
                    reading.Bars.Count > 0 && reading.Bars[^1].Date == loadedDate) {
                    // نحتفظ بحجم شمعة الجلسة الحالية كما في شاشة الأسعار.
                    reading.Bars[^1] = quote with { Volume = reading.Bars[^1].Volume };row["السعر الحالي"] = quote.Close;
                    // Both retracements are ordered with Min and Max because their relative
                    // position flips between up and down moves. The zone flag is then recomputed
                    // from the live close, while the stored confirmed-bounce flag is reused
                    // unchanged.
                    double lower = Math.Min(reading.Retrace(.618), reading.Retrace(.786)), upper = Math.Max(reading.Retrace(.618), reading.Retrace(.786));
                    reading.InZone = quote.Close >= lower && quote.Close <= upper;row["داخل الذهبية"] = reading.InZone;
                    row["الحالة"] = reading.B is null ? "بيانات/قمم غير كافية" : reading.ConfirmedBounce ? "ارتداد مغلق مؤكد" : reading.InZone ? "داخل الذهبية — مراقبة" : "خارج المنطقة";
                }
                VFlow(row, flows.GetValueOrDefault(symbol, (double.NaN, double.NaN, double.NaN)));
            }
            // The grid shows a filtered copy, so the patched master values are copied into the
            // copy's rows by symbol; this keeps the current filter and row order without
            // rebinding.
            if (grid.DataSource is DataTable liveGrid) {
                var current = table.Rows.Cast<DataRow>().ToDictionary(r => r["الرمز"].ToString()!);
                foreach (DataRow row in liveGrid.Rows)
                    if (current.TryGetValue(row["الرمز"].ToString()!, out var latest)) foreach (string key in new[] { "السعر الحالي", "داخل الذهبية", "الحالة", "سيولة يومية", "سيولة أسبوعية", "سيولة شهرية" }) row[key] = latest[key];
            }
            ShowChart();
            grid.Invalidate();
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { if (!closing) status.Text = "تعذر تحديث الأسعار والسيولة: " + ex.Message; }
        finally { quoteBusy = false; }
    }
    /// <summary>
    /// Builds the visible table by cloning the master schema and importing the rows that match the
    /// search text and the chosen filter entry; each index matches the order of the filter list.
    /// The previous bound copy is disposed after rebinding. The Elliott phase column is moved to
    /// display position 4, doubles get two decimals, dates get year-month-day format, and null
    /// cells show a dash.
    /// </summary>
    void ApplyFilter(){if(table is null)return;var q=search.Text.Trim();var r=table.Rows.Cast<DataRow>().Where(r=>r["الرمز"].ToString()!.Contains(q,StringComparison.OrdinalIgnoreCase)||r["الشركة"].ToString()!.Contains(q,StringComparison.OrdinalIgnoreCase));r=filter.SelectedIndex switch{1=>r.Where(r=>r["الاتجاه"].ToString()=="صاعد"&&(bool)r["داخل الذهبية"]),2=>r.Where(r=>r["الاتجاه"].ToString()=="صاعد"&&(bool)r["داخل الذهبية"]&&(bool)r["توافق POC"]),3=>r.Where(r=>r["الاتجاه"].ToString()=="صاعد"&&(bool)r["ارتداد مؤكد"]),4=>r.Where(r=>r["مرحلة إليوت"].ToString()=="دافعة صاعدة مكتملة"),5=>r.Where(r=>r["مرحلة إليوت"].ToString()!.StartsWith("رابعة صاعدة")),6=>r.Where(r=>r["الاتجاه"].ToString()=="هابط"&&(bool)r["داخل الذهبية"]),7=>r.Where(r=>r["مرحلة إليوت"].ToString()!.StartsWith("ثانية")),8=>r.Where(r=>r["مرحلة إليوت"].ToString()!.StartsWith("رابعة")),9=>r.Where(r=>r["مرحلة إليوت"].ToString()!.StartsWith("تصحيح ABC")),10=>r.Where(r=>r["مرحلة إليوت"].ToString()!.StartsWith("فشل")),_=>r};if(q.Length>0)r=r.Where(r=>r["الرمز"].ToString()!.Contains(q,StringComparison.OrdinalIgnoreCase)||r["الشركة"].ToString()!.Contains(q,StringComparison.OrdinalIgnoreCase));var copy=table.Clone();foreach(var row in r)copy.ImportRow(row);var old=grid.DataSource as DataTable;grid.DataSource=copy;old?.Dispose();grid.Columns["مرحلة إليوت"].DisplayIndex=4;foreach(DataGridViewColumn c in grid.Columns){if(c.ValueType==typeof(double))c.DefaultCellStyle.Format="0.00";if(c.ValueType==typeof(DateTime))c.DefaultCellStyle.Format="yyyy-MM-dd";c.DefaultCellStyle.NullValue="—";}}
    /// <summary>
    /// The closing flag is set first, so any pending await returns early. Cancelling the token then
    /// stops requests and analysis still in flight before the tables are disposed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e){closing=true;timer.Stop();timer.Dispose();quoteTimer.Stop();quoteTimer.Dispose();lifetime.Cancel();table?.Dispose();(grid.DataSource as DataTable)?.Dispose();base.OnFormClosed(e);}
}
