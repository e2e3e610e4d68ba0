/*
 * Builds and maintains the form's analysis sidebar, loads the symbol list and a single session's
 * price from the market data API, and resets the analysis state when there is nothing valid to
 * show. OrganizeAnalysisSidebar moves existing controls into ordered GroupBox sections and hooks
 * resize events. ResizeAnalysisSidebar then sizes each section to its content so only the outer
 * panel scrolls. LoadSymbols binds the list, FilterSymbols narrows it through
 * NormalizeStockSearch, and LoadSelected fetches the chosen session. The shared generation counter
 * lets later actions make any in-flight load discard its result, and ClearData is the common path
 * for every failure or empty state.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace MarketExplorerWinForms
{
 public partial class GA:Form
 {
 /// <summary>
 /// Walks the whole control tree depth-first, recoloring grids, input controls and container or
 /// label controls by type. It recurses into every child, so nested panels and group boxes are
 /// covered too.
 /// </summary>
 private static void ApplyMasterPalette(Control root)
 {
  foreach(Control c in root.Controls)
  {
   if(c is DataGridView g)
   {
    g.BackgroundColor=Color.FromArgb(13,27,45);
    g.EnableHeadersVisualStyles=false;
    g.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(37,55,76);
    g.ColumnHeadersDefaultCellStyle.ForeColor=Color.WhiteSmoke;
    g.DefaultCellStyle.BackColor=Color.FromArgb(225,233,243);
    g.DefaultCellStyle.ForeColor=Color.FromArgb(24,38,55);
    g.DefaultCellStyle.SelectionBackColor=Color.SteelBlue;
    g.DefaultCellStyle.SelectionForeColor=Color.White;
   }
   else if(c is TextBox || c is ComboBox || c is NumericUpDown)
   {
    c.BackColor=Color.FromArgb(22,39,58);
    c.ForeColor=Color.WhiteSmoke;
   }
   else if(c is GroupBox || c is Panel || c is Label || c is CheckBox)
   {
    c.BackColor=Color.FromArgb(7,18,37);
    c.ForeColor=Color.WhiteSmoke;
   }
   ApplyMasterPalette(c);
  }
 }
  /// <summary>
  /// Finds the sidebar as the FlowLayoutPanel two levels above the given bar, which must sit inside
  /// a GroupBox. If that chain is missing, nothing is rearranged and organizedSidebar stays null,
  /// which also turns ResizeAnalysisSidebar into a no-op.
  /// </summary>
  void OrganizeAnalysisSidebar(FlowLayoutPanel bar)
  {
   var settingsBox=bar.Parent as GroupBox;
   organizedSidebar=settingsBox?.Parent as FlowLayoutPanel;
   if(organizedSidebar is not {} sidebar) return;
   AutoScroll=false;
   sidebar.SuspendLayout();
   try
   {
   // Reuse the existing navigation and calendar controls instead of creating a parallel workflow.
   var symbolsBox=new FlowLayoutPanel{FlowDirection=FlowDirection.TopDown,WrapContents=false,Dock=DockStyle.Top,
    AutoScroll=false,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,RightToLeft=RightToLeft.Yes};
   symbolsBox.Controls.AddRange(new Control[]{Caption("البحث برمز الشركة أو اسمها"),symbolSearch,symbolSearchCount,Caption("السهم / المؤشر"),
    symbols,Caption("تاريخ التحليل"),priceDate,Caption("سعر المقارنة"),priceKind,sessionPrices});
   foreach(Control c in symbolsBox.Controls){c.Margin=new Padding(2);c.Width=265;}
   // The list is copied with ToArray because disposing a label removes it from bar.Controls during
   // the loop.
   foreach(Control c in bar.Controls.Cast<Control>().ToArray())
    if(c is Label label && new[]{"بحث بالرمز أو الاسم","السهم — الرمز / الشركة","تاريخ جلسة السعر","سعر المقارنة مع الزوايا"}.Contains(label.Text)) label.Dispose();
   var symbolGroup=new GroupBox{Text="السهم والتاريخ",Width=306,Padding=new Padding(6,22,6,6),Margin=new Padding(2,4,2,4)};
   symbolGroup.Controls.Add(symbolsBox);
   // Section order after these calls is symbols 0, analysis 1, profit levels 2, angle dates 3 and
   // settings 4. Each SetChildIndex assumes the earlier indexes are already filled.
   sidebar.Controls.Add(symbolGroup);sidebar.Controls.SetChildIndex(symbolGroup,0);
   if(analysis.Parent is GroupBox analysisBox) sidebar.Controls.SetChildIndex(analysisBox,1);
   if(levelsGrid.Parent is GroupBox profitBox) sidebar.Controls.SetChildIndex(profitBox,2);
   settingsBox.Text="إعدادات المربع وأدوات التحليل";
   futureAnglesGrid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,
     AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells,BackgroundColor=Color.White};
   futureAnglesGrid.DefaultCellStyle.WrapMode=DataGridViewTriState.True;
   futureAnglesGrid.Columns.Add("angle","الزاوية");futureAnglesGrid.Columns.Add("date","الموعد القادم");
   futureAnglesGrid.Columns.Add("up","مراقبة أعلى");futureAnglesGrid.Columns.Add("down","مراقبة أدنى");
   futureAnglesGrid.Columns[1].FillWeight=160;
   tips.SetToolTip(futureAnglesGrid,"360° سنة من تاريخ البداية. الموعد دورة زمنية مستقلة؛ ليس تاريخ وصول السعر. الأسعار بحسب المربع ووحدته.");
   var cycleBox=new GroupBox{Text="مواعيد الزوايا — ليست مواعيد وصول السعر",Width=306,Padding=new Padding(5,22,5,5),Margin=new Padding(2,4,2,4)};
   cycleBox.Controls.Add(futureAnglesGrid);sidebar.Controls.Add(cycleBox);sidebar.Controls.SetChildIndex(cycleBox,3);
   sidebar.Controls.SetChildIndex(settingsBox,4);
   if(cycleDate.Parent?.Parent is GroupBox timeControls)
   {
    timeControls.Text="إعدادات الدوران والوقت";cycleDate.Visible=false;
    foreach(Control c in cycleDate.Parent.Controls) if(c is Label l && l.Text=="التاريخ الحالي") l.Visible=false;
   }
   // Runs after the new angles grid is added, so that grid also gets the row-change hooks and
   // loses its own scrollbars.
   ConfigureSidebarChildren(sidebar);sidebar.AutoScroll=true;sidebar.WrapContents=false;
   sidebar.SizeChanged+=(_,_)=>ResizeAnalysisSidebar();
   analysis.TextChanged+=(_,_)=>ResizeAnalysisSidebar();
   // BeginInvoke defers the first real sizing until the message queue runs after Shown, when
   // client sizes are final.
   Shown+=(_,_)=>BeginInvoke(new Action(ResizeAnalysisSidebar));
   }
   finally{sidebar.ResumeLayout(true);}
   ResizeAnalysisSidebar();
  }
  /// <summary>
  /// Turns off scrolling in every nested control and makes flow panels grow to their content. The
  /// outer sidebar is then the only scroll surface, and each grid re-triggers sizing whenever its
  /// rows change.
  /// </summary>
  void ConfigureSidebarChildren(Control parent)
  {
   foreach(Control child in parent.Controls)
   {
    if(child is ScrollableControl scrollable) scrollable.AutoScroll=false;
    if(child is FlowLayoutPanel flow) {flow.AutoSize=true;flow.AutoSizeMode=AutoSizeMode.GrowAndShrink;flow.Dock=DockStyle.Top;flow.WrapContents=false;}
    if(child is TextBox box && box.Multiline) {box.ScrollBars=ScrollBars.None;box.WordWrap=true;}
    if(child is DataGridView grid)
    {
     grid.ScrollBars=ScrollBars.None;
     grid.RowsAdded+=(_,_)=>ResizeAnalysisSidebar();
     grid.RowsRemoved+=(_,_)=>ResizeAnalysisSidebar();
    }
    ConfigureSidebarChildren(child);
   }
  }
  /// <summary>
  /// Sets each section's width to the sidebar width minus a scrollbar and margin, with a minimum of
  /// 270. For example, a client width of 320 with a 17-pixel scrollbar gives 291. It then sets each
  /// GroupBox's height from its first child's measured content, never below 60.
  /// </summary>
  void ResizeAnalysisSidebar()
  {
   // arrangingSidebar blocks re-entry, because changing section sizes raises SizeChanged and the
   // grid events, which call this method again.
   if(organizedSidebar is null || arrangingSidebar || IsDisposed) return;
   arrangingSidebar=true;organizedSidebar.SuspendLayout();
   try
   {
    int controlWidth=Math.Max(270,organizedSidebar.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-12);
    foreach(Control outer in organizedSidebar.Controls)
    {
     outer.Width=controlWidth;
     if(outer is not GroupBox section || section.Controls.Count==0) continue;
     // Only the first child of a section is measured. Sections whose first child is not a flow
     // panel, text box or grid keep their height.
     var content=section.Controls[0];int contentHeight;
     if(content is FlowLayoutPanel flow)
     {
      flow.Width=Math.Max(100,controlWidth-section.Padding.Horizontal);
      contentHeight=flow.GetPreferredSize(new Size(flow.Width,0)).Height+8;
     }
     else if(content is TextBox text)
     {
      // An empty text box is measured as a single space so the section still reserves one line.
      contentHeight=TextRenderer.MeasureText(string.IsNullOrEmpty(text.Text)?" ":text.Text,text.Font,
       new Size(Math.Max(100,controlWidth-24),int.MaxValue),TextFormatFlags.WordBreak|TextFormatFlags.TextBoxControl).Height+24;
     }
     else if((content as DataGridView ?? content.Controls.OfType<DataGridView>().FirstOrDefault()) is {} grid)
     {
      // Height is the header plus every row. When the grid is wrapped in a container, the
      // container's other children are added as well.
      contentHeight=grid.ColumnHeadersHeight+grid.Rows.Cast<DataGridViewRow>().Sum(r=>r.Height)+8;
      if(content!=grid) contentHeight+=content.Controls.Cast<Control>().Where(c=>c!=grid).Sum(c=>c.Height);
     }
     else continue;
     section.Height=Math.Max(60,contentHeight+section.Padding.Vertical+6);
    }
   }
   finally{organizedSidebar.ResumeLayout(true);arrangingSidebar=false;}
  }
 /// <summary>
 /// Adds a display column of the form "ID — NAME" to the fetched table and binds it. It then
 /// reapplies any search text and any pending symbol, and loads the selection if refresh is
 /// enabled. The finally block resets binding even when an exception occurs between setting and
 /// clearing it.
 /// </summary>
 async Task LoadSymbols(){try{var t=await Services.MarketDataApi.ReadTableAsync("api/gann/symbols");
if(IsDisposed||Disposing)return;
 stocks=t;if(stocks==null||stocks.Rows.Count==0){ClearData("لا توجد أسهم متاحة");return;}
 if(!stocks.Columns.Contains("SymbolDisplay")) stocks.Columns.Add("SymbolDisplay",typeof(string));
 foreach(DataRow row in stocks.Rows) row["SymbolDisplay"]=Convert.ToString(row["ID"])+" — "+Convert.ToString(row["NAME"]);
 // binding is set while the data source changes, so FilterSymbols returns early during the rebind.
 binding=true;symbols.DisplayMember="SymbolDisplay";symbols.ValueMember="ID";
 symbols.DataSource=stocks.DefaultView;symbolSearchCount.Text="عدد الشركات: "+stocks.Rows.Count;binding=false;
 if(!string.IsNullOrWhiteSpace(symbolSearch.Text)) FilterSymbols();
 if(!string.IsNullOrWhiteSpace(masterPendingSymbol)) MasterSelect(masterPendingSymbol);
 if(symbols.SelectedIndex>=0&&refresh.Enabled) await LoadSelected();}catch(Exception ex){if(!IsDisposed)ClearData("تعذر تحميل الأسهم: "+ex.Message);}finally{binding=false;}}
  /// <summary>
  /// Trims the input, maps both Arabic-Indic digit sets to ASCII, folds the listed alef and yeh
  /// variants, and drops the remaining listed characters. For example, "أحمد١" becomes "احمد1".
  /// Null becomes an empty string.
  /// </summary>
  static string NormalizeStockSearch(string? value){
   var result=new System.Text.StringBuilder();
   string source=(value??"").Trim();
   foreach(char c in source){
    // Treat Arabic-Indic and Western digits as the same search term.
    if(c>='٠'&&c<='٩') result.Append((char)('0'+(c-'٠'))); else if(c>='۰'&&c<='۹') result.Append((char)('0'+(c-'۰')));
    else switch(c){
     case 'أ':case 'إ':case 'آ':result.Append('ا');break;
     case 'ى':result.Append('ي');break;
     case 'ـ':break;
     // Every character in this code-point range is dropped from the search key.
     case >= '\u064B' and <= '\u065F':break;
     default:result.Append(c);break;
    }
   }
   return result.ToString();
  }
  /// <summary>
  /// Rebuilds the list from a schema clone holding only the rows whose normalized ID or name
  /// contains the normalized query, ignoring case. An empty query keeps every row.
  /// </summary>
  void FilterSymbols(){if(stocks==null||binding)return;var q=NormalizeStockSearch(symbolSearch.Text);
 var selected=symbols.SelectedItem as DataRowView;string selectedId=selected==null?null:Convert.ToString(selected["ID"]);
 var filtered=stocks.Clone();
 foreach(DataRow row in stocks.Rows){string id=NormalizeStockSearch(Convert.ToString(row["ID"]));
 string name=NormalizeStockSearch(Convert.ToString(row["NAME"]));
 if(q.Length==0||id.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0)
  filtered.ImportRow(row);}
 binding=true;
 try{
  symbols.DataSource=filtered.DefaultView;symbols.SelectedIndex=-1;
  // Restores the previous selection by ID when it survives the filter. Otherwise nothing stays
  // selected.
  for(int i=0;i<filtered.Rows.Count;i++)if(selectedId!=null&&Convert.ToString(filtered.Rows[i]["ID"])==selectedId){symbols.SelectedIndex=i;break;}
 }finally{binding=false;}
 symbolSearchCount.Text=filtered.Rows.Count==0?"لا توجد نتائج مطابقة":"نتائج البحث: "+filtered.Rows.Count+" — اختر السهم أو اضغط Enter";
 // With no selection, generation is bumped so any pending session load drops its result.
 if(symbols.SelectedIndex<0){generation++;ClearData(filtered.Rows.Count==0?"لا توجد شركة تطابق البحث":"اختر شركة من نتائج البحث");refresh.Enabled=true;}
}
/// <summary>
/// Stopping before starting restarts the timer's countdown, so repeated date changes only leave the
/// last one pending. The generation bump invalidates an in-flight load.
/// </summary>
void QueuePriceReload()
{
 if(priceReloadTimer is null||IsDisposed||Disposing) return;
 priceReloadTimer.Stop();generation++;
 ClearData("جار اختيار جلسة "+cycleDate.Value.ToString("yyyy/MM/dd")+"...");refresh.Enabled=true;
 if(symbols.SelectedItem is DataRowView) priceReloadTimer.Start();
}
 /// <summary>
 /// Returns null for a DB null, an unparsable value or any value that is zero or negative. Only
 /// positive prices count as available.
 /// </summary>
 static decimal? SessionValue(DataRow row,string field)=>row.IsNull(field)?null:
  decimal.TryParse(Convert.ToString(row[field]),out var value)&&value>0?value:null;
 static string SessionValueText(DataRow row,string field)=>SessionValue(row,field) is {} value?F(value):"غير متاح";
 /// <summary>
 /// Loads one session for the selected symbol and date and accepts it only if there is exactly one
 /// row, its SessionDate matches the requested date and the chosen price field is positive.
 /// </summary>
 async Task LoadSelected()
 {
  priceReloadTimer?.Stop();
  if(symbols.SelectedItem is not DataRowView row) return;
  // Captures this load's number. Each await result is ignored if generation has moved on since
  // this point.
  int request=++generation;
  string id=Convert.ToString(row["ID"])!;
  string stockName=Convert.ToString(row["NAME"])!;
  DateTime requestedDate=cycleDate.Value.Date;
  DateTime today=DateTime.UtcNow.AddHours(3).Date;
  // Index 1 uses HIGH, and index 0 also uses HIGH for past dates but LAST for today. Index 3 uses
  // OPEN_Price, index 4 uses LOW, and any other index uses LAST.
  string field=priceKind.SelectedIndex switch{1=>"HIGH",0 when requestedDate<today=>"HIGH",3=>"OPEN_Price",4=>"LOW",_=>"LAST"};
  string fieldName=field=="HIGH"?"أعلى الجلسة":field=="LOW"?"أدنى الجلسة":field=="OPEN_Price"?"افتتاح الجلسة":"الإغلاق / آخر سعر";
  // When symbol, date and field are unchanged, the profit sample survives the clear below.
  bool sameReading=symbol==id&&loadedPriceDate==requestedDate&&loadedPriceField==field;
  ClearData("جار تحميل جلسة "+requestedDate.ToString("yyyy/MM/dd")+"...",sameReading);refresh.Enabled=true;
  // A future date is rejected before any request is sent. This second ClearData call does not keep
  // the profit sample, and refresh stays enabled.
  if(requestedDate>today)
  {
   ClearData("التاريخ في المستقبل؛ لا توجد أسعار فعلية لهذه الجلسة.");return;
  }
  refresh.Enabled=false;
  try
  {
   var result=await Services.MarketDataApi.ReadTableAsync(
    "api/gann/session?symbol="+Uri.EscapeDataString(id)+"&date="+
    requestedDate.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture));
   if(IsDisposed||Disposing||request!=generation) return;
   if(result==null||result.Rows.Count==0)
   {
    ClearData("لا توجد بيانات للسهم "+id+" بتاريخ "+requestedDate.ToString("yyyy/MM/dd")+
     "؛ قد تكون إجازة أو جلسة غير مؤرشفة. اختر تاريخ جلسة متاحًا.");return;
   }
   if(result.Rows.Count>1)
   {
    ClearData("توجد سجلات مكررة للسهم في الجلسة المختارة؛ يلزم مراجعة الأرشيف.");return;
   }
   var data=result.Rows[0];
   if(!DateTime.TryParse(Convert.ToString(data["SessionDate"]),out var actualDate)||actualDate.Date!=requestedDate)
   {
    ClearData("تاريخ البيانات لا يطابق الجلسة المختارة.");return;
   }
   var selectedValue=SessionValue(data,field);
   if(selectedValue is not {} selectedPrice)
   {
    ClearData(fieldName+" غير متاح للجلسة المختارة.");return;
   }
   price=selectedPrice;symbol=id;
   company=id=="9999"?"المؤشر العام — تاسي":string.IsNullOrWhiteSpace(Convert.ToString(data["NAME"]))?
    stockName:Convert.ToString(data["NAME"])!;loadedPriceDate=requestedDate;loadedPriceField=field;
    loadedPriceName=fieldName;loadedPriceSource=Convert.ToString(data["PriceSource"])!;
    archivedPrice=loadedPriceSource=="أرشيف";sessionClose=SessionValue(data,"LAST");
    priorSessionClose=SessionValue(data,"PriorClose");priorSessionDate=data.IsNull("PriorDate")?null:Convert.ToDateTime(data["PriorDate"]).Date;
    sessionPrices.Text="الجلسة: "+requestedDate.ToString("yyyy/MM/dd")+" | "+loadedPriceSource+"\r\n"+
    "الافتتاح: "+SessionValueText(data,"OPEN_Price")+" | الأعلى: "+SessionValueText(data,"HIGH")+"\r\n"+
    "الأدنى: "+SessionValueText(data,"LOW")+" | الإغلاق/آخر: "+SessionValueText(data,"LAST");
   // profitSampleVersion is bumped and ready is set before Recalculate, which runs on the newly
   // stored price.
   profitSampleVersion++;ready=true;Recalculate();
   status.Text="جلسة البيانات: "+requestedDate.ToString("yyyy/MM/dd")+" | "+
    loadedPriceSource+" | المقارنة: "+fieldName+" = "+F(price);
  }catch(Exception ex){if(!IsDisposed&&request==generation)ClearData("تعذر تحميل الجلسة: "+ex.Message);}
  finally{if(!IsDisposed&&request==generation)refresh.Enabled=true;}
 }
  /// <summary>
  /// Resets every loaded value and derived result and shows the message in the alert, summary and
  /// status controls. Controls that may be null are skipped. Only keepProfitSample preserves
  /// previousProfitPrice and previousProfitKey.
  /// </summary>
  void ClearData(string message,bool keepProfitSample=false)
  {if(!keepProfitSample){previousProfitPrice=null;previousProfitKey="";}profitLevels.Clear();displayedProfitLevels.Clear();if(profitAlert!=null)profitAlert.Text=message;
 if(sessionPrices!=null)sessionPrices.Text="";
 sessionClose=null;priorSessionClose=null;priorSessionDate=null;targetReport="";
 foreach(var card in angleTargetCards){if(card!=null)card.Text="—";}
  if(upsideTargets!=null)upsideTargets.Text="أهداف الصعود: —";
  if(downsideTargets!=null)downsideTargets.Text="أهداف الهبوط: —";
  if(breakoutStatus!=null)breakoutStatus.Text="";
  ready=false;price=0;matrix=null;selectedValue=null;supports.Clear();resistances.Clear();hits.Clear();NearestResistanceValue=NearestSupportValue=null;NearestResistancePrice=NearestSupportPrice=null;
  levelsGrid.Rows.Clear();futureAnglesGrid?.Rows.Clear();analysis.Text="";report="";summary.Text=message;status.Text=message;selectedLabel.Text="";save.Enabled=false;canvas.Invalidate();
 }
/// <summary>
/// Shows up to four decimals and drops trailing zeros, so 12.5000 prints as "12.5".
/// </summary>
static string F(decimal value)=>value.ToString("0.####");
 /// <summary>
 /// Marks the middle row, the middle column and both diagonals. For matrixSize 9, mid is 4 and the
 /// anti-diagonal cells satisfy r+c==8.
 /// </summary>
 bool Important(int r,int c){int mid=matrixSize/2;return r==mid||c==mid||r==c||r+c==matrixSize-1;}
}}
