/*
 * Polls room messages, plays, saves and replays audio entries in the direct-message and room
 * feeds, and rebuilds the contact lists. Playback state is shared through _currentPlayingKey:
 * activating the clip that holds the current key stops it, and any other clip starts. Audio bytes
 * come from the file in entry.CacheFile when it exists, otherwise from the API, chosen by the
 * entry's scope. Auto-advance looks up the ended clip in the direct-message feed and then the room
 * feed, and plays the next audio entry after it. Contact reloading fetches conversations before it
 * sorts contacts, and sets a suppression flag while the lists are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow
    {

        /// <summary>
        /// Adds room messages newer than _lastRoomMsgId to the room feed. With initial true, the
        /// cursor is reset so the server's full list is loaded, and no message is announced.
        /// </summary>
        private async Task PollRoomMessagesAsync(bool initial)
        {
            if (!_api.IsAuthenticated || string.IsNullOrEmpty(_activeRoomId)) return;
            try
            {
                if (initial) _lastRoomMsgId = 0;
                var messages = await _api.ListRoomMessagesAsync(_activeRoomId, _lastRoomMsgId);
                if (messages != null)
                {
                    for (int i = 0; i < messages.Count; i++)
                    {
                        RoomMessageDto msg = messages[i];
                        // The cursor keeps the highest id seen, whatever order the list arrives
                        // in, so the next poll asks only for later messages; ids 5, 9, 7 leave it
                        // at 9.
                        if (msg.id > _lastRoomMsgId) _lastRoomMsgId = msg.id;
                        // Do not announce the current user's own message back to them.
                        bool fromOther = _me == null || msg.sender_id != _me.id;
                        AddRoomTextEntry(msg, !initial && fromOther && _prefs.AnnounceRoomMessages);
                    }
                }
                // TrimFeed is called with a limit of 60 for the room feed after every successful
                // poll, including polls that return null.
                TrimFeed(_roomFeed, 60);
            }
            catch
            {
                // Polling is best-effort.
            }
        }

        /// <summary>
        /// Toggles playback of one audio entry; a second activation of the entry that is playing
        /// stops it instead of restarting it.
        /// </summary>
        private async Task PlayFeedAudioAsync(FeedEntry entry)
        {
            if (entry == null || !entry.IsAudio) return;
            try
            {
                // The audio engine is prepared before either branch, so stopping and playing both
                // use a ready engine.
                await EnsureAudioReadyWithPrefsAsync();
                if (_currentPlayingKey == entry.Key)
                {
                    await _audio.StopPlaybackAsync();
                    _currentPlayingKey = null;
                    // A clip the user stopped is skipped when playback runs on to the next clip.
                    entry.PlaybackCancelled = true;
                    Announce("Reprodução pausada.");
                    return;
                }

                byte[] bytes;
                // The file's existence is checked as well as the path, so a cache file removed
                // from disk leads to a fresh download.
                if (!string.IsNullOrEmpty(entry.CacheFile) && File.Exists(entry.CacheFile))
                {
                    bytes = File.ReadAllBytes(entry.CacheFile);
                }
                else
                {
                    Announce("Baixando áudio...");
                    // The scope "dm" uses the voice-note endpoint; every other scope is fetched as
                    // a room recording.
                    bytes = entry.Scope == "dm"
                        ? await _api.DownloadVoiceNoteBytesAsync(entry.RemoteId)
                        : await _api.DownloadRoomRecordingBytesAsync(entry.RemoteId);
                    // Recording the cache path and size here lets later plays and saves read from
                    // disk instead of downloading again.
                    entry.CacheFile = AudioCacheStore.SaveBytes(entry.Key, entry.Codec, bytes);
                    entry.SizeBytes = bytes.Length;
                    UpdateVaultStats();
                }

                // The key is set before playback starts, so activating this entry again during
                // playback takes the stop branch above.
                _currentPlayingKey = entry.Key;
                entry.PlaybackCancelled = false;
                string b64 = Convert.ToBase64String(bytes);
                await _audio.PlayBase64Async(b64, entry.Codec, entry.Speed);
                Announce(string.Format("Reproduzindo áudio em {0}x.", entry.Speed));
            }
            catch (Exception ex)
            {
                // Clearing the key means the next activation of any entry starts playback rather
                // than being taken as a stop.
                _currentPlayingKey = null;
                _audio.PlayEarconFireAndForget("error");
                Announce("Erro ao reproduzir áudio: " + ex.Message, true);
            }
        }

        // Plays the next audio entry after the one that ended, within the
        // conversation feed it came from. Returns false when there is no further
        // audio, so callers can play an end earcon.
        private async Task<bool> TryPlayAdjacentFeedAudioAsync(string endedKey)
        {
            if (string.IsNullOrEmpty(endedKey)) return false;
            ObservableCollection<FeedEntry> feed = null;
            ListBox lb = null;
            int index = -1;
            // The direct-message feed is searched first, then the room feed; the first entry whose
            // key matches decides the feed and list.
            for (int i = 0; i < _dmFeed.Count; i++)
            {
                if (_dmFeed[i].Key == endedKey) { feed = _dmFeed; lb = _lstDmFeed; index = i; break; }
            }
            if (feed == null)
            {
                for (int i = 0; i < _roomFeed.Count; i++)
                {
                    if (_roomFeed[i].Key == endedKey) { feed = _roomFeed; lb = _lstRoomFeed; index = i; break; }
                }
            }
            if (feed == null) return false;

            FeedEntry current = feed[index];
            FeedEntry next = null;
            // Only entries after the ended one are searched, and non-audio entries are skipped, so
            // the last audio clip yields false.
            for (int i = index + 1; i < feed.Count; i++)
            {
                if (feed[i].IsAudio) { next = feed[i]; break; }
            }
            if (next == null) return false;
            // A positive speed on the ended clip is copied to the next one, so a 1.5x listener
            // stays at 1.5x.
            if (current.Speed > 0) next.Speed = current.Speed;

            // Select the next entry; move keyboard focus to it only when the
            // list already had focus.
            if (lb != null)
            {
                // Focus is read before the selection changes, so the check reflects where the user
                // was.
                bool keepFocus = lb.IsKeyboardFocusWithin;
                lb.SelectedItem = next;
                lb.ScrollIntoView(next);
                if (keepFocus)
                {
                    // The container can be null when the item has not been generated; then focus
                    // is simply not moved.
                    ListBoxItem lbItem = lb.ItemContainerGenerator.ContainerFromItem(next) as ListBoxItem;
                    if (lbItem != null) { lbItem.Focus(); }
                }
            }

            Announce("Próximo áudio, de " + (string.IsNullOrEmpty(next.SenderName) ? "contato" : next.SenderName) + ".");
            // The next entry's key differs from the ended key, so this call starts playback rather
            // than stopping it.
            await PlayFeedAudioAsync(next);
            return true;
        }

        /// <summary>
        /// Uses the same cache-or-download logic as playback, but does not write to the cache; it
        /// asks the user where to save the bytes.
        /// </summary>
        private async Task DownloadFeedAudioInternalAsync(FeedEntry entry)
        {
            if (entry == null || !entry.IsAudio) return;
            try
            {
                byte[] bytes;
                if (!string.IsNullOrEmpty(entry.CacheFile) && File.Exists(entry.CacheFile))
                {
                    bytes = File.ReadAllBytes(entry.CacheFile);
                }
                else
                {
                    bytes = entry.Scope == "dm"
                        ? await _api.DownloadVoiceNoteBytesAsync(entry.RemoteId)
                        : await _api.DownloadRoomRecordingBytesAsync(entry.RemoteId);
                }

                // A codec containing "ogg" in any case, such as "audio/ogg;codecs=opus", gives
                // .ogg; anything else, including a null codec, gives .webm.
                string extension = (entry.Codec ?? "").IndexOf("ogg", StringComparison.OrdinalIgnoreCase) >= 0 ? "ogg" : "webm";
                var sfd = new Microsoft.Win32.SaveFileDialog();
                sfd.FileName = string.Format("quaronia_{0}.{1}", entry.Key, extension);
                sfd.Filter = "Áudio Opus (*." + extension + ")|*." + extension;
                // ShowDialog returns a nullable bool, and only true writes the file; cancelling
                // ends the method silently.
                if (sfd.ShowDialog(this) == true)
                {
                    File.WriteAllBytes(sfd.FileName, bytes);
                    Announce("Áudio salvo em " + Path.GetFileName(sfd.FileName));
                }
            }
            catch (Exception ex)
            {
                Announce("Erro ao baixar áudio: " + ex.Message, true);
            }
        }

        private async Task PlayLastAudioAsync()
        {
            // Only tab index 1 is accepted; the message names it as the private-message tab.
            if (_tabs.SelectedIndex != 1)
            {
                Announce("Repetir áudio funciona somente nas mensagens privadas. Abra uma conversa com Alt mais 2.");
                return;
            }

            ObservableCollection<FeedEntry> feed = _dmFeed;
            // Scanning from the end picks the most recent audio entry; if it is the one playing,
            // PlayFeedAudioAsync stops it instead.
            for (int i = feed.Count - 1; i >= 0; i--)
            {
                if (feed[i].IsAudio)
                {
                    await PlayFeedAudioAsync(feed[i]);
                    return;
                }
            }
            _audio.PlayEarconFireAndForget("error");
            Announce("Nenhum áudio disponível neste canal para repetir.");
        }

        private async Task LoadContactsAsync(string query)
        {
            if (!_api.IsAuthenticated) return;
            try
            {
                List<ProfileDto> contacts = await _api.GetContactsAsync(query);
                // Conversations are loaded before the sort below, which ranks contacts through
                // LastIdOf.
                await LoadConversationsAsync();
                if (contacts != null)
                {
                    // Contacts are ordered by LastIdOf descending, ties by username ascending
                    // ignoring case; values 9 and 5 put the 9 first.
                    contacts.Sort((a, b) =>
                    {
                        int byLast = LastIdOf(b.id).CompareTo(LastIdOf(a.id));
                        if (byLast == 0) return string.Compare(a.username, b.username, StringComparison.OrdinalIgnoreCase);
                        return byLast;
                    });
                }

                _lastContactQuery = query ?? "";
                // The active contact and focus state are captured before the lists are cleared, so
                // the selection can be restored afterwards.
                string activeId = _activeContactId;
                bool hadFocus = _lstContacts.IsKeyboardFocusWithin;
                // Selection changes caused by clearing and refilling the lists happen while this
                // flag is set; finally resets it even when building throws.
                _suppressContactSelection = true;
                try
                {
                    _contacts.Clear();
                    _lstContacts.Items.Clear();
                    string pttId = _pttContactId;
                    if (_lstPttContacts != null) _lstPttContacts.Items.Clear();
                    ThemePalette palette = ThemePalette.ForName(_prefs.Theme);
                    int selectIndex = -1;
                    if (contacts != null)
                    {
                        for (int i = 0; i < contacts.Count; i++)
                        {
                            ProfileDto contact = contacts[i];
                            _contacts.Add(contact);
                            // The name cache is keyed by id, so a repeated id overwrites the
                            // earlier username.
                            _userNames[contact.id] = contact.username;
                            var li = new ListBoxItem
                            {
                                Content = new DmContactRow(contact),
                                Tag = contact,
                                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                Padding = new Thickness(3, 8, 3, 8),
                                Foreground = palette.TextMain
                            };
                            UpdateDmContact(li, contact);
                            _lstContacts.Items.Add(li);
                            if (_lstPttContacts != null)
                            {
                                var pttItem = new ListBoxItem
                                {
                                    Content = ContactLabel(contact),
                                    Tag = contact,
                                    Padding = new Thickness(8, 10, 8, 10),
                                    Foreground = palette.TextMain
                                };
                                AutomationProperties.SetName(pttItem, ContactLabel(contact));
                                _lstPttContacts.Items.Add(pttItem);
                                // The push-to-talk list reselects its contact by id, because its
                                // items are new objects.
                                if (!string.IsNullOrEmpty(pttId) && contact.id == pttId)
                                {
                                    _lstPttContacts.SelectedItem = pttItem;
                                }
                            }
                            if (!string.IsNullOrEmpty(activeId) && contact.id == activeId)
                            {
                                selectIndex = i;
                            }
                        }
                    }
                    UpdateContactLabelsInPlace();
                    if (selectIndex >= 0)
                    {
                        _lstContacts.SelectedIndex = selectIndex;
                        if (hadFocus)
                        {
                            int targetIdx = selectIndex;
                            // Focus is deferred to Input priority, and the index is checked again,
                            // since the list may change before the callback runs.
                            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                            {
                                if (targetIdx >= 0 && targetIdx < _lstContacts.Items.Count)
                                {
                                    ListBoxItem item = _lstContacts.Items[targetIdx] as ListBoxItem;
                                    if (item != null) item.Focus();
                                }
                            }));
                        }
                    }
                }
                finally
                {
                    _suppressContactSelection = false;
                }
            }
            catch (Exception ex)
            {
                // Load failures are announced with false as the second argument, unlike the
                // playback and download errors, which pass true.
                Announce("Não foi possível carregar os contatos: " + ex.Message, false);
            }
        }
    }
}
