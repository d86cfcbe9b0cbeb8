/*
 * Covers several main-window jobs: going online, cleaning up after a room is deleted, refreshing
 * contact presence, answering and ending voice calls, live push-to-talk (PTT), window shortcuts
 * and shutdown, name lookup, and building the private-message composer controls. The PTT fields
 * (_pttLiveActive, _pttWaitingFloor, _pttLiveScope, _pttLiveToggleMode, _pttLiveKeyHeld,
 * _pttLiveChannelKey) are shared by the key handlers, the toggle, the renew tick and
 * UpdatePttLiveUi, which redraws the buttons from them. Key presses reach
 * TogglePttLiveAccessibleAsync, which acquires or releases the floor. The renew tick gives up a
 * wait once nothing holds the key. Closing the window stops the timers first, then releases any
 * PTT slot and goes offline, each with a bounded blocking wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Automation;
using Primitives = System.Windows.Controls.Primitives;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resets the room view: both last-seen ids go back to zero together with the feed, so the
        /// ids and the feed stay in step. The count label is only updated if it has already been
        /// created.
        /// </summary>
        private void ClearRoomContent()
        {
            _lastRoomRecId = 0;
            _lastRoomMsgId = 0;
            _roomFeed.Clear();
            if (_txtRoomAudioCount != null) _txtRoomAudioCount.Text = "0 item(ns) na sala";
        }

        // ---------------------------------------------------------------
        // Location state management (presence / status).
        // ---------------------------------------------------------------
        private async Task StartServerPresenceAsync()
        {
            // Polling only starts once GoOnlineAsync reports success. On failure the error is
            // spoken and the method returns without polling.
            var window = this;
            {
                var res = await _api.GoOnlineAsync();
                if (!res.Ok)
                {
                    // Speech is queued on the window's dispatcher, so it runs on the UI thread
                    // whichever thread resumes after the await.
                    window.Dispatcher.BeginInvoke(new Action(() => Speak($"Falha ao conectar servidor: {res.Error}")));
                    return;
                }
            }
            await window.PollServerEventsAsync();
        }

        /// <summary>
        /// The joined room is captured first, so its title is still available for the final
        /// announcement whatever the leave steps do to _joinedRoom. A null room means there is
        /// nothing to leave.
        /// </summary>
        private async Task HandleCurrentRoomDeletedAsync()
        {
            var deleted = _joinedRoom;
            if (deleted == null) return;
            // Steps run in order: leave on the server, stop room presence, leave locally, clear
            // the saved room id so the deleted id is not persisted, clear the feed, then show the
            // lobby.
            await _api.LeaveRoomAsync(deleted.id);
            await _api.StopRoomPresenceAsync();
            await LeaveCurrentRoomLocallyAsync();
            _prefs.SavedRoomId = 0;
            _prefs.Save();
            ClearRoomContent();
            ShowLobbyScreen();
            _lastRoomRecId = 0;
            _lastRoomMsgId = 0;
            Speak($"A sala {deleted.title} acabou de ser removida.");
        }

        // Diff endpoint-recomendado pelo scaffold: garante `online` correto mesmo quando
        // o servidor enforça tempauto59 em sockets órfãos (NAT timeout, suspend, watchdog
        // restart). Chamado a cada poll do longpoll e a cada 30s no _pollTimer, das ~5s
        // bolinha verde aparece e some sem depender apenas de eventos push.
        private async Task RefreshContactStatusesAsync()
        {
            // Without an authenticated session there is nothing to query, so the method returns
            // before touching the contact list.
            if (!_api.IsAuthenticated) return;
            // captura snapshot dentro do Dispatcher.Invoke para evitar race com a deleção
            // de contatos durante a iteração HTTP abaixo.
            var loop = this.Dispatcher.Invoke(new Func<System.Collections.Generic.List<int>>(() =>
            {
                var snap = new System.Collections.Generic.List<int>();
                for (int i = 0; i < _contacts.Count; i++)
            {
                    snap.Add(LocalNumber(_contacts[i].id));
            }
                return snap;
            }));
            // Contacts are refreshed one at a time, each request awaited before the next, so N
            // contacts cost N sequential calls. The foreach variable is fresh on every pass, so
            // each queued indicator update sees its own id.
            foreach (int contactId in loop)
            {
                await RefreshContactPresenceAsync(contactId);
                this.Dispatcher.BeginInvoke(new Action(() => RefreshContactIndicator(contactId)));
            }
        }
        /// <summary>
        /// Checks in order of precedence: a ringing incoming call is accepted; otherwise a loaded
        /// call window answers its peer; otherwise the server's voice session is queried and a call
        /// window is opened for its peer.
        /// </summary>
        private async Task AnswerOrJumpToCallAsync()
        {
            // A call ringing for this user is answered here; its call window opens once it is accepted.
            if (IncomingCallShowing) { await RespondCallAsync("accept"); return; }
            var win = _callWindow;
            if (win != null && win.IsLoaded)
            {
                // Errors from the open call window are swallowed, and the method stops there
                // either way.
                try { await win.AnswerPeerVoiceAsync(); } catch { }
                return;
            }
            try
            {
                var sess = await _api.GetVoiceSessionAsync();
                if (sess.Ok && sess.Data.active)
                {
                    int peerId = ResolveContactIdFromUserId(sess.Data.peer_user_id);
                    // wasOpen is read before OpenCallWindow runs. A window that already existed is
                    // told to answer; a newly opened one is only shown.
                    bool wasOpen = _callWindow != null;
                    OpenCallWindow(peerId);
                    if (wasOpen)
                    {
                        await _callWindow.AnswerPeerVoiceAsync();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only acts while the server reports an active voice session. Otherwise, or when any call
        /// throws, nothing happens.
        /// </summary>
        private async Task DeclineOrEndCallAsync()
        {
            try
            {
                var sess = await _api.GetVoiceSessionAsync();
                if (sess.Ok && sess.Data.active)
                {
                    string peerUserId = sess.Data.peer_user_id;
                    bool ok = false;
                    // With a session id, the session is stopped on the server. Without one, a
                    // "dm.end" event is sent straight to the peer user instead. Either way, ok
                    // records whether the server accepted the request.
                    if (!string.IsNullOrEmpty(sess.Data.sessionId))
                    {
                        var stop = await _api.StopVoiceSessionAsync(sess.Data.sessionId);
                        ok = stop.Ok;
                    }
                    else
                    {
                        ok = await _api.SendDmEventAsync(
                            targetUserId: peerUserId, roomId: null, kind: "dm.end");
                    }
                    // The contact window is marked as ended only when the end request succeeded
                    // and the peer maps to a contact id above zero.
                    if (ok)
                    {
                        int peerId = ResolveContactIdFromUserId(peerUserId);
                        if (peerId > 0)
                        {
                            var contactWindow = EnsureContactWindow(peerId);
                            contactWindow.MarkCallEndedLocally();
                        }
                    }
                    // The pending native call target is cleared whenever an active session was
                    // found, even if the end request failed.
                    _api.PendingNativeCallTargetUserId = null;
                    return;
                }
            }
            catch { }
        }

        // --- Fala ao vivo (PTT ao Vivo) ---
        // Funciona na sala e no privado.

        private void UpdatePttLiveUi()
        {
            // Each button has three states. Transmitting takes precedence over waiting for the
            // floor, and either applies only when _pttLiveScope matches the button's scope ("room"
            // or "dm"); any other case shows the idle green label. Buttons not yet created are
            // skipped.
            var pal = ThemePalette.ForName(_prefs.Theme);
            if (_btnPttLiveRoom != null)
            {
                if (_pttLiveActive && _pttLiveScope == "room")
                {
                    // In toggle mode the label tells the user to press Enter or Esc to stop; in
                    // hold mode it tells them to release.
                    _btnPttLiveRoom.Content = _pttLiveToggleMode
                        ? "TRANSMITINDO PTT AO VIVO (Enter ou Esc para encerrar)"
                        : "TRANSMITINDO AO VIVO... SOLTE PARA ENCERRAR";
                    _btnPttLiveRoom.Background = pal.Danger;
                    _btnPttLiveRoom.Foreground = pal.DangerText;
                }
                else if (_pttWaitingFloor && _pttLiveScope == "room")
                {
                    _btnPttLiveRoom.Content = "AGUARDANDO SUA VEZ NA FILA...";
                    _btnPttLiveRoom.Background = pal.SurfaceAltBg;
                    _btnPttLiveRoom.Foreground = pal.TextMain;
                }
                else
                {
                    _btnPttLiveRoom.Content = "Pressione para falar (PTT) — F9 ou Ctrl+Shift+Espaço";
                    _btnPttLiveRoom.Background = pal.Success;
                    _btnPttLiveRoom.Foreground = pal.AccentText;
                }
            }
            if (_btnPttLiveDm != null)
            {
                if (_pttLiveActive && _pttLiveScope == "dm")
                {
                    _btnPttLiveDm.Content = _pttLiveToggleMode
                        ? "TRANSMITINDO PTT PRIVADO (Enter ou Esc para encerrar)"
                        : "TRANSMITINDO PTT PRIVADO... SOLTE PARA ENCERRAR";
                    _btnPttLiveDm.Background = pal.Danger;
                    _btnPttLiveDm.Foreground = pal.DangerText;
                }
                else if (_pttWaitingFloor && _pttLiveScope == "dm")
                {
                    _btnPttLiveDm.Content = "AGUARDANDO VEZ NO PTT PRIVADO...";
                    _btnPttLiveDm.Background = pal.SurfaceAltBg;
                    _btnPttLiveDm.Foreground = pal.TextMain;
                }
                else
                {
                    _btnPttLiveDm.Content = "Pressione para falar no privado (PTT) — F9 ou Ctrl+Shift+Espaço";
                    _btnPttLiveDm.Background = pal.Success;
                    _btnPttLiveDm.Foreground = pal.AccentText;
                }
            }
        }

        /// <summary>Alternador acessível de PTT ao vivo (clique único): a primeira
        /// ativação inicia a transmissão e a segunda encerra. Segurar a tecla ou o
        /// botão continua funcionando como "push-to-talk" temporário.</summary>
        private async Task TogglePttLiveAccessibleAsync(string scope, string targetId)
        {
            // While transmitting, a press in the same scope with the key still held switches to
            // toggle mode, so the later key release no longer ends the transmission. Any other
            // press ends the transmission.
            if (_pttLiveActive)
            {
                if (_pttLiveKeyHeld && string.Equals(_pttLiveScope, scope, StringComparison.Ordinal))
                {
                    _pttLiveToggleMode = true; // torna a tecla nativa num alternador
                }
                else
                {
                    await ReleasePttLiveAsync("ptt_live_toggle");
                }
                return;
            }
            // While queued for the floor in this scope, a held key is likewise turned into toggle
            // mode. Without a held key the wait is cancelled: the flag is cleared, the UI redrawn,
            // and the channel key released on the server.
            if (_pttWaitingFloor && string.Equals(_pttLiveScope, scope, StringComparison.Ordinal))
            {
                if (_pttLiveKeyHeld)
                {
                    _pttLiveToggleMode = true; // soltar e reapertar continua na fila
                }
                else
                {
                    _pttWaitingFloor = false;
                    UpdatePttLiveUi();
                    await _api.PttReleaseAsync(_pttLiveChannelKey);
                }
                return;
            }
            // From idle, a press acquires the floor in toggle mode. So, for example, F9 once
            // starts and F9 again (key not held) ends.
            await AcquirePttLiveAsync(scope, targetId, toggleMode: true);
        }

        /// <summary>
        /// Counts as held when toggle mode is on, the key is down, or the private PTT button has
        /// mouse capture. The room button's capture is not checked here.
        /// </summary>
        private bool IsPttStillHeld()
        {
            return _pttLiveToggleMode
                || _pttLiveKeyHeld
                || (_btnPttLiveDm != null && _btnPttLiveDm.IsMouseCaptured);
        }

        /// <summary>
        /// Ignores a null result. Otherwise, on the UI thread, it keeps the new refresh token and
        /// writes the session to ProtectedSessionStore only when "remember login" is set and a last
        /// email exists.
        /// </summary>
        private void OnApiSessionRefreshed(LoginResultDto res)
        {
            if (res == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _refreshToken = res.refresh_token;
                if (_prefs.RememberLogin && !string.IsNullOrEmpty(_prefs.LastEmail))
                {
                    ProtectedSessionStore.SaveSession(_prefs.LastEmail, res.access_token, res.refresh_token);
                }
            }));
        }

        /// <summary>Tick de renovação do lease: pára (na vez exata) quando o botão
        /// foi solto; transmitindo, renova o grant do microfone.</summary>
        private async Task OnPttRenewTickAsync()
        {
            // A queued request that nothing holds any more is abandoned. The channel key is copied
            // before the timer stops, then released on the server if it is not empty.
            if (_pttWaitingFloor && !IsPttStillHeld())
            {
                _pttWaitingFloor = false;
                UpdatePttLiveUi();
                string k = _pttLiveChannelKey;
                _pttRenewTimer?.Stop();
                if (!string.IsNullOrEmpty(k))
                {
                    await _api.PttReleaseAsync(k);
                }
                return;
            }
            // Only an active private (dm) transmission with a channel key renews its lease here.
            // Room-scope transmissions are not renewed by this tick.
            if (_pttLiveActive && _pttLiveScope == "dm" && !string.IsNullOrEmpty(_pttLiveChannelKey))
            {
                await _api.PttRenewAsync(_pttLiveChannelKey);
            }
        }

        /// <summary>Sonda a fala privada do contato aberto enquanto o privado
        /// está na frente: um chamado a mais por contato. Mostra somente uma vez
        /// cada granted, em ordem de chegada, e nunca atrapalha o menu aberto
        /// (MessageBox sem dono comparte o mesmo loop).</summary>
        private async Task PollIncomingPrivatePttAsync()
        {
            // Runs only while a contact window is open and visible. Its peer id is matched against
            // LocalNumber of each contact to find the peer's user id and index.
            int peerId = (_activeContact != null && _activeContact.IsVisible)
                ? _activeContact.GetPeerId() : 0;
            if (peerId <= 0) return;

            try
            {
                string peerUserId = null;
                int peerIndex = -1;
                for (int i = 0; i < _contacts.Count; i++)
                {
                    if (LocalNumber(_contacts[i].id) == peerId)
                    {
                        peerUserId = _contacts[i].user_id;
                        peerIndex = i;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(peerUserId)) return;

                var offers = await _api.PttIncomingOffersAsync();
                if (!offers.Ok) return;
                bool shownAny = false;
                for (int i = 0; i < offers.Data.Count; i++)
                {
                    var o = offers.Data[i];
                    // Scanning stops at the grant that was last shown, so that entry and anything
                    // after it in the returned list is not offered again by this poll.
                    if (string.Equals(SyncState.IncomingPttShownGrantId, o.grant_id, StringComparison.Ordinal))
                {
                        break; // já mostrado (ou aceitando, com MessageBox ao sol)
                }
                    // Offers from anyone other than the open contact are skipped.
                    if (!string.Equals(o.requester_user_id, peerUserId, StringComparison.Ordinal))
                {
                        continue; // alguém da sala, ouvido pelo mixer: nada de aviso no privado
                }
                    if (shownAny)
                {
                        break; // várias ao mesmo tempo: uma por sondagem, em ordem de chegada
                }

                    // The grant is recorded as shown before the dialog opens, so the next poll
                    // will not raise it again while the box is still up.
                    SyncState.IncomingPttShownGrantId = o.grant_id;
                    var contact = _contacts[peerIndex];
                    // The await only waits until the lambda reaches its first unfinished await.
                    // That includes the modal MessageBox, but the mixer start may still be running
                    // afterwards.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        // _incomingPttContact allows only one dialog at a time. The finally block
                        // below clears it on every exit path.
                        if (_incomingPttContact != null)
                    {
                            return; // uma consulta de cada vez
                    }
                        _incomingPttContact = contact;
                        bool approve = MessageBox.Show(
                            contact.display_name + " está transmitindo uma fala ao vivo. " +
                            "Ouvir agora? (Se recusar, o microfone do emissor é liberado " +
                            "e a fala continua gravada, em áudio, para ser ouvida depois.)",
                            "Fala ao vivo em andamento",
                            MessageBoxButton.OKCancel, MessageBoxImage.Question)
                            == MessageBoxResult.OK;
                        // The mixer is joined only when the user chose OK and the guard still
                        // holds this same contact.
                        if (!approve || _incomingPttContact != contact)
                    {
                            return; // cancelou, ou chamado mudou: segue gravando, sem papo
                    }
                        var emitter = EnsureContactWindow(contact.id);
                        if (emitter != null)
                    {
                            await emitter.StartOrJoinIncomingDmPttMixerAsync();
                    }
                    }, DispatcherPriority.Normal);
                    // Set after the first matching offer, even if the dialog was skipped because
                    // another one was open. Any later matching offer in this poll then ends the
                    // loop.
                    shownAny = true;
                }
            }
            catch { /* incomingRelay indisponível / erro transitório */ }
            finally
            {
                _incomingPttContact = null;
            }
        }

        private async void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // OnPreviewKey runs first; a key it already took is not acted on twice.
            if (e.Handled) return;
            // F3 answers or jumps to a call, F4 toggles narration-only mode and speaks the new
            // state, F9 toggles live PTT, and Ctrl+R starts or stops room recording.
            if (e.Key == Key.F3)
            {
                e.Handled = true;
                await AnswerOrJumpToCallAsync();
            }
            else if (e.Key == Key.F4)
            {
                e.Handled = true;
                _chkNarrationOnly.IsChecked = !_chkNarrationOnly.IsChecked;
                Speak(_chkNarrationOnly.IsChecked == true
                    ? "Modo apenas locução ligado"
                    : "Modo apenas locução desligado");
            }
            else if (e.Key == Key.F9)
            {
                e.Handled = true;
                // A joined room takes precedence over an open contact. In the private case the
                // target is the user_id of the ProfileDto in the window's Tag, or null if the Tag
                // holds something else.
                if (_joinedRoom != null)
                    await TogglePttLiveAccessibleAsync("room", _joinedRoom.id.ToString());
                else if (_activeContact != null)
                    await TogglePttLiveAccessibleAsync(
                        "dm", (_activeContact.Tag as ProfileDto)?.user_id);
            }
            // On a person of the rooms tree, Ctrl+R is the whisper reply of that node.
            else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && !(_tabs.SelectedIndex == 1 && !string.IsNullOrEmpty(_activeContactId))
                && !(Keyboard.FocusedElement is TreeViewItem { Tag: RoomUserNode }))
            {
                // Ctrl+R is not taken while the private tab (index 1) has an active contact id.
                // Otherwise it stops a recording aimed at a room (id above zero) or, if none,
                // starts one in the joined room.
                e.Handled = true;
                if (_isRecording && _currentRecordTargetRoomId > 0)
                {
                    await StopRoomAudioRecordingAsync(_currentRecordTargetRoomId,
                        _currentRecordCaptureId, _currentRecordTargetRoomTitle);
                }
                else if (_joinedRoom != null)
                {
                    await StartRoomAudioRecordingAsync(_joinedRoom.id, _joinedRoom.title);
                }
            }
            // (o F9 virou o alternador de PTT ao vivo, acima; segurar
            //  Ctrl+Shift+Espaço continua valendo como caminho profissional.)
        }

        /// <summary>
        /// Only key releases not already handled are considered.
        /// </summary>
        private async void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Handled) return;
            // Ctrl+Shift+Espaço é PTT nativo: captura antes do browser/WebView consumir o event.
            if (e.Key == Key.Space && (_pttLiveActive || _pttWaitingFloor
                && string.Equals(_pttLiveScope, "room", StringComparison.Ordinal))
                && !_pttLiveToggleMode)
            {
                e.Handled = true;
                _pttLiveKeyHeld = false;
                await ReleasePttLiveAsync("ctrl_shift_space_key_up");
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Timers and realtime are stopped first, so nothing new starts while the room, call
            // and PTT state is being torn down.
            _pollTimer.Stop();
            StopRealtime();
            SetJoinedRoom(null);
            _recTimer.Stop();
            _callTimer.Stop();
            if (_ringTimer != null) _ringTimer.Stop();
            // A closed window (logout opens a new one) no longer checks for updates.
            _updateTimer.Stop();
            // The per-contact counters are static: the next window (another account after logout) starts without them.
            _unreadByPeer.Clear(); _lastIdByPeer.Clear();
            // The call window is closed before the PTT release and offline calls, which block the
            // UI thread.
            CloseCallWindow();
            // Desliga a fala ao vivo: libera a vaga no servidor antes de sair.
            if (_pttRenewTimer != null) _pttRenewTimer.Stop();
            if (_pttLiveActive || _pttWaitingFloor)
            {
                if (!string.IsNullOrEmpty(_pttLiveChannelKey))
                {
                    // API, key and grant are copied into locals for the thread-pool task. Task.Run
                    // keeps the async call's continuations off the UI thread that Wait is
                    // blocking. After 1.2 s the close goes on whether or not the release finished,
                    // and errors are swallowed.
                    ApiClient pttApi = _api;
                    string pttKey = _pttLiveChannelKey;
                    string pttGrant = _pttLiveGrantId;
                    try { Task.Run(() => pttApi.PttReleaseAsync(pttKey, pttGrant)).Wait(1200); }
                    catch { }
                }
            }
            // Best-effort: marca offline no servidor e aguarda confirmação até
            // 2.5 s antes de destravar o fechamento da janela.
            if (_api.IsAuthenticated)
            {
                ApiClient api = _api;
                try { Task.Run(() => api.GoOfflineAsync()).Wait(2500); }
                catch { }
            }
        }

        /// <summary>
        /// Lookup order: the signed-in user, the name cache, the participant list, then each room's
        /// parallel id and name lists. Names found in the last two are cached. "Participante" is
        /// returned when nothing matches or userId is empty.
        /// </summary>
        private string ResolveUserName(string userId)
        {
            if (_me != null && userId == _me.id) return "Você (" + _me.username + ")";
            if (!string.IsNullOrEmpty(userId))
            {
                string cached;
                if (_userNames.TryGetValue(userId, out cached) && !string.IsNullOrWhiteSpace(cached)) return cached;
                for (int i = 0; i < _participants.Count; i++)
                {
                    if (_participants[i] != null && _participants[i].id == userId
                        && !string.IsNullOrWhiteSpace(_participants[i].name))
                    {
                        _userNames[userId] = _participants[i].name;
                        return _participants[i].name;
                    }
                }
                for (int i = 0; i < _rooms.Count; i++)
                {
                    var room = _rooms[i];
                    if (room == null || room.participant_ids == null || room.participants == null) continue;
                    // Indexes run only to the shorter of the two lists. For example, ids ["a","b"]
                    // with names ["Ana"] checks only "a" in that room.
                    for (int j = 0; j < room.participant_ids.Count && j < room.participants.Count; j++)
                    {
                        if (room.participant_ids[j] == userId && !string.IsNullOrWhiteSpace(room.participants[j]))
                        {
                            _userNames[userId] = room.participants[j];
                            return room.participants[j];
                        }
                    }
                }
            }
            return "Participante";
        }

        /// <summary>
        /// Parses with the current culture and formats the local time as HH:mm. ToLocalTime treats
        /// a value parsed without an offset as UTC. Empty or unparsable input gives "".
        /// </summary>
        private static string ShortTime(string iso)
        {
            DateTime dt;
            if (!string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, out dt))
            {
                return dt.ToLocalTime().ToString("HH:mm");
            }
            return "";
        }

        /// <summary>
        /// Negative values become 0, and minutes are not wrapped into hours. For example, 125 gives
        /// "02:05" and 3600 gives "60:00".
        /// </summary>
        private static string FormatDuration(int sec)
        {
            if (sec < 0) sec = 0;
            return $"{sec / 60:00}:{sec % 60:00}";
        }

        /// <summary>
        /// Exactly one of the send and record buttons is visible. Send shows only when there is
        /// non-blank text and no recording is running or starting.
        /// </summary>
        private void UpdateDmComposerAction()
        {
            bool hasText = !_isRecording && !_recordStarting && !string.IsNullOrWhiteSpace(_txtDmInput.Text);
            _dmSend.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
            _btnDmRecord.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        }

        private static string DmInitial(string name)
        {
            name = (name ?? "").Trim().TrimStart('@');
            if (name.Length == 0) return "•";
            return new StringInfo(name).SubstringByTextElements(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// A corner radius of 24 on a 40×40 box makes it a full circle. The background is a
        /// resource reference, so it follows theme changes.
        /// </summary>
        private static Border DmAvatar(TextBlock initial)
        {
            initial.FontWeight = FontWeights.Bold;
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            initial.VerticalAlignment = VerticalAlignment.Center;
            var avatar = new Border
            {
                CornerRadius = new CornerRadius(24),
                Width = 40,
                Height = 40,
                Margin = new Thickness(0, 0, 9, 0),
                Child = initial
            };
            avatar.SetResourceReference(Border.BackgroundProperty, "BrushDmOwn");
            return avatar;
        }

        private void UpdateDmContact(ListBoxItem item, ProfileDto c)
        {
            // The item's Content must be a DmContactRow; the cast throws otherwise. Without a
            // stored preview, the online status is shown instead; a preview is shortened with
            // Short to 90.
            var row = (DmContactRow)item.Content;
            int unread = UnreadOf(c.id);
            string preview;
            _lastDmPreview.TryGetValue(c.id, out preview);
            row.Preview.Text = string.IsNullOrWhiteSpace(preview)
                ? (c.online ? "Online" : "Offline")
                : Short(preview, 90);
            row.Count.Text = unread > 0 ? unread.ToString() : "";
            string name = ContactLabel(c) + (string.IsNullOrWhiteSpace(preview) ? "" : ". " + row.Preview.Text);
            // Relê a lista a cada 5 s por presença. Só tocar AutomationProperties.Name
            // quando o texto de fato mudar: sem isso, o NVDA trata cada re-set como
            // rename e re-anuncia "contato online" a cada ciclo, mesmo sem mudança.
            if (AutomationProperties.GetName(item) != name)
            {
                AutomationProperties.SetName(item, name);
            }
            // With the unread filter checked, contacts with zero unread are collapsed; otherwise
            // every item is visible.
            item.Visibility = _dmUnread.IsChecked == true && unread == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Builds a fresh rounded template on every call. The Border is named "outline" so the
        /// triggers can target it. It targets ButtonBase, so both Button and RadioButton can use
        /// it. Hover switches the border to the accent brush, and pressing lowers opacity to 0.76.
        /// </summary>
        private static ControlTemplate DmRoundTemplate()
        {
            var surface = new FrameworkElementFactory(typeof(Border), "outline");
            surface.SetValue(Border.CornerRadiusProperty, new CornerRadius(22));
            surface.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            surface.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            surface.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            surface.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(content);
            var template = new ControlTemplate(typeof(Primitives.ButtonBase)) { VisualTree = surface };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushAccent"), "outline"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.76d, "outline"));
            template.Triggers.Add(pressed);
            return template;
        }

        /// <summary>
        /// The glyph comes from the Segoe MDL2 Assets icon font and has no readable text, so name
        /// supplies both the tooltip and the automation name.
        /// </summary>
        private static void DmIcon(Button button, string glyph, string name)
        {
            button.Template = DmRoundTemplate();
            button.Content = glyph;
            button.FontFamily = new FontFamily("Segoe MDL2 Assets");
            button.MinWidth = 42;
            button.Padding = new Thickness(6);
            button.ToolTip = name;
            AutomationProperties.SetName(button, name);
        }

        private RadioButton DmFilter(string text)
        {
            // The shared GroupName keeps only one filter checked. The checked state adds its own
            // trigger on top of the round template, and each check re-runs
            // UpdateContactLabelsInPlace.
            var radio = new RadioButton { Content = text, GroupName = "FiltroMensagens", MinHeight = 32, Padding = new Thickness(10, 3, 10, 3), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 5, 0) };
            var template = DmRoundTemplate();
            var @checked = new Trigger { Property = Primitives.ToggleButton.IsCheckedProperty, Value = true };
            @checked.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("BrushDmOwn"), "outline"));
            @checked.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushAccent"), "outline"));
            template.Triggers.Add(@checked);
            radio.Template = template;
            radio.SetResourceReference(Control.BackgroundProperty, "BrushSurface");
            radio.SetResourceReference(Control.BorderBrushProperty, "BrushBorderStrong");
            radio.Checked += delegate { UpdateContactLabelsInPlace(); };
            return radio;
        }

        /// <summary>
        /// The hint sits over the field in the same Grid cell and ignores hit testing, so clicks
        /// reach the TextBox. Its visibility changes only on TextChanged, so it starts visible
        /// whatever the field initially holds.
        /// </summary>
        private static Grid DmWatermark(TextBox field, string hint)
        {
            var panel = new Grid();
            panel.Children.Add(field);
            var watermark = new TextBlock { Text = hint, Tag = "muted", Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false };
            panel.Children.Add(watermark);
            field.TextChanged += delegate { watermark.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            return panel;
        }

        /// <summary>
        /// Opens the menu above the button, then, at Input priority, moves focus to the first item.
        /// The keyboard and screen reader therefore start there. The first item is assumed to be a
        /// MenuItem.
        /// </summary>
        private static void DmPopup(Button button, ContextMenu menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = Primitives.PlacementMode.Top;
            menu.IsOpen = true;
            menu.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (menu.IsOpen && menu.Items.Count > 0) ((MenuItem)menu.Items[0]).Focus(); }));
        }

        private void AddDmAttachment(ContextMenu menu, string label, string icon, string filter)
        {
            var item = new MenuItem { Header = label, Padding = new Thickness(9, 6, 12, 6), Icon = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets") } };
            // With no contacts, the user is asked to pick a conversation. Otherwise the recipient
            // is the open contact window's id, or else the LocalNumber of the selected list item's
            // ProfileDto id. The filter string is passed on unchanged.
            item.Click += async delegate { if (_contacts.Count == 0) { Speak("Selecione uma conversa primeiro."); return; } int recipientId = _activeContact != null ? _activeContact.id : LocalNumber(((_dmContacts.SelectedItem as ListBoxItem)?.Tag as ProfileDto)?.id); await AttachRecordingToContactAsync(recipientId, filter); };
            menu.Items.Add(item);
        }

        private Button DmAttachButton()
        {
            var attach = MakeButton(AttachLabel, "default", null);
            DmIcon(attach, "\uE723", AttachLabel);
            var menu = new ContextMenu();
            AddDmAttachment(menu, "Documento", "\uE8A5", "Todos os arquivos|*.*");
            // Filters use "label|patterns" pairs, and each entry ends with an all-files pair so
            // other files can still be picked.
            AddDmAttachment(menu, "Fotos e vídeos", "\uE91B", "Fotos e vídeos|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.heic;*.mp4;*.mkv;*.mov;*.webm;*.avi|Todos os arquivos|*.*");
            AddDmAttachment(menu, "Áudio", "\uE8D6", "Áudio|*.mp3;*.m4a;*.aac;*.ogg;*.opus;*.wav;*.flac;*.wma|Todos os arquivos|*.*");
            attach.Click += delegate { DmPopup(attach, menu); };
            return attach;
        }

        private Button DmEmojiButton()
        {
            var emoji = MakeButton("Emoji", "default", null);
            DmIcon(emoji, "\uE899", "Inserir emoji");
            var menu = new ContextMenu();
            // values and listNames are parallel arrays matched by index. The heart carries U+FE0F
            // so it is drawn in emoji style.
            string[] values = new string[] { "😊", "❤\uFE0F", "👍", "😂", "👏", "🎉" };
            string[] listNames = new string[] { "Sorriso", "Coração", "Positivo", "Risada", "Palmas", "Festa" };
            for (int i = 0; i < values.Length; i++)
            {
                string symbol = values[i];
                var item = new MenuItem { Header = symbol + "  " + listNames[i] };
                AutomationProperties.SetName(item, listNames[i]);
                // Replaces the current selection with the symbol and puts the caret after it.
                // Length counts UTF-16 units, so with the caret at 3, inserting "😊" (2 units)
                // moves it to 5.
                item.Click += delegate
                {
                    int start = _txtDmInput.SelectionStart;
                    _txtDmInput.SelectedText = symbol;
                    _txtDmInput.Select(start + symbol.Length, 0);
                    _txtDmInput.Focus();
                };
                menu.Items.Add(item);
            }
            emoji.Click += delegate { DmPopup(emoji, menu); };
            return emoji;
        }
    }
}
