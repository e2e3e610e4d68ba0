/*
 * Fetches a keyword snapshot from the server and turns its two JSON payloads, "all" and "results",
 * into DataTables. It makes no calculations of its own. The request goes through PortfolioHttp
 * with the current session user. Each payload must carry a "columns" list, with name and type, and
 * a "rows" list of arrays. On any failure, every table made so far is disposed before the
 * exception moves up.
 */
using System;
using System.Data;
using System.Text.Json;
using System.Threading.Tasks;

namespace MarketExplorerWinForms.Services;

/// <summary>Explorer + تحليل سكالبينج من المركزي. لا يحسب — يحول JSON إلى DataTable.</summary>
internal static class ExplorerScalperApi
{
    internal static async Task<(DataTable All, DataTable Results)> ReadSnapshotAsync(string keyword)
    {
        // A null keyword is sent as an empty string. The keyword is URL-escaped so that spaces,
        // Arabic text or '&' stay inside one query value.
        JsonElement json = await PortfolioHttp.SendAsync<JsonElement>(
            MarketExplorerWinForms.Helpers.Session.CurrentUserId,
            System.Net.Http.HttpMethod.Get,
            "api/explorer-scalper/snapshot?keyword=" + Uri.EscapeDataString(keyword ?? ""),
            null)
            .ConfigureAwait(false);
        DataTable all = ToTable(json.GetProperty("all"));
        // If building the results table throws, the finished "all" table is disposed here, because
        // the caller never receives it.
        try { return (all, ToTable(json.GetProperty("results"))); }
        catch { all.Dispose(); throw; }
    }

    /// <summary>
    /// Column types come only from the fixed name list below. Any other type name stops the whole
    /// conversion.
    /// </summary>
    private static DataTable ToTable(JsonElement payload)
    {
        var table = new DataTable();
        try
        {
            foreach (JsonElement column in payload.GetProperty("columns").EnumerateArray())
            {
                Type type = column.GetProperty("type").GetString() switch
                {
                    "String" => typeof(string),
                    "Decimal" => typeof(decimal),
                    "Int32" => typeof(int),
                    "Int64" => typeof(long),
                    "Int16" => typeof(short),
                    "Byte" => typeof(byte),
                    "Boolean" => typeof(bool),
                    "Double" => typeof(double),
                    "Single" => typeof(float),
                    "DateTime" => typeof(DateTime),
                    "DateTimeOffset" => typeof(DateTimeOffset),
                    "Guid" => typeof(Guid),
                    "Byte[]" => typeof(byte[]),
                    "TimeSpan" => typeof(TimeSpan),
                    _ => throw new InvalidOperationException("نوع عمود غير مدعوم من خدمة السوق.")
                };
                table.Columns.Add(column.GetProperty("name").GetString(), type);
            }
            foreach (JsonElement row in payload.GetProperty("rows").EnumerateArray())
            {
                // Each row must have exactly one value per column. For example, a 3-value row in a
                // 4-column table throws instead of being padded.
                if (row.GetArrayLength() != table.Columns.Count)
                    throw new FormatException("عدد أعمدة الاستجابة غير مطابق.");
                var values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    // JSON null becomes DBNull. Any other value is deserialized from its raw JSON
                    // text into that column's type, so "12.5" in a Decimal column becomes 12.5m.
                    values[i] = row[i].ValueKind == JsonValueKind.Null
                        ? DBNull.Value
                        : JsonSerializer.Deserialize(row[i].GetRawText(), table.Columns[i].DataType)!;
                }
                table.Rows.Add(values);
            }
            return table;
        }
        catch { table.Dispose(); throw; }
    }
}
