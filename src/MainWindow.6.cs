/*
 * Keeps the private-message feed and drives the private voice-call interface. Text messages and
 * voice notes go into _dmFeed under keys built from the server id: a text entry with the same key
 * is updated in place, while a voice note that is already listed is skipped. Server call state
 * reaches UpdateCallBanner, either from RespondCallAsync, StartPrivateCallAsync or from elsewhere,
 * and that method shows or tears down the banner and the separate call window. The window's fields
 * and the _closingCallWindowInternally flag are shared with CloseCallWindow, so a user-closed
 * window can be told apart from a programmatic close. Room password and room creation dialogs, an
 * admin disconnect, the poll interval and cache statistics sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using AudioEditor = QuaroNia.RoomAudioEditor;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        // ---------- adição/atualização da mensagem de texto na lista ----------
        private void AddDmTextEntry(MessageDto m)
        {
            // The key depends only on the server id, so a message seen again on a later poll or
            // after sending maps to the same entry instead of a duplicate.
            string key = "dm-msg-" + m.id;
            string who = ResolveUserName(m.sender_id);
            string time = ShortTime(m.created_at);
            // With a name and a time of "14:05", author becomes "name • 14:05"; when ShortTime
            // gives an empty string only the name is shown.
            string author = string.IsNullOrEmpty(time) ? who : string.Format("{0} • {1}", who, time);
            string text = DmEntryText(m);
            // se já existe atualiza no lugar
            for (int i = 0; i < _dmFeed.Count; i++)
            {
                if (_dmFeed[i].Key == key)
                {
                    // The stored DTO is replaced on every match, but Refresh runs only when the
                    // visible author or text actually changed.
                    _dmFeed[i].Message = m;
                    if (_dmFeed[i].Text != text || _dmFeed[i].Author != author)
                        _dmFeed[i].Refresh(author, text);
                    // Updates return here, so _dmOtherSaidLast changes only when a new entry is
                    // appended.
                    return;
                }
            }

            FeedEntry e = new FeedEntry
            {
                Key = key,
                IsAudio = false,
                IsOutgoing = _me != null && m.sender_id == _me.id,
                Scope = "dm",
                RemoteId = m.id,
                SenderName = who,
                TimeText = time,
                Author = author,
                Text = text,
                Message = m
            };

            _dmFeed.Add(e);
            // Tracks who spoke in the newest added entry; with _me null IsOutgoing is false, so
            // the message counts as from the other side.
            _dmOtherSaidLast = !e.IsOutgoing;
        }

        // ---------- adição/atualização do audio na lista DM ----------
        private void AddOrUpdateDmAudio(VoiceNoteDto n, string cachePath, long sizeBytes)
        {
            // Voice notes are keyed separately from text messages, so a text and a note with equal
            // ids do not collide.
            string key = "dm-note-" + n.id;
            for (int i = 0; i < _dmFeed.Count; i++)
                if (_dmFeed[i].Key == key) return;

            string who = ResolveUserName(n.sender_id);
            string time = ShortTime(n.created_at);
            // The size suffix appears only for a positive byte count; zero or negative sizes add
            // nothing to the label.
            string size = sizeBytes > 0 ? " • " + AudioCacheStore.FormatBytes(sizeBytes) : "";
            _dmFeed.Add(new FeedEntry
            {
                Key = key,
                IsAudio = true,
                IsOutgoing = _me != null && n.sender_id == _me.id,
                Scope = "dm",
                RemoteId = n.id,
                SenderName = who,
                TimeText = time,
                Author = string.IsNullOrEmpty(time) ? who : string.Format("{0} • {1}", who, time),
                Text = string.Format("Mensagem de voz ({0}{1}) — pressione Enter para reproduzir",
                    n.codec, size),
                Codec = n.codec,
                CacheFile = cachePath,
                SizeBytes = sizeBytes,
                CreatedAt = ServerTime(n.created_at)
            });
        }

        // ---------- enviar mensagem de texto (Enter ou Shift+Enter) ----------
        private async Task SendDmTextAsync()
        {
            // Nothing happens without a selected peer or an input box.
            if (_peerId == null || _tbDmMsg == null) return;
            // Removing carriage returns turns CRLF line breaks into plain LF before trimming and
            // sending.
            string raw = (_tbDmMsg.Text ?? "").Replace("\r", "");
            // Only trailing spaces, tabs and newlines are cut; leading whitespace and inner line
            // breaks are kept.
            raw = raw.TrimEnd(' ', '\t', '\n');
            if (string.IsNullOrWhiteSpace(raw)) return;

            // The limit is checked on the trimmed text in UTF-16 characters; the box keeps its
            // contents so the user can shorten them.
            if (raw.Length > 4096)
            {
                Announce("Mensagem muito grande (4096 caracteres no máximo).", true);
                return;
            }

            int? replyToId;
            string replyToAuthor, replyToExcerpt;
            // When there is no pending reply, the out values are reset to null so no reply fields
            // go out with the message.
            if (!ConsumePendingReplyContext(_tbDmMsg, out replyToId, out replyToAuthor, out replyToExcerpt))
            {
                replyToId = null;
                replyToAuthor = null;
                replyToExcerpt = null;
            }

            // Mention markers live in the text box Tag; any other Tag value gives an empty marker
            // list.
            string mentionMd = BuildMentionMarkdownWithNames(
                _tbDmMsg.Tag as List<MentionMarker> ?? new List<MentionMarker>());

            try
            {
                // Both controls stay disabled during the await so a second Enter cannot send the
                // same text twice; the finally block re-enables them on every path.
                _tbDmMsg.IsEnabled = false;
                _btnDmSend.IsEnabled = false;
                MessageDto sent = await ApiClient.SendPrivateTextAsync(_peerId, raw, replyToId, replyToAuthor, replyToExcerpt,
                    mentionMd);
                // The box is cleared only after the server accepted the message, so a failure
                // leaves the typed text in place.
                _tbDmMsg.Text = "";

                // When the open conversation is the MessagesToMe peer, the last-read id moves up
                // to the sent id; Math.Max keeps it from going backwards.
                if (_peerId == _prefs.MessagesToMe && sent != null)
                    _prefs.LastReadMessageId = Math.Max(_prefs.LastReadMessageId, sent.id);

                // The returned message goes through the same keyed path as polled ones, so a later
                // poll of it updates this entry instead of adding another.
                AddDmTextEntry(sent);
                TryClearReplyBarAfterSend(_tbDmMsg);
                // Forced to false even if the entry already existed or _me was null, since the
                // local user just spoke.
                _dmOtherSaidLast = false;
                SetDmTyping(false);

                Announce("Mensagem enviada.", false);
                if (_prefs.NotifyPrivatesSound) SoundPlayer.Play("message");
            }
            catch (Exception ex)
            {
                // On failure the text and reply bar are not cleared here.
                Announce("Erro ao enviar: " + ExceptionMessage(ex), true);
            }
            finally
            {
                _tbDmMsg.IsEnabled = true;
                _btnDmSend.IsEnabled = true;
                _tbDmMsg.Focus();
            }
        }

        // =================================================================
        // ----- PAINEL SALAS DE VOZ — senha, criar/entrar por nome + editar áudio.
        // =================================================================
        private string PromptRoomPassword(RoomDto room)
        {
            // Stays null when the dialog is cancelled or closed, so callers get null for no
            // password and a non-empty string otherwise.
            string result = null;
            Window dlg = CreateStyledDialog("Senha da sala " + room.title, 460, 240);

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            TextBlock lbl = new TextBlock
            {
                Text = "A sala " + room.title + " tem senha. Digite a senha para entrar:",
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            // The box accepts at most 64 characters.
            PasswordBox pwd = new PasswordBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14), MaxLength = 64 };
            AutomationProperties.SetName(pwd, "Senha da sala " + room.title);

            WrapPanel bp = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            // IsCancel lets Esc close the dialog through this button.
            btnCancel.IsCancel = true; btnCancel.Margin = new Thickness(0, 0, 8, 0);
            Button btnEnter = MakeButton("Entrar", "primary", delegate
            {
                // An empty password keeps the dialog open instead of returning an empty string.
                if (string.IsNullOrEmpty(pwd.Password))
                {
                    Announce("Digite a senha da sala.", true);
                    return;
                }
                result = pwd.Password;
                dlg.Close();
            });
            // IsDefault makes Enter in the password box trigger this button.
            btnEnter.IsDefault = true;
            bp.Children.Add(btnCancel); bp.Children.Add(btnEnter);

            panel.Children.Add(lbl); panel.Children.Add(pwd);
            panel.Children.Add(bp);
            // Cycle keeps Tab moving inside the dialog instead of leaving it.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            // Base size 14 is scaled by the FontScale percentage; 125 gives 14 × 1.25 = 17.5.
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));
            // Focus goes to the password box only once the window has loaded, as focusing before
            // that would not reach it.
            dlg.Loaded += delegate { pwd.Focus(); };
            // ShowDialog blocks until the dialog closes, so result is read only after the user
            // finished.
            dlg.ShowDialog();
            return result;
        }

        private void ShowCreateRoomDialog()
        {
            Window dlg = CreateStyledDialog("Criar Nova Sala de Voz", 520, 680);

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            TextBlock lbl = new TextBlock
            {
                Text = "Nome da nova sala (3 a 80 caracteres):",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            TextBox txt = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14) };
            AutomationProperties.SetName(txt, "Nome da nova sala");

            TextBlock lblPwd = new TextBlock
            {
                Text = "Senha da sala (opcional). Deixe vazio para criar a sala sem senha:",
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            PasswordBox pwdBox = new PasswordBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14), MaxLength = 64 };
            AutomationProperties.SetName(pwdBox, "Senha da sala, opcional. Deixe vazio para criar a sala sem senha");

            // o mesmo editor de áudio de "Editar áudio" — como no TeamTalk, a sala nova já
            // nasce com voz, 48 kHz, mono, 128 kbps (padrão do cliente desktop).
            StackPanel audioPanel = new StackPanel();
            // The editor starts from RoomAudioDto.Default() and its controls are placed into
            // audioPanel, added to the dialog further down.
            AudioEditor audioEditor = BuildRoomAudioEditor(audioPanel, RoomAudioDto.Default());

            WrapPanel bp = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Button btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            btnCancel.IsCancel = true; btnCancel.Margin = new Thickness(0, 0, 8, 0);
            Button btnCreate = MakeButton("Criar e Entrar", "primary", async delegate
            {
                // The name is trimmed before the length check, so "ab " counts as two characters
                // and is rejected.
                string name = (txt.Text ?? "").Trim();
                // An empty password becomes null, which is how a room without password is
                // requested.
                string pwd = string.IsNullOrEmpty(pwdBox.Password) ? null : pwdBox.Password;
                if (name.Length < 3 || name.Length > 80)
                {
                    Announce("O nome da sala deve ter entre 3 e 80 caracteres.", true);
                    txt.Focus(); return;
                }
                // Audio settings are read from the editor at click time, so edits made right
                // before clicking are included.
                RoomAudioDto a = ActiveAudioEditControls.ToDto(audioEditor);
                try
                {
                    // The remaining arguments are passed as they stand.
                    RoomDto room = await ApiClient.CreateRoomAsync(name, pwd, "", true, 16, 0, a);
                    // The dialog closes only after a successful create; on failure it stays open
                    // with the inputs intact.
                    dlg.Close();
                    // The room list reload runs in the background and is not awaited.
                    _ = LoadRoomsAsync();
                    // Given the null mapping above, a non-null pwd is always non-empty here.
                    string pwdNote = (pwd != null && pwd.Length > 0) ? " Esta sala é protegida por senha." : "";
                    Announce("Sala " + name + " criada com sucesso." + pwdNote + " Você será conectado automaticamente.", false);
                    // Joining uses the id returned by the server, not the typed name, and is not
                    // awaited.
                    _ = ConnectVoiceAsync(room.id);
                }
                catch (Exception ex)
                {
                    Announce("Não foi possível criar a sala: " + ExceptionMessage(ex), true);
                }
            });
            btnCreate.IsDefault = true;
            bp.Children.Add(btnCancel); bp.Children.Add(btnCreate);

            panel.Children.Add(lbl); panel.Children.Add(txt);
            panel.Children.Add(lblPwd); panel.Children.Add(pwdBox);
            panel.Children.Add(new TextBlock
            {
                Text = "Áudio da sala (como no TeamTalk). O padrão é voz, 48 kHz, mono, 128 kbps:",
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 2)
            });
            panel.Children.Add(audioPanel);
            panel.Children.Add(bp);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            // The panel is wrapped so content taller than the window can be scrolled.
            ScrollViewer sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
            dlg.Content = sv;
            // Styling is applied to the panel, not the ScrollViewer around it.
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));
            dlg.Loaded += delegate { txt.Focus(); };
            dlg.ShowDialog();
        }

        private async Task AdminKickAsync(string email, string accountId, string label)
        {
            try
            {
                // The account is looked up among those online (by id, else by e-mail); only one
                // who is online is disconnected.
                AdminOnlineDto target = null;
                // A null list from the server is treated as empty, which ends in the not-connected
                // message.
                foreach (AdminOnlineDto o in await _api.AdminListOnlineAsync() ?? new List<AdminOnlineDto>())
                    if (accountId != null ? o.account_id == accountId : email != null && string.Equals(o.email, email, StringComparison.OrdinalIgnoreCase)) { target = o; break; }
                // The kick is sent with the matched entry's own e-mail and account id rather than
                // the arguments.
                if (target != null) await _api.AdminKickAsync(target.email, target.account_id);
                // Without a match the name falls back to the given e-mail (possibly null); with a
                // match, the label if set, else its e-mail.
                string name = target == null ? email : string.IsNullOrEmpty(target.label) ? target.email : target.label;
                // One not online is read as not connected; without a name the caller-supplied label is used.
                if (target != null)
                    Announce(name + " desconectado do servidor.", false);
                else
                    Announce(string.IsNullOrEmpty(name) ? ("Não foi possível desconectar " + label + ".")
                                                                            : (name + " não estava conectado."), false);
            }
            catch (Exception ex)
            {
                // Errors are reported with the caller's label, since target may not be known at
                // that point.
                Announce("Não foi possível desconectar " + label + ": " + ExceptionMessage(ex), true);
            }
        }

        // =================================================================
        // ------------------ FAIXA DE CHAMADA -------
        // =================================================================
        private void UpdateCallBanner(CallDto call)
        {
            // A null call or any state other than ringing or accepted is treated as the call
            // having ended.
            if (call == null || (call.state != "ringing" && call.state != "accepted"))
            {
                if (_ringTimer != null) _ringTimer.Stop();

                // Teardown runs only if a call was tracked; otherwise only the start-call button
                // is refreshed.
                if (_activeCall != null)
                {
                    // The id is captured before _activeCall is cleared, because leaving voice
                    // needs it.
                    string ended = _activeCall.id;
                    _activeCall = null;
                    _callMuted = false;
                    _callTimer.Stop();
                    // Leaving voice is started and not awaited, so the UI teardown below does not
                    // wait on the network.
                    _ = LeaveCallVoiceAsync(ended);
                    // CloseCallWindow sets the internal-close flag, so the window's Closing
                    // handler does not post another end.
                    CloseCallWindow();
                    _callBanner.Visibility = Visibility.Collapsed;
                    if (_btnHeaderCallJump != null) _btnHeaderCallJump.Visibility = Visibility.Collapsed;
                    UpdateStartCallButtonVisibility();
                    // Exceptions from Activate are ignored.
                    try { Activate(); } catch { }
                }
                else
                {
                    UpdateStartCallButtonVisibility();
                }
                return;
            }

            // True only when the same call was already accepted locally; a repeated accepted
            // update then does not reconnect voice.
            bool stillActive = _activeCall != null && _activeCall.id == call.id && _activeCall.state == "accepted";
            // Stored before the UI work so handlers triggered below see the new call.
            _activeCall = call;

            // With _me null the local user is treated as the caller.
            bool amCallee = _me != null && call.callee_id == _me.id;
            string peerId = (amCallee ? call.caller_id : call.callee_id);
            string peer = ResolveUserName(peerId);

            UpdateStartCallButtonVisibility();
            _callBanner.Visibility = Visibility.Visible;

            if (_btnHeaderCallJump != null)
                _btnHeaderCallJump.Visibility = Visibility.Visible;

            // In the ringing state the callee gets accept and decline, the caller gets mute and
            // end.
            if (call.state == "ringing")
            {
                _txtCallTitle.Text = amCallee
                    ? (call.video ? "Chamada de vídeo recebida de " : "Chamada recebida de ") + peer
                    : (call.video ? "Chamada de vídeo para " : "Chamando ") + peer + "...";

                if (_btnHeaderCallJump != null)
                    _btnHeaderCallJump.Content = (amCallee ? "Chamada de " + peer : "Chamando " + peer) + " (Alt+A)";

                _txtCallTimer.Text = "Chamada de voz • Aguardando atendimento";
                _btnCallAccept.Visibility = amCallee ? Visibility.Visible : Visibility.Collapsed;
                _btnCallDecline.Visibility = amCallee ? Visibility.Visible : Visibility.Collapsed;
                _btnCallMute.Visibility = (!amCallee ? Visibility.Visible : Visibility.Collapsed);
                _btnCallEnd.Visibility = (!amCallee ? Visibility.Visible : Visibility.Collapsed);
                SyncCallMuteButtons();
                // Only the caller opens the call window while ringing; the callee's window appears
                // once the call is accepted.
                if (!amCallee)
                    OpenOrUpdateCallWindow(peer, false);
            }
            else
            {
                // Accepted means ringing is over for both sides.
                if (_ringTimer != null) _ringTimer.Stop();

                // With member_count 3 the label reads "grupo de 3 pessoas" instead of the peer's
                // name.
                if (call.member_count > 2)
                    peer = "grupo de " + call.member_count + " pessoas";

                _txtCallTitle.Text = "Em chamada com " + peer;
                if (_btnHeaderCallJump != null)
                    _btnHeaderCallJump.Content = "Em chamada com " + peer + " (Alt+A)";
                _btnCallAccept.Visibility = Visibility.Collapsed;
                _btnCallDecline.Visibility = Visibility.Collapsed;
                _btnCallMute.Visibility = Visibility.Visible;
                _btnCallEnd.Visibility = Visibility.Visible;
                SyncCallMuteButtons();

                OpenOrUpdateCallWindow(peer, true);
                // Voice connects only on the transition into accepted, not on each later update of
                // the same call.
                if (!stillActive)
                    _ = ConnectCallVoiceAsync(call);
            }
        }

        // =================================================================
        // ------------------ POLLING DE ATUALIZAÇÕES NA NUVEM ---------
        // =================================================================
        private async Task PollUpdatesCoreAsync()
        {
            // privados — chat e mensagens de voz de quem estiver selecionado
            await LoadDmHistoryAsync(false);

            // dados do próprio perfil
            if (_me != null)
            {
                // A profile that cannot be read leaves the previous _me in place.
                ProfileDto dto = await _api.GetMeAsync();
                if (dto != null) _me = dto;
            }

            // Calls are polled last, after the profile used to decide caller or callee was
            // refreshed.
            await PollCallsAsync();
        }

        private void AdjustPollingInterval()
        {
            // Nothing to adjust before the timer exists.
            if (_pollTimer == null) return;

            // Com a conexão em tempo real ativa, o polling vira apenas reconciliação leve.
            if (_realtimeConnected) { _pollTimer.Interval = TimeSpan.FromSeconds(20); return; }

            // Without realtime: 20 seconds when minimized or not focused, 5 seconds in the
            // foreground.
            if (WindowState == WindowState.Minimized || !IsActive)
                _pollTimer.Interval = TimeSpan.FromSeconds(20);
            else
                _pollTimer.Interval = TimeSpan.FromSeconds(5);
        }

        // =================================================================
        // ------------------ STATUS AO RODAPÉ — cache -------
        // =================================================================
        private void UpdateVaultStats()
        {
            int count; long bytes;
            AudioCacheStore.GetStats(out count, out bytes);

            // Treats _prefs.Bitrate as bits per second: 128000 gives 16000 bytes/s, 57,600,000
            // bytes per hour, about 54.9 MB shown as "~54.9 MB/hora".
            double mbPerHour = ((_prefs.Bitrate / 8.0) * 3600) / (1024 * 1024);

            // Each label is checked separately because any of them may not have been built.
            if (_txtStatCodec != null) _txtStatCodec.Text = _audio.DetectedCodec;
            if (_txtStatHourEst != null) _txtStatHourEst.Text = string.Format("~{0:0.0} MB/hora", mbPerHour);
            if (_txtStatCount != null) _txtStatCount.Text = count.ToString();
            if (_txtStatDisk != null) _txtStatDisk.Text = AudioCacheStore.FormatBytes(bytes);
        }

        private void SyncCallMuteButtons()
        {
            // The label names the action the button will perform, not the current state.
            string label = _callMuted ? "Reativar microfone" : "Silenciar microfone";
            if (_btnCallMute != null)
            {
                _btnCallMute.Content = label;
                // The automation name is set together with the content so screen readers read the
                // same text; both the banner and the call window buttons are kept in step.
                AutomationProperties.SetName(_btnCallMute, label);
            }
            if (_btnCallWinMute != null)
            {
                _btnCallWinMute.Content = label;
                AutomationProperties.SetName(_btnCallWinMute, label);
            }
        }

        // ----- Janela privada de chamada: controles acessíveis no mesmo formato do TeamTalk.
        // A janela já recebe foco ao ser aberta e o Tab segue: falar -> mudar câmera -> sair da chamada -> convidar.
        private void OpenOrUpdateCallWindow(string peerName, bool isAccepted)
        {
            // Title and status are computed on every call so an existing window can be updated in
            // place.
            string title = isAccepted ? "Em chamada com " + peerName + " — GS Talk" : "Chamando " + peerName + " — GS Talk";
            string livePhrase = isAccepted ? ("Em chamada com " + peerName)
                                           : ("Chamando " + peerName + "...");
            // Only accepted calls show a duration, taken from _callSeconds; ringing shows only the
            // microphone state.
            string statusText = isAccepted
                ? string.Format("Em chamada • Duração: {0} • {1}", FormatDuration(_callSeconds),
                                (_callMuted ? "Microfone silenciado" : "Microfone ativo"))
                : (_callMuted ? "Aguardando atendimento • Microfone silenciado" : "Aguardando atendimento • Microfone ativo");

            // The window is built once per call; later calls only rewrite its title and texts.
            if (_callWindow == null)
            {
                Window callWin = CreateStyledDialog(title, 460, 240);

                StackPanel panel = new StackPanel { Margin = new Thickness(18) };
                _txtCallWinTitle = new TextBlock
                {
                    Text = livePhrase,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 8),
                    TextWrapping = TextWrapping.Wrap, Tag = "h2"
                };
                _txtCallWinStatus = new TextBlock
                {
                    Text = statusText,
                    Margin = new Thickness(0, 0, 0, 18),
                    TextWrapping = TextWrapping.Wrap, Tag = "muted"
                };
                // A polite live setting lets screen readers announce status changes without
                // interrupting.
                AutomationProperties.SetLiveSetting(_txtCallWinStatus, AutomationLiveSetting.Polite);

                WrapPanel actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Left };
                _btnCallWinMute = MakeButton(_callMuted ? "Reativar microfone" : "Silenciar microfone", "default", async delegate { await ToggleCallMuteAsync(); });
                _btnCallWinMute.Margin = new Thickness(0, 0, 12, 8);

                _btnCallWinLeave = MakeButton("Sair da chamada", "danger", async delegate { await RespondCallAsync("end"); });
                _btnCallWinLeave.Margin = new Thickness(0, 0, 12, 8);

                Button btnInv = MakeButton("Convidar pessoa (Alt+C)", "default", delegate { ShowInviteToCallDialog(); });
                btnInv.Margin = new Thickness(0, 0, 0, 8);
                AutomationProperties.SetName(btnInv, "Convidar pessoa para a chamada, atalho Alt mais C");

                actions.Children.Add(_btnCallWinMute);
                // The camera button goes between mute and leave, which gives the Tab order
                // described above.
                _btnCameraWindow = MakeCameraButton();
                actions.Children.Add(_btnCameraWindow);
                actions.Children.Add(_btnCallWinLeave);
                actions.Children.Add(btnInv);

                panel.Children.Add(_txtCallWinTitle);
                panel.Children.Add(_txtCallWinStatus);
                panel.Children.Add(actions);

                KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
                callWin.Content = panel;
                ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));

                // Three PreviewKeyDown handlers run in the order they are added; the last one
                // handles end, video and invite keys.
                callWin.PreviewKeyDown += HandleEffectShortcut;
                callWin.PreviewKeyDown += OnCallWinKeyDown;
                callWin.PreviewKeyDown += async delegate(object s, KeyEventArgs e)
                {
                    // Ctrl+Shift+End ends the call, F9 toggles video and Ctrl+F6 opens the invite
                    // dialog; each marks the key handled.
                    if (e.Key == Key.End && e.KeyboardDevice.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                    { e.Handled = true; await RespondCallAsync("end"); return; }
                    if (e.Key == Key.F9) { e.Handled = true; await ToggleCallVideoAsync(); return; }
                    if (e.Key == Key.F6 && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
                    { e.Handled = true; ShowInviteToCallDialog(); return; }
                };
                // Clearing the fields lets the next update create a fresh window; if the user
                // closed it while a call is active, the call is ended on the server.
                callWin.Closing += delegate
                {
                    bool rejected = !_closingCallWindowInternally;
                    _callWindow = null;
                    _txtCallWinTitle = null; _txtCallWinStatus = null;
                    _btnCallWinMute = null; _btnCallWinLeave = null;
                    if (rejected && _activeCall != null)
                        _ = RespondCallAsync("end");
                };
                callWin.Loaded += delegate
                {
                    // Focus starts on the mute button once the window has loaded.
                    if (_btnCallWinMute != null) _btnCallWinMute.Focus();
                };

                // The field is set before Show so updates arriving during Show find the window.
                _callWindow = callWin;
                SyncCallMuteButtons();
                // Show is modeless, so the main window stays usable during the call.
                callWin.Show();
                callWin.Activate();
            }
            else
            {
                _callWindow.Title = title;
                if (_txtCallWinTitle != null) _txtCallWinTitle.Text = livePhrase;
                if (_txtCallWinStatus != null) _txtCallWinStatus.Text = statusText;
                SyncCallMuteButtons();
            }
        }

        private void CloseCallWindow()
        {
            if (_callWindow != null)
            {
                // A local copy is closed so the Closing handler clearing _callWindow does not
                // affect this reference.
                Window w = _callWindow;
                // Set before Close so the Closing handler treats this as an internal close and
                // does not end the call.
                _closingCallWindowInternally = true;
                try { w.Close(); } catch { }
                finally
                {
                    // The finally block resets the flag and fields even if Close threw.
                    _closingCallWindowInternally = false;
                    _callWindow = null;
                    _txtCallWinTitle = null; _txtCallWinStatus = null;
                    _btnCallWinMute = null; _btnCallWinLeave = null;
                }
            }
        }

        private async Task StartPrivateCallAsync(bool video)
        {
            // Only one call at a time, and a peer must be selected.
            if (_activeCall != null || _peerId == null) return;

            try
            {
                CallDto call = await _api.StartCallAsync(_peerId, video);
                // Only a ringing response updates the banner; any other returned state is ignored
                // without a message.
                if (call != null && call.state == "ringing")
                {
                    UpdateCallBanner(call);
                    string peerName = ResolveUserName(_peerId);
                    Announce(string.Format("Chamando {0}… aguardando atender.", peerName), false);
                }
            }
            catch (Exception ex)
            {
                Announce("Não foi possível discar para " + ResolveUserName(_peerId) + ": " + ExceptionMessage(ex), true);
            }
        }

        // =================================================================
        // ---------------- IR PARA A CHAMADA ATIVA (Alt+A) -----------
        // =================================================================
        private void JumpToActiveCall()
        {
            // An open call window takes priority: it is activated and the mute button focused.
            if (_callWindow != null && _callWindow.IsVisible)
            {
                try { _callWindow.Activate(); } catch { }
                if (_btnCallWinMute != null) _btnCallWinMute.Focus();
                return;
            }
            // Without a visible banner there is no call to jump to.
            if (_activeCall == null || _callBanner == null || _callBanner.Visibility != Visibility.Visible)
            {
                Announce("Nenhuma chamada ativa ou recebida no momento.", false);
                return;
            }
            _tabs.SelectedIndex = 1;
            // Focus is deferred to Loaded priority so the newly selected tab has been laid out;
            // the call is checked again since it may have ended meanwhile.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
            {
                if (_activeCall == null || _callBanner == null || _callBanner.Visibility != Visibility.Visible)
                {
                    Announce("A chamada não está mais disponível.", false);
                    return;
                }
                // Focus goes to the first usable button in the order accept, decline, end, mute.
                if (_btnCallAccept != null && _btnCallAccept.IsVisible && _btnCallAccept.IsEnabled)
                { _btnCallAccept.Focus(); return; }
                if (_btnCallDecline != null && _btnCallDecline.IsVisible && _btnCallDecline.IsEnabled)
                { _btnCallDecline.Focus(); return; }
                if (_btnCallEnd != null && _btnCallEnd.IsVisible && _btnCallEnd.IsEnabled)
                { _btnCallEnd.Focus(); return; }
                if (_btnCallMute != null && _btnCallMute.IsVisible && _btnCallMute.IsEnabled)
                { _btnCallMute.Focus(); return; }
                Announce("Controles da chamada não estão focáveis no momento.", false);
            }));
        }

        // =================================================================
        // ----------------------- CHAMADA AO VIVO DE VOZ -----------------
        // =================================================================
        private async Task HandleCallRingTimeoutAsync()
        {
            // Only a call still ringing is timed out; an accepted or cleared call is left alone.
            if (_activeCall == null || _activeCall.state != "ringing") return;
            if (_ringTimer != null) _ringTimer.Stop();
            string myId = _me != null ? _me.id : null;
            bool amCallee = myId != null && myId == _activeCall.callee_id;
            string peerId = amCallee ? _activeCall.caller_id : _activeCall.callee_id;
            string peerName = ResolveUserName(peerId);
            // The callee clears the call locally instead of going through RespondCallAsync.
            if (amCallee)
            {
                // o chamador desistiu sozinho; zera localmente e registra "perdida" no historico
                _activeCall = null;
                RecordMissedCall(peerId, peerName);
                LiveLog.Write("call", "Chamada perdida de " + peerName + " (nao atendida a tempo)");
                Announce(peerName + " desistiu da chamada.", false);
                try
                {
                    string myStubId = _me != null ? _me.id : null;
                    // The end request is not awaited; the try block covers only exceptions thrown
                    // while starting it.
                    _ = ApiClient.EndCallAsync(myStubId);
                }
                catch { }
                _callBanner.Visibility = Visibility.Collapsed;
                if (_btnHeaderCallJump != null) _btnHeaderCallJump.Visibility = Visibility.Collapsed;
                UpdateStartCallButtonVisibility();
                try { Activate(); } catch { }
            }
            else
            {
                // eu liguei e ninguém atendeu no tempo limite
                LiveLog.Write("call", "Sem resposta de " + peerName);
                RecordMissedCall(peerId, peerName);
                Announce("Sem resposta de " + peerName + ", chamada encerrada.", false);
                // The caller ends the call through the normal path, which posts to the server and
                // updates the banner.
                await RespondCallAsync("end");
            }
        }

        private async Task RespondCallAsync(string action)
        {
            // Without a tracked call there is nothing to respond to.
            if (_activeCall == null) return;
            // The id is captured first because the banner update below may clear _activeCall.
            string callId = _activeCall.id;
            if (_ringTimer != null) _ringTimer.Stop();
            try
            {
                // For actions other than decline or end, such as accept, the ring flags are
                // cleared and the watchdog ring stops.
                if (action != "decline" && action != "end")
                {
                    _dmSuppressCallRing = false;
                    _dmCallRingOn = false;
                    StopWatchdogRing();
                }
                // Voice is left for every action; after an accept, the banner update below sees
                // the call in a state other than accepted before, so it reconnects voice.
                await LeaveCallVoiceAsync(callId);

                // The peer name is resolved before the banner update, which may clear _activeCall.
                string peerName = "";
                if (_activeCall != null)
                {
                    string myId = _me != null ? _me.id : null;
                    string peerId = myId == _activeCall.callee_id ? _activeCall.caller_id : _activeCall.callee_id;
                    if (peerId != null)
                        peerName = ResolveUserName(peerId);
                }

                string json = await ApiClient.PostCallAsync(callId, action);
                // An unreadable response yields null, which UpdateCallBanner treats as the call
                // ending.
                CallResponseDto resp = Json.DeserializeAny(json, typeof(CallResponseDto)) as CallResponseDto;
                UpdateCallBanner(resp != null ? resp.call : null);

                if (action == "decline" || action == "end")
                {
                    string spoken = action == "end" ? "Chamada encerrada." : "Chamada recusada.";
                    Announce(spoken, false);
                    CloseCallWindow();
                    // When the incoming-call window is not open the phrase is spoken; otherwise an
                    // "out" sound plays on the current speaker device.
                    if (!App.IsIncomingCallOpen())
                        Voiceover.SpeakBackground(spoken);
                    else
                    {
                        AudioPrefs appPrefs = App.CurrentAudioPrefs ?? new AudioPrefs();
                        string device = AudioPrefs.ResolveCurrentDeviceValue(appPrefs.SpeakerDevice, AudioNotify.CurrentSpeakerDevice);
                        // The sound task is not awaited.
                        AudioNotify.PlayMessageAsync("out", device).ContinueWith(t => { });
                    }
                }
                else if (action == "accept")
                {
                    // Accept clears the ring flags again after the server confirms.
                    _dmSuppressCallRing = false;
                    _dmCallRingOn = false;
                    StopWatchdogRing();
                    Announce("Chamada atendida com " + peerName + ".", false);
                    try { Activate(); } catch { }
                }
            }
            catch (Exception ex)
            {
                Announce("Erro na chamada: " + ExceptionMessage(ex), true);
            }
        }
    }
}
