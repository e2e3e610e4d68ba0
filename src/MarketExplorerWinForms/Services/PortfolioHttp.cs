/*
 * Sends wallet requests for a given user id, which must match the signed-in user, and deserializes
 * the reply into the caller's type. An error status becomes an HttpRequestException whose message
 * joins the numeric status with the body's title or message field, and whose Data holds the status
 * code. A session change during the call is rejected only after a successful status.
 * PortfolioCommand, PortfolioStateReply and PortfolioCommandReply are the request and reply
 * shapes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MarketExplorerWinForms.Services;

/// <summary>Owner-bound client for wallet reads and mutations. Headers inherit nothing from ambient application state.</summary>
internal static class PortfolioHttp
{
    static readonly HttpClient Http = new() { BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketServiceApiUrl"] ?? "https://api.market-service.example/"), Timeout = TimeSpan.FromSeconds(90) };
    internal static void VerifyUser(Guid userId)
    {
        if (userId == Guid.Empty || userId != Helpers.Session.CurrentUserId || string.IsNullOrWhiteSpace(Helpers.Session.AccessToken))
            throw new UnauthorizedAccessException("سجل الدخول بالحساب صاحب المحفظة.");
    }
    internal static async Task<T> SendAsync<T>(Guid userId, HttpMethod method, string route, object? body = null)
    {
        VerifyUser(userId); var token = Helpers.Session.AccessToken;
        using var request = new HttpRequestMessage(method, route) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        if (body != null) request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // For example, a 409 with body {"title":"Conflict"} gives "HTTP 409 | Conflict". Title
            // wins over message, and a non-JSON body leaves just "HTTP 409".
            var message = "HTTP " + (int)response.StatusCode;
            try { using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty("title", out var title)) message += " | " + title.GetString();
                else if (doc.RootElement.TryGetProperty("message", out var m)) message += " | " + m.GetString(); } catch (JsonException) { }
            throw new HttpRequestException(message) { Data = { ["StatusCode"] = response.StatusCode } };
        }
        if (userId != Helpers.Session.CurrentUserId || token != Helpers.Session.AccessToken) throw new UnauthorizedAccessException("تغيرت الجلسة أثناء الطلب. حدّث المحفظة بعد تسجيل الدخول.");
        // A 204 reply returns default, which is null for reference types despite the non-null
        // signature.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) return default!;
        var result = await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        return result ?? throw new InvalidOperationException("استجابة المحفظة فارغة.");
    }
}

internal sealed class PortfolioCommand
{
    public Guid Id { get; set; }
    /// <summary>
    /// Each new command gets a fresh operation id unless the caller sets one.
    /// </summary>
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public string Revision { get; set; } = "";
    public string Action { get; set; } = "";
    public string Symbol { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Capital { get; set; }
    public DateTime Date { get; set; }
}

internal sealed class PortfolioStateReply
{
    public string Revision { get; set; } = "";
    public decimal? Capital { get; set; }
    public List<StockTransaction> Positions { get; set; } = new();
    public List<TradeLogEntry> Sales { get; set; } = new();
}

internal sealed class PortfolioCommandReply
{
    public bool Success { get; set; }
    public bool Replayed { get; set; }
}
