// QuaroNia stand-in server: the camera and the recording of the caller's current call. The
// recording reaches the person who started the call (or the other member, when that is the
// sender) as a voice note.
namespace QuaroNia.StandIn;

public static class CallMediaApi
{
    /// <summary>The newest accepted call the account is a member of.</summary>
    private static Call Current(Store s, Account me) =>
        s.Calls.Values.Where(k => k.State == "accepted" && k.Members.Contains(me.Id)).OrderByDescending(k => int.Parse(k.Id)).FirstOrDefault()
        ?? throw new Fail(404, "Você não está em uma chamada.");

    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/v1/calls/current/camera", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var k = Current(s, me);
                if (b.Bool("enabled") != false) k.Video = true;
                LiveApi.CallChanged(s, k);
                return Results.Json(LiveApi.CallView(k, me.Id));
            }
        });

        app.MapPost("/v1/calls/current/recording", async (HttpContext c) =>
        {
            var b = await Store.Body(c.Request);
            var audio = b.Base64("audio_base64", 25 * 1024 * 1024);
            lock (s.Gate)
            {
                var me = s.Authenticate(c);
                var k = Current(s, me);
                string to = k.CallerId != me.Id ? k.CallerId : k.Members.Concat([k.CalleeId]).First(m => m != me.Id);
                string mime = b.Str("codec") ?? "audio/webm";
                var clip = new AudioClip(s.NextId(), "dm", me.Id, to, mime.Contains("ogg") ? "ogg" : "webm", audio, Store.Now());
                s.Clips.Add(clip);
                s.Notify(["dm"], [], [me.Id, to]);
                return Results.Json(new { status = "ok", id = clip.Id, recipient_id = to, duration_sec = b.Int("duration_sec") ?? 0 });
            }
        });
    }
}
