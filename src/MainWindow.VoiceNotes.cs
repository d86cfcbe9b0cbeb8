using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// Voice-note delivery for the audio page's events: a recorded note is uploaded to the room
    /// history or the private conversation it was recorded for, then the typing signal ends.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>True while a held push-to-talk recording ("ptt" note) is being made.</summary>
        private bool _pttRecording;

        /// <summary>The hold-to-record button of the push-to-talk recording, when one is shown.</summary>
        private Button _btnPttRecord;

        /// <summary>Whether the push-to-talk recording goes to the open private conversation.</summary>
        private bool _pttRecordingIsDm;

        /// <summary>
        /// Set when a playback interrupted a live transmission: the end of the playback then
        /// stops the transmission instead of reopening the microphone.
        /// </summary>
        private bool _playbackEndsRestorePtt;

        /// <summary>The room whose history the last note went to; null for a private conversation.</summary>
        private RoomRef _currentRoom;

        /// <summary>True while a live push-to-talk transmission holds the floor.</summary>
        private bool _pttActive { get { return _pttLiveActive; } }

        /// <summary>The private conversation that is open.</summary>
        private string _activeDmPeerUserId { get { return _activeContactId; } }

        /// <summary>The live link to the server, or null while it is down.</summary>
        private ApiClient _ws { get { return _realtimeConnected && _api.IsAuthenticated ? _api : null; } }

        /// <summary>The session's token and the signed-in user's id.</summary>
        private SessionAuth _auth { get { return new SessionAuth(_api.AccessToken, _me != null ? _me.id : null); } }

        /// <summary>A room by id, as the live link names it.</summary>
        private sealed class RoomRef
        {
            public RoomRef(string id) { Id = id; }
            public string Id { get; private set; }
        }

        /// <summary>The session's access token and the user id.</summary>
        private sealed class SessionAuth
        {
            public SessionAuth(string token, string userId) { Token = token; UserId = userId; }
            public string Token { get; private set; }
            public string UserId { get; private set; }
        }

        /// <summary>Stops a live push-to-talk transmission at once.</summary>
        private async void ForceStopPttTransmit()
        {
            try { await ReleasePttLiveAsync("Reprodução encerrada"); }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        /// <summary>The short tick that marks a finished step.</summary>
        private void ProgressMicroCue()
        {
            _audio.PlayEarconFireAndForget("treeNav");
        }

        /// <summary>
        /// Uploads the recorded note to where the recording was started for (the private
        /// conversation or the room) and fills in its kind ("dmVoice" or "room") and length.
        /// False when the take was cancelled or the upload failed (the failure is announced and
        /// the recording state is reset); the caller then stops.
        /// </summary>
        private async Task<bool> SendRecordedNoteAsync(RecordedNoteArgs args)
        {
            bool cancelled = _cancelCurrentRecording;
            _cancelCurrentRecording = false;
            string scope = _recordingScope;
            string targetId = _recordingTargetId;
            if (cancelled || args == null || string.IsNullOrEmpty(args.AudioBase64))
            {
                FinishRecordingState();
                return false;
            }
            bool dm = scope == "dm" && !string.IsNullOrEmpty(targetId);
            args.Kind = dm ? "dmVoice" : "room";
            args.DurationMs = args.DurationSec * 1000;
            string roomId = string.IsNullOrEmpty(targetId) ? _activeRoomId : targetId;
            _currentRoom = dm ? null : new RoomRef(roomId);
            bool sent = await UploadVoiceNoteAsync(dm, dm ? targetId : roomId, args.Mime, args.AudioBase64, false);
            if (!sent) FinishRecordingState();
            return sent;
        }

        /// <summary>Uploads a recorded voice file to the open private conversation.</summary>
        private async Task SendDmVoiceFileUploadAsync(string path, int durationMs)
        {
            if (string.IsNullOrEmpty(_activeContactId))
            {
                Announce("Abra uma conversa antes de enviar a mensagem de voz.", true);
                return;
            }
            await UploadVoiceFileAsync(true, _activeContactId, path);
        }

        /// <summary>Uploads a recorded voice file to the active room's history.</summary>
        private async Task SendVoiceFileUploadAsync(string path, int durationMs)
        {
            if (string.IsNullOrEmpty(_activeRoomId))
            {
                Announce("Selecione uma sala antes de enviar a mensagem de voz.", true);
                return;
            }
            await UploadVoiceFileAsync(false, _activeRoomId, path);
        }

        private async Task UploadVoiceFileAsync(bool dm, string targetId, string path)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível ler a gravação: " + ex.Message, true);
                return;
            }
            await UploadVoiceNoteAsync(dm, targetId, MimeOfVoiceFile(path), Convert.ToBase64String(bytes), true);
        }

        private static string MimeOfVoiceFile(string path)
        {
            switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
            {
                case ".ogg": return "audio/ogg;codecs=opus";
                case ".wav": return "audio/wav";
                case ".mp3": return "audio/mpeg";
                case ".m4a": return "audio/mp4";
                default: return "audio/webm;codecs=opus";
            }
        }

        /// <summary>
        /// Sends one voice note, caches it under the key the listings use, and shows it when its
        /// conversation or room is open. Announces failure always, and success when asked.
        /// </summary>
        private async Task<bool> UploadVoiceNoteAsync(bool dm, string targetId, string mime, string audioBase64, bool announceSuccess)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(audioBase64);
                if (dm)
                {
                    VoiceNoteDto note = await _api.CreateVoiceNoteAsync(targetId, mime, audioBase64);
                    string path = AudioCacheStore.SaveBytes("dm-note-" + note.id, note.codec, bytes);
                    if (_activeContactId == targetId) AddOrUpdateDmAudio(note, path, bytes.Length);
                }
                else
                {
                    RoomRecordingDto rec = await _api.CreateRoomRecordingAsync(targetId, mime, audioBase64);
                    string path = AudioCacheStore.SaveBytes("room-rec-" + rec.id, rec.codec, bytes);
                    if (_activeRoomId == targetId) AddOrUpdateRoomAudio(rec, path, bytes.Length);
                }
                UpdateVaultStats();
                if (announceSuccess)
                {
                    _audio.PlayEarconFireAndForget("msgSent");
                    Announce(string.Format(dm ? "Mensagem de voz privada enviada ({0})." : "Mensagem de voz enviada no histórico da sala ({0}).",
                        AudioCacheStore.FormatBytes(bytes.Length)), false);
                }
                return true;
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Erro ao enviar mensagem de voz: " + ex.Message, true);
                return false;
            }
        }

        /// <summary>
        /// Sends a message of the live link. "dmTyping" starts or ("mode": "stop") ends this
        /// user's typing signal in the private conversation named by "roomId" ("dm_" and the two
        /// user ids in order); a room has no typing signal, so nothing is sent for one.
        /// </summary>
        private async Task WsSendJsonAsync(ApiClient link, string json)
        {
            var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            object type, roomId, mode;
            msg.TryGetValue("type", out type);
            if (!string.Equals(Convert.ToString(type), "dmTyping", StringComparison.Ordinal))
                throw new NotSupportedException("Mensagem não suportada pelo servidor: " + Convert.ToString(type));
            msg.TryGetValue("roomId", out roomId);
            msg.TryGetValue("mode", out mode);
            string peer = PeerOfDmChannel(Convert.ToString(roomId), _me != null ? _me.id : null);
            if (string.IsNullOrEmpty(peer)) return;
            if (string.Equals(Convert.ToString(mode), "stop", StringComparison.Ordinal)) await link.StopTypingAsync(peer);
            else await link.SendTypingAsync(peer);
        }

        /// <summary>The other user of a "dm_a_b" channel name, or null for any other name.</summary>
        private static string PeerOfDmChannel(string channel, string myId)
        {
            if (string.IsNullOrEmpty(channel) || string.IsNullOrEmpty(myId) || !channel.StartsWith("dm_", StringComparison.Ordinal)) return null;
            string rest = channel.Substring(3);
            if (rest.StartsWith(myId + "_", StringComparison.Ordinal)) return rest.Substring(myId.Length + 1);
            if (rest.EndsWith("_" + myId, StringComparison.Ordinal)) return rest.Substring(0, rest.Length - myId.Length - 1);
            return null;
        }
    }
}
