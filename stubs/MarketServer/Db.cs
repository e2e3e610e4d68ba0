// Stand-in for the real back end: the small data access the routes share. All SQL is T-SQL and
// goes through the Microsoft.Data.SqlClient stand-in (SQLite underneath).
using Microsoft.Data.SqlClient;

namespace MarketServer;

internal static class Db
{
    public static string ConnectionString = "";

    public static async Task<SqlConnection> OpenAsync()
    {
        var connection = new SqlConnection(ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    static SqlCommand Command(SqlConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>Rows as name → value (DBNull read as null), names case-insensitive.</summary>
    public static async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = await OpenAsync();
        using var command = Command(connection, sql, parameters);
        using var reader = await command.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public static async Task<int> ExecuteAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = await OpenAsync();
        using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    public static decimal? Dec(object? value) => value is null ? null : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
    public static long? Long(object? value) => value is null ? null : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    public static DateTime? Date(object? value) => value switch
    {
        null => null,
        DateTime d => d,
        _ => DateTime.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture)
    };
    public static Guid Id(object? value) => value is Guid g ? g : Guid.Parse(Convert.ToString(value)!);
    public static bool Bit(object? value) => value is bool b ? b : Convert.ToInt64(value) != 0;
}
