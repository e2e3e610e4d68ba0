/*
 * Draws a Gann square of numbers on a WinForms form and keeps a cycle angle in step with a
 * calendar date. DrawMatrix lays out a spiral number matrix as a centred grid of cells and tints
 * cells that match supports, resistances, profit targets or the current price. It then overlays
 * degree rings, a cycle-angle spoke with a triangle and square, the celestial layer and the
 * profit-angle rays. The same DrawMatrix serves the interactive canvas, which fills the shared
 * hits list used by CanvasMove for tooltips, as well as the maximized viewer and the PNG export.
 * In the cycle, each 360 degrees equals one year counted from CycleOrigin, and the syncingCycle
 * flag stops the date and angle handlers from re-triggering each other.
 */
using System.Drawing.Drawing2D;
using System.Text;

namespace MarketExplorerWinForms
{
    public partial class GA : Form
    {
        /// <summary>
        /// Index-aligned with SkyGlyphs; both arrays hold ten entries.
        /// </summary>
        static readonly string[] SkyNames = { "الشمس", "القمر", "عطارد", "الزهرة", "المريخ", "المشتري", "زحل", "أورانوس", "نبتون", "بلوتو" };
        static readonly string[] SkyGlyphs = { "☉", "☽", "☿", "♀", "♂", "♃", "♄", "♅", "♆", "♇" };
        /// <summary>
        /// Twelve names, index-aligned with the twelve ZodiacGlyphs.
        /// </summary>
        static readonly string[] ZodiacNames = { "الحمل", "الثور", "الجوزاء", "السرطان", "الأسد", "العذراء", "الميزان", "العقرب", "القوس", "الجدي", "الدلو", "الحوت" };
        static readonly string[] ZodiacGlyphs = { "♈", "♉", "♊", "♋", "♌", "♍", "♎", "♏", "♐", "♑", "♒", "♓" };
        static readonly Color[] ElementColors = { Color.IndianRed, Color.OliveDrab, Color.DeepSkyBlue, Color.DarkOrange };
        /// <summary>
        /// AspectAngles, AspectNames and AspectColors are index-aligned and hold five entries each.
        /// </summary>
        static readonly int[] AspectAngles = { 0, 60, 90, 120, 180 };
        static readonly string[] AspectNames = { "اقتران", "تسديس", "تربيع", "تثليث", "مقابلة" };
        static readonly Color[] AspectColors = { Color.SeaGreen, Color.DarkOrange, Color.RoyalBlue, Color.Tomato, Color.MediumOrchid };
        /// <summary>
        /// Range(4, 97) yields 4 through 100, and n * 2 + 1 turns these into the odd sizes 9
        /// through 201, so every square has a single centre cell.
        /// </summary>
        static readonly int[] PriceSquareSizes = Enumerable.Range(4, 97).Select(n => n * 2 + 1).ToArray();
        /// <summary>
        /// One profit-angle target: its angle, ring and price. CellDescription and DrawMatrix match
        /// a cell to it only by exact Price equality.
        /// </summary>
        sealed class ProfitLevel
        {
            public int Angle, Ring;
            public decimal Price;
            public bool Near, Crossed;
        }
        /// <summary>
        /// A drawn cell's rectangle in drawing coordinates plus its price. DrawMatrix fills these
        /// on interactive paints, and CanvasMove hit-tests them.
        /// </summary>
        sealed class CellHit
        {
            public RectangleF Rect;
            public decimal Value;
        }
        sealed partial class GannCanvas : Panel
        {
            Point previousPanPoint;
            /// <summary>
            /// CanvasMove reads this flag to clear the tooltip while a pan is under way.
            /// </summary>
            public bool IsPanning { get; private set; }
            /// <summary>
            /// Zoom and pan define the view transform that ToDrawing inverts.
            /// </summary>
            float zoom = 1f;
            PointF pan = PointF.Empty;
            /// <summary>
            /// Double buffering and ResizeRedraw repaint the whole panel without flicker on every
            /// resize. Selectable with TabStop lets the panel take focus, and StandardDoubleClick
            /// enables double-click events.
            /// </summary>
            public GannCanvas()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                TabStop = true;
                SetStyle(ControlStyles.Selectable | ControlStyles.StandardDoubleClick, true);
            }
            /// <summary>
            /// Undoes a zoom about the client centre followed by a pan. Example: width 800 gives cx
            /// 400; with zoom 2 and pan 0, mouse X 600 maps to 400 + 200 / 2 = 500.
            /// </summary>
            public PointF ToDrawing(Point point)
            {
                float cx = ClientSize.Width / 2f, cy = ClientSize.Height / 2f;
                return new PointF(cx + (point.X - cx - pan.X) / zoom, cy + (point.Y - cy - pan.Y) / zoom);
            }
        }
        /// <summary>
        /// The 360 entry is reduced to 0 when drawn, so its ray coincides with the 0° direction.
        /// </summary>
        static readonly int[] ProfitAngles = { 120, 240, 360 };
        /// <summary>
        /// Draws a dashed ray with a degree label for each profit angle. It then outlines every
        /// matrix cell whose value times unit equals the first displayed level for that angle, so
        /// only one level per angle is boxed.
        /// </summary>
        void DrawProfitLevels(Graphics g, float cx, float cy, float radius, int left, int top, int cell)
        {
            using var pen = new Pen(Color.Crimson, 1.5f) { DashStyle = DashStyle.Dash };
            // The font size clamps radius / 25 to the range 7 to 11; for example, radius 200 gives
            // 8.
            using var font = new Font("Tahoma", Math.Max(7f, Math.Min(11f, radius / 25f)), FontStyle.Bold);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            using var back = new SolidBrush(darkDrawing ? Color.FromArgb(65, 25, 35) : Color.FromArgb(255, 240, 240));
            using var text = new SolidBrush(darkDrawing ? Color.LightPink : Color.DarkRed);
            foreach (int angle in ProfitAngles)
            {
                var direction = Polar(cx, cy, radius * 0.75f, angle % 360);
                g.DrawLine(pen, new PointF(cx, cy), direction);
                g.FillEllipse(Brushes.Crimson, direction.X - 3f, direction.Y - 3f, 6f, 6f);
                var label = new RectangleF(direction.X - 24, direction.Y - 12, 48, 24);
                g.FillRectangle(back, label);
                g.DrawString(angle + "°", font, text, label, format);
                // An angle with no displayed level keeps its ray and label but gets no cell
                // outline.
                var level = displayedProfitLevels.FirstOrDefault(p => p.Angle == angle);
                if (level == null) continue;
                // Scans the whole matrix for each angle, so every cell carrying that exact value
                // is outlined.
                for (int r = 0; r < matrixSize; r++)
                    for (int c = 0; c < matrixSize; c++)
                        if (matrix[r, c] * unit == level.Price)
                            g.DrawRectangle(pen, left + c * cell + 1, top + r * cell + 1, Math.Max(1, cell - 2), Math.Max(1, cell - 2));
            }
        }
        /// <summary>
        /// Returns an int only for a whole value no greater than int.MaxValue. For example, 12.0
        /// gives 12, 12.5 gives null, and null gives null.
        /// </summary>
        static int? Legacy(decimal? v) => v.HasValue && v.Value == decimal.Truncate(v.Value) && v.Value <= int.MaxValue ? decimal.ToInt32(v.Value) : null;
        /// <summary>
        /// The row shows the name, the formatted value and the percent distance from price, and Tag
        /// keeps the exact decimal. The format string yields "+10.00" for value 110 at price 100
        /// and "0.00" when they are equal. A price of zero throws on the division.
        /// </summary>
        void AddLevel(string name, decimal value, Color color)
        {
            int index = levelsGrid.Rows.Add(name, F(value), ((value / price - 1m) * 100m).ToString("+0.00;-0.00;0.00") + "%");
            levelsGrid.Rows[index].Tag = value;
            levelsGrid.Rows[index].DefaultCellStyle.BackColor = color;
            levelsGrid.Rows[index].DefaultCellStyle.ForeColor = Color.FromArgb(24, 38, 55);
        }
        /// <summary>
        /// Builds the tooltip text. When profit targets share this exact price, their angles are
        /// listed first, joined by " / " (for example "120° / 240°"). Then come the level, its side
        /// of the price and the percent distance.
        /// </summary>
        string CellDescription(decimal value)
        {
            string targets = string.Join(" / ", profitLevels.Where(p => p.Price == value).Select(p => p.Angle + "°"));
            return (targets.Length > 0 ? "مراقبة جني أرباح " + targets + " | " : "") + "المستوى: " + F(value) +
                   "   |   " + (value < price ? "أسفل السعر" : value > price ? "أعلى السعر" : "يساوي السعر") +
                   "   |   المسافة: " + ((value / price - 1m) * 100m).ToString("+0.00;-0.00;0.00") + "%";
        }
        /// <summary>
        /// Handles three modes in priority order. Panning clears the tooltip, rotating turns
        /// pointer motion into a cycle-angle change, and otherwise the tooltip follows the hovered
        /// cell.
        /// </summary>
        void CanvasMove(object sender, MouseEventArgs e)
        {
            if (canvas.IsPanning) { tips.SetToolTip(canvas, ""); hover = ""; return; }
            if (rotating)
            {
                double pointerAngle = PointerAngle(e.Location);
                // The wrap keeps each step within ±180 so crossing the Atan2 seam does not jump.
                // For example, going from 170 to -170 gives a raw -340, which becomes +20.
                double change = pointerAngle - previousPointerAngle;
                if (change > 180) change -= 360; if (change < -180) change += 360;
                previousPointerAngle = pointerAngle;
                // Adds the step to the current value, so dragging round several times accumulates
                // angles beyond 360 until the control's limits clamp it.
                SetCycleAngle(angleInput.Value + (decimal)change);
                return;
            }
            // Hit rectangles are stored in drawing coordinates, so the mouse point is first mapped
            // back through the zoom and pan.
            var p = canvas.ToDrawing(e.Location); var hit = hits.FirstOrDefault(h => h.Rect.Contains(p));
            string text = hit != null && ready ? CellDescription(hit.Value) : "";
            // Skips SetToolTip when the text has not changed, instead of calling it on every mouse
            // move.
            if (text == hover)
            {
                return;
            }

            hover = text;
            tips.SetToolTip(canvas, text);
        }
        /// <summary>
        /// Derives the layout from the smaller side: radius is 0.38 × side and the grid targets
        /// 1.08 × radius. Example: 850×850 gives radius 323 and target 348; with matrixSize 17,
        /// cell is 20, the grid is 340 and left is (850 − 340) / 2 = 255.
        /// </summary>
        void DrawMatrix(Graphics g, Rectangle bounds, bool interactive)
        {
            // Only interactive paints reset hits, so the viewer and export renders leave the
            // canvas's hit list untouched.
            if (interactive) hits.Clear();
            g.Clear(Paper);
            if (!ready || matrix == null) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int side = Math.Min(bounds.Width, bounds.Height);
            // Below 60 pixels only the cleared background is drawn.
            if (side < 60) return;

            float cx = bounds.Left + bounds.Width / 2.0f,
                  cy = bounds.Top + bounds.Height / 2.0f,
                  radius = side * 0.38f;
            int squareTarget = (int)(radius * 1.08f);
            if (showRings.Checked) DrawRings(g, cx, cy, radius);
            int cell = Math.Max(1, squareTarget / matrixSize);
            int left = bounds.Left + (bounds.Width - cell * matrixSize) / 2;
            int top = bounds.Top + (bounds.Height - cell * matrixSize) / 2;
            // Rounds half away from zero to find the cell number nearest the price; for example,
            // price 123.5 with unit 1 gives 124. live limits the highlight to prices between 1 and
            // size² units, such as 289 units for size 17.
            decimal row = Math.Round(price / unit, 0, MidpointRounding.AwayFromZero);
            bool live = price >= unit && price <= matrixSize * matrixSize * unit;
            using Font font = new Font("Arial", Math.Max(1f, Math.Min(13f, cell * 0.37f)), FontStyle.Bold, GraphicsUnit.Pixel);
            using StringFormat fmt = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoClip
            };
            using Pen border = new Pen(Color.FromArgb(217, 227, 237));
            using Pen best = new Pen(blue, 3);
            for (int r = 0; r < matrixSize; r++)
            {
                for (int c = 0; c < matrixSize; c++)
                {
                    int n = matrix[r, c]; decimal value = n * unit;
                    var rect = new Rectangle(left + c * cell, top + r * cell, cell, cell);
                    // Later assignments override earlier ones, so the precedence is important
                    // cell, then support, then resistance, then profit target, then current price.
                    Color bg = Important(r, c) ? darkDrawing ? Color.FromArgb(40, 49, 64) : Color.FromArgb(232, 232, 232) : Paper;
                    // Only the first three supports and resistances are tinted.
                    if (supports.Take(3).Contains(value)) bg = darkDrawing ? Color.FromArgb(24, 87, 65) : Color.FromArgb(211, 241, 226); // مستوى دعم
                    if (resistances.Take(3).Contains(value)) bg = darkDrawing ? Color.FromArgb(111, 44, 48) : Color.FromArgb(255, 218, 212); // مقاومة
                    bool current = live && n == row;
                    if (profitLevels.Any(p => p.Price == value)) bg = darkDrawing ? Color.FromArgb(110, 40, 55) : Color.FromArgb(255, 205, 210);
                    if (current) bg = blue;
                    using (SolidBrush brush = new SolidBrush(bg)) g.FillRectangle(brush, rect);
                    g.DrawRectangle(border, rect);
                    using (SolidBrush text = new SolidBrush(current ? Color.White : DrawingInk))
                        g.DrawString(n.ToString(), font, text, new PointF(rect.X + cell / 2f, rect.Y + cell / 2f), fmt);
                    // The selected cell gets a thick inset outline on top of its fill.
                    if (selectedValue == value) g.DrawRectangle(best, rect.X + 2, rect.Y + 2, Math.Max(1, cell - 4), Math.Max(1, cell - 4));
                    if (interactive) hits.Add(new CellHit { Rect = rect, Value = value });
                }
            }
            // ترسم الخطوط والنصوص فوق الخلايا
            if (showRings.Checked) { DrawGeometry(g, cx, cy, radius); DrawCelestial(g, cx, cy, radius); }
            DrawProfitLevels(g, cx, cy, radius, left, top, cell);
        }
        /// <summary>
        /// Returns degrees counter-clockwise from east in the range −180 to 180, with Y flipped
        /// because screen Y grows downward.
        /// </summary>
        double PointerAngle(Point p)
        { var p2 = canvas.ToDrawing(p); return Math.Atan2(canvas.Height / 2d - p2.Y, p2.X - canvas.Width / 2d) * 180 / Math.PI; }
        /// <summary>
        /// Clamps the value into the control's range first, because assigning an out-of-range Value
        /// to a NumericUpDown throws.
        /// </summary>
        void SetCycleAngle(decimal value)
        { angleInput.Value = Math.Max(angleInput.Minimum, Math.Min(angleInput.Maximum, value)); }
        /// <summary>
        /// Converts the angle to a date. The whole cycles count years from CycleOrigin, and the
        /// remainder is scaled by that year's length in days. Example: 540° gives 1.5 cycles, so in
        /// a 365-day year the offset is floor(182.5) = 182 days after the first anniversary.
        /// </summary>
        void SyncDateFromAngle()
        {
            // Returns early during a sync already in progress or while either control is still
            // null.
            if (syncingCycle || cycleStart == null || cycleDate == null) return;
            syncingCycle = true;
            try
            {
                double cycles = (double)angleInput.Value / 360;
                // Floor sends negative angles to the previous cycle. For example, −90° gives
                // −0.25, so cycle is −1 with fraction 0.75.
                int cycle = (int)Math.Floor(cycles);
                var cycleBegin = CycleOrigin.AddYears(cycle);
                var cycleEnd = CycleOrigin.AddYears(cycle + 1);
                // The tiny epsilon keeps a floating result just below a whole day from dropping a
                // day.
                int days = (int)Math.Floor((cycles - cycle) * (cycleEnd - cycleBegin).TotalDays + 0.00000001);
                cycleDate.Value = cycleBegin.AddDays(days);
                UpdateCycleCaption();
            }
            finally { syncingCycle = false; }
            canvas?.Invalidate(); QueueSky();
        }
        /// <summary>
        /// Does the inverse in decimal arithmetic: whole years since the origin plus the elapsed
        /// share of the current year, times 360.
        /// </summary>
        void SyncAngleFromDate()
        {
            if (syncingCycle) return;
            var selected = cycleDate.Value.Date;
            int cycle = selected.Year - CycleOrigin.Year;
            // If this year's anniversary of the origin falls after the selected date, the date
            // still belongs to the previous cycle.
            if (CycleOrigin.AddYears(cycle) > selected) cycle--;
            var cycleBegin = CycleOrigin.AddYears(cycle);
            var cycleEnd = CycleOrigin.AddYears(cycle + 1);
            decimal fraction = cycle + (decimal)(selected - cycleBegin).TotalDays / (decimal)(cycleEnd - cycleBegin).TotalDays;
            decimal angle = 360m * fraction;
            // An angle outside the control's range is not applied. Instead, the date is recomputed
            // from the current angle, which moves the picker back.
            if (angle < angleInput.Minimum || angle > angleInput.Maximum) { SyncDateFromAngle(); return; } // مثل تاريخ غير منطقي
            syncingCycle = true;
            try { angleInput.Value = angle; UpdateCycleCaption(); }
            finally { syncingCycle = false; }
            canvas?.Invalidate(); QueueSky();
        }
        void UpdateCycleCaption()
        {
            // The double modulo maps negative angles into 0 to 360; for example, −30 becomes 330.
            decimal vertical = ((angleInput.Value % 360m) + 360m) % 360m;
            cycleInfo.Text = "التاريخ: " + cycleDate.Value.ToString("yyyy/MM/dd") +
                             "\r\nالدورات: " + (angleInput.Value / 360m).ToString("0.###") + " | الزاوية: " + vertical.ToString("0.##") + "°";
        }
        /// <summary>
        /// Converts degrees counter-clockwise from east into screen coordinates by subtracting the
        /// sine term from Y, so 90° points straight up.
        /// </summary>
        static PointF Polar(float cx, float cy, float radius, double degree)
        { double a = degree * Math.PI / 180; return new PointF(cx + radius * (float)Math.Cos(a), cy - radius * (float)Math.Sin(a)); }
        /// <summary>
        /// Draws six concentric circles and a tick for each degree at 0.79 × radius: long every
        /// 30°, medium every 10°, short otherwise. Labels every 10° are rotated to run along the
        /// radius. Every 30° there is also a spoke from 0.93 to 1 and an upright label outside at
        /// 1.09.
        /// </summary>
        void DrawRings(Graphics g, float cx, float cy, float radius)
        {
            using var pen = new Pen(darkDrawing ? Color.SlateGray : Color.Gray);
            using var textBrush = new SolidBrush(DrawingInk);
            using var small = new Font("Tahoma", Math.Max(6f, Math.Min(10f, radius / 28f)), FontStyle.Regular);
            using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            foreach (float ringScale in new[] { .78f, .79f, .92f, .93f, 1f, 1.012f }) // حلقة بوصلة داخل الدوائر
                g.DrawEllipse(pen, cx - radius * ringScale, cy - radius * ringScale, radius * ringScale * 2, radius * ringScale * 2);
            for (int angle = 0; angle < 360; angle++)
            {
                float length = angle % 30 == 0 ? .045f : angle % 10 == 0 ? .028f : .012f;
                g.DrawLine(pen, Polar(cx, cy, radius * .79f, angle), Polar(cx, cy, radius * (.79f + length), angle));
                if (angle % 10 == 0)
                {
                    var p = Polar(cx, cy, radius * .87f, angle);
                    var s = g.Save();
                    g.TranslateTransform(p.X, p.Y);
                    float angleRotation = -angle;
                    // Adds 180° to labels on the left half so they do not read upside down.
                    if (angle > 90 && angle < 270) angleRotation += 180; // تجنب أن تمر الأرقام بالرأس
                    g.RotateTransform(angleRotation);
                    g.DrawString(angle + "°", small, textBrush, PointF.Empty, fmt);
                    // Restoring the saved state undoes the translate and rotate before the next
                    // label is drawn.
                    g.Restore(s);
                }
                if (angle % 30 == 0)
                {
                    g.DrawLine(pen, Polar(cx, cy, radius * .93f, angle), Polar(cx, cy, radius, angle));
                    var p = Polar(cx, cy, radius * 1.09f, angle);
                    g.DrawString(angle + "°", small, textBrush, p, fmt);
                }
            }
        }

        /// <summary>
        /// The decimal remainder keeps the sign, so a negative cycle angle gives negative degrees,
        /// which Polar draws clockwise. The dashed diameter appears whenever either polygon is
        /// shown.
        /// </summary>
        void DrawGeometry(Graphics g, float cx, float cy, float radius)
        {
            double cycleDegrees = (double)(angleInput.Value % 360);
            if (showTriangle.Checked || showSquare.Checked)
            {
                using var spoke = new Pen(Color.MediumOrchid, 1.5f) { DashStyle = DashStyle.Dash };
                g.DrawLine(spoke, Polar(cx, cy, radius, cycleDegrees), Polar(cx, cy, radius, cycleDegrees + 180));
            }
            if (showTriangle.Checked) DrawPolygon(g, cx, cy, radius, cycleDegrees, 3, Color.Coral);
            if (showSquare.Checked) DrawPolygon(g, cx, cy, radius, cycleDegrees, 4, Color.DeepSkyBlue);
        }
        /// <summary>
        /// Places the vertices evenly from the start angle, for example 120° apart for a triangle,
        /// and marks each vertex with a dot.
        /// </summary>
        static void DrawPolygon(Graphics g, float cx, float cy, float radius, double angle, int count, Color color)
        {
            var points = new PointF[count];
            for (int i = 0; i < count; i++) points[i] = Polar(cx, cy, radius, angle + i * 360d / count);
            using var pen = new Pen(color, 1.3f);
            g.DrawPolygon(pen, points);
            using var brush = new SolidBrush(color);
            foreach (var p in points) g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
        }
        /// <summary>
        /// Opens a modal, maximized viewer on a new canvas. It paints non-interactively through the
        /// canvas's PaintViewport, so the main hit list is left alone. The using block disposes the
        /// form once ShowDialog returns.
        /// </summary>
        void OpenDrawing()
        {
            RefreshSky();
            using Form f = new Form
            {
                Text = "مربعات جان | عرض مكبر",
                WindowState = FormWindowState.Maximized,
                BackColor = Paper
            };
            var c = new GannCanvas { Dock = DockStyle.Fill };
            c.Paint += (_, e) => c.PaintViewport(e.Graphics, g => DrawMatrix(g, c.ClientRectangle, false));
            f.Controls.Add(c);
            f.ShowDialog(this);
        }
        /// <summary>
        /// Shows the Arabic usage text in a modal information box; it explains the mouse controls
        /// and the colour meanings DrawMatrix applies.
        /// </summary>
        void ShowHelp()
        {
            MessageBox.Show(this,
                "بكرة الماوس: تكبير وتصغير حول المؤشر. الزر الأوسط مع السحب: تحريك. دبل كلك يسار: إعادة الحجم الأصلي.\r\n\r\n" +
                "1. اختر السهم؛ تقرأ الأداة سعر الجلسة المختارة من قاعدة البيانات.\r\n\r\n" +
                "2. يبدأ الحلزون من 1 في المركز يتجه يسارا ثم إلى الأعلى مثل الرسم المرجعي. الأرقام داخل الرسم هي أرقام الخلايا، وليست الأسعار إلا عندما تكون الوحدة 1.\r\n\r\n" +
                "3. السعر المقابل = رقم الخلية × الوحدة. المقياس التلقائي يختار قوة للعدد 10 لتغطية السعر.\r\n\r\n" +
                "4. الأزرق هو أقرب خلية للسعر، وقد يختلف عنه بسبب التقريب. الأخضر والأحمر أقرب مستويات المحاور والأقطار أسفل السعر وأعلاه.\r\n\r\n" +
                "5. انقر على خلية أو صف لمعرفة السعر الدقيق والمسافة. زر تحديث يعيد قراءة بيانات السهم.\r\n\r\n" +
                "6. اختر تاريخ جلسة السعر لقراءة أسعارها. التلقائي يختار أعلى الجلسة للتاريخ السابق وآخر سعر لليوم؛ يمكن تغيير نوع السعر. لا يُستبدل التاريخ المفقود بجلسة أخرى.\r\n\r\n" +
                "7. الأحمر الوردي يميز خلايا زوايا جني الأرباح 120 و240 و360. كل زاوية تختار أقرب خلية لاتجاهها في كل حلقة؛ السعر = رقم الخلية × الوحدة. تعرض البطاقات أقرب مستوى قادم أو داخل الهامش، والجدول يعرض كذلك المستويات التي تم عبورها بين قراءتين.\r\n\r\n" +
                "7. التحذير عند الدخول في الهامش أو عبور المستوى في أي اتجاه. لا يوجد تحديث آلي؛ اضغط تحديث. تغيير المقياس يعيد تأسيس المقارنة.\r\n\r\n" +
                "8. تحقق من المستويات على الشارت؛ المربع وحده لا يثبت اتجاها أو اختراقا. تغيير الحجم أو الوحدة قد يغير المستويات المتاحة.",
                "شرح استخدام مربعات جان", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Builds a 1600×1120 PNG. It holds a title, the summary with the cycle date, the matrix
        /// rendered into an 850×850 bitmap at (720, 130), a left column with the report and level
        /// rows, and a legend. A cancelled dialog returns without drawing, and a failed save shows
        /// a message instead of propagating.
        /// </summary>
        void SaveImage()
        {
            if (!ready) return;
            RefreshSky();
            using var d = new SaveFileDialog
            {
                Filter = "PNG Image|*.png",
                FileName = "Gann_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png"
            };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // صورة مرتبة تحتوي الساعة والبديل والمستويات معا.
                using var im = new Bitmap(1600, 1120);
                using (Graphics g = Graphics.FromImage(im))
                {
                    using var title = new Font("Tahoma", 20, FontStyle.Bold);
                    using var text = new Font("Tahoma", 12);
                    using var brush = new SolidBrush(ink);
                    // The right-to-left format lays out the Arabic text from the right edge.
                    using var sf = new StringFormat { FormatFlags = StringFormatFlags.DirectionRightToLeft, Alignment = StringAlignment.Near };
                    g.Clear(Color.White);
                    g.DrawString("مستكشف السوق | مربعات جان", title, brush, new RectangleF(30, 20, 1540, 45), sf);
                    g.DrawString(summary.Text + " | تاريخ الدورة: " + cycleDate.Value.ToString("yyyy/MM/dd"), text, brush, new RectangleF(30, 76, 1540, 40), sf);
                    using (Bitmap pic = new Bitmap(850, 850))
                    {
                        // Rendered non-interactively so the canvas's hit list is kept.
                        using (Graphics p = Graphics.FromImage(pic)) DrawMatrix(p, new Rectangle(0, 0, 850, 850), false);
                        g.DrawImageUnscaled(pic, 720, 130);
                    }
                    // The report is followed by one line per grid row in the form "name: value
                    // (percent)".
                    StringBuilder sb = new StringBuilder(report); sb.AppendLine();
                    foreach (DataGridViewRow row in levelsGrid.Rows) sb.AppendLine(row.Cells[0].Value + ": " + row.Cells[1].Value + "   (" + row.Cells[2].Value + ")");
                    g.DrawString(sb.ToString(), text, brush, new RectangleF(35, 135, 655, 925), sf);
                    g.DrawString("أرقام المربع × " + F(unit) + " = السعر | أزرق: الأقرب للسعر | أخضر: دعم | أحمر: مقاومة", text, brush, new RectangleF(720, 995, 850, 80), sf);
                }
                im.Save(d.FileName, System.Drawing.Imaging.ImageFormat.Png);
                status.Text = "تم حفظ الصورة: " + d.FileName;
            }
            catch (Exception x) { MessageBox.Show(this, "تعذر حفظ الصورة: " + x.Message); }
        }

        /// <summary>
        /// For each of the three profit angles, returns the lowest level priced at or above the
        /// given price, or null if none qualifies; the dictionary always has all three keys.
        /// </summary>
        internal static IReadOnlyDictionary<int, decimal?> GetPriceTimeLevels(decimal price)
        {
            var (matrix, scale) = GetPriceTimeSquare(price);
            var levels = CalculateAngleLevels(matrix, scale);
            return ProfitAngles.ToDictionary(angle => angle,
                angle => levels.Where(level => level.Angle == angle && level.Price >= price)
                    .OrderBy(level => level.Price).Select(level => (decimal?)level.Price).FirstOrDefault());
        }

        /// <summary>
        /// Keeps only the profit angles and removes duplicate angle/price pairs.
        /// </summary>
        internal static (int Angle, decimal Price)[] GetNearbyPriceTimeLevels(int[,] matrix, decimal scale) =>
            CalculateAngleLevels(matrix, scale).Where(x => ProfitAngles.Contains(x.Angle))
                .Select(x => (x.Angle, x.Price)).Distinct().ToArray();

        /// <summary>
        /// ResolvePriceSquare chooses the scale and size, and a matrix of that size is built and
        /// returned with the scale.
        /// </summary>
        internal static (int[,] Matrix, decimal Scale) GetPriceTimeSquare(decimal price)
        {
            ResolvePriceSquare(price, true, 1m, true, 17, out decimal scale, out int size);
            return (CreateAngleMatrix(size), scale);
        }

        /// <summary>
        /// Disposes the designer components only on an explicit dispose, then defers to the base
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Designer setup: the form's size, scaling, icon from resources and title are applied
        /// between SuspendLayout and ResumeLayout.
        /// </summary>
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GA));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(914, 600);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "GA";
            this.Text = "Gann Angles";
            this.ResumeLayout(false);
        }
    }
}
