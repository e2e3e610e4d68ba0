/*
 * Builds a maximized, right-to-left help window that explains the Wyckoff indicator with headings,
 * notes, two colour-coded tables and a hand-drawn accumulation chart. The constructor creates a
 * close bar, a title and a scrolling body, then fills the body top to bottom through the local
 * helpers add, section and note. Table builds the two-column grids, and the nested
 * AccumulationPlot paints the chart in its own fixed coordinate space. The order of the final
 * Controls.Add calls decides how the docked areas share the window.
 */
namespace MarketExplorerWinForms;

// Inline explanation for Wyckoff patterns.
internal sealed class WyckoffHelpForm : Form
{
    /// <summary>
    /// Shared palette: Dark is the window background and the even table rows, Card is the panels
    /// and the odd table rows, and Green is used for headings and highlights.
    /// </summary>
    private static readonly Color Dark = Color.FromArgb(23, 31, 42);
    private static readonly Color Card = Color.FromArgb(31, 43, 58);
    private static readonly Color Green = Color.FromArgb(103, 224, 183);

    public WyckoffHelpForm()
    {
        Text = "مستكشف السوق | شرح مؤشر وايكوف";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(760, 540);
        BackColor = Dark;
        ForeColor = Color.WhiteSmoke;
        Font = new Font("Tahoma", 11F);
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;

        var buttons = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 55,
            BackColor = Card,
            Padding = new Padding(10)
        };
        // With DialogResult set and the button registered as CancelButton, clicking it or pressing
        // Escape closes a modal dialog with DialogResult.Cancel.
        Button close = new()
        {
            Text = "إغلاق الشرح",
            Dock = DockStyle.Right,
            Width = 160,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(35, 90, 76),
            ForeColor = Color.White,
            DialogResult = DialogResult.Cancel
        };
        buttons.Controls.Add(close);
        CancelButton = close;

        Label title = new()
        {
            Text = "الدليل التعليمي لمؤشر وايكوف",
            Dock = DockStyle.Top,
            Height = 65,
            Font = new Font("Tahoma", 19F, FontStyle.Bold),
            ForeColor = Green,
            TextAlign = ContentAlignment.MiddleCenter
        };

