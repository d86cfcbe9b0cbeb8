/*
 * Manages the session lifecycle: cancelling auto-connect, re-entering the last room, handling a
 * server-side account removal, quitting, full logout teardown, audio runtime setup and refreshing
 * the room list. DoLogoutAsync is the shared teardown path for the quit button, the
 * account-removed handler and the logout click. It stops timers and realtime input first, then
 * clears local chat state, then makes best-effort server calls, and finally discards the session
 * and switches to the auth view. A forced reason changes only the ending: the window is brought
 * forward, an error earcon plays and the reason is announced at high priority.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only sets the flag. Nothing in this method clears it again.
        /// </summary>
        void CancelAutoConnect() => _autoConnectCanceled = true;

        void StartRecent_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a remembered room. The skip flag is set before entering, so it
            // is in place when EnterRoomAndConnectAsync starts.
            if (_lastRoom == null) return;
            _skipStartupPasswordPrompt = true;
            _ = EnterRoomAndConnectAsync(_lastRoom, true);
        }

        async Task HandleAccountRemovedAsync(string? kind, string? message)
        {
            // While a logout triggered here is still awaiting, further calls return early. The
            // flag is reset in finally, so a later removal after logging in again is handled too.
            // Calls are ignored while the main view is hidden.
            if (_accountRemovedHandled || _mainView.Visibility != Visibility.Visible) return;
            _accountRemovedHandled = true;
            try
            {
                // Precedence: a non-blank server message wins, then the fixed ban text when kind
                // is "ban", else the generic disconnect text.
                var text = !string.IsNullOrWhiteSpace(message) ? message!
                    : kind == "ban" ? "Sua conta foi banida do servidor por um administrador."
                    : "Você foi desconectado do servidor por um administrador.";
                await DoLogoutAsync(text);
                // The password fields are cleared after logout, so the auth view does not keep the
                // previous password.
                _txtPassword.Clear();
                if (_txtPasswordVisible != null) _txtPasswordVisible.Clear();
            }
            finally
            {
                _accountRemovedHandled = false;
            }
        }

        async void BtnQuit_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before anything else. With the main view shown, only the logout runs
            // here. Otherwise the application shuts down directly.
            _isQuitting = true;
            if (_mainView.Visibility == Visibility.Visible) await DoLogoutAsync();
            else System.Windows.Application.Current.Shutdown();
        }

        async Task DoLogoutAsync(string? forcedReason = null)
        {
            // Polling, realtime, call timers and any recording stop before session state is
            // cleared below.
            _pollTimer.Stop();
            StopRealtime();
            _callTimer.Stop();
            _ringTimer?.Stop();
            CloseCallWindow();
            _activeCall = null;
            _callVoiceId = null;
            _callMuted = false;
            if (_isRecording || _recordStarting) await CancelRecordingAsync();
            _activeContactId = null; _activeContactName = null; _dmDrafts.Clear(); _lastDmPreview.Clear(); _unreadByPeer.Clear(); _lastIdByPeer.Clear(); _dmInitial.Text = "•"; _txtDmTitle.Text = "Nenhuma conversa aberta"; _txtDmStatus.Text = "Selecione um contato para conversar"; _txtDmInput.Clear(); _txtContactSearch.Clear();
            _dmAll.IsChecked = true; UpdateStartCallButtonVisibility(); SetJoinedRoom(null);
            // Each server call has its own empty catch, so an unreachable server never stops the
            // local logout from finishing.
            if (_voiceConnected) { try { await _audio.LeaveRoomAsync(); } catch { } }
            try { await _api.LeaveRoomPresenceAsync(); } catch { }
            try { await _api.GoOfflineAsync(); } catch { }
            // Resets the last server event id to -1 and marks voice and live mic off.
            _lastServerEventId = -1; _voiceConnected = false; _liveMicOn = false;
            if (!string.IsNullOrWhiteSpace(_refreshToken))
            {
                // Best-effort as well: RevokeRefreshTokenAsync swallows its own failures, so an
                // unreachable server or a refused revocation still ends the local session below.
                await _api.RevokeRefreshTokenAsync(_refreshToken);
                _refreshToken = null;
            }
            // Local session state is dropped only after the server calls above: API credentials,
            // the stored session, the user and the room and DM feeds.
            _api.Logout(); ProtectedSessionStore.ClearSession(); UpdateForgetButtonVisibility(); _me = null; _roomFeed.Clear(); _dmFeed.Clear();
            _rooms.Clear();
            _mainView.Visibility = Visibility.Collapsed; _authView.Visibility = Visibility.Visible;
            // A forced logout may happen while the window is hidden or minimized, so it is shown,
            // restored and activated before the reason is displayed.
            if (!string.IsNullOrEmpty(forcedReason))
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
            _txtAuthStatus.Text = string.IsNullOrEmpty(forcedReason) ? "Sessão encerrada." : forcedReason!;
            _txtEmail.Focus();
            if (string.IsNullOrEmpty(forcedReason)) Announce("Você saiu da conta.");
            else { _audio.PlayEarconFireAndForget("error"); Announce(forcedReason!, highPriority: true); }
        }

        /// <summary>
        /// Order matters: the runtime is made ready first, then earcon, bitrate and silence
        /// preferences are synced, then the input and output devices are set.
        /// </summary>
        async Task EnsureAudioRuntimeAsync()
        {
            await _audio.EnsureReadyAsync();
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
            await _audio.SetDevicesAsync(_prefs.InputDeviceId, _prefs.OutputDeviceId);
        }

        async Task RefreshRoomsAsync()
        {
            try
            {
                // The previous list is replaced only after a successful fetch. A null result
                // leaves it empty.
                var rooms = await _api.GetRoomsAsync();
                _rooms.Clear();
                if (rooms != null) _rooms.AddRange(rooms);
                RebuildRoomsTree(false);
                UpdateActiveRoomHeader();
                // Admin button visibility is re-evaluated on every successful refresh.
                if (_btnAdmin != null)
                    _btnAdmin.Visibility = IsAdmin ? Visibility.Visible : Visibility.Collapsed;

                // Runs last, after the tree and header reflect the new room data.
                await ApplyJoinedRoomAudioIfChangedAsync();
            }
            catch
            {
                // manter última lista em falha transitória de rede
            }
        }
    }
}
