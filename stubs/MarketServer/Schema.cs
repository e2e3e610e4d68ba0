// Stand-in for the real back end: creates the database on first start by running every
// src/Database/*.sql file (T-SQL, batches split on GO lines) in name order through the
// SqlClient stand-in. An existing non-empty database file is left as it is.
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace MarketServer;

internal static class Schema
{
    public static string FindSchemaDir(string contentRoot)
    {
        foreach (var start in new[] { contentRoot, AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "src", "Database");
                if (Directory.Exists(candidate)) return candidate;
            }
        throw new DirectoryNotFoundException("src/Database not found above " + contentRoot + "; pass --schema DIR");
    }

    public static void EnsureCreated(string dbFile, string schemaDir)
    {
        if (File.Exists(dbFile) && new FileInfo(dbFile).Length > 0) return;
        using var connection = new SqlConnection(Db.ConnectionString);
        connection.Open();
        foreach (var file in Directory.GetFiles(schemaDir, "*.sql").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Split('\n').All(line => line.Trim().Length == 0 || line.Trim().StartsWith("--"))) continue;
                using var command = new SqlCommand(batch, connection);
                command.ExecuteNonQuery();
            }
    }
}
