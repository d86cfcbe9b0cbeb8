// QuaroNia stand-in server: "clear chat" for one user. A cleared conversation or room chat stays
// for everyone else; the user who cleared it no longer receives the messages sent before.
namespace QuaroNia.StandIn;

public static class ChatClearApi
{
    /// <summary>Per store, account and room: the newest room message id the account cleared.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Store, Dictionary<(string AccountId, string RoomId), int>> RoomClears = new();

    /// <summary>The newest room message id the account cleared in the room, 0 when none.</summary>
    public static int RoomClearedUpTo(Store s, string accountId, string roomId) =>
        RoomClears.GetOrCreateValue(s).GetValueOrDefault((accountId, roomId));

    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/v1/conversations/{peerId}/clear", (HttpContext c, string peerId) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var peer = s.Find(peerId);
                var mine = s.Messages.Where(m => Store.Between(m, me.Id, peer.Id) && !m.HiddenFor.Contains(me.Id)).ToList();
                foreach (var m in mine) m.HiddenFor.Add(me.Id);
                s.Notify(["dm"], [], [me.Id]);
                return Results.Json(new { cleared = mine.Count, up_to_id = mine.Select(m => m.Id).DefaultIfEmpty(0).Max() });
            }
        });

        app.MapPost("/v1/room-messages/{roomId}/clear", (HttpContext c, string roomId) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                s.Enterable(roomId, me);
                int from = RoomClearedUpTo(s, me.Id, roomId);
                var hidden = s.RoomMessages.Where(m => m.RoomId == roomId && m.Id > from).ToList();
                int upTo = hidden.Select(m => m.Id).DefaultIfEmpty(from).Max();
                RoomClears.GetOrCreateValue(s)[(me.Id, roomId)] = upTo;
                return Results.Json(new { cleared = hidden.Count, up_to_id = upTo });
            }
        });
    }
}
