// Stand-in for the real Market Explorer back end: one loopback server for the API hosts the
// client calls (market data, market service, admin service, updates). It keeps its data in the
// SQLite file given by --db, read and written only through the Microsoft.Data.SqlClient stand-in.
// Start: dotnet run --project stubs/MarketServer -- --urls http://127.0.0.1:5080 --db FILE [--schema DIR] [--updates DIR]
using MarketServer;
using MarketServer.Routes;

var builder = WebApplication.CreateBuilder(args);
string dbFile = builder.Configuration["db"] ?? throw new ArgumentException("--db FILE is required");
Db.ConnectionString = "Data Source=" + Path.GetFullPath(dbFile);
string schemaDir = builder.Configuration["schema"] ?? Schema.FindSchemaDir(builder.Environment.ContentRootPath);
Schema.EnsureCreated(Path.GetFullPath(dbFile), schemaDir);

builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder =
    System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();

// Every route outside api/auth/ and the public updates routes needs a live session token (Authorization: Bearer …).
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/api/auth") && !UpdateRoutes.IsPublic(context.Request.Path))
    {
        var user = await Sessions.CheckAsync(context);
        if (user is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { message = "انتهت الجلسة أو لا تملك صلاحية؛ سجل الدخول من جديد." });
            return;
        }
        context.Items[Sessions.UserKey] = user;
    }
    await next();
});

AuthRoutes.Map(app);
MarketRoutes.Map(app);
PortfolioRoutes.Map(app);
AdminRoutes.Map(app);
UpdateRoutes.Map(app, builder.Configuration["updates"] ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbFile))!, "updates"));
MonitorRoutes.Map(app);
VisualRoutes.Map(app);
ChartRoutes.Map(app);
AdvisorRoutes.Map(app);
TrendRoutes.Map(app);
RadarRoutes.Map(app);
ScannerToolsRoutes.Map(app);
VolumeProfileRoutes.Map(app);
WyckoffRoutes.Map(app);
WaveRoutes.Map(app);
EarlyLaunchRoutes.Map(app);
ExplorerScalperRoutes.Map(app);
GannRoutes.Map(app);
app.Run();
