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
        private void ShowRenameRoomDialog(RoomDto room)
        {
            if (room == null) return;
            var dlg = CreateStyledDialog("Renomear Sala", 460, 230);
            var panel = new StackPanel { Margin = new Thickness(16) };
            var lbl = new TextBlock { Text = "Novo nome da sala (3 a 80 caracteres):",
                                        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            var txt = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14),
                                         MaxLength = 80, Text = room.title };
            AutomationProperties.SetName(txt, "Novo nome da sala " + room.title);
            var btns = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = MakeButton("Cancelar (Esc)", "default", (s, e) => dlg.Close());
            cancel.IsCancel = true; cancel.Margin = new Thickness(0, 0, 8, 0);
            var ok = MakeButton("Renomear", "primary", async (s, e) =>
            {
                var newTitle = NormalizeSpaces(txt.Text);
                if (newTitle.Length < 3) { Speak("Nome deve ter ao menos 3 caracteres"); return; }
                var r = await _api.UpdateRoomAsync(room.id, newTitle);
                if (!r.Ok) { Speak("Falha ao renomear: " + r.Error); return; }
                Speak("Sala renomeada para " + newTitle);
                dlg.Close();
                ClearRoomContent();
                SetJoinedRoom(r.Data);
                // Recarrega lista pra refletir o novo nome
                Dispatcher.BeginInvoke(new Action(async () => await LoadRoomsAsync()));
            });
            ok.IsDefault = true;
            btns.Children.Add(cancel); btns.Children.Add(ok);
            panel.Children.Add(lbl); panel.Children.Add(txt); panel.Children.Add(btns);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));
            dlg.Loaded += (s, e) => { try { txt.Focus(); txt.SelectAll(); } catch { } };
            dlg.ShowDialog();
        }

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
            var window = this;
            {
                var res = await _api.GoOnlineAsync();
                if (!res.Ok)
                {
                    window.Dispatcher.BeginInvoke(new Action(() => Speak($"Falha ao conectar servidor: {res.Error}")));
                    return;
                }
            }
            await window.PollServerEventsAsync();
        }

        private async Task PollServerEventsAsync()
        {
            var window = this;
            long since = SyncState.ServerEventSince;
            int backoffSec = 1;
            const int maxBackoffSec = 30;
            while (_api.IsAuthenticated)
            {
                // Long-poll with a server-side wait of 25; the cursor only advances when the
                // server did not demand a resync, so a resync batch is processed without moving
                // past events it replaced.
                var result = await _api.PollEventsAsync(since, 25);
                if (!result.Ok)
                {
                    string err = result.Error ?? "";
                    // Session loss is detected by substring match on the error text; any error
                    // containing "401" or one of these codes ends the loop instead of retrying.
                    bool isUnauth = err.Contains("401") || err.Contains("sessao_expirada") || err.Contains("não autenticado") || err.Contains("nao_autenticado");
                    if (isUnauth)
                    {
                        // Clearing the session makes IsAuthenticated false, so this poll loop and
                        // the backoff wait below both stop on their next check.
                        window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _api.ClearSession();
                            Speak("Sessão expirada. Faça login novamente.");
                        }));
                        return;
                    }
                    // Waits backoffSec seconds in 100 ms slices so a logout during the wait ends
                    // the loop within about 100 ms instead of up to 30 s.
                    for (int waited = 0; waited < backoffSec * 10 && _api.IsAuthenticated; waited++)
                    {
                        await Task.Delay(100);
                    }
                    // Backoff doubles per consecutive failure and caps at 30 s: 1, 2, 4, 8, 16,
                    // 30, 30. A successful poll resets it to 1.
                    backoffSec = Math.Min(maxBackoffSec, backoffSec * 2);
                    continue;
                }
                backoffSec = 1;

                var body = result.Data;
                if (!body.resync_required)
                {
                    SyncState.ServerEventSince = body.since;
                }
                var useVoiceHint = false;

                if (body.events.Count > 0)
                {
                    var batch = new List<string>();
                    for (int i = 0; i < body.events.Count; i++)
                    {
                        var msg = await window.HandleServerEventAsync(body.events[i]);
                        // The grant prompt runs on a pool thread that blocks on Dispatcher.Invoke,
                        // so the event loop keeps draining the batch while the user decides.
                        if (msg != null && msg.StartsWith("__PTT_GRANT__:"))
                        {
                            // O fundo env\u00eda a pergunta ao usu\u00e1rio; a rede segue imediatamente.
                            string g0 = msg.Substring("__PTT_GRANT__:".Length);
                            ThreadPool.QueueUserWorkItem(_ =>
                            {
                                // If the prompt throws, approve stays true and the grant is still
                                // resumed as approved.
                                bool approve = true;
                                try
                                {
                                    window.Dispatcher.Invoke(new Action(() =>
                                    {
                                        approve = MessageBox.Show(
                                            "Transmitir sua fala em um canal privado de voz com pessoas fora da rede p\u00fablica (STUN). O servidor n\u00e3o transmite\u00a0o \u00e1udio. Aprovar?",
                                            "Transmissão segura", MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK;
                                    }));
                                }
                                catch { }
                                _api.PttResume(g0, approve);
                            });
                            continue;
                        }
                        if (msg == "__PTT_REJECTED__")
                        {
                            // Revoga\u00e7\u00e3o (limite, ociosidade, pol\u00edtica): libera a UI no
                            // thread de captura, na sala ou no privado, na vez exata.
                            window.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Revocation clears either the live transmission or the
                                // waiting-in-queue state, whichever is current; if neither is set
                                // the event is ignored.
                                if (window._pttLiveActive)
                                {
                                    window._pttLiveActive = false;
                                    window._pttLiveToggleMode = false;
                                    window._pttLiveKeyHeld = false;
                                    PttAudioEngine.Instance.StopCapture();
                                    window.UpdatePttLiveUi();
                                    window.Speak("Transmiss\u00e3o encerrada pelo servidor.");
                                }
                                else if (window._pttWaitingFloor)
                                {
                                    window._pttWaitingFloor = false;
                                    window.UpdatePttLiveUi();
                                }
                            }));
                            continue;
                        }
                        if (msg == "__PTT_ACQUIRED__")
                        {
                            // Foi a minha vez na fila: o usu\u00e1rio pode ter soltado o PTT
                            // enquanto esperava; ent\u00e3o liberamos sem transmitir (em
                            // segundo plano) e seguimos para a pr\u00f3xima pessoa.
                            window.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // A grant arriving after the user already left the queue is
                                // ignored; if the key is still held the transmission path is left
                                // to the acquire flow.
                                if (!window._pttWaitingFloor) return;
                                bool stillHeld = window.IsPttStillHeld();
                                string key = window._pttLiveChannelKey;
                                if (!stillHeld)
                                {
                                    window._pttWaitingFloor = false;
                                    window.UpdatePttLiveUi();
                                    // Releasing happens off the UI thread and failures are
                                    // swallowed, so a dropped release only delays the next person
                                    // until the server times the grant out.
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        var api = window._api;
                                        Task.Run(async () => { try { await api.PttReleaseAsync(key); } catch { } });
                                    }
                                }
                            }));
                            continue;
                        }
                        // Marker strings beginning with "__" are never spoken as text; only plain
                        // messages go into the batch.
                        if (!string.IsNullOrEmpty(msg) && !msg.StartsWith("__"))
                        {
                            batch.Add(msg);
                        }
                        // Room markers add a fixed phrase per event, so several room messages in
                        // one poll add the same phrase more than once.
                        if (msg == "__ROOM_UPDATE__" || msg == "__ROOM_MESSAGE__")
                        {
                            batch.Add("Nova Mensagem na Sala");
                        }
                        // These marker comparisons are exact matches, so ReadUserId receives only
                        // the bare marker string.
                        if (msg == "__DM_ACCEPT__")
                        {
                            window.Dispatcher.BeginInvoke(new Action(() => window._api.SendDmEventAsync(
                                targetUserId: ReadUserId(msg), roomId: null, kind: "dm.ptt.accept")));
                            continue;
                        }
                        if (msg == "__DM_ANSWER__" || msg == "__DM_DECLINE__")
                        {
                            // Substring(2) drops the leading "__", so "__DM_ANSWER__" becomes
                            // "DM_ANSWER__" before lower-casing into the event kind.
                            string answer = msg.Substring(2);
                            string peerId = ReadUserId(msg);
                            window.Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                bool ok = await window._api.SendDmEventAsync(
                                    targetUserId: peerId, roomId: null, kind: "dm." + answer.ToLowerInvariant());
                                if (!ok) Speak("Falha ao enviar resposta da chamada.");
                            }));
                            continue;
                        }
                        if (msg == "__DM_END__")
                        {
                            string targetUserId = ReadUserId(msg);
                            window.Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                // The pending native call target is cleared before the end event
                                // is sent, so it is cleared even when sending fails.
                                if (window._api.PendingNativeCallTargetUserId == targetUserId)
                                {
                                    window._api.PendingNativeCallTargetUserId = null;
                                }
                                bool ok = await window._api.SendDmEventAsync(
                                    targetUserId: targetUserId, roomId: null, kind: "dm.end");
                                if (!ok)
                                {
                                    Speak("Falha ao encerrar a chamada.");
                                    return;
                                }
                                MarkCallEndedLocally();
                                Speak("Chamada encerrada.");
                            }));
                            continue;
                        }
                        if (msg == "__DM_MIC__" || msg == "__DM_NO_MIC__")
                        {
                            string state = msg == "__DM_MIC__" ? "mic_granted" : "no_mic";
                            string peerId = ReadUserId(msg);
                            window.Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                bool ok = await window._api.SendDmEventAsync(
                                    targetUserId: peerId, roomId: null, kind: "dm." + state);
                                if (!ok) Speak("Falha ao notificar permissao de microfone.");
                            }));
                            continue;
                        }
                        if (msg == "__DM_REQUEST__")
                        {
                            // An incoming call request only sets a flag; the call window is opened
                            // once after the whole batch, not once per event.
                            useVoiceHint = true;
                            continue;
                        }
                        if (!string.IsNullOrEmpty(msg)) Speak(msg);
                    }
                    // A single message was already spoken individually below; only two or more are
                    // also read together as one joined line.
                    if (batch.Count > 1)
                    {
                        window.Dispatcher.BeginInvoke(new Action(() => Speak(Narrate.ForScreenReader(string.Join(", ", batch), speakable: false))));
                    }
                }

                // Reconciliação da tabela online: o diff push não é satisfatório
                // para eventos `left` quando o heartbeat de 550s do servidor mata
                // sockets sem FIN — clientes remanescentes ficariam pra sempre bolha
                // sobre o avatar. O snapshot fallback (cada 60s server-side) + poll
                // contínuo de presença garante inclusão/remoção validadas em ~5s.
                window.Dispatcher.BeginInvoke(new Action(async () => await RefreshContactStatusesAsync()));

                // Se o servidor forçou resync (ring buffer estourou — backlog
                // muito grande desde o cursor), aguarda o refresh completo e pula
                // o voice-session-open (o snapshot é o estado atual).
                if (!body.resync_required && useVoiceHint)
                {
                    // Skipped on a forced resync because the refreshed snapshot already reflects
                    // the current call state.
                    window.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        await window.AnswerOrJumpToCallAsync();
                    }));
                }
            }
        }
        private async Task<string> HandleServerEventAsync(ServerEventDto ev)
        {
            // Reloads the room list and, when the joined room is the one affected, clears the
            // cursors before refetching so the whole feed is rebuilt.
            if (ev.kind == "rooms.changed" || ev.kind == "active_group_call.changed")
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await LoadRoomsAsync();
                    if (_joinedRoom != null && ev.room_id == _joinedRoom.id)
                    {
                        ClearRoomContent();
                        await RefreshRoomFeedAsync();
                    }
                }));
                return null;
            }
            if (ev.kind == "rooms.message_changed")
            {
                Dispatcher.BeginInvoke(new Action(async () => await RefreshJoinedRoomContentAsync()));
                return null;
            }
            if (ev.kind == "presence.changed")
            {
                Dispatcher.BeginInvoke(new Action(async () => await RefreshContactStatusesAsync()));
                return null;
            }
            if (ev.kind == "system")
            {
                Dispatcher.BeginInvoke(new Action(async () => await RefreshContactStatusesAsync()));
                return ev.text;
            }
            if (ev.kind == "room.changed")
            {
                if (_joinedRoom != null && ev.room_id == _joinedRoom.id)
                {
                    Dispatcher.BeginInvoke(new Action(async () => await RefreshJoinedRoomContentAsync()));
                    return $"Evento na sala {_joinedRoom.title}: {ev.text}";
                }
                // Unlike most branches this awaits on the poll path, so the event loop waits for
                // the room list before handling the next event.
                await LoadRoomsAsync();
                return $"Evento em sala: {ev.text}";
            }
            if (ev.kind == "user.updated")
            {
                await LoadContactProfilesAsync();
                return null;
            }
            if (ev.kind == "account.deleted")
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_api != null) _api.ClearSession();
                    Speak("Sua conta foi encerrada.");
                    ShowLogin();
                }));
                return null;
            }
            if (ev.kind == "room.deleted")
            {
                // Captured before dispatching, because by the time the dispatched action runs the
                // joined room may already have changed.
                bool wasInRoom = _joinedRoom != null && ev.room_id == _joinedRoom.id;
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await LoadRoomsAsync();
                    if (wasInRoom) await HandleCurrentRoomDeletedAsync();
                }));
                // Banner inline persistente cobre o caso de reconexão via
                // `since=0` (cliente perdeu eventos durante rede ruim) — nesse
                // caso o evento chega dias após a remoção e speech isolada
                // perde contexto. Banner reforça até o próximo apagamento.
                if (!wasInRoom)
                {
                    // The room title for the banner is read from targetUserName; an empty or blank
                    // value becomes an empty title.
                    string roomTitle = string.IsNullOrWhiteSpace(ev.targetUserName) ? "" : ev.targetUserName;
                    LobbyBanner.Set(LobbyBanner.KindRoomDeleted, roomTitle, ev.text);
                }
                return ev.text;
            }
            if (ev.kind == "ptt.request")
            {
                bool approve = true;
                // The poll loop is paused until the user answers this dialog, since the dialog is
                // awaited inside event handling.
                await Dispatcher.InvokeAsync(() =>
                {
                    approve = MessageBox.Show(
                        $"{ev.text}\n\nConectar ao canal de voz para transmitir?",
                        "Conexão segura para fala ao vivo",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Question) == MessageBoxResult.OK;
                });
                await _api.SendPttResponseAsync(ev.room_id, ev.signalType, approve);
                return null;
            }
            if (ev.kind == "ptt.signal")
            {
                return null;
            }
            if (ev.kind == "ptt.response")
            {
                return ev.isApproved ? "Fala ao vivo aprovada." : "Fala ao vivo recusada.";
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
                await LoadContactProfilesAsync();
                int peerId = ResolveContactIdFromUserId(ev.fromUserId);
                // A caller not in the contact list after reloading profiles gets no ringing
                // window, but the spoken prompt is still returned.
                var contact = _contacts.FirstOrDefault(c => c.id == peerId);
                if (contact != null)
                {
                    var contactWindow = EnsureContactWindow(contact.id);
                    contactWindow.HandleDmSignal("dm.call", "");
                    contactWindow.Topmost = true;
                    contactWindow.WindowState = WindowState.Normal;
                    contactWindow.Activate();
                    Dispatcher.Invoke(() => contactWindow.PlayRingIfNeeded());
                }
                string from = string.IsNullOrWhiteSpace(ev.fromUserName) ? ResolveUserName(ev.fromUserId) : ev.fromUserName;
                return $"{from} está chamando. Pressione Control+J para abrir a chamada e atender.";
            }
            if (ev.kind == "dm.presence")
            {
                await LoadContactProfilesAsync();
                return null;
            }
            if (ev.kind == "dm.accept" || ev.kind == "dm.answer" ||
                ev.kind == "dm.decline" || ev.kind == "dm.end" ||
                ev.kind == "dm.mic_granted" || ev.kind == "dm.no_mic")
            {
                string fromName = string.IsNullOrWhiteSpace(ev.fromUserName) ? ResolveUserName(ev.fromUserId) : ev.fromUserName;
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
                // Every call-signal event, including decline and end, also tries to answer or open
                // the call window.
                Dispatcher.Invoke(async () => await AnswerOrJumpToCallAsync());
                if (ev.kind == "dm.end")
                {
                    Dispatcher.Invoke(() => StopCallSignalLoop());
                    if (_callWindow != null && _callWindow.IsVisible)
                    {
                        MarkCallEndedLocally();
                    }
                    // Assumes _ringTimer is not null here; the window-closing path checks it, this
                    // one does not.
                    _ringTimer.Stop();
                    Speak(msg);
                }
                return msg;
            }
            if (ev.kind == "dm.message")
            {
                await HandleDirectChatMessageAsync(ev.fromUserId, ev.fromUserName, ev.text);
                return null;
            }
            return ev.text;
        }

        /// <summary>
        /// The room is captured once so the final announcement still has its title after
        /// SetJoinedRoom(null) clears the joined room.
        /// </summary>
        private async Task HandleCurrentRoomDeletedAsync()
        {
            var deleted = _joinedRoom;
            if (deleted == null) return;
            await _api.LeaveRoomAsync(deleted.id);
            await _api.StopRoomPresenceAsync();
            SetJoinedRoom(null);
            // Resetting the saved room id keeps the next start from rejoining a room that no
            // longer exists.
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
            if (!_api.IsAuthenticated) return;
            // captura snapshot dentro do Dispatcher.Invoke para evitar race com a deleção
            // de contatos durante a iteração HTTP abaixo.
            var loop = this.Dispatcher.Invoke(new Func<System.Collections.Generic.List<int>>(() =>
            {
                var snap = new System.Collections.Generic.List<int>();
                for (int i = 0; i < _contacts.Count; i++)
            {
                    snap.Add(_contacts[i].id);
            }
                return snap;
            }));
            foreach (int contactId in loop)
            {
                // Contacts are refreshed one after another, so a full pass costs one request per
                // contact.
                await RefreshContactPresenceAsync(contactId);
                this.Dispatcher.BeginInvoke(new Action(() => RefreshContactIndicator(contactId)));
            }
        }
        private async Task AnswerOrJumpToCallAsync()
        {
            var win = _callWindow;
            // An already-loaded call window answers directly; otherwise the server's voice session
            // decides whether a call is active.
            if (win != null && win.IsLoaded)
            {
                try { await win.AnswerPeerVoiceAsync(); } catch { }
                return;
            }
            try
            {
                var sess = await _api.GetVoiceSessionAsync();
                if (sess.Ok && sess.Data.active)
                {
                    int peerId = ResolveContactIdFromUserId(sess.Data.peer_user_id);
                    bool wasOpen = _callWindow != null;
                    OpenCallWindow(peerId);
                    // On a freshly opened window nothing is answered here; only a window that
                    // already existed is told to answer.
                    if (wasOpen)
                    {
                        await _callWindow.AnswerPeerVoiceAsync();
                    }
                }
            }
            catch { }
        }

        private async Task DeclineOrEndCallAsync()
        {
            try
            {
                var sess = await _api.GetVoiceSessionAsync();
                if (sess.Ok && sess.Data.active)
                {
                    string peerUserId = sess.Data.peer_user_id;
                    bool ok = false;
                    // A session with an id is stopped through the sessions endpoint; without one
                    // the peer is told directly with a dm.end event.
                    if (!string.IsNullOrEmpty(sess.Data.sessionId))
                    {
                        var stop = await _api.PostJsonAsync($"/api/voice/sessions/{sess.Data.sessionId}/stop", new { });
                        ok = stop.Ok;
                    }
                    else
                    {
                        ok = await _api.SendDmEventAsync(
                            targetUserId: peerUserId, roomId: null, kind: "dm.end");
                    }
                    if (ok)
                    {
                        int peerId = ResolveContactIdFromUserId(peerUserId);
                        if (peerId > 0)
                        {
                            var contactWindow = EnsureContactWindow(peerId);
                            contactWindow.MarkCallEndedLocally();
                        }
                    }
                    // Cleared whenever an active session was found, even if stopping it failed.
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
            var pal = ThemePalette.ForName(_prefs.Theme);
            if (_btnPttLiveRoom != null)
            {
                // Only the button for the current scope shows the transmitting or waiting state;
                // the other falls back to its idle label.
                if (_pttLiveActive && _pttLiveScope == "room")
                {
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
            if (_pttLiveActive)
            {
                // Pressing the toggle while the key is held for the same scope turns the hold into
                // a latch instead of stopping.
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
            // While waiting in the queue, a second press leaves the queue unless the key is held,
            // in which case it latches.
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
            await AcquirePttLiveAsync(scope, targetId, toggleMode: true);
        }

        private async Task AcquirePttLiveAsync(string scope, string targetId, bool toggleMode)
        {
            _pttLiveToggleMode = toggleMode;
            _pttLiveScope = scope;
            // Waiting is set before the network call so a key release during the request is seen
            // by IsPttStillHeld below.
            _pttWaitingFloor = true;
            UpdatePttLiveUi();
            var acq = scope == "dm"
                ? await _api.PttAcquireDmAsync(targetId)
                : await _api.PttAcquireAsync(targetId);
            // Checked before the success test: a grant obtained after the user let go is returned
            // at once without transmitting.
            if (!IsPttStillHeld())
            {
                // Soltou enquanto esperava a rede: cede a vez se conseguimos uma.
                _pttWaitingFloor = false;
                UpdatePttLiveUi();
                if (acq.Ok && acq.Data.ok && !string.IsNullOrEmpty(acq.Data.channel))
                {
                    await _api.PttReleaseAsync(acq.Data.channel);
                }
                return;
            }
            if (!acq.Ok || !acq.Data.ok)
            {
                _pttWaitingFloor = false;
                UpdatePttLiveUi();
                // A transport failure leaves Data null, which falls to the default message.
                string code = acq.Data != null ? acq.Data.code ?? "" : "";
                switch (code)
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
                return;
            }
            // Resposta atrasada: o grant não nos pertence (já solta, sem transmitir).
            bool stolenByRealGrant =
                string.Equals(_pttLiveScope, acq.Data.scope, StringComparison.Ordinal)
                && !string.Equals(_pttLiveChannelKey, acq.Data.channel, StringComparison.Ordinal)
                && (_pttLiveActive || _pttWaitingFloor);
            if (stolenByRealGrant)
            {
                if (!string.IsNullOrEmpty(acq.Data.channel))
                {
                    await _api.PttReleaseAsync(acq.Data.channel, acq.Data.grant_id);
                }
                return;
            }
            _pttWaitingFloor = false;
            _pttLiveGrantId = acq.Data.grant_id;
            _pttLiveChannelKey = acq.Data.channel;
            // Renova o grant a cada 20 s enquanto o botão estiver segurado.
            _pttRenewTimer?.Stop();
            // This DispatcherTimer constructor starts the timer immediately, ticking every 20 s on
            // this dispatcher.
            _pttRenewTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(20), DispatcherPriority.Background,
                async (s, e) => await OnPttRenewTickAsync(), Dispatcher);
            try
            {
                // Any failure starting transport, including a missing connection, releases the
                // grant so the floor is not held without audio.
                if (acq.Data.connection == null)
                {
                    throw new InvalidOperationException("connection ausente no aceite do PTT ao vivo.");
                }
                await BeginPttTransmissionAsync(acq.Data.grant_id, acq.Data.connection);
            }
            catch (Exception)
            {
                await ReleasePttLiveAsync("transport_failure");
                Speak("Não foi possível iniciar a transmissão segura.");
            }
        }

        private async Task BeginPttTransmissionAsync(string grantId, VoiceConnectionDto voice)
        {
            var sfu = await SfuClient.CreateOrReuseAsync(voice);
            PttAudioEngine.Instance.StopPreviousPollOrbit();
            await PttAudioEngine.Instance.StartCaptureToSfuAsync(grantId, _joinedRoom?.id ?? 0, sfu);
            // Active is set only after capture starts, so a failed start leaves the state as not
            // transmitting.
            _pttLiveActive = true;
            UpdatePttLiveUi();
        }

        private bool IsPttStillHeld()
        {
            // Only the DM button's mouse capture counts as holding; the room button is not checked
            // here.
            return _pttLiveToggleMode
                || _pttLiveKeyHeld
                || (_btnPttLiveDm != null && _btnPttLiveDm.IsMouseCaptured);
        }

        private void OnApiSessionRefreshed(LoginResultDto res)
        {
            if (res == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The refresh token is stored on the UI thread; it is persisted only when login is
                // remembered and an email is known.
                _refreshToken = res.refresh_token;
                if (_prefs.RememberLogin && !string.IsNullOrEmpty(_prefs.LastEmail))
                {
                    ProtectedSessionStore.SaveSession(_prefs.LastEmail, res.access_token, res.refresh_token);
                }
            }));
        }

        private async Task ReleasePttLiveAsync(string reason)
        {
            // Grant and key are read before the state is cleared so the server release still names
            // the channel being given up.
            var grant = _pttLiveGrantId;
            var key = _pttLiveChannelKey;
            _pttLiveActive = false;
            _pttWaitingFloor = false;
            _pttLiveToggleMode = false;
            _pttLiveKeyHeld = false;
            _pttRenewTimer?.Stop();
            PttAudioEngine.Instance.StopCapture();
            UpdatePttLiveUi();
            if (!string.IsNullOrEmpty(key))
            {
                await _api.PttReleaseAsync(key, grant);
            }
        }

        /// <summary>Tick de renovação do lease: pára (na vez exata) quando o botão
        /// foi solto; transmitindo, renova o grant do microfone.</summary>
        private async Task OnPttRenewTickAsync()
        {
            // Covers a release while queued that arrived without a key-up event; the timer is
            // stopped so this runs once.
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
            // Renewal is sent only for DM transmissions.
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
            int peerId = (_activeContact != null && _activeContact.IsVisible)
                ? _activeContact.GetPeerId() : 0;
            // Polling runs only while a contact window is visible and has a positive peer id.
            if (peerId <= 0) return;

            try
            {
                string peerUserId = null;
                int peerIndex = -1;
                for (int i = 0; i < _contacts.Count; i++)
                {
                    if (_contacts[i].id == peerId)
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
                    // Offers are read in order until the last one shown; everything from there on
                    // was already offered, so the scan stops.
                    if (string.Equals(SyncState.IncomingPttShownGrantId, o.grant_id, StringComparison.Ordinal))
                {
                        break; // já mostrado (ou aceitando, com MessageBox ao sol)
                }
                    if (!string.Equals(o.requester_user_id, peerUserId, StringComparison.Ordinal))
                {
                        continue; // alguém da sala, ouvido pelo mixer: nada de aviso no privado
                }
                    if (shownAny)
                {
                        break; // várias ao mesmo tempo: uma por sondagem, em ordem de chegada
                }

                    // The grant id is recorded before the dialog so the next poll does not prompt
                    // again while this one is open.
                    SyncState.IncomingPttShownGrantId = o.grant_id;
                    var contact = _contacts[peerIndex];
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        // The finally block resets _incomingPttContact after this method's await,
                        // so this guard covers only prompts from overlapping polls.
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
                        // The contact is compared again after the dialog because another prompt
                        // may have replaced it while it was open.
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
                if (_joinedRoom != null)
                    await TogglePttLiveAccessibleAsync("room", _joinedRoom.id.ToString());
                else if (_activeContact != null)
                    await TogglePttLiveAccessibleAsync(
                        "dm", (_activeContact.Tag as ProfileDto)?.user_id);
            }
            else if (e.Key == Key.R && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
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

        private async void OnWindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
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
            _pollTimer.Stop();
            StopRealtime();
            SetJoinedRoom(null);
            _recTimer.Stop();
            _callTimer.Stop();
            if (_ringTimer != null) _ringTimer.Stop();
            CloseCallWindow();
            // Desliga a fala ao vivo: libera a vaga no servidor antes de sair.
            if (_pttRenewTimer != null) _pttRenewTimer.Stop();
            // The server slot is released with a 1.2 s limit so closing is not held up by a slow
            // network.
            if (_pttLiveActive || _pttWaitingFloor)
            {
                if (!string.IsNullOrEmpty(_pttLiveChannelKey))
                {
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
                // Going offline waits at most 2.5 s; a timeout or error still lets the window
                // close.
                try { Task.Run(() => api.GoOfflineAsync()).Wait(2500); }
                catch { }
            }
        }

        private string ResolveUserName(string userId)
        {
            // The local user is labelled "Você" instead of being looked up in the caches.
            if (_me != null && userId == _me.id) return "Você (" + _me.username + ")";
            if (!string.IsNullOrEmpty(userId))
            {
                string cached;
                if (_userNames.TryGetValue(userId, out cached) && !string.IsNullOrWhiteSpace(cached)) return cached;
                // Participant and room lookups store what they find in _userNames, so later calls
                // hit the cache.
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
                    // Ids and names are matched by index, bounded by the shorter of the two lists.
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

        private static string ShortTime(string iso)
        {
            DateTime dt;
            if (!string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, out dt))
            {
                // Parsed times are shown in local time as HH:mm; unparseable or empty input yields
                // an empty string.
                return dt.ToLocalTime().ToString("HH:mm");
            }
            return "";
        }

        private static string FormatDuration(int sec)
        {
            if (sec < 0) sec = 0;
            // Negative input shows 00:00. Example: 125 s gives "02:05"; minutes are not capped, so
            // 6000 s gives "100:00".
            return $"{sec / 60:00}:{sec % 60:00}";
        }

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
            // Takes the first text element, not the first char, so a surrogate pair or combined
            // character stays whole; an empty name shows a bullet.
            return new StringInfo(name).SubstringByTextElements(0, 1).ToUpperInvariant();
        }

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
            // With the unread filter checked, contacts with no unread messages are hidden.
            item.Visibility = _dmUnread.IsChecked == true && unread == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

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
            // Hover and pressed triggers target the named "outline" border, so any template using
            // this must keep that name.
            var template = new ControlTemplate(typeof(Primitives.ButtonBase)) { VisualTree = surface };
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BrushAccent"), "outline"));
            template.Triggers.Add(hover);
            var pressed = new Trigger { Property = Primitives.ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.76d, "outline"));
            template.Triggers.Add(pressed);
            return template;
        }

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

        private static Grid DmWatermark(TextBox field, string hint)
        {
            var panel = new Grid();
            panel.Children.Add(field);
            var watermark = new TextBlock { Text = hint, Tag = "muted", Margin = new Thickness(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false };
            panel.Children.Add(watermark);
            field.TextChanged += delegate { watermark.Visibility = field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; };
            return panel;
        }

        private static void DmPopup(Button button, ContextMenu menu)
        {
            menu.PlacementTarget = button;
            menu.Placement = Primitives.PlacementMode.Top;
            menu.IsOpen = true;
            // Focus is moved after the menu has opened, at input priority, so keyboard and
            // screen-reader users land on the first item.
            menu.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => { if (menu.IsOpen && menu.Items.Count > 0) ((MenuItem)menu.Items[0]).Focus(); }));
        }

        private void AddDmAttachment(ContextMenu menu, string label, string icon, string filter)
        {
            var item = new MenuItem { Header = label, Padding = new Thickness(9, 6, 12, 6), Icon = new TextBlock { Text = icon, FontFamily = new FontFamily("Segoe MDL2 Assets") } };
            // The recipient falls back to the list's selected value when no contact window is
            // active; the cast assumes a selection exists.
            item.Click += async delegate { if (_contacts.Count == 0) { Speak("Selecione uma conversa primeiro."); return; } int recipientId = _activeContact != null ? _activeContact.id : (int)_dmContacts.SelectedValue; await AttachRecordingToContactAsync(recipientId, filter); };
            menu.Items.Add(item);
        }

        private Button DmAttachButton()
        {
            var attach = MakeButton(AttachLabel, "default", null);
            DmIcon(attach, "\uE723", AttachLabel);
            var menu = new ContextMenu();
            AddDmAttachment(menu, "Documento", "\uE8A5", "Todos os arquivos|*.*");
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
            string[] values = new string[] { "😊", "❤\uFE0F", "👍", "😂", "👏", "🎉" };
            string[] listNames = new string[] { "Sorriso", "Coração", "Positivo", "Risada", "Palmas", "Festa" };
            for (int i = 0; i < values.Length; i++)
            {
                string symbol = values[i];
                var item = new MenuItem { Header = symbol + "  " + listNames[i] };
                AutomationProperties.SetName(item, listNames[i]);
                item.Click += delegate
                {
                    int start = _txtDmInput.SelectionStart;
                    _txtDmInput.SelectedText = symbol;
                    // The caret is placed after the inserted symbol using its UTF-16 length, which
                    // covers emoji made of two or more chars.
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
