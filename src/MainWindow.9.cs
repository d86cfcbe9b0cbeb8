using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The update check finishes before the login fields are set up or a session restore is
            // tried.
            await CheckForUpdateAsync();
            UpdateForgetButtonVisibility();

            // The remembered e-mail is filled in only when remembering is on; otherwise any stored
            // session is wiped so it cannot be restored later.
            if (_prefs.RememberLogin && !string.IsNullOrEmpty(_prefs.LastEmail))
                _txtEmail.Text = _prefs.LastEmail;
            else
                ProtectedSessionStore.ClearSession();

            bool restored = false;
            if (_prefs.RememberLogin && ProtectedSessionStore.HasSavedSession())
                restored = await TryRestoreRememberedSessionAsync();

            // After a successful restore the login prompt is skipped. With an e-mail already
            // filled in, focus goes straight to the password box.
            if (!restored)
            {
                if (!string.IsNullOrEmpty(_txtEmail.Text))
                    _txtPassword.Focus();
                else
                    _txtEmail.Focus();

                Announce("GS Talk carregado. Informe seu e-mail e senha para entrar, ou pressione Alt mais H para ajuda.", false);
            }
        }

        private async void OnRecordedNote(RecordedNoteArgs args) => await HandleRecordedNoteAsync(args);

        private void OnDmIncoming(MessageDto message) => OnDmIncomingMessage(message);

        private void OnDmActive() => OnDmActiveChanged();

        private async void PlayNextFeedAudioAsync()
        {
            // The key is read and then cleared before awaiting, so the field stays empty while the
            // next clip is found; the captured key decides what comes next.
            var key = _currentPlayingKey;
            _currentPlayingKey = null;
            var played = await TryPlayAdjacentFeedAudioAsync(key);
            // Only when no further clip plays is the end of playback announced.
            if (!played)
                Announce("Fim da reprodução do áudio.", false);
        }

        private async void Login_Click(object sender, RoutedEventArgs e) => await DoLoginAsync();

        private async void ForgotPassword_Click(object sender, RoutedEventArgs e) => await DoForgotPasswordAsync();

        private async void Logout_Click(object sender, RoutedEventArgs e) => await DoLogoutAsync();

        private void ForgetLogin_Click(object sender, RoutedEventArgs e)
        {
            ForgetSavedLogin(skipConfirmation: false);
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The result is not awaited, so exceptions from the handler are not seen by this
            // caller.
            OnTabSelectionChangedAsync(e);
        }

        private async void OnTabSelectionChangedAsync(SelectionChangedEventArgs ev)
        {
            // SelectionChanged bubbles from nested selectors such as list boxes or combo boxes
            // inside a tab; only changes raised by the tab control itself may switch tabs, release
            // push-to-talk or announce.
            if (!ReferenceEquals(ev.OriginalSource, _tabs)) return;

            var idx = _tabs.SelectedIndex;
            // Repeated notifications for the same tab are dropped so the screen reader does not
            // speak the tab name twice; a negative index means nothing is selected.
            if (idx < 0 || idx == _lastAnnouncedTabIndex) return;

            _lastAnnouncedTabIndex = idx;

            // An open or pending push-to-talk transmission is released before anything else, so
            // leaving the tab never keeps the microphone live.
            if (_pttLiveActive || _pttWaitingFloor)
                await ReleasePttLiveAsync("Troca de aba");

            // DM tab
            if (idx == 1)
                MarkDmReadIfVisibleAsync();

            if (_tabs.SelectedItem is TabItem ti)
            {
                _audio.PlayEarconFireAndForget("treeNav");
                Announce("Aba " + Convert.ToString(ti.Header) + " selecionada.", false);
            }

            // Load devices once when tab is shown the first time
            if (idx == 4 && !_devicesLoadedOnce && !_loadingDevices)
            {
                // The flag is set before awaiting so that a second selection of this tab during
                // the refresh does not start another device load; a failed load is not retried
                // from here.
                _devicesLoadedOnce = true;
                await RefreshAudioDevicesAsync();
            }

        }

        private void RoomsTree_Selected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem item && item.Tag is RoomDto room)
            {
                _audio.PlayEarconFireAndForget("treeNav");
                updateMembersForSelection(room);
            }
        }

        // ------------------------------
        // WPF Context menu click
        // ------------------------------

        private async void MenuEnter_Click(object sender, RoutedEventArgs e)
        {
            var room = MenuRoom();
            if (room != null) await EnterRoomAndConnectAsync(room);
        }

        private async void MenuLeave_Click(object sender, RoutedEventArgs e) => await LeaveCurrentRoomAsync();

        private void MenuRename_Click(object sender, RoutedEventArgs e)
        {
            var room = MenuRoom();
            if (room != null) ShowRenameRoomDialog(room);
        }

        private void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var room = MenuRoom();
            if (room != null) _ = DeleteRoomAsync(room);
        }

        private async void RoomsTree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var selectedItem = _roomsTree.SelectedItem as TreeViewItem;

            // E, Enter and Space only enter when the selected node carries a room; otherwise the
            // key falls through to the checks below.
            if ((e.Key == Key.E || e.Key == Key.Return || e.Key == Key.Space) && selectedItem != null && selectedItem.Tag is RoomDto enterRoom)
            {
                e.Handled = true;
                await EnterRoomAndConnectAsync(enterRoom);
                return;
            }

            // R leaves the current room no matter which node is selected; Ctrl+R is left to the
            // whisper reply of a person's node.
            if (e.Key == Key.R && Keyboard.Modifiers != ModifierKeys.Control)
            {
                e.Handled = true;
                await LeaveCurrentRoomAsync();
                return;
            }

            if (e.Key == Key.Delete)
            {
                // Delete and F2 are left unhandled on nodes without a room, so the tree keeps its
                // default handling there.
                if (selectedItem != null && selectedItem.Tag is RoomDto deleteRoom)
                {
                    e.Handled = true;
                    _ = DeleteRoomAsync(deleteRoom);
                }
                return;
            }

            if (e.Key == Key.F2)
            {
                if (selectedItem != null && selectedItem.Tag is RoomDto renameRoom)
                {
                    e.Handled = true;
                    ShowRenameRoomDialog(renameRoom);
                }
            }
        }

        private async void RoomsTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = _roomsTree.SelectedItem as TreeViewItem;
            if (selectedItem != null && selectedItem.Tag is RoomDto room)
                await EnterRoomAndConnectAsync(room);
        }

        private async Task EnterSelectedRoomAsync()
        {
            var selectedItem = _roomsTree.SelectedItem as TreeViewItem;
            if (selectedItem != null && selectedItem.Tag is RoomDto room)
                await EnterRoomAndConnectAsync(room);
        }

        private async void ToggleVoiceConnection() => await ToggleVoiceConnectionAsync();

        private async void AnnounceRealVoiceQuality() => await AnnounceRealVoiceQualityAsync();

        private async void Admin_Kick_Click(object sender, RoutedEventArgs e)
        {
            // Moderator actions need a user chosen from the context menu; without one the click
            // does nothing.
            if (_menuUser != null)
                await AdminKickAsync(null, _menuUser.AccountId, _menuUser.Label);
        }

        private async void Admin_Ban_Click(object sender, RoutedEventArgs e)
        {
            if (_menuUser != null)
                await AdminBanAsync(null, _menuUser.AccountId, _menuUser.Label);
        }

        private void Admin_Unban_Click(object sender, RoutedEventArgs e)
        {
            ShowUnbanDialog();
        }

        private async void Admin_Resetpw_Click(object sender, RoutedEventArgs e)
        {
            if (_menuUser != null)
                await AdminResetPasswordAsync(null, _menuUser.Label);
        }

        private async void WhisperUser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var node = sender as TreeViewItem;

            if (e.Key == Key.W)
            {
                e.Handled = true;

                var res = WhisperStart(node);
                // When no target can be worked out from the node, a dialog is shown to pick one,
                // and the start result is not applied.
                if (res.NeedTarget) { WhisperFallbackDialog(); return; }
                await ApplyWhisperStartResultAsync(res);
            }
            else if (e.Key == Key.A)
            {
                e.Handled = true;

                var res = WhisperAdd(node);
                if (res.NeedTarget) { WhisperFallbackDialog(); return; }
                await ApplyWhisperStartResultAsync(res);
            }
            else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (!RequireRoomVoiceTarget()) return;
                var label = WhisperReply();
                if (label != null)
                    Announce($"Resposta preparada para: {label}");
                else
                    Announce("Sem resposta disponível no momento.", false);
            }
            else if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                e.Handled = true;
                var res = WhisperEnd(node);
                await ApplyWhisperEndResultAsync(res);
            }
        }

        // ------------------------------
        // Gaps joined for the handlers above
        // ------------------------------

        /// <summary>
        /// Forgets the remembered login on this device. Unless the caller skips it, the user
        /// confirms first, because the saved session and e-mail cannot be recovered afterwards.
        /// </summary>
        private void ForgetSavedLogin(bool skipConfirmation)
        {
            if (!skipConfirmation)
            {
                var answer = MessageBox.Show(this,
                    "Esquecer o login salvo neste computador? O e-mail e a sessão lembrados serão apagados.",
                    "Esquecer login", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    Announce("Login salvo mantido.", false);
                    return;
                }
            }
            ForgetSavedLoginData();
        }

        /// <summary>
        /// A direct message that arrived: it joins the open conversation when it belongs to it,
        /// and a message from someone else plays the message earcon and, when the preference
        /// is on, is announced.
        /// </summary>
        private void OnDmIncomingMessage(MessageDto message)
        {
            if (message == null) return;
            bool mine = _me != null && message.sender_id == _me.id;
            string peer = mine ? message.receiver_id : message.sender_id;
            if (!string.IsNullOrEmpty(peer) && peer == _activeContactId)
            {
                AddDmTextEntry(message);
                _ = MarkDmReadIfVisibleAsync();
            }
            if (mine) return;
            _audio.PlayEarconFireAndForget("newMsg");
            if (_prefs.AnnouncePrivateMessages)
                Announce(ResolveUserName(message.sender_id) + " disse no privado: " + DmEntryText(message), false);
        }

        /// <summary>
        /// The direct-message view became active: the call buttons follow the open contact and
        /// what is now visible is marked as read.
        /// </summary>
        private void OnDmActiveChanged()
        {
            UpdateStartCallButtonVisibility();
            _ = MarkDmReadIfVisibleAsync();
        }

        /// <summary>
        /// Shows in the status bar who is in the room selected in the tree, from the same member
        /// list the tree itself shows.
        /// </summary>
        private void updateMembersForSelection(RoomDto room)
        {
            if (room == null || _txtFooterStatus == null) return;
            bool isMyRoom = _voiceConnected && room.id == _joinedRoomId;
            List<string> members = ReconcileRoomMembers(room, isMyRoom, out List<string> ids);
            _txtFooterStatus.Text = members.Count == 0
                ? "Sala " + room.title + ": ninguém conectado."
                : "Sala " + room.title + ": " + members.Count + (members.Count == 1 ? " pessoa: " : " pessoas: ") + string.Join(", ", members) + ".";
        }

        /// <summary>Bans a user chosen in the tree, after the confirmation dialog.</summary>
        private Task AdminBanAsync(string email, string accountId, string label)
        {
            return ShowAdminBanDialogAsync(email, accountId, label);
        }

        /// <summary>
        /// Lifting a ban goes through the list of banned e-mails, where the chosen one is unbanned.
        /// </summary>
        private async void ShowUnbanDialog()
        {
            var r = await ShowBannedEmailsDialogAsync();
            if (!r.Ok) Announce(Errors.MessageFor(r, "Não foi possível carregar os banidos"), true);
        }

        /// <summary>
        /// Gives the person a new temporary password on the server, after confirmation, and
        /// shows it to the administrator to pass on. Without an e-mail, the person chosen in the
        /// tree's context menu is the target.
        /// </summary>
        private async Task AdminResetPasswordAsync(string email, string label)
        {
            string accountId = string.IsNullOrEmpty(email) ? _menuUser?.AccountId : null;
            string who = label ?? email;
            if (string.IsNullOrEmpty(email) && string.IsNullOrEmpty(accountId))
            {
                Announce("Escolha uma pessoa para redefinir a senha.", true);
                return;
            }
            var answer = MessageBox.Show(this,
                "Redefinir a senha de " + who + "? A pessoa é desconectada e só entra de novo com a senha temporária.",
                "Redefinir senha", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                AdminPasswordResetDto reset = await _api.AdminResetPasswordAsync(email, accountId);
                Announce("Senha de " + who + " redefinida.", true);
                MessageBox.Show(this,
                    "Senha temporária de " + who + ": " + reset.temporary_password + "\n\nPasse-a para a pessoa; ela pode trocá-la depois de entrar.",
                    "Senha redefinida", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível redefinir a senha: " + ex.Message, true);
            }
        }

        // ------------------------------
        // Whisper: the microphone goes only to chosen people of the voice room
        // ------------------------------

        /// <summary>The outcome of choosing whisper targets from a tree node.</summary>
        private sealed class WhisperResult
        {
            /// <summary>No usable person was found on the node, so one must be picked.</summary>
            public bool NeedTarget { get; set; }
            /// <summary>The people the microphone goes to after this step; empty ends the whisper.</summary>
            public List<RoomUserNode> Targets { get; set; } = new List<RoomUserNode>();
        }

        private readonly List<RoomUserNode> _whisperTargets = new List<RoomUserNode>();
        private List<RoomUserNode> _lastWhisperTargets = new List<RoomUserNode>();

        /// <summary>Whispering needs a live voice connection to a room.</summary>
        private bool RequireRoomVoiceTarget()
        {
            if (_voiceConnected && !string.IsNullOrEmpty(_joinedRoomId)) return true;
            Announce("Entre na voz de uma sala para cochichar.", false);
            return false;
        }

        /// <summary>The person on a tree node, when that person is in the joined voice room and is not the user.</summary>
        private RoomUserNode WhisperPerson(TreeViewItem node)
        {
            var user = node?.Tag as RoomUserNode;
            if (user == null || string.IsNullOrEmpty(user.AccountId)) return null;
            if (_me != null && user.AccountId == _me.id) return null;
            if (user.Room != null && user.Room.id != _joinedRoomId) return null;
            return user;
        }

        /// <summary>Starts a whisper to the person on the node alone.</summary>
        private WhisperResult WhisperStart(TreeViewItem node)
        {
            var person = RequireRoomVoiceTarget() ? WhisperPerson(node) : null;
            var res = new WhisperResult { NeedTarget = person == null };
            if (person != null) res.Targets.Add(person);
            return res;
        }

        /// <summary>Adds the person on the node to the people already whispered to.</summary>
        private WhisperResult WhisperAdd(TreeViewItem node)
        {
            var person = RequireRoomVoiceTarget() ? WhisperPerson(node) : null;
            var res = new WhisperResult { NeedTarget = person == null };
            if (person == null) return res;
            res.Targets.AddRange(_whisperTargets);
            if (!res.Targets.Exists(t => t.AccountId == person.AccountId)) res.Targets.Add(person);
            return res;
        }

        /// <summary>
        /// Takes the person on the node out of the whisper, or ends the whole whisper when the
        /// node has no one who is being whispered to.
        /// </summary>
        private WhisperResult WhisperEnd(TreeViewItem node)
        {
            var person = node?.Tag as RoomUserNode;
            var res = new WhisperResult();
            if (person != null && _whisperTargets.Exists(t => t.AccountId == person.AccountId))
                res.Targets.AddRange(_whisperTargets.FindAll(t => t.AccountId != person.AccountId));
            return res;
        }

        /// <summary>
        /// Prepares a reply to the last whisper group: those people become the targets again.
        /// Returns their names, or null when there was no whisper yet.
        /// </summary>
        private string WhisperReply()
        {
            var people = _lastWhisperTargets.FindAll(t => t.Room == null || t.Room.id == _joinedRoomId);
            if (people.Count == 0) return null;
            _ = ApplyWhisperStartResultAsync(new WhisperResult { Targets = people });
            return string.Join(", ", people.ConvertAll(t => t.Label));
        }

        /// <summary>Sends the microphone only to the result's people and opens it.</summary>
        private async Task ApplyWhisperStartResultAsync(WhisperResult res)
        {
            if (res == null || res.Targets.Count == 0 || !RequireRoomVoiceTarget()) return;
            try
            {
                await _audio.SetWhisperTargetsAsync(res.Targets.ConvertAll(t => t.AccountId));
                await _audio.SetMicAsync(true);
                _whisperTargets.Clear();
                _whisperTargets.AddRange(res.Targets);
                _lastWhisperTargets = new List<RoomUserNode>(res.Targets);
                _audio.PlayEarconFireAndForget("micOpen");
                Announce("Cochichando com " + string.Join(", ", res.Targets.ConvertAll(t => t.Label)) + ". Shift mais E encerra.", false);
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível cochichar: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Narrows the whisper to the result's people, or, with none left, sends the microphone
        /// to the whole room again in the open or closed state it had before.
        /// </summary>
        private async Task ApplyWhisperEndResultAsync(WhisperResult res)
        {
            if (_whisperTargets.Count == 0)
            {
                Announce("Nenhum cochicho em andamento.", false);
                return;
            }
            try
            {
                if (res != null && res.Targets.Count > 0)
                {
                    await _audio.SetWhisperTargetsAsync(res.Targets.ConvertAll(t => t.AccountId));
                    _whisperTargets.Clear();
                    _whisperTargets.AddRange(res.Targets);
                    Announce("Cochicho segue com " + string.Join(", ", res.Targets.ConvertAll(t => t.Label)) + ".", false);
                    return;
                }
                await _audio.SetWhisperTargetsAsync(new List<string>());
                if (_voiceConnected) await _audio.SetMicAsync(_liveMicOn);
                _whisperTargets.Clear();
                _audio.PlayEarconFireAndForget("micClose");
                Announce("Cochicho encerrado. O microfone volta para a sala toda.", false);
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível encerrar o cochicho: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Lets the user pick the person to whisper to from the participants of the joined
        /// voice room, when the tree node did not name one.
        /// </summary>
        private void WhisperFallbackDialog()
        {
            if (!RequireRoomVoiceTarget()) return;
            var people = _participants.FindAll(p => p != null && !string.IsNullOrEmpty(p.id) && (_me == null || p.id != _me.id));
            if (people.Count == 0)
            {
                Announce("Não há outra pessoa na voz desta sala para cochichar.", false);
                return;
            }
            var dlg = CreateStyledDialog("Cochichar com", 420, 320);
            var panel = new DockPanel { Margin = new Thickness(16) };
            var list = new ListBox { MinHeight = 160 };
            AutomationProperties.SetName(list, "Pessoas na voz da sala. Enter começa o cochicho.");
            foreach (var p in people)
                list.Items.Add(new ListBoxItem { Content = string.IsNullOrWhiteSpace(p.name) ? p.id : p.name, Tag = p });
            list.SelectedIndex = 0;
            Func<Task> start = async () =>
            {
                var p = (list.SelectedItem as ListBoxItem)?.Tag as ParticipantDto;
                if (p == null) return;
                dlg.Close();
                var res = new WhisperResult();
                res.Targets.Add(new RoomUserNode { AccountId = p.id, Label = string.IsNullOrWhiteSpace(p.name) ? p.id : p.name, Room = _rooms.Find(r => r.id == _joinedRoomId) });
                await ApplyWhisperStartResultAsync(res);
            };
            list.KeyDown += async (s, e) => { if (e.Key == Key.Enter) { e.Handled = true; await start(); } };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var btnNo = MakeButton("Cancelar (Esc)", "default", (s, e) => dlg.Close());
            btnNo.IsCancel = true;
            btnNo.Margin = new Thickness(0, 0, 8, 0);
            var btnYes = MakeButton("Cochichar", "primary", async (s, e) => await start());
            actions.Children.Add(btnNo);
            actions.Children.Add(btnYes);
            DockPanel.SetDock(actions, Dock.Bottom);
            panel.Children.Add(actions);
            panel.Children.Add(list);
            dlg.Content = panel;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));
            dlg.Loaded += delegate { list.Focus(); };
            dlg.ShowDialog();
        }
    }
}
