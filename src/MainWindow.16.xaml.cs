/*
 * Keeps the joined room's audio settings in step with the voice engine, measures and announces
 * outgoing voice quality, switches the camera during calls, and polls the server for music source
 * requests in the background. ApplyJoinedRoomAudioAsync records settings in _appliedRoomAudio and
 * only pushes later changes to _audio. SetCameraAsync is the single path that changes _cameraOn,
 * and it changes it only after _audio accepts the request. LoadClientMusicSourceAsync first waits
 * for the previous worker, so polling loops for different rooms never overlap, and
 * DisposeWhenDoneAsync disposes a worker's cancellation source once that worker ends.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace QuaroNia {
    public partial class MainWindow : Window {
        async Task ApplyJoinedRoomAudioAsync() {
            // Skips when voice is down, during a call (_callVoiceId set), or when no room is
            // joined.
            if (!_voiceConnected || !string.IsNullOrEmpty(_callVoiceId) || string.IsNullOrEmpty(_joinedRoomId)) return;
            RoomAudioDto audio = AudioOfRoom(_joinedRoomId);
            // SameAs stops identical settings from being reapplied and announced again.
            if (audio == null || (_appliedRoomAudio != null && _appliedRoomAudio.SameAs(audio))) return;
            bool firstApply = _appliedRoomAudio == null;
            RoomAudioDto previous = _appliedRoomAudio;
            _appliedRoomAudio = audio;
            // The first settings seen are only recorded, not sent to _audio or announced; only a
            // later, different set is applied.
            if (firstApply) return;
            try {
                // Another update may replace _appliedRoomAudio during this await, so the catch
                // restores the previous value only if the field still holds this audio.
                await _audio.ApplyRoomAudioAsync(audio);
                Announce("O áudio da sala mudou: " + audio.Describe() + ".", false);
            } catch (Exception ex) {
                // Not applied: the earlier settings stay recorded, so the next update tries again.
                if (_appliedRoomAudio == audio) _appliedRoomAudio = previous;
                Announce("Não foi possível aplicar o novo áudio da sala: " + ex.Message, false);
            }
        }

        async Task MeasureVoiceQualityAsync() {
            if (!_voiceConnected) {
                Announce("Entre numa sala de voz para medir a qualidade real.", true);
                return;
            }
            Announce("Medindo a voz por 2 segundos. Se o microfone estiver aberto, fale normalmente.", true);
            try {
                Dictionary<string, object> stats = await _audio.MeasureVoiceAsync();
                // During a call the room's settings are not used; the default settings are
                // described instead.
                RoomAudioDto roomAudio = string.IsNullOrEmpty(_callVoiceId) ? AudioOfRoom(_joinedRoomId) : RoomAudioDto.Default();
                string config = roomAudio != null ? "Configuração da sala: " + roomAudio.Describe() + ". " : "";
                object connected;
                // A null dictionary, a missing "connected" key or a false value all end with the
                // cannot-measure message.
                if (stats == null || !stats.TryGetValue("connected", out connected) || !Convert.ToBoolean(connected)) {
                    Announce(config + "Não foi possível medir agora.", true);
                    return;
                }
                bool micOn = stats.ContainsKey("micOn") && Convert.ToBoolean(stats["micOn"]);
                // Missing keys fall back to 0 kbps and an empty fmtp, so the negotiated part is
                // then skipped.
                int kbps = stats.ContainsKey("kbps") ? Convert.ToInt32(stats["kbps"]) : 0;
                string fmtp = stats.ContainsKey("fmtp") ? Convert.ToString(stats["fmtp"]) : "";
                string negotiated = "";
                if (!string.IsNullOrEmpty(fmtp)) {
                    string maxBitrate = ParamOf(fmtp, "maxaveragebitrate");
                    string stereo = ParamOf(fmtp, "stereo");
                    if (!string.IsNullOrEmpty(maxBitrate)) {
                        // Integer division to kbps: maxaveragebitrate 64000 gives "64 kbps", 63999
                        // gives "63". Non-numeric text throws and reaches the outer catch.
                        negotiated = negotiated + " Taxa negociada com o servidor: " + (int.Parse(maxBitrate) / 1000) + " kbps";
                    }
                    if (!string.IsNullOrEmpty(stereo)) {
                        // Only "1" means stereo; any other value reads as mono. After a bitrate
                        // the text continues with ", estéreo", otherwise it starts with a space.
                        negotiated = negotiated + (negotiated.Length > 0 ? ", " : " ") + (stereo == "1" ? "estéreo" : "mono");
                    }
                    if (negotiated.Length > 0) {
                        negotiated += ".";
                    }
                }
                string outgoing = micOn ? string.Format("Saindo agora: {0} kbps.", kbps) : "Seu microfone está desativado, então nada está saindo agora. Abra o microfone e meça de novo.";
                Announce(config + outgoing + negotiated, true);
            } catch (Exception ex) {
                Announce("Não foi possível medir a voz: " + ex.Message, true);
            }
        }

        async void CameraButton_Click(object sender, RoutedEventArgs e) {
            await ToggleCameraAsync();
        }

        async Task ToggleCameraAsync() {
            // The camera is only offered while a call is connected with a voice id.
            if (_activeCall == null || _callVoiceId == null) {
                Announce("A câmera funciona durante uma chamada conectada.", true);
                return;
            }
            await SetCameraAsync(!_cameraOn);
        }

        async Task SetCameraAsync(bool on, bool quiet = false) {
            try {
                await _audio.SetCameraAsync(on);
                // State and buttons change only after _audio succeeds, so a failure leaves the
                // earlier state.
                _cameraOn = on;
                SyncCameraButtons();
                if (on) ShowVideoArea(true);
                else {
                    // Turning off hides the video area only when no other video is shown.
                    if (_videoCount == 0) ShowVideoArea(false);
                }
                if (!quiet)
                    Announce(on ? "Câmera ligada." : "Câmera desligada.", true);
            } catch (Exception ex) {
                // On failure, video is disabled in the page script and the state is forced to off,
                // whichever way the toggle went.
                await EvalJsAsync("window.__quaronia.setVideoEnabled(false)");
                _cameraOn = false;
                SyncCameraButtons();
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível usar a câmera: " + ex.Message, true);
            }
        }

        async Task StartCameraForVideoCallAsync(CallDto call) {
            // Ignores non-video calls, and a camera that is already on, so no second toggle
            // happens.
            if (call == null || !call.video || _cameraOn) return;
            await SetCameraAsync(true);
        }

        static async Task DisposeWhenDoneAsync(System.Threading.Tasks.Task worker, System.Threading.CancellationTokenSource cancellation) {
            try {
                await worker.ConfigureAwait(false);
            } finally {
                // Runs even if the worker faults or is cancelled; the worker's exception still
                // reaches the caller.
                cancellation.Dispose();
            }
        }

        async Task LoadClientMusicSourceAsync(System.Threading.Tasks.Task previousWorker, ApiClient api, string roomId, MusicPanel panel, System.Threading.CancellationToken cancellationToken) {
            // Waiting here keeps polling for the new room from starting before the old loop ends.
            await previousWorker.ConfigureAwait(false);
            bool supported = false;
            string preparedEntryId = null;
            while (!cancellationToken.IsCancellationRequested) {
                try {
                    MusicSourceRequestDto request;
                    // The linked source gives each request a 5-second limit while still honouring
                    // the outer cancellation.
                    using (var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) {
                        timeout.CancelAfter(TimeSpan.FromSeconds(5));
                        request = await api.GetMusicSourceRequestAsync(roomId, timeout.Token).ConfigureAwait(false);
                    }
                    // Support is reported once, on the first successful response.
                    if (!supported) {
                        SetClientMusicSourceSupport(panel, true, cancellationToken);
                        supported = true;
                    }
                    // preparedEntryId stops the same entry being prepared on every poll; a null
                    // request clears it, so that entry can be prepared again later.
                    if (request != null && !string.IsNullOrEmpty(request.entry_id) && request.entry_id != preparedEntryId) {
                        preparedEntryId = request.entry_id;
                        await PrepareMusicSourceAsync(api, roomId, request, cancellationToken).ConfigureAwait(false);
                    } else if (request == null) {
                        preparedEntryId = null;
                    }
                } catch (ApiException ex) when (ex.StatusCode == 404 || ex.StatusCode == 405) {
                    // 404 or 405 means the server has no such endpoint, so polling stops, and
                    // support is withdrawn only if it had been reported.
                    if (supported) SetClientMusicSourceSupport(panel, false, cancellationToken);
                    break;
                } catch (Exception) {
                }
                // Other failures, including the 5-second timeout, are swallowed and retried after
                // this 2-second pause; cancellation during the pause ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            }
        }
    }
}
