// Stand-in for the real back end: bearer-token sessions kept in dbo.UserSession.
namespace MarketServer;

internal sealed record SessionUser(Guid UserId, string UserName, int UserAcc, DateTime? ExpiryDate, string Token);

internal static class Sessions
{
    public const string UserKey = "session-user";

    public static string? BearerToken(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7
            ? header.Substring(7).Trim() : null;
    }

    /// <summary>The account behind the request's token, if the session is open and the account
    /// is active and not expired; otherwise null.</summary>
    public static async Task<SessionUser?> CheckAsync(HttpContext context)
    {
        string? token = BearerToken(context);
        if (string.IsNullOrEmpty(token)) return null;
        var rows = await Db.QueryAsync(
            @"SELECT u.UserId, u.UserName, u.UserAcc, u.ExpiryDate, u.IsActive
              FROM dbo.UserSession s INNER JOIN dbo.UserAccount u ON u.UserId = s.UserId
              WHERE s.Token = @token AND s.EndedAt IS NULL", ("@token", token));
        if (rows.Count == 0) return null;
        var row = rows[0];
        var expiry = Db.Date(row["ExpiryDate"]);
        if (!Db.Bit(row["IsActive"]) || expiry < DateTime.Now) return null;
        return new SessionUser(Db.Id(row["UserId"]), Convert.ToString(row["UserName"])!,
            Convert.ToInt32(row["UserAcc"]), expiry, token);
    }

    public static SessionUser User(HttpContext context) => (SessionUser)context.Items[UserKey]!;
}
