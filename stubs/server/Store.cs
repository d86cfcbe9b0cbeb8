// QuaroNia stand-in server: the in-memory state (accounts, sessions, rooms, messages, calls,
// push-to-talk floors, events and the change feed of /v1/stream) and the helpers the endpoints share.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuaroNia.StandIn;

/// <summary>An error answer: the status, the "detail" text and, for removed accounts, the
/// X-QuaroNia-Removed kind.</summary>
public sealed class Fail(int status, string detail, string? removed = null) : Exception(detail)
{
    public int Status { get; } = status;
    public string? Removed { get; } = removed;
}

public sealed class Account
{
    public string Id = "", Email = "", Username = "";
    public string? DisplayName;
    public byte[] Salt = [], Hash = [];
    public byte[]? Photo;
    public string? PhotoMime;
    public bool Banned, Online;
    public DateTime LastSeen;
    public string? RoomId;
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName!;
}

public sealed class Session
{
    public string Id = "", AccountId = "", Family = "";
    public bool Remember;
    public DateTime Expires;
}

public sealed record AccessToken(string AccountId, string SessionId, DateTime Expires);

public sealed class RoomAudio
{
    public int SampleRate { get; set; } = 48000;
    public int Channels { get; set; } = 1;
    public string Application { get; set; } = "voip";
    public int BitrateKbps { get; set; } = 128;
    public bool Dtx { get; set; }
    public bool Fec { get; set; } = true;
}

public sealed class Room
{
    public string Id = "", Title = "", OwnerId = "";
    public byte[]? PasswordSalt, PasswordHash;
    public RoomAudio Audio = new();
    public HashSet<string> Allowed = [];
    public Music Music = new();
}

public sealed record RoomMessage(int Id, string RoomId, string SenderId, string SenderName, string Text, string CreatedAt);

public sealed record AudioClip(int Id, string Scope, string SenderId, string TargetId, string Codec, byte[] Audio, string CreatedAt);

public sealed class StoredFile
{
    public string Id = "", Name = "", Mime = "", Path = "";
    public long Size;
    public bool Available = true;
}

public sealed class Message
{
    public int Id;
    public string SenderId = "", ReceiverId = "", Text = "", CreatedAt = "";
    public bool Edited, Deleted;
    public int? ReplyToId;
    public string? ReplyPreview, ForwardedFrom;
    public StoredFile? File;
    public HashSet<string> HiddenFor = [];
}

public sealed class Conversation
{
    public Dictionary<string, int> LastRead = [], LastDelivered = [];
    public Dictionary<string, DateTime> TypingUntil = [];
    public int? PinnedId;
    public int Revision;
}

public sealed class Call
{
    public string Id = "", CallerId = "", CalleeId = "", State = "ringing", CreatedAt = "";
    public bool Video, Group;
    public HashSet<string> Members = [], Invited = [], Declined = [];
    public string Room => "call-" + Id;
}

public sealed class PttChannel
{
    public string Key = "", VoiceRoom = "";
    public string[] Members = [];
    public string? GrantId, HolderId;
    public DateTime GrantExpires;
    public List<(string AccountId, DateTime Expires)> Queue = [];
}

/// <summary>One server event; To says who may see it (null for everyone).</summary>
public sealed record ServerEvent(int Id, string Kind, string? AccountId, string? Label, string? RoomId, string? RoomTitle,
    string? Detail, string? Text, string CreatedAt, [property: JsonIgnore] string[]? To = null);

/// <summary>One entry of the change feed: the topics, the rooms they concern and who may see
/// them (null for everyone).</summary>
public sealed record Change(long V, string[] Topics, string[] Rooms, HashSet<string>? To);

