// Stand-in for the real back end: user administration (api.admin-service.example/api/admin/users/),
// for level-3 sessions only. Each change is written to dbo.UserAccount, so the next login sees it.
namespace MarketServer.Routes;

internal static class AdminRoutes
{
    internal sealed record Change(string? Action, string? Name, string? Phone, int? Role, DateTime? Start, DateTime? Expiry, string? Password, int? Months);

    /// <summary>Accounts per page of the list.</summary>
    const int PageSize = 50;

    public static void Map(WebApplication app)
    {
        // Accounts after the cursor (their Number), matching the search in name or phone, in Number order.
        app.MapGet("/api/admin/users/", async (HttpContext context, int? after, string? search) =>
        {
            if (Sessions.User(context).UserAcc != 3) return Forbidden();
            var rows = await Db.QueryAsync(
                @"SELECT TOP (@take) u.Number, u.UserId, u.UserName, u.Phone, u.StartDate, u.ExpiryDate, u.IsActive, u.UserAcc,
                         (SELECT COUNT(*) FROM dbo.UserSession s WHERE s.UserId = u.UserId AND s.EndedAt IS NULL) AS Sessions
                  FROM dbo.UserAccount u
                  WHERE u.Number > @after AND (@search = '' OR u.UserName LIKE '%' + @search + '%' OR u.Phone LIKE '%' + @search + '%')
                  ORDER BY u.Number",
                ("@take", PageSize + 1), ("@after", after ?? 0), ("@search", search?.Trim() ?? ""));
            var users = rows.Take(PageSize).Select(r => new
            {
                number = Convert.ToInt32(r["Number"]),
                id = Db.Id(r["UserId"]),
                name = Convert.ToString(r["UserName"]),
                phone = Convert.ToString(r["Phone"]),
                start = Db.Date(r["StartDate"]),
                expiry = Db.Date(r["ExpiryDate"]),
                active = Db.Bit(r["IsActive"]),
                role = Convert.ToInt32(r["UserAcc"]),
                hasSession = Convert.ToInt64(r["Sessions"]) > 0,
            }).ToList();
            return Results.Ok(new { users, nextAfter = rows.Count > PageSize ? users[^1].number : (int?)null });
        });

        app.MapPost("/api/admin/users/", async (HttpContext context, Change change) =>
        {
            if (Sessions.User(context).UserAcc != 3) return Forbidden();
            if (change.Action != "create") return Refuse(400, "عملية غير معروفة.");
            if (string.IsNullOrWhiteSpace(change.Name) || string.IsNullOrEmpty(change.Password)) return Refuse(400, "اسم المستخدم وكلمة المرور مطلوبان.");
            if ((await Db.QueryAsync("SELECT UserId FROM dbo.UserAccount WHERE UserName = @name", ("@name", change.Name.Trim()))).Count > 0)
                return Refuse(409, "اسم المستخدم مستخدم لحساب آخر.");
            await Db.ExecuteAsync(
                "INSERT INTO dbo.UserAccount (UserId, UserName, [Password], Phone, UserAcc, StartDate, ExpiryDate, IsActive) VALUES (@id, @name, @pwd, @phone, @acc, @start, @expiry, 1)",
                ("@id", Guid.NewGuid()), ("@name", change.Name.Trim()), ("@pwd", change.Password), ("@phone", change.Phone),
                ("@acc", change.Role ?? 1), ("@start", change.Start), ("@expiry", change.Expiry));
            return Results.Ok(new { success = true });
        });

        app.MapPost("/api/admin/users/{id:guid}", async (HttpContext context, Guid id, Change change) =>
        {
            if (Sessions.User(context).UserAcc != 3) return Forbidden();
            var rows = await Db.QueryAsync("SELECT ExpiryDate FROM dbo.UserAccount WHERE UserId = @id", ("@id", id));
            if (rows.Count == 0) return Refuse(404, "الحساب غير موجود.");
            const string endSessions = "UPDATE dbo.UserSession SET EndedAt = @now WHERE UserId = @id AND EndedAt IS NULL";
            var now = DateTime.Now;
            switch (change.Action)
            {
                case "edit":
                    if (string.IsNullOrWhiteSpace(change.Name)) return Refuse(400, "اسم المستخدم مطلوب.");
                    if ((await Db.QueryAsync("SELECT UserId FROM dbo.UserAccount WHERE UserName = @name AND UserId <> @id", ("@name", change.Name.Trim()), ("@id", id))).Count > 0)
                        return Refuse(409, "اسم المستخدم مستخدم لحساب آخر.");
                    await Db.ExecuteAsync("UPDATE dbo.UserAccount SET UserName = @name, Phone = @phone, UserAcc = @acc, StartDate = @start, ExpiryDate = @expiry WHERE UserId = @id",
                        ("@name", change.Name.Trim()), ("@phone", change.Phone), ("@acc", change.Role ?? 1), ("@start", change.Start), ("@expiry", change.Expiry), ("@id", id));
                    break;
                case "renew":
                    // the months are added to the later of the current expiry and today
                    var expiry = Db.Date(rows[0]["ExpiryDate"]);
                    var from = expiry is DateTime e && e > now.Date ? e : now.Date;
                    await Db.ExecuteAsync("UPDATE dbo.UserAccount SET ExpiryDate = @expiry WHERE UserId = @id", ("@expiry", from.AddMonths(change.Months ?? 1)), ("@id", id));
                    break;
                case "stop":
                    await Db.ExecuteAsync("UPDATE dbo.UserAccount SET IsActive = 0 WHERE UserId = @id", ("@id", id));
                    await Db.ExecuteAsync(endSessions, ("@now", now), ("@id", id));
                    break;
                case "enable":
                    await Db.ExecuteAsync("UPDATE dbo.UserAccount SET IsActive = 1 WHERE UserId = @id", ("@id", id));
                    break;
                case "logout":
                    await Db.ExecuteAsync(endSessions, ("@now", now), ("@id", id));
                    break;
                case "password":
                    if (string.IsNullOrEmpty(change.Password)) return Refuse(400, "كلمة المرور مطلوبة.");
                    await Db.ExecuteAsync("UPDATE dbo.UserAccount SET [Password] = @pwd WHERE UserId = @id", ("@pwd", change.Password), ("@id", id));
                    break;
                case "delete":
                    foreach (var table in new[] { "dbo.UserSession", "dbo.UserPortfolio", "dbo.SmartPortfolioCommand", "dbo.UserAccount" })
                        await Db.ExecuteAsync($"DELETE FROM {table} WHERE UserId = @id", ("@id", id));
                    break;
                default:
                    return Refuse(400, "عملية غير معروفة.");
            }
            return Results.Ok(new { success = true });
        });
    }

    static IResult Forbidden() => Refuse(403, "إدارة المستخدمين متاحة للمدير فقط.");
    static IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);
}
