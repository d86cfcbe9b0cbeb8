// QuaroNia stand-in server: a small working replacement of the app's API (/v1/...) for tests and
// local runs, with every endpoint that src/ApiClient.cs calls and all state in memory (file bodies
// in a temporary folder). It listens only where the Urls setting or --urls tells it.
// Start it by hand with:  dotnet run --project stubs/server -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;
using QuaroNia.StandIn;

const long MaxFileBytes = 314572800; // 300 MB, the app's attachment limit
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 64 * 1024 * 1024); // JSON bodies; files raise it
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var s = new Store(app.Configuration);
app.Lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(s.FilesDir, true); } catch (IOException) { } });
var ok = new { status = "ok" };
var usernamePattern = new Regex("^[a-z0-9_.]{3,32}$");
// The username as typed, lower case and without one leading '@' (the sign-up dialog shows it as "@fulano").
string Username(string typed) { typed = typed.Trim().ToLowerInvariant(); return typed.StartsWith('@') ? typed[1..] : typed; }

// Errors become {"detail": ...}; a removed account also gets the X-QuaroNia-Removed header.
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (Exception ex) when (ex is Fail || ex is BadHttpRequestException)
    {
        var fail = ex as Fail ?? new Fail(((BadHttpRequestException)ex).StatusCode,
            ((BadHttpRequestException)ex).StatusCode == 413 ? "O arquivo deve ter até 300 MB." : "Requisição inválida.");
        if (ctx.Response.HasStarted) throw;
        ctx.Response.Clear();
        ctx.Response.StatusCode = fail.Status;
        if (fail.Removed != null) ctx.Response.Headers["X-QuaroNia-Removed"] = fail.Removed;
        await ctx.Response.WriteAsJsonAsync(new { detail = fail.Message });
    }
});

// A client older than Client:MinVersion gets 426, except on the version check and the update download.
app.Use(async (ctx, next) =>
{
    string sent = ctx.Request.Headers["X-QuaroNia-Client-Version"].ToString();
    if (!ctx.Request.Path.StartsWithSegments("/v1/client") && Version.TryParse(sent, out var client)
        && Version.TryParse(app.Configuration["Client:MinVersion"], out var min) && client < min)
        throw new Fail(426, "Esta versão do QuaroNia não é mais aceita. Atualize para a versão " + min + " ou mais nova.");
    await next();
});

// ---------------- accounts and sessions ----------------

app.MapPost("/v1/accounts", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string email = b.Required("email", "Informe o e-mail.").ToLowerInvariant();
    string username = Username(b.Required("username", "Informe o nome de usuário."));
    string password = b.Str("password") ?? "";
    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new Fail(400, "E-mail inválido.");
    if (!usernamePattern.IsMatch(username)) throw new Fail(400, "O nome de usuário deve ter de 3 a 32 letras minúsculas, números, ponto ou sublinhado.");
    if (password.Length < 8) throw new Fail(400, "A senha deve ter pelo menos 8 caracteres.");
    var salt = RandomNumberGenerator.GetBytes(16);
    var hash = Store.HashPassword(password, salt);
    lock (s.Gate)
    {
        if (s.Accounts.Values.Any(a => a.Email == email)) throw new Fail(409, "Este e-mail já está cadastrado.");
        if (s.Accounts.Values.Any(a => a.Username == username)) throw new Fail(409, "Este nome de usuário já está em uso.");
        var acc = new Account { Id = s.NextId().ToString(), Email = email, Username = username, Salt = salt, Hash = hash };
        s.Accounts[acc.Id] = acc;
        s.Notify(["contacts"], [], null);
        return Results.Json(s.Profile(acc));
    }
});

app.MapPost("/v1/auth/login", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string email = (b.Str("email") ?? "").Trim().ToLowerInvariant();
    lock (s.Gate)
    {
        var acc = s.Accounts.Values.FirstOrDefault(a => a.Email == email);
        if (acc == null || !Store.CheckPassword(b.Str("password") ?? "", acc.Salt, acc.Hash))
            throw new Fail(401, "E-mail ou senha incorretos.");
        if (acc.Banned) throw new Fail(401, "Sua conta foi banida do servidor por um administrador.", "ban");
        return Results.Json(s.Issue(acc, b.Bool("remember") == true));
    }
});

