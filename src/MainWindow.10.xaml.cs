/*
 * Drives the main window's voice features: toggling the live microphone, recording voice messages,
 * uploading finished recordings, loading room recordings and sending room text chat. Recording is
 * coordinated through shared flags (_recordStarting, _isRecording, _recordStopping,
 * _cancelCurrentRecording, _stopRequestedDuringStart), so a toggle, stop or cancel that arrives at
 * any stage is routed correctly. StopRecordingAsync only stops the audio layer. The upload happens
 * later in OnRecordedNoteAsync, which reads the scope and target that were stored when recording
 * started and then calls FinishRecordingState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        // =====================================================================
        // Microfone ao vivo
        // =====================================================================

        private async Task ToggleLiveMicAsync()
        {
            // The mic can only be toggled inside a connected voice room. Otherwise the user hears
            // the error earcon and the method returns without touching _liveMicOn.
            if (!_voiceConnected)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Entre em uma sala com a letra E antes de abrir o microfone.", true);
                return;
            }

            try
            {
                // The new state is committed to _liveMicOn only after SetMicAsync succeeds, so the
                // flag does not run ahead of the audio layer.
                bool micOn = !_liveMicOn;
                await _audio.SetMicAsync(micOn);
                _liveMicOn = micOn;
                _audio.PlayEarconFireAndForget(micOn ? "micOpen" : "micClose");
                UpdateVoiceButtons();
                Announce(micOn ? "Microfone ativado." : "Microfone desativado.", true);
            }
            catch (Exception ex)
            {
                // Any failure forces the state to off, even when the request was to turn the mic
                // off.
                _liveMicOn = false;
                UpdateVoiceButtons();
                _audio.PlayEarconFireAndForget("error");
                Announce("Erro ao alternar microfone: " + ex.Message, true);
            }
        }

        // =====================================================================
        // Gravação de mensagens de voz
        // =====================================================================

        private async Task ToggleRecordingAsync(string scope, string targetId)
        {
            // While a stop is in progress, further toggles are ignored so a second stop is never
            // issued.
            if (_recordStopping)
                return;

            // A toggle that arrives while a recording is still starting is treated as a cancel.
            // CancelRecordingAsync sets the flags that StartRecordingAsync checks after its
            // awaits.
            if (_recordStarting)
            {
                await CancelRecordingAsync();
                return;
            }

            if (_isRecording)
            {
                // Only the scope is compared, not the target. For example, pressing the toggle in
                // a "dm" conversation while a room recording runs is ignored with a message.
                if (_recordingScope == scope)
                {
                    await StopRecordingAsync();
                }
                else
                {
                    Announce("Ação ignorada: você já está gravando uma mensagem de voz nesta conversa. Pare a gravação atual para iniciar outra.", false);
                }
            }
            else
            {
                await StartRecordingAsync(scope, targetId);
            }
        }

        private async Task StartRecordingAsync(string scope, string targetId)
        {
            if (_isRecording)
                return;

            // A voice message cannot be recorded while push-to-talk is live or still waiting for
            // the floor.
            if (_pttLiveActive || _pttWaitingFloor)
            {
                Announce("Encerre o PTT ao vivo antes de gravar uma mensagem de voz.", true);
                return;
            }

            if (string.IsNullOrEmpty(targetId))
            {
                Announce(scope == "dm" ? "Selecione um contato primeiro." : "Selecione uma sala primeiro.", true);
                return;
            }

            // These flags are reset before the first await, so a cancel that arrives during audio
            // preparation is seen below.
            _recordStarting = true;
            _stopRequestedDuringStart = false;
            _cancelCurrentRecording = false;

            try
            {
                try
                {
                    await EnsureAudioReadyWithPrefsAsync();
                    // If the recording was cancelled while audio was being prepared, this returns
                    // before scope or target are stored. The finally block still clears
                    // _recordStarting.
                    if (_cancelCurrentRecording)
                        return;

                    // Scope and target are stored before audio starts because OnRecordedNoteAsync
                    // reads them when the recorded note arrives.
                    _recordingScope = scope;
                    _recordingTargetId = targetId;
                    await _audio.StartRecordingAsync(_prefs.Bitrate);

                    // _isRecording becomes true only after the audio layer has started. A cancel
                    // during start therefore cannot call StopRecordingAsync itself, and relies on
                    // the _stopRequestedDuringStart check below.
                    _isRecording = true;
                    _recStartedAt = DateTime.UtcNow;
                    _recTimer.Start();
                    UpdateModeButtons();

                    // Pedido de parada feito enquanto a gravação ainda iniciava.
                    if (_stopRequestedDuringStart)
                    {
                        // Because cancel also sets _cancelCurrentRecording, this stop is silent
                        // and OnRecordedNoteAsync discards the audio.
                        await StopRecordingAsync();
                        return;
                    }

                    _audio.PlayEarconFireAndForget("micOpen");
                    Announce("Gravando mensagem de voz. Pressione Ctrl+R para enviar ou Esc para cancelar.", true);
                }
                catch (Exception ex)
                {
                    _audio.PlayEarconFireAndForget("error");
                    Announce("Não foi possível iniciar a gravação: " + ex.Message, true);
                }
            }
            finally
            {
                // This runs on every exit path, including the early cancel return and exceptions,
                // so the starting state never sticks.
                _recordStarting = false;
                UpdateDmComposerAction();
            }
        }

        private async Task StopRecordingAsync()
        {
            if (!_isRecording || _recordStopping)
                return;

            // On success this method does not clear _recordStopping. OnRecordedNoteAsync calls
            // FinishRecordingState when the note is delivered, and the catch below calls it on
            // failure.
            _recordStopping = true;

            try
            {
                await _audio.StopRecordingAsync();
                // Cancelled stops stay quiet because CancelRecordingAsync plays its own earcon and
                // announcement.
                if (!_cancelCurrentRecording)
                {
                    _audio.PlayEarconFireAndForget("micClose");
                    Announce("Gravação encerrada. Enviando mensagem de voz...", true);
                }
            }
            catch (Exception ex)
            {
                FinishRecordingState();
                Announce("Erro ao parar gravação: " + ex.Message, true);
            }
        }

        private async Task CancelRecordingAsync()
        {
            if (!_isRecording && !_recordStarting)
                return;

            // Two flags are set. _cancelCurrentRecording makes the stop silent and makes
            // OnRecordedNoteAsync drop the audio. _stopRequestedDuringStart makes a start that is
            // still running stop as soon as audio begins.
            _cancelCurrentRecording = true;
            _stopRequestedDuringStart = true;

            // While only starting, nothing is recording yet, so no stop is issued here. The cancel
            // is announced right away even though the start is still pending.
            if (_isRecording)
                await StopRecordingAsync();

            _audio.PlayEarconFireAndForget("cancelled");
            Announce("Gravação cancelada. Nenhum áudio foi enviado.", true);
        }

        private async Task SendTestAudioAsync(string scope, string targetId)
        {
            try
            {
                Announce("Gerando áudio de teste em Opus, aguarde dois segundos...", false);
                await EnsureAudioReadyWithPrefsAsync();

                // The test audio uses the same fields a real recording sets, so
                // OnRecordedNoteAsync sees a non-cancelled note with this scope and target.
                _cancelCurrentRecording = false;
                _recordingScope = scope;
                _recordingTargetId = targetId;
                await _audio.GenerateTestAudioAsync(_prefs.Bitrate);
            }
            catch (Exception ex)
            {
                Announce("Não foi possível gerar áudio de teste: " + ex.Message, true);
            }
        }

        private async Task OnRecordedNoteAsync(RecordedNoteArgs args)
        {
            // The cancel flag, scope and target are captured before FinishRecordingState runs. The
            // flag is also cleared so the next recording starts uncancelled.
            bool cancelled = _cancelCurrentRecording;
            _cancelCurrentRecording = false;
            string scope = _recordingScope;
            string targetId = _recordingTargetId;
            FinishRecordingState();

            // State is cleared first, so cancelled, null or empty notes are dropped without
            // leaving the recorder busy.
            if (cancelled || args == null || string.IsNullOrEmpty(args.AudioBase64))
                return;

            try
            {
                // The audio is decoded once. The bytes feed the cache file and the size shown to
                // the user, while the original Base64 string goes to the API.
                byte[] bytes = Convert.FromBase64String(args.AudioBase64);

                // The DM path needs a target. Any other scope, or a "dm" scope with no target,
                // goes to the room path.
                if (scope == "dm" && !string.IsNullOrEmpty(targetId))
                {
                    VoiceNoteDto note = await _api.CreateVoiceNoteAsync(targetId, args.Mime, args.AudioBase64);
                    string cacheKey = "dm-note-" + note.id;
                    string path = AudioCacheStore.SaveBytes(cacheKey, note.codec, bytes);

                    // The note is added to the visible list only if that contact is still open.
                    // Otherwise it is just cached.
                    if (_activeContactId == targetId)
                        AddOrUpdateDmAudio(note, path, bytes.Length);

                    _audio.PlayEarconFireAndForget("msgSent");
                    UpdateVaultStats();
                    Announce(string.Format("Mensagem de voz privada enviada ({0}).", AudioCacheStore.FormatBytes(bytes.Length)), false);
                }
                else
                {
                    // An empty target falls back to the room that is currently active.
                    string roomId = string.IsNullOrEmpty(targetId) ? _activeRoomId : targetId;
                    RoomRecordingDto rec = await _api.CreateRoomRecordingAsync(roomId, args.Mime, args.AudioBase64);
                    string cacheKey = "room-rec-" + rec.id;
                    string path = AudioCacheStore.SaveBytes(cacheKey, rec.codec, bytes);

                    if (_activeRoomId == roomId)
                        AddOrUpdateRoomAudio(rec, path, bytes.Length);

                    _audio.PlayEarconFireAndForget("msgSent");
                    UpdateVaultStats();
                    Announce(string.Format("Mensagem de voz enviada no histórico da sala ({0}).", AudioCacheStore.FormatBytes(bytes.Length)), false);
                }
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Erro ao enviar mensagem de voz: " + ex.Message, true);
            }
        }

        // =====================================================================
        // Sala: gravações e chat
        // =====================================================================

        private async Task LoadRoomRecordingsAsync(bool reset)
        {
            if (!_api.IsAuthenticated || string.IsNullOrEmpty(_activeRoomId))
                return;

            try
            {
                // A reset rewinds the cursor to 0 to fetch from the start. Polls fetch only
                // recordings newer than _lastRoomRecId.
                if (reset)
                    _lastRoomRecId = 0;

                List<RoomRecordingDto> recordings = await _api.ListRoomRecordingsAsync(_activeRoomId, _lastRoomRecId);
                if (recordings != null)
                {
                    for (int i = 0; i < recordings.Count; i++)
                    {
                        RoomRecordingDto rec = recordings[i];
                        // The cursor keeps the highest id seen, so the result order does not
                        // matter.
                        if (rec.id > _lastRoomRecId)
                            _lastRoomRecId = rec.id;

                        string cacheKey = "room-rec-" + rec.id;
                        string path = AudioCacheStore.GetPath(cacheKey, rec.codec);
                        // A cached file is used if it exists. Otherwise the entry gets a null path
                        // and size 0.
                        long size = File.Exists(path) ? new FileInfo(path).Length : 0L;
                        AddOrUpdateRoomAudio(rec, File.Exists(path) ? path : null, size);
                    }
                }

                // The feed is trimmed and recounted after every load, both full reloads and
                // incremental polls.
                TrimFeed(_roomFeed, 60);
                _txtRoomAudioCount.Text = string.Format("{0} item(ns) na sala", _roomFeed.Count);
            }
            catch (Exception ex)
            {
                // Only a full reload reports the failure. Background polls stay silent.
                if (reset)
                    Announce("Erro ao carregar gravações da sala: " + ex.Message, false);
            }
        }

        private async Task SendRoomChatAsync()
        {
            if (!_api.IsAuthenticated)
                return;

            // Input is trimmed, so whitespace-only text is never sent.
            string text = _txtRoomChatInput.Text.Trim();
            if (string.IsNullOrEmpty(text))
                return;

            if (string.IsNullOrEmpty(_activeRoomId))
            {
                Announce("Entre em uma sala para enviar mensagens.", true);
                return;
            }

            try
            {
                RoomMessageDto msg = await _api.SendRoomMessageAsync(_activeRoomId, text);
                // The input is cleared only after the server accepts the message, so failed text
                // stays in the box.
                _txtRoomChatInput.Clear();

                // The message cursor only moves forward. A lower id leaves it unchanged.
                if (msg.id > _lastRoomMsgId)
                    _lastRoomMsgId = msg.id;

                AddRoomTextEntry(msg, false);
                _audio.PlayEarconFireAndForget("msgSent");
            }
            catch (Exception ex)
            {
                Announce("Erro ao enviar mensagem na sala: " + ex.Message, true);
            }
        }
    }
}
