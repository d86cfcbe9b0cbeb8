// QuaroNia stand-in server: the roster of the voice room the caller is in, for inviting people
// from the room into a call (who is there, and who is already in a call).
namespace QuaroNia.StandIn;

public static class CallRosterApi
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/v1/live/roster", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                string? roomId = s.RoomOf(me);
                if (roomId == null) return Results.Json(new List<object>());
                bool InCall(string id) => s.Calls.Values.Any(k => (k.State is "ringing" or "accepted") && (k.Members.Contains(id) || k.State == "ringing" && k.CalleeId == id || k.Invited.Contains(id)));
                return Results.Json(s.Participants(s.Rooms[roomId])
                    .Where(a => a.Id != me.Id)
                    .OrderBy(a => a.Label, StringComparer.OrdinalIgnoreCase)
                    .Select(a => new { id = a.Id, label = a.Label, email = a.Email, in_call = InCall(a.Id) })
                    .ToList());
            }
        });
    }
}