public sealed class Store
{
    public readonly object Gate = new();
    public readonly IConfiguration Config;
    public readonly string Boot = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    public readonly string FilesDir;
    public readonly Dictionary<string, Account> Accounts = [];
    public readonly Dictionary<string, Session> Sessions = [];
    public readonly HashSet<string> RotatedRefresh = [];
    public readonly Dictionary<string, string> RotatedFamily = [];
    public readonly Dictionary<string, AccessToken> Tokens = [];
    public readonly Dictionary<string, string> RemovedTokens = [];
    public readonly Dictionary<string, string> ResetCodes = [];
    public readonly List<(string Email, string Label, string BannedBy, string BannedAt)> Bans = [];
    public readonly Dictionary<string, Room> Rooms = [];
    public readonly List<RoomMessage> RoomMessages = [];
    public readonly List<AudioClip> Clips = [];
    public readonly List<Message> Messages = [];
    public readonly Dictionary<string, Conversation> Conversations = [];
    public readonly Dictionary<string, StoredFile> Files = [];
    public readonly Dictionary<string, Call> Calls = [];
    public readonly Dictionary<string, PttChannel> Ptt = [];
    public readonly List<ServerEvent> Events = [];
    public readonly List<Change> Changes = [];
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _seq;
    public long Version;

    public Store(IConfiguration config)
    {
        Config = config;
        string dir = config["Storage:Dir"] ?? "";
        FilesDir = Path.Combine(dir.Length > 0 ? dir : Path.GetTempPath(), "quaronia-stand-in-" + Boot);
        Directory.CreateDirectory(FilesDir);
    }

    public int NextId() => ++_seq;
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    public int Setting(string key, int fallback) => int.TryParse(Config[key], out int v) ? v : fallback;

