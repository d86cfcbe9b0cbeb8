/*
 * Runs the client side of a one-to-one call: timing out a call left ringing, sending accept,
 * decline or end to the server, joining and leaving the call's voice room, and toggling the
 * microphone. The methods share _activeCall as the current call, and after each await they check
 * that _activeCall still has the same id before changing anything, so a call ended or replaced
 * during a request is not overwritten. _callVoiceId records which call owns the joined audio room,
 * _connectingCallId stops a second join from starting, and _callMuted carries a mute choice made
 * while ringing into the connected call.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async Task TimeoutUnansweredCallAsync()
        {
            // Keeps the call seen before the await, so the check after the request can tell
            // whether _activeCall changed meanwhile.
            var call = _activeCall;
            if (call == null || call.state != "ringing") return;
            // The callee declines and the caller ends, and the same flag picks the missed-call or
            // no-answer earcon and message.
            bool iAmCallee = _me != null && call.callee_id == _me.id;
            string peerId = iAmCallee ? call.caller_id : call.callee_id;
            string peerName = ResolveUserName(peerId);
            // A failed request is ignored, so the local cleanup below still runs.
            try { await _api.CallActionAsync(call.id, iAmCallee ? "decline" : "end"); } catch { }
            // A call accepted during the request, or another call taken meanwhile, is left as it is.
            if (_activeCall != null && (_activeCall.id != call.id || _activeCall.state != "ringing")) return;
            // Also reached when _activeCall is already null, so cleanup repeats harmlessly after a
            // call that was cleared elsewhere.
            _activeCall = null;
            _callMuted = false;
            _callTimer.Stop();
            if (_ringTimer != null) _ringTimer.Stop();
            CloseCallWindow();
            if (_callBanner != null) _callBanner.Visibility = Visibility.Collapsed;
            if (_btnHeaderCallJump != null) _btnHeaderCallJump.Visibility = Visibility.Collapsed;
            UpdateStartCallButtonVisibility();
            _audio.PlayEarconFireAndForget(iAmCallee ? "callMissed" : "callNoAnswer");
            Announce(iAmCallee ? "Chamada perdida de " + peerName + "." : "Chamada encerrada: " + peerName + " não atendeu após " + CALL_RING_TIMEOUT_SECONDS + " segundos.", true);
        }

        private async Task HandleCallAction(string action)
        {
            if (_activeCall == null) return;
            var id = _activeCall.id;
            try
            {
                var call = await _api.CallActionAsync(id, action);
                // If the user ended or switched calls while the request ran, the server's reply no
                // longer applies to the current call.
                if (_activeCall == null || _activeCall.id != id) return;
                // Only "accept" connects audio; any other action is treated as finishing the call
                // and tears it down locally.
                if (action == "accept") await ConnectCallVoiceAsync(call);
                else
                {
                    if (_ringTimer != null) _ringTimer.Stop();
                    _callTimer.Stop();
                    _callMuted = false;
                    // Cleared before leaving the room, so a ConnectCallVoiceAsync still joining
                    // sees the change after its join and leaves the room itself.
                    _activeCall = null;
                    await LeaveCallVoiceAsync(id);
                    CloseCallWindow();
                    _callBanner.Visibility = Visibility.Collapsed;
                    if (_btnHeaderCallJump != null) _btnHeaderCallJump.Visibility = Visibility.Collapsed;
                    UpdateStartCallButtonVisibility();
                    try { Activate(); } catch { }
                    _audio.PlayEarconFireAndForget("callEnded");
                    Announce("Chamada encerrada.", true);
                }
            }
            catch (Exception ex) { Announce("Erro na chamada: " + ex.Message, true); }
        }

        // Conecta a voz da chamada numa sala própria ("call-<id>") — entra no mudo se o usuário
        // silenciou. A duração da chamada só começa de
        // verdade com o peer conectado (aqui).
        private async Task ConnectCallVoiceAsync(CallDto call)
        {
            // Proceeds only for an accepted call, with no other join in progress and without
            // rejoining the room this call already holds.
            if (call == null || call.state != "accepted" || _connectingCallId != null || _callVoiceId == call.id) return;
            _connectingCallId = call.id;
            try
            {
                await EnsureAudioReadyWithPrefsAsync();
                var tok = await _api.GetVoiceTokenAsync(string.IsNullOrEmpty(call.room) ? "call-" + call.id : call.room);
                if (_activeCall == null || _activeCall.id != call.id) return;
                await _audio.JoinRoomAsync(tok.url, tok.token);
                // Set right after joining, so that LeaveCallVoiceAsync passes its id check if the
                // call was dropped during the join.
                _callVoiceId = call.id;
                // usuário encerrou/trocou a chamada enquanto conectava → sai da sala
                if (_activeCall == null || _activeCall.id != call.id) { await LeaveCallVoiceAsync(call.id); return; }
                _voiceConnected = true;
                // Entra no mudo, se foi o que o usuário escolheu.
                await _audio.SetMicAsync(!_callMuted);
                // The mic change is another await, so the call is checked again before any timer
                // or banner is touched.
                if (_activeCall == null || _activeCall.id != call.id) return;
                _liveMicOn = !_callMuted;
                _callSeconds = 0;
                if (_ringTimer != null) _ringTimer.Stop();
                _callTimer.Start();
                UpdateCallBanner(call);
                SyncCallMuteButtons();
                _audio.PlayEarconFireAndForget("callConnected");
                string ev = call.video ? "Chamada de vídeo" : "Chamada de voz";
                Announce(_callMuted ? ev + " conectada com microfone silenciado." : ev + " conectada.", true);
                await OnCallConnectedVideoAsync(call);
            }
            catch (Exception ex)
            {
                // Se a chamada ainda é a mesma (falha do join, do token, do teste-mic), avisa o erro real.
                if (_activeCall != null && _activeCall.id == call.id)
                    Announce("Falha ao conectar áudio da chamada: " + ex.Message, true);
            }
            finally { _connectingCallId = null; }
        }

        private async Task LeaveCallVoiceAsync(string callId)
        {
            // Does nothing unless the audio room belongs to this call, so a stale id never
            // disconnects a different call's room.
            if (_callVoiceId != callId) return;
            // State is cleared before the await, so code running during the leave already sees
            // audio as disconnected.
            _callVoiceId = null; _voiceConnected = false; _liveMicOn = false;
            OnCallEndedVideo();           // fecha a janela de vídeo se estava aberta
            try
            {
                await _audio.LeaveRoomAsync();
            }
            catch { }
        }

        private async Task ToggleCallMuteAsync()
        {
            if (_activeCall == null) return;
            var id = _activeCall.id;
            // The flag flips even while ringing, and ConnectCallVoiceAsync applies it to the mic
            // when the call connects.
            _callMuted = !_callMuted;
            bool wasConnected = _voiceConnected && _callVoiceId == id; // áudio já está/esteve conectado nesta chamada?
            if (wasConnected)
            {
                await _audio.SetMicAsync(!_callMuted);
                // After the mic await the call may have ended, and then the buttons and status
                // text are left alone.
                if (_activeCall == null || _activeCall.id != id) return;
                _liveMicOn = !_callMuted;
            }
            SyncCallMuteButtons();
            if (_txtCallWinStatus != null)
            {
                // área da janela de chamada: mesmo "Em chamada • Duração: …" do cabeçalho (sem
                // redundância de estado aqui)
                if (_activeCall.state == "accepted")
                    _txtCallWinStatus.Text = $"Em chamada • Duração: {FormatDuration(_callSeconds)} • {(_callMuted ? "Microfone silenciado" : "Microfone ativo")}";
                else
                    _txtCallWinStatus.Text = _callMuted ? "Aguardando atendimento • Microfone silenciado" : "Aguardando atendimento • Microfone ativo";
            }
            // sem o efeito sonoro — o botão já anuncia (mudo/desmudo)
            if (wasConnected) Announce(_callMuted ? "Microfone silenciado." : "Microfone reativado.", true);
            else Announce(_callMuted ? "A chamada iniciará no mudo quando for atendida." : "A chamada iniciará com o microfone ativo.", true);
        }

    }
}
