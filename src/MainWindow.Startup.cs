using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace QuaroNia
{
    /// <summary>
    /// The handlers the constructor wires: window load (update check and session restore),
    /// window state and focus, the timers, the account-removed event, and the update dialog's
    /// helpers.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Plays a Windows system sound (0x30 is the exclamation sound).</summary>
        [DllImport("user32.dll")]
        private static extern bool MessageBeep(uint uType);

        /// <summary>
        /// True when <paramref name="candidate"/> is a later version than <paramref name="current"/>.
        /// A leading "v" and anything after a '-' or '+' are ignored; an unreadable candidate is
        /// never newer.
        /// </summary>
        private static bool VersionIsNewer(string candidate, string current)
        {
            Version a, b;
            if (!Version.TryParse(CleanVersion(candidate), out a)) return false;
            if (!Version.TryParse(CleanVersion(current), out b)) return true;
            return a > b;
        }

        private static string CleanVersion(string v)
        {
            v = (v ?? "").Trim().TrimStart('v', 'V');
            int cut = v.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0) v = v.Substring(0, cut);
            // Version needs at least major.minor.
            return v.IndexOf('.') < 0 && v.Length > 0 ? v + ".0" : v;
        }

        /// <summary>Writes a client-side failure to erros.log, naming the step that failed.</summary>
        private static void LogClientError(string step, Exception ex)
        {
            ErrorLog.Write(new InvalidOperationException(step + ": " + (ex == null ? "" : ex.Message), ex));
        }

        /// <summary>The server removed the account: sign out with the server's reason.</summary>
        private async void OnAccountRemoved(AccountRemovedInfo info)
        {
            try { await HandleAccountRemovedAsync(info.Kind, info.Message); }
            catch (Exception ex) { ErrorLog.Write(ex); ReportUnexpectedError(ex); }
        }

        /// <summary>
        /// Startup: the update check, then the remembered e-mail and the saved session. Without a
        /// restored session the sign-in form gets the focus.
        /// </summary>
        private async Task OnWindowLoadedAsync()
        {
            // No connection at startup must not block the sign-in form.
            try { await CheckForUpdateAsync(); } catch (Exception ex) { ErrorLog.Write(ex); }
            UpdateForgetButtonVisibility();

            if (_prefs.RememberLogin && !string.IsNullOrEmpty(_prefs.LastEmail))
                _txtEmail.Text = _prefs.LastEmail;
            else
                ProtectedSessionStore.ClearSession();

            bool restored = _prefs.RememberLogin && ProtectedSessionStore.HasSavedSession() && await TryAutoLoginAsync();
            if (!restored)
            {
                if (!string.IsNullOrEmpty(_txtEmail.Text)) _txtPassword.Focus();
                else _txtEmail.Focus();
                Announce("QuaroNia carregado. Informe seu e-mail e senha para entrar, ou pressione Alt mais H para ajuda.", false);
            }
        }

        /// <summary>
        /// Minimizing releases a live push-to-talk transmission; any state change re-picks the
        /// polling interval while signed in (slower while minimized).
        /// </summary>
        private async void OnWindowStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (WindowState == WindowState.Minimized && (_pttLiveActive || _pttWaitingFloor))
                    await ReleasePttLiveAsync("Janela minimizada");
                if (_api.IsAuthenticated && _pollTimer.IsEnabled) StartPollControl();
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        /// <summary>
        /// When the window comes back to the front: the call video hidden on deactivation is shown
        /// again, and the joined room's audio settings are checked against the server.
        /// </summary>
        private async Task ApplyActiveChannelAudioAsync()
        {
            if (_videoCount > 0 || _cameraOn) ShowVideoArea(true);
            if (!_api.IsAuthenticated || string.IsNullOrEmpty(_joinedRoomId)) return;
            try { await ApplyJoinedRoomAudioIfChangedAsync(); }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        /// <summary>
        /// When the window loses the focus the call video is hidden; the voice of the call goes on
        /// and the page keeps running at 1×1.
        /// </summary>
        private Task StopVideoCallAsync()
        {
            ShowVideoArea(false);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Tick of the ring timer while a call rings: the callee hears the ring, the caller the
        /// ringback every RINGBACK_SECONDS; after CALL_RING_TIMEOUT_SECONDS the call is ended as
        /// unanswered. The timer stops once no call is ringing.
        /// </summary>
        private async Task RingOnceAsync()
        {
            if (_activeCall == null || _activeCall.state != "ringing")
            {
                _ringTimer.Stop();
                return;
            }
            if ((DateTime.UtcNow - _ringStartedAt).TotalSeconds >= CALL_RING_TIMEOUT_SECONDS)
            {
                await TimeoutUnansweredCallAsync();
                return;
            }
            bool amCallee = _me != null && _activeCall.callee_id == _me.id;
            if (amCallee)
            {
                _audio.PlayEarconFireAndForget("ring");
            }
            else if ((DateTime.UtcNow - _lastRingbackAt).TotalSeconds >= RINGBACK_SECONDS)
            {
                _lastRingbackAt = DateTime.UtcNow;
                _audio.PlayEarconFireAndForget("ringback");
            }
        }

        /// <summary>
        /// Tick of the polling timer: the updates poll (open conversation, profile, calls), then
        /// the periodic work of DeferredInitAsync (presence heartbeat, events, the joined room's
        /// presence, the visible tab's lists, contact statuses, incoming push-to-talk).
        /// </summary>
        private async Task RefreshTickAsync()
        {
            await PollUpdatesAsync();
            // The periodic work takes the refresh gate too, and is skipped as the poll is while
            // another refresh holds it.
            if (!_refreshGate.Wait(0)) return;
            try { await DeferredInitAsync(); }
            finally { _refreshGate.Release(); }
        }
    }
}
