/*
 * Builds three modal dialogs for the main window and keeps it in step with the server's event
 * feed. The dialogs invite a contact into an accepted call, confirm clearing the local audio
 * cache, and rename a room. Each dialog is built the same way: create the controls, route its
 * buttons and keys to one shared async action, style it with the theme and font scale from
 * preferences, focus a control on Loaded, then block in ShowDialog. The event methods share
 * _lastServerEventId as a cursor. A negative value means there is no baseline yet, so the next
 * poll only stores the snapshot's last_id; later polls fetch events after that id, announce their
 * labels and refresh contact status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    { private async Task InviteContactToCallAsync()
        {
            // Invitations are only offered once the call has state "accepted"; with no call or a
            // call still ringing, the user hears why and nothing is loaded.
            if (_activeCall == null || _activeCall.state != "accepted")
            {
                Announce("Convide pessoas depois que a chamada for atendida.", true);
                return;
            }
            List<ProfileDto> contacts;
            try { contacts = await _api.GetContactsAsync(""); }
            catch (Exception ex) { Announce("Não foi possível carregar os contatos: " + ex.Message, true); return; }
            // The call may have ended while the contacts loaded.
            if (_activeCall == null) { Announce("A chamada foi encerrada.", true); return; }
            if (contacts == null || contacts.Count == 0) { Announce("Nenhum contato para convidar.", true); return; }
            // Online contacts come first, then names in case-insensitive order within each group.
            // For example, online "zeca" sorts before offline "ana", and "Ana" before "bruno" when
            // both share a status.
            contacts.Sort((a, b) => a.online == b.online ? string.Compare(a.username, b.username, StringComparison.OrdinalIgnoreCase) : (a.online ? -1 : 1));

            // The id is captured now, so the invite action targets the call that was active when
            // the dialog opened, even if _activeCall changes while the dialog is open.
            string callId = _activeCall.id;
            var dlg = CreateStyledDialog("Convidar pessoa para a chamada", 480, 380);
            // When the call window is showing, it owns the dialog so the dialog opens over it
            // rather than over the main window.
            if (_callWindow != null && _callWindow.IsVisible) dlg.Owner = _callWindow;
            var outer = new StackPanel { Margin = new Thickness(16) };
            var lbl = new TextBlock { Text = "Escolha quem convidar e pressione Enter:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            var lst = new ListBox { MinHeight = 180, MaxHeight = 220, Margin = new Thickness(0, 0, 0, 14) };
            AutomationProperties.SetName(lst, "Contatos para convidar para a chamada");
            for (int i = 0; i < contacts.Count; i++)
            {
                // The Tag carries the ProfileDto so the invite action can read the chosen contact
                // back from the selected item.
                var item = new ListBoxItem { Content = ContactLabel(contacts[i]), Tag = contacts[i] };
                AutomationProperties.SetName(item, ContactLabel(contacts[i]));
                lst.Items.Add(item);
            }
            // Preselecting the first entry lets Enter invite right away without moving through the
            // list first.
            lst.SelectedIndex = 0;

            // Shared by the Enter key and the Convidar button. With no selection it returns and
            // the dialog stays open. Otherwise the dialog is closed before the network request,
            // and the result is only spoken afterwards.
            Func<System.Threading.Tasks.Task> invite = async () => {
                var item = lst.SelectedItem as ListBoxItem;
                var profile = item != null ? item.Tag as ProfileDto : null;
                if (profile == null) return;
                dlg.Close();
                try
                {
                    await _api.InviteToCallAsync(callId, profile.id);
                    Announce("Convite enviado para " + profile.username + ". A chamada toca para essa pessoa por até " + CALL_RING_TIMEOUT_SECONDS + " segundos.", true);
                }
                catch (Exception ex) { _audio.PlayEarconFireAndForget("error"); Announce("Não foi possível convidar: " + ex.Message, true); }
            };
            // Enter is caught on the list itself, since no button here is IsDefault; marking it
            // handled stops the key from being processed further.
            lst.KeyDown += async (s, e) => { if (e.Key == Key.Return) { e.Handled = true; await invite(); } };

            var btnBar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 0, 8, 0);
            var btnInvite = MakeButton("Convidar", "primary", async delegate { await invite(); });

            btnBar.Children.Add(btnCancel);
            btnBar.Children.Add(btnInvite);
            outer.Children.Add(lbl);
            outer.Children.Add(lst);
            outer.Children.Add(btnBar);
            KeyboardNavigation.SetTabNavigation(outer, KeyboardNavigationMode.Cycle);
            dlg.Content = outer;
            // Base size 14 scaled by FontScale as a percentage; a FontScale of 125 gives 14 × 1.25
            // = 17.5.
            ApplyStyleRecursive(outer, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            dlg.Loaded += delegate { lst.Focus(); if (lst.Items.Count > 0) lst.SelectedIndex = 0; };
            // ShowDialog blocks until the dialog closes, so this method's task completes only
            // after that.
            dlg.ShowDialog();
        }

        private async Task ClearLocalAudioCacheAsync()
        {
            var dlg = CreateStyledDialog("Limpar cache local", 420, 150);
            var txt = new TextBlock {
                Text = "Remover todos os áudios pendentes e misturas curtas armazenadas localmente?",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            };
            AutomationProperties.SetName(txt, "Remover todos os áudios pendentes e misturas curtas armazenadas localmente?");
            // Playback is stopped and its key cleared before the store is wiped. The vault
            // statistics are recomputed afterwards so they reflect the emptied cache.
            var btnOk = MakeButton("Limpar", "primary", async delegate {
                await _audio.StopPlaybackAsync();
                _currentPlayingKey = null;
                AudioCacheStore.ClearAll();
                UpdateVaultStats();
                dlg.Close();
                _audio.PlayEarconFireAndForget("roomLeave");
                Announce("Todos os áudios do cache local foram removidos.", true);
            });
            var btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            btnCancel.IsCancel = true;
            var btnBar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            btnBar.Children.Add(btnOk);
            btnBar.Children.Add(btnCancel);
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(txt);
            panel.Children.Add(btnBar);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // Neither button is IsDefault and focus starts on Cancel, so pressing Enter or Space
            // at once cancels; clearing takes a deliberate move to Limpar.
            dlg.Loaded += delegate { btnCancel.Focus(); };
            dlg.ShowDialog();
        }

        private void ShowRenameRoomDialog(RoomDto room)
        {
            // A null room stops here with a spoken hint, before any dialog is built.
            if (room == null) { Announce("Selecione uma sala para renomear.", true); return; }
            var dlg = CreateStyledDialog("Renomear Sala", 460, 230);
            var txt = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 14),
                                         MaxLength = 80, Text = room.title };
            AutomationProperties.SetName(txt, "Novo nome da sala " + room.title);
            Func<Task> save = async () => {
                // Collapses runs of spaces and tabs into single spaces and trims the ends; "  Sala
                // de\tmúsica " becomes "Sala de música".
                var clean = string.Join(" ", txt.Text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                // The length check runs on the collapsed text; MaxLength 80 on the box limits the
                // raw input.
                if (clean.Length < 3) { Announce("Informe um nome com pelo menos 3 caracteres.", true); return; }
                // An unchanged name closes the dialog without a request. The comparison is
                // ordinal, so a change of letter case alone still counts as a rename.
                if (clean == room.title) { dlg.Close(); return; }
                try
                {
                    var updated = await _api.RenameRoomAsync(room.id, clean);
                    dlg.Close();
                    // The title returned by the server is preferred; the locally cleaned text is
                    // used only when the response is null or its title is empty.
                    string newTitle = updated != null && !string.IsNullOrEmpty(updated.title) ? updated.title : clean;
                    // The cached active title is updated only when the renamed room is the one
                    // currently open, so UpdateActiveRoomHeader below shows the new name.
                    if (_activeRoomId == room.id) _activeRoomTitle = newTitle;
                    // Recarrega lista pra refletir o novo nome
                    await LoadRoomsAsync();
                    UpdateActiveRoomHeader();
                    // room.title serves as the old name in the message and newTitle as the new
                    // one.
                    Announce("Sala " + room.title + " renomeada para " + newTitle + ".", true);
                }
                catch (Exception ex) { _audio.PlayEarconFireAndForget("error"); Announce("Não foi possível renomear a sala: " + ex.Message, true); }
            };
            var btnBar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 0, 8, 0);
            var btnSave = MakeButton("Renomear", "primary", async delegate { await save(); });
            // IsDefault lets Enter in the text box trigger the save.
            btnSave.IsDefault = true;
            btnBar.Children.Add(btnCancel);
            btnBar.Children.Add(btnSave);
            var panel = new StackPanel { Margin = new Thickness(16) };
            var lbl = new TextBlock { Text = "Novo nome da sala (3 a 80 caracteres):",
                                        FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) };
            panel.Children.Add(lbl);
            panel.Children.Add(txt);
            panel.Children.Add(btnBar);
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14.0 * (_prefs.FontScale / 100.0));
            // Selecting the whole current name means typing replaces it rather than appending to
            // it.
            dlg.Loaded += delegate { txt.Focus(); txt.SelectAll(); };
            dlg.ShowDialog();
        }

        private async Task HandleServerEventsAsync(bool includeHistory)
        {
            // A failed heartbeat is ignored so that the baseline snapshot below is still taken.
            try { await _api.SendPresenceHeartbeatAsync(); } catch { }
            try
            {
                // A null cursor asks for a snapshot; only its last_id is kept, so events that
                // existed before now are never replayed as new.
                ServerEventsResultDto snapshot = await _api.GetServerEventsAsync(null);
                // A null snapshot or a failure leaves -1, so the next PollServerEventsAsync call
                // retries the baseline instead of fetching events.
                _lastServerEventId = snapshot != null ? snapshot.last_id : -1;
            }
            catch { _lastServerEventId = -1; }
        }

        private async Task PollServerEventsAsync()
        {
            // Without a session no request is made.
            if (!_api.IsAuthenticated) return;
            try
            {
                // No baseline yet: this poll only records the current last_id and handles no
                // events.
                if (_lastServerEventId < 0)
                {
                    ServerEventsResultDto snapshot = await _api.GetServerEventsAsync(null);
                    if (snapshot != null) _lastServerEventId = snapshot.last_id;
                    return;
                }
                ServerEventsResultDto result = await _api.GetServerEventsAsync(_lastServerEventId);
                if (result == null) return;
                var pieces = new List<string>();
                if (result.events != null)
                {
                    foreach (ServerEventDto ev in result.events)
                    {
                        // Events are handled one at a time in the order received; only non-empty
                        // labels go into the announcement.
                        string label = await HandleServerEventAsync(ev);
                        if (!string.IsNullOrEmpty(label)) pieces.Add(label);
                    }
                }
                // The cursor advances to last_id even when no event produced a label, so the same
                // events are not fetched again.
                _lastServerEventId = result.last_id;
                if (pieces.Count > 0)
                {
                    // At most one earcon plays per batch, and only when something is announced. It
                    // is cleared afterwards either way so it cannot carry over to a later poll.
                    if (_pendingEventEarcon != null) _audio.PlayEarconFireAndForget(_pendingEventEarcon);
                    // All labels from one poll are joined with spaces into a single announcement.
                    Announce(string.Join(" ", pieces), false);
                }
                _pendingEventEarcon = null;

                // Reconciliação da tabela online: o diff push não é satisfatório
                // para eventos `left` quando o heartbeat de 550s do servidor mata
                // sockets sem FIN — clientes remanescentes ficariam pra sempre bolha
                // sobre o avatar. O snapshot fallback (cada 60s server-side) + poll
                // contínuo de presença garante inclusão/remoção validadas em ~5s.
                await RefreshContactStatusAsync();
                return;
            }
            catch (ApiException ex) when (ex.StatusCode == 401)
            {
                // A 401 stops the poll timer so no further polls run after the session expires,
                // and the user is told to sign in again.
                _pollTimer?.Stop();
                Speak("Sessão expirada. Faça login novamente.");
                return;
            }
            // Any other failure, the server being unreachable among them, waits for the next
            // poll of the timer; sign-in awaits this poll, so it must not wait out an outage.
            catch { }
        }
    }
}
