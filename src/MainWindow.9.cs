using Microsoft.Web.WebView2.Core;
using System;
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
            var played = await PlayNextFeedAudioAsync(key);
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
            if (idx == 3 && !_devicesLoadedOnce && !_loadingDevices)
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
            if (room != null) ShowDeleteRoomDialog(room);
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

            // R leaves the current room no matter which node is selected.
            if (e.Key == Key.R)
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
                    ShowDeleteRoomDialog(deleteRoom);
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
    }
}
