// QuaroNia stand-in server: the direct-message calls of the conversation archive view. The
// contacts board (each contact with the newest message exchanged and the unread count), the
// delivery receipt, and the confirmation that a received file was saved, after which the file is
// deleted from the server.
namespace QuaroNia.StandIn;

public static class DirectMessagesApi
{
    public static void Map(WebApplication app, Store s)
    {
        var ok = new { status = "ok" };

        app.MapGet("/v1/board", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var profiles = s.Accounts.Values.Where(a => a != me).OrderBy(a => a.Label, StringComparer.OrdinalIgnoreCase).Select(a =>
                {
                    var mine = s.Messages.Where(m => Store.Between(m, me.Id, a.Id) && !m.HiddenFor.Contains(me.Id)).ToList();
                    int read = s.Conv(me.Id, a.Id).LastRead.GetValueOrDefault(me.Id);
                    return new
                    {
                        id = a.Id, username = a.Username, display_name = a.Label, has_photo = a.Photo != null,
                        online = s.IsOnline(a), is_admin = s.IsAdmin(a),
                        last_message_id = mine.Select(m => m.Id).DefaultIfEmpty(0).Max(),
                        unread_count = mine.Count(m => m.SenderId == a.Id && m.Id > read && !m.Deleted),
                    };
                }).ToList();
                return Results.Json(new { profiles });
            }
        });

        // Delivery moves forward only, and only up to a message the caller actually received.
        app.MapPost("/v1/conversations/{peerId}/delivered", async (HttpContext c, string peerId) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var peer = s.Find(peerId);
                var conv = s.Conv(me.Id, peer.Id);
                int wanted = b.Int("last_id") ?? 0;
                int last = s.Messages.Where(m => m.SenderId == peer.Id && m.ReceiverId == me.Id && m.Id <= wanted)
                    .Select(m => m.Id).DefaultIfEmpty(0).Max();
                if (last > conv.LastDelivered.GetValueOrDefault(me.Id))
                {
                    conv.LastDelivered[me.Id] = last;
                    conv.Revision++;
                    s.Notify(["dm"], [], [peer.Id]);
                }
                return Results.Json(ok);
            }
        });

        // Only the receiver confirms; the stored file is deleted and the message shows it gone.
        app.MapPost("/v1/messages/{id:int}/file/delivered", (HttpContext c, int id) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var m = s.MyMessage(id, me);
                if (m.File == null || m.Deleted) throw new Fail(404, "A mensagem não tem arquivo.");
                if (m.ReceiverId != me.Id) throw new Fail(403, "Só quem recebeu o arquivo confirma o download.");
                if (m.File.Available)
                {
                    m.File.Available = false;
                    try { File.Delete(m.File.Path); } catch (IOException) { }
                    var conv = s.Conv(m.SenderId, m.ReceiverId);
                    conv.LastDelivered[me.Id] = Math.Max(m.Id, conv.LastDelivered.GetValueOrDefault(me.Id));
                    conv.Revision++;
                    s.Notify(["dm"], [], [m.SenderId, m.ReceiverId]);
                }
                return Results.Json(s.MessageView(m));
            }
        });
    }
}
