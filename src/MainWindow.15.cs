using System;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace QuaroNia
{
    public partial class MainWindow
    {
    /// <summary>
    /// Switches local state from waiting to transmitting under a server grant. The start time
    /// recorded here is what MonitorPttLiveAsync measures against for the 58-second cutoff, so it
    /// must be set before the renew timer starts.
    /// </summary>
    private async Task StartPttLiveAsync(string grantId, VoiceConnectionDto voice)
    {
        _pttWaitingFloor = false;
        _pttLiveGrantId = grantId;
        _pttLiveStartedAt = DateTime.UtcNow;

        if (_pttLiveScope == "room")
        {
            // Reutiliza a voz da sala sem fechar o canal; o estado do mic contínuo
            // é guardado para ser restaurado no fim.
            _pttLivePreviousContinuousMic = _liveMicOn;
            // The room voice is rejoined only when it is not connected or is connected to a
            // different room. The existing connection to the target room is reused, so the voice
            // channel is not torn down.
            if (!_voiceConnected || _joinedRoomId != _pttLiveTargetId)
            {
                // A grant can arrive without voice credentials. In a room a fresh token is
                // fetched, while the DM branch throws instead.
                if (voice == null || string.IsNullOrEmpty(voice.token))
                {
                    voice = await _api.GetVoiceTokenAsync(_pttLiveTargetId);
                }
                _appliedRoomAudio = AudioOfRoom(_pttLiveTargetId);
                await _audio.JoinRoomAsync(voice.url, voice.token, _appliedRoomAudio);
                // Joining room voice replaces any call voice, so the call id is cleared before the
                // room is marked as joined.
                _callVoiceId = null;
                _voiceConnected = true;
                SetJoinedRoom(_pttLiveTargetId);
                UpdateVoiceButtons();
                UpdateActiveRoomHeader();
            }
            // Abre o mic agora.
            await _audio.PttSetMicAsync(true, false);
            _pttLiveActive = true;
            if (_txtPttLiveStatus != null)
            {
                _txtPttLiveStatus.Text = "PTT ao vivo: transmitindo na sala (silencioso).";
            }
        }
        else
        {
            // DM: canal privado dedicado, sem misturar com a voz de grupo.
            if (voice == null || string.IsNullOrEmpty(voice.token))
                throw new InvalidOperationException("Token de canal PTT privado ausente.");
            await _audio.PttJoinAsync(voice.url, voice.token, true);
            _pttLiveActive = true;
            if (_txtPttDmStatus != null)
            {
                _txtPttDmStatus.Text = "PTT privado ao vivo: transmitindo para "
                    + (string.IsNullOrEmpty(_pttContactName) ? "contato" : _pttContactName) + ".";
            }
        }
        // The timer drives MonitorPttLiveAsync, which renews the grant and enforces the time
        // limit. ReleasePttLiveAsync stops it.
        _pttRenewTimer?.Start();
        _audio.PlayEarconFireAndForget("pttStart");
        UpdatePttLiveUi();
        Announce(_pttLiveScope == "dm"
            ? "Transmitindo PTT privado ao vivo."
            : "Transmitindo PTT ao vivo na sala.", true);

        // Tecla solta antes da resposta do servidor: encerra a transmissão.
        if (!IsPttStillHeld())
        {
            await ReleasePttLiveAsync("Tecla solta antes da resposta");
        }
    }

    private async Task ReleasePttLiveAsync(string reason)
    {
        // The state is captured into locals and the fields are cleared before any await. A monitor
        // tick or key event that runs during the awaits then sees the slot as already free and
        // does not release it twice.
        var wasLive = _pttLiveActive;
        var wasWaiting = _pttWaitingFloor;
        var scope = _pttLiveScope;
        var channelKey = _pttLiveChannelKey;
        var grantId = _pttLiveGrantId;
        // Contínuo estava ligado antes do floor PTT? Restaura se sim.
        var restoreContinuous = _pttLivePreviousContinuousMic;
        _pttLiveActive = false;
        _pttWaitingFloor = false;
        _pttLiveToggleMode = false;
        _pttLiveKeyHeld = false;
        _pttLiveChannelKey = null;
        _pttLiveGrantId = null;
        _pttRenewTimer?.Stop();
        UpdatePttLiveUi();

        try
        {
            if (wasLive)
            {
                // In a room, the mic is muted only if continuous mic was off before PTT and room
                // voice is still connected. If continuous mic was on, the mic is left open.
                if (scope == "room" && !restoreContinuous && _voiceConnected)
                {
                    // Não tinha contínuo: cala o mic de novo mantendo
                    // o canal de voz da sala conectado.
                    try { await _audio.PttSetMicAsync(false, false); } catch { /* melhor esforço */ }
                }
                else if (scope != "room")
                {
                    // DM: sem canal de sala para preservar — sai do canal privado.
                    try { await _audio.PttLeaveAsync(); } catch { /* melhor esforço */ }
                    // The page's private channel is gone, including one joined to listen.
                    _pttIncomingChannelKey = null;
                }
                // room+restoreContinuous: fica conectado.
            }
            // The server release is sent whenever a channel key was held, even if the slot was
            // only being waited for. This also cancels a queued request.
            if (!string.IsNullOrEmpty(channelKey))
            {
                try
                {
                    await _api.PttReleaseAsync(channelKey, grantId);
                }
                catch
                {
                    // melhor esforço
                }
            }
        }
        finally
        {
            if (_txtPttLiveStatus != null)
            {
                _txtPttLiveStatus.Text = "PTT ao vivo: livre (segure F9 ou Ctrl+Shift+Espaço; para gravar mensagem de voz, use o botão Gravar mensagem de voz no privado).";
            }
            if (_txtPttDmStatus != null)
            {
                _txtPttDmStatus.Text = PttIdleText();
            }
            UpdatePttLiveUi();
            if (wasLive)
            {
                _audio.PlayEarconFireAndForget("pttStop");
                Announce("Transmissão PTT encerrada.", false);
            }
            else if (wasWaiting)
            {
                Announce("Pedido de vez no PTT cancelado.", false);
            }
        }
    }

    private async Task MonitorPttLiveAsync()
    {
        if (!_api.IsAuthenticated) return;
        if (_pttLiveActive && !string.IsNullOrEmpty(_pttLiveChannelKey)
            && !string.IsNullOrEmpty(_pttLiveGrantId))
        {
            // The release happens at 58 seconds, two seconds before the 60-second limit that is
            // announced, so it comes before the server limit. The check runs only on timer ticks,
            // so the real cutoff can be later by up to one tick interval.
            if ((DateTime.UtcNow - _pttLiveStartedAt).TotalSeconds >= 58)
            {
                await ReleasePttLiveAsync("Tempo máximo atingido");
                Announce("Limite máximo de 60 segundos do PTT atingido.", true);
                return;
            }
            // A renew failure is treated as a lost grant. The transmission is stopped instead of
            // being retried.
            bool renewFailed = false;
            try
            {
                await _api.PttRenewAsync(_pttLiveChannelKey, _pttLiveGrantId);
            }
            catch
            {
                renewFailed = true;
            }
            if (renewFailed)
            {
                await ReleasePttLiveAsync("Concessão expirada");
            }
        }
        else if (_pttWaitingFloor && !string.IsNullOrEmpty(_pttLiveScope)
            && !string.IsNullOrEmpty(_pttLiveTargetId))
        {
            // Aguardando o floor: poll do estado para detectar grant pronto.
            try
            {
                // The place in the queue lapses unless it is renewed like a grant.
                await _api.PttRenewAsync(_pttLiveChannelKey);
                var status = await _api.PttStatusAsync(_pttLiveScope, _pttLiveTargetId);
                // A grant is accepted only when the server marks it as this user's and gives a
                // grant id. Other statuses keep the wait going.
                if (status != null && status.is_mine && !string.IsNullOrEmpty(status.grant_id))
                {
                    await StartPttLiveAsync(status.grant_id, status.voice);
                }
            }
            catch
            {
                // Mantém a espera; próximo tick tenta.
            }
        }
    }

    /// <summary>
    /// Lado passivo: um contato pode estar falando no meu PTT privado. Quando há
    /// transmissão ativa, entro no canal dedicado e ouço até o transmissor soltar.
    /// </summary>
    private async Task MonitorPttIncomingAsync()
    {
        // Incoming DM audio is skipped while this user is sending DM PTT, because both use the
        // same PttJoin/PttLeave private channel.
        if (!_api.IsAuthenticated || (_pttLiveActive && _pttLiveScope == "dm")) return;
        try
        {
            var inc = await _api.PttIncomingAsync();
            if (inc != null && inc.active && inc.voice != null && !string.IsNullOrEmpty(inc.voice.token))
            {
                // The channel is joined only when the channel key changes. Repeated polls for the
                // same transmission do not rejoin or announce again; the key is kept only once the
                // join succeeded, so a failed join is tried again on the next poll.
                if (_pttIncomingChannelKey != inc.channel_key)
                {
                    _pttIncomingFromName = inc.from_name ?? "Contato";
                    await EnsureAudioReadyWithPrefsAsync();
                    await _audio.PttJoinAsync(inc.voice.url, inc.voice.token, false);
                    _pttIncomingChannelKey = inc.channel_key;
                    if (_txtPttDmStatus != null)
                    {
                        _txtPttDmStatus.Text = "Ouvindo PTT privado ao vivo de " + _pttIncomingFromName + "...";
                    }
                    _audio.PlayEarconFireAndForget("pttIncoming");
                    Announce("PTT privado ao vivo de " + _pttIncomingFromName + ".", true);
                }
            }
            else if (!string.IsNullOrEmpty(_pttIncomingChannelKey))
            {
                _pttIncomingChannelKey = null;
                _pttIncomingFromName = null;
                try { await _audio.PttLeaveAsync(); } catch { }
                if (_txtPttDmStatus != null) _txtPttDmStatus.Text = PttIdleText();
            }
        }
        catch
        {
            // melhor esforço; próximo tick tenta
        }
    }

    private async void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var modifiers = System.Windows.Input.Keyboard.Modifiers;

        // A null setting counts as "None", which turns keyboard PTT off.
        var activationKey = _settings.Settings.PttActivationKey ?? "None";

        if (activationKey == "None")
        {
            return;
        }

        // Usa Keyboard.IsKeyDown (estado físico em tempo real) em vez
        // de rastrear eventos.
        var isCtrlDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl);
        var isShiftDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
        var isAltDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);
        // On release the physical state of the released key already reads as up, so a released
        // modifier still counts as held for matching the binding.
        if (e.IsUp)
        {
            isCtrlDown |= key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl;
            isShiftDown |= key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift;
            isAltDown |= key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt;
        }
        bool shouldHandle = false;

        switch (activationKey)
        {
            case "CtrlShift":
                // With Ctrl+Shift held, either modifier or Space qualifies. The combination then
                // fires no matter which of the keys is pressed last.
                shouldHandle = isCtrlDown && isShiftDown && (key == System.Windows.Input.Key.Space || key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift || key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl);
                break;
            case "Alt":
                shouldHandle = isAltDown && (key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt);
                break;
            case "Ctrl":
                shouldHandle = isCtrlDown && (key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl);
                break;
            case "Shift":
                shouldHandle = isShiftDown && (key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift);
                break;
            case "F9":
                shouldHandle = key == System.Windows.Input.Key.F9;
                break;
            case "F10":
                shouldHandle = key == System.Windows.Input.Key.F10;
                break;
            case "F11":
                shouldHandle = key == System.Windows.Input.Key.F11;
                break;
            case "F12":
                shouldHandle = key == System.Windows.Input.Key.F12;
                break;
            case "MouseLeft":
            case "MouseRight":
            case "MouseMiddle":
            case "MouseX1":
            case "MouseX2":
            case "MouseWheelUp":
            case "MouseWheelDown":
                return; // Mouse não é tratado no teclado.
            default:
                return;
        }

        if (!shouldHandle)
        {
            return;
        }

        var keyName = key.ToString();
        // The key is marked handled only when it matches the PTT binding, so other shortcuts keep
        // working.
        e.Handled = true;

        bool isDown = e.IsDown;
        if (isDown)
        {
            // Auto-repeat sends repeated KeyDown events while the key is held. The held flag makes
            // the press fire only once.
            if (!_pttLiveKeyHeld)
            {
                _pttLiveKeyHeld = true;
                HandlePttPress(e.Key.ToString(), keyName);
            }
            return;
        }

        // A release is sent only if a press was recorded. ReleasePttLiveAsync clears this flag, so
        // a KeyUp after a forced stop does nothing.
        if (_pttLiveKeyHeld)
        {
            _pttLiveKeyHeld = false;
            HandlePttRelease(e.Key.ToString(), keyName);
        }
    }
    }
}