// Refresh rotates the refresh token; presenting an already rotated one ends that whole session family.
app.MapPost("/v1/auth/refresh", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string token = b.Str("refresh_token") ?? "";
    lock (s.Gate)
    {
        if (s.RotatedFamily.TryGetValue(token, out var family))
            foreach (var other in s.Sessions.Values.Where(x => x.Family == family).ToList()) s.Revoke(other);
        if (!s.Sessions.TryGetValue(token, out var old) || old.Expires <= DateTime.UtcNow)
            throw new Fail(401, "Sessão expirada. Entre novamente.");
        var acc = s.Find(old.AccountId);
        if (acc.Banned) throw new Fail(401, "Sua conta foi banida do servidor por um administrador.", "ban");
        s.Revoke(old);
        s.RotatedFamily[token] = old.Family;
        return Results.Json(s.Issue(acc, old.Remember, old.Family));
    }
});

app.MapPost("/v1/auth/logout", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        if (s.Sessions.TryGetValue(b.Str("refresh_token") ?? "", out var session)) s.Revoke(session);
        return Results.Json(ok);
    }
});

// No mail goes out from the stand-in: the reset code is kept and written to its log.
app.MapPost("/v1/auth/forgot-password", async (HttpContext c, ILogger<Store> log) =>
{
    var b = await Store.Body(c.Request);
    string email = (b.Str("email") ?? "").Trim().ToLowerInvariant();
    lock (s.Gate)
    {
        if (s.Accounts.Values.Any(a => a.Email == email))
        {
            s.ResetCodes[email] = Store.NewToken()[..8];
            log.LogWarning("Código de redefinição de senha para {Email}: {Code}", email, s.ResetCodes[email]);
        }
    }
    return Results.Json(new { message = "Se o e-mail estiver cadastrado, enviaremos as instruções para redefinir a senha." });
});

app.MapPost("/v1/auth/change-password", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        bool remember = s.SessionOf(c)?.Remember ?? false;
        if (!Store.CheckPassword(b.Str("current_password") ?? "", me.Salt, me.Hash)) throw new Fail(400, "A senha atual está incorreta.");
        string next = b.Str("new_password") ?? "";
        if (next.Length < 8) throw new Fail(400, "A senha deve ter pelo menos 8 caracteres.");
        me.Salt = RandomNumberGenerator.GetBytes(16);
        me.Hash = Store.HashPassword(next, me.Salt);
        s.RevokeAll(me, null);
        return Results.Json(s.Issue(me, remember));
    }
});

app.MapGet("/v1/me", (HttpContext c) => { lock (s.Gate) return Results.Json(s.Profile(s.Authenticate(c))); });

app.MapMethods("/v1/me", ["PATCH"], async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        if (b.Str("display_name") is string name)
            me.DisplayName = name.Trim().Length <= 60 ? name.Trim() : throw new Fail(400, "O nome de exibição deve ter até 60 caracteres.");
        if (b.Str("username") is string user)
        {
            user = Username(user);
            if (!usernamePattern.IsMatch(user)) throw new Fail(400, "O nome de usuário deve ter de 3 a 32 letras minúsculas, números, ponto ou sublinhado.");
            if (s.Accounts.Values.Any(a => a.Username == user && a != me)) throw new Fail(409, "Este nome de usuário já está em uso.");
            me.Username = user;
        }
        s.Notify(["contacts", "rooms"], [], null);
        return Results.Json(s.Profile(me));
    }
});

