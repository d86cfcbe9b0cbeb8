/*
 * Plays a sound effect slot under a shared command gate and runs the realtime long-poll loop,
 * which passes server change topics to the matching refresh routines and to the private inbox
 * check. RealtimeLoopAsync carries the version and boot values between calls, and it stops once
 * its generation number no longer matches _realtimeGeneration. ApplyRealtimeTopicsAsync holds
 * _refreshGate while it refreshes. CheckPrivateInboxAsync advances the message and note cursors
 * and announces only items from other users.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Aciona o efeito do slot, serializado pelo <see cref="_effectCommands"/>.
        /// Carrega os efeitos antes de tocar; um erro vira anúncio.
        /// </summary>
        private async void PlayEffectSlotAsync(int slot)
        {
            // An empty slot is reported at once, without waiting on the command gate.
            if (SoundEffectsStore.FileOf(slot) == null)
            {
                Announce($"Efeito {slot + 1} está vazio.", interrupt: true);
                return;
            }
            _lastEffectZero = null;
            // Holding the gate while loading and playing keeps overlapping slot presses from
            // running together, and the finally releases it even after an error.
            await _effectCommands.WaitAsync();
            try
            {
                try
                {
                    await EnsureEffectsLoadedAsync();
                    await _audio.PlayEffectAsync(slot, false);
                }
                catch (Exception ex)
                {
                    Announce($"Não foi possível ouvir: {ex.Message}", interrupt: true);
                }
            }
            finally
            {
                _effectCommands.Release();
            }
        }

        // ---- Realtime --------------------------------------------------------

        /// <summary>
        /// Long-poll: espera mudanças no servidor e aplica os tópicos recebidos. Em erro,
        /// reconecta com espera crescente; após duas falhas seguidas marca o realtime como
        /// desconectado.
        /// </summary>
        private async Task RealtimeLoopAsync(int generation)
        {
            int failures = 0;
            // Both conditions are checked again on each pass, so an older loop stops after its
            // current wait once _realtimeGeneration changes or the session is no longer
            // authenticated.
            while (generation == _realtimeGeneration && _api.IsAuthenticated)
            {
                StreamResultDto msg = null;
                try { msg = await _api.WaitForChangesAsync(_realtimeVersion, _realtimeBoot); }
                catch (ApiException ex) { if (ex.StatusCode == 404 || ex.StatusCode == 405) break; failures++; }
                catch { failures++; }
                // This is checked again after the await so that a superseded loop neither applies
                // results nor moves the cursors.
                if (generation != _realtimeGeneration) break;
                if (msg == null)
                {
                    // A single failure leaves the connected state as it was, and the second
                    // failure in a row reports disconnected.
                    if (failures >= 2) SetRealtimeConnected(false);
                    // The wait is 2 seconds per failure, capped at 30 and never below 2. For
                    // example, 1 failure waits 2 s, 4 failures wait 8 s and 20 failures wait 30 s;
                    // a null result with no exception also waits 2 s.
                    int waitSec = Math.Min(30, 2 * failures);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, waitSec)));
                    // Up to one extra second of random delay spreads out the retries.
                    var jitter = TimeSpan.FromMilliseconds(new Random().Next(0, 1001));
                    await Task.Delay(jitter);
                    continue;
                }
                failures = 0;
                SetRealtimeConnected(true);
                // Boot and version are sent back on the next wait so the server reports only later
                // changes.
                _realtimeBoot = msg.boot;
                _realtimeVersion = msg.v;
                if (msg.topics != null && msg.topics.Count > 0)
                {
                    await ApplyRealtimeTopicsAsync(msg.topics, msg.rooms);
                    await Task.Delay(250);
                }
            }
            // Only the current generation reports disconnected, so a superseded loop cannot
            // overwrite a newer loop's state.
            if (generation == _realtimeGeneration) SetRealtimeConnected(false);
        }

        private async Task ApplyRealtimeTopicsAsync(System.Collections.Generic.List<string> topics, System.Collections.Generic.List<string> rooms)
        {
            if (!_api.IsAuthenticated) return;
            // The topic "all" counts as every topic at once.
            bool all = topics.Contains("all");
            // The music panel is nudged when there is no room list or the list includes the joined
            // room, and this happens before waiting on the gate.
            if (_musicPanel != null && (all || (topics.Contains("music") &&
                (rooms == null || rooms.Count == 0 || rooms.Contains(_joinedRoomId)))))
                _musicPanel.Nudge();
            // _refreshGate keeps these refreshes from running alongside other holders of the same
            // gate.
            await _refreshGate.WaitAsync();
            try
            {
                if (all || topics.Contains("dm"))
                    await CheckPrivateInboxAsync();
                if (all)
                {
                    // For "all", one full poll replaces the per-topic refreshes below, after the
                    // inbox check.
                    await PollUpdatesCoreAsync();
                }
                else
                {
                    // Each refresh swallows its own error, so one failing call does not skip the
                    // rest.
                    if (topics.Contains("events"))
                        try { await PollServerEventsAsync(); } catch { }
                    if (topics.Contains("calls"))
                        try { await PollCallsAsync(); } catch { }
                    if (topics.Contains("ptt"))
                        try { await PollIncomingPrivatePttAsync(); } catch { }
                    // Room and room-list refreshes run only while the first tab is selected, and
                    // DM and contact refreshes only while the second tab is selected.
                    if (_tabs.SelectedIndex == 0)
                    {
                        if (topics.Contains("room"))
                        {
                            try { await LoadRoomRecordingsAsync(false); } catch { }
                            try { await LoadRoomMessagesAsync(false); } catch { }
                        }
                        if (topics.Contains("rooms"))
                            try { await LoadRoomsAsync(); } catch { }
                    }
                    else if (_tabs.SelectedIndex == 1)
                    {
                        // Loading the history and the DM state needs an open conversation.
                        if (topics.Contains("dm") && !string.IsNullOrEmpty(_activeContactId))
                        {
                            try { await LoadDmHistoryAsync(false); } catch { }
                            try { await RefreshDmStateAsync(); } catch { }
                        }
                        if (topics.Contains("contacts") || topics.Contains("dm"))
                            try { await RefreshContactStatusesAsync(); } catch { }
                    }
                }
            }
            finally { _refreshGate.Release(); }
        }

        // ---- Caixa das privadas ---------------------------------------------

        /// <summary>
        /// Puxa as DMs de texto e as notas de áudio privadas novas a partir dos cursores e
        /// anuncia as enviadas por outros usuários.
        /// </summary>
        private async Task CheckPrivateInboxAsync()
        {
            // After the server has answered 404 or 405 once, the inbox is not queried again.
            if (!_inboxSupported) return;
            InboxDto inbox = null;
            try { inbox = await _api.GetInboxAsync(_inboxMessageId, _inboxNoteId); }
            catch (ApiException ex)
            {
                if (ex.StatusCode == 404 || ex.StatusCode == 405) _inboxSupported = false;
                return;
            }
            catch { return; }
            if (inbox == null) return;

            // Primeira varredura: encosta no fim sem anunciar o passado já existente.
            bool firstSweep = _inboxMessageId < 0 || _inboxNoteId < 0;
            // Math.Max keeps the cursors from moving backwards. For example, a stored 40 and a
            // reply of 35 stay at 40.
            _inboxMessageId = Math.Max(_inboxMessageId, inbox.last_message_id);
            _inboxNoteId = Math.Max(_inboxNoteId, inbox.last_note_id);
            // The first sweep only sets the cursors, and nothing is announced while the preference
            // is off. The cursors advance in both cases.
            if (firstSweep || !_prefs.AnnouncePrivateMessages) return;
            var parts = new System.Collections.Generic.List<string>();
            if (inbox.messages != null)
                for (int i = 0; i < inbox.messages.Count; i++)
                {
                    MessageDto m = inbox.messages[i];
                    // Items sent by the current user are skipped.
                    if (_me != null && m.sender_id == _me.id) continue;
                    parts.Add($"Mensagem privada de {ResolveUserName(m.sender_id)}: {m.text}");
                }
            if (inbox.notes != null)
                for (int i = 0; i < inbox.notes.Count; i++)
                {
                    InboxNoteDto n = inbox.notes[i];
                    if (_me != null && n.sender_id == _me.id) continue;
                    parts.Add($"Mensagem de voz de {ResolveUserName(n.sender_id)}.");
                }
            if (parts.Count == 0) return;
            _audio.PlayEarconFireAndForget("privateMsg");
            // More than three items are condensed. For example, five items become a count of 5
            // plus the text of the last one.
            if (parts.Count > 3)
                Announce($"{parts.Count} mensagens privadas novas. A última: {parts[parts.Count - 1]}", false);
            else
                Announce(string.Join(" ", parts.ToArray()), false);
        }
    }
}
