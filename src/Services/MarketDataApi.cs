/*
 * Reads market data over HTTP from an address in the app settings and returns it as DataTables.
 * GetAsync does the request work: it checks the session, sends the bearer token, turns HTTP and
 * cancellation failures into clear exceptions, and rejects a reply if the session changed while it
 * was waiting. ReadTableAsync and ReadHistoryAsync dispose the parsed document once ToTable has
 * copied its values out. ToTable expects the same columns-and-rows layout as the explorer
 * snapshot.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MarketExplorerWinForms.Services;

internal static class MarketDataApi
{
    /// <summary>
    /// One client is shared by every call. Its 90-second Timeout also provides the number shown in
    /// the timeout message.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketDataApiUrl"] ?? "https://api.market-data.example/"),
        Timeout = TimeSpan.FromSeconds(90)
    };

    /// <summary>
    /// The caller owns the JsonDocument that is returned and must dispose it.
    /// </summary>
    private static async Task<JsonDocument> GetAsync(string route,
        CancellationToken ct = default(CancellationToken))
    {
        // Cancellation is checked before the session, so a cancelled call throws
        // OperationCanceledException even when no one is logged in.
        ct.ThrowIfCancellationRequested();
        string token = MarketExplorerWinForms.Helpers.Session.AccessToken;
        Guid user = MarketExplorerWinForms.Helpers.Session.CurrentUserId;
        // A blank token or an empty user id fails here, before any request is sent.
        if (string.IsNullOrWhiteSpace(token) || user == Guid.Empty)
            throw new UnauthorizedAccessException("سجل الدخول لقراءة بيانات السوق.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, route);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
            // 401 and 403 are checked before EnsureSuccessStatusCode, so they give the re-login
            // message. Other failing codes, such as 500, throw HttpRequestException on the next
            // line.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("انتهت الجلسة أو لا تملك صلاحية القراءة؛ أعد تسجيل الدخول.");
            }
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var document = JsonDocument.Parse(json);
            // The user and token were captured before the await. If a logout or a change of
            // account happened meanwhile, the reply belongs to the old session, so it is disposed
            // rather than returned.
            if (MarketExplorerWinForms.Helpers.Session.CurrentUserId != user
                || MarketExplorerWinForms.Helpers.Session.AccessToken != token)
            {
                document.Dispose();
                throw new UnauthorizedAccessException("تغيرت جلسة المستخدم أثناء القراءة.");
            }
            return document;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Debug.WriteLine("أُلغي طلب بيانات السوق بواسطة الفورم: " + route);
            throw;
        }
        catch (OperationCanceledException ex)
        {
            throw new TimeoutException(
                $"لم يكتمل طلب بيانات السوق ضمن مهلة الاتصال " +
                $"({Http.Timeout.TotalSeconds:0} ثانية). المسار: {route}", ex);
        }
    }

    internal static async Task<DataTable> ReadTableAsync(string route,
        CancellationToken ct = default(CancellationToken))
    {
        using JsonDocument doc = await GetAsync(route, ct).ConfigureAwait(false);
        // ToTable copies every value into the DataTable, so the table stays usable after the using
        // statement disposes the document.
        return ToTable(doc.RootElement);
    }

    /// <summary>
    /// Takes no cancellation token, so only the 90-second client timeout can end this call early.
    /// </summary>
    internal static async Task<(DateTime At, DataTable Table)> ReadHistoryAsync()
    {
        using JsonDocument doc = await GetAsync("api/market/history").ConfigureAwait(false);
        // The root must hold both "session", which must parse as a DateTime, and "table". If
        // either is missing, an exception is thrown and no table is made.
        return (
            doc.RootElement.GetProperty("session").GetDateTime(),
            ToTable(doc.RootElement.GetProperty("table")));
    }

    private static DataTable ToTable(JsonElement payload)
    {
        var table = new DataTable();
        try
        {
            foreach (JsonElement column in payload.GetProperty("columns").EnumerateArray())
            {
                Type type = column.GetProperty("type").GetString() switch
                {
                    "String"         => typeof(string),
                    "Decimal"        => typeof(decimal),
                    "Int32"          => typeof(int),
                    "Int64"          => typeof(long),
                    "Int16"          => typeof(short),
                    "Byte"           => typeof(byte),
                    "Boolean"        => typeof(bool),
                    "Double"         => typeof(double),
                    "Single"         => typeof(float),
                    "DateTime"       => typeof(DateTime),
                    "DateTimeOffset" => typeof(DateTimeOffset),
                    "Guid"           => typeof(Guid),
                    "Byte[]"         => typeof(byte[]),
                    "TimeSpan"       => typeof(TimeSpan),
                    _                => throw new InvalidOperationException("نوع عمود غير مدعوم من خدمة السوق.")
                };
                table.Columns.Add(column.GetProperty("name").GetString(), type);
            }

            foreach (JsonElement row in payload.GetProperty("rows").EnumerateArray())
            {
                // A row whose length differs from the column count stops the whole conversion
                // rather than being skipped.
                if (row.GetArrayLength() != table.Columns.Count)
                    throw new FormatException("عدد أعمدة الاستجابة غير مطابق.");

                var values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    // JSON null becomes DBNull, so nullable cells stay empty. Other values are
                    // deserialized into the column's declared type.
                    values[i] = row[i].ValueKind == JsonValueKind.Null
                        ? DBNull.Value
                        : JsonSerializer.Deserialize(row[i].GetRawText(), table.Columns[i].DataType);
                }
                table.Rows.Add(values);
            }
            return table;
        }
        catch
        {
            // The partly filled table is disposed before rethrowing, because the caller never gets
            // a reference to it.
            table.Dispose();
            throw;
        }
    }
}