app.MapPut("/v1/me/photo", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string mime = b.Str("mime") ?? "";
    if (mime is not ("image/png" or "image/jpeg" or "image/gif" or "image/webp")) throw new Fail(400, "A foto deve ser PNG, JPEG, GIF ou WebP.");
    var photo = b.Base64("photo_base64", 5 * 1024 * 1024);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        me.Photo = photo;
        me.PhotoMime = mime;
        s.Notify(["contacts"], [], null);
        return Results.Json(s.Profile(me));
    }
});

app.MapGet("/v1/accounts/{id}/photo", (HttpContext c, string id) =>
{
    lock (s.Gate)
    {
        s.Authenticate(c);
        var a = s.Find(id);
        return a.Photo == null ? throw new Fail(404, "Esta conta não tem foto.") : Results.Bytes(a.Photo, a.PhotoMime);
    }
});

// ---------------- rooms ----------------

RoomAudio ReadAudio(System.Text.Json.Nodes.JsonObject? a)
{
    var audio = new RoomAudio();
    if (a == null) return audio;
    audio.SampleRate = a.Int("sample_rate") ?? audio.SampleRate;
    audio.Channels = a.Int("channels") ?? audio.Channels;
    audio.Application = a.Str("application") ?? audio.Application;
    audio.BitrateKbps = a.Int("bitrate_kbps") ?? audio.BitrateKbps;
    audio.Dtx = a.Bool("dtx") ?? audio.Dtx;
    audio.Fec = a.Bool("fec") ?? audio.Fec;
    if (audio.SampleRate is not (8000 or 12000 or 16000 or 24000 or 48000)) throw new Fail(400, "Taxa de amostragem inválida.");
    if (audio.Channels is not (1 or 2)) throw new Fail(400, "O áudio deve ser mono ou estéreo.");
    if (audio.Application is not ("voip" or "music")) throw new Fail(400, "O modo de áudio deve ser voz ou música.");
    if (audio.BitrateKbps is < 6 or > 510) throw new Fail(400, "A taxa de bits vai de 6 a 510 kbps.");
    return audio;
}

app.MapGet("/v1/rooms", (HttpContext c) =>
{
    lock (s.Gate) { s.Authenticate(c); return Results.Json(s.Rooms.Values.Select(s.RoomView).ToList()); }
});

app.MapPost("/v1/rooms", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string title = b.Required("title", "Informe o nome da sala.");
    if (title.Length > 80) throw new Fail(400, "O nome da sala deve ter até 80 caracteres.");
    var audio = ReadAudio(b["audio"] as System.Text.Json.Nodes.JsonObject);
    string? password = b.Str("password");
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = new Room { Id = s.NextId().ToString(), Title = title, OwnerId = me.Id, Audio = audio };
        if (!string.IsNullOrWhiteSpace(password))
        {
            room.PasswordSalt = RandomNumberGenerator.GetBytes(16);
            room.PasswordHash = Store.HashPassword(password, room.PasswordSalt);
        }
        s.Rooms[room.Id] = room;
        s.Notify(["rooms"], [], null);
        return Results.Json(s.RoomView(room));
    }
});

app.MapMethods("/v1/rooms/{id}", ["PATCH"], async (HttpContext c, string id) =>
{
    var b = await Store.Body(c.Request);
    string title = b.Required("title", "Informe o nome da sala.");
    if (title.Length > 80) throw new Fail(400, "O nome da sala deve ter até 80 caracteres.");
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.FindRoom(id);
        s.RequireOwner(room, me);
        string old = room.Title;
        room.Title = title;
        s.Event("room_renamed", me, room, old);
        s.Notify(["rooms"], [], null);
        return Results.Json(s.RoomView(room));
    }
});

app.MapDelete("/v1/rooms/{id}", (HttpContext c, string id) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.FindRoom(id);
        s.RequireOwner(room, me);
        foreach (var a in s.Participants(room)) a.RoomId = null;
        s.Rooms.Remove(id);
        s.RoomMessages.RemoveAll(m => m.RoomId == id);
        s.Clips.RemoveAll(x => x.Scope == "room" && x.TargetId == id);
        s.Event("room_deleted", me, room);
        s.Notify(["rooms"], [], null);
        return Results.Json(ok);
    }
});

