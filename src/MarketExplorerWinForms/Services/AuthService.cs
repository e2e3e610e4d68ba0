/*
 * Wraps the market service's login, validate and logout endpoints and turns every outcome into a
 * return value instead of an exception. The validate and logout calls first capture the user id
 * and token from Session and send that token as a Bearer header. After the reply they change
 * Session only if it still holds those same values, so a session that changed while a request was
 * in flight is left alone.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MarketExplorerWinForms.Helpers;

namespace MarketExplorerWinForms.Services;

public static class AuthService
{
    /// <summary>
    /// Created once and shared by all three calls. The base address comes from the
    /// MarketServiceApiUrl app setting, with a built-in fallback when that key is absent.
    /// </summary>
    static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(System.Configuration.ConfigurationManager.AppSettings["MarketServiceApiUrl"] ?? "https://api.market-service.example/"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>
    /// On a success status it returns the deserialized account with an empty error. Otherwise it
    /// returns null plus a message. Transport errors, timeouts (surfacing as TaskCanceledException)
    /// and malformed JSON each map to their own fixed message.
    /// </summary>
    public static async Task<(LoginResponse? Account, string Error)> LoginAsync(string userName, string password)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync("api/auth/login", new { userName, password }).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadFromJsonAsync<LoginResponse>().ConfigureAwait(false), "");
            // A failed reply is read as a LoginError. If its Message is missing, a generic message
            // is used.
            var error = await response.Content.ReadFromJsonAsync<LoginError>().ConfigureAwait(false);
            return (null, error?.Message ?? "تعذر تسجيل الدخول.");
        }
        catch (HttpRequestException) { return (null, "تعذر الاتصال بخادم الخدمة."); }
        catch (TaskCanceledException) { return (null, "انتهت مهلة الاتصال بخادم الخدمة."); }
        catch (JsonException) { return (null, "رد غير صالح من خادم الخدمة."); }
    }

    public static async Task<bool> IsSessionValidAsync() =>
        await ValidateSessionAsync().ConfigureAwait(false) == SessionValidationState.Valid;

    /// <summary>
    /// A session the server rejects (Invalid) is kept apart from one that could not be checked
    /// (Unavailable). With no stored user or token, it returns Invalid without sending anything.
    /// </summary>
    public static async Task<SessionValidationState> ValidateSessionAsync()
    {
        var expectedUserId = Session.CurrentUserId;
        var expectedToken = Session.AccessToken;
        if (expectedUserId == Guid.Empty || string.IsNullOrWhiteSpace(expectedToken))
            return SessionValidationState.Invalid;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/validate");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expectedToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return SessionValidationState.Invalid;
            if (!response.IsSuccessStatusCode) return SessionValidationState.Unavailable;
            var result = await response.Content.ReadFromJsonAsync<ValidateResponse>().ConfigureAwait(false);
            if (result == null) return SessionValidationState.Unavailable;
            // The reply must also be self-consistent: UserAcc must be 2 or 3, and IsAdmin must be
            // true exactly when UserAcc is 3. For example, IsValid=true, UserAcc=2, IsAdmin=true
            // is Invalid.
            if (!result.IsValid || result.UserAcc is not (2 or 3) || result.IsAdmin != (result.UserAcc == 3))
                return SessionValidationState.Invalid;
            // If Session changed during the await, the reply belongs to an older session. Nothing
            // is written, and the result is Unavailable rather than Invalid.
            if (Session.CurrentUserId != expectedUserId || Session.AccessToken != expectedToken) return SessionValidationState.Unavailable;
            Session.CurrentUserAcc = result.UserAcc;
            return SessionValidationState.Valid;
        }
        catch (HttpRequestException) { return SessionValidationState.Unavailable; }
        catch (TaskCanceledException) { return SessionValidationState.Unavailable; }
        catch (JsonException) { return SessionValidationState.Unavailable; }
    }

    /// <summary>
    /// Returns true when there is nothing to log out of and false on any failure. Session.Clear is
    /// called only after the server reports Success.
    /// </summary>
    public static async Task<bool> LogoutAsync()
    {
        var expectedUserId = Session.CurrentUserId;
        var expectedToken = Session.AccessToken;
        if (expectedUserId == Guid.Empty || string.IsNullOrWhiteSpace(expectedToken))
            return true;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/logout")
            {
                Content = JsonContent.Create(new { }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expectedToken);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;
            var result = await response.Content.ReadFromJsonAsync<LogoutResponse>().ConfigureAwait(false);
            if (result == null || !result.Success)
                return false;
            if (Session.CurrentUserId == expectedUserId && Session.AccessToken == expectedToken)
                Session.Clear();
            return true;
        }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
        catch (JsonException) { return false; }
    }

    public static void ClearLocalSession() => Session.Clear();
    private sealed class ValidateResponse
    {
        public bool IsValid { get; set; }
        public int UserAcc { get; set; }
        public bool IsAdmin { get; set; }
    }

    public sealed class LoginResponse
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; } = "";
        public int UserAcc { get; set; }
        public string Token { get; set; } = "";
        public DateTime ExpiryDate { get; set; }
        public int DaysLeft { get; set; }
    }

    private sealed class LoginError
    {
        public string? Message { get; set; }
    }

    private sealed class LogoutResponse
    {
        public bool Success { get; set; }
    }
}

/// <summary>
/// Unavailable covers transport errors, timeouts, unreadable replies, non-auth error statuses and a
/// session change during the request.
/// </summary>
public enum SessionValidationState { Valid, Invalid, Unavailable }
