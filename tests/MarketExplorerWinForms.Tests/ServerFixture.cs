using System.Configuration;
using System.Diagnostics;
using MarketExplorerWinForms.Helpers;
using MarketExplorerWinForms.Services;
using Microsoft.Data.SqlClient;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarketExplorerWinForms.Tests;

/// <summary>
/// Every test class marked [Collection("server")] shares this one fixture, so one server and one
/// database. The assembly attribute above runs those tests one at a time.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }

/// <summary>Starts stubs/MarketServer on a free loopback port with a fresh database, and points the program's settings at it.</summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process server;

    /// <summary>The database file named by this test project's App.config (MarketDB), made fresh for each run.</summary>
    public string DatabasePath { get; } = Path.GetFullPath(ConfigurationManager.ConnectionStrings["MarketDB"].ConnectionString.Substring("Data Source=".Length));

    /// <summary>The loopback address that this test project's App.config gives every back-end host.</summary>
    public string BaseUrl { get; } = ConfigurationManager.AppSettings["MarketDataApiUrl"];

    public ServerFixture()
    {
        // The -wal and -shm side files go too, so no journal from an earlier run is replayed into
        // the fresh database. File.Delete ignores a missing file.
        foreach (var file in new[] { DatabasePath, DatabasePath + "-wal", DatabasePath + "-shm" })
            File.Delete(file);
        WaitUntilPortIsFree(new Uri(BaseUrl).Port);

        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "MarketExplorer.sln"))) root = Path.GetDirectoryName(root)!;
        // Several builds (configurations, frameworks) may sit under bin, so the most recently
        // written DLL wins. First throws if the stub was never built.
        string dll = Directory.GetFiles(Path.Combine(root, "stubs", "MarketServer", "bin"), "MarketServer.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // BaseUrl ends with a slash, because paths are appended to it directly, so the slash is
        // trimmed for --urls.
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl.TrimEnd('/')} --db \"{DatabasePath}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        // The output pipes are redirected and drained, with the data discarded, so a chatty server
        // never blocks on a full pipe.
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();

        using var http = new HttpClient();
        // Any HTTP response, even an error status, means the server is listening. Connection
        // failures are retried every 200 ms. They rethrow once 60 s pass or the server process has
        // exited.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { http.GetAsync(BaseUrl + "api/market/watch").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) when (DateTime.UtcNow < until && !server.HasExited) { Thread.Sleep(200); }
        }
    }

    /// <summary>Another run's server may still hold the port of App.config: wait for it rather than talk to it.</summary>
    private static void WaitUntilPortIsFree(int port)
    {
        // A probe that still fails after five minutes lets the SocketException propagate.
        var until = DateTime.UtcNow.AddMinutes(5);
        while (true)
        {
            try
            {
                // Binding succeeds only when nothing holds the port on loopback. The listener is
                // stopped at once so the server can take the port.
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
                probe.Start();
                probe.Stop();
                return;
            }
            catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(1000); }
        }
    }

    /// <summary>
    /// Opens a new connection per call and returns the affected row count. A null value is sent as
    /// DBNull, so the column becomes SQL NULL.
    /// </summary>
    public int Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var connection = new SqlConnection("Data Source=" + DatabasePath);
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    /// <summary>Writes an account row; the test's own call, as the schema ships with none.</summary>
    public void AddAccount(string userName, string password, int level, DateTime expiry, bool active = true) =>
        Execute("INSERT INTO dbo.UserAccount (UserId, UserName, [Password], Phone, UserAcc, StartDate, ExpiryDate, IsActive) VALUES (@id, @name, @pwd, '', @acc, @start, @expiry, @active)",
            ("@id", Guid.NewGuid()), ("@name", userName), ("@pwd", password), ("@acc", level), ("@start", DateTime.Today.AddMonths(-1)), ("@expiry", expiry), ("@active", active));

    /// <summary>Logs in through the server as the login window does.</summary>
    public void LoginAs(int level)
    {
        // A random suffix keeps account names unique, since tests share one database for the whole
        // run.
        string name = "user" + level + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        AddAccount(name, "secret", level, DateTime.Today.AddDays(30));
        var (account, error) = AuthService.LoginAsync(name, "secret").GetAwaiter().GetResult();
        // On a failed login, the service's error text becomes the assertion message.
        Assert.True(account != null, error);
        Session.SetApiSession(account!.UserId, account.UserName, account.UserAcc, account.Token, account.ExpiryDate, account.DaysLeft);
    }

    /// <summary>Writes a daily series ending today: history rows for earlier weekdays and the live row, read now.
    /// With latestSession the live row stands on the latest session (Sunday–Thursday), at its close on Friday and Saturday
    /// as the collector leaves it: forms that drop Friday and Saturday candles need it.</summary>
    public void WritePrices(string symbol, string name, IReadOnlyList<decimal> closes, decimal volume = 100_000m, bool latestSession = false)
    {
        // Walks back from today, skipping Friday and Saturday, and inserts at the front so the
        // list runs oldest first. With 3 closes on a Monday the days are Thursday, Sunday, Monday.
        // On a Friday or Saturday, days[^1] is the previous Thursday.
        var days = new List<DateTime>();
        for (var day = DateTime.Today; days.Count < closes.Count; day = day.AddDays(-1))
            if (day.DayOfWeek is not (DayOfWeek.Friday or DayOfWeek.Saturday)) days.Insert(0, day);
        for (int i = 0; i < closes.Count; i++)
        {
            // Each session opens at the previous close, and the first session opens at its own
            // close.
            decimal close = closes[i], open = i > 0 ? closes[i - 1] : close;
            // High and low sit 1% outside the body: open 10, close 11 gives high 11.11 and low
            // 9.90.
            decimal high = Math.Max(open, close) * 1.01m, low = Math.Min(open, close) * 0.99m;
            // The live row is stamped now, unless latestSession is set and today is a Friday or
            // Saturday. Then it is stamped 15:00 on the latest session day.
            var values = new (string, object?)[] { ("@id", symbol), ("@name", name), ("@date", i < closes.Count - 1 ? days[i] : !latestSession || days[^1] == DateTime.Today ? DateTime.Now : days[^1].AddHours(15)), ("@open", open), ("@high", high), ("@low", low), ("@last", close), ("@volume", volume), ("@chg", close - open) };
            Execute(i < closes.Count - 1
                ? "INSERT INTO dbo.DailyPrice_History (ID, History_date, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES (@id, @date, @open, @high, @low, @last, @volume, @chg)"
                : "INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES (@id, @name, @date, @open, @high, @low, @last, @volume, @chg)", values);
        }
    }

    /// <summary>Writes the collector's readings of one session, as it leaves them: each an observation in dbo.LiquidityWatcherSample
    /// (the session's open, high and low so far, the price, the day's volume so far), the latest one the stock's live row in dbo.DailyPrice.</summary>
    public void WriteReadings(string symbol, string name, IReadOnlyList<(DateTime At, decimal Last, long Volume)> readings)
    {
        // Open is the first reading's price, and high and low run as cumulative extremes. An empty
        // list throws here.
        decimal open = readings[0].Last, high = open, low = open;
        var rows = new List<string>();
        foreach (var (at, last, volume) in readings)
        {
            high = Math.Max(high, last); low = Math.Min(low, last);
            // Invariant formatting keeps '.' as the decimal separator whatever the current culture
            // is.
            rows.Add(FormattableString.Invariant($"(@id, '{at:yyyy-MM-dd HH:mm:ss.fff}', {open}, {high}, {low}, {last}, {volume})"));
        }
        Execute("INSERT INTO dbo.LiquidityWatcherSample (ID, ObservedAt, OPEN_Price, HIGH, LOW, LAST, VOLUME) VALUES " + string.Join(",", rows), ("@id", symbol));
        // The live table keeps one row per symbol, so the old row is removed before the latest
        // reading is written.
        Execute("DELETE FROM dbo.DailyPrice WHERE ID = @id", ("@id", symbol));
        Execute("INSERT INTO dbo.DailyPrice (ID, NAME, go1m_1, OPEN_Price, HIGH, LOW, LAST, VOLUME, CHG) VALUES (@id, @name, @at, @open, @high, @low, @last, @volume, @chg)",
            ("@id", symbol), ("@name", name), ("@at", readings[^1].At), ("@open", open), ("@high", high), ("@low", low), ("@last", readings[^1].Last), ("@volume", readings[^1].Volume), ("@chg", readings[^1].Last - open));
    }

    // One UI thread for every form of the tests: Mono's WinForms posts a form's awaits back to the first UI thread.
    private static SynchronizationContext? ui;
    /// <summary>
    /// Static, so the UI thread starts once per process and serves every test class.
    /// </summary>
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUi();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUi()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        // Blocks StartUi until the thread has created its context, so ui is set before any work is
        // queued.
        using var started = new ManualResetEventSlim();
        SynchronizationContext? context = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(context = new WindowsFormsSynchronizationContext());
            started.Set();
            while (true) // between tests the thread keeps pumping, as a program's message loop does
                if (work.TryTake(out var action, 20)) action(); else Application.DoEvents();
        }) { IsBackground = true };
        // WinForms needs an STA thread, and the apartment must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        started.Wait();
        ui = context;
        return work;
    }

    /// <summary>Runs a test's forms on the UI thread, where their awaits come back.
    /// A message box left open fails the test and is closed, so that it holds up no other test.</summary>
    public static void OnUi(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        // The exception is kept and rethrown on the test thread. done is set in finally, so the
        // wait ends even on failure.
        UiWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
        // After three minutes, the modal forms are closed through a Post. The Post runs because a
        // modal loop keeps pumping messages.
        if (!done.Wait(TimeSpan.FromMinutes(3)))
        {
            string dialogs = "";
            ui!.Post(_ =>
            {
                var modal = Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList();
                dialogs = string.Join(" | ", modal.Select(form => form.Text));
                modal.ForEach(form => form.Close());
            }, null);
            // Gives the body two more minutes to return once its dialogs are closed.
            done.Wait(TimeSpan.FromMinutes(2));
            Assert.Fail("نافذة حوار أوقفت الاختبار: " + dialogs + " " + failure?.Message);
        }
        // Rethrows with the original stack trace kept.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Pumps the window messages until the condition holds (the forms load asynchronously).</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Fails once the deadline passes, even if the condition would hold later.
            Assert.True(DateTime.UtcNow < until, "انتهت مهلة الانتظار");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the process exits between the check and the
        // call.
        try { if (!server.HasExited) server.Kill(); } catch (InvalidOperationException) { }
        server.Dispose();
    }
}
