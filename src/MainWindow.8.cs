/*
 * Drives the direct-message view of the main window, along with the sound-effect shortcuts and
 * tab. BuildDmExtras adds the pinned banner, the reply row and a keyboard-reachable context menu.
 * ReloadDmInPlaceAsync takes the server's page, stores it in ChatHistoryStore and puts this
 * device's older messages in front of it. It then either refreshes the sent-message statuses in
 * place or rebuilds _dmFeed from _dmPageStart on, restoring the selection and the voice notes. The
 * receipt, contact-list, dialog and download methods share _dmFeed, _pinned, the peer watermarks
 * and two static per-contact dictionaries. Setting _loadedArchiveThread to null before a reload
 * forces a full rebuild.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows.Automation;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called with the composer panel and the right-hand dock. The banner's text block keeps a
        /// reference to its banner in Tag. The menu's ContextMenuOpening is swallowed so that
        /// OpenDmMessageMenu alone fills and opens it, from the mouse as well as from the keyboard.
        /// </summary>
        private void BuildDmExtras(StackPanel composer, DockPanel rightDock)
        {
            // Pinned banner above the thread
            StackPanel banner = new StackPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
            _txtPinned = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            // With nothing pinned, id 0 is passed to SelectFeedMessage. It then looks for the key
            // "dm-msg-0" and, unless such an entry exists, announces that the message is not
            // loaded.
            _btnGoPinned = MakeButton("Ir para a mensagem fixada", "default", delegate { SelectFeedMessage(_pinned == null ? 0 : _pinned.id); });
            _btnGoPinned.Margin = new Thickness(0, 4, 0, 0);
            _btnGoPinned.HorizontalAlignment = HorizontalAlignment.Left;
            banner.Children.Add(_txtPinned);
            banner.Children.Add(_btnGoPinned);
            _txtPinned.Tag = banner;
            DockPanel.SetDock(banner, Dock.Top);
            // Math.Min keeps the index valid: the banner becomes the second child when the dock
            // has children and the first when it is empty. Since a DockPanel docks its children in
            // order, this decides where the banner stacks among the top-docked elements.
            rightDock.Children.Insert(Math.Min(1, rightDock.Children.Count), banner);

            // Reply indicator above the input field
            WrapPanel replyRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            _txtReplyTo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            _btnCancelReply = MakeButton("Cancelar resposta", "default", delegate { SetReplyTo(null); });
            _btnCancelReply.Visibility = Visibility.Collapsed;
            replyRow.Children.Add(_txtReplyTo);
            replyRow.Children.Add(_btnCancelReply);
            composer.Children.Insert(0, replyRow);

            // Fires on every change to the input box; SendTypingPingAsync does the throttling.
            // Guard turns a failed ping into an announcement, so the exception never escapes this
            // async void handler.
            _txtDmInput.TextChanged += async delegate { await Guard(SendTypingPingAsync(_activeContactId)); };

            // Context menu for the selected DM message (opens from the keyboard too).
            // The Applications key arrives as Key.Apps and SystemKey == Key.Apps when alt is held.
            _dmMenu = new ContextMenu();
            _lstDmFeed.ContextMenu = _dmMenu;
            // Marking the event handled stops WPF from opening the menu with the items of the last
            // message. OpenDmMessageMenu rebuilds the items for the current selection and opens
            // the menu itself.
            _lstDmFeed.ContextMenuOpening += delegate(object s, ContextMenuEventArgs e) { e.Handled = true; OpenDmMessageMenu(); };
            _lstDmFeed.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
                // both forms are reduced to one key before the comparison.
                Key k = e.Key == Key.System ? e.SystemKey : e.Key;
                // Shift+F10 counts only when Shift is the sole modifier; Ctrl+Shift+F10 does not
                // open the menu.
                if (k == Key.Apps || (k == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
                {
                    // Repeats are also marked handled, so that holding the key neither reaches
                    // other handlers nor opens the menu again.
                    e.Handled = true;
                    if (!e.IsRepeat) OpenDmMessageMenu();
                }
            };
        }

        /// <summary>
        /// MarkDmReadIfVisibleAsync uses this check. It gives false before the feed list exists and
        /// whenever focus sits outside the list, such as in the input box.
        /// </summary>
        private bool DmFeedOwnsKeyboard()
        {
            return _lstDmFeed != null && _lstDmFeed.IsKeyboardFocusWithin;
        }

        /// <summary>
        /// _replyTo is stored even before the reply row has been built. Passing null clears the
        /// reply and hides both the text and the cancel button.
        /// </summary>
        private void SetReplyTo(MessageDto m)
        {
            _replyTo = m;
            if (_txtReplyTo == null) return;
            if (m == null)
            {
                _txtReplyTo.Visibility = Visibility.Collapsed;
                _btnCancelReply.Visibility = Visibility.Collapsed;
                return;
            }
            string who = ResolveUserName(m.sender_id);
            // The quote is shortened by Short to 80 characters. A 200-character message shows its
            // first 80 characters followed by "…", with line breaks turned into spaces.
            _txtReplyTo.Text = "Respondendo a " + who + ": " + Short(m.text, 80);
            _txtReplyTo.Visibility = Visibility.Visible;
            _btnCancelReply.Visibility = Visibility.Visible;
            Announce("Respondendo a " + who + ". Digite a resposta e pressione Enter. Para cancelar, use o botão Cancelar resposta.", false);
        }

        /// <summary>
        /// Null becomes an empty string. CR and LF are each replaced by a space, so CRLF turns into
        /// two spaces. Only text longer than max is cut, and the ellipsis comes on top of max:
        /// Short("abcdef", 4) gives "abcd…".
        /// </summary>
        private static string Short(string s, int max)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }

        /// <summary>
        /// Builds the text a screen reader hears for a message, in a fixed order: forwarding note,
        /// reply quote, then the file description or the text, "(editada)", and the delivery status
        /// for own messages, joined by single spaces. A forwarded own text "oi" that the peer has
        /// read reads "Encaminhada de X. oi Lida.".
        /// </summary>
        private string DmEntryText(MessageDto m)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(m.forwarded_from)) parts.Add("Encaminhada de " + m.forwarded_from + ".");
            if (!string.IsNullOrEmpty(m.reply_preview)) parts.Add("Em resposta a " + Short(m.reply_preview, 100) + ".");
            if (m.file != null)
            {
                // Explain the file state per receipt: downloaded files are deleted from the
                // server, so after that the receiving side must not promise a download.
                string sizeText = AudioCacheStore.FormatBytes(m.file.size);
                // The wording depends on m.file.available. An available file points to the
                // context-menu download; an unavailable one says it was already downloaded and
                // removed from the server.
                parts.Add("Arquivo " + m.file.name + ", " + sizeText + ". "
                    + (m.file.available
                        ? "Disponível para baixar: tecla Aplicações e Baixar arquivo."
                        : "Já baixado por quem recebeu e apagado do servidor."));
            }
            else parts.Add(m.text ?? "");
            if (m.edited) parts.Add("(editada)");
            // Only messages sent by this account carry a status. Incoming messages never mention
            // read or delivered.
            if (_me != null && m.sender_id == _me.id) parts.Add(StatusText(m));
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// The peer watermarks override the status stored on the message. With _peerReadId 40,
        /// _peerDeliveredId 45 and status "sent": message 38 is "Lida.", message 42 is "Entregue.",
        /// and message 50 stays "Enviada.". Any status other than read or delivered reads
        /// "Enviada.", and deleted messages get an empty string.
        /// </summary>
        private string StatusText(MessageDto m)
        {
            if (m.deleted) return "";
            string st = m.status;
            if (_peerReadId >= m.id) st = "read";
            else if (_peerDeliveredId >= m.id && st != "read") st = "delivered";
            if (st == "read") return "Lida.";
            if (st == "delivered") return "Entregue.";
            return "Enviada.";
        }

        /// <summary>
        /// Linear search by the entry key "dm-msg-" plus the id. It returns the first match, or
        /// null when the message is not in the feed, for example when it lies before the page
        /// start.
        /// </summary>
        private FeedEntry FindDmEntry(int messageId)
        {
            string key = "dm-msg-" + messageId;
            for (int i = 0; i < _dmFeed.Count; i++)
            {
                if (_dmFeed[i].Key == key) return _dmFeed[i];
            }
            return null;
        }

        /// <summary>
        /// Only entries whose message was sent by this account are touched. Refresh is called only
        /// when the recomputed text differs, so entries whose status did not change are left alone.
        /// </summary>
        private void RefreshOwnStatuses()
        {
            // Text statuses update in place so screen-reader focus isn't stolen.
            for (int i = 0; i < _dmFeed.Count; i++)
            {
                FeedEntry fe = _dmFeed[i];
                if (fe.Message == null || _me == null || fe.Message.sender_id != _me.id) continue;
                string fresh = DmEntryText(fe.Message);
                if (fresh != fe.Text) fe.Refresh(fe.Author, fresh);
            }
        }

        /// <summary>
        /// Reloads the open conversation. It merges the server page into the local archive, adds
        /// the archived older messages in front, and either updates the statuses in place or
        /// rebuilds the feed. Throughout, indices into the combined thread are what _dmPageStart
        /// counts.
        /// </summary>
        private async Task ReloadDmInPlaceAsync()
        {
            // Without an open conversation or a signed-in account there is nothing to load.
            if (_activeContactId == null || _me == null) return;
            List<MessageDto> thread;
            try
            {
                // Any failure of the request leaves the feed and the archive exactly as they were.
                thread = await API.GetThreadInfoAsync(_activeContactId);
            }
            catch { return; }

            if (_activeContactId == null) return;  // the user switched conversations meanwhile
            // Read before the page is stored, so it is the newest id the archive held before this
            // reload. The reset check and the pinned-message check below both rely on this.
            int lastArchived = ChatHistoryStore.LastMessageId(_activeContactId);
            // fullReplace holds when the page has fewer than 100 messages or the archive is empty.
            // When it is false, the page has at least 100 messages, so thread[0] exists. With
            // lastArchived 500, a page starting at id 501 continues the archive and is merged; a
            // page starting at id 600 leaves a gap, so the archive is replaced instead.
            bool fullReplace = thread.Count < 100 || ChatHistoryStore.CountMessages(_activeContactId) == 0;
            if (!fullReplace && thread[0].id <= lastArchived + 1)
                ChatHistoryStore.ArchiveMessages(_activeContactId, thread);
            else
                ChatHistoryStore.ReplaceMessages(_activeContactId, thread);
            // A download elsewhere (another device) can trigger the server-side deletion;
            // drop cached copies and any open receipt entry if the file is already gone.
            MessageDto[] snapshot = new MessageDto[_dmFeed.Count];
            // Snapshot of the messages on screen before any rebuild. Entries without a message,
            // such as voice notes, contribute null.
            for (int i = 0; i < _dmFeed.Count; i++) snapshot[i] = _dmFeed[i].Message;
            ChatHistoryStore.PruneUnavailableFileCaches(_me.id, _activeContactId, snapshot);

            // A conversation reset (deletion for everyone on another device) must take the
            // opened thread down with the archive.
            if (thread.Count == 0 && lastArchived > 0)
            {
                // Clearing _loadedArchiveThread guarantees that the next reload rebuilds instead
                // of taking the unchanged-layout shortcut.
                _loadedArchiveThread = null;
                _dmFeed.Clear();
                UpdateDmWindowStatus("");
                UpdateContactLabelsInPlace();
                return;
            }

            // Messages older than the server's page come from this device's archive, before the
            // page; the feed starts at the page until "Carregar mais antigas" moves _dmPageStart back.
            List<MessageDto> older = ChatHistoryStore.OlderMessages(_me.id, _activeContactId);
            // The page start is reset only when the conversation changes; it then equals the
            // number of archived older messages, so the feed opens at the server page. With 230
            // older messages, _dmPageStart is 230 and thread[230] is the first message shown.
            // Reloads of the same conversation keep the start chosen by "Carregar mais antigas" or
            // a search.
            if (_dmPagePeer != _activeContactId) { _dmPagePeer = _activeContactId; _dmPageStart = older.Count; }
            // After this insertion, the indices of thread line up with _dmPageStart: older
            // messages first, then the server page.
            thread.InsertRange(0, older);

            MessageDto lastMine = null;
            MessageDto lastFromPeer = null;
            // A single backward pass finds the newest own "dm" message and the newest "dm" message
            // from the peer. Messages of any other type are ignored.
            for (int i = thread.Count - 1; i >= 0; i--)
            {
                MessageDto m = thread[i];
                if (lastMine == null && m.sender_id == _me.id && m.messageType == "dm") lastMine = m;
                if (lastFromPeer == null && m.sender_id != _me.id && m.messageType == "dm") lastFromPeer = m;
            }
            if (lastMine != null)
            {
                // The read_id and delivered_id carried by this account's newest message serve as
                // the peer's watermarks, which StatusText compares with every own message.
                _peerReadId = lastMine.read_id;
                _peerDeliveredId = lastMine.delivered_id;
            }
            // Awaited before the layout decision, so a name learned here is already known to
            // ResolveUserName when entries are built.
            if (lastFromPeer != null) await AcceptIdentityAsync(lastFromPeer);

            // The shortcut needs both the same messages in the same state and an unchanged "older
            // messages" flag. Otherwise the "Mais antigas" entry would appear or disappear without
            // a rebuild.
            if (SameThread(_loadedArchiveThread, thread) && ChatHistoryStore.HasMore(_me.id, _activeContactId) == _archiveHasMore)
            {
                // Layout identical to what's on screen: avoids jumping back to the first
                // item while a screen reader is reading the last message.
                API.ClearFailedCache();
                // Only the status text of existing entries changes, so the list keeps its items,
                // selection and focus.
                RefreshOwnStatuses();
                AudioCacheStore.StopOrphanedUploads(_activeContactId, _dmFeed);
                return;
            }

            // The selection is read before Clear removes it. Voice notes and the "Mais antigas"
            // entry give 0 here, so they are matched further down by the entry object itself.
            int selected = LastMessageId(_lstDmFeed.SelectedItem as FeedEntry);
            FeedEntry selectedEntry = _lstDmFeed.SelectedItem as FeedEntry;
            // Kept for the next SameThread comparison, together with the "has more" flag under
            // which the feed is built.
            _loadedArchiveThread = thread;
            _archiveHasMore = ChatHistoryStore.HasMore(_me.id, _activeContactId);
            // The voice notes are kept and put back at once, each in its place by time.
            List<FeedEntry> notes = _dmFeed.Where(e => e.Key != null && e.Key.StartsWith("dm-note-")).ToList();
            // The voice notes were copied out just before this line because Clear also removes
            // them.
            _dmFeed.Clear();
            // The loader entry appears only when the archive reports more messages and the feed
            // does not already start at index 0.
            if (_archiveHasMore && _dmPageStart > 0)
            {
                _dmFeed.Add(FeedEntry.Loading("dm-older", "Mais antigas", "Carregar mais antigas", "Carregar uma página de mensagens no dispositivo: tecla Aplicações e carregar mais antigas."));
            }
            bool pinnedAvailable = false;
            // If the page start lies at or beyond the end, for instance after the thread shrank
            // from 300 to 200 while _dmPageStart was 230, the whole thread is shown from index 0.
            int showFrom = _dmPageStart < thread.Count ? _dmPageStart : 0;
            for (int i = showFrom; i < thread.Count; i++)
            {
                // Records whether the pinned message lies in the shown range, so that it is
                // fetched separately only when needed.
                if (_pinned != null && thread[i].id == _pinned.id) pinnedAvailable = true;
                _dmFeed.Add(FeedEntry.Dm(thread[i], ResolveUserName(thread[i].sender_id), DmEntryText(thread[i])));
                // Set on the entry just added, which is always the last one.
                _dmFeed[_dmFeed.Count - 1].IsOutgoing = thread[i].sender_id == _me.id;
            }
            // Notes are inserted after all messages are in place, because InsertDmNoteByTime
            // places each note by comparing it with the message times.
            foreach (FeedEntry note in notes) InsertDmNoteByTime(note);
            // The count passed is the number of messages shown: with 280 messages and a start of
            // 230, it is 50.
            AnnounceArchiveProgress(thread.Count - showFrom);

            // Put the reader where it was when possible; otherwise show the latest message.
            if (selected > 0) SelectFeedMessage(selected);
            // A voice note has no message id: the same kept entry is selected again.
            else if (notes.Contains(selectedEntry)) SelectDmFeedEntry(selectedEntry);
            else if (_dmFeed.Count > 0) _lstDmFeed.SelectedIndex = _dmFeed.Count - 1;
            // This runs after the selection has been restored. When the pinned message is not
            // among the shown messages and its id is not above the archive's previous newest id,
            // LoadPinnedAsync fetches it and puts it at the top of the feed.
            if (_pinned != null && !pinnedAvailable && _pinned.id <= lastArchived) await LoadPinnedAsync(_activeContactId);
            // An empty argument lets the status line fall back to the typing notice or "Conversa
            // privada".
            UpdateDmWindowStatus("");
            API.ClearFailedCache();
            UpdateContactLabelsInPlace();
            // Runs on both the rebuild path and the shortcut path, each time with the feed as it
            // now stands.
            AudioCacheStore.StopOrphanedUploads(_activeContactId, _dmFeed);
        }

        /// <summary>Marks the newest incoming message as read when the user is actually
        /// looking at the open conversation.</summary>
        private async Task MarkDmReadIfVisibleAsync()
        {
            // Stops early when no conversation or account is active.
            if (_activeContactId == null || _me == null) return;
            // The chat is in the foreground AND the DM feed actually holds the keyboard.
            if (!ConversationFocusGate.ForegroundNow() || !DmFeedOwnsKeyboard()) return;
            // Only the newest DM from the contact is acknowledged.
            int latest = 0;
            // Scans from the end for the newest "dm" message sent by the open contact. Own
            // messages and other message types never count as the one to acknowledge.
            for (int i = _dmFeed.Count - 1; i >= 0; i--)
            {
                if (_dmFeed[i].Message != null && _dmFeed[i].Message.sender_id == _activeContactId && _dmFeed[i].Message.messageType == "dm")
                {
                    latest = _dmFeed[i].Message.id;
                    break;
                }
            }
            // A conversation with no message from the contact sends nothing.
            if (latest == 0) return;
            // A message already marked read in the local history clears the unread marker. The
            // method still goes on, so a missing delivery receipt can be sent below.
            if (ChatHistoryStore.WasAlreadyRead(_me.id, _activeContactId, latest))
                _unreadByPeer.Remove(_activeContactId);
            // The key is the conversation key from ChatHistoryStore. It cannot be null here,
            // because the account and contact were both checked at the top.
            string fp = await EnsureDmKeyAsync(_activeContactId);
            // Example: with done 40 and latest 45, a delivery receipt for 45 goes out first; with
            // done 45, none is sent.
            int done = ChatHistoryStore.LastDeliveredTo(_me.id, _activeContactId);
            // A read acknowledgement is also an implicit delivery acknowledgement.
            if (done < latest) await API.SendDmDeliveredAsync(_activeContactId, latest, fp);
            // When the local read mark already covers the message, only the marker and labels are
            // updated, with no network call.
            if (ChatHistoryStore.LastReadTo(_me.id, _activeContactId) >= latest) { _unreadByPeer.Remove(_activeContactId); UpdateContactLabelsInPlace(); return; }
            // A refused read receipt stores nothing, so the next call tries again.
            if (!await API.SendDmReadAsync(_activeContactId, latest, fp)) return;
            // The read receipt is recorded in the local history for this conversation; the unread
            // marker and labels follow.
            ChatHistoryStore.StoreReceipt(_me.id, _activeContactId, latest, 0, 0);
            _unreadByPeer.Remove(_activeContactId);
            UpdateContactLabelsInPlace();
        }

        // === Contact list with unread markers ===

        private async Task LoadConversationsAsync()
        {
            // Rebuilds the contact state from the board. Every profile is cached first, the
            // signed-in account included, so names resolve even for entries filtered out below.
            BoardPageDto board = await API.GetBoardAsync();
            foreach (ProfileDto p in board.profiles) API.Cache(p);
            _contacts.Clear();
            foreach (ProfileDto p in board.profiles)
            {
                // Lists only other accounts that API.VisibleIds contains.
                if (p.id != _me.id && API.VisibleIds.Contains(p.id))
                {
                    // The newest id per contact only moves forward: a stored 120 stays when the
                    // board reports 110, and a board value of 130 replaces it.
                    if (p.last_message_id > LastIdOf(p.id)) _lastIdByPeer[p.id] = p.last_message_id;
                    // Unlike the newest id, the unread count is always overwritten with the
                    // board's value.
                    _unreadByPeer[p.id] = p.unread_count;
                    _contacts.Add(p);
                }
            }
            // Sorting comes before both lists are filled, so the Push to Talk list and the
            // conversations list share one order.
            SortContactsLikeTelegram();
            callsTab.LoadContacts(_contacts, _me.id);

            // The list is rebuilt here; later updates go through UpdateContactLabelsInPlace, which
            // keeps the items.
            _lstContacts.Items.Clear();
            int unreadContacts = 0;
            foreach (ProfileDto p in _contacts)
            {
                ListBoxItem li = MakeDmContact(p);
                _lstContacts.Items.Add(li);
                if (UnreadOf(p.id) > 0) unreadContacts++;
            }
            // The filter button reads "Não lidas" alone when no contact has unread messages, and
            // "Não lidas 3" when three do.
            _dmUnread.Content = unreadContacts > 0 ? "Não lidas " + unreadContacts : "Não lidas";

            // _lstDmContacts is the same list as _lstContacts. When a conversation is open and
            // API.TryGiveUserName returns true, the selection resets to none while the unread
            // filter is checked, and to the first item otherwise.
            if (!string.IsNullOrEmpty(_activeContactId) && API.TryGiveUserName(_activeContactId))
            {
                _lstDmContacts.SelectedIndex = _dmUnread.IsChecked == true ? -1 : 0;
            }
        }

        /// <summary>Refreshes the contact labels without rebuilding the contacts list:
        /// rebuilding changed the Automation name of the selected item and the screen reader
        /// read it again without moving the focus, which looked like random repetitions.</summary>
        private void UpdateContactLabelsInPlace()
        {
            // Nothing to update before the list exists.
            if (_lstContacts == null) return;
            int unread = 0;
            foreach (object obj in _lstContacts.Items)
            {
                ListBoxItem li = obj as ListBoxItem;
                ProfileDto p = li == null ? null : li.Tag as ProfileDto;
                // Items without a profile in Tag are skipped and do not count as unread.
                if (p == null) continue;
                UpdateDmContact(li, p);
                if (UnreadOf(p.id) > 0) unread++;
            }
            // Uses the same label format as LoadConversationsAsync so the text stays consistent.
            _dmUnread.Content = unread > 0 ? "Não lidas " + unread : "Não lidas";
        }

        /// <summary>
        /// The dictionary is static, so its counts are shared by every MainWindow instance. A null
        /// or unknown id counts as 0.
        /// </summary>
        private static int UnreadOf(string peerId)
        {
            int value;
            return peerId != null && _unreadByPeer.TryGetValue(peerId, out value) ? value : 0;
        }

        /// <summary>
        /// Also reads a static dictionary. A contact with no known id gives 0, which sorts it after
        /// every contact with messages.
        /// </summary>
        private static int LastIdOf(string peerId)
        {
            int value;
            return peerId != null && _lastIdByPeer.TryGetValue(peerId, out value) ? value : 0;
        }

        // === Message context menu (keyboard reachable) ===

        private void OpenDmMessageMenu()
        {
            // The menu acts on the selected entry. Only message entries and the "Mais antigas"
            // loader get options.
            FeedEntry fe = _lstDmFeed.SelectedItem as FeedEntry;
            // The "Mais antigas" entry at the top offers loading the older messages of the archive.
            bool olderEntry = fe != null && fe.Key == "dm-older";
            // Voice notes, and entries without a message in general, open no menu. Instead they
            // hear a hint: how to play a voice note, or how to pick a message.
            if (!olderEntry && (fe == null || fe.Message == null))
            {
                Announce(fe != null && fe.IsAudio
                    ? "Mensagem de voz: Enter reproduz. As opções valem para mensagens de texto e arquivos."
                    : "Escolha uma mensagem com as setas para ver as opções.", false);
                return;
            }
            // Items are rebuilt on every opening, so the offered actions match the message's
            // current state.
            _dmMenu.Items.Clear();
            // The loader entry offers a single action.
            if (olderEntry) AddMenu("Carregar mais antigas", async delegate { await Guard(LoadOlderDmMessagesAsync()); });
            else
            {
                MessageDto m = fe.Message;
                // Editing and deleting for everyone are offered only for this account's messages.
                bool own = _me != null && m.sender_id == _me.id;

                // Reply is always offered and moves focus to the input box, so the answer can be
                // typed right away.
                AddMenu("Responder", delegate { SetReplyTo(m); _txtDmInput.Focus(); });
                // Download appears only while the server still has the file.
                if (m.file != null && m.file.available) AddMenu("Baixar arquivo", async delegate { await Guard(DownloadDmFileAsync(m)); });
                // Copy, edit and forward apply to text messages that are not deleted; files never
                // get them.
                if (!m.deleted && m.file == null) AddMenu("Copiar texto", delegate { TrySetClipboard(m.text); Announce("Texto copiado."); });
                if (own && !m.deleted && m.file == null) AddMenu("Editar", delegate { ShowEditDmDialog(m); });
                if (!m.deleted && m.file == null) AddMenu("Encaminhar", delegate { ShowForwardDialog(m); });
                // The pin state is captured when the menu opens. A click then unpins when the
                // message was pinned at that moment and pins otherwise.
                bool isPinned = _pinned != null && _pinned.id == m.id;
                AddMenu(isPinned ? "Desafixar" : "Fixar na conversa", async delegate { await Guard(PinDmAsync(isPinned ? null : m)); });
                // Deleting for this account only is offered for every message, deleted ones
                // included.
                AddMenu("Apagar só para mim", async delegate { await Guard(DeleteDmAsync(m, false)); });
                if (own && !m.deleted) AddMenu("Apagar para todos", async delegate { await Guard(DeleteDmAsync(m, true)); });
            }

            AutomationProperties.SetName(_dmMenu, "Opções da mensagem");
            // The container can be null when the item has no generated container. The menu is then
            // placed on the list itself.
            ListBoxItem container = _lstDmFeed.ItemContainerGenerator.ContainerFromItem(fe) as ListBoxItem;
            _dmMenu.PlacementTarget = container == null ? (UIElement)_lstDmFeed : container;
            _dmMenu.Placement = PlacementMode.Bottom;
            _dmMenu.IsOpen = true;
            // The focus is deferred to Input priority so that it happens after the popup has
            // opened. The cast is valid because AddMenu adds only MenuItem objects.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                if (_dmMenu.IsOpen && _dmMenu.Items.Count > 0) ((MenuItem)_dmMenu.Items[0]).Focus();
            }));
        }

        /// <summary>
        /// Adds a MenuItem with the given header and click handler to _dmMenu. OpenDmMessageMenu
        /// clears the items before each use.
        /// </summary>
        private void AddMenu(string header, RoutedEventHandler click)
        {
            MenuItem mi = new MenuItem { Header = header };
            mi.Click += click;
            _dmMenu.Items.Add(mi);
        }

        /// <summary>
        /// Used by the pinned banner, by searches and after loading older messages. An id outside
        /// the feed only produces an announcement.
        /// </summary>
        private void SelectFeedMessage(int messageId)
        {
            FeedEntry fe = FindDmEntry(messageId);
            if (fe == null) { Announce("A mensagem não está entre as últimas carregadas.", false); return; }
            SelectDmFeedEntry(fe);
        }

        /// <summary>Selects an entry of the conversation and focuses it.</summary>
        private void SelectDmFeedEntry(FeedEntry fe)
        {
            // Scrolling comes before the container lookup so that the item has a chance to get a
            // container. If it still has none, the selection moves without keyboard focus.
            _lstDmFeed.SelectedItem = fe;
            _lstDmFeed.ScrollIntoView(fe);
            ListBoxItem container = _lstDmFeed.ItemContainerGenerator.ContainerFromItem(fe) as ListBoxItem;
            if (container != null) container.Focus();
        }
        private async Task DeleteDmAsync(MessageDto m, bool forAll)
        {
            // A refusal announces the server's reason and leaves the entry unchanged.
            var r = await API.DeleteDmMessageAsync(_activeContactId, m.id, forAll);
            if (!r.Ok) { Announce("Não foi possível apagar: " + API.DescribeHttpError(r, "tente novamente mais tarde.")); return; }

            // When the server returns the message, its copy, with the deleted state, is used for
            // the new entry text.
            if (r.Data != null) m = r.Data;
            FeedEntry fe = FindDmEntry(m.id);
            if (fe != null) fe.Refresh(fe.Author, DmEntryText(m));
            Announce(forAll ? "Mensagem apagada para todos." : "Mensagem apagada.");
        }

        private void ShowEditDmDialog(MessageDto m)
        {
            Window dlg = CreateStyledDialog("Editar mensagem", 520, 260);
            StackPanel p = new StackPanel { Margin = new Thickness(16) };
            // Enter cannot insert a line break here, so it triggers the default Save button.
            // MaxLength caps the text at 4000 characters.
            TextBox txt = new TextBox { Text = m.text, MinHeight = 60, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false, Padding = new Thickness(8), MaxLength = 4000 };
            AutomationProperties.SetName(txt, "Novo texto da mensagem");
            WrapPanel row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // Setting DialogResult closes the modal dialog.
            Button btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.DialogResult = false; });
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 0, 8, 0);
            // The dialog closes only when SaveDmEditAsync sets DialogResult; an empty text keeps
            // it open.
            Button btnSave = MakeButton("Salvar", "primary", async delegate { await Guard(SaveDmEditAsync(m, txt.Text, dlg)); });
            btnSave.IsDefault = true;
            row.Children.Add(btnCancel);
            row.Children.Add(btnSave);
            p.Children.Add(new TextBlock { Text = "Novo texto:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
            p.Children.Add(txt);
            p.Children.Add(row);
            dlg.Content = p;
            // The base font of 14 is scaled by FontScale as a percentage: 125 gives 17.5.
            ApplyStyleRecursive(p, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // Selecting all on load lets typing replace the whole old text.
            dlg.Loaded += delegate { txt.Focus(); txt.SelectAll(); };
            dlg.ShowDialog();
        }

        private void ShowForwardDialog(MessageDto m)
        {
            Window dlg = CreateStyledDialog("Encaminhar mensagem", 460, 480);
            DockPanel p = new DockPanel { Margin = new Thickness(16) };
            TextBlock heading = new TextBlock { Text = "Escolha o contato e pressione Enter:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(heading, Dock.Top);
            ListBox list = new ListBox { MinHeight = 200 };
            AutomationProperties.SetName(list, "Contatos para encaminhar");
            // Lists every contact except the signed-in account, showing usernames and keeping the
            // profile in Tag.
            foreach (ProfileDto c in _contacts)
            {
                if (_me != null && c.id == _me.id) continue;
                ListBoxItem li = new ListBoxItem { Content = c.username, Tag = c, Padding = new Thickness(8) };
                list.Items.Add(li);
            }
            Button btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.DialogResult = false; });
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(btnCancel, Dock.Bottom);

            // Enter and double-click share this action. With no contact selected, it announces a
            // hint and keeps the dialog open.
            Func<Task> send = async delegate
            {
                ListBoxItem li = list.SelectedItem as ListBoxItem;
                ProfileDto target = li == null ? null : li.Tag as ProfileDto;
                if (target == null) { Announce("Escolha um contato da lista."); return; }
                await Guard(ForwardDmAsync(target.id, ResolveUserName(target.id), m, dlg));
            };
            list.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    // Marked handled so that Enter does not also reach other handlers of the
                    // dialog.
                    e.Handled = true;
                    await send();
                }
            };
            list.MouseDoubleClick += async delegate(object sender, MouseButtonEventArgs e) { await send(); };

            // Order matters for the DockPanel: heading at the top, cancel at the bottom, and the
            // list added last so it fills the remaining space.
            p.Children.Add(heading);
            p.Children.Add(btnCancel);
            p.Children.Add(list);
            dlg.Content = p;
            ApplyStyleRecursive(p, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // The list gets focus with the first contact selected, so Enter alone forwards to it.
            dlg.Loaded += delegate { list.Focus(); list.SelectedIndex = 0; };
            dlg.ShowDialog();
        }

        private void ShowDmSearchDialog()
        {
            // Searching needs an open conversation; otherwise only an announcement is made.
            if (string.IsNullOrEmpty(_activeContactId)) { Announce("Abra uma conversa primeiro.", true); return; }
            Window dlg = CreateStyledDialog("Buscar na conversa com " + _activeContactName, 560, 520);
            DockPanel p = new DockPanel { Margin = new Thickness(16) };
            StackPanel top = new StackPanel();
            DockPanel.SetDock(top, Dock.Top);
            TextBox q = new TextBox { MinHeight = 40, Padding = new Thickness(8) };
            AutomationProperties.SetName(q, "Texto para buscar na conversa");
            TextBlock status = new TextBlock { Margin = new Thickness(0, 6, 0, 6), TextWrapping = TextWrapping.Wrap };
            // A polite live region, so screen readers read each new status text without moving
            // focus.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            ListBox results = new ListBox();
            AutomationProperties.SetName(results, "Resultados da busca. Enter vai até a mensagem na conversa.");

            // A search runs from Enter or the button. An empty or whitespace-only query stops with
            // a hint, and results are cleared before the request.
            Func<Task> run = async delegate
            {
                string text = q.Text == null ? "" : q.Text.Trim();
                if (string.IsNullOrEmpty(text)) { status.Text = "Digite um texto para buscar."; return; }
                status.Text = "Buscando…";
                results.Items.Clear();
                List<MessageDto> found;
                try
                {
                    found = await API.SearchDmMessagesAsync(_activeContactId, text);
                }
                catch (HttpRequestException)
                {
                    status.Text = "Falha de conexão com o QuaroNia.";
                    return;
                }
                catch
                {
                    status.Text = "A busca falhou no servidor. Tente novamente em instantes.";
                    return;
                }
                if (found.Count == 0) { status.Text = "Nenhuma mensagem encontrada."; return; }
                foreach (MessageDto m in found)
                {
                    // Each result reads as time, sender and text, and keeps the message in Tag for
                    // navigation.
                    ListBoxItem it = new ListBoxItem { Content = ShortTime(m.created_at) + " " + ResolveUserName(m.sender_id) + ": " + (m.text ?? ""), Tag = m, Padding = new Thickness(8) };
                    results.Items.Add(it);
                }
                status.Text = found.Count + " encontrada(s).";
                // Focus moves to the first result, so arrows and Enter work at once.
                results.Focus();
                results.SelectedIndex = 0;
            };

            q.KeyDown += async delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) { e.Handled = true; await run(); } };
            results.KeyDown += async delegate(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    ListBoxItem it = results.SelectedItem as ListBoxItem;
                    MessageDto m = it == null ? null : it.Tag as MessageDto;
                    // The dialog closes only when the message could be reached in the feed.
                    // Otherwise ArchiveMessageIdAsync has announced why, and the dialog stays
                    // open.
                    if (await ArchiveMessageIdAsync(_activeContactId, m)) dlg.DialogResult = true;
                }
            };

            Button btnRun = MakeButton("Buscar", "primary", async delegate { await Guard(run()); });
            btnRun.HorizontalAlignment = HorizontalAlignment.Left;
            btnRun.Margin = new Thickness(0, 6, 0, 0);
            top.Children.Add(q);
            top.Children.Add(btnRun);
            top.Children.Add(status);

            Button btnClose = MakeButton("Fechar (Esc)", "default", delegate { dlg.DialogResult = false; });
            btnClose.IsCancel = true;
            btnClose.Margin = new Thickness(0, 10, 0, 0);
            DockPanel.SetDock(btnClose, Dock.Bottom);

            // Same DockPanel order as the forward dialog: query and status on top, close at the
            // bottom, results filling the middle.
            p.Children.Add(top);
            p.Children.Add(btnClose);
            p.Children.Add(results);
            dlg.Content = p;
            ApplyStyleRecursive(p, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            dlg.Loaded += delegate { q.Focus(); };
            dlg.ShowDialog();
        }

        // === Files and voice notes ===

        /// <summary>Downloads a DM file to the Downloads folder, with progress.</summary>
        private async Task DownloadDmFileAsync(MessageDto m)
        {
            // A message without a file gets a hint. The wording depends on whether the message
            // type is one of the two audio type strings.
            if (m.file == null)
            {
                Announce(m.messageType == "dm_audio" || m.messageType == "dm-audio"
                    ? "Esta mensagem de voz é de um modelo antigo; apague-a na conversa e grave de novo."
                    : "Escolha uma mensagem com arquivo.");
                return;
            }
            // Once the file is marked unavailable, no request is made.
            if (!m.file.available)
            {
                Announce(m.file.name + ": já baixado por quem recebeu. O arquivo era apagado do servidor depois do download.");
                return;
            }
            string dir;
            try
            {
                // The target folder is the profile folder plus "\Downloads", created when missing.
                // Any error while preparing it ends the download with an announcement.
                dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrEmpty(dir))
                {
                    Announce("O Windows não informou a pasta do seu perfil.");
                    return;
                }
                dir += "\\Downloads";
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
            }
            catch
            {
                Announce("Não foi possível preparar a pasta Downloads para salvar o arquivo.");
                return;
            }
            // The server's name is reduced to a display name, with "arquivo-quaronia.bin" whenever
            // it is empty or blank.
            string baseName = FileValidationStreams.DisplayNameFromPath(string.IsNullOrEmpty(m.file.name) ? "arquivo-quaronia.bin" : m.file.name);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "arquivo-quaronia.bin";
            // Names longer than 180 characters are cut to 180, and trailing spaces and dots are
            // removed from the cut.
            if (baseName.Length > 180) baseName = baseName.Substring(0, 180).TrimEnd(' ', '.');
            string dest = dir + "\\" + baseName;
            int i = 1;
            // Existing files are never overwritten: if "report.pdf" exists, "1-report.pdf" is
            // tried, then "2-report.pdf", and so on.
            while (System.IO.File.Exists(dest))
            {
                dest = dir + "\\" + (i++) + "-" + baseName;
            }
            string dl;
            // The download goes to a temporary file next to the target, such as
            // "report.pdf.42.baixando" for message 42, and is moved into place only once complete.
            try { dl = dest + "." + m.id + ".baixando"; }
            catch
            {
                Announce("Não foi possível preparar um nome temporário seguro para baixar o arquivo.");
                return;
            }

            // Progress can be reported off the UI thread, so each update is posted to the
            // dispatcher at Background priority. The entry is looked up by id each time because
            // the feed may have been rebuilt in between.
            Action<long, long?> progress = delegate(long done, long? total)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate
                {
                    FeedEntry entry = FindDmEntry(m.id);
                    if (entry != null)
                    {
                        string parcial = FileValidationStreams.DisplayNameFromPath(m.file.name) + ". " + m.file.size_text + ". Baixando. "
                            + AudioCacheStore.FormatBytes(done) + (total.HasValue ? " de " + AudioCacheStore.FormatBytes(total.Value) : "") + ".";
                        entry.Refresh(entry.Author, parcial, true, true);
                    }
                }));
            };
            // Do not clear unrelated entries: another transfer may be active for a voice
            // note. Opening a different thread still cancels the one in progress.
            var r = await API.DownloadDmFileAsync(_activeContactId, m.id, dl, progress);
            // When API.Status is 200 after the call, the temporary file is deleted whether or not
            // r.Ok is set. The method then announces either the cancellation or that nothing was
            // saved, and returns without moving a file.
            if (API.Status == 200)
            {
                if (r.Ok)
                {
                    try { if (System.IO.File.Exists(dl)) System.IO.File.Delete(dl); } catch { }
                }
                else
                {
                    try { if (System.IO.File.Exists(dl)) System.IO.File.Delete(dl); } catch { }
                }
                Announce(r.CodeError == "stopped" ? "Download cancelado." : "Download não concluído: o servidor deixou o arquivo disponível, mas o QuaroNia não abriu nem validou uma resposta segura. Nada foi salvo; pressione Aplicações e Baixar arquivo para tentar novamente.");
                return;
            }
            // A failed download removes the temporary file. A stop reports a cancellation, and any
            // other failure reports the server's description.
            if (!r.Ok)
            {
                try { if (System.IO.File.Exists(dl)) System.IO.File.Delete(dl); } catch { }
                Announce(r.CodeError == "stopped" ? "Download cancelado." : "Não foi possível baixar: " + API.DescribeHttpError(r, "tente novamente."));
                return;
            }

            // Success requires that the temporary file exists and is moved into place. A file that
            // appeared at the target meanwhile is deleted first so the move can succeed.
            bool complete = false;
            try
            {
                if (System.IO.File.Exists(dl))
                {
                    if (System.IO.File.Exists(dest)) System.IO.File.Delete(dest);
                    System.IO.File.Move(dl, dest);
                    complete = true;
                }
            }
            catch { complete = false; }
            // A failed move leaves no temporary file behind.
            try { if (!complete && System.IO.File.Exists(dl)) System.IO.File.Delete(dl); } catch { }
            // Called whether or not the file was saved.
            AudioCacheStore.RemoveDownload(m.id);
            if (complete)
            {
                // The server is told the delivery is final only after the file is safely saved. If
                // it returns the updated message, the entry and its menu use that state from then
                // on.
                var finalize = await API.FinalizeDmDeliveryAsync(_activeContactId, m.id);
                if (finalize.Ok && finalize.Data != null)
                {
                    m = finalize.Data;
                }
                FeedEntry completedEntry = FindDmEntry(m.id);
                if (completedEntry != null)
                {
                    // The entry's message is replaced too, not just its text, so a later menu sees
                    // the new file state.
                    completedEntry.Message = m;
                    completedEntry.Refresh(completedEntry.Author, DmEntryText(m));
                }
                Announce("Download concluído: " + dest);
            }
            else
            {
                Announce("Download não concluído: não foi possível salvar o arquivo em Downloads. Nada foi salvo nem apagado do servidor.");
            }
        }
        /// <summary>
        /// Handles only Ctrl alone: Ctrl+Shift or Ctrl+Alt combinations return at once and stay
        /// unhandled.
        /// </summary>
        private async void HandleEffectShortcut(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers != ModifierKeys.Control)
            {
                return;
            }

            // Reduces Key.System to the real key, as the feed's key handler does.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only the keys acted on below (Ctrl+Space, Ctrl+1 to 9, Ctrl+0) and their repeats are
            // marked handled; other Ctrl keys, such as the call window's Ctrl+M, reach their controls.
            if (key != Key.Space && key != Key.D0 && key != Key.NumPad0 && !TryEffectSlot(key, out _)) return;
            // Marks the accepted keys handled even when they repeat.
            e.Handled = true;
            // A held key triggers its effect only once.
            if (e.IsRepeat)
            {
                return;
            }

            if (key == Key.Space)
            {
                // Ctrl+Space plays the slot given by EffectWithoutSoundIndex.
                await Guard(TriggerEffectAsync(EffectWithoutSoundIndex));
            }
            else if (TryEffectSlot(key, out int slot))
            {
                // TryEffectSlot maps the key to a slot; slot numbers start at 0, as EffectLabel
                // shows.
                await Guard(TriggerEffectAsync(slot));
            }
            else if (key == Key.D0 || key == Key.NumPad0)
            {
                // Ctrl+0 sends "toggle"; the pause and double-press behaviour described in the tab
                // text comes from ControlEffectAsync.
                await Guard(ControlEffectAsync("toggle"));
            }
        }

        /// <summary>
        /// Slots start at 0 but labels count from 1: slot 0 reads "Efeito 1 (Ctrl+1): " plus the
        /// effect name, or "vazio" when SoundEffectsStore has none.
        /// </summary>
        private string EffectLabel(int slot)
        {
            string name = SoundEffectsStore.NameOf(slot);
            return "Efeito " + (slot + 1) + " (Ctrl+" + (slot + 1) + "): " + (name ?? "vazio");
        }

        /// <summary>
        /// Builds the sound-effects tab: a help text, a button that opens the settings dialog, a
        /// two-column grid filled by RefreshEffectsGrid, and the pause, resume, stop and stop-all
        /// buttons, each run through Guard.
        /// </summary>
        private TabItem BuildEffectsSubTab()
        {
            TabItem effectsTab = new TabItem { Header = "Efeitos sonoros" };
            Border card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(14), Margin = new Thickness(0, 8, 0, 0) };
            // The card, the heading and the help text carry the strings "card", "h2" and "muted"
            // in Tag.
            card.Tag = "card";

            StackPanel sp = new StackPanel();
            var fh = new TextBlock { Text = "Efeitos sonoros (mesa de som)", FontWeight = FontWeights.Bold };
            fh.Tag = "h2";
            sp.Children.Add(fh);
            _txtSoundTarget = new TextBlock
            {
                Text = "Ctrl+1 a Ctrl+9 tocam o efeito na sala ou na chamada, mesmo com o microfone desativado. Ctrl+0 pausa o efeito atual. Pressione duas vezes rapidamente para pará-lo.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10)
            };
            _txtSoundTarget.Tag = "muted";
            sp.Children.Add(_txtSoundTarget);
            Button btnConfigFx = MakeButton("Configurar efeitos sonoros", "primary", delegate { ShowEffectsConfigDialog(); });
            btnConfigFx.Margin = new Thickness(0, 0, 0, 10);
            sp.Children.Add(btnConfigFx);
            _fxGrid = new UniformGrid { Columns = 2 };
            sp.Children.Add(_fxGrid);
            RefreshEffectsGrid();

            WrapPanel fxActions = new WrapPanel();
            fxActions.Children.Add(MakeButton("Pausar efeito", "default", async delegate { await Guard(ControlEffectAsync("pause")); }));
            fxActions.Children.Add(MakeButton("Retomar efeito", "default", async delegate { await Guard(ControlEffectAsync("resume")); }));
            fxActions.Children.Add(MakeButton("Parar efeito atual", "default", async delegate { await Guard(ControlEffectAsync("stop")); }));
            fxActions.Children.Add(MakeButton("Parar todos os efeitos", "default", async delegate { await Guard(StopAllEffectsAsync()); }));
            sp.Children.Add(fxActions);

            card.Child = sp;
            // The card sits in a ScrollViewer so the tab stays reachable at large font scales.
            effectsTab.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = card };
            return effectsTab;
        }

        // === Direct messages: state and helpers of the archive view ===

        /// <summary>The server client under the name the conversation code uses.</summary>
        private ApiClient API { get { return _api; } }

        /// <summary>Unread messages per contact, from the contacts board.</summary>
        private static readonly Dictionary<string, int> _unreadByPeer = new Dictionary<string, int>();
        /// <summary>Newest message id per contact, from the contacts board; only moves forward.</summary>
        private static readonly Dictionary<string, int> _lastIdByPeer = new Dictionary<string, int>();
        /// <summary>The thread the feed was last built from (null forces the next rebuild).</summary>
        private List<MessageDto> _loadedArchiveThread;
        /// <summary>Whether the feed was built with the "older messages" entry.</summary>
        private bool _archiveHasMore;
        /// <summary>Index in the thread (the archive's older messages, then the server's page) of
        /// the first message shown in the feed.</summary>
        private int _dmPageStart;
        /// <summary>The conversation _dmPageStart belongs to; another one starts at its server page.</summary>
        private string _dmPagePeer;
        /// <summary>How many older messages "Carregar mais antigas" adds at a time.</summary>
        private const int DmArchivePageSize = 50;
        /// <summary>
        /// The conversation whose archive notice was last announced; AnnounceArchiveProgress sets
        /// it, so the notice is spoken once per conversation.
        /// </summary>
        private string _archiveAnnouncedFor;
        /// <summary>
        /// Backing field for callsTab, null until first use.
        /// </summary>
        private CallsTab _callsTab;

        /// <summary>The conversations list under the name the board code uses.</summary>
        private ListBox _lstDmContacts { get { return _lstContacts; } }

        /// <summary>The contact list of the Push to Talk tab.</summary>
        private CallsTab callsTab
        {
            // Created on first access. It receives a function that returns _lstPttContacts when
            // called, rather than the list itself.
            get { return _callsTab ?? (_callsTab = new CallsTab(() => _lstPttContacts, ContactLabel)); }
        }

        /// <summary>
        /// Runs a job started from a button, key or menu: a server refusal or a network failure is
        /// announced; anything else goes to the error log and the usual unexpected-error notice.
        /// </summary>
        private async Task Guard(Task job)
        {
            // The task is already running when passed in; awaiting it here rethrows whatever it
            // failed with. Server refusals and connection failures are announced; any other
            // exception is logged and reported.
            try
            {
                await job;
            }
            catch (ApiException ex)
            {
                Announce("O servidor recusou: " + ex.Message, true);
            }
            catch (HttpRequestException)
            {
                Announce("Falha de conexão com o QuaroNia. Tente novamente.", true);
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex);
                ReportUnexpectedError(ex);
            }
        }

        /// <summary>Tells the contact we are typing, at most once every 4 seconds, and not for a
        /// restored draft or an empty box.</summary>
        private async Task SendTypingPingAsync(string contactId)
        {
            // Pings are skipped while a saved draft is being restored, without a contact, and when
            // the box is empty or whitespace.
            if (_restoringDmDraft || string.IsNullOrEmpty(contactId) || string.IsNullOrWhiteSpace(_txtDmInput.Text)) return;
            // Throttling: after a ping, keystrokes within the next 4 seconds send nothing; a
            // keystroke 4.2 seconds later sends the next ping.
            if ((DateTime.UtcNow - _lastTypingSent).TotalSeconds < 4) return;
            // The timestamp is set before the send, so a failed ping also waits out the 4 seconds.
            _lastTypingSent = DateTime.UtcNow;
            await _api.SendTypingAsync(contactId);
        }

        /// <summary>The status line under the contact's name: the given text, or when empty the
        /// typing notice or "Conversa privada".</summary>
        private void UpdateDmWindowStatus(string text)
        {
            // Does nothing before the status text block exists.
            if (_txtDmStatus == null) return;
            if (!string.IsNullOrEmpty(text)) _txtDmStatus.Text = text;
            else _txtDmStatus.Text = _peerTyping ? _activeContactName + " está digitando…" : "Conversa privada";
        }

        /// <summary>
        /// The key the receipts of the conversation are sent with: the two account ids in a fixed
        /// order, so ApiClient refuses a receipt meant for another conversation.
        /// </summary>
        private Task<string> EnsureDmKeyAsync(string peerId)
        {
            // Both results are already-completed tasks; no I/O happens. The key is null only
            // without an account or contact.
            if (_me == null || string.IsNullOrEmpty(peerId)) return Task.FromResult<string>(null);
            return Task.FromResult(ChatHistoryStore.ConversationKey(_me.id, peerId));
        }

        /// <summary>
        /// Accepts who sent the newest message of the contact: when that account's name is not
        /// known yet, it is looked up among the contacts, so the feed and the list read a name and
        /// not an id.
        /// </summary>
        private async Task AcceptIdentityAsync(MessageDto fromPeer)
        {
            // Does nothing when the sender's name is already known, so the contact list is fetched
            // at most until the name appears.
            if (fromPeer == null || string.IsNullOrEmpty(fromPeer.sender_id) || _userNames.ContainsKey(fromPeer.sender_id)) return;
            List<ProfileDto> found;
            // Server refusals and network failures just leave the name unknown; any other
            // exception reaches the caller.
            try { found = await _api.GetContactsAsync(""); }
            catch (ApiException) { return; }
            catch (HttpRequestException) { return; }
            if (found == null) return;
            foreach (ProfileDto p in found)
            {
                if (p == null || string.IsNullOrEmpty(p.id)) continue;
                // Every returned contact's name is stored, overwriting known names, and each
                // profile is cached.
                _userNames[p.id] = p.username;
                API.Cache(p);
            }
            UpdateContactLabelsInPlace();
        }

        /// <summary>True when both threads hold the same messages in the same state (text, edit,
        /// deletion, receipt, file availability).</summary>
        private static bool SameThread(List<MessageDto> a, List<MessageDto> b)
        {
            // A null thread never matches, which is how clearing _loadedArchiveThread forces a
            // rebuild. The comparison is by position, so a reordered thread also counts as
            // different.
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                MessageDto x = a[i], y = b[i];
                if (x.id != y.id || x.text != y.text || x.edited != y.edited || x.deleted != y.deleted || x.status != y.status) return false;
                if ((x.file == null) != (y.file == null)) return false;
                // File availability counts, so a file downloaded elsewhere changes the entry text.
                if (x.file != null && x.file.available != y.file.available) return false;
            }
            return true;
        }

        /// <summary>Id of the message of a feed entry (0 for entries without a message).</summary>
        private static int LastMessageId(FeedEntry fe)
        {
            // Voice notes and the "Mais antigas" entry give 0.
            return fe == null || fe.Message == null ? 0 : fe.Message.id;
        }

        /// <summary>
        /// When the archive on this device holds messages older than the feed shows, says so once
        /// per conversation, with how many the feed shows; otherwise stays silent.
        /// </summary>
        private void AnnounceArchiveProgress(int shown)
        {
            // Silent when the archive has nothing older, or when the notice was already given for
            // this conversation.
            if (!_archiveHasMore || _archiveAnnouncedFor == _activeContactId) return;
            _archiveAnnouncedFor = _activeContactId;
            Announce("Mostrando as últimas " + shown + " mensagens. Há mensagens mais antigas guardadas neste computador, no item Mais antigas no início da conversa.", false);
        }

        /// <summary>
        /// Reads the pinned message again and, when the feed does not show it, puts it at the
        /// top, so "Ir para a mensagem fixada" finds it.
        /// </summary>
        private async Task LoadPinnedAsync(string peerId)
        {
            // Asks the server for the conversation state and keeps its pinned message.
            ConversationStateDto state = await _api.GetConversationStateAsync(peerId);
            // If the conversation changed during the request, the result is discarded.
            if (peerId != _activeContactId || state == null) return;
            _pinned = state.pinned;
            if (_pinned == null || FindDmEntry(_pinned.id) != null) return;
            // The archived copy is preferred over the server's pinned object when this device has
            // it.
            MessageDto m = ChatHistoryStore.GetMessage(peerId, _pinned.id) ?? _pinned;
            FeedEntry fe = FeedEntry.Dm(m, ResolveUserName(m.sender_id), "Fixada. " + DmEntryText(m));
            fe.IsOutgoing = _me != null && m.sender_id == _me.id;
            // The pinned entry goes just below the "Mais antigas" entry when that is first, so the
            // loader stays on top.
            int at = _dmFeed.Count > 0 && _dmFeed[0].Key == "dm-older" ? 1 : 0;
            _dmFeed.Insert(at, fe);
        }

        /// <summary>Orders the contacts by the newest message exchanged, then by name.</summary>
        private void SortContactsLikeTelegram()
        {
            // Sorts in descending order of newest message id; ties, including contacts with no
            // known id, are ordered by username, ignoring case.
            _contacts.Sort((a, b) =>
            {
                int byLast = LastIdOf(b.id).CompareTo(LastIdOf(a.id));
                return byLast != 0 ? byLast : string.Compare(a.username, b.username, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>A conversations-list item for the contact, labelled like the others.</summary>
        private ListBoxItem MakeDmContact(ProfileDto p)
        {
            // The row shows the profile; Tag keeps the profile for UpdateContactLabelsInPlace and
            // the other readers of the list.
            ListBoxItem li = new ListBoxItem
            {
                Content = new DmContactRow(p),
                Tag = p,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(3, 8, 3, 8),
                Foreground = ThemePalette.ForName(_prefs.Theme).TextMain
            };
            // Labels are applied by the same method that updates them later, so new and updated
            // items read alike.
            UpdateDmContact(li, p);
            return li;
        }

        /// <summary>Puts the text on the clipboard, retrying while another program holds it.</summary>
        private bool TrySetClipboard(string text)
        {
            // Up to five attempts, with a 30 ms sleep on the calling thread after each
            // COMException: at most about 150 ms of waiting. Other exceptions are not caught here.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetText(text ?? "");
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(30);
                }
            }
            Announce("A área de transferência está ocupada por outro programa.", true);
            return false;
        }

        /// <summary>Pins the message in the conversation, or unpins with null.</summary>
        private async Task PinDmAsync(MessageDto m)
        {
            // Without an open conversation, nothing is sent.
            if (string.IsNullOrEmpty(_activeContactId)) return;
            // A null message sends a null id, which is the unpin request.
            await _api.PinMessageAsync(_activeContactId, m == null ? (int?)null : m.id);
            await RefreshDmStateAsync();
            Announce(m == null ? "Mensagem desafixada." : "Mensagem fixada na conversa.");
        }

        /// <summary>Saves the edited text of the message and closes the dialog.</summary>
        private async Task SaveDmEditAsync(MessageDto m, string text, Window dlg)
        {
            // Text is compared after trimming. An empty text keeps the dialog open with a warning.
            string clean = (text ?? "").Trim();
            if (clean.Length == 0) { Announce("A mensagem não pode ficar vazia.", true); return; }
            // An unchanged text closes the dialog without calling the server.
            if (clean == (m.text ?? "").Trim()) { dlg.DialogResult = false; return; }
            MessageDto saved = await _api.EditMessageAsync(m.id, clean);
            FeedEntry fe = FindDmEntry(m.id);
            // When the server returns no message, the feed stays as it was, but the dialog still
            // closes and the edit is announced.
            if (fe != null && saved != null)
            {
                fe.Message = saved;
                fe.Refresh(fe.Author, DmEntryText(saved));
            }
            dlg.DialogResult = true;
            Announce("Mensagem editada.");
        }

        /// <summary>Forwards the message to the contact and closes the dialog.</summary>
        private async Task ForwardDmAsync(string targetId, string targetName, MessageDto m, Window dlg)
        {
            // The forwarded copy joins the feed only when the target is the open conversation.
            // _lastDmMsgId then moves up to its id if that is higher.
            MessageDto sent = await _api.ForwardMessageAsync(m.id, targetId);
            if (sent != null && targetId == _activeContactId)
            {
                if (sent.id > _lastDmMsgId) _lastDmMsgId = sent.id;
                AddDmTextEntry(sent);
            }
            dlg.DialogResult = true;
            _audio.PlayEarconFireAndForget("msgSent");
            Announce("Mensagem encaminhada para " + targetName + ".");
        }

        /// <summary>
        /// "Carregar mais antigas": one more page of the messages kept on this device shows above
        /// the others, and the reader stays on the message that was the first shown.
        /// </summary>
        private async Task LoadOlderDmMessagesAsync()
        {
            // The feed shows the whole thread when the page start lies beyond it.
            int shownFrom = _loadedArchiveThread != null && _dmPageStart < _loadedArchiveThread.Count ? _dmPageStart : 0;
            // Nothing older to show when the feed already starts at the beginning of the thread.
            if (shownFrom <= 0)
            {
                Announce("Não há mensagens mais antigas guardadas neste computador.", false);
                return;
            }
            // The first message entry is remembered before the rebuild, so the reader can be put
            // back on it.
            FeedEntry first = _dmFeed.FirstOrDefault(e => e.Message != null);
            // Moves the start back by one page, never below 0: a start of 230 becomes 180, and a
            // start of 30 becomes 0.
            _dmPageStart = Math.Max(0, shownFrom - DmArchivePageSize);
            // Forces ReloadDmInPlaceAsync to rebuild instead of keeping the current layout.
            _loadedArchiveThread = null;
            await ReloadDmInPlaceAsync();
            if (first != null) SelectFeedMessage(first.Message.id);
            // Announces how many messages were added: 50 for a full page, or 30 when the start was
            // 30.
            Announce((shownFrom - _dmPageStart) + " mensagens mais antigas carregadas acima.", false);
        }

        /// <summary>Puts a voice note back in the open conversation, before the first message sent
        /// after it.</summary>
        private void InsertDmNoteByTime(FeedEntry note)
        {
            // Defaults to the end of the feed. The note is placed before the first message entry
            // whose server time is later than the note's CreatedAt.
            int at = _dmFeed.Count;
            for (int i = 0; i < _dmFeed.Count; i++)
                if (_dmFeed[i].Message != null && ServerTime(_dmFeed[i].Message.created_at) > note.CreatedAt) { at = i; break; }
            _dmFeed.Insert(at, note);
        }

        /// <summary>A time the server sent (ISO 8601); DateTime.MinValue when missing or unreadable.</summary>
        private static DateTime ServerTime(string iso)
        {
            DateTime dt;
            // Parsed with DateTime.TryParse. Missing or unreadable times become DateTime.MinValue,
            // which is never later than a note, so such messages never receive a note in front of
            // them.
            return !string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, out dt) ? dt : DateTime.MinValue;
        }

        /// <summary>
        /// Takes the reader to a message of the conversation (a search result): when the feed
        /// starts after it, the feed is rebuilt from that message on. False when the message is
        /// not in the conversation any more.
        /// </summary>
        private async Task<bool> ArchiveMessageIdAsync(string peerId, MessageDto m)
        {
            // A result from another conversation, or no result, gives false.
            if (m == null || peerId != _activeContactId) return false;
            if (FindDmEntry(m.id) == null && _loadedArchiveThread != null)
            {
                // Looks the message up in the whole loaded thread, archive part included, not just
                // the shown part.
                int index = _loadedArchiveThread.FindIndex(x => x.id == m.id);
                // The start moves back only when the message lies before it, and then exactly to
                // the message's index, so the rebuilt feed begins at the result.
                if (index >= 0 && index < _dmPageStart)
                {
                    _dmPageStart = index;
                    _loadedArchiveThread = null;
                    await ReloadDmInPlaceAsync();
                }
            }
            // Checked again after a possible rebuild. A message that is in neither the feed nor
            // the loaded thread is announced as gone.
            if (FindDmEntry(m.id) == null)
            {
                Announce("Essa mensagem não está mais na conversa.", false);
                return false;
            }
            SelectFeedMessage(m.id);
            return true;
        }
    }
}
