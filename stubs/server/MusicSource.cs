// QuaroNia stand-in server: the music-source requests as the app's worker serves them. A client
// claims a request with a ticket (a two-minute lease), sends the audio as the "client-ready" event
// of the request, and then the room event that makes the waiting track playable.
namespace QuaroNia.StandIn;

public static class MusicSourceApi
{
    private sealed class Claim
    {
        public string AccountId = "";
        public DateTime Until;
        public string? SourceId;
    }

    private static readonly Dictionary<long, Claim> Claims = [];
    private static readonly TimeSpan Lease = TimeSpan.FromMinutes(2);

    private static bool Claimed(SourceRequest q) => Claims.TryGetValue(q.Id, out var c) && c.Until > DateTime.UtcNow;

    private static object RequestView(SourceRequest q, int slot) => new
    {
        id = q.Id, slot, kind = "audio", action = "download", capabilities = new[] { "download" }, quality = "audio",
        entry_id = q.EntryId, video_id = q.VideoId,
    };

    private static SourceRequest Find(Music m, long rid) => m.Requests.FirstOrDefault(q => q.Id == rid) ?? throw new Fail(404, "request_not_found");

    /// <summary>The caller's live claim on the request: another client's gives 409, an expired own one 410.</summary>
    private static Claim Mine(SourceRequest q, Account me)
    {
        if (!Claims.TryGetValue(q.Id, out var c) || c.AccountId != me.Id) throw new Fail(409, "request_claimed");
        return c.Until > DateTime.UtcNow ? c : throw new Fail(410, "request_expired");
    }

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/v1/rooms/{id}/music/source-requests", (HttpContext c, string id) =>
        {
            lock (s.Gate)
            {
                var r = s.Enterable(id, s.Authenticate(c));
                return Results.Json(new { requests = r.Music.Requests.Where(q => !Claimed(q)).Select(RequestView).ToList() });
            }
        });

        app.MapGet("/v1/rooms/{id}/music/source-requests/sync", (HttpContext c, string id) =>
        {
            lock (s.Gate)
            {
                var r = s.Enterable(id, s.Authenticate(c));
                var pending = r.Music.Requests.FirstOrDefault(q => !Claimed(q));
                return Results.Json(new { pending = pending == null ? null : RequestView(pending, 0), incomplete = r.Music.Requests.Any(Claimed) });
            }
        });

        app.MapPost("/v1/rooms/{id}/music/source-requests/{rid:long}/ticket", (HttpContext c, string id, long rid) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var q = Find(s.Enterable(id, me).Music, rid);
                if (Claims.TryGetValue(rid, out var held) && held.AccountId != me.Id && held.Until > DateTime.UtcNow)
                    throw new Fail(409, "request_claimed");
                Claims[rid] = new Claim { AccountId = me.Id, Until = DateTime.UtcNow + Lease };
                return Results.Json(new { id = q.Id, kind = "audio", action = "download", capabilities = new[] { "download" }, quality = "audio", source_url = q.VideoId });
            }
        });

        app.MapPut("/v1/rooms/{id}/music/source-requests/{rid:long}/client-ready", async (HttpContext c, string id, long rid, string? role, string? source_id) =>
        {
            string entryId;
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var q = Find(s.Enterable(id, me).Music, rid);
                Mine(q, me);
                if (role != "collector") throw new Fail(400, "Papel de envio desconhecido.");
                if (string.IsNullOrEmpty(source_id)) throw new Fail(400, "Informe a fonte.");
                entryId = q.EntryId;
            }
            string path = Path.Combine(s.FilesDir, "music-" + entryId);
            try { await using (var fs = File.Create(path)) await c.Request.Body.CopyToAsync(fs); }
            catch { File.Delete(path); throw; }
            if (new FileInfo(path).Length == 0) throw new Fail(400, "O áudio enviado está vazio.");
            lock (s.Gate)
            {
                var claim = Claims.TryGetValue(rid, out var held) ? held : throw new Fail(410, "request_expired");
                claim.SourceId = source_id;
                claim.Until = DateTime.UtcNow + Lease;
                return Results.Json(new { committed_at = DateTime.UtcNow.ToString("o") });
            }
        });

        app.MapPost("/v1/rooms/{id}/music/events", async (HttpContext c, string id) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var r = s.Enterable(id, me);
                var q = Find(r.Music, b.Int("request_id") ?? 0);
                var claim = Mine(q, me);
                if (claim.SourceId == null || claim.SourceId != b.Str("source_id")) throw new Fail(409, "source_not_ready");
                var track = r.Music.Current?.EntryId == q.EntryId ? r.Music.Current : r.Music.Queue.FirstOrDefault(t => t.EntryId == q.EntryId);
                if (track != null) track.SourceReady = true;
                r.Music.Requests.Remove(q);
                Claims.Remove(q.Id);
                r.Music.Revision++;
                s.Notify(["music"], [r.Id], null);
                return Results.Json(new { status = "ok" });
            }
        });
    }
}
