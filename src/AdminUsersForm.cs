/*
 * Provides an admin window that lists user accounts page by page from a remote admin API and sends
 * account changes back to it. Each button runs its work through Execute, which locks the controls,
 * shows progress and turns expected failures into a status message. Paging keeps the current
 * cursor, the next cursor from the server and a stack of earlier cursors. Every change goes
 * through SaveAsync, which posts a Change record via Send and then reloads the current page. Send
 * checks the admin session before each request and again after the response arrives.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms;

internal sealed class AdminUsersForm : Form
{
    /// <summary>
    /// One client is shared by every instance of the form; its base address comes from the
    /// AdminServiceApiUrl app setting, with a fallback when that setting is missing.
    /// </summary>
    static readonly HttpClient Http = new() { BaseAddress = new(System.Configuration.ConfigurationManager.AppSettings["AdminServiceApiUrl"] ?? "https://api.admin-service.example/"), Timeout = TimeSpan.FromSeconds(25) };
    const string Route = "api/admin/users/";
    /// <summary>
    /// Cancelled when the form closes, so pending requests stop and late errors are not written to
    /// a closed form.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, ShowCellToolTips = false };
    readonly TextBox search = new() { Width = 240, MaxLength = 100, PlaceholderText = "اسم المستخدم أو رقم الجوال" };
    readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight };
    readonly ComboBox months = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
    readonly FlowLayoutPanel toolbar = new() { Dock = DockStyle.Fill, AutoSize = true };
    readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, AutoSize = true };
    readonly Button next;
    readonly Button previous;
    /// <summary>
    /// Holds the cursors of the pages before the current one; the top entry is the page that the
    /// previous button returns to.
    /// </summary>
    readonly Stack<int> pageHistory = [];
    /// <summary>
    /// Cursor of the page now shown; 0 is the first page.
    /// </summary>
    int cursor;
    /// <summary>
    /// Null when the server reports no later page, which makes the next button do nothing.
    /// </summary>
    int? nextCursor;
    string query = "";
    readonly bool dark;

    public AdminUsersForm(bool dark)
    {
        // Runs before any control is built, so a non-admin caller gets the exception and no window
        // is created.
        RequireAdmin();
        this.dark = dark;
        Text = "إدارة المستخدمين والاشتراكات";
        RightToLeft = RightToLeft.Yes;
        RightToLeftLayout = true;
        StartPosition = FormStartPosition.CenterParent;
        Size = new(1140, 650);
        MinimumSize = new(780, 430);
        Font = new("Tahoma", 10f);

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new(12) };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 34));
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(actions, 0, 1);
        layout.Controls.Add(grid, 0, 2);
        layout.Controls.Add(status, 0, 3);
        Controls.Add(layout);

        toolbar.Controls.Add(search);
        var searchButton = AddButton(toolbar, "بحث", SearchAsync);
        AcceptButton = searchButton;
        AddButton(toolbar, "تحديث", () => LoadPage(cursor, query));
        // Peek first and pop only after the load succeeds, so a failed request keeps the history
        // intact.
        previous = AddButton(toolbar, "السابق", async () =>
        {
            if (pageHistory.TryPeek(out var page))
            {
                await LoadPage(page, query);
                pageHistory.Pop();
            }
        });
        // The current cursor is pushed only after the next page loads; a failed load leaves the
        // history as it was.
        next = AddButton(toolbar, "التالي", async () =>
        {
            if (nextCursor is int after)
            {
                var current = cursor;
                await LoadPage(after, query);
                pageHistory.Push(current);
            }
        });

        AddButton(actions, "إضافة مستخدم", () => EditAsync(null));
        AddButton(actions, "تعديل البيانات والباقة", () => WithSelection(EditAsync));
        months.Items.AddRange(["شهر", "٣ أشهر", "٦ أشهر", "١٢ شهرًا"]);
        months.SelectedIndex = 0;
        actions.Controls.Add(months);
        // The selected index maps to a month count through the inline array: index 2, for example,
        // sends Months = 6.
        AddButton(actions, "تجديد", () => WithSelection(row => Confirm(row, $"تجديد الاشتراك لمدة {months.Text}؟", new("renew", Months: new[] { 1, 3, 6, 12 }[months.SelectedIndex]))));
        AddButton(actions, "إيقاف", () => WithSelection(row => Confirm(row, "إيقاف الحساب وإنهاء جلسته الحالية؟", new("stop"))));
        AddButton(actions, "تفعيل", () => WithSelection(row => Confirm(row, "إعادة تفعيل الحساب وفق تواريخ اشتراكه الحالية؟", new("enable"))));
        AddButton(actions, "إنهاء الجلسة", () => WithSelection(row => Confirm(row, "إنهاء جلسة الحساب الحالية؟", new("logout"))));
        AddButton(actions, "تغيير كلمة المرور", () => WithSelection(PasswordAsync));
        AddButton(actions, "حذف نهائي", () => WithSelection(row => Confirm(row, "حذف الحساب نهائيًا؟ لا يمكن استعادة الحساب من هذه الشاشة.", new("delete"))));
        Column("الرقم", nameof(UserRow.Number), 55);
        Column("اسم المستخدم", nameof(UserRow.Name), 145);
        Column("الجوال", nameof(UserRow.Phone), 110);
        Column("الباقة", nameof(UserRow.Plan), 80);
        Column("بداية الاشتراك", nameof(UserRow.Start), 100, "yyyy-MM-dd");
        Column("نهاية الاشتراك", nameof(UserRow.Expiry), 100, "yyyy-MM-dd");
        Column("الحالة", nameof(UserRow.State), 85);
        Column("الجلسة", nameof(UserRow.Session), 70);
        // Colours the state cell green only when the text equals the active label from
        // UserRow.State; every other state is red, with lighter shades in dark mode.
        grid.CellFormatting += (_, e) => {
            if (e.ColumnIndex >= 0 && grid.Columns[e.ColumnIndex].DataPropertyName == nameof(UserRow.State))
                e.CellStyle.ForeColor = Equals(e.Value, "نشط") ? dark ? Color.LightGreen : Color.DarkGreen : dark ? Color.LightSalmon : Color.DarkRed;
        };
        // Checking actions.Enabled skips the double-click while another operation is still
        // running.
        grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && actions.Enabled) await Execute(() => WithSelection(EditAsync)); };
        // ApplyTheme skips the grid, so the grid's colours are set separately by the lines below.
        ApplyTheme(layout);
        var rowBackground = dark ? Color.FromArgb(30, 41, 59) : Color.White;
        var rowForeground = dark ? Color.WhiteSmoke : Color.FromArgb(25, 43, 63);
        grid.BackgroundColor = BackColor;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(34, 74, 117);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.DefaultCellStyle.BackColor = rowBackground;
        grid.DefaultCellStyle.ForeColor = rowForeground;
        grid.RowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(48, 93, 142);
        grid.RowsDefaultCellStyle.SelectionForeColor = Color.White;
        grid.RowTemplate.Height = 32;
        // The first page is loaded once the window is visible, through SearchAsync with an empty
        // search box.
        Shown += async (_, _) => await Execute(SearchAsync);
        FormClosed += (_, _) => lifetime.Cancel();
        Disposed += (_, _) => lifetime.Dispose();
    }

    /// <summary>
    /// Today's date at a fixed offset of three hours ahead of UTC, used both for the editor
    /// defaults and for the state labels.
    /// </summary>
    static DateTime Today => DateTime.UtcNow.AddHours(3).Date;

    static void RequireAdmin()
    {
        if (!Session.IsAuthenticated || Session.CurrentUserAcc != 3)
            throw new UnauthorizedAccessException("إدارة المستخدمين متاحة للمدير فقط.");
    }

    /// <summary>
    /// Fill weights are relative widths; the format string applies to the date columns and renders
    /// them as yyyy-MM-dd.
    /// </summary>
    void Column(string header, string property, float weight, string? format = null) =>
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = property, FillWeight = weight, DefaultCellStyle = { Format = format ?? "" } });

    Button AddButton(FlowLayoutPanel row, string label, Func<Task> action)
    {
        var button = new Button { Text = label, AutoSize = true, MinimumSize = new(0, 33), UseVisualStyleBackColor = false };
        // Every button runs through Execute, so its errors appear in the status label.
        button.Click += async (_, _) => await Execute(action);
        row.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Disables the toolbar, the actions and the grid while one operation runs, so no second
    /// operation can start, and enables them again in finally. Only the listed exception types
    /// reach the status label; any other type propagates. An OperationCanceledException while the
    /// form is still open is shown as a timeout, which covers the HttpClient timeout. After the
    /// form closes, errors are swallowed silently.
    /// </summary>
    async Task Execute(Func<Task> operation)
    {
        try
        {
            actions.Enabled = toolbar.Enabled = grid.Enabled = false;
            status.ForeColor = dark ? Color.WhiteSmoke : Color.FromArgb(25, 43, 63);
            status.Text = "جارٍ تنفيذ الطلب...";
            await operation().WaitAsync(lifetime.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            if (!IsDisposed && !lifetime.IsCancellationRequested)
            {
                status.ForeColor = Color.FromArgb(185, 48, 48);
                status.Text = ex is OperationCanceledException ? "انتهت مهلة الطلب." : ex.Message;
            }
        }
        finally
        {
            if (!IsDisposed)
            {
                actions.Enabled = toolbar.Enabled = grid.Enabled = true;
            }
        }
    }

    async Task SearchAsync()
    {
        // The history is cleared only after the search succeeds, so a failed search keeps the old
        // paging.
        await LoadPage(0, search.Text.Trim());
        pageHistory.Clear();
    }

    async Task LoadPage(int after, string filter)
    {
        // The filter is escaped, so spaces and symbols in a name or phone number stay inside the
        // search parameter.
        using var response = await Send(HttpMethod.Get, $"{Route}?after={after}&search={Uri.EscapeDataString(filter)}");
        var page = await response.Content.ReadFromJsonAsync<Page>(lifetime.Token)
            ?? throw new InvalidOperationException("تعذر قراءة قائمة المستخدمين.");
        // Paging state is updated only after the page has been read, so a failed request leaves
        // cursor and query unchanged.
        cursor = after;
        query = filter;
        nextCursor = page.NextAfter;
        grid.DataSource = page.Users;
        grid.ClearSelection();
        status.Text = page.Users.Length == 0 ? "لا توجد حسابات مطابقة." : $"الحسابات في الصفحة: {page.Users.Length}";
    }

    Task WithSelection(Func<UserRow, Task> action)
    {
        // Requires exactly one selected row bound to a UserRow. With no selection, the user is
        // asked to pick an account.
        if (grid.SelectedRows.Count != 1 || grid.SelectedRows[0].DataBoundItem is not UserRow row)
            throw new InvalidOperationException("اختر حسابًا من الجدول أولًا.");
        // Roles of 3 or above are refused. A null Role compares as false here and passes the
        // check.
        if (row.Role >= 3) throw new InvalidOperationException("حسابات المدير محمية من التعديل.");
        return action(row);
    }

    Task Confirm(UserRow row, string question, Change change) =>
        MessageBox.Show(this, $"{row.Name}{Environment.NewLine}{question}", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes
            ? SaveAsync(row.Id, change) : Task.CompletedTask;

    Task PasswordAsync(UserRow row)
    {
        using var form = CreateEditor($"تغيير كلمة مرور {row.Name}", out var fields);
        var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 100 };
        AddField(fields, "كلمة المرور الجديدة", password);
        // The Change is built while the dialog is still open. The using block disposes the dialog
        // only after the text has been read.
        return form.ShowDialog(this) == DialogResult.OK ? SaveAsync(row.Id, new("password", Password: password.Text)) : Task.CompletedTask;
    }

    Task EditAsync(UserRow? row)
    {
        using var form = CreateEditor(row is null ? "إضافة مستخدم" : $"تعديل {row.Name}", out var fields);
        var name = new TextBox { Text = row?.Name ?? "", MaxLength = 50 };
        var phone = new TextBox { Text = row?.Phone ?? "", MaxLength = 30 };
        var password = new TextBox { UseSystemPasswordChar = true, MaxLength = 100 };
        var role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        role.Items.AddRange(["أساسية (دخول WinForms غير متاح)", "كاملة"]);
        // Role 1 selects the first entry and any other value selects the second. Saving sends
        // SelectedIndex + 1, so a user with a null role is saved as role 2.
        role.SelectedIndex = row?.Role == 1 ? 0 : 1;
        var start = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = row?.Start ?? Today };
        // A new user defaults to one month from today; AddMonths clamps the day, so Jan 31 becomes
        // Feb 28 or 29.
        var expiry = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = row?.Expiry ?? Today.AddMonths(1) };
        AddField(fields, "اسم المستخدم", name);
        AddField(fields, "الجوال", phone);
        AddField(fields, "الباقة", role);
        AddField(fields, "بداية الاشتراك", start);
        AddField(fields, "نهاية الاشتراك", expiry);
        // The password field appears only when creating a user. Edits send a null Password.
        if (row is null) AddField(fields, "كلمة المرور", password);
        return form.ShowDialog(this) == DialogResult.OK
            ? SaveAsync(row?.Id, new(row is null ? "create" : "edit", name.Text, phone.Text, role.SelectedIndex + 1, start.Value.Date, expiry.Value.Date, row is null ? password.Text : null))
            : Task.CompletedTask;
    }

    /// <summary>
    /// Builds a modal dialog whose save and cancel buttons close it with OK or Cancel. The caller
    /// adds fields through the returned panel and disposes the form.
    /// </summary>
    Form CreateEditor(string title, out TableLayoutPanel fields)
    {
        var form = new Form { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, RightToLeft = RightToLeft.Yes, RightToLeftLayout = true, StartPosition = FormStartPosition.CenterParent, Font = Font, ShowInTaskbar = false };
        var root = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(14), Dock = DockStyle.Fill };
        fields = new TableLayoutPanel { ColumnCount = 2, RowCount = 0, AutoSize = true };
        fields.ColumnStyles.Add(new(SizeType.Absolute, 155));
        fields.ColumnStyles.Add(new(SizeType.Absolute, 260));
        root.Controls.Add(fields);
        var actions = new FlowLayoutPanel { AutoSize = true };
        var ok = new Button { Text = "حفظ", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new(0, 33) }; // كما في AddButton: في Mono لا يظهر نص الزر بارتفاعه الافتراضي 23 بخط Tahoma 10
        var cancel = new Button { Text = "إلغاء", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new(0, 33) };
        actions.Controls.AddRange([ok, cancel]);
        root.Controls.Add(actions);
        form.Controls.Add(root);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // The theme is applied on Shown, after the caller has added its fields, so those fields
        // are coloured too.
        form.Shown += (_, _) => ApplyTheme(form);
        return form;
    }

    static void AddField(TableLayoutPanel panel, string title, Control control)
    {
        // The post-increment returns the old count as the new row's index: the first field goes in
        // row 0 and RowCount becomes 1.
        var row = panel.RowCount++;
        panel.RowStyles.Add(new(SizeType.AutoSize));
        control.Dock = DockStyle.Fill;
        panel.Controls.Add(new Label { Text = title, AutoSize = true, Margin = new(3, 8, 3, 3) }, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    void ApplyTheme(Control control)
    {
        control.BackColor = dark ? Color.FromArgb(30, 41, 59) : Color.FromArgb(244, 248, 252);
        control.ForeColor = dark ? Color.WhiteSmoke : Color.FromArgb(25, 43, 63);
        foreach (Control child in control.Controls)
            if (child is not DataGridView) ApplyTheme(child);
    }

    async Task SaveAsync(Guid? id, Change change)
    {
        // A null id formats as an empty string, so a create posts to the bare route. An edit
        // appends the Guid in hyphenated D format.
        using var response = await Send(HttpMethod.Post, $"{Route}{id:D}", change);
        // LoadPage overwrites the status text, so the saved message is set again after the reload.
        status.Text = "تم حفظ العملية.";
        try
        {
            await LoadPage(cursor, query);
            // If the change emptied the current page, for example by deleting its last account,
            // the previous page is loaded and popped.
            if (grid.Rows.Count == 0 && pageHistory.TryPeek(out var page))
            {
                await LoadPage(page, query);
                pageHistory.Pop();
            }
            status.Text = "تم حفظ العملية.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UnauthorizedAccessException or JsonException or OperationCanceledException)
        {
            // A failed refresh does not undo the save; the message says the save succeeded and
            // only the list could not be refreshed.
            if (!IsDisposed) status.Text = "تم حفظ العملية. تعذر تحديث القائمة.";
        }
    }

    async Task<HttpResponseMessage> Send(HttpMethod method, string path, Change? change = null)
    {
        RequireAdmin();
        // The user and token are captured before sending and compared after the response, so a
        // login change during the request is rejected.
        var user = Session.CurrentUserId;
        var token = Session.AccessToken;
        using var request = new HttpRequestMessage(method, path);
        HttpResponseMessage response;
        // The token is sent as a bearer token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (change is not null) request.Content = JsonContent.Create(change);
        response = await Http.SendAsync(request, lifetime.Token);
        try
        {
            if (user != Session.CurrentUserId || token != Session.AccessToken)
                throw new UnauthorizedAccessException("تغيرت الجلسة أثناء الطلب. حدّث القائمة بعد تسجيل الدخول.");
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException("تحقق من صلاحية المدير والجلسة الحالية.");
            // On success the caller owns the response and must dispose it; on every throw below,
            // the catch disposes it first.
            if (response.IsSuccessStatusCode) return response;
            var message = response.StatusCode == HttpStatusCode.NotFound ? "الحساب أو مسار إدارة المستخدمين غير متاح." : "تعذر تنفيذ العملية.";
            // The `or` pattern binds tighter than &&, so the JSON content-type check applies to
            // all four codes. A 409 with an application/json body uses the server's Message, and a
            // null Message keeps the default text.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable && response.Content.Headers.ContentType?.MediaType == "application/json")
            { var error = await response.Content.ReadFromJsonAsync<ApiError>(lifetime.Token); message = error?.Message ?? message; }
            throw new InvalidOperationException(message);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
    /// <summary>
    /// NextAfter is the cursor for the next page, or null on the last page.
    /// </summary>
    sealed record Page(UserRow[] Users, int? NextAfter);
    sealed record ApiError(string? Message);
    /// <summary>
    /// Optional fields stay null unless the action needs them, so each action sends only its own
    /// values.
    /// </summary>
    sealed record Change(string Action, string? Name = null, string? Phone = null, int? Role = null, DateTime? Start = null, DateTime? Expiry = null, string? Password = null, int? Months = null);
    sealed record UserRow(int Number, Guid Id, string Name, string? Phone, DateTime? Start, DateTime? Expiry, bool Active, int? Role, bool HasSession)
    {
        public string Plan => Role switch { 1 => "أساسية", 2 => "كاملة", 3 => "مدير", _ => "غير محددة" };
        /// <summary>
        /// Checks run in order: suspended, then no expiry, then expired, then not yet started, and
        /// otherwise active. An active account whose expiry was yesterday shows as expired even if
        /// its start is in the future. A null Start never counts as not yet started.
        /// </summary>
        public string State => !Active ? "موقوف" : Expiry is null ? "بلا انتهاء" : Expiry.Value.Date < Today ? "منتهي" : Start?.Date > Today ? "لم يبدأ" : "نشط";
        public string Session => HasSession ? "مسجلة" : "—";
    }
}