    public static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 20000, HashAlgorithmName.SHA256, 32);

    public static bool CheckPassword(string password, byte[] salt, byte[] hash) =>
        CryptographicOperations.FixedTimeEquals(HashPassword(password, salt), hash);

    public bool IsAdmin(Account a) =>
        (Config.GetSection("Admin:Emails").Get<string[]>() ?? []).Any(e => string.Equals(e.Trim(), a.Email, StringComparison.OrdinalIgnoreCase));

    public bool IsOnline(Account a) =>
        a.Online && DateTime.UtcNow - a.LastSeen < TimeSpan.FromSeconds(Setting("Presence:TimeoutSeconds", 90));

    public string? RoomOf(Account a) =>
        a.RoomId != null && Rooms.ContainsKey(a.RoomId) && IsOnline(a) ? a.RoomId : null;

    public object Profile(Account a) => new
    {
        id = a.Id, username = a.Username, display_name = a.Label, has_photo = a.Photo != null,
        online = IsOnline(a), is_admin = IsAdmin(a),
    };

    public Account Find(string? id) =>
        id != null && Accounts.TryGetValue(id, out var a) ? a : throw new Fail(404, "Conta não encontrada.");

    // ---------------- sessions ----------------

    /// <summary>Issues an access token and a refresh token for a session of the account.</summary>
    public object Issue(Account a, bool remember, string? family = null)
    {
        var s = new Session
        {
            Id = NewToken(), AccountId = a.Id, Remember = remember, Family = family ?? NewToken(),
            Expires = DateTime.UtcNow + (remember ? TimeSpan.FromDays(Setting("Auth:RememberDays", 30))
                                                  : TimeSpan.FromHours(Setting("Auth:RefreshHours", 12))),
        };
        Sessions[s.Id] = s;
        int seconds = Setting("Auth:AccessTokenSeconds", 900);
        string access = NewToken();
        Tokens[access] = new AccessToken(a.Id, s.Id, DateTime.UtcNow.AddSeconds(seconds));
        return new { access_token = access, refresh_token = s.Id, token_type = "bearer", expires_in = seconds };
    }

    /// <summary>Ends a session and the access tokens issued with it.</summary>
    public void Revoke(Session s)
    {
        Sessions.Remove(s.Id);
        foreach (var t in Tokens.Where(t => t.Value.SessionId == s.Id).Select(t => t.Key).ToList()) Tokens.Remove(t);
    }

    /// <summary>Ends every session of the account; with a kind, its access tokens answer 401 with
    /// that X-QuaroNia-Removed kind from now on.</summary>
    public void RevokeAll(Account a, string? removedKind)
    {
        foreach (var s in Sessions.Values.Where(s => s.AccountId == a.Id).ToList()) Sessions.Remove(s.Id);
        foreach (var t in Tokens.Where(t => t.Value.AccountId == a.Id).Select(t => t.Key).ToList())
        {
            Tokens.Remove(t);
            if (removedKind != null) RemovedTokens[t] = removedKind;
        }
    }

    /// <summary>The account behind the request's bearer token, or a 401.</summary>
    public Account Authenticate(HttpContext ctx)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
        if (RemovedTokens.TryGetValue(token, out var kind))
            throw new Fail(401, kind == "ban" ? "Sua conta foi banida do servidor por um administrador."
                                              : "Você foi desconectado do servidor por um administrador.", kind);
        if (!Tokens.TryGetValue(token, out var t) || t.Expires <= DateTime.UtcNow || !Accounts.TryGetValue(t.AccountId, out var a))
            throw new Fail(401, "Sessão expirada ou inválida. Entre novamente.");
        if (a.Banned) throw new Fail(401, "Sua conta foi banida do servidor por um administrador.", "ban");
        return a;
    }

    public Session? SessionOf(HttpContext ctx)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        return auth.Length > 7 && Tokens.TryGetValue(auth[7..].Trim(), out var t) && Sessions.TryGetValue(t.SessionId, out var s) ? s : null;
    }

    // ---------------- rooms ----------------

    public Room FindRoom(string id) => Rooms.TryGetValue(id, out var r) ? r : throw new Fail(404, "Sala não encontrada.");

    public bool CanEnter(Room r, Account a) =>
        r.PasswordHash == null || r.OwnerId == a.Id || r.Allowed.Contains(a.Id) || IsAdmin(a);

    public Room Enterable(string id, Account a)
    {
        var r = FindRoom(id);
        return CanEnter(r, a) ? r : throw new Fail(403, "not_participant");
    }

    public void RequireOwner(Room r, Account a)
    {
        if (r.OwnerId != a.Id && !IsAdmin(a)) throw new Fail(403, "Somente quem criou a sala ou um administrador pode fazer isso.");
    }

    public List<Account> Participants(Room r) => Accounts.Values.Where(a => RoomOf(a) == r.Id).ToList();

    public object RoomView(Room r)
    {
        var people = Participants(r);
        return new
        {
            id = r.Id, title = r.Title, owner_id = r.OwnerId, participant_count = people.Count,
            participants = people.Select(p => p.Label).ToList(), participant_ids = people.Select(p => p.Id).ToList(),
            temporary = false, has_password = r.PasswordHash != null, audio = r.Audio,
        };
    }

    /// <summary>Moves the account's room presence, with the join and leave events.</summary>
    public void SetRoom(Account a, string? roomId)
    {
        string? old = RoomOf(a);
        a.RoomId = roomId;
        if (old == roomId) return;
        if (old != null) Event("room_leave", a, Rooms[old]);
        if (roomId != null) Event("room_join", a, Rooms[roomId]);
        Notify(["rooms"], [], null);
    }

    // ---------------- direct messages ----------------

    public static string PairKey(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + ":" + b : b + ":" + a;

    public Conversation Conv(string a, string b)
    {
        string key = PairKey(a, b);
        if (!Conversations.TryGetValue(key, out var c)) Conversations[key] = c = new Conversation();
        return c;
    }

    public object MessageView(Message m)
    {
        var c = Conv(m.SenderId, m.ReceiverId);
        string status = c.LastRead.GetValueOrDefault(m.ReceiverId) >= m.Id ? "read"
            : c.LastDelivered.GetValueOrDefault(m.ReceiverId) >= m.Id ? "delivered" : "queued";
        var f = m.File;
        return new
        {
            id = m.Id, sender_id = m.SenderId, receiver_id = m.ReceiverId, text = m.Deleted ? "" : m.Text,
            created_at = m.CreatedAt, edited = m.Edited, deleted = m.Deleted, reply_to_id = m.ReplyToId,
            reply_preview = m.ReplyPreview, forwarded_from = m.ForwardedFrom, status,
            read_id = c.LastRead.GetValueOrDefault(m.ReceiverId), delivered_id = c.LastDelivered.GetValueOrDefault(m.ReceiverId),
            file = f == null || m.Deleted ? null : new { id = f.Id, name = f.Name, mime = f.Mime, size = f.Size, available = f.Available },
        };
    }

    public Message Add(Account from, Account to, string text, int? replyTo, StoredFile? file, string? forwardedFrom)
    {
        Message? reply = replyTo.HasValue ? Messages.FirstOrDefault(x => x.Id == replyTo && Between(x, from.Id, to.Id)) : null;
        if (replyTo.HasValue && reply == null) throw new Fail(404, "A mensagem respondida não existe nesta conversa.");
        var m = new Message
        {
            Id = NextId(), SenderId = from.Id, ReceiverId = to.Id, Text = text, CreatedAt = Now(), ReplyToId = replyTo,
            ReplyPreview = reply == null ? null : reply.Text.Length > 80 ? reply.Text[..80] : reply.Text,
            File = file, ForwardedFrom = forwardedFrom,
        };
        Messages.Add(m);
        Conv(from.Id, to.Id).Revision++;
        Notify(["dm"], [], [from.Id, to.Id]);
        return m;
    }

    public static bool Between(Message m, string a, string b) =>
        (m.SenderId == a && m.ReceiverId == b) || (m.SenderId == b && m.ReceiverId == a);

    public Message MyMessage(int id, Account me) =>
        Messages.FirstOrDefault(m => m.Id == id && (m.SenderId == me.Id || m.ReceiverId == me.Id) && !m.HiddenFor.Contains(me.Id))
        ?? throw new Fail(404, "Mensagem não encontrada.");

    // ---------------- events and the change feed ----------------

    public void Event(string kind, Account? who, Room? room = null, string? detail = null, string? text = null, string[]? to = null)
    {
        Events.Add(new ServerEvent(NextId(), kind, who?.Id, who?.Label, room?.Id, room?.Title, detail, text, Now(), to));
        if (Events.Count > 500) Events.RemoveAt(0);
        Notify(["events"], room == null ? [] : [room.Id], to);
    }

    /// <summary>Records a change for /v1/stream and wakes the waiting long polls.</summary>
    public void Notify(string[] topics, string[] rooms, string[]? to)
    {
        Changes.Add(new Change(++Version, topics, rooms, to == null ? null : [.. to]));
        if (Changes.Count > 1000) Changes.RemoveAt(0);
        var done = _changed;
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        done.TrySetResult();
    }

    public Task Changed => _changed.Task;

    // ---------------- request bodies ----------------

    public static async Task<JsonObject> Body(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body, Encoding.UTF8);
        string text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return [];
        try { return JsonNode.Parse(text) as JsonObject ?? throw new Fail(400, "Corpo JSON inválido."); }
        catch (System.Text.Json.JsonException) { throw new Fail(400, "Corpo JSON inválido."); }
    }
}

public static class Json
{
    public static string? Str(this JsonObject b, string key) =>
        b[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    public static int? Int(this JsonObject b, string key) =>
        b[key] is JsonValue v && v.TryGetValue(out int i) ? i : b[key] is JsonValue w && w.TryGetValue(out long l) ? (int)l : null;

    public static bool? Bool(this JsonObject b, string key) =>
        b[key] is JsonValue v && v.TryGetValue(out bool x) ? x : null;

    public static string Required(this JsonObject b, string key, string message) =>
        string.IsNullOrWhiteSpace(b.Str(key)) ? throw new Fail(400, message) : b.Str(key)!.Trim();

    public static byte[] Base64(this JsonObject b, string key, int maxBytes)
    {
        try
        {
            byte[] data = Convert.FromBase64String(b.Str(key) ?? "");
            if (data.Length == 0) throw new Fail(400, "O áudio ou a imagem está vazio.");
            return data.Length <= maxBytes ? data : throw new Fail(413, "O conteúdo enviado é grande demais.");
        }
        catch (FormatException) { throw new Fail(400, "Conteúdo base64 inválido."); }
    }
}