app.MapPost("/v1/rooms/{id}/join", async (HttpContext c, string id) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.FindRoom(id);
        if (room.PasswordHash != null && !s.CanEnter(room, me) && !Store.CheckPassword(b.Str("password") ?? "", room.PasswordSalt!, room.PasswordHash))
            throw new Fail(403, "Senha da sala incorreta.");
        room.Allowed.Add(me.Id);
        return Results.Json(ok);
    }
});

app.MapPut("/v1/rooms/{id}/audio", async (HttpContext c, string id) =>
{
    var audio = ReadAudio(await Store.Body(c.Request));
    lock (s.Gate)
    {
        var room = s.FindRoom(id);
        s.RequireOwner(room, s.Authenticate(c));
        room.Audio = audio;
        s.Notify(["rooms"], [], null);
        return Results.Json(audio);
    }
});

app.MapPost("/v1/rooms/{id}/presence", (HttpContext c, string id) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.Enterable(id, me);
        me.Online = true;
        me.LastSeen = DateTime.UtcNow;
        s.SetRoom(me, room.Id);
        return Results.Json(ok);
    }
});

app.MapPost("/v1/rooms/leave", (HttpContext c) =>
{
    lock (s.Gate) { s.SetRoom(s.Authenticate(c), null); return Results.Json(ok); }
});

// ---------------- room messages and recordings ----------------

app.MapGet("/v1/room-messages/{roomId}", (HttpContext c, string roomId, int? after) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        s.Enterable(roomId, me);
        int cleared = ChatClearApi.RoomClearedUpTo(s, me.Id, roomId);
        return Results.Json(s.RoomMessages.Where(m => m.RoomId == roomId && m.Id > (after ?? 0) && m.Id > cleared).ToList());
    }
});

app.MapPost("/v1/room-messages", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string text = b.Required("text", "A mensagem está vazia.");
    if (text.Length > 4000) throw new Fail(400, "A mensagem deve ter até 4000 caracteres.");
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.Enterable(b.Str("room_id") ?? "", me);
        var m = new RoomMessage(s.NextId(), room.Id, me.Id, me.Label, text, Store.Now());
        s.RoomMessages.Add(m);
        s.Notify(["room"], [room.Id], null);
        return Results.Json(m);
    }
});

object ClipView(AudioClip x) => x.Scope == "room"
    ? new { id = x.Id, room_id = x.TargetId, sender_id = x.SenderId, codec = x.Codec, created_at = x.CreatedAt }
    : new { id = x.Id, sender_id = x.SenderId, receiver_id = x.TargetId, codec = x.Codec, created_at = x.CreatedAt };

string Mime(string codec) => codec.Contains('/') ? codec : codec.Contains("ogg") ? "audio/ogg" : "audio/webm";

app.MapGet("/v1/room-recordings/{roomId}", (HttpContext c, string roomId, int? after) =>
{
    lock (s.Gate)
    {
        s.Enterable(roomId, s.Authenticate(c));
        return Results.Json(s.Clips.Where(x => x.Scope == "room" && x.TargetId == roomId && x.Id > (after ?? 0)).Select(ClipView).ToList());
    }
});

app.MapPost("/v1/room-recordings", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    var audio = b.Base64("audio_base64", 25 * 1024 * 1024);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var room = s.Enterable(b.Str("room_id") ?? "", me);
        var clip = new AudioClip(s.NextId(), "room", me.Id, room.Id, b.Str("codec") ?? "webm", audio, Store.Now());
        s.Clips.Add(clip);
        s.Notify(["room"], [room.Id], null);
        return Results.Json(ClipView(clip));
    }
});

app.MapGet("/v1/room-recordings/{id:int}/content", (HttpContext c, int id) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var clip = s.Clips.FirstOrDefault(x => x.Id == id && x.Scope == "room") ?? throw new Fail(404, "Gravação não encontrada.");
        s.Enterable(clip.TargetId, me);
        return Results.Bytes(clip.Audio, Mime(clip.Codec));
    }
});

