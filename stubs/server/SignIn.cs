// QuaroNia stand-in server: sign-in helpers. The e-mail check of the sign-up dialog and the end of a
// typing signal in a private conversation, both on the in-memory state.
using System.Text.RegularExpressions;

namespace QuaroNia.StandIn;

public static class SignInApi
{
    private static readonly Regex EmailPattern = new("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$");

    public static void Map(WebApplication app, Store s)
    {
        // Normalizes the address and says which account, if any, already uses it.
        app.MapPost("/v1/auth/test-email", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            string email = (b.Str("email") ?? "").Trim().ToLowerInvariant();
            if (!EmailPattern.IsMatch(email)) throw new Fail(400, "E-mail inválido.");
            lock (s.Gate)
            {
                var account = s.Accounts.Values.FirstOrDefault(a => a.Email == email);
                return Results.Json(new
                {
                    email, id = account?.Id ?? "", app_version = s.Config["Client:LatestVersion"],
                    server_version = typeof(SignInApi).Assembly.GetName().Version?.ToString(3),
                });
            }
        });

        // Clears the caller's typing indicator at once instead of waiting for it to expire.
        app.MapDelete("/v1/conversations/{peerId}/typing", (HttpContext c, string peerId) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var conv = s.Conv(me.Id, s.Find(peerId).Id);
                if (conv.TypingUntil.Remove(me.Id))
                {
                    conv.Revision++;
                    s.Notify(["dm"], [], [peerId]);
                }
                return Results.Json(new { status = "ok" });
            }
        });
    }
}
