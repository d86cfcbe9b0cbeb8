// QuaroNia stand-in server: the administrator's password reset. The account gets a new random
// temporary password, all its sessions end, and the answer carries the password to pass on.
using System.Security.Cryptography;

namespace QuaroNia.StandIn;

public static class AdminApi
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/v1/admin/reset-password", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var admin = s.Authenticate(c);
                if (!s.IsAdmin(admin)) throw new Fail(403, "Somente administradores podem fazer isso.");
                string? id = b.Str("account_id"), email = b.Str("email")?.Trim().ToLowerInvariant();
                var target = !string.IsNullOrWhiteSpace(id) ? s.Find(id)
                    : s.Accounts.Values.FirstOrDefault(a => a.Email == email) ?? throw new Fail(404, "Conta não encontrada.");
                string temporary = Store.NewToken()[..12];
                target.Salt = RandomNumberGenerator.GetBytes(16);
                target.Hash = Store.HashPassword(temporary, target.Salt);
                s.RevokeAll(target, null);
                return Results.Json(new { account_id = target.Id, temporary_password = temporary });
            }
        });
    }
}