// ---------------- contacts, direct messages, voice notes, files, inbox ----------------

app.MapGet("/v1/contacts", (HttpContext c, string? query) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        string q = (query ?? "").Trim();
        return Results.Json(s.Accounts.Values.Where(a => a != me && (q.Length == 0
                || a.Username.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Email.Equals(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(a => a.Label, StringComparer.OrdinalIgnoreCase).Select(s.Profile).ToList());
    }
});

List<object> Thread(Account me, string peerId, Func<Message, bool> filter)
{
    var peer = s.Find(peerId);
    var list = s.Messages.Where(m => Store.Between(m, me.Id, peer.Id) && !m.HiddenFor.Contains(me.Id) && filter(m)).ToList();
    var conv = s.Conv(me.Id, peer.Id);
    int last = list.Where(m => m.ReceiverId == me.Id).Select(m => m.Id).DefaultIfEmpty(0).Max();
    if (last > conv.LastDelivered.GetValueOrDefault(me.Id))
    {
        conv.LastDelivered[me.Id] = last;
        conv.Revision++;
        s.Notify(["dm"], [], [peer.Id]);
    }
    return list.Select(s.MessageView).ToList();
}

app.MapGet("/v1/messages/{peerId}", (HttpContext c, string peerId) =>
{
    lock (s.Gate) return Results.Json(Thread(s.Authenticate(c), peerId, _ => true));
});

app.MapGet("/v1/messages/{peerId}/updates", (HttpContext c, string peerId, int? after) =>
{
    lock (s.Gate) return Results.Json(Thread(s.Authenticate(c), peerId, m => m.Id > (after ?? 0)));
});

app.MapGet("/v1/messages/{peerId}/search", (HttpContext c, string peerId, string? q) =>
{
    string query = (q ?? "").Trim();
    if (query.Length == 0) throw new Fail(400, "Digite o que procurar.");
    lock (s.Gate)
        return Results.Json(Thread(s.Authenticate(c), peerId, m => !m.Deleted && m.Text.Contains(query, StringComparison.OrdinalIgnoreCase)));
});

app.MapPost("/v1/messages", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    string text = b.Required("text", "A mensagem está vazia.");
    if (text.Length > 4000) throw new Fail(400, "A mensagem deve ter até 4000 caracteres.");
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var to = s.Find(b.Str("recipient_id"));
        return Results.Json(s.MessageView(s.Add(me, to, text, b.Int("reply_to_id"), null, null)));
    }
});

app.MapMethods("/v1/messages/{id:int}", ["PATCH"], async (HttpContext c, int id) =>
{
    var b = await Store.Body(c.Request);
    string text = b.Required("text", "A mensagem está vazia.");
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var m = s.MyMessage(id, me);
        if (m.SenderId != me.Id || m.Deleted || m.File != null) throw new Fail(403, "Só é possível editar as próprias mensagens de texto.");
        m.Text = text;
        m.Edited = true;
        s.Conv(m.SenderId, m.ReceiverId).Revision++;
        s.Notify(["dm"], [], [m.SenderId, m.ReceiverId]);
        return Results.Json(s.MessageView(m));
    }
});

app.MapDelete("/v1/messages/{id:int}", (HttpContext c, int id, bool? for_all) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var m = s.MyMessage(id, me);
        if (for_all == true)
        {
            if (m.SenderId != me.Id) throw new Fail(403, "Só quem enviou pode apagar a mensagem para todos.");
            m.Deleted = true;
            if (m.File != null && !s.Messages.Any(o => o != m && !o.Deleted && o.File == m.File)) m.File.Available = false;
        }
        else m.HiddenFor.Add(me.Id);
        s.Conv(m.SenderId, m.ReceiverId).Revision++;
        s.Notify(["dm"], [], [m.SenderId, m.ReceiverId]);
        return Results.Json(ok);
    }
});

