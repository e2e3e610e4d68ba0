// Stand-in for the real updates host (updates.example): the published version (Update/Index, the text of
// version.txt) and the installer (files/NAME) from the folder given by --updates (default: "updates"
// beside the database file). These routes are public: UpdateManager downloads without a session.
namespace MarketServer.Routes;

internal static class UpdateRoutes
{
    public static bool IsPublic(PathString path) => path.StartsWithSegments("/Update") || path.StartsWithSegments("/files");

    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/Update/Index", () =>
        {
            string file = Path.Combine(folder, "version.txt");
            return File.Exists(file) ? Results.Text(File.ReadAllText(file).Trim()) : Results.NotFound();
        });

        app.MapGet("/files/{name}", (string name) =>
        {
            string file = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(file) ? Results.File(file, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound();
        });
    }
}
