/*
 * Builds and runs a celestial side panel on the GA form, and lets a caller read or set the
 * selected symbol and show or hide the settings sidebar. BuildCelestialUI empties the detail
 * layout and fills it with GroupBox sections of new controls. It also moves existing controls such
 * as cycleStart, cycleDate, angleInput, showRings, existingBar, levelsGrid and analysis into those
 * sections, so they must exist before it runs. Changes to clock, coordinates or house system
 * restart a 120 ms timer. When the timer fires, RefreshSky computes a GannSkyModel snapshot into
 * the shared sky field, fills both grids and invalidates the canvas. DrawCelestial paints that
 * stored snapshot.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using ClosedXML.Excel;
using Timer = System.Windows.Forms.Timer;

namespace MarketExplorerWinForms;

public partial class GA : Form
{
    /// <summary>
    /// Only the time of day is used from skyClock; RefreshSky adds it to the date taken from
    /// cycleDate.
    /// </summary>
    private DateTimePicker skyClock = null!;
    private NumericUpDown skyLatitude = null!, skyLongitude = null!, skyOffset = null!;
    private ComboBox houseSystem = null!;
    private DataGridView skyGrid = null!, houseGrid = null!;
    private CheckBox zodiacOn = null!, planetsOn = null!, housesOn = null!, aspectsOn = null!;
    private Label skyStatus = null!;
    private Timer skyTimer = null!;
    /// <summary>
    /// The latest sky snapshot. It stays null until a calculation succeeds and is reset to null
    /// when one fails, and DrawCelestial draws nothing while it is null.
    /// </summary>
    private GannSkyModel.Snapshot? sky;
    /// <summary>
    /// Set while RefreshSky writes cells, so the skyGrid CellValueChanged handler ignores those
    /// programmatic edits.
    /// </summary>
    private bool updatingSkyGrid;
    private ComboBox symbols = null!;
    private ComboBox sizes = null!;
    private TextBox symbolSearch = null!;
    private Label symbolSearchCount = null!;
    private DateTimePicker priceDate = null!;
    private ComboBox priceKind = null!;
    private Label sessionPrices = null!;
    private Timer priceReloadTimer = null!;
    private bool syncingPriceDate;
    private bool archivedPrice;
    private DateTime loadedPriceDate;
    private NumericUpDown angleInput = null!;
    private DateTimePicker cycleStart = null!;
    private DateTimePicker cycleDate = null!;
    private Label cycleInfo = null!;
    private bool syncingCycle;
    private bool rotating;
    private double previousPointerAngle;
    private CheckBox showRings = null!;
    private CheckBox showTriangle = null!;
    private CheckBox showSquare = null!;
    private NumericUpDown unitInput = null!;
    private CheckBox automaticUnit = null!;
    private CheckBox automaticSquare = null!;
    private FlowLayoutPanel organizedSidebar = null!;
    private bool arrangingSidebar;
    private GannCanvas canvas = null!;
    private TableLayoutPanel masterBody = null!;
    /// <summary>
    /// Holds a requested symbol ID that could not be selected yet; it overrides the combo selection
    /// in MasterSymbol.
    /// </summary>
    private string? masterPendingSymbol;
    private DataGridView levelsGrid = null!;
    private DataGridView futureAnglesGrid = null!;
    private Label heading = null!;
    private Label summary = null!;
    private Label selectedLabel = null!;
    private Label status = null!;
    private TextBox analysis = null!;
    private Button refresh = null!;
    private Button save = null!;
    private DataTable? stocks;
    private int[,] matrix = null!;
    private int generation;
    private decimal price;
    private decimal? selectedValue;
    private bool ready;
    private bool binding;
    private NumericUpDown profitTolerance = null!;
    private Label profitAlert = null!;
    private Label upsideTargets = null!;
    private Label downsideTargets = null!;
    private Label breakoutStatus = null!;
    private decimal? sessionClose;
    private decimal? priorSessionClose;
    private DateTime? priorSessionDate;
    private decimal? previousProfitPrice;
    private int profitSampleVersion;

    public int? NearestSupportValue { get; private set; }
    public int? NearestResistanceValue { get; private set; }
    public decimal? NearestSupportPrice { get; private set; }
    public decimal? NearestResistancePrice { get; private set; }

    /// <summary>
    /// Four-decimal inputs (latitude and longitude) step by .01. All others step by .25, so the UTC
    /// offset moves in quarter hours and aspect orbs in quarter degrees.
    /// </summary>
    private static NumericUpDown SkyNumber(decimal min, decimal max, decimal value, int decimals) =>
        new() { Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, Increment = decimals == 4 ? .01m : .25m, Width = 125 };

    /// <summary>
    /// The title sits in the 18-pixel top padding, and the content is docked to fill, so the height
    /// passed in sets how much room the content gets.
    /// </summary>
    private Control SkySection(string title, Control content, int height)
    {
        GroupBox group = new()
        {
            Text = title,
            Width = 306,
            Height = height,
            Padding = new Padding(5, 18, 5, 5),
            Font = new Font("Tahoma", 9, FontStyle.Bold),
            Margin = new Padding(2, 5, 2, 2)
        };
        content.Dock = DockStyle.Fill;
        group.Controls.Add(content);
        return group;
    }

    /// <summary>
    /// Shared style for the planet and house grids: right-to-left, one full-row selection, no
    /// adding or deleting of rows by the user.
    /// </summary>
    private static DataGridView SkyTable()
    {
        DataGridView table = new()
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            RightToLeft = RightToLeft.Yes,
            Font = new Font("Tahoma", 8),
            ColumnHeadersHeight = 26,
            EnableHeadersVisualStyles = false
        };
        table.RowTemplate.Height = 24;
        table.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(227, 231, 237);
        table.DefaultCellStyle.SelectionBackColor = Color.LightSteelBlue;
        table.DefaultCellStyle.SelectionForeColor = Color.Black;
        return table;
    }

    /// <summary>
    /// Replaces everything in detail with one full-height scrolling column of sections.
    /// </summary>
    private void BuildCelestialUI(TableLayoutPanel detail, FlowLayoutPanel existingBar)
    {
        detail.Controls.Clear();
        detail.RowStyles.Clear();
        detail.RowCount = 1;
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        FlowLayoutPanel container = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            RightToLeft = RightToLeft.Yes,
            Margin = Padding.Empty
        };
        detail.Controls.Add(container, 0, 0);

        FlowLayoutPanel timeSection = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        // Adding these controls to timeSection takes them out of whatever parent held them before.
        foreach (Control item in new Control[] { Caption("تاريخ البداية"), cycleStart, Caption("التاريخ الحالي"), cycleDate, cycleInfo })
            timeSection.Controls.Add(item);
        // Starts at UTC plus three hours, matching the default skyOffset of 3.
        skyClock = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm:ss", ShowUpDown = true, Width = 245, Value = DateTime.UtcNow.AddHours(3) };
        timeSection.Controls.Add(Caption("الوقت المحلي"));
        timeSection.Controls.Add(skyClock);
        timeSection.Controls.Add(Caption("الدوران التراكمي — كل 360° سنة"));
        timeSection.Controls.Add(angleInput);
        // Each button moves the cumulative angle by one full turn of 360 through SetCycleAngle.
        timeSection.Controls.Add(ActionButton("سنة +", (_, _) => SetCycleAngle(angleInput.Value + 360)));
        timeSection.Controls.Add(ActionButton("سنة −", (_, _) => SetCycleAngle(angleInput.Value - 360)));
        container.Controls.Add(SkySection("التاريخ والدوران", timeSection, 330));

        FlowLayoutPanel locationSection = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        // These defaults are the same latitude, longitude and offset that the restore button
        // writes back below.
        skyLatitude = SkyNumber(-88, 88, 24.7136m, 4);
        skyLongitude = SkyNumber(-180, 180, 46.6753m, 4);
        skyOffset = SkyNumber(-12, 14, 3, 2);
        locationSection.Controls.AddRange(new Control[]
        {
            Caption("الرياض — إحداثيات قابلة للتغيير"), Caption("خط العرض شمالًا"), skyLatitude,
            Caption("خط الطول شرقًا"), skyLongitude, Caption("فرق التوقيت عن UTC"), skyOffset,
            ActionButton("استعادة الرياض", (_, _) => { skyLatitude.Value = 24.7136m; skyLongitude.Value = 46.6753m; skyOffset.Value = 3; })
        });
        container.Controls.Add(SkySection("الموقع والتوقيت", locationSection, 260));

        // All four layers start unchecked, so until one is turned on DrawCelestial draws only the
        // date stamp.
        zodiacOn = new CheckBox { Text = "الأبراج وأسماؤها", Checked = false, AutoSize = true };
        planetsOn = new CheckBox { Text = "الكواكب ودرجاتها", Checked = false, AutoSize = true };
        housesOn = new CheckBox { Text = "حدود المنازل", Checked = false, AutoSize = true };
        aspectsOn = new CheckBox { Text = "خطوط الارتباط", Checked = false, AutoSize = true };
        FlowLayoutPanel layerSection = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layerSection.Controls.AddRange(new Control[] { zodiacOn, planetsOn, housesOn, aspectsOn, showRings });
        container.Controls.Add(SkySection("طبقات الرسم", layerSection, 145));

        skyGrid = SkyTable();
        skyGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "show", HeaderText = "عرض", FillWeight = 38 });
        skyGrid.Columns.Add("body", "الجسم");
        skyGrid.Columns.Add("position", "البرج والدرجة");
        skyGrid.Columns.Add("longitude", "الطول °");
        // Only column 0, the show checkbox, stays editable.
        for (int i = 1; i < skyGrid.Columns.Count; i++) skyGrid.Columns[i].ReadOnly = true;
        skyGrid.Columns[2].FillWeight = 145;
        foreach (DataGridViewColumn column in skyGrid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        // Ten rows in fixed order; row i lines up with sky.Longitude[i], sky.Retrograde[i] and
        // skyVisible[i].
        for (int i = 0; i < 10; i++) skyGrid.Rows.Add(true, SkyGlyphs[i] + " " + SkyNames[i], "", "");
        // Commits the checkbox edit at once, so CellValueChanged fires on the click instead of
        // waiting for the cell to lose focus.
        skyGrid.CurrentCellDirtyStateChanged += (_, _) => { if (skyGrid.IsCurrentCellDirty) skyGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        skyGrid.CellValueChanged += (_, e) =>
        {
            if (!updatingSkyGrid && e.RowIndex >= 0 && e.ColumnIndex == 0)
            {
                // Copies the checkbox state into skyVisible, which both the aspect and planet
                // drawing loops consult.
                skyVisible[e.RowIndex] = Convert.ToBoolean(skyGrid.Rows[e.RowIndex].Cells[0].Value);
                canvas.Invalidate();
            }
        };
        container.Controls.Add(SkySection("الكواكب — مركز الأرض / بروج استوائية", skyGrid, 293));

        houseSystem = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 285 };
        houseSystem.Items.AddRange(new object[] { "منازل متساوية من الطالع", "منازل الأبراج الكاملة" });
        houseSystem.SelectedIndex = 0;
        houseGrid = SkyTable();
        houseGrid.ReadOnly = true;
        houseGrid.Columns.Add("house", "المنزل / المحور");
        houseGrid.Columns.Add("degree", "البرج والدرجة");
        foreach (DataGridViewColumn column in houseGrid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        // houseSystem is added after houseGrid, so it is docked to the top first and the
        // fill-docked grid takes the space left below it.
        Panel housePanel = new();
        housePanel.Controls.Add(houseGrid);
        housePanel.Controls.Add(houseSystem);
        houseSystem.Dock = DockStyle.Top;
        container.Controls.Add(SkySection("المنازل", housePanel, 285));

        // One row per aspect. Default orbs are 3° for the first two aspects, 4° for the third and
        // 5° for the last two.
        TableLayoutPanel aspectGrid = new() { ColumnCount = 2, RowCount = 5 };
        aspectGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
        aspectGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        for (int i = 0; i < 5; i++)
        {
            aspectOptions[i] = new CheckBox { Text = AspectNames[i] + " " + AspectAngles[i] + "°", Checked = true, AutoSize = true, ForeColor = AspectColors[i] };
            aspectOrbs[i] = SkyNumber(0, 15, i < 2 ? 3 : i == 2 ? 4 : 5, 1);
            aspectOrbs[i].Width = 65;
            aspectGrid.Controls.Add(aspectOptions[i], 0, i);
            aspectGrid.Controls.Add(aspectOrbs[i], 1, i);
            aspectOptions[i].CheckedChanged += (_, _) => canvas.Invalidate();
            aspectOrbs[i].ValueChanged += (_, _) => canvas.Invalidate();
        }
        container.Controls.Add(SkySection("الارتباطات — هامش السماح بالدرجات", aspectGrid, 175));

        // The triangle and square overlays are switched off whenever this celestial layout is
        // built.
        showTriangle.Checked = false;
        showSquare.Checked = false;
        // ToArray copies the collection first, so removing date and rotation labels during the
        // loop does not disturb the enumeration.
        foreach (Control item in existingBar.Controls.Cast<Control>().ToArray())
            if (item is Label label && (label.Text.Contains("تاريخ") || label.Text.Contains("الدوران")))
                existingBar.Controls.Remove(label);
        // existingBar is reparented into a section and filled to its 420-pixel height.
        existingBar.Dock = DockStyle.Fill;
        container.Controls.Add(SkySection("السهم والمربع والأشكال اليدوية", existingBar, 420));
        container.Controls.Add(SkySection("مستويات السعر", levelsGrid, 235));
        container.Controls.Add(SkySection("قراءة المربع", analysis, 250));
        skyStatus = new Label { AutoSize = true, MaximumSize = new Size(300, 0), ForeColor = Color.DarkSlateBlue };
        container.Controls.Add(skyStatus);

        // Tick stops the timer before refreshing, so a burst of changes yields a single
        // recalculation.
        skyTimer = new Timer { Interval = 120 };
        skyTimer.Tick += (_, _) => { skyTimer.Stop(); RefreshSky(); };
        foreach (NumericUpDown c in new[] { skyLatitude, skyLongitude, skyOffset }) c.ValueChanged += (_, _) => QueueSky();
        skyClock.ValueChanged += (_, _) => QueueSky();
        houseSystem.SelectedIndexChanged += (_, _) => QueueSky();
        foreach (CheckBox c in new[] { zodiacOn, planetsOn, housesOn, aspectsOn }) c.CheckedChanged += (_, _) => canvas.Invalidate();
        // The timer is stopped and disposed with the form, so RefreshSky is not triggered after
        // closing.
        FormClosed += (_, _) => { skyTimer.Stop(); skyTimer.Dispose(); };
        // An initial calculation fills the grids before the user changes anything.
        RefreshSky();
    }

    /// <summary>
    /// Restarting the timer pushes the refresh back by 120 ms on every change. The guard covers
    /// calls made before BuildCelestialUI has created the timer, or after the form is disposed.
    /// </summary>
    private void QueueSky()
    {
        if (skyTimer is null || IsDisposed) return;
        skyTimer.Stop();
        skyTimer.Start();
    }

    /// <summary>
    /// Rounds the longitude to whole arc minutes. Modulo 21600 (360×60) wraps a value that rounds
    /// up to 360° back to 0. Example: 45.5° gives 2730 minutes, which is sign 1, 2730%1800=930 so
    /// 15°, and 2730%60=30 minutes, producing ZodiacNames[1] 15° 30′.
    /// </summary>
    private static string ZodiacPosition(double lon)
    {
        int totalMinutes = (int)Math.Round(GannSkyModel.Normalize(lon) * 60.0) % 21600;
        int sign = totalMinutes / 1800;
        int degree = (totalMinutes % 1800) / 60;
        int minute = totalMinutes % 60;
        return ZodiacNames[sign] + " " + degree + "° " + minute.ToString("00") + "′";
    }

    /// <summary>
    /// Any exception from the calculation or from filling the grids is caught, and it is shown in
    /// skyStatus instead of being raised.
    /// </summary>
    private void RefreshSky()
    {
        if (skyClock is null || IsDisposed) return;
        try
        {
            // House system index 1, whole signs, is passed as true; index 0, equal houses from the
            // ascendant, is passed as false.
            DateTime local = cycleDate.Value.Date.Add(skyClock.Value.TimeOfDay);
            sky = GannSkyModel.Calculate(local, (double)skyOffset.Value, (double)skyLatitude.Value,
                (double)skyLongitude.Value, houseSystem.SelectedIndex == 1);
            updatingSkyGrid = true;
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    skyGrid.Rows[i].Cells[2].Value = ZodiacPosition(sky.Longitude[i]);
                    skyGrid.Rows[i].Cells[3].Value = sky.Longitude[i].ToString("0.00") + (sky.Retrograde[i] ? " ℞" : "");
                    skyGrid.Rows[i].Cells[3].ToolTipText = sky.Retrograde[i] ? "حركة رجعية ظاهرية" : "حركة مباشرة";
                }
            }
            finally { updatingSkyGrid = false; }
            // The grid is rebuilt every time: four axis rows, then twelve house rows, sixteen in
            // all. DSC and IC are the opposite points, ASC+180 and MC+180, brought back into range
            // by ZodiacPosition.
            houseGrid.Rows.Clear();
            houseGrid.Rows.Add("الطالع ASC", ZodiacPosition(sky.Ascendant));
            houseGrid.Rows.Add("وسط السماء MC", ZodiacPosition(sky.Midheaven));
            houseGrid.Rows.Add("الغارب DSC", ZodiacPosition(sky.Ascendant + 180));
            houseGrid.Rows.Add("أسفل السماء IC", ZodiacPosition(sky.Midheaven + 180));
            for (int i = 0; i < 12; i++) houseGrid.Rows.Add("المنزل " + (i + 1), ZodiacPosition(sky.Houses[i]));
            skyStatus.Text = "حساب فلكي: " + sky.Utc.ToString("yyyy/MM/dd HH:mm:ss") + " UTC\r\nالمنازل: " +
                             houseSystem.Text + "\r\nالارتباطات زوايا هندسية وليست إشارات تداول.\r\nدورة السنة تخص أداة الدوران؛ لكل كوكب حركته المحسوبة.";
        }
        catch (Exception exception)
        {
            // Clearing sky on failure stops DrawCelestial from painting a stale chart.
            sky = null;
            skyStatus.Text = "تعذر الحساب الفلكي: " + exception.Message;
        }
        // Runs on success and on failure alike, so the canvas always reflects the current sky
        // value.
        canvas.Invalidate();
    }

    /// <summary>
    /// Every element is placed with Polar at a fraction of radius. Fonts scale with radius but have
    /// minimums: at radius 290, noteFont is max(8, 10)=10 px and symbolFont is max(12, 15.3)=15.3
    /// px.
    /// </summary>
    private void DrawCelestial(Graphics g, float cx, float cy, float radius)
    {
        if (sky is null || zodiacOn is null) return;
        using Font noteFont = new("Tahoma", Math.Max(8, radius / 29), FontStyle.Regular, GraphicsUnit.Pixel);
        using Font symbolFont = new("Segoe UI Symbol", Math.Max(12f, radius / 19f), FontStyle.Regular, GraphicsUnit.Pixel);
        using SolidBrush textBrush = new(DrawingInk);
        using StringFormat alignCenter = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };

        if (zodiacOn.Checked)
        {
            for (int i = 0; i < 12; i++)
            {
                // Sign i is centered at i*30+15 degrees. Its colored badge sits outside the wheel
                // at 1.19 radius and its name at 1.105 radius. Element colors repeat every four
                // signs.
                double mid = i * 30 + 15;
                PointF glyphPoint = Polar(cx, cy, radius * 1.19f, mid);
                using SolidBrush elementColor = new(ElementColors[i % 4]);
                float badge = Math.Max(14f, radius / 18f);
                g.FillEllipse(elementColor, glyphPoint.X - badge / 2, glyphPoint.Y - badge / 2, badge, badge);
                g.DrawString(ZodiacGlyphs[i], symbolFont, Brushes.White, glyphPoint, alignCenter);
                PointF textPoint = Polar(cx, cy, radius * 1.105f, mid);
                g.DrawString(ZodiacNames[i], noteFont, textBrush, textPoint, alignCenter);
            }
        }

        if (housesOn.Checked)
        {
            using Pen housePen = new(Color.FromArgb(130, Color.DarkSeaGreen), 1);
            for (int i = 0; i < 12; i++)
            {
                double lon = sky.Houses[i];
                // Each cusp gets a short tick between .73 and .78 radius. Its number is placed 15°
                // further on, the middle of a 30° house.
                g.DrawLine(housePen, Polar(cx, cy, radius * .73f, lon), Polar(cx, cy, radius * .78f, lon));
                g.DrawString((i + 1).ToString(), noteFont, textBrush, Polar(cx, cy, radius * .70f, lon + 15), alignCenter);
            }
            g.DrawString("ASC", noteFont, textBrush, Polar(cx, cy, radius * .65f, sky.Ascendant), alignCenter);
            g.DrawString("MC", noteFont, textBrush, Polar(cx, cy, radius * .65f, sky.Midheaven), alignCenter);
        }

        // Aspect lines need both layers on, and only pairs where both bodies are visible are
        // tested.
        if (aspectsOn.Checked && planetsOn.Checked)
        {
            for (int a = 0; a < 10; a++)
            {
                for (int b = a + 1; b < 10; b++)
                {
                    if (!skyVisible[a] || !skyVisible[b]) continue;
                    // Each enabled aspect is tried in order, and the first whose angle lies within
                    // its orb draws one line and ends the search. For example, a 118° separation
                    // matches a 120° aspect with a 5° orb, since |118−120| = 2 ≤ 5.
                    double d = Math.Abs(GannSkyModel.SignedDelta(sky.Longitude[a], sky.Longitude[b]));
                    for (int i = 0; i < 5; i++)
                    {
                        if (!aspectOptions[i].Checked || Math.Abs(d - AspectAngles[i]) > (double)aspectOrbs[i].Value) continue;
                        using Pen pen = new(Color.FromArgb(155, AspectColors[i]), 1);
                        g.DrawLine(pen, Polar(cx, cy, radius * .95f, sky.Longitude[a]), Polar(cx, cy, radius * .95f, sky.Longitude[b]));
                        break;
                    }
                }
            }
        }

        if (planetsOn.Checked)
        {
            List<RectangleF> occupied = new();
            // Bodies are labelled in order of longitude, so each label is checked against the
            // labels already placed next to it.
            foreach (int i in Enumerable.Range(0, 10).OrderBy(x => sky.Longitude[x]))
            {
                if (!skyVisible[i]) continue;
                double original = sky.Longitude[i];
                // Longitude modulo 30 gives the degree inside the sign, and a retrograde body gets
                // the ℞ mark.
                string note = SkyGlyphs[i] + " " + (sky.Longitude[i] % 30).ToString("0.0") + "°" + (sky.Retrograde[i] ? "℞" : "");
                SizeF size = g.MeasureString(note, symbolFont);
                PointF point = PointF.Empty;
                RectangleF box = RectangleF.Empty;
                // Tries offsets of 0, −2.2, +2.2, −4.4, +4.4 and so on, out to −66°. If all 60
                // positions overlap, the last box is used anyway.
                for (int attempt = 0; attempt < 60; attempt++)
                {
                    double offset = attempt == 0 ? 0 : ((attempt % 2 == 0 ? 1 : -1) * ((attempt + 1) / 2) * 2.2);
                    point = Polar(cx, cy, radius * .975f, original + offset);
                    box = new RectangleF(point.X - size.Width / 2 - 2, point.Y - size.Height / 2 - 2, size.Width + 4, size.Height + 4);
                    if (!occupied.Any(r => r.IntersectsWith(box))) break;
                }
                occupied.Add(box);
                // A leader line joins the true position tick at .93 radius to the label, which may
                // have been shifted.
                PointF tick = Polar(cx, cy, radius * .93f, original);
                using Pen leader = new(Color.SlateGray);
                g.DrawLine(leader, tick, point);
                using SolidBrush background = new(Paper);
                g.FillRectangle(background, box);
                g.DrawString(note, symbolFont, textBrush, point, alignCenter);
                g.FillEllipse(Brushes.SteelBlue, tick.X - 2, tick.Y - 2, 4, 4);
            }
        }

        // The stamp sits above the wheel. The offset prints as e.g. +3, -5.5 or 0.
        string stamp = cycleDate.Value.ToString("yyyy/MM/dd") + "  " + skyClock.Value.ToString("HH:mm") +
                       "  UTC" + ((double)skyOffset.Value).ToString("+0.##;-0.##;0");
        g.DrawString(stamp, noteFont, textBrush, new PointF(cx, cy - radius * 1.30f), alignCenter);
    }

    /// <summary>
    /// Only the date part of cycleStart counts as the origin.
    /// </summary>
    private DateTime CycleOrigin => cycleStart.Value.Date;
    /// <summary>
    /// Paper and DrawingInk switch together with darkDrawing, so label backgrounds match the
    /// drawing theme.
    /// </summary>
    private Color Paper => darkDrawing ? Color.FromArgb(20, 25, 35) : Color.White;
    private Color DrawingInk => darkDrawing ? Color.FromArgb(220, 228, 239) : ink;

    /// <summary>
    /// A pending request takes priority, so callers see the requested symbol even before the list
    /// can select it.
    /// </summary>
    internal string? MasterSymbol => masterPendingSymbol ?? (symbols?.SelectedItem as DataRowView)?["ID"]?.ToString();

    /// <summary>
    /// A blank ID, or one that is already selected, just clears any pending request. Otherwise the
    /// ID stays pending until a matching row is selected. If stocks is not loaded yet, or no
    /// filtered row matches, it remains pending.
    /// </summary>
    internal void MasterSelect(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || (symbols?.SelectedItem as DataRowView)?["ID"]?.ToString() == id)
        {
            masterPendingSymbol = null;
            return;
        }
        masterPendingSymbol = id;
        if (stocks is null) return;
        // Typing the ID into the search box and filtering narrows symbols.Items before they are
        // scanned for an exact ID match.
        symbolSearch.Text = id;
        FilterSymbols();
        for (int i = 0; i < symbols.Items.Count; i++)
            if (symbols.Items[i] is DataRowView row && Convert.ToString(row["ID"]) == id)
            {
                symbols.SelectedIndex = i;
                masterPendingSymbol = null;
                break;
            }
    }

    /// <summary>
    /// Flips the sidebar: the control in cell (0,0) is hidden or shown, and column 0 is set to 345
    /// pixels or collapsed to 0. It does nothing before masterBody exists.
    /// </summary>
    internal void ToggleMasterSettings()
    {
        if (masterBody is null) return;
        masterSidebarVisible = !masterSidebarVisible;
        Control? panel = masterBody.GetControlFromPosition(0, 0);
        if (panel is not null) panel.Visible = masterSidebarVisible;
        masterBody.ColumnStyles[0].Width = masterSidebarVisible ? 345 : 0;
    }
}