        // The body is docked Top and auto-sized, so it grows to its content height, and this
        // panel's AutoScroll adds a scrollbar once that height exceeds the visible area.
        Panel scroll = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(20),
            BackColor = Dark
        };

        // RowCount starts at zero because add grows it by one row per appended control.
        TableLayoutPanel body = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 0,
            BackColor = Dark
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // Each call appends one auto-sized row, so the call order below is the on-screen order;
        // the post-increment gives the first control row 0 and leaves RowCount at 1.
        void add(Control c)
        {
            int row = body.RowCount++;
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Fill stretches each control across the single 100% column, and the 8-pixel bottom
            // margin spaces consecutive rows.
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, 0, 0, 8);
            body.Controls.Add(c, 0, row);
        }
        void section(string text) => add(new Label
        {
            Text = text,
            Height = 43,
            Font = new Font("Tahoma", 15F, FontStyle.Bold),
            ForeColor = Green,
            TextAlign = ContentAlignment.MiddleRight
        });
        // Notes default to 48 pixels tall; the longer notes further down pass 60.
        void note(string text, int height = 48) => add(new Label
        {
            Text = text,
            Height = height,
            Padding = new Padding(12, 5, 12, 5),
            BackColor = Card,
            TextAlign = ContentAlignment.MiddleRight
        });

        section("مراحل التجميع — Accumulation");
        // RightToLeft is switched off here so the chart does not take the form's right-to-left
        // setting.
        add(new AccumulationPlot
        {
            Height = 510,
            BackColor = Dark,
            RightToLeft = RightToLeft.No
        });
        note("رسم تعليمي لنموذج تجميع مثالي، وليس بالضرورة أن تظهر جميع هذه المراحل في كل سهم.");
        add(Table(new[] { "المرحلة", "التفسير" }, new[]
        {
            ("A", "توقف الاتجاه الهابط المحتمل.", Color.LightSteelBlue),
            ("B", "بناء نطاق التداول وتكرار الاختبارات.", Color.Khaki),
            ("C", "اختبار العرض النهائي، وقد يظهر السبرينغ.", Color.Plum),
            ("D", "ظهور علامات القوة وتقدم السعر.", Color.LightSkyBlue),
            ("E", "الخروج من نطاق التجميع واستمرار الصعود المحتمل.", Green)
        }));

        section("أهم أحداث وايكوف");
        add(Table(new[] { "الرمز", "التفسير" }, new[]
        {
            ("SC", "ذروة البيع", Color.LightSteelBlue),
            ("AR", "الارتداد التلقائي", Color.LightSteelBlue),
            ("ST", "الاختبار الثانوي", Color.LightSteelBlue),
            ("Spring", "كسر الدعم ثم العودة إلى النطاق", Green),
            ("SOS", "علامة القوة", Green),
            ("LPS", "آخر نقطة دعم", Green),
            ("BC", "ذروة الشراء", Color.Khaki),
            ("UT", "اختراق علوي فاشل", Color.Salmon),
            ("UTAD", "اختراق كاذب للمقاومة في التصريف", Color.Salmon),
            ("SOW", "علامة الضعف", Color.Salmon),
            ("LPSY", "آخر نقطة عرض", Color.Salmon),
            ("BREAKDOWN", "كسر الدعم", Color.Salmon)
        }));

        section("أفضل طريقة لاستخدام الفلتر");
        foreach (string item in new[]
        {
            "اختيار الفرص الإيجابية من تجميع تحت المتابعة أو شراء نشط بحسب الحالة.",
            "البحث عن علامات القوة والاختراقات الحديثة.",
            "قراءة المرحلة والتفسير الفني.",
            "فتح الشارت بالنقر المزدوج للتأكد من تسلسل الأحداث.",
            "مراقبة السيولة والدعم والمقاومة قبل الدخول."
        })
            note("•  " + item);

        section("معلومات مهمة عن المؤشر");
        foreach (string item in new[]
        {
            "الدخول الافتراضي LPS عند إغلاق شمعة التأكيد، وليس شمعة القاع القديمة.",
            "النقاط أعلى الشارت توضح وقت معرفة الحدث. الفاصل يومي، وشمعة اليوم مستبعدة من التأكيد.",
            "الأهداف 1R / 2R / 3R، وينقل الوقف للدخول بعد TP1 وفق المحاكاة.",
            "السجل يعرض محاكاة؛ لمس الهدف والوقف معًا يعطي أولوية الهدف وفق الأصل.",
            "الدرجة ترتيب للشروط وليست نسبة نجاح. تحويل من كود WillyAlgoTrader v3.3.2؛ لم يُثبت التطابق مع TradingView بعد.",
            "النموذج تعليمي ولا يضمن حركة السعر أو تحقق الأهداف."
        })
            note(item, 60);

        // WinForms docks the most recently added controls first, so the title (Top) and the button
        // bar (Bottom) take their space before the scroll panel (Fill), which was added first and
        // receives what remains.
        scroll.Controls.Add(body);
        Controls.Add(scroll);
        Controls.Add(buttons);
        Controls.Add(title);
    }

    /// <summary>
    /// Builds a grid with a header row followed by one row per tuple, each 40 pixels high; for
    /// example, five phases give six rows. heads must hold at least two strings, and an empty rows
    /// array yields a header-only table.
    /// </summary>
    internal static TableLayoutPanel Table(string[] heads,
        (string Symbol, string Meaning, Color Color)[] rows)
    {
        TableLayoutPanel t = new()
        {
            ColumnCount = 2,
            RowCount = rows.Length + 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Card
        };
        // The first column is fixed at 155 pixels for the symbols, and the second takes the
        // remaining width.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (int i = 0; i <= rows.Length; i++)
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Cell(heads[0], 0, 0, Color.White, true);
        Cell(heads[1], 1, 0, Color.White, true);
        for (int i = 0; i < rows.Length; i++)
        {
            Cell(rows[i].Symbol, 0, i + 1, rows[i].Color, true);
            Cell(rows[i].Meaning, 1, i + 1, Color.WhiteSmoke, false);
        }
        return t;

        // Row 0 gets the header shade, then rows alternate: odd rows use Card and even rows use
        // Dark. The symbol column is centred and left-to-right so Latin codes read correctly,
        // while the meaning column is right-aligned right-to-left.
        void Cell(string text, int col, int row, Color color, bool bold)
            => t.Controls.Add(new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(1),
                Padding = new Padding(9, 0, 9, 0),
                BackColor = row == 0
                    ? Color.FromArgb(44, 65, 85)
                    : row % 2 == 0 ? Dark : Card,
                ForeColor = color,
                Font = new Font("Tahoma", 11F,
                    bold ? FontStyle.Bold : FontStyle.Regular),
                TextAlign = col == 0
                    ? ContentAlignment.MiddleCenter
                    : ContentAlignment.MiddleRight,
                RightToLeft = col == 0 ? RightToLeft.No : RightToLeft.Yes
            }, col, row);
    }

    /// <summary>
    /// Paints a fixed accumulation diagram laid out in a 1040×650 logical space, then scaled to fit
    /// the control.
    /// </summary>
    private sealed class AccumulationPlot : Control
    {
        public AccumulationPlot()
        {
            // Double buffering avoids flicker, and ResizeRedraw repaints the whole control on
            // every resize so the scale is recomputed.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.Clear(Dark);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The scale keeps an 8-pixel margin on each side and uses the smaller ratio so the
            // aspect ratio is preserved. For a 1200×510 control, min(1184/1040, 494/650) is 0.76,
            // giving a 790.4×494 drawing offset by 204.8 and 8 to centre it.
            float scale = Math.Min((Width - 16) / 1040F, (Height - 16) / 650F);
            // Any dimension of 16 pixels or less gives a zero or negative scale, and nothing is
            // drawn.
            if (scale <= 0F) return;
            g.TranslateTransform((Width - 1040F * scale) / 2F,
                (Height - 650F * scale) / 2F);
            g.ScaleTransform(scale, scale);

            // One colour per phase A to E, in the same order as the phase table's row colours.
            Color[] colors =
            {
                Color.FromArgb(148, 163, 184), Color.FromArgb(234, 179, 8),
                Color.FromArgb(168, 85, 247), Color.FromArgb(56, 189, 248),
                Color.FromArgb(22, 163, 74)
            };
            // Six x boundaries delimit the five phase zones: zone i runs from bounds[i] to
            // bounds[i+1], so phase A spans 150 to 320. The array must hold one more entry than
            // colors.
            int[] bounds = { 150, 320, 540, 655, 834, 964 };
            using Pen grid = new(Color.FromArgb(67, 81, 99), 3)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using Pen support = new(Color.FromArgb(251, 113, 133), 3)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using Pen resistance = new(Color.FromArgb(103, 224, 183), 3)
            { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using Pen wyckoffLine = new(Color.FromArgb(103, 224, 183), 7)
            { LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
              StartCap = System.Drawing.Drawing2D.LineCap.Round,
              EndCap = System.Drawing.Drawing2D.LineCap.Round };
            using SolidBrush eventBrush = new(Color.FromArgb(250, 204, 21));
            using SolidBrush eventText = new(Color.FromArgb(226, 232, 240));
            using Font phaseFont = new("Tahoma", 32F, FontStyle.Regular,
                GraphicsUnit.Pixel);
            using Font eventFont = new("Tahoma", 28F, FontStyle.Bold,
                GraphicsUnit.Pixel);
            using StringFormat center = new()
            { Alignment = StringAlignment.Center };

            for (int i = 0; i < 5; i++)
            {
                using SolidBrush zone = new(Color.FromArgb(17, colors[i]));
                using SolidBrush text = new(colors[i]);
                // Each zone is filled with its phase colour at alpha 17, making it a faint tint
                // from y 90 to 575.
                g.FillRectangle(zone, bounds[i], 90,
                    bounds[i + 1] - bounds[i], 485);
                g.DrawLine(grid, bounds[i], 90, bounds[i], 575);
                // Adding i to 'A' gives the letters A to E, and each label is centred over its
                // zone at y 30.
                g.DrawString($"Phase {(char)('A' + i)}", phaseFont, text,
                    (bounds[i] + bounds[i + 1]) / 2F, 30, center);
            }
            // These two dashed horizontal lines bound the trading range from x 202 to 834, the end
            // of phase D.
            g.DrawLine(support, 202, 227, 834, 227);
            g.DrawLine(resistance, 202, 484, 834, 484);
            // These are price-path vertices in logical coordinates where y grows downward, so a
            // smaller y is higher on screen.
            Point[] points =
            {
                new(15, 112), new(52, 152), new(89, 130), new(132, 317),
                new(162, 282), new(208, 484), new(274, 227), new(341, 441),
                new(401, 285), new(459, 462), new(517, 302), new(580, 533),
                new(621, 397), new(673, 441), new(736, 172), new(785, 282),
                new(843, 146), new(878, 181), new(964, 89)
            };
            g.DrawLines(wyckoffLine, points);

            (int Index, string Label, int Offset)[] labels =
            {
                (5, "SC", 20), (6, "AR", -53), (7, "ST", 22),
                (11, "Spring", 24), (14, "SOS", -53), (15, "LPS", 22)
            };
            foreach (var item in labels)
            {
                Point point = points[item.Index];
                // A 20-pixel circle is centred on the vertex by subtracting the radius, 10, from
                // both coordinates.
                g.FillEllipse(eventBrush, point.X - 10, point.Y - 10, 20, 20);
                g.DrawString(item.Label, eventFont, eventText,
                    point.X, point.Y + item.Offset, center);
            }
        }
    }
}
