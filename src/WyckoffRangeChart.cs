/*
 * Shows a caller-supplied DataTable of daily rows as a scrollable, zoomable candlestick chart with
 * range bands, event tags and dashed signal levels. The fields start and count choose the window
 * of rows that is drawn. The constructor and ZoomChart keep that window, the scroll bar's range
 * and its value in step. Each scroll, zoom or mouse change clears the hover readout and
 * invalidates the plot, and Draw then repaints only that window. The summary text and the level
 * lines are taken from the table's last row only.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace MarketExplorerWinForms
{
    /// <summary>
    /// Read-only TradingView-style OHLC view for the Wyckoff range analysis.
    /// The rows, overlay values and signal levels are supplied by the caller.
    /// Zooming is limited to the already calculated rows. The chart does not compute
    /// Wyckoff events.
    /// </summary>
    internal sealed class WyckoffRangeChart : Form
    {
        /// <summary>
        /// Double buffering stops flicker and ResizeRedraw repaints the whole control on resize.
        /// TabStop lets the plot take focus, which it needs in order to receive mouse wheel events.
        /// </summary>
        private sealed class Plot : Control
        {
            public Plot() { DoubleBuffered = true; ResizeRedraw = true; TabStop = true; }
        }

        /// <summary>
        /// The form owns this table and disposes it in Dispose, so the caller must not use it after
        /// the form is closed.
        /// </summary>
        private readonly DataTable data;
        private readonly Plot plot = new() { Dock = DockStyle.Fill };
        /// <summary>
        /// With LargeChange set to 1, the bar's Maximum is the largest value a user can reach, so
        /// Maximum can be set straight to the last valid start.
        /// </summary>
        private readonly HScrollBar scroll = new() { Dock = DockStyle.Bottom, Minimum = 0, SmallChange = 1, LargeChange = 1 };
        private readonly Label heading = new() { Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DeepSkyBlue };
        private readonly Label info = new() { Dock = DockStyle.Top, Height = 55, TextAlign = ContentAlignment.MiddleRight };
        private const int DefaultVisibleCandles = 80;
        private const int MinimumVisibleCandles = 15;
        private const int WheelDeltaPerNotch = 120;
        private const double ZoomFactor = 1.1;
        /// <summary>
        /// start is the index of the first visible row and count is how many rows are shown. The
        /// constructor and ZoomChart keep 0 &lt;= start &lt;= Rows.Count - count.
        /// </summary>
        private int start, count;
        /// <summary>
        /// Holds the part of a wheel movement that is smaller than one notch until enough builds up
        /// to make a full zoom step.
        /// </summary>
        private int wheelDelta;
        /// <summary>
        /// A value of -1 means no candle is hovered. The cached index skips rebuilding the info
        /// text while the mouse stays over one candle.
        /// </summary>
        private int hovered = -1;
        /// <summary>
        /// The margins leave room for the dots at the top, price labels on the right and dates at
        /// the bottom. On a very small plot this rectangle can be empty, which Draw guards against.
        /// </summary>
        private Rectangle PlotBounds => Rectangle.FromLTRB(20, 25, plot.Width - 105, plot.Height - 35);

        public WyckoffRangeChart(DataTable data, string title)
        {
            this.data = data;
            Text = "وايكوف يومي | " + title;
            Width = 1250; Height = 760;
            BackColor = Color.FromArgb(23, 31, 42); ForeColor = Color.White;
            Font = new("Tahoma", 10, FontStyle.Bold);
            plot.BackColor = BackColor;
            // Because docking runs in reverse order of adding, the heading added last is the
            // topmost band, followed by lifecycle and info. The Fill plot, added first, takes the
            // space that remains.
            Controls.Add(plot); Controls.Add(scroll); Controls.Add(info);
            // TradingView-style lifecycle summary: event labels remain tags only.
            Label lifecycle = new() { Dock = DockStyle.Top, Height = 112, Padding = new(8), TextAlign = ContentAlignment.MiddleRight, RightToLeft = RightToLeft.Yes };
            if (data.Rows.Count > 0)
            {
                // A signal counts as fired only when SignalDate is non-null. The format string
                // below casts that value to DateTime.
                DataRow lastRow = data.Rows[^1]; bool bearish = lastRow["Signal"].ToString() == "إشارة هابطة"; bool fired = !lastRow.IsNull("SignalDate");
                lifecycle.ForeColor = fired ? (bearish ? Color.Salmon : Color.MediumAquamarine) : Color.LightGray;
                lifecycle.Text = fired
                    ? (bearish ? "آخر إشارة هابطة: أهدافها أسفل سعر الإشارة، وليست أهداف صعود." + "\n" : "آخر إشارة صاعدة: أهدافها أعلى سعر الإشارة." + "\n")
                      + $"تاريخ الإشارة: {((DateTime)lastRow["SignalDate"]):yyyy-MM-dd} | حالة الصفقة: {lastRow["TradeState"]} | {WyckoffRangeForm.ArabicText(lastRow["RangeState"].ToString() ?? "")}"
                    : "لا توجد إشارة دخول؛ لون الموجة وحده لا يعني تحقق إشارة.";
                lifecycle.Text += "\n" + "الإشارة تعني اكتمال شروط النموذج؛ لا تضمن الحركة. النقطة أعلى الشارت هي وقت معرفة الحدث. موضع الرمز على شمعة سابقة لا يعني أنه كان معلومًا وقتها." + "\u200E";
            }
            Controls.Add(lifecycle);
            heading.Text = title; heading.Font = new("Tahoma", 17, FontStyle.Bold); Controls.Add(heading);
            // This last-row OHLC text lasts only until the first scroll, zoom, mouse leave or
            // resize, because ClearHover blanks it.
            if (data.Rows.Count > 0) { DataRow last = data.Rows[^1]; info.Text = $"افتتاح {N(last, "Open"):0.00} | أعلى {N(last, "High"):0.00} | أدنى {N(last, "Low"):0.00} | إغلاق {N(last, "Close"):0.00}"; }
            // Opens on the newest rows. With 300 rows, count is 80 and start is 220. With 50 rows,
            // count is 50, start is 0 and the scroll bar is disabled.
            count = Math.Min(DefaultVisibleCandles, data.Rows.Count); start = data.Rows.Count - count;
            scroll.Maximum = start; scroll.Value = start; scroll.Enabled = start > 0;
            scroll.ValueChanged += (_, __) => { start = scroll.Value; ClearHover(); plot.Invalidate(); };
            plot.Paint += (_, e) => Draw(e.Graphics);
            // The plot takes focus on mouse enter so that wheel events reach ZoomChart without a
            // click first.
            plot.MouseEnter += (_, __) => plot.Focus();
            plot.MouseWheel += ZoomChart;
            plot.MouseMove += (_, e) => UpdateHover(e.Location);
            plot.MouseLeave += (_, __) => { wheelDelta = 0; ClearHover(); };
            plot.Resize += (_, __) => ClearHover();
        }

        private void ZoomChart(object? sender, MouseEventArgs e)
        {
            Rectangle bounds = PlotBounds;
            // A wheel movement outside the candle area zooms nothing and drops any partial notch.
            if (!bounds.Contains(e.Location))
            {
                wheelDelta = 0;
                return;
            }

            int totalRows = data.Rows.Count;
            // With 15 or fewer rows, count is already at the minimum, so zooming could not change
            // anything.
            if (totalRows <= MinimumVisibleCandles)
                return;

            wheelDelta += e.Delta;
            // Integer division truncates toward zero, and the remainder keeps its sign. One notch
            // of +120 gives 1 step, and 80 * 1.1^-1 = 72.7 rounds to 73 rows, which zooms in. -120
            // gives 88 rows, which zooms out.
            int zoomSteps = wheelDelta / WheelDeltaPerNotch;
            if (zoomSteps == 0)
                return;
            wheelDelta %= WheelDeltaPerNotch;

            int nextVisibleCount = Math.Clamp((int)Math.Round(count * Math.Pow(ZoomFactor, -zoomSteps)), MinimumVisibleCandles, totalRows);
            if (nextVisibleCount == count)
                return;

            // Keeps the row under the cursor at the same horizontal fraction. With start 220,
            // count 80 and the cursor at the middle, anchorRow is 260. With count 73, nextStart =
            // Math.Round(223.5) = 224 under banker's rounding.
            double anchorRatio = (double)(e.X - bounds.Left) / bounds.Width;
            double anchorRow = start + anchorRatio * count;
            count = nextVisibleCount;
            int maximumStart = totalRows - count;
            int nextStart = Math.Clamp((int)Math.Round(anchorRow - anchorRatio * count), 0, maximumStart);

            // Maximum must be updated before Value, because a Value above Maximum throws. Setting
            // Value also raises ValueChanged, which assigns the same start.
            scroll.Maximum = maximumStart;
            scroll.Value = nextStart;
            start = nextStart;
            scroll.Enabled = maximumStart > 0;
            ClearHover();
            // ClearHover resets hovered, so UpdateHover cannot skip the refresh when the index
            // matches but now points at a different candle.
            UpdateHover(e.Location);
            plot.Invalidate();
        }

        private void ClearHover() { hovered = -1; info.Text = ""; }

        private void UpdateHover(Point location)
        {
            Rectangle bounds = PlotBounds;
            if (count == 0 || !bounds.Contains(location)) { ClearHover(); return; }
            // Contains excludes the right edge, so the truncated fraction times count stays below
            // count and i stays inside the window.
            int i = start + (int)((double)(location.X - bounds.Left) / bounds.Width * count);
            if (i == hovered) return;
            hovered = i; DataRow r = data.Rows[i];
            info.Text = $"الشمعة تحت الماوس: {((DateTime)r["Date"]):yyyy-MM-dd}  O:{r["Open"]} H:{r["High"]} L:{r["Low"]} C:{r["Close"]} | {r["EventMeaning"]} | {r["Detection"]}";
        }
        /// <summary>
        /// A null cell becomes NaN, and callers filter it out with double.IsFinite.
        /// </summary>
        private static double N(DataRow r, string key) => r.IsNull(key) ? double.NaN : Convert.ToDouble(r[key]);
        private void Draw(Graphics g)
        {
            int end = Math.Min(data.Rows.Count, start + count);
            if (end <= start || plot.Width < 150 || plot.Height < 100) return;
            Rectangle bounds = PlotBounds;
            float left = bounds.Left, right = bounds.Right, top = bounds.Top, bottom = bounds.Bottom;
            DataRow[] visible = data.Rows.Cast<DataRow>().Skip(start).Take(end - start).ToArray();
            // The price range includes the last row's Entry, Stop and TP levels even when the
            // visible candles don't reach them, so the dashed lines stay on screen.
            var values = visible.SelectMany(r => new[] { N(r, "Low"), N(r, "High"), N(r, "DrawSupport"), N(r, "DrawResistance"), N(r, "DrawTarget") }).Where(double.IsFinite).ToList();
            DataRow last = data.Rows[^1];
            foreach (string name in new[] { "Entry", "Stop", "TP1", "TP2", "TP3" }) if (double.IsFinite(N(last, name))) values.Add(N(last, name));
            if (values.Count == 0) return;
            // The padding is 8% of the span, or 0.1% of max when the span is tiny. For example,
            // 100 to 110 becomes 99.2 to 110.8, and a flat 100 becomes 99.9 to 100.1.
            double min = values.Min(), max=values.Max(); double m = Math.Max((max-min)*.08, max*.001); min-=m; max+=m;
            float step=(right-left)/(end-start); Func<double,float> y=v=>(float)(bottom-(v-min)/(max-min)*(bottom-top));
            using var grid=new Pen(Color.FromArgb(50,65,82)); using var t=new SolidBrush(Color.LightGray);
            // Draws six evenly spaced grid lines from min to max, each labelled just right of the
            // plot.
            for(int n=0;n<=5;n++){double v=min+(max-min)*n/5;float yy=y(v);g.DrawLine(grid,left,yy,right,yy);g.DrawString(v.ToString("0.00"),Font,t,right+4,yy-8);}
            Func<int,float> x=i=>left+(i-start+.5f)*step;
            for(int i=start;i<end;i++)
            {
                // Close >= Open is drawn green. A NaN comparison is false, so such a candle is
                // drawn salmon.
                DataRow r=data.Rows[i]; Color c=N(r,"Close")>=N(r,"Open")?Color.MediumAquamarine:Color.Salmon;
                using var p=new Pen(c); using var f=new SolidBrush(c);
                float mid=x(i);
                g.DrawLine(p,mid,y(N(r,"High")),mid,y(N(r,"Low")));
                // Bodies are at least 1 px high and 3 px wide, so doji and narrow candles stay
                // visible.
                float bodyTop=Math.Min(y(N(r,"Open")),y(N(r,"Close"))); float bodyHeight=Math.Max(1,Math.Abs(y(N(r,"Open"))-y(N(r,"Close"))));
                g.FillRectangle(f,mid-Math.Max(2,step*.3f),bodyTop,Math.Max(3,step*.6f),bodyHeight);
                // A band segment joins two rows only when support and resistance did not change
                // between them, so a new range starts fresh instead of with a diagonal line.
                if(i>start&&!r.IsNull("DrawSupport")&&!data.Rows[i-1].IsNull("DrawSupport")&&Equals(r["DrawSupport"],data.Rows[i-1]["DrawSupport"])&&Equals(r["DrawResistance"],data.Rows[i-1]["DrawResistance"]))
                    foreach(string band in new[] {"DrawSupport","DrawResistance","DrawTarget"}) {
                        double a=N(data.Rows[i-1],band),b=N(r,band); if(!double.IsFinite(a)||!double.IsFinite(b)) continue;
                        using var bp=new Pen(r["DrawFailed"] as bool?==true?Color.SlateGray:band=="DrawTarget"?Color.Gold:N(r,"DrawSide")<0?Color.Salmon:Color.MediumAquamarine,2f);
                        g.DrawLine(bp,x(i-1),y(a),mid,y(b));
                    }
                if (!string.IsNullOrWhiteSpace(r["TradeMark"].ToString())) g.DrawString(r["TradeMark"].ToString()!, Font, t, mid - 20, y(N(r, "Low")) + 24);
                string ev = r["Event"].ToString()!;
                // Tags containing any of these codes go above the high, and all others go below
                // the low.
                if (!string.IsNullOrWhiteSpace(ev)) { bool high=ev.Contains("BC")||ev.Contains("UT")||ev.Contains("AR")||ev.Contains("SOS")||ev.Contains("LPSY"); g.DrawString(ev,Font,t,mid-15,high?y(N(r,"High"))-24:y(N(r,"Low"))+5);} 
                if(!string.IsNullOrWhiteSpace(r["Detection"].ToString())) g.DrawString("·",Font,t,mid-3,top-18);
                // When DrawPhase changes and support exists, a vertical line spans the range and
                // the new phase name is written beneath it.
                if(i>start && r["DrawPhase"].ToString()!=data.Rows[i-1]["DrawPhase"].ToString() && !r.IsNull("DrawSupport")){g.DrawLine(grid,mid,y(N(r,"DrawSupport")),mid,y(N(r,"DrawResistance")));g.DrawString("Phase "+r["DrawPhase"], Font, t, mid, y(N(r, "DrawSupport")) + 30);}                
                // Labels about every seventh of the window. With 80 visible rows, every 11th row
                // gets a date.
                if((i-start)%Math.Max(1,(end-start)/7)==0) g.DrawString(((DateTime)r["Date"]).ToString("MM-dd"),Font,t,mid-15,bottom+5);
            }
            // Levels are placed highest first, and each label is pushed at least one font height
            // below the one before it so that labels never overlap.
            float nextLabelBottom = top - 20;
            foreach (string k in new[] { "Entry", "Stop", "TP1", "TP2", "TP3" }.Where(k => double.IsFinite(N(last, k))).OrderByDescending(k => N(last, k)))
            {
                double v = N(last,k); using var p=new Pen(k=="Entry"?Color.DeepSkyBlue:k=="Stop"?Color.Salmon:(last[k+"Hit"] as bool?==true?Color.Turquoise:Color.Goldenrod)){DashStyle=DashStyle.Dash};
                // The line starts at the first row dated on or after SignalDate, but not before
                // the window. If no row matches, FirstOrDefault returns 0 and Math.Max turns that
                // into start.
                int firstSignalRow = last.IsNull("SignalDate") ? start : Math.Max(start, Enumerable.Range(0, data.Rows.Count).FirstOrDefault(i => (DateTime)data.Rows[i]["Date"] >= (DateTime)last["SignalDate"]));
                if (firstSignalRow >= end) continue;
                float labelX = x(firstSignalRow);
                g.DrawLine(p,labelX,y(v),right,y(v));
                // A stop within 1e-8 of Entry gets its own label. For a target, the text after
                // "TP" is the target number, and a short leader line links the level to its
                // staggered label.
                string label=k=="Entry"?"سعر الإشارة":k=="Stop"?Math.Abs(v-N(last,"Entry"))<.00000001?"وقف عند الدخول":"الوقف":(last["Signal"].ToString()=="إشارة هابطة"?"هدف هابط ":"هدف صاعد ")+k.Substring(2); float ty=Math.Max(y(v)-16,nextLabelBottom+Font.Height+2); g.DrawLine(p,right-185,y(v),right-175,ty+8);g.DrawString(label+" "+v.ToString("0.00"),Font,t,right-175,ty);nextLabelBottom=ty;
            }
        }
        /// <summary>
        /// Disposing the form also disposes the caller's DataTable.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) data.Dispose(); base.Dispose(disposing); }
    }
}
