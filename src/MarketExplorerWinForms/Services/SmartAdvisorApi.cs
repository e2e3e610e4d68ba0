/*
 * Calls the advisor endpoints with the current Bearer token and converts a tabular JSON history
 * reply into a DataTable. SendAsync is the shared request path: it rejects a missing session
 * before sending, maps 401/403 to UnauthorizedAccessException and maps other error statuses to
 * HttpRequestException. After reading the body, it discards the result if the session changed in
 * the meantime. ReadHistoryAsync posts the ids and bar count and hands the raw JSON to ToTable.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Services;

internal static class SmartAdvisorApi
{
    internal sealed class AddReply { public long Id { get; set; } }
    internal sealed class ReadyReply { public bool Success { get; set; } }
    static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketServiceApiUrl"] ?? "https://api.market-service.example/"),
        Timeout = TimeSpan.FromSeconds(90),
    };
    internal static async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        var token = Session.AccessToken; var userId = Session.CurrentUserId;
        if (userId == Guid.Empty || string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("سجل الدخول أولًا.");
        using var request = new HttpRequestMessage(method, route)
        { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("الجلسة غير صالحة أو لا تملك صلاحية العملية.");
        if (!response.IsSuccessStatusCode)
        {
            var title = response.ReasonPhrase ?? "API error";
            try
            {
                using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (error.RootElement.TryGetProperty("title", out var value)) title = value.GetString() ?? title;
            }
            catch (JsonException) { }
            // The message combines the route, the numeric status and the body's title, falling
            // back to the reason phrase. For example: "API api/advisor/history | HTTP 500 |
            // Internal Server Error".
            throw new HttpRequestException($"API {route} | HTTP {(int)response.StatusCode} | {title}");
        }
        var result = await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false);
        // Checked after the body has been read, so a session switch during the download still
        // discards the result. The token comparison is ordinal.
        if (Session.CurrentUserId != userId ||
            !string.Equals(Session.AccessToken, token, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("تغيرت الجلسة أثناء الطلب.");
        return result ?? throw new InvalidOperationException("استجابة المستشار فارغة.");
    }

    internal static async Task<DataTable> ReadHistoryAsync(List<int> ids, int bars, CancellationToken ct)
    {
        var payload = await SendAsync<JsonElement>(HttpMethod.Post, "api/advisor/history",
            new { ids, bars }, ct).ConfigureAwait(false);
        return ToTable(payload);
    }

    /// <summary>
    /// Expects an object with a "columns" array of name/type entries naming .NET type names, and a
    /// "rows" array of arrays in column order. Any failure, such as an unknown type name or a
    /// missing property, disposes the partly built table and rethrows.
    /// </summary>
    static DataTable ToTable(JsonElement payload)
    {
        var table = new DataTable();
        try
        {
            foreach (var c in payload.GetProperty("columns").EnumerateArray())
            {
                Type type = c.GetProperty("type").GetString() switch
                {
                    "String" => typeof(string), "Decimal" => typeof(decimal), "Int32" => typeof(int),
                    "Int64" => typeof(long), "Int16" => typeof(short), "Byte" => typeof(byte),
                    "Boolean" => typeof(bool), "Double" => typeof(double), "Single" => typeof(float),
                    "DateTime" => typeof(DateTime), "DateTimeOffset" => typeof(DateTimeOffset),
                    "Guid" => typeof(Guid), "Byte[]" => typeof(byte[]), "TimeSpan" => typeof(TimeSpan),
                    _ => throw new InvalidOperationException("نوع عمود غير مدعوم من خدمة السوق."),
                };
                table.Columns.Add(c.GetProperty("name").GetString(), type);
            }
            foreach (var row in payload.GetProperty("rows").EnumerateArray())
            {
                // Each row must hold exactly one value per column. For example, a 2-element row in
                // a 3-column table throws FormatException.
                if (row.GetArrayLength() != table.Columns.Count)
                    throw new FormatException("عدد أعمدة الاستجابة غير مطابق.");
                var values = new object[table.Columns.Count];
                // JSON null becomes DBNull. Any other value is deserialized from its raw text into
                // the column's declared type, so a Decimal column accepts 12.5 but throws on
                // "12.5" given as a string.
                for (var i = 0; i < values.Length; i++)
                    values[i] = row[i].ValueKind == JsonValueKind.Null
                        ? DBNull.Value
                        : JsonSerializer.Deserialize(row[i].GetRawText(), table.Columns[i].DataType)!;
                table.Rows.Add(values);
            }
            return table;
        }
        catch { table.Dispose(); throw; }
    }
}
