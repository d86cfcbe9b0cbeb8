// QuaroNia stand-in server: room music. Each room keeps a player state (current track, queue,
// history, pause, radio, volume) changed by commands checked against its revision. Tracks come
// from the music library folder (setting Music:LibraryDir; a subfolder is a playlist) or from a
// link, whose audio a client in the room supplies through the music-source requests.
using System.Text.Json.Nodes;

namespace QuaroNia.StandIn;

public sealed class Track
{
    public string EntryId = "", VideoId = "", Title = "";
    public string? PlaylistId, RequestedBy;
    public bool NeedsSource, SourceReady;
}

public sealed record SourceRequest(long Id, string EntryId, string VideoId);

public sealed class Music
{
    public long Revision;
    public Track? Current;
    public List<Track> Queue = [], History = [];
    public bool Paused, Radio;
    public int Volume = 100;
    public string? Error;
    public List<SourceRequest> Requests = [];
}

public static class MusicApi
{
    private static readonly string[] AudioExtensions = [".mp3", ".ogg", ".opus", ".m4a", ".wav", ".flac", ".webm"];

    /// <summary>Library tracks as (video id, title, playlist id) from the files under Music:LibraryDir.</summary>
    private static List<(string VideoId, string Title, string? PlaylistId)> Library(Store s)
    {
        string dir = s.Config["Music:LibraryDir"] ?? "";
        if (dir.Length == 0 || !Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
            .OrderBy(p => p, StringComparer.Ordinal)
            .Select(p => ("lib:" + p, Path.GetFileNameWithoutExtension(p), p.Contains('/') ? "lib:" + p[..p.IndexOf('/')] : null))
            .ToList();
    }

    /// <summary>The video id of a link: its "v" query value, or else the whole link, which the client's downloader fetches.</summary>
    private static string? LinkId(string q)
    {
        if (!Uri.TryCreate(q, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return null;
        foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            if (pair.StartsWith("v=", StringComparison.Ordinal) && pair.Length > 2) return Uri.UnescapeDataString(pair[2..]);
        return uri.AbsolutePath.Trim('/').Length > 0 ? uri.AbsoluteUri : null;
    }

    private static object TrackView(Store s, Track t) => new
    {
        entry_id = t.EntryId, video_id = t.VideoId, playlist_id = t.PlaylistId, title = t.Title,
        requested_by = t.RequestedBy != null && s.Accounts.TryGetValue(t.RequestedBy, out var by) ? s.Profile(by) : null,
    };

    private static bool CanControl(Store s, Room r, Account me) => s.RoomOf(me) == r.Id || r.OwnerId == me.Id || s.IsAdmin(me);

    private static object View(Store s, Room r, Account me)
    {
        var m = r.Music;
        return new
        {
            configured = s.Config["Music:Enabled"] != "false", revision = m.Revision,
            current = m.Current == null ? null : TrackView(s, m.Current), queue = m.Queue.Select(t => TrackView(s, t)).ToList(),
            queue_count = m.Queue.Count, paused = m.Paused, loading = m.Current is { NeedsSource: true, SourceReady: false },
            radio = m.Radio, volume = m.Volume, playback_error = m.Error, can_control = CanControl(s, r, me),
            can_previous = m.History.Count > 0, can_next = m.Queue.Count > 0 || (m.Radio && Library(s).Count > 0),
        };
    }

    /// <summary>Makes the track current; a track from a link then waits for a client's audio.</summary>
    private static void Start(Store s, Music m, Track? t)
    {
        m.Current = t;
        m.Paused = false;
        if (t is { NeedsSource: true, SourceReady: false } && !m.Requests.Any(q => q.EntryId == t.EntryId))
            m.Requests.Add(new SourceRequest(s.NextId(), t.EntryId, t.VideoId));
    }

    private static void Advance(Store s, Music m)
    {
        if (m.Current != null) m.History.Add(m.Current);
        if (m.Queue.Count > 0) { var next = m.Queue[0]; m.Queue.RemoveAt(0); Start(s, m, next); return; }
        var lib = Library(s).Where(l => l.VideoId != m.Current?.VideoId).ToList();
        Start(s, m, m.Radio && lib.Count > 0 ? NewTrack(s, lib[Random.Shared.Next(lib.Count)].VideoId, null) : null);
    }

    private static Track NewTrack(Store s, string videoId, string? playlistId)
    {
        var lib = Library(s).FirstOrDefault(l => l.VideoId == videoId);
        return new Track
        {
            EntryId = "e" + s.NextId(), VideoId = videoId, PlaylistId = playlistId,
            Title = lib.VideoId != null ? lib.Title : "Link " + videoId, NeedsSource = lib.VideoId == null,
        };
    }

    private static List<Track> Resolve(Store s, JsonObject b)
    {
        string? playlist = b.Str("playlist_id"), video = b.Str("video_id");
        if (!string.IsNullOrEmpty(playlist))
        {
            var items = Library(s).Where(l => l.PlaylistId == playlist).Select(l => NewTrack(s, l.VideoId, playlist)).ToList();
            return items.Count > 0 ? items : throw new Fail(404, "Playlist não encontrada.");
        }
        if (string.IsNullOrEmpty(video)) throw new Fail(400, "Escolha uma faixa.");
        var t = NewTrack(s, video, null);
        if (t.NeedsSource && b.Bool("prefer_client_source") != true)
            throw new Fail(422, "O servidor não tem o áudio desta faixa e nenhum participante pode fornecê-lo.");
        return [t];
    }

    private static void Apply(Store s, Music m, string action, JsonObject b)
    {
        switch (action)
        {
            case "enqueue": m.Queue.AddRange(Resolve(s, b)); if (m.Current == null) Advance(s, m); break;
            case "play_next": m.Queue.InsertRange(0, Resolve(s, b)); if (m.Current == null) Advance(s, m); break;
            case "play_now":
            case "play_radio":
                var tracks = Resolve(s, b);
                if (m.Current != null) m.History.Add(m.Current);
                m.Queue.InsertRange(0, tracks.Skip(1));
                Start(s, m, tracks[0]);
                if (action == "play_radio") m.Radio = true;
                break;
            case "previous":
                if (m.History.Count == 0) throw new Fail(409, "Não há faixa anterior.");
                if (m.Current != null) m.Queue.Insert(0, m.Current);
                var prev = m.History[^1]; m.History.RemoveAt(m.History.Count - 1);
                Start(s, m, prev);
                break;
            case "pause":
            case "resume":
                if (m.Current == null) throw new Fail(409, "Nada está tocando na sala.");
                m.Paused = action == "pause";
                break;
            case "skip": Advance(s, m); break;
            case "stop": m.Current = null; m.Queue.Clear(); m.Requests.Clear(); m.Paused = m.Radio = false; break;
            case "radio": m.Radio = b.Bool("enabled") ?? !m.Radio; break;
            case "volume":
                int v = b.Int("volume") ?? -1;
                m.Volume = v is >= 0 and <= 100 ? v : throw new Fail(400, "O volume vai de 0 a 100.");
                break;
            default: throw new Fail(400, "Ação de música desconhecida.");
        }
    }

    private static void Changed(Store s, Room r)
    {
        r.Music.Revision++;
        s.Notify(["music"], [r.Id], null);
    }

    private static Track FindEntry(Music m, string entryId) =>
        (m.Current?.EntryId == entryId ? m.Current : m.Queue.FirstOrDefault(t => t.EntryId == entryId))
        ?? throw new Fail(404, "request_not_found");

    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/v1/rooms/{id}/music", (HttpContext c, string id) =>
        {
            lock (s.Gate) { var me = s.Authenticate(c); return Results.Json(View(s, s.Enterable(id, me), me)); }
        });

        app.MapGet("/v1/rooms/{id}/music/search", (HttpContext c, string id, string? q, string? mode) =>
        {
            lock (s.Gate)
            {
                s.Enterable(id, s.Authenticate(c));
                string query = (q ?? "").Trim();
                if (query.Length == 0) throw new Fail(400, "Digite o que procurar.");
                var lib = Library(s);
                if (mode == "playlist")
                    return Results.Json(lib.Where(l => l.PlaylistId != null && l.PlaylistId.Contains(query, StringComparison.OrdinalIgnoreCase))
                        .Select(l => l.PlaylistId).Distinct().Take(20)
                        .Select(p => new { entry_id = (string?)null, video_id = (string?)null, playlist_id = p, title = p![4..] }).ToList());
                string? link = LinkId(query);
                var found = link != null ? [(link, lib.FirstOrDefault(l => l.VideoId == link).Title ?? "Link " + link, (string?)null)]
                    : lib.Where(l => l.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || l.VideoId.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(20).ToList();
                return Results.Json(found.Select(l => new { entry_id = (string?)null, video_id = l.Item1, playlist_id = (string?)null, title = l.Item2 }).ToList());
            }
        });

        app.MapPost("/v1/rooms/{id}/music", async (HttpContext c, string id) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var r = s.Enterable(id, me);
                if (!CanControl(s, r, me)) throw new Fail(403, "Entre na sala para controlar a música.");
                string action = b.Required("action", "Informe a ação.");
                if (action != "enqueue" && b["revision"] != null && b.Int("revision") != r.Music.Revision)
                    throw new Fail(409, "A música da sala mudou. Confira o estado atual e tente de novo.");
                var before = r.Music.Queue.Append(r.Music.Current).Concat(r.Music.History).ToHashSet();
                Apply(s, r.Music, action, b);
                if (action is "enqueue" or "play_next" or "play_now" or "play_radio")
                    foreach (var t in r.Music.Queue.Append(r.Music.Current).Where(t => t != null && !before.Contains(t))) t!.RequestedBy = me.Id;
                r.Music.Error = null;
                Changed(s, r);
                return Results.Json(View(s, r, me));
            }
        });

        app.MapGet("/v1/rooms/{id}/music/source", (HttpContext c, string id) =>
        {
            lock (s.Gate)
            {
                var r = s.Enterable(id, s.Authenticate(c));
                var q = r.Music.Requests.FirstOrDefault();
                return q == null ? Results.Text("", "application/json")
                    : Results.Json(new { id = q.Id, slot = 0, kind = "audio", action = "download", capabilities = new[] { "download" }, quality = "audio", entry_id = q.EntryId, video_id = q.VideoId });
            }
        });

        app.MapPut("/v1/rooms/{id}/music/source/{entryId}", async (HttpContext c, string id, string entryId) =>
        {
            Track t;
            lock (s.Gate) { t = FindEntry(s.Enterable(id, s.Authenticate(c)).Music, entryId); }
            string path = Path.Combine(s.FilesDir, "music-" + entryId);
            try { await using (var fs = File.Create(path)) await c.Request.Body.CopyToAsync(fs); }
            catch { File.Delete(path); throw; }
            if (new FileInfo(path).Length == 0) throw new Fail(400, "O áudio enviado está vazio.");
            lock (s.Gate)
            {
                var r = s.FindRoom(id);
                t.SourceReady = true;
                r.Music.Requests.RemoveAll(q => q.EntryId == entryId);
                Changed(s, r);
                return Results.Json(new { status = "ok" });
            }
        });

        app.MapPost("/v1/rooms/{id}/music/source/{entryId}/failed", (HttpContext c, string id, string entryId) =>
        {
            lock (s.Gate)
            {
                var r = s.Enterable(id, s.Authenticate(c));
                var m = r.Music;
                var t = FindEntry(m, entryId);
                m.Requests.RemoveAll(q => q.EntryId == entryId);
                if (m.Current == t) { m.Current = null; Advance(s, m); } else m.Queue.Remove(t);
                m.Error = "Não foi possível obter o áudio de " + t.Title + ".";
                Changed(s, r);
                return Results.Json(new { status = "ok" });
            }
        });
    }
}
