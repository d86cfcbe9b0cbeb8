using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia
{
    // =====================================================================
    // ===== Arquivo: cliente-windows/MainWindow.Models.cs =====
    // Modelos de dados, conversores e configurações salvas no aparelho.
    // =====================================================================

    internal static class ErrorLog
    {
        private static readonly object Gate = new object();

        /// <summary>
        /// Appends the exception with a timestamp to the log in the data folder. Null is ignored,
        /// and any I/O error is swallowed so logging never throws.
        /// </summary>
        public static void Write(Exception ex)
        {
            if (ex == null) { return; }
            try
            {
                // The lock serializes the size check, delete and append across threads in this
                // process.
                lock (Gate)
                {
                    string path = Path.Combine(UserPrefs.DataDir, "erros.log");
                    var info = new FileInfo(path);
                    // The limit is 1048576 bytes, which is 1 MiB. The file is deleted rather than
                    // trimmed, so older entries are lost at once and the next entry starts a fresh
                    // log.
                    if (info.Exists && info.Length > 1048576)
                    {
                        // Diagnóstico local nunca cresce sem limite (1 MB).
                        File.Delete(path);
                    }
                    File.AppendAllText(path,
                        string.Format("[{0:yyyy-MM-dd HH:mm:ss}] versão {1}: {2}{3}{3}",
                            DateTime.Now, "8.9.3", ex, Environment.NewLine));
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds a screen-reader label that names the action and the entry. The action comes from the
    /// converter parameter, and "Ação" is used when there is none.
    /// </summary>
    public class ContextualAudioLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var entry = value as FeedEntry;
            string action = parameter != null ? parameter.ToString() : "Ação";
            if (entry == null) { return action; }
            string author = string.IsNullOrWhiteSpace(entry.Author) ? "usuario" : entry.Author;
            // Only entries with a server id above zero get a number in the label. For example,
            // "Reproduzir — recado número 12 de Ana" for a private message, or "audio" in place of
            // "recado" for any other scope.
            if (entry.RemoteId > 0)
            {
                string kind = entry.Scope == "dm" ? "recado" : "audio";
                return string.Format("{0} — {1} número {2} de {3}", action, kind, entry.RemoteId, author);
            }
            return string.Format("{0} — {1}", action, author);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way only.
            throw new NotSupportedException();
        }
    }

    // ---------------------------------------------------------------
    // Modelos de dados vindos da API.
    // ---------------------------------------------------------------
    public class LoginResultDto
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
    }

    public class ProfileDto
    {
        public string id { get; set; }
        public string username { get; set; }
        public string display_name { get; set; }
        public bool has_photo { get; set; }
        public bool online { get; set; }
        public bool is_admin { get; set; }
        /// <summary>The account id under the name older callers use (contacts are accounts).</summary>
        public string user_id { get { return id; } }
        // Quadro de contatos (/v1/board): última mensagem trocada e quantas não foram lidas.
        public int last_message_id { get; set; }
        public int unread_count { get; set; }
    }

    public class RoomDto
    {
        public string id { get; set; }
        public string title { get; set; }
        public string owner_id { get; set; }
        public int participant_count { get; set; }
        public List<string> participants { get; set; }
        public List<string> participant_ids { get; set; }
        public bool temporary { get; set; }
        public bool has_password { get; set; }
        // Áudio exigido/recomendado pela sala.
        public RoomAudioDto audio { get; set; }
    }

    public class RoomAudioDto
    {
        public int sample_rate { get; set; }
        public int channels { get; set; }
        public string application { get; set; }
        public int bitrate_kbps { get; set; }
        public bool dtx { get; set; }
        public bool fec { get; set; }

        /// <summary>
        /// Defaults are used when the server sends no audio block: 48 kHz, mono, voice mode, 128
        /// kbps, FEC on and DTX off.
        /// </summary>
        public RoomAudioDto()
        {
            sample_rate = 48000;
            channels = 1;
            application = "voip";
            bitrate_kbps = 128;
            dtx = false;
            fec = true;
        }

        public static RoomAudioDto Default()
        {
            return new RoomAudioDto();
        }

        public Dictionary<string, object> ToDictionary()
        {
            var d = new Dictionary<string, object>();
            d["sample_rate"] = sample_rate;
            d["channels"] = channels;
            // Any application value other than "music" is sent as "voip", so the output never
            // carries an unknown mode.
            d["application"] = application == "music" ? "music" : "voip";
            d["bitrate_kbps"] = bitrate_kbps;
            d["dtx"] = dtx;
            d["fec"] = fec;
            return d;
        }

        /// <summary>
        /// The comparison uses the raw application string. It can therefore report a difference
        /// even where ToDictionary would produce the same output, for example null against "voip".
        /// </summary>
        public bool SameAs(RoomAudioDto o)
        {
            if (o == null) { return false; }
            return o.sample_rate == sample_rate && o.channels == channels
                && o.application == application && o.bitrate_kbps == bitrate_kbps
                && o.dtx == dtx && o.fec == fec;
        }

        /// <summary>
        /// One string for the values the page negotiates the voice with, as ToDictionary sends
        /// them, e.g. "48000/1/voip/128/fec1/dtx0": two settings give the same key exactly when the
        /// capture would be set up the same way.
        /// </summary>
        public string SignalingKey()
        {
            var d = ToDictionary();
            return string.Format("{0}/{1}/{2}/{3}/fec{4}/dtx{5}", d["sample_rate"], d["channels"], d["application"],
                d["bitrate_kbps"], fec ? 1 : 0, dtx ? 1 : 0);
        }

        public string Describe()
        {
            // The rate is divided as an integer, so 44100 is described as 44 kHz.
            return string.Format("{0}, {1} kHz, {2}, {3} kbps, correção de erros {4}, transmissão descontínua {5}",
                application == "music" ? "Música" : "Voz",
                sample_rate / 1000,
                channels == 2 ? "estéreo" : "mono",
                bitrate_kbps,
                fec ? "ligada" : "desligada",
                dtx ? "ligada" : "desligada");
        }
    }

    public class AdminOnlineDto
    {
        public string account_id { get; set; }
        public string label { get; set; }
        public string email { get; set; }
        public string room_id { get; set; }
        public string room_title { get; set; }
    }

    public class AdminBanDto
    {
        public string email { get; set; }
        public string label { get; set; }
        public string banned_by { get; set; }
        public string banned_at { get; set; }
    }

    /// <summary>
    /// One person connected now, as the admin panel lists them: built from AdminOnlineDto
    /// (not read from JSON), with where they are in ActionReason.
    /// </summary>
    public class AdminOnlineEntry
    {
        public string AccountId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public bool IsOnline { get; set; }
        public string ActionReason { get; set; }
        public string RoomId { get; set; }
    }

    /// <summary>One person in the signed-in account's voice room (GET /v1/live/roster).</summary>
    public class LiveRosterMemberDto
    {
        public string id { get; set; }
        public string email { get; set; }
        /// <summary>True while the person is in a ringing or answered call.</summary>
        public bool in_call { get; set; }
    }

    public class RoomUserNode
    {
        public string AccountId { get; set; }
        public string Label { get; set; }
        public RoomDto Room { get; set; }
    }

    public class ClientVersionDto
    {
        public string server_version { get; set; }
        public string latest_version { get; set; }
        public string min_version { get; set; }
        public string download_path { get; set; }
        public string file { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
        /// <summary>Command-line arguments for a silent run of the installer; null for the default.</summary>
        public string args { get; set; }
    }

    public class ServerEventDto
    {
        public int id { get; set; }
        public string kind { get; set; }
        public string account_id { get; set; }
        public string label { get; set; }
        public string room_id { get; set; }
        public string room_title { get; set; }
        public string detail { get; set; }
        public string text { get; set; }
        public string created_at { get; set; }
    }

    public class ServerEventsResultDto
    {
        public int last_id { get; set; }
        public List<ServerEventDto> events { get; set; }
    }

    public class MessageDto
    {
        public int id { get; set; }
        public string sender_id { get; set; }
        public string receiver_id { get; set; }
        public string text { get; set; }
        public string created_at { get; set; }
        public bool edited { get; set; }
        public bool deleted { get; set; }
        public int? reply_to_id { get; set; }
        public string reply_preview { get; set; }
        public string forwarded_from { get; set; }
        public DmFileDto file { get; set; }
        // Recibo na linha do tempo: queued, delivered ou read.
        public string status { get; set; }
        // Até onde o destinatário já recebeu e leu a conversa, quando o servidor montou a mensagem.
        public int read_id { get; set; }
        public int delivered_id { get; set; }

        /// <summary>Kind of timeline entry: a MessageDto is always a direct message ("dm"), with
        /// text or a file; voice notes come as <see cref="VoiceNoteDto"/>.</summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string messageType { get { return "dm"; } }
    }

    public class DmFileDto
    {
        public string id { get; set; }
        public string name { get; set; }
        public string mime { get; set; }
        public long size { get; set; }
        public bool available { get; set; }

        /// <summary>The size as read to the user, for example "1.50 MB".</summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string size_text { get { return AudioCacheStore.FormatBytes(size); } }
    }

    public class ConversationDto
    {
        public string peer_id { get; set; }
        public int last_id { get; set; }
        public string last_text { get; set; }
        public int unread { get; set; }
    }

    public class ConversationStateDto
    {
        public bool typing { get; set; }
        public int peer_last_read_id { get; set; }
        public int peer_last_delivered_id { get; set; }
        public int revision { get; set; }
        public MessageDto pinned { get; set; }
    }

    public class VoiceNoteDto
    {
        public int id { get; set; }
        public string sender_id { get; set; }
        public string receiver_id { get; set; }
        public string codec { get; set; }
        public string created_at { get; set; }
    }

    public class RoomMessageDto
    {
        public int id { get; set; }
        public string room_id { get; set; }
        public string sender_id { get; set; }
        public string sender_name { get; set; }
        public string text { get; set; }
        public string created_at { get; set; }

        /// <summary>
        /// The message's place in the room's order. Room message ids grow with every message, so
        /// the id is the sequence.
        /// </summary>
        public long seq { get { return id; } }

        /// <summary>"text" for a typed message; servers that attach a file to a room message
        /// send another kind together with the file fields below.</summary>
        public string message_type { get; set; }
        public string file_name { get; set; }
        public long size_bytes { get; set; }
        public string transcode_suffix { get; set; }
    }

    public class RoomRecordingDto
    {
        public int id { get; set; }
        public string room_id { get; set; }
        public string sender_id { get; set; }
        public string codec { get; set; }
        public string created_at { get; set; }
    }

    public class CallDto
    {
        public string id { get; set; }
        public string caller_id { get; set; }
        public string callee_id { get; set; }
        public string state { get; set; }
        public string created_at { get; set; }
        public string room { get; set; }
        public int member_count { get; set; }
        public bool group { get; set; }
        public bool video { get; set; }
    }

    /// <summary>A call answer in the envelope form: {"call": {...}}.</summary>
    public class CallResponseDto
    {
        public CallDto call { get; set; }
    }

    public class VoiceConnectionDto
    {
        public string url { get; set; }
        public string token { get; set; }
        public string room { get; set; }
        /// <summary>The media server address under the name the PTT transmission uses.</summary>
        public string server_url { get { return url; } }
        /// <summary>The room access token, which is the credential for the media server.</summary>
        public string server_password { get { return token; } }
        /// <summary>The identity the token was issued for (its "sub" claim), or null.</summary>
        public string user { get { return VoiceTokenClaims.Subject(token); } }
    }

    public class ParticipantDto
    {
        public string id { get; set; }
        public string name { get; set; }
        public bool speaking { get; set; }
    }

    public class AudioDeviceDto
    {
        public string id { get; set; }
        public string label { get; set; }
    }

    public class SoundEffectInfo
    {
        public int Index { get; set; }
        public string Shortcut { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    // Linha da conversa: recado de texto ou mensagem de voz (com
    // controles de reproduzir, pausar e avançar).
    public class FeedEntry : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sets both fields and then raises change events for Author, Text and AccessibleSummary.
        /// The summary has no setter of its own, so bindings only refresh it through this event.
        /// </summary>
        public void Refresh(string author, string text)
        {
            Author = author;
            Text = text;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs("Author"));
                handler(this, new System.ComponentModel.PropertyChangedEventArgs("Text"));
                handler(this, new System.ComponentModel.PropertyChangedEventArgs("AccessibleSummary"));
            }
        }

        public MessageDto Message { get; set; }
        public string Key { get; set; }
        public bool IsAudio { get; set; }
        public bool IsOutgoing { get; set; }
        public bool IsSystem { get; set; }
        public string Scope { get; set; }
        public int RemoteId { get; set; }
        // Autor de um aviso do sistema, usado só na notificação de leitura de tela.
        public string SenderName { get; set; }
        public string Author { get; set; }
        public string TimeText { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// This is the text read by the screen reader. A non-empty SenderName wins over Author, and
        /// "Participante" is used when both are missing.
        /// </summary>
        public string AccessibleSummary
        {
            get
            {
                string who = string.IsNullOrWhiteSpace(SenderName)
                    ? (Author ?? "Participante")
                    : SenderName;
                string time = string.IsNullOrWhiteSpace(TimeText) ? "" : " (" + TimeText + ")";
                if (IsAudio)
                {
                    return string.Format("{0}, mensagem de voz{1}. Pressione Enter para reproduzir ou pausar.", who, time);
                }
                // Audio is checked first, so an entry flagged as both audio and system is read as
                // a voice message.
                if (IsSystem)
                {
                    // Espaço seguido de dois-pontos já dá a pausa natural
                    // entre o autor e a alteração na fala do leitor.
                    return string.Format("Evento do sistema{0}: {1}", time, Text ?? "");
                }
                return string.Format("{0}: {1}{2}", who, Text ?? "", time);
            }
        }
        public string Codec { get; set; }
        public string CacheFile { get; set; }
        public long SizeBytes { get; set; }
        public double Speed { get; set; }

        /// <summary>What the entry was made from before the server knew it (the recorded note or
        /// the prepared message), so its upload can find the entry again.</summary>
        public object Tag { get; set; }
        public DateTime CreatedAt { get; set; }
        public string FileName { get; set; }
        public string TranscodeSuffix { get; set; }
        public string ClientMessageId { get; set; }

        /// <summary>Set when the user stopped this clip, so playing on to the next clip skips it.</summary>
        public bool PlaybackCancelled { get; set; }

        /// <summary>
        /// Playback speed starts at 1.0, which is normal speed.
        /// </summary>
        public FeedEntry()
        {
            Speed = 1.0;
        }

        /// <summary>
        /// Sets both fields and raises only the change events asked for: notifyText for Author
        /// and Text (what is drawn), notifySummary for AccessibleSummary (what the screen reader
        /// reads), so frequent updates such as transfer progress can stay off the reader.
        /// </summary>
        public void Refresh(string author, string text, bool notifyText, bool notifySummary)
        {
            Author = author;
            Text = text;
            var handler = PropertyChanged;
            if (handler == null) return;
            if (notifyText)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs("Author"));
                handler(this, new System.ComponentModel.PropertyChangedEventArgs("Text"));
            }
            if (notifySummary) handler(this, new System.ComponentModel.PropertyChangedEventArgs("AccessibleSummary"));
        }

        /// <summary>A direct message entry, keyed "dm-msg-&lt;id&gt;" like the other DM entries.</summary>
        public static FeedEntry Dm(MessageDto m, string author, string text)
        {
            return new FeedEntry
            {
                Key = "dm-msg-" + m.id,
                Scope = "dm",
                RemoteId = m.id,
                SenderName = author,
                Author = author,
                Text = text,
                Message = m
            };
        }

        /// <summary>
        /// A placeholder entry that stands for an action on the feed (for example loading older
        /// messages): read as a system entry, its label followed by the help text.
        /// </summary>
        public static FeedEntry Loading(string key, string author, string label, string help)
        {
            return new FeedEntry
            {
                Key = key,
                IsSystem = true,
                Author = author,
                Text = label + ". " + help
            };
        }
    }

    // ---------------------------------------------------------------
    // Preferências salvas no PC do próprio usuário.
    // ---------------------------------------------------------------
    public partial class UserPrefs
    {
        public string ApiBaseUrl { get; set; }
        public bool RememberLogin { get; set; }
        public string LastEmail { get; set; }
        public string Theme { get; set; }
        public int FontScale { get; set; }
        public bool TextSpacing { get; set; }
        public bool UltraFocus { get; set; }
        public bool ReducedMotion { get; set; }
        public bool EarconsEnabled { get; set; }
        public int EarconVolume { get; set; }
        public bool TtsEnabled { get; set; }
        public int Bitrate { get; set; }
        // Controle único de migração: os anúncios iniciais antigos foram gravados com
        // 16 kbps sem que esta preferência refletisse essa escolha.
        public bool Quality128Applied { get; set; }
        public string PttMode { get; set; }
        public string InputDeviceId { get; set; }
        public string OutputDeviceId { get; set; }
        // A mensagem de texto da sala, ao contrário da voz, depende desta exibição para que pessoas
        // mudas também percebam as conversas digitadas.
        public bool AnnounceRoomMessages { get; set; }
        public bool AnnounceConnections { get; set; }
        public bool SpeakSpaceInText { get; set; }
        public bool IgnoreSilence { get; set; }
        public bool AnnouncePrivateMessages { get; set; }

        /// <summary>
        /// These defaults are used for a missing or unreadable prefs file. Deserialization calls
        /// this constructor too, so any field absent from the JSON keeps its default.
        /// </summary>
        public UserPrefs()
        {
            IgnoreSilence = true;
            AnnouncePrivateMessages = true;
            AnnounceRoomMessages = true;
            AnnounceConnections = true;
            SpeakSpaceInText = true;
            ApiBaseUrl = "https://api.chatvoz.example";
            RememberLogin = false;
            LastEmail = "";
            Theme = "dark";
            FontScale = 100;
            TextSpacing = false;
            UltraFocus = false;
            ReducedMotion = true;
            EarconsEnabled = true;
            EarconVolume = 70;
            TtsEnabled = false;
            Bitrate = 128000;
            // Fresh defaults count as already migrated, so only files that were loaded with the
            // flag false go through the one-time reset.
            Quality128Applied = true;
            PttMode = "handsfree";
            InputDeviceId = "";
            OutputDeviceId = "";
        }

        /// <summary>
        /// Each read of this property creates the folder if it is missing, so callers can write
        /// under it right away.
        /// </summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaroNia");
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                return dir;
            }
        }

        public static string PrefsPath
        {
            get { return Path.Combine(DataDir, "prefs.json"); }
        }

        public static UserPrefs Load()
        {
            try
            {
                if (File.Exists(PrefsPath))
                {
                    string raw = File.ReadAllText(PrefsPath);
                    var ser = new JavaScriptSerializer();
                    UserPrefs loaded = ser.Deserialize<UserPrefs>(raw);
                    if (loaded != null)
                    {
                        if (string.IsNullOrWhiteSpace(loaded.ApiBaseUrl))
                        {
                            loaded.ApiBaseUrl = "https://api.chatvoz.example";
                        }
                        // The font scale must lie between 100 and 200 percent. Anything outside
                        // that range falls back to 100.
                        if (loaded.FontScale < 100 || loaded.FontScale > 200) { loaded.FontScale = 100; }
                        // This is a one-time migration. The bitrate is forced to 128000 and the
                        // flag saved at once, so a later user choice is not overwritten. If the
                        // save fails, it runs again on the next load.
                        if (!loaded.Quality128Applied)
                        {
                            loaded.Bitrate = 128000;
                            loaded.Quality128Applied = true;
                            try { loaded.Save(); } catch { }
                        }
                        // Only the bitrates offered in the app are accepted. Any other value,
                        // including 0 from a missing field, becomes 128000.
                        if (loaded.Bitrate != 16000 && loaded.Bitrate != 24000 && loaded.Bitrate != 32000
                            && loaded.Bitrate != 64000 && loaded.Bitrate != 128000)
                        {
                            loaded.Bitrate = 128000;
                        }
                        if (loaded.EarconVolume < 0 || loaded.EarconVolume > 100) { loaded.EarconVolume = 70; }
                        if (string.IsNullOrWhiteSpace(loaded.Theme)) { loaded.Theme = "dark"; }
                        // Any mode other than "ptt", including null, means hands-free.
                        if (loaded.PttMode != "ptt") { loaded.PttMode = "handsfree"; }
                        // config.json na pasta do executável, quando
                        // presente e com endereço http(s) válido, manda.
                        ApplyLocalConfigOverride(loaded);
                        return loaded;
                    }
                }
            }
            catch
            {
                // Se o arquivo estiver corrompido, usa os padrões.
            }
            // This path is reached for a missing file, a null result or any exception, and the
            // defaults are not written back to disk.
            var defaults = new UserPrefs();
            ApplyLocalConfigOverride(defaults);
            return defaults;
        }

        private static void ApplyLocalConfigOverride(UserPrefs prefs)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                if (File.Exists(path))
                {
                    var ser = new JavaScriptSerializer();
                    var dict = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    if (dict != null && dict.ContainsKey("api_base_url") && dict["api_base_url"] != null)
                    {
                        string url = Convert.ToString(dict["api_base_url"]).Trim();
                        if (url.StartsWith("http://") || url.StartsWith("https://"))
                        {
                            prefs.ApiBaseUrl = url;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns false instead of throwing, so callers decide whether a failed save matters.
        /// </summary>
        public bool Save()
        {
            try
            {
                var ser = new JavaScriptSerializer();
                // The whole object is serialized, including an ApiBaseUrl that came from
                // config.json, so the override gets persisted by any later save.
                File.WriteAllText(PrefsPath, ser.Serialize(this));
                return true;
            }
            catch
            {
                // Não guardar o login não pode impedir a entrada.
                return false;
            }
        }
    }

    // ---------------------------------------------------------------
    // Temas claros e escuros.
    // ---------------------------------------------------------------
    public class ThemePalette
    {
        public SolidColorBrush PageBg, SurfaceBg, SurfaceAltBg, ElevatedBg, TextMain, TextMuted, Border;
        public SolidColorBrush BorderStrong, Accent, AccentText, Success, SuccessText, Danger, DangerText, Warning, FocusColor;

        /// <summary>
        /// Brushes are frozen so they can be shared across threads and between controls without
        /// change tracking.
        /// </summary>
        private static SolidColorBrush B(string hex)
        {
            var bc = new BrushConverter();
            var b = (SolidColorBrush)bc.ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Any unknown or missing theme name falls back to the dark palette.
        /// </summary>
        public static ThemePalette ForName(string theme)
        {
            if (theme == "hc-yellow")
            {
                return new ThemePalette {
                    PageBg = B("#000000"), SurfaceBg = B("#000000"), SurfaceAltBg = B("#0d0d00"), ElevatedBg = B("#141400"),
                    TextMain = B("#ffee00"), TextMuted = B("#ffee00"), Border = B("#ffee00"), BorderStrong = B("#ffee00"),
                    Accent = B("#ffee00"), AccentText = B("#000000"), Success = B("#ffee00"), SuccessText = B("#000000"),
                    Danger = B("#ff6666"), DangerText = B("#000000"), Warning = B("#ffee00"), FocusColor = B("#00ffff")
                };
            }
            if (theme == "hc-white")
            {
                return new ThemePalette {
                    PageBg = B("#000000"), SurfaceBg = B("#000000"), SurfaceAltBg = B("#0f0f0f"), ElevatedBg = B("#171717"),
                    TextMain = B("#ffffff"), TextMuted = B("#ffffff"), Border = B("#ffffff"), BorderStrong = B("#ffffff"),
                    Accent = B("#ffffff"), AccentText = B("#000000"), Success = B("#00ff88"), SuccessText = B("#000000"),
                    Danger = B("#ff7777"), DangerText = B("#000000"), Warning = B("#ffee00"), FocusColor = B("#00ffff")
                };
            }
            if (theme == "hc-light")
            {
                return new ThemePalette {
                    PageBg = B("#ffffff"), SurfaceBg = B("#ffffff"), SurfaceAltBg = B("#f1f5f9"), ElevatedBg = B("#e2e8f0"),
                    TextMain = B("#000000"), TextMuted = B("#1e293b"), Border = B("#000000"), BorderStrong = B("#000000"),
                    Accent = B("#003399"), AccentText = B("#ffffff"), Success = B("#005a24"), SuccessText = B("#ffffff"),
                    Danger = B("#990000"), DangerText = B("#ffffff"), Warning = B("#7a4400"), FocusColor = B("#d9006c")
                };
            }
            return new ThemePalette {
                PageBg = B("#0b0f17"), SurfaceBg = B("#131a26"), SurfaceAltBg = B("#1b2536"), ElevatedBg = B("#222f44"),
                TextMain = B("#f8fafc"), TextMuted = B("#cbd5e1"), Border = B("#3b4b66"), BorderStrong = B("#64748b"),
                Accent = B("#38bdf8"), AccentText = B("#04121c"), Success = B("#4ade80"), SuccessText = B("#04220f"),
                Danger = B("#f87171"), DangerText = B("#2a0606"), Warning = B("#fbbf24"), FocusColor = B("#facc15")
            };
        }
    }
}
