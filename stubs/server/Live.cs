// QuaroNia stand-in server: the live parts of the API. Voice tokens for the LiveKit media server
// (a JWT signed with the key and secret of the LiveKit settings), calls, the push-to-talk floor,
// presence, server events, the /v1/stream long poll, admin tools and the client update.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuaroNia.StandIn;

public static class LiveApi
{
    private static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>The voice connection for a media room: the LiveKit URL and an HS256 access token.</summary>
    public static object Voice(Store s, Account a, string room, bool canPublish = true)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var claims = new Dictionary<string, object>
        {
            ["iss"] = s.Config["LiveKit:ApiKey"] ?? "", ["sub"] = a.Id, ["name"] = a.Label, ["nbf"] = now - 10, ["exp"] = now + 6 * 3600,
            ["video"] = new Dictionary<string, object> { ["room"] = room, ["roomJoin"] = true, ["canPublish"] = canPublish, ["canSubscribe"] = true },
        };
        string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        byte[] sig = HMACSHA256.HashData(Encoding.UTF8.GetBytes(s.Config["LiveKit:ApiSecret"] ?? ""), Encoding.ASCII.GetBytes(head));
        return new { url = s.Config["LiveKit:Url"], token = head + "." + B64(sig), room };
    }

    // ---------------- calls ----------------

    private static bool Involved(Call k, string id) => k.CallerId == id || k.CalleeId == id || k.Members.Contains(id) || k.Invited.Contains(id);

    /// <summary>The call as one account sees it: an invitation rings for the invited person, and a call
    /// that goes on without them reads as declined for one who declined it and as ended for one who left.</summary>
    internal static object CallView(Call k, string viewer) => new
    {
        id = k.Id, caller_id = k.CallerId, callee_id = k.Invited.Contains(viewer) ? viewer : k.CalleeId,
        state = k.State != "accepted" || k.Members.Contains(viewer) ? k.State
            : k.Invited.Contains(viewer) ? "ringing" : k.Declined.Contains(viewer) ? "declined" : "ended",
        created_at = k.CreatedAt, room = k.Room, member_count = k.Members.Count, group = k.Group, video = k.Video,
    };

    /// <summary>Who is in the call besides the account: the members, the invited and the callee of a ringing call.</summary>
    private static string[] Others(Call k, string id) =>
        [.. k.Members.Concat(k.Invited).Concat(k.State == "ringing" ? [k.CalleeId] : []).Where(x => x != id).Distinct()];

    /// <summary>In a call: a member, or the callee while it rings (a callee who left is free).</summary>
    private static bool Busy(Store s, string id) => s.Calls.Values.Any(k => (k.State is "ringing" or "accepted") && (k.Members.Contains(id) || k.State == "ringing" && k.CalleeId == id));

    internal static void CallChanged(Store s, Call k) =>
        s.Notify(["calls"], [], [.. k.Members.Concat(k.Invited).Append(k.CallerId).Append(k.CalleeId)]);

    // ---------------- push to talk ----------------

    private static PttChannel Channel(Store s, Account me, string scope, string targetId)
    {
        string key;
        string[] members;
        if (scope == "dm")
        {
            var peer = s.Find(targetId);
            if (peer == me) throw new Fail(400, "Escolha outro contato.");
            key = "dm:" + Store.PairKey(me.Id, peer.Id);
            members = [me.Id, peer.Id];
        }
        else if (scope == "room")
        {
            var room = s.Enterable(targetId, me);
            key = "room:" + room.Id;
            members = [];
        }
        else throw new Fail(400, "Escopo de PTT inválido.");
        if (!s.Ptt.TryGetValue(key, out var ch)) s.Ptt[key] = ch = new PttChannel { Key = key, VoiceRoom = "ptt-" + key.Replace(':', '-'), Members = members };
        Expire(s, ch);
        return ch;
    }

    /// <summary>Drops a lapsed grant and lapsed queue places, and hands the floor to the next in line.</summary>
    private static void Expire(Store s, PttChannel ch)
    {
        var now = DateTime.UtcNow;
        ch.Queue.RemoveAll(q => q.Expires <= now);
        if (ch.HolderId != null && ch.GrantExpires <= now) { ch.HolderId = ch.GrantId = null; }
        if (ch.HolderId == null && ch.Queue.Count > 0)
        {
            Grant(s, ch, ch.Queue[0].AccountId);
            ch.Queue.RemoveAt(0);
            s.Notify(["ptt"], [], ch.Members.Length > 0 ? ch.Members : null);
        }
    }

    private static void Grant(Store s, PttChannel ch, string accountId)
    {
        ch.HolderId = accountId;
        ch.GrantId = Store.NewToken()[..16];
        ch.GrantExpires = DateTime.UtcNow.AddSeconds(s.Setting("Ptt:GrantSeconds", 15));
    }

    private static PttChannel ChannelByKey(Store s, string? key)
    {
        if (key == null || !s.Ptt.TryGetValue(key, out var ch)) throw new Fail(404, "Canal de PTT não encontrado.");
        Expire(s, ch);
        return ch;
    }

    private static object PttStatus(Store s, PttChannel ch, Account me)
    {
        bool mine = ch.HolderId == me.Id;
        int pos = ch.Queue.FindIndex(q => q.AccountId == me.Id) + 1;
        return new
        {
            channel_key = ch.Key, livekit_room = ch.VoiceRoom, active = ch.HolderId != null, is_mine = mine,
            grant_id = mine ? ch.GrantId : null, holder_id = ch.HolderId,
            holder_name = ch.HolderId == null ? null : s.Find(ch.HolderId).Label, queue_length = ch.Queue.Count, queue_position = pos,
            voice = ch.HolderId == null ? null : Voice(s, me, ch.VoiceRoom, mine),
        };
    }

    // ---------------- client update ----------------

    private static (string Path, string Sha, long Size)? UpdateFile(Store s)
    {
        string file = s.Config["Client:UpdateFile"] ?? "";
        if (file.Length == 0 || !File.Exists(file)) return null;
        using var fs = File.OpenRead(file);
        return (file, Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(), fs.Length);
    }

    public static void Map(WebApplication app, Store s)
    {
        var ok = new { status = "ok" };

        app.MapPost("/v1/voice/token", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            string id = b.Required("room_id", "Informe a sala.");
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                if (s.Rooms.ContainsKey(id)) return Results.Json(Voice(s, me, "room-" + s.Enterable(id, me).Id));
                var call = s.Calls.Values.FirstOrDefault(k => k.Room == id);
                if (call != null)
                    return call.Members.Contains(me.Id) && call.State == "accepted" ? Results.Json(Voice(s, me, call.Room)) : throw new Fail(403, "not_participant");
                var ch = s.Ptt.Values.FirstOrDefault(p => p.VoiceRoom == id);
                if (ch != null)
                    return ch.Members.Length == 0 || ch.Members.Contains(me.Id) ? Results.Json(Voice(s, me, ch.VoiceRoom, ch.HolderId == me.Id)) : throw new Fail(403, "not_participant");
                if (s.Accounts.ContainsKey(id))
                {
                    var direct = Channel(s, me, "dm", id);
                    return Results.Json(Voice(s, me, direct.VoiceRoom, direct.HolderId == me.Id));
                }
                throw new Fail(404, "Sala de voz não encontrada.");
            }
        });

        app.MapGet("/v1/calls", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                return Results.Json(s.Calls.Values.Where(k => Involved(k, me.Id)).OrderByDescending(k => int.Parse(k.Id)).Take(20).Select(k => CallView(k, me.Id)).ToList());
            }
        });

        app.MapPost("/v1/calls", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var peer = s.Find(b.Str("recipient_id"));
                if (peer == me) throw new Fail(400, "Não é possível ligar para si mesmo.");
                if (Busy(s, me.Id)) throw new Fail(409, "Você já está em uma chamada.");
                if (Busy(s, peer.Id)) throw new Fail(409, peer.Label + " está em outra chamada.");
                var k = new Call { Id = s.NextId().ToString(), CallerId = me.Id, CalleeId = peer.Id, CreatedAt = Store.Now(), Video = b.Bool("video") == true };
                k.Members.Add(me.Id);
                s.Calls[k.Id] = k;
                CallChanged(s, k);
                return Results.Json(CallView(k, me.Id));
            }
        });

        app.MapPost("/v1/calls/{id}/action", async (HttpContext c, string id) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                if (!s.Calls.TryGetValue(id, out var k) || !Involved(k, me.Id)) throw new Fail(404, "Chamada não encontrada.");
                string action = b.Str("action") ?? "";
                bool invited = k.Invited.Contains(me.Id);
                var others = Others(k, me.Id);
                string? kind = action is "end" or "cancel" ? "dm.end" : "dm." + action; // what the others are told
                switch (action)
                {
                    case "accept" when invited: k.Invited.Remove(me.Id); k.Members.Add(me.Id); break;
                    case "decline" when invited: k.Invited.Remove(me.Id); k.Declined.Add(me.Id); break;
                    case "accept" or "decline":
                        if (k.CalleeId != me.Id || k.State != "ringing") throw new Fail(409, "Esta chamada não está tocando para você.");
                        k.State = action == "accept" ? "accepted" : "declined";
                        // The callee picking up a ringing call answers it; an invitee accepts.
                        if (action == "accept") { k.Members.Add(me.Id); kind = "dm.answer"; }
                        break;
                    case "end" or "cancel":
                        if (k.State is not ("ringing" or "accepted")) { kind = null; break; }
                        // An invitee who was never in the call leaves nothing to end.
                        if (!k.Members.Remove(me.Id) && k.State == "accepted") { kind = null; break; }
                        if (k.State == "ringing" || k.Members.Count < 2) { k.State = "ended"; k.Invited.Clear(); }
                        break;
                    default: throw new Fail(400, "Ação de chamada desconhecida.");
                }
                if (kind != null) s.Event(kind, me, null, k.Id, null, others);
                CallChanged(s, k);
                return Results.Json(CallView(k, me.Id));
            }
        });

        app.MapPost("/v1/calls/{id}/invite", async (HttpContext c, string id) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                if (!s.Calls.TryGetValue(id, out var k) || !k.Members.Contains(me.Id)) throw new Fail(404, "Chamada não encontrada.");
                if (k.State != "accepted") throw new Fail(409, "A chamada ainda não foi atendida.");
                var peer = s.Find(b.Str("recipient_id"));
                if (k.Members.Contains(peer.Id)) throw new Fail(409, peer.Label + " já está na chamada.");
                if (Busy(s, peer.Id)) throw new Fail(409, peer.Label + " está em outra chamada.");
                k.Invited.Add(peer.Id);
                k.Declined.Remove(peer.Id);
                k.Group = true;
                CallChanged(s, k);
                return Results.Json(CallView(k, me.Id));
            }
        });

        app.MapPost("/v1/ptt/acquire", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var ch = Channel(s, me, b.Str("scope") ?? "", b.Str("target_id") ?? "");
                if (ch.HolderId == null || ch.HolderId == me.Id)
                {
                    Grant(s, ch, me.Id);
                    ch.Queue.RemoveAll(q => q.AccountId == me.Id);
                    s.Notify(["ptt"], [], ch.Members.Length > 0 ? ch.Members : null);
                    return Results.Json(new
                    {
                        status = "granted", channel_key = ch.Key, livekit_room = ch.VoiceRoom, grant_id = ch.GrantId, holder_id = me.Id,
                        holder_name = me.Label, expires_in_sec = s.Setting("Ptt:GrantSeconds", 15), queue_position = 0,
                        voice = Voice(s, me, ch.VoiceRoom), message = (string?)null,
                    });
                }
                int pos = ch.Queue.FindIndex(q => q.AccountId == me.Id);
                var place = (me.Id, DateTime.UtcNow.AddSeconds(s.Setting("Ptt:GrantSeconds", 15)));
                if (pos < 0) { ch.Queue.Add(place); pos = ch.Queue.Count - 1; } else ch.Queue[pos] = place;
                string holder = s.Find(ch.HolderId).Label;
                return Results.Json(new
                {
                    status = "queued", channel_key = ch.Key, livekit_room = ch.VoiceRoom, grant_id = (string?)null, holder_id = ch.HolderId,
                    holder_name = holder, expires_in_sec = 0, queue_position = pos + 1, voice = (object?)null,
                    message = "Aguarde sua vez. " + holder + " está falando.",
                });
            }
        });

        app.MapPost("/v1/ptt/renew", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var ch = ChannelByKey(s, b.Str("channel_key"));
                int seconds = s.Setting("Ptt:GrantSeconds", 15);
                int pos = ch.Queue.FindIndex(q => q.AccountId == me.Id);
                if (ch.HolderId == me.Id && (b.Str("grant_id") ?? ch.GrantId) == ch.GrantId)
                    ch.GrantExpires = DateTime.UtcNow.AddSeconds(seconds);
                else if (pos >= 0) ch.Queue[pos] = (me.Id, DateTime.UtcNow.AddSeconds(seconds));
                else throw new Fail(409, "Sua vez de falar terminou.");
                return Results.Json(new { status = "renewed", expires_in_sec = seconds });
            }
        });

        app.MapPost("/v1/ptt/release", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var ch = ChannelByKey(s, b.Str("channel_key"));
                ch.Queue.RemoveAll(q => q.AccountId == me.Id);
                if (ch.HolderId == me.Id && (b.Str("grant_id") ?? ch.GrantId) == ch.GrantId)
                {
                    ch.HolderId = ch.GrantId = null;
                    Expire(s, ch);
                }
                s.Notify(["ptt"], [], ch.Members.Length > 0 ? ch.Members : null);
                return Results.Json(new { status = "released" });
            }
        });

        app.MapGet("/v1/ptt/status", (HttpContext c, string? scope, string? target_id) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                return Results.Json(PttStatus(s, Channel(s, me, scope ?? "", target_id ?? ""), me));
            }
        });

        app.MapGet("/v1/ptt/incoming", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                foreach (var ch in s.Ptt.Values.Where(p => p.Members.Contains(me.Id)).ToList())
                {
                    Expire(s, ch);
                    if (ch.HolderId == null || ch.HolderId == me.Id) continue;
                    var from = s.Find(ch.HolderId);
                    return Results.Json(new { active = true, channel_key = ch.Key, livekit_room = ch.VoiceRoom, from_id = from.Id, from_name = from.Label, grant_id = ch.GrantId, voice = Voice(s, me, ch.VoiceRoom, false) });
                }
                return Results.Json(new { active = false });
            }
        });

        // ---------------- presence, events, stream ----------------

        app.MapPost("/v1/presence/heartbeat", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                bool was = s.IsOnline(me);
                me.Online = true;
                me.LastSeen = DateTime.UtcNow;
                if (!was) { s.Event("server_join", me); s.Notify(["contacts"], [], null); }
                return Results.Json(ok);
            }
        });

        app.MapPost("/v1/presence/offline", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                s.SetRoom(me, null);
                if (s.IsOnline(me)) { me.Online = false; s.Event("server_leave", me); s.Notify(["contacts"], [], null); }
                return Results.Json(ok);
            }
        });

        app.MapGet("/v1/events", (HttpContext c, int? after) =>
        {
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                int last = s.Events.Count > 0 ? s.Events[^1].Id : 0;
                return Results.Json(new { last_id = last, events = after.HasValue ? s.Events.Where(e => e.Id > after && (e.To == null || e.To.Contains(me.Id))).ToList() : [] });
            }
        });

        // Waits until a change this account may see is newer than "after"; another boot answers "all" at once.
        app.MapGet("/v1/stream", async (HttpContext c, long? after, string? boot) =>
        {
            var until = DateTime.UtcNow.AddSeconds(s.Setting("Stream:WaitSeconds", 25));
            while (true)
            {
                Task changed;
                lock (s.Gate)
                {
                    var me = s.Authenticate(c);
                    if (boot != s.Boot || after is not long since || since > s.Version)
                        return Results.Json(new { boot = s.Boot, v = s.Version, topics = new[] { "all" }, rooms = Array.Empty<string>() });
                    var seen = s.Changes.Where(x => x.V > since && (x.To == null || x.To.Contains(me.Id))).ToList();
                    if (seen.Count > 0 || DateTime.UtcNow >= until)
                        return Results.Json(new { boot = s.Boot, v = s.Version, topics = seen.SelectMany(x => x.Topics).Distinct().ToList(), rooms = seen.SelectMany(x => x.Rooms).Distinct().ToList() });
                    changed = s.Changed;
                }
                var left = until - DateTime.UtcNow;
                if (left > TimeSpan.Zero) await Task.WhenAny(changed, Task.Delay(left, c.RequestAborted));
                if (c.RequestAborted.IsCancellationRequested) return Results.Empty;
            }
        });

        // ---------------- admin (Admin:Emails lists the admins) ----------------

        Account Admin(HttpContext c)
        {
            var me = s.Authenticate(c);
            return s.IsAdmin(me) ? me : throw new Fail(403, "Somente administradores podem fazer isso.");
        }

        Account Target(System.Text.Json.Nodes.JsonObject b)
        {
            string? id = b.Str("account_id"), email = b.Str("email")?.Trim().ToLowerInvariant();
            return !string.IsNullOrWhiteSpace(id) ? s.Find(id)
                : s.Accounts.Values.FirstOrDefault(a => a.Email == email) ?? throw new Fail(404, "Conta não encontrada.");
        }

        void Remove(Account admin, Account target, string kind)
        {
            if (target == admin) throw new Fail(400, "Você não pode remover a própria conta.");
            s.SetRoom(target, null);
            target.Online = false;
            s.RevokeAll(target, kind);
            if (kind == "ban")
            {
                target.Banned = true;
                s.Bans.RemoveAll(x => x.Email == target.Email);
                s.Bans.Add((target.Email, target.Label, admin.Label, Store.Now()));
            }
            s.Event(kind == "ban" ? "banned" : "kicked", target);
            s.Event("server_leave", target);
        }

        app.MapPost("/v1/admin/kick", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate) { var admin = Admin(c); Remove(admin, Target(b), "kick"); return Results.Json(ok); }
        });

        app.MapPost("/v1/admin/ban", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate) { var admin = Admin(c); Remove(admin, Target(b), "ban"); return Results.Json(ok); }
        });

        app.MapPost("/v1/admin/unban", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                Admin(c);
                string email = (b.Str("email") ?? "").Trim().ToLowerInvariant();
                if (s.Bans.RemoveAll(x => x.Email == email) == 0) throw new Fail(404, "Este e-mail não está banido.");
                foreach (var a in s.Accounts.Values.Where(a => a.Email == email)) a.Banned = false;
                return Results.Json(ok);
            }
        });

        app.MapGet("/v1/admin/bans", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                Admin(c);
                return Results.Json(s.Bans.Select(x => new { email = x.Email, label = x.Label, banned_by = x.BannedBy, banned_at = x.BannedAt }).ToList());
            }
        });

        app.MapGet("/v1/admin/online", (HttpContext c) =>
        {
            lock (s.Gate)
            {
                Admin(c);
                return Results.Json(s.Accounts.Values.Where(s.IsOnline).Select(a =>
                {
                    string? room = s.RoomOf(a);
                    return new { account_id = a.Id, label = a.Label, email = a.Email, room_id = room, room_title = room == null ? null : s.Rooms[room].Title };
                }).ToList());
            }
        });

        app.MapPost("/v1/admin/move", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                Admin(c);
                var target = Target(b);
                var room = s.FindRoom(b.Str("room_id") ?? "");
                if (!s.IsOnline(target)) throw new Fail(409, target.Label + " não está conectado.");
                room.Allowed.Add(target.Id);
                s.SetRoom(target, room.Id);
                s.Event("moved", target, room);
                return Results.Json(ok);
            }
        });

        app.MapPost("/v1/admin/announce", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            string text = b.Required("text", "O anúncio está vazio.");
            lock (s.Gate) { s.Event("announcement", Admin(c), null, null, text); return Results.Json(ok); }
        });

        // ---------------- client version and update ----------------

        app.MapGet("/v1/client/version", () =>
        {
            var file = UpdateFile(s);
            string? name = file == null ? null : Path.GetFileName(file.Value.Path);
            return Results.Json(new
            {
                server_version = typeof(LiveApi).Assembly.GetName().Version?.ToString(3), latest_version = s.Config["Client:LatestVersion"],
                min_version = s.Config["Client:MinVersion"], download_path = name == null ? null : "/v1/client/download/" + Uri.EscapeDataString(name),
                file = name, sha256 = file?.Sha, size = file?.Size ?? 0, notes = s.Config["Client:Notes"],
                args = s.Config["Client:InstallerArgs"],
            });
        });

        app.MapGet("/v1/client/download/{name}", (string name) =>
        {
            var file = UpdateFile(s);
            return file != null && Path.GetFileName(file.Value.Path) == name
                ? Results.File(file.Value.Path, "application/octet-stream", name) : throw new Fail(404, "Atualização não encontrada.");
        });
    }
}