app.MapPost("/v1/messages/forward", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var m = s.MyMessage(b.Int("message_id") ?? 0, me);
        if (m.Deleted) throw new Fail(409, "A mensagem foi apagada.");
        var to = s.Find(b.Str("recipient_id"));
        return Results.Json(s.MessageView(s.Add(me, to, m.Text, null, m.File, s.Find(m.SenderId).Label)));
    }
});

app.MapGet("/v1/conversations", (HttpContext c) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        return Results.Json(s.Messages.Where(m => (m.SenderId == me.Id || m.ReceiverId == me.Id) && !m.HiddenFor.Contains(me.Id))
            .GroupBy(m => m.SenderId == me.Id ? m.ReceiverId : m.SenderId)
            .Select(g =>
            {
                var last = g.Last();
                int read = s.Conv(me.Id, g.Key).LastRead.GetValueOrDefault(me.Id);
                return new { peer_id = g.Key, last_id = last.Id, last_text = last.Deleted ? "" : last.Text,
                    unread = g.Count(m => m.SenderId == g.Key && m.Id > read && !m.Deleted) };
            }).OrderByDescending(x => x.last_id).ToList());
    }
});

app.MapPost("/v1/conversations/{peerId}/read", async (HttpContext c, string peerId) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var conv = s.Conv(me.Id, s.Find(peerId).Id);
        int last = b.Int("last_id") ?? 0;
        if (last > conv.LastRead.GetValueOrDefault(me.Id))
        {
            conv.LastRead[me.Id] = last;
            conv.LastDelivered[me.Id] = Math.Max(last, conv.LastDelivered.GetValueOrDefault(me.Id));
            conv.Revision++;
            s.Notify(["dm"], [], [peerId]);
        }
        return Results.Json(ok);
    }
});

app.MapPost("/v1/conversations/{peerId}/typing", (HttpContext c, string peerId) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var conv = s.Conv(me.Id, s.Find(peerId).Id);
        conv.TypingUntil[me.Id] = DateTime.UtcNow.AddSeconds(6);
        conv.Revision++;
        s.Notify(["dm"], [], [peerId]);
        return Results.Json(ok);
    }
});

app.MapPost("/v1/conversations/{peerId}/pin", async (HttpContext c, string peerId) =>
{
    var b = await Store.Body(c.Request);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var conv = s.Conv(me.Id, s.Find(peerId).Id);
        int? id = b.Int("message_id");
        if (id.HasValue && !Store.Between(s.MyMessage(id.Value, me), me.Id, peerId)) throw new Fail(404, "Mensagem não encontrada.");
        conv.PinnedId = id;
        conv.Revision++;
        s.Notify(["dm"], [], [me.Id, peerId]);
        return Results.Json(ok);
    }
});

app.MapGet("/v1/conversations/{peerId}/state", (HttpContext c, string peerId) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var conv = s.Conv(me.Id, s.Find(peerId).Id);
        var pinned = conv.PinnedId.HasValue ? s.Messages.FirstOrDefault(m => m.Id == conv.PinnedId && !m.Deleted) : null;
        return Results.Json(new
        {
            typing = conv.TypingUntil.GetValueOrDefault(peerId) > DateTime.UtcNow,
            peer_last_read_id = conv.LastRead.GetValueOrDefault(peerId), peer_last_delivered_id = conv.LastDelivered.GetValueOrDefault(peerId),
            revision = conv.Revision, pinned = pinned == null ? null : s.MessageView(pinned),
        });
    }
});

app.MapGet("/v1/voice-notes/{peerId}", (HttpContext c, string peerId, int? after) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        s.Find(peerId);
        return Results.Json(s.Clips.Where(x => x.Scope == "dm" && x.Id > (after ?? 0)
            && ((x.SenderId == me.Id && x.TargetId == peerId) || (x.SenderId == peerId && x.TargetId == me.Id))).Select(ClipView).ToList());
    }
});

