/*
 * Handles the program's server events and its live push-to-talk in private messages.
 * HandleServerEventAsync turns one server event into refreshes of rooms, messages, contacts or
 * calls, and returns the text to announce, or null. RefreshContactStatusAsync copies fresh online
 * flags onto the contacts already listed. LeaveCurrentRoomLocallyAsync clears the joined and
 * viewed room. AcquirePttLiveAsync asks the server for the floor and then either transmits or
 * waits in a queue. BeginPttTransmissionAsync opens the voice room. These methods share the room
 * ids, the PTT flags and grant id, the renew timer, _voiceConnected and _callVoiceId.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async Task<string> HandleServerEventAsync(ServerEventDto ev)
        {
            // A null event or an empty kind triggers no refresh and yields no announcement.
            if (ev == null || string.IsNullOrEmpty(ev.kind)) return null;

            // Needs both a known current account and a non-empty account_id; it keeps the user
            // from hearing about their own joins, leaves, kicks, renames and deletions.
            bool isSelf = _me != null && !string.IsNullOrEmpty(ev.account_id) && ev.account_id == _me.id;
            string who = string.IsNullOrWhiteSpace(ev.label) ? "Um usuário" : ev.label;
            string where = string.IsNullOrWhiteSpace(ev.room_title) ? "sala" : ev.room_title;
            // Compared only with the joined room, not the room being viewed; it is used only at
            // the end to copy join and leave lines into the room log.
            bool isInCurrentRoom = !string.IsNullOrEmpty(ev.room_id)
                && ev.room_id == _joinedRoomId;
            string accessibleAnnouncement = null;
            // This preference gates only the join and leave cases below; kicks, bans, renames and
            // deletions are announced regardless of it.
            bool generalPresenceAllowed = _prefs.AnnounceConnections;

            // The room list is reloaded first; the open room is cleared and then reloaded only
            // when the event names the joined or viewed room. Because string == treats two nulls
            // as equal, an event with no room_id while no room is joined also takes this path.
            if (ev.kind == "rooms.changed" || ev.kind == "active_group_call.changed")
            {
                await LoadRoomsAsync();
                if (ev.room_id == _joinedRoomId || ev.room_id == _activeRoomId)
                {
                    ClearRoomContent();
                    await LoadRoomRecordingsAsync(true);
                    await LoadRoomMessagesAsync(true);
                }
                return null;
            }
            if (ev.kind == "rooms.message_changed")
            {
                await LoadRoomMessagesAsync(false);
                return null;
            }
            if (ev.kind == "presence.changed")
            {
                await RefreshContactStatusAsync();
                return null;
            }
            // The server text is returned as is and may itself be null.
            if (ev.kind == "system")
            {
                await RefreshContactStatusAsync();
                return ev.text;
            }
            // An event for the joined room reloads its messages and names the room; any other room
            // only refreshes the list.
            if (ev.kind == "room.changed")
            {
                if (ev.room_id == _joinedRoomId)
                {
                    await LoadRoomMessagesAsync(false);
                    return $"Evento na sala {where}: {ev.text}";
                }
                await LoadRoomsAsync();
                return $"Evento em sala: {ev.text}";
            }
            if (ev.kind == "user.updated")
            {
                await RefreshContactStatusAsync();
                return null;
            }
            if (ev.kind == "account.deleted")
            {
                await HandleAccountRemovedAsync("deleted", "Sua conta foi encerrada.");
                return null;
            }
            if (ev.kind == "ptt.closed")
            {
                return "A fala ao vivo foi encerrada.";
            }
            if (ev.kind == "ptt.error")
            {
                return ev.text;
            }
            if (ev.kind == "dm.call")
            {
                await PollCallsAsync();
                return null;
            }
            if (ev.kind == "dm.presence")
            {
                await RefreshContactStatusAsync();
                return null;
            }
            // Calls are polled before the text is built, so call state is current when the result
            // is spoken; of these kinds only dm.end reaches the final "desligou" branch.
            if (ev.kind == "dm.accept" || ev.kind == "dm.answer" ||
                ev.kind == "dm.decline" || ev.kind == "dm.end" ||
                ev.kind == "dm.mic_granted" || ev.kind == "dm.no_mic")
            {
                await PollCallsAsync();
                string fromName = who;
                // Making the call window topmost, restoring it from minimized and activating it
                // brings it to the front once the other side allows the microphone.
                if (ev.kind == "dm.mic_granted" && _callWindow != null)
                {
                    _callWindow.Topmost = true;
                    _callWindow.WindowState = WindowState.Normal;
                    _callWindow.Activate();
                }
                string msg = ev.kind == "dm.accept" ? $"{fromName} aceitou a chamada."
                    : ev.kind == "dm.answer" ? $"{fromName} atendeu a chamada."
                    : ev.kind == "dm.decline" ? $"{fromName} recusou a chamada."
                    : ev.kind == "dm.mic_granted" ? $"{fromName} permitiu usar o microfone."
                    : ev.kind == "dm.no_mic" ? $"{fromName} não permitiu usar o microfone."
                    : $"{fromName} desligou.";
                return msg;
            }
            if (ev.kind == "dm.message")
            {
                await CheckPrivateInboxAsync();
                return null;
            }

            // Kinds matched by no case leave accessibleAnnouncement null, so the method returns
            // null for them.
            switch (ev.kind)
            {
                // Announcements are spoken here with their own earcon and not returned, so this
                // case yields null; they are copied to the room log only while a room is joined.
                case "announcement":
                    if (!string.IsNullOrWhiteSpace(ev.text))
                    {
                        _audio.PlayEarconFireAndForget("announcement");
                        Announce($"Anúncio de {who}: {ev.text}", true);
                        if (!string.IsNullOrEmpty(_joinedRoomId))
                            AddSystemRoomEvent($"Anúncio de {who}: {ev.text}");
                    }
                    break;

                case "server_join":
                    if (!isSelf && generalPresenceAllowed)
                    {
                        accessibleAnnouncement = $"{who} entrou no servidor.";
                        // The earcon is only stored in _pendingEventEarcon here and is not played
                        // by this method.
                        _pendingEventEarcon = "userJoin";
                    }
                    break;

                case "server_leave":
                case "room_leave":
                    // A server leave from an account in _recentlyRemovedIds is not announced, so a
                    // kick or ban is not followed by a second "saiu do servidor" line; the ?? ""
                    // covers a null id, and room leaves are not filtered.
                    if (!isSelf && generalPresenceAllowed
                        && !(ev.kind == "server_leave" && _recentlyRemovedIds.Contains(ev.account_id ?? "")))
                    {
                        accessibleAnnouncement = $"{who} " + (ev.kind == "server_leave" ? "saiu do servidor." : $"saiu da sala {where}.");
                        _pendingEventEarcon = "userLeave";
                    }
                    break;

                case "kicked":
                case "banned":
                    // The id is recorded before the self check, and the kick or ban is announced
                    // even when presence announcements are off.
                    if (!string.IsNullOrEmpty(ev.account_id)) _recentlyRemovedIds.Add(ev.account_id);
                    if (!isSelf)
                    {
                        var acaoTexto = ev.kind == "kicked" ? "foi desconectado do servidor por um administrador." : "foi banido do servidor por um administrador.";
                        accessibleAnnouncement = $"{who} {acaoTexto}";
                    }
                    break;

                case "room_join":
                    if (!isSelf && generalPresenceAllowed)
                    {
                        accessibleAnnouncement = $"{who} entrou na sala {where}.";
                        _pendingEventEarcon = "userJoin";
                    }
                    break;

                case "moved":
                    // Only moves of the current user act; the room list is reloaded first so that
                    // the target can be found by id in the fresh _rooms, and an unknown id does
                    // nothing.
                    if (isSelf && !string.IsNullOrEmpty(ev.room_id))
                    {
                        await LoadRoomsAsync();
                        RoomDto target = null;
                        for (int i = 0; i < _rooms.Count; i++)
                        {
                            if (_rooms[i].id == ev.room_id)
                            {
                                target = _rooms[i];
                                break;
                            }
                        }
                        if (target != null)
                        {
                            Announce($"Um administrador moveu você para a sala {target.title}.", true);
                            await EnterRoomAndConnectAsync(target, skipPasswordPrompt: true);
                        }
                    }
                    break;

                // The header changes only for the viewed room; ev.detail fills in the former name
                // and where gives the new one, and the list is reloaded even for the user's own
                // rename.
                case "room_renamed":
                    if (ev.room_id == _activeRoomId)
                    {
                        _activeRoomTitle = ev.room_title;
                        UpdateActiveRoomHeader();
                    }
                    if (!isSelf)
                        accessibleAnnouncement = "A sala " + (ev.detail ?? "") + " agora se chama " + where + ".";
                    await LoadRoomsAsync();
                    break;

                // Both spellings of the kind are handled; leaving the deleted current room comes
                // before the list reload, and a detail of "owner_left" selects the longer reason.
                case "room.deleted":
                case "room_deleted":
                    if (ev.room_id == _joinedRoomId || ev.room_id == _activeRoomId)
                    {
                        await HandleCurrentRoomDeletedAsync();
                    }
                    if (!isSelf)
                    {
                        var motivo = ev.detail == "owner_left" ? "A sala " + where + " foi excluída porque quem criou saiu do servidor." : "A sala " + where + " foi excluída.";
                        accessibleAnnouncement = motivo;
                    }
                    await LoadRoomsAsync();
                    break;
            }

            // Only room join and leave lines in the joined room are also added to the room log;
            // every other text is just returned.
            if (accessibleAnnouncement != null && isInCurrentRoom)
            {
                if (ev.kind == "room_join" || ev.kind == "room_leave") AddSystemRoomEvent(accessibleAnnouncement);
            }

            return accessibleAnnouncement;
        }

        /// <summary>
        /// Does nothing unless authenticated and at least one contact is listed. It fetches
        /// contacts with the last query, then reloads conversations and labels. Next it maps the
        /// fresh profiles by id, where a later duplicate overwrites an earlier one. Finally it
        /// updates in place only the listed items whose online flag changed, leaving unchanged rows
        /// untouched. Every exception is swallowed, so a failed refresh leaves the list as it was.
        /// </summary>
        private async Task RefreshContactStatusAsync()
        {
            if (!_api.IsAuthenticated || _lstContacts == null || _lstContacts.Items.Count == 0) return;
            try
            {
                var fresh = await _api.GetContactsAsync(_lastContactQuery);
                if (fresh == null) return;
                await LoadConversationsAsync();
                UpdateContactLabelsInPlace();

                var latest = new Dictionary<string, ProfileDto>();
                for (int i = 0; i < fresh.Count; i++)
                    if (fresh[i] != null && fresh[i].id != null) latest[fresh[i].id] = fresh[i];

                for (int i = 0; i < _lstContacts.Items.Count; i++)
                {
                    var lbi = _lstContacts.Items[i] as ListBoxItem;
                    var stored = lbi?.Tag as ProfileDto;
                    if (stored == null) continue;
                    ProfileDto cur;
                    if (latest.TryGetValue(stored.id, out cur) && cur.online != stored.online)
                    {
                        stored.online = cur.online;
                        UpdateDmContact(lbi, stored);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// The joined state is read before SetJoinedRoom(null) clears it. Room voice is torn down
        /// only when a room was joined, voice is connected and no call voice id is set, so the
        /// voice of a private call survives. A failed leave is ignored so that the local flags are
        /// still reset.
        /// </summary>
        private async Task LeaveCurrentRoomLocallyAsync()
        {
            var hadJoinedRoom = !string.IsNullOrEmpty(_joinedRoomId);
            SetJoinedRoom(null);

            if (hadJoinedRoom && _voiceConnected && string.IsNullOrEmpty(_callVoiceId))
            {
                try { await _audio.LeaveRoomAsync(); } catch { }
                _voiceConnected = false;
                _liveMicOn = false;
                _participants.Clear();
                UpdateVoiceButtons();
            }

            _activeRoomId = null;
            _activeRoomTitle = "";
            ClearRoomContent();
            UpdateActiveRoomHeader();
        }
        /// <summary>
        /// A press while transmitting or queued releases; otherwise it acquires with toggle mode
        /// on.
        /// </summary>
        private async Task TogglePttLiveAsync(string scope, string targetId)
        {
            if (_pttLiveActive || _pttWaitingFloor)
                await ReleasePttLiveAsync("Alternância encerrada");
            else
                await AcquirePttLiveAsync(scope, targetId, true);
        }

        /// <summary>
        /// The first guard ignores a second acquire while one is active or queued. Only the "dm"
        /// scope gets past the scope check.
        /// </summary>
        private async Task AcquirePttLiveAsync(string scope, string targetId, bool toggleMode)
        {
            if (_pttLiveActive || _pttWaitingFloor) return;

            if (scope != "dm")
            {
                Announce("O PTT ao vivo fica somente nas mensagens privadas.");
                return;
            }

            if (_isRecording)
            {
                Announce("Finalize ou cancele a gravação de mensagem de voz antes de usar o PTT ao vivo.", true);
                return;
            }

            if (string.IsNullOrEmpty(targetId))
            {
                Announce(scope == "dm" ? "Selecione um contato antes de usar o PTT privado." : "Selecione uma sala antes de usar o PTT ao vivo.", true);
                return;
            }

            try
            {
                // Audio is prepared before the floor is requested, so that a grant can start
                // transmitting at once.
                await EnsureAudioReadyWithPrefsAsync();
                var res = await _api.PttAcquireAsync(scope, targetId);
                if (res == null) throw new InvalidOperationException("Resposta vazia do servidor PTT.");

                // These values are stored for any non-null reply, before the status is checked, so
                // the release paths below know which channel and target to give up.
                _pttLiveScope = scope;
                _pttLiveTargetId = targetId;
                _pttLiveChannelKey = res.channel_key;
                _pttLiveToggleMode = toggleMode;

                if (res.status == "granted")
                {
                    if (!IsPttStillHeld())
                    {
                        // Soltou enquanto esperava a rede: cede a vez se conseguimos uma.
                        _pttLiveGrantId = res.grant_id;
                        await ReleasePttLiveAsync("Tecla solta antes da resposta");
                        return;
                    }
                    if (res.voice == null)
                    {
                        throw new InvalidOperationException("connection ausente no aceite do PTT ao vivo.");
                    }
                    await StartPttLiveAsync(res.grant_id, res.voice);
                    return;
                }

                // While queued the grant id is null and the renew timer runs;
                // BeginPttTransmissionAsync stops it once the floor is granted. The status shows
                // the server's message or else names the current speaker.
                if (res.status == "queued")
                {
                    _pttWaitingFloor = true;
                    _pttLiveGrantId = null;
                    _pttRenewTimer?.Start();
                    var status = string.IsNullOrWhiteSpace(res.message)
                        ? $"Aguarde sua vez. {res.holder_name ?? "Outro participante"} está falando."
                        : res.message;
                    if (scope == "dm" && _txtPttDmStatus != null) _txtPttDmStatus.Text = status;
                    if (scope == "room" && _txtPttLiveStatus != null) _txtPttLiveStatus.Text = status;
                    _audio.PlayEarconFireAndForget("pttBusy");
                    UpdatePttLiveUi();
                    Announce(status, true);
                    if (!IsPttStillHeld())
                        await ReleasePttLiveAsync("Tecla solta antes da resposta");
                }
            }
            catch (ApiException ex) when (ex.Code != null)
            {
                // Server errors that carry a code clear only the waiting flag and release nothing;
                // each known code maps to its own spoken message and any other code gets a general
                // one.
                _pttWaitingFloor = false;
                UpdatePttLiveUi();
                switch (ex.Code)
                {
                    case "room_locked":
                        Speak("A Fala ao vivo está desativada nesta sala. Use o áudio STT.");
                        break;
                    case "sfu_unavailable":
                        Speak("Fala ao vivo desativada no servidor. Use o áudio STT.");
                        break;
                    case "not_found":
                        Speak(scope == "dm"
                            ? "Sem conversa aberta para este contato."
                            : "Sala não encontrada.");
                        break;
                    case "busy":
                        Speak("Servidor ocupado. Tente o PTT novamente em instantes.");
                        break;
                    default:
                        Speak("Não foi possível iniciar a fala ao vivo.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null reply, resets every PTT flag so the next press
                // starts clean.
                // Any failure starting transport, including a missing connection, releases the
                // grant so the floor is not held without audio.
                await ReleasePttLiveAsync("Falha ao iniciar o PTT ao vivo");
                _pttLiveActive = false;
                _pttWaitingFloor = false;
                _pttLiveKeyHeld = false;
                UpdatePttLiveUi();
                // The exception text is appended so the user hears the cause.
                Announce("Não foi possível iniciar o PTT ao vivo: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Switches from queued to transmitting and keeps the grant id for the later release. The
        /// renew timer is stopped because it runs only while queued. Connected room voice is left
        /// before the PTT voice room is joined, unless a call voice id is set. The bitrate comes
        /// from PttLiveAudioQuality, and heard audio is muted when MuteHeardAudio is on. After that
        /// the microphone is unmuted and a scope-specific earcon is played.
        /// </summary>
        private async Task BeginPttTransmissionAsync(string grantId, VoiceConnectionDto voice)
        {
            _pttWaitingFloor = false;
            _pttLiveActive = true;
            _pttLiveGrantId = grantId;

            if (_pttRenewTimer != null) _pttRenewTimer.Stop();

            if (_voiceConnected && string.IsNullOrEmpty(_callVoiceId))
                try { await _audio.LeaveRoomAsync(); } catch { }

            await _audio.JoinRoomAsync(voice.room, voice.server_url, voice.user, voice.server_password, _isAdmin);
            await _audio.UpdateAudioSettingsAsync(audioBitrate: _prefs.PttLiveAudioQuality);

            if (_prefs.MuteHeardAudio)
                try { await _audio.SetAllMuteAsync(true); } catch { }

            _voiceConnected = true;
            _audio.SetMute("microphone", false);
            _audio.PlayEarconFireAndForget(_pttLiveScope == "dm" ? "dmPttTalk" : "roomPttTalk");
            UpdatePttLiveUi();
        }
    }
}
