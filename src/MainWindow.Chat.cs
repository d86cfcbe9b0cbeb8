using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow
    {
        // --------- Chats (list + open) ---------

        private async Task OpenContactDmAsync(ProfileDto? contact)
        {
            if (contact == null) return;
            if (contact.id == _activeContactId)
            {
                // Já está na conversa desse contato. Não limpar/recarregar.
                UpdateStartCallButtonVisibility();
                return;
            }

            // Persiste o rascunho do contato atual antes de trocar.
            if (!string.IsNullOrEmpty(_activeContactId))
            {
                // An empty box removes the entry instead of storing "", so _dmDrafts holds only
                // non-empty drafts.
                if (_txtDmInput.Text.Length == 0) _dmDrafts.Remove(_activeContactId);
                else _dmDrafts[_activeContactId] = _txtDmInput.Text;
            }

            _activeContactId = contact.id;
            _activeContactName = contact.username;
            // Marks the text change as a draft restore, not user typing; the finally resets the
            // flag even if assigning Text throws.
            _restoringDmDraft = true;
            try
            {
                _txtDmInput.Text = _dmDrafts.TryGetValue(contact.id, out var draft) ? draft : "";
            }
            finally { _restoringDmDraft = false; }

            if (_isRecording || _recordStarting)
                await CancelRecordingAsync().ConfigureAwait(true);
            // Switching contacts while the recording was being cancelled changed _activeContactId;
            // stop so this call does not reset or load state over the newer conversation.
            if (_activeContactId != contact.id) return;

            // Reseta cursores e estado antes de carregar histórico
            _dmRevision = -1; _peerReadId = 0; _peerDeliveredId = 0; _peerTyping = false;
            _lastReadSent = 0;
            _pinned = null; SetReplyTo(null);
            _lastDmMsgId = 0;
            _lastDmNoteId = 0;
            _dmFeed.Clear();

            _txtDmTitle.Text = contact.username;
            _dmInitial.Text = DmInitial(contact.username);
            _txtDmStatus.Text = "Conversa privada";
            if (_txtPinned != null)
                ((StackPanel)_txtPinned.Tag).Visibility = Visibility.Collapsed;
            UpdateStartCallButtonVisibility();

            // Carrega histórico inicial
            await LoadDmHistoryAsync(initial: true).ConfigureAwait(true);
            // Another contact may have been opened while history loaded; skip the announcement and
            // focus so they belong only to the conversation now shown.
            if (_activeContactId != contact.id) return;
            Announce($"Conversa privada com {contact.username} aberta.");
            // Pointer no topo (header/fixada/título).
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusDmTop));
        }

        // --------- DM history refresh ---------

        private async Task LoadDmHistoryAsync(bool initial)
        {
            if (!_api.IsAuthenticated || string.IsNullOrEmpty(_activeContactId)) return;
            try
            {
                var contactId = _activeContactId!;

                // ------- Texto -------
                var msgs = initial
                    ? await _api.GetMessagesAsync(contactId).ConfigureAwait(true)
                    : await _api.GetMessageUpdatesAsync(contactId, _lastDmMsgId).ConfigureAwait(true);

                // Each await can resume after the user switched contacts; discarding results whose
                // contactId no longer matches keeps another chat's messages out of this feed.
                if (_activeContactId != contactId) return;

                // ---------- preserva posição de leitura ----------
                // Quem está lendo uma conversa não tem que ser empurrado pra baixo nem perder o
                // ponto em que parou a cada nova leitura. Antes de mexer no feed, memorizo:
                //  - se eu estava no fundo (lido como "últimas mensagens") — só assim sigo
                //    a rolagem quando chegam itens no fim
                //  - o id da mensagem do topo visível + quanto ele estava deslocado dentro da
                //    viewport, para restaurar depois que as entradas são reordenadas
                ListBox lv = _lstDmFeed;
                ScrollViewer sv = lv == null ? null : FindScrollViewer(lv);
                // && binds tighter than ||, so either test makes this true: the scroll viewer is
                // within 4 px of the end, or the selection is on the last item. With extent 1000,
                // viewport 400 and offset 597 the gap is 3, so it counts as the bottom. With an
                // empty feed, Count - 1 is -1 and an unselected list (-1) also counts as the
                // bottom.
                bool wasAtBottom = (sv != null) && (sv.ExtentHeight - sv.ViewportHeight - sv.VerticalOffset < 4)
                                   || (lv != null && lv.SelectedIndex >= _dmFeed.Count - 1);
                // The anchor is captured before any entry is added or updated. Reading it after
                // the feed changes would give the new top item, not the one the user was reading.
                string anchorKey = lv == null ? null : GetTopVisibleScope(lv);

                if (msgs != null)
                {
                    for (int i = 0; i < msgs.Count; i++)
                    {
                        var m = msgs[i];
                        // Keep the highest id seen, so later incremental loads ask only for
                        // messages after it even when the list is not ordered by id.
                        if (m.id > _lastDmMsgId) _lastDmMsgId = m.id;
                        AddDmTextEntry(m);
                    }
                }

                // ------- Voz -------
                var notes = await _api.ListVoiceNotesAsync(contactId, _lastDmNoteId).ConfigureAwait(true);
                if (_activeContactId != contactId) return;

                if (notes != null)
                {
                    for (int i = 0; i < notes.Count; i++)
                    {
                        var n = notes[i];
                        if (n.id > _lastDmNoteId) _lastDmNoteId = n.id;
                        // One cache key per note id; an existing file's path and length are passed
                        // so the entry can play without downloading again.
                        var cacheKey = "dm-note-" + n.id;
                        var cachedPath = AudioCacheStore.GetPath(cacheKey, n.codec);
                        long cachedLen = File.Exists(cachedPath) ? new FileInfo(cachedPath).Length : 0L;
                        AddOrUpdateDmAudio(n, File.Exists(cachedPath) ? cachedPath : null, cachedLen);
                    }
                }
                // Keeps at most 60 entries in the feed, so repeated refreshes do not let it grow
                // without limit.
                // A conversation with older messages on this device keeps the page the reader loaded.
                if (!_archiveHasMore) TrimFeed(_dmFeed, 60);

                // This runs once, after every text and audio entry is merged. Both scroll state
                // values passed here come from before the merge, so follow-to-bottom or anchor
                // restore reflects where the reader actually was.
                AlignDmScroll(sv, lv, wasAtBottom, anchorKey);

                await RefreshDmStateAsync().ConfigureAwait(true);

                // Marca como recebido se a view está visível
                await MarkDmReadIfVisibleAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Opening a conversation says why it stays empty; a failed later poll is logged
                // and the next one tries again.
                if (initial) Announce("Não foi possível carregar a conversa: " + ex.Message, true);
                else ReportMonitorError(ex);
            }
        }

        // --------- Send DM text ---------

        private async Task SendOrEditDmAsync()
        {
            if (string.IsNullOrEmpty(_activeContactId))
            {
                Announce("Selecione um contato primeiro.", true);
                return;
            }
            var text = _txtDmInput.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                var contactId = _activeContactId!;
                // Captured before the await so the reply target cannot change while sending.
                var savedReplyToId = _replyTo?.id;
                var saved = await _api.SendMessageAsync(contactId, text, savedReplyToId).ConfigureAwait(true);

                // The user switched away while the send was in flight. Drop the stored draft only
                // if it still equals the sent text, so later edits survive and the reply is not
                // resent.
                if (contactId != _activeContactId)
                {
                    if (_dmDrafts.TryGetValue(contactId, out var d) && d.Trim() == text)
                        _dmDrafts.Remove(contactId);
                    return;
                }

                SetReplyTo(null);
                // Clear only if the box still holds the sent text; anything typed during the send
                // is kept.
                if (_txtDmInput.Text.Trim() == text)
                    _txtDmInput.Clear();

                // Moves the cursor past our own message so the next incremental refresh does not
                // return it again.
                if (saved.id > _lastDmMsgId)
                    _lastDmMsgId = saved.id;
                AddDmTextEntry(saved);
                if (_prefs.NotifyPrivatesSound)
                    _audio.PlayEarconFireAndForget("msgSent");
                Announce("Mensagem enviada.");
            }
            catch (Exception ex)
            {
                Announce("Erro ao enviar mensagem: " + ex.Message, true);
            }
        }

        // --------- Calls ---------

        private async void OnCallMuteClick(object sender, RoutedEventArgs e) => await ToggleCallMuteAsync().ConfigureAwait(true);

        private async void OnCallEndClick(object sender, RoutedEventArgs e)
        {
            await RespondCallAsync("end").ConfigureAwait(true);
        }

        private async void OnCallInviteClick(object sender, RoutedEventArgs e) => await ShowInviteToCallDialogAsync().ConfigureAwait(true);

        private async void OnCallWinKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+M toggles mute. Alt chords arrive as Key.System, so SystemKey holds the real
            // key.
            if (e.Key == Key.M && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                await ToggleCallMuteAsync().ConfigureAwait(true);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                await RespondCallAsync("end").ConfigureAwait(true);
            }
            else if (e.Key == Key.System && e.SystemKey == Key.D && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                await RespondCallAsync("end").ConfigureAwait(true);
            }
            else if (e.Key == Key.System && e.SystemKey == Key.C && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                await ShowInviteToCallDialogAsync().ConfigureAwait(true);
            }
            else if (e.Key == Key.System && e.SystemKey == Key.A && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
                _btnCallWinMute?.Focus();
                Announce(_txtCallWinStatus?.Text ?? "Janela da chamada.");
            }
        }

        private async Task StartCallAsync(bool video)
        {
            try
            {
                if (string.IsNullOrEmpty(_activeContactId)) return;
                // Each new call starts unmuted, whatever the previous call left behind.
                _callMuted = false;
                var call = await _api.StartCallAsync(_activeContactId!, video).ConfigureAwait(true);
                UpdateCallBanner(call);
                await EnsureAudioReadyWithPrefsAsync().ConfigureAwait(true);
                _audio.PlayEarconFireAndForget("ringback");
                // Both times are set together so the ring timer measures ringback repeats and
                // total ring time from the same moment.
                _lastRingbackAt = DateTime.UtcNow;
                _ringStartedAt = DateTime.UtcNow;
                _ringTimer?.Start();
                Announce((video ? "Chamada de vídeo para " : "Chamando ") + _activeContactName + ". Janela de chamada aberta.", true);
            }
            catch (Exception ex)
            {
                Announce("Não foi possível iniciar chamada: " + ex.Message, true);
            }
        }

        // --------- DM reading position ---------

        /// <summary>The ScrollViewer inside the list's template (null before it is applied).</summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root == null) return null;
            if (root is ScrollViewer found) return found;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                ScrollViewer sv = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
                if (sv != null) return sv;
            }
            return null;
        }

        /// <summary>
        /// Key of the first entry shown at the top of the feed. The feed lists scroll by item
        /// (CanContentScroll), so the vertical offset is the index of the top item.
        /// </summary>
        private string GetTopVisibleScope(ListBox lv)
        {
            ScrollViewer sv = FindScrollViewer(lv);
            if (sv == null || lv.Items.Count == 0) return null;
            int top = (int)Math.Floor(sv.VerticalOffset);
            if (top < 0 || top >= lv.Items.Count) return null;
            return (lv.Items[top] as FeedEntry)?.Key;
        }

        /// <summary>
        /// After the feed changed: a reader who was at the end follows the new messages; anyone
        /// else gets the entry that was at the top back at the top.
        /// </summary>
        private void AlignDmScroll(ScrollViewer sv, ListBox lv, bool wasAtBottom, string anchorKey)
        {
            if (sv == null || lv == null) return;
            lv.UpdateLayout();
            if (wasAtBottom)
            {
                sv.ScrollToEnd();
                return;
            }
            if (string.IsNullOrEmpty(anchorKey)) return;
            for (int i = 0; i < _dmFeed.Count; i++)
            {
                if (_dmFeed[i].Key == anchorKey)
                {
                    sv.ScrollToVerticalOffset(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Focus after opening a conversation: the pinned message button when there is one,
        /// otherwise the newest message in the feed, otherwise the text box.
        /// </summary>
        private void FocusDmTop()
        {
            StackPanel pinnedBar = _txtPinned == null ? null : _txtPinned.Tag as StackPanel;
            if (pinnedBar != null && pinnedBar.Visibility == Visibility.Visible && _btnGoPinned != null && _btnGoPinned.Focus()) return;
            if (_lstDmFeed != null && _dmFeed.Count > 0)
            {
                _lstDmFeed.SelectedIndex = _dmFeed.Count - 1;
                _lstDmFeed.ScrollIntoView(_lstDmFeed.SelectedItem);
                if (_lstDmFeed.ItemContainerGenerator.ContainerFromIndex(_dmFeed.Count - 1) is ListBoxItem li && li.Focus()) return;
                if (_lstDmFeed.Focus()) return;
            }
            _txtDmInput?.Focus();
        }
    }
}