app.MapPost("/v1/voice-notes", async (HttpContext c) =>
{
    var b = await Store.Body(c.Request);
    var audio = b.Base64("audio_base64", 25 * 1024 * 1024);
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var to = s.Find(b.Str("recipient_id"));
        var clip = new AudioClip(s.NextId(), "dm", me.Id, to.Id, b.Str("codec") ?? "webm", audio, Store.Now());
        s.Clips.Add(clip);
        s.Notify(["dm"], [], [me.Id, to.Id]);
        return Results.Json(ClipView(clip));
    }
});

app.MapGet("/v1/voice-notes/{id:int}/content", (HttpContext c, int id) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var clip = s.Clips.FirstOrDefault(x => x.Id == id && x.Scope == "dm" && (x.SenderId == me.Id || x.TargetId == me.Id))
            ?? throw new Fail(404, "Mensagem de voz não encontrada.");
        return Results.Bytes(clip.Audio, Mime(clip.Codec));
    }
});

// The body is streamed to disk; more than 300 MB is refused with 413.
app.MapPost("/v1/files", async (HttpContext c, string? recipient_id, string? name, int? reply_to_id) =>
{
    Account me, to;
    lock (s.Gate) { me = s.Authenticate(c); to = s.Find(recipient_id); }
    string fileName = Path.GetFileName((name ?? "").Replace('\\', '/')).Trim();
    if (fileName.Length == 0) throw new Fail(400, "Informe o nome do arquivo.");
    if (c.Request.ContentLength > MaxFileBytes) throw new Fail(413, "O arquivo deve ter até 300 MB.");
    c.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = MaxFileBytes;
    var file = new StoredFile { Id = Store.NewToken()[..16], Name = fileName, Mime = c.Request.ContentType ?? "application/octet-stream" };
    file.Path = Path.Combine(s.FilesDir, file.Id);
    try { await using (var fs = File.Create(file.Path)) await c.Request.Body.CopyToAsync(fs); }
    catch { File.Delete(file.Path); throw; }
    file.Size = new FileInfo(file.Path).Length;
    lock (s.Gate)
    {
        s.Files[file.Id] = file;
        return Results.Json(s.MessageView(s.Add(me, to, "", reply_to_id, file, null)));
    }
});

app.MapGet("/v1/files/{id}", (HttpContext c, string id) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        bool mine = s.Messages.Any(m => m.File?.Id == id && !m.Deleted && (m.SenderId == me.Id || m.ReceiverId == me.Id));
        if (!mine || !s.Files.TryGetValue(id, out var f) || !f.Available) throw new Fail(404, "Arquivo não encontrado.");
        return Results.File(f.Path, f.Mime, f.Name);
    }
});

app.MapGet("/v1/inbox", (HttpContext c, int? after_message, int? after_note) =>
{
    lock (s.Gate)
    {
        var me = s.Authenticate(c);
        var mine = s.Messages.Where(m => m.ReceiverId == me.Id && !m.Deleted && !m.HiddenFor.Contains(me.Id)).ToList();
        var notes = s.Clips.Where(x => x.Scope == "dm" && x.TargetId == me.Id).ToList();
        int am = after_message ?? -1, an = after_note ?? -1;
        return Results.Json(new
        {
            last_message_id = mine.Select(m => m.Id).DefaultIfEmpty(0).Max(), last_note_id = notes.Select(x => x.Id).DefaultIfEmpty(0).Max(),
            messages = am < 0 ? [] : mine.Where(m => m.Id > am).Select(s.MessageView).ToList(),
            notes = an < 0 ? [] : notes.Where(x => x.Id > an).Select(x => (object)new { id = x.Id, sender_id = x.SenderId, created_at = x.CreatedAt }).ToList(),
        });
    }
});

LiveApi.Map(app, s);
MusicApi.Map(app, s);
CallRosterApi.Map(app, s);
DirectMessagesApi.Map(app, s);
SignInApi.Map(app, s);
ChatClearApi.Map(app, s);
MusicSourceApi.Map(app, s);
CallMediaApi.Map(app, s);
AdminApi.Map(app, s);
app.Run();
