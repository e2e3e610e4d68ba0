// Stand-in for the real back end: sign-in routes (api.market-service.example/api/auth/…).
using System.Security.Cryptography;

namespace MarketServer.Routes;

internal static class AuthRoutes
{
    sealed record LoginRequest(string? UserName, string? Password);

    public static void Map(WebApplication app)
    {
        // Checks name and password in dbo.UserAccount, refuses inactive or expired accounts,
        // opens a session and answers the stored level and expiry.
        app.MapPost("/api/auth/login", async (LoginRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
                return Refuse("أدخل اسم المستخدم وكلمة المرور.");
            var rows = await Db.QueryAsync(
                "SELECT UserId, UserName, [Password], UserAcc, ExpiryDate, IsActive FROM dbo.UserAccount WHERE UserName = @name",
                ("@name", request.UserName.Trim()));
            var row = rows.FirstOrDefault(r => string.Equals(Convert.ToString(r["Password"]), request.Password, StringComparison.Ordinal));
            if (row is null) return Refuse("اسم المستخدم أو كلمة المرور غير صحيحة.");
            if (!Db.Bit(row["IsActive"])) return Refuse("الحساب موقوف؛ راجع الإدارة.");
            var now = DateTime.Now;
            var expiry = Db.Date(row["ExpiryDate"]);
            if (expiry < now) return Refuse("انتهى الاشتراك بتاريخ " + expiry.Value.ToString("yyyy-MM-dd") + "؛ جدد الاشتراك.");

            var userId = Db.Id(row["UserId"]);
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            await Db.ExecuteAsync("INSERT INTO dbo.UserSession (Token, UserId, CreatedAt, EndedAt) VALUES (@token, @user, @now, NULL)",
                ("@token", token), ("@user", userId), ("@now", now));
            return Results.Ok(new
            {
                userId,
                userName = Convert.ToString(row["UserName"]),
                userAcc = Convert.ToInt32(row["UserAcc"]),
                token,
                expiryDate = expiry,
                // whole days until the expiry date (null when the account has no end date)
                daysLeft = expiry is null ? (int?)null : (int)Math.Floor((expiry.Value - now).TotalDays),
            });
        });

        // The token's session is open and its account still active and not expired.
        app.MapPost("/api/auth/validate", async (HttpContext context) =>
        {
            var user = await Sessions.CheckAsync(context);
            if (user is null) return Refuse("الجلسة غير صالحة.");
            return Results.Ok(new { isValid = true, userAcc = user.UserAcc, isAdmin = user.UserAcc == 3 });
        });

        // Ends the token's session.
        app.MapPost("/api/auth/logout", async (HttpContext context) =>
        {
            string? token = Sessions.BearerToken(context);
            if (string.IsNullOrEmpty(token)) return Refuse("الجلسة غير صالحة.");
            int ended = await Db.ExecuteAsync("UPDATE dbo.UserSession SET EndedAt = @now WHERE Token = @token AND EndedAt IS NULL",
                ("@now", DateTime.Now), ("@token", token));
            if (ended == 0 && (await Db.QueryAsync("SELECT Token FROM dbo.UserSession WHERE Token = @token", ("@token", token))).Count == 0)
                return Refuse("الجلسة غير صالحة.");
            return Results.Ok(new { success = true });
        });
    }

    static IResult Refuse(string message) => Results.Json(new { message }, statusCode: StatusCodes.Status401Unauthorized);
}
