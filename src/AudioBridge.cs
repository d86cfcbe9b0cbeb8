/*
 * Runs the app's audio features inside a WebView2 page and talks to it through JSON messages.
 * EnsureReadyAsync creates the browser environment once, maps the local audio folder to a virtual
 * host, loads index.html and waits for the page's ready message. CallAsync then posts each command
 * with a fresh numeric id and parks a TaskCompletionSource in _pending until OnWebMessageReceived
 * sees the done reply with that id. Other messages from the page become .NET events.
 * ResetBridgeState runs on startup failure, on a startup timeout or when the browser process dies;
 * it fails every waiter and clears the ready state, so the next call starts over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class AudioBridge
    {
        private readonly WebView2 _webView;
        private readonly string _audioDir;
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// Calls awaiting a reply, keyed by the id sent in the message. An entry leaves when its
        /// reply arrives, on timeout, on a send failure or on reset, and every access is made under
        /// lock(_pending).
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> _pending;
        /// <summary>
        /// Completed by the page's ready message and faulted by a failed navigation or a reset. It
        /// stays set after success, but IsReady short-circuits later waits.
        /// </summary>
        private TaskCompletionSource<bool> _readyTcs;
        private bool _initStarted;
        /// <summary>
        /// Last id handed out. Interlocked.Increment makes the first id 1 and keeps ids distinct
        /// across concurrent callers.
        /// </summary>
        private int _nextId;

        public string DetectedCodec { get; private set; }
        public bool IsReady { get; private set; }
        public bool LiveKitAvailable { get; private set; }
        /// <summary>
        /// Name of the last startup or failure step reached. It is built into the startup error and
        /// timeout messages so they say where things stopped.
        /// </summary>
        public string LastStage { get; private set; }

        public event Action<List<ParticipantDto>> RosterChanged;
        public event Action<bool> MicChanged;
        public event Action<int> MicLevelChanged;
        public event Action<RecordedNoteArgs> NoteRecorded;
        public event Action<string> RecordingFailed;
        public event Action<string, string> SoundReceived;
        public event Action<int> VideoCountChanged;
        public event Action Disconnected;
        public event Action Reconnecting;
        public event Action<bool> Reconnected;
        public event Action PlaybackEnded;
        public event Action<string> CodecDetected;

        public AudioBridge(WebView2 webView, string audioDir)
        {
            _webView = webView;
            _audioDir = audioDir;
            _json = new JavaScriptSerializer();
            // JavaScriptSerializer applies this limit both when serializing and when
            // deserializing: 32 × 1024 × 1024 = 33,554,432 characters. Base64 audio in recordings,
            // effects and playback messages has to fit under it.
            _json.MaxJsonLength = 32 * 1024 * 1024;
            _pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
            // Default shown until a ready message carries a codec field.
            DetectedCodec = "Opus (WebM)";
        }

        /// <summary>
        /// Fails every call still waiting for a reply, so their callers stop at once instead of
        /// waiting out the 15 s timeout. It also clears _initStarted and _readyTcs, so the next
        /// EnsureReadyAsync loads the audio page again.
        /// </summary>
        private void ResetBridgeState()
        {
            IsReady = false;
            LiveKitAvailable = false;
            _initStarted = false;
            // Callers awaiting startup fail at once too, instead of waiting out the timeout.
            _readyTcs?.TrySetException(new InvalidOperationException("Ponte de áudio reiniciada."));
            _readyTcs = null;

            lock (_pending)
            {
                foreach (var kv in _pending)
                    kv.Value.TrySetException(new InvalidOperationException("Ponte de áudio reiniciada."));
                _pending.Clear();
            }
        }

        public async Task EnsureReadyAsync()
        {
            // Fast path once the page has reported ready.
            if (IsReady) return;
            // A non-null _readyTcs means a startup is already under way or finished. A second
            // caller awaits the same task instead of loading the page again.
            var readyTcs = _readyTcs;
            if (readyTcs == null)
            {
                readyTcs = new TaskCompletionSource<bool>();
                _readyTcs = readyTcs;
                if (!_initStarted)
                {
                    _initStarted = true;
                    try
                    {
                        LastStage = "VerificacaoAudioDir";
                        if (!Directory.Exists(_audioDir) || !File.Exists(Path.Combine(_audioDir, "index.html")))
                            throw new DirectoryNotFoundException("Pasta audio ou index.html ausente em: " + _audioDir);

                        // The browser's user data folder sits under UserPrefs.DataDir and is
                        // created on first use.
                        string userData = Path.Combine(UserPrefs.DataDir, "WebView2Data");
                        if (!Directory.Exists(userData)) Directory.CreateDirectory(userData);

                        // One renderer process, no GPU, no extensions, sync or background
                        // networking, and a 96 MB JavaScript heap. Autoplay is allowed without a
                        // user gesture, so the page can play sound without a click.
                        const string browserArgs = "--renderer-process-limit=1 --disable-gpu --disable-gpu-compositing " +
                            "--disable-extensions --disable-background-networking --disable-sync " +
                            "--autoplay-policy=no-user-gesture-required --js-flags=--max-old-space-size=96";

                        // A control that already started keeps its environment, handlers and
                        // folder mapping and takes no new environment: a retry only loads the
                        // page again.
                        if (_webView.CoreWebView2 == null)
                        {
                            LastStage = "CoreWebView2Environment";
                            var envOptions = new CoreWebView2EnvironmentOptions(browserArgs);
                            // A null browser folder makes WebView2 use the installed runtime.
                            var env = await CoreWebView2Environment.CreateAsync(null, userData, envOptions);

                            LastStage = "EnsureCoreWebView2Async";
                            await _webView.EnsureCoreWebView2Async(env);
                            var core = _webView.CoreWebView2;
                            core.Settings.AreDevToolsEnabled = false;
                            core.Settings.AreDefaultContextMenusEnabled = false;
                            core.Settings.IsStatusBarEnabled = false;
                            core.Settings.IsZoomControlEnabled = false;

                            // Microphone and camera requests from the page are granted with no
                            // prompt. Any other permission kind is left at its default state.
                            core.PermissionRequested += (s, e) =>
                            {
                                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                                    || e.PermissionKind == CoreWebView2PermissionKind.Camera)
                                    e.State = CoreWebView2PermissionState.Allow;
                            };

                            // A failed navigation only matters before ready: it faults the startup
                            // task, so EnsureReadyAsync throws at once instead of waiting 15 s.
                            // Failures after ready are ignored here.
                            core.NavigationCompleted += (s, e) =>
                            {
                                if (!e.IsSuccess && !IsReady)
                                {
                                    LastStage = "NavigationCompleted";
                                    _readyTcs?.TrySetException(new InvalidOperationException(
                                        "Falha ao carregar página interna de áudio (" + e.WebErrorStatus + ")."));
                                }
                            };

                            core.ProcessFailed += (s, e) =>
                            {
                                // When the browser process dies, all pending calls fail and the bridge
                                // is marked not ready. The next call then loads the page again.
                                LastStage = "ProcessFailed:" + e.ProcessFailedKind;
                                ResetBridgeState();
                                Disconnected?.Invoke();
                            };

                            // All replies and page events come in through OnWebMessageReceived.
                            core.WebMessageReceived += OnWebMessageReceived;

                            LastStage = "VirtualHostMapping";
                            // The page and the files it references are read from _audioDir through
                            // an https address on this virtual host.
                            core.SetVirtualHostNameToFolderMapping("audio.quaronia.local", _audioDir, CoreWebView2HostResourceAccessKind.Allow);
                        }

                        LastStage = "NavigateIndexHtml";
                        // Navigate returns before the page has loaded. Success is signalled only
                        // by the page's ready message, picked up in OnWebMessageReceived.
                        _webView.CoreWebView2.Navigate("https://audio.quaronia.local/index.html");
                    }
                    catch (Exception ex)
                    {
                        // The reset also faults _readyTcs. The exception is rethrown with the
                        // stage name, e.g. "Falha WebView2 na etapa EnsureCoreWebView2Async: …",
                        // so the wait below is never reached.
                        ResetBridgeState();
                        throw new InvalidOperationException("Falha WebView2 na etapa " + LastStage + ": " + ex.Message, ex);
                    }
                }
            }

            // Every caller, first or not, waits here for at most 15 s.
            var t = readyTcs.Task;
            var done = await Task.WhenAny(t, Task.Delay(15000));
            if (done != t)
            {
                // On timeout the state is reset, so pending calls fail and the next call runs the
                // full startup again.
                ResetBridgeState();
                throw new TimeoutException("Tempo esgotado (15s) aguardando inicialização do módulo de áudio WebView2 na etapa " + LastStage + ".");
            }
            // Rethrows the stored exception if the task faulted, e.g. from a failed navigation or
            // a reset by a process failure.
            await t;
        }

        /// <summary>
        /// Dispatches each JSON message from the page by its event field. ready completes startup
        /// and done completes the pending call with the same id. The rest become .NET events, with
        /// defaults for missing fields. Any exception while parsing or inside a subscriber is
        /// swallowed, so that message is simply dropped.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = _json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                if (msg == null || !msg.ContainsKey("event")) return;
                string evt = Convert.ToString(msg["event"]);

                if (evt == "ready")
                {
                    if (msg.ContainsKey("codec") && msg["codec"] != null)
                    {
                        DetectedCodec = Convert.ToString(msg["codec"]);
                        CodecDetected?.Invoke(DetectedCodec);
                    }
                    // A page that loaded without its LiveKit script still counts as ready;
                    // CallAsync then refuses only join.
                    LiveKitAvailable = msg.ContainsKey("livekitLoaded") && Convert.ToBoolean(msg["livekitLoaded"]);
                    IsReady = true;
                    LastStage = LiveKitAvailable ? "Ready" : "ReadyWithoutLiveKit";
                    // Runs after IsReady is set, so callers woken by this task already see the
                    // bridge as ready.
                    if (_readyTcs != null) _readyTcs.TrySetResult(true);
                }
                else if (evt == "done")
                {
                    // A missing or null id maps to -1, which no call uses because ids start at 1,
                    // so that reply completes nothing.
                    int id = msg.ContainsKey("id") && msg["id"] != null ? Convert.ToInt32(msg["id"]) : -1;
                    TaskCompletionSource<Dictionary<string, object>> tcs;
                    lock (_pending)
                    {
                        // The entry is removed under the lock and completed outside it. A reply
                        // whose call already timed out or was reset finds no entry and is dropped.
                        if (_pending.TryGetValue(id, out tcs)) _pending.Remove(id);
                    }
                    if (tcs != null) tcs.TrySetResult(msg);
                }
                else if (evt == "roster")
                {
                    var list = new List<ParticipantDto>();
                    // If participants is not an array, the roster is empty. Entries that are not
                    // objects are skipped, and RosterChanged still fires with the list, even when
                    // it is empty.
                    var arr = msg.ContainsKey("participants") ? msg["participants"] as object[] : null;
                    if (arr != null)
                    {
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var d = arr[i] as Dictionary<string, object>;
                            if (d == null) continue;
                            list.Add(new ParticipantDto
                            {
                                id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : "",
                                name = d.ContainsKey("name") ? Convert.ToString(d["name"]) : "",
                                speaking = d.ContainsKey("speaking") && Convert.ToBoolean(d["speaking"])
                            });
                        }
                    }
                    RosterChanged?.Invoke(list);
                }
                else if (evt == "mic")
                {
                    bool on = msg.ContainsKey("mic") && Convert.ToBoolean(msg["mic"]);
                    MicChanged?.Invoke(on);
                }
                else if (evt == "micLevel")
                {
                    int pct = msg.ContainsKey("pct") ? Convert.ToInt32(msg["pct"]) : 0;
                    MicLevelChanged?.Invoke(pct);
                }
                else if (evt == "noteRecorded")
                {
                    // Missing fields fall back to a WebM/Opus mime type, 1 second, 0 bytes and
                    // empty audio.
                    var args = new RecordedNoteArgs
                    {
                        Mime = msg.ContainsKey("mime") ? Convert.ToString(msg["mime"]) : "audio/webm;codecs=opus",
                        AudioBase64 = msg.ContainsKey("audio") ? Convert.ToString(msg["audio"]) : "",
                        DurationSec = msg.ContainsKey("durationSec") ? Convert.ToInt32(msg["durationSec"]) : 1,
                        SizeBytes = msg.ContainsKey("sizeBytes") ? Convert.ToInt64(msg["sizeBytes"]) : 0
                    };
                    NoteRecorded?.Invoke(args);
                }
                else if (evt == "recordingFailed")
                {
                    // A missing reason is reported as "error".
                    string reason = msg.ContainsKey("reason") ? Convert.ToString(msg["reason"]) : "error";
                    RecordingFailed?.Invoke(reason);
                }
                else if (evt == "soundReceived")
                {
                    string name = msg.ContainsKey("name") ? Convert.ToString(msg["name"]) : "Som";
                    string from = msg.ContainsKey("from") ? Convert.ToString(msg["from"]) : "";
                    SoundReceived?.Invoke(name, from);
                }
                else if (evt == "videoCount")
                {
                    int c = msg.ContainsKey("count") ? Convert.ToInt32(msg["count"]) : 0;
                    VideoCountChanged?.Invoke(c);
                }
                else if (evt == "disconnected")
                    Disconnected?.Invoke();
                else if (evt == "reconnecting")
                    Reconnecting?.Invoke();
                else if (evt == "reconnected")
                {
                    bool mic = msg.ContainsKey("mic") && Convert.ToBoolean(msg["mic"]);
                    Reconnected?.Invoke(mic);
                }
                else if (evt == "playbackEnded")
                    PlaybackEnded?.Invoke();
            }
            catch { }
        }

        private async Task<Dictionary<string, object>> CallAsync(string action, Dictionary<string, object> fields)
        {
            await EnsureReadyAsync();
            int id = Interlocked.Increment(ref _nextId);
            // Copied, so the caller's dictionary is not changed. The id and action keys overwrite
            // any fields with the same names.
            var msg = fields != null ? new Dictionary<string, object>(fields) : new Dictionary<string, object>();
            msg["id"] = id;
            msg["action"] = action;
            var tcs = new TaskCompletionSource<Dictionary<string, object>>();
            // Registered before posting, so a reply that comes back quickly still finds its entry.
            lock (_pending) { _pending[id] = tcs; }
            // Checked after EnsureReadyAsync because LiveKitAvailable is only known once the ready
            // message has arrived. The entry is removed before throwing.
            if (action == "join" && !LiveKitAvailable)
            {
                lock (_pending) { _pending.Remove(id); }
                throw new InvalidOperationException("Módulo LiveKit (livekit.js) não foi carregado no WebView2.");
            }
            try
            {
                // The page is expected to answer with event done and the same id, which
                // OnWebMessageReceived routes back to tcs.
                _webView.CoreWebView2.PostWebMessageAsJson(_json.Serialize(msg));
            }
            catch
            {
                lock (_pending) { _pending.Remove(id); }
                throw;
            }
            // The entry is removed on timeout, so a late reply for it is dropped.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(15000));
            if (done != tcs.Task)
            {
                lock (_pending) { _pending.Remove(id); }
                throw new TimeoutException("Tempo esgotado (15s) no comando de áudio: " + action);
            }
            var result = await tcs.Task;
            // A reply with no ok key, or with ok true, counts as success and is returned whole.
            // For example, reason microphone_denied with message "Permission denied" throws
            // "microphone_denied: Permission denied"; with no message it throws just
            // "microphone_denied".
            if (result != null && result.ContainsKey("ok") && !Convert.ToBoolean(result["ok"]))
            {
                // A ponte devolve "reason" (ex.: microphone_denied) e um "message" detalhado.
                // Juntos, tornam o erro diagnosticável em vez de um motivo genérico.
                string reason = result.ContainsKey("reason") ? Convert.ToString(result["reason"]) : "Erro de áudio";
                string detail = result.ContainsKey("message") ? Convert.ToString(result["message"]) : "";
                throw new InvalidOperationException(string.IsNullOrEmpty(detail) ? reason : reason + ": " + detail);
            }
            return result;
        }

        /// <summary>Sincroniza para a ponte as preferências de som:
        /// earcons, volume dos efeitos, qualidade da gravação e "ignorar silêncio".
        /// Best-effort: se a ponte ainda não estiver pronta, nada é enviado e nada falha.</summary>
        public async Task SyncAudioPrefsAsync(bool earconsEnabled, int earconVolumePct, int bitrate, bool ignoreSilence)
        {
            // Kept here too, so a later single-setting message (SendToWebAsync) carries these values.
            _earconsEnabled = earconsEnabled; EarconVolume = earconVolumePct; _bitrate = bitrate; _ignoreSilence = ignoreSilence;
            try
            {
                // Nothing is sent when the bridge is not ready, so this never starts the page
                // load. A failed call is swallowed.
                if (!IsReady) return;
                var f = new Dictionary<string, object>();
                f["earconsEnabled"] = earconsEnabled;
                // The percentage becomes a 0–1 fraction: 75 is sent as 0.75.
                f["earconVolume"] = earconVolumePct / 100.0;
                f["bitrate"] = bitrate;
                f["ignoreSilence"] = ignoreSilence;
                await CallAsync("setAudioPrefs", f);
            }
            catch { }
        }

        /// <summary>Toca um som de aviso pelo nome. Não bloqueia: se a ponte não estiver pronta
        /// ou o pedido falhar, é simplesmente ignorado.</summary>
        public async void PlayEarconFireAndForget(string name)
        {
            // The method is async void, so nothing can await it; the try/catch keeps exceptions
            // from escaping.
            if (!IsReady) return;
            try { await CallAsync("earcon", new Dictionary<string, object> { { "name", name } }); } catch { }
        }

        /// <summary>"Silenciar som da sala": a preferência é guardada e aplicada de imediato
        /// se a ponte estiver pronta; também segue no pedido de entrada numa sala.</summary>
        internal bool RoomMusicMuted { get; private set; }

        internal Task SetRoomMusicMutedAsync(bool muted)
        {
            RoomMusicMuted = muted;
            // Sem ponte pronta não há nada a aplicar: o valor segue no pedido de entrada.
            if (!IsReady) return Task.FromResult(0);
            return CallAsync("roomMusicMute", new Dictionary<string, object> { { "muted", muted } });
        }

        public Task JoinRoomAsync(string url, string token)
        {
            return JoinRoomAsync(url, token, null);
        }

        public Task JoinRoomAsync(string url, string token, RoomAudioDto audio)
        {
            var f = new Dictionary<string, object>();
            f["url"] = url;
            f["token"] = token;
            // The current mute choice travels with every join request.
            f["musicMuted"] = RoomMusicMuted;
            // The audio settings are optional; without them no audio key is sent.
            if (audio != null) f["audio"] = audio.ToDictionary();
            return CallAsync("join", f);
        }

        /// <summary>Reaplica as definições de áudio da sala sem sair da sessão.</summary>
        public Task ApplyRoomAudioAsync(RoomAudioDto audio)
        {
            // With no audio settings or no ready bridge, a completed task is returned and nothing
            // is sent.
            if (!IsReady || audio == null) return Task.FromResult(0);
            return CallAsync("roomAudio", new Dictionary<string, object> { { "audio", audio.ToDictionary() } });
        }

        /// <summary>Pede à ponte as estatísticas de voz e devolve a resposta tal como chega.</summary>
        public Task<Dictionary<string, object>> MeasureVoiceAsync()
        {
            // Like every call without an IsReady guard, this starts the page load through
            // EnsureReadyAsync if needed.
            return CallAsync("voiceStats", null);
        }

        public Task LeaveRoomAsync()
        {
            // Leave, like the other stop-style calls guarded by IsReady, does nothing when the
            // bridge is not ready, so it never loads the page just to leave.
            if (!IsReady) return Task.FromResult(0);
            return CallAsync("leave", null);
        }

        public Task SetMicAsync(bool enabled)
        {
            var f = new Dictionary<string, object>();
            f["enabled"] = enabled;
            return CallAsync("mic", f);
        }

        public Task PttJoinAsync(string url, string token, bool publish)
        {
            var f = new Dictionary<string, object>();
            f["url"] = url;
            f["token"] = token;
            f["publish"] = publish;
            return CallAsync("pttJoin", f);
        }

        public Task PttSetMicAsync(bool enabled, bool usePttRoom)
        {
            var f = new Dictionary<string, object>();
            f["enabled"] = enabled;
            f["usePttRoom"] = usePttRoom;
            return CallAsync("pttSetMic", f);
        }

        public Task PttLeaveAsync()
        {
            if (!IsReady) return Task.FromResult(0);
            return CallAsync("pttLeave", null);
        }

        /// <summary>
        /// The effect audio travels as a base64 string inside the JSON, so its length counts
        /// against MaxJsonLength.
        /// </summary>
        public Task LoadEffectAsync(int slot, string base64)
        {
            var f = new Dictionary<string, object>();
            f["slot"] = slot;
            f["audio"] = base64;
            return CallAsync("effectLoad", f);
        }

        public Task PlayEffectAsync(int slot, bool toRoom)
        {
            var f = new Dictionary<string, object>();
            f["slot"] = slot;
            f["toRoom"] = toRoom;
            return CallAsync("effectPlay", f);
        }

        public Task SetCameraAsync(bool enabled)
        {
            var f = new Dictionary<string, object>();
            f["enabled"] = enabled;
            return CallAsync("camera", f);
        }

        // Um único ponto de contacto com a ponte para os controlos do leitor de efeitos.
        // Devolve o campo `state` da resposta da ponte.
        public async Task<string> ControlEffectAsync(string command)
        {
            var f = new Dictionary<string, object>();
            f.Add("command", command);
            var res = await CallAsync("effectControl", f);
            // The reply must carry state: a missing key makes the indexer throw, and a null value
            // becomes an empty string.
            return Convert.ToString(res["state"]);
        }

        public Task StopEffectsAsync()
        {
            return CallAsync("effectStop", null);
        }

        public Task StartRecordingAsync(int bitrate)
        {
            var f = new Dictionary<string, object>();
            f["bitrate"] = bitrate;
            return CallAsync("recordStart", f);
        }

        public Task StopRecordingAsync()
        {
            return CallAsync("recordStop", null);
        }

        public Task GenerateTestAudioAsync(int bitrate)
        {
            var f = new Dictionary<string, object>();
            f["bitrate"] = bitrate;
            return CallAsync("generateTestAudio", f);
        }

        /// <summary>
        /// The speed is sent unchanged. The page reports the end of playback with playbackEnded,
        /// which raises PlaybackEnded.
        /// </summary>
        public Task PlayBase64Async(string audioBase64, string mime, double speed)
        {
            var f = new Dictionary<string, object>();
            f["audio"] = audioBase64;
            f["mime"] = mime;
            f["speed"] = speed;
            return CallAsync("playRecording", f);
        }

        public Task SetPlaybackSpeedAsync(double speed)
        {
            // Guarded like StopPlaybackAsync: with no ready bridge there is nothing playing to
            // adjust.
            if (!IsReady) return Task.FromResult(0);
            var f = new Dictionary<string, object>();
            f["speed"] = speed;
            return CallAsync("setPlaybackSpeed", f);
        }

        public Task StopPlaybackAsync()
        {
            if (!IsReady) return Task.FromResult(0);
            return CallAsync("stopPlayback", null);
        }

        public async Task<Tuple<List<AudioDeviceDto>, List<AudioDeviceDto>>> ListDevicesAsync()
        {
            // Item1 holds the inputs and Item2 the outputs. A missing key, or a value that is not
            // an array, gives an empty list.
            var d = await CallAsync("listDevices", null);
            var ins = d != null && d.ContainsKey("inputs") ? d["inputs"] as object[] : null;
            var inList = ParseDevices(ins);
            var outs = d != null && d.ContainsKey("outputs") ? d["outputs"] as object[] : null;
            var outList = ParseDevices(outs);
            return Tuple.Create(inList, outList);
        }

        /// <summary>
        /// Entries that are not objects are skipped. A missing id becomes an empty string and a
        /// missing label becomes "Dispositivo".
        /// </summary>
        private static List<AudioDeviceDto> ParseDevices(object[] arr)
        {
            var list = new List<AudioDeviceDto>();
            if (arr == null) return list;
            for (int i = 0; i < arr.Length; i++)
            {
                var d = arr[i] as Dictionary<string, object>;
                if (d == null) continue;
                list.Add(new AudioDeviceDto
                {
                    id = d.ContainsKey("id") ? Convert.ToString(d["id"]) : "",
                    label = d.ContainsKey("label") ? Convert.ToString(d["label"]) : "Dispositivo"
                });
            }
            return list;
        }

        public async Task SetDevicesAsync(string inputId, string outputId)
        {
            try
            {
                // Best effort like SyncAudioPrefsAsync: nothing is sent when not ready and errors
                // are swallowed. Null ids are sent as empty strings.
                if (!IsReady) return;
                var f = new Dictionary<string, object>();
                f["inputDeviceId"] = inputId ?? "";
                f["outputDeviceId"] = outputId ?? "";
                await CallAsync("setDevices", f);
            }
            catch { }
        }

        /// <summary>
        /// Unlike SetDevicesAsync, the test calls have no IsReady guard and let errors reach the
        /// caller.
        /// </summary>
        public Task TestSpeakerAsync(string outputId)
        {
            var f = new Dictionary<string, object>();
            f["outputDeviceId"] = outputId ?? "";
            return CallAsync("testSpeaker", f);
        }

        public Task TestMicrophoneAsync(string inputId, string outputId)
        {
            var f = new Dictionary<string, object>();
            f["inputDeviceId"] = inputId ?? "";
            f["outputDeviceId"] = outputId ?? "";
            return CallAsync("testMicrophone", f);
        }
    }
}
