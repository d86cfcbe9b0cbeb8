using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuaroNia
{
    /// <summary>
    /// Helpers of the "clear chat" commands, the settings window and the call volume under the
    /// names MainWindow.11.cs uses.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>The voice room the user is in (its id), null when none.</summary>
        private string _joinedRoomShortName { get { return _joinedRoomId; } }

        /// <summary>The title of the voice room the user is in, null when unknown.</summary>
        private string _joinedRoomName
        {
            get
            {
                if (string.IsNullOrEmpty(_joinedRoomId)) return null;
                RoomDto room = _rooms.Find(r => r.id == _joinedRoomId);
                return room != null && !string.IsNullOrWhiteSpace(room.title) ? room.title : null;
            }
        }

        /// <summary>True while the realtime link to the server is up.</summary>
        private bool _socketConnected { get { return _realtimeConnected; } }

        /// <summary>The status line of the voice room, under the name the call volume uses.</summary>
        private TextBlock _txtVoiceChrome { get { return _txtActiveRoomMeta; } }

        /// <summary>The status line of the live microphone.</summary>
        private TextBlock _txtLiveMicChrome { get { return _txtPttLiveStatus; } }

        /// <summary>The name to show for a DM contact: the known name, or the one resolved from the id.</summary>
        private string FriendlyDmName(string name, string peerId)
        {
            return !string.IsNullOrWhiteSpace(name) ? name : ResolveUserName(peerId);
        }

        /// <summary>
        /// After the conversation with the peer was cleared: when it is the open one, the feed and
        /// its cursors start over and the history is loaded again (now empty for this user); the
        /// contact's preview and unread count go too. Then the message is announced.
        /// </summary>
        private async Task RefreshDmHistoryAfterResetAsync(string peerId, string message)
        {
            _lastDmPreview.Remove(peerId);
            _unreadByPeer.Remove(peerId);
            if (peerId == _activeContactId)
            {
                SetReplyTo(null);
                _lastDmMsgId = 0;
                _lastDmNoteId = 0;
                _dmFeed.Clear();
                _dmOtherSaidLast = false;
                await LoadDmHistoryAsync(true);
            }
            UpdateContactLabelsInPlace();
            Announce(message, false);
        }

        /// <summary>
        /// After the room chat was cleared: when it is the room shown, its feed starts over and the
        /// messages are loaded again (now only newer ones). Then the message is announced.
        /// </summary>
        private async Task RefreshRoomHistoryAfterResetAsync(string roomId, string message)
        {
            if (roomId == _activeRoomId)
            {
                _roomFeed.Clear();
                _lastRoomMsgId = 0;
                await PollRoomMessagesAsync(true);
            }
            Announce(message, false);
        }

        /// <summary>Brings the window back to the front after a modal dialog and puts the keyboard
        /// focus back in it (on the open tab when it had left the window).</summary>
        private void RefocusAfterModal()
        {
            try { Activate(); } catch { }
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                if (IsKeyboardFocusWithin) return;
                var tab = _tabs != null ? _tabs.SelectedItem as TabItem : null;
                if (tab != null) tab.Focus();
                else Focus();
            }));
        }

        /// <summary>A copy of the current preferences, for a dialog to edit.</summary>
        internal UserPrefs PrefsCopy()
        {
            return Json.Deserialize<UserPrefs>(Json.Serialize(_prefs)) ?? new UserPrefs();
        }

        /// <summary>Gives a dialog the window's theme and font size.</summary>
        internal void StyleDialog(Window dlg, Panel content)
        {
            ThemePalette theme = ThemePalette.ForName(_prefs.Theme);
            dlg.Background = theme.SurfaceBg;
            dlg.Foreground = theme.TextMain;
            ApplyStyleRecursive(content, theme, 14 * (_prefs.FontScale / 100.0));
        }

        /// <summary>
        /// Applies the settings saved in the settings window: stores them, redraws theme and font
        /// size, and sends the sound settings to the audio page.
        /// </summary>
        private async Task ProcessSavedSettingsAsync(UserPrefs saved)
        {
            if (saved == null) return;
            _prefs.AnnounceRoomMessages = saved.AnnounceRoomMessages;
            _prefs.AnnouncePrivateMessages = saved.AnnouncePrivateMessages;
            _prefs.AnnounceConnections = saved.AnnounceConnections;
            _prefs.SpeakSpaceInText = saved.SpeakSpaceInText;
            _prefs.TtsEnabled = saved.TtsEnabled;
            _prefs.EarconsEnabled = saved.EarconsEnabled;
            _prefs.NotifyPrivatesSound = saved.NotifyPrivatesSound;
            _prefs.IgnoreSilence = saved.IgnoreSilence;
            _prefs.EarconVolume = Math.Max(0, Math.Min(100, saved.EarconVolume));
            _prefs.Theme = string.IsNullOrEmpty(saved.Theme) ? _prefs.Theme : saved.Theme;
            _prefs.FontScale = Math.Max(100, Math.Min(200, saved.FontScale));
            _prefs.ReducedMotion = saved.ReducedMotion;
            bool stored = _prefs.Save();
            ApplyThemeAndTypography();
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
            Announce(stored ? "Configurações salvas." : "Configurações aplicadas, mas não foi possível gravá-las no disco.", !stored);
        }

        /// <summary>Opens the room list so the user can pick a voice room to enter.</summary>
        private void AbrirSala()
        {
            if (_tabs != null) _tabs.SelectedIndex = 0;
            Announce("Você não está em uma sala de voz. Escolha uma sala na árvore de salas e entre nela.", false);
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(delegate
            {
                if (_roomsTree != null) _roomsTree.Focus();
            }));
        }

        /// <summary>Shows the new label on the focused item of a voice list, so the screen reader
        /// reads the changed value in place.</summary>
        private void RefreshSelectedVoiceListItem(string label)
        {
            var item = Keyboard.FocusedElement as ListBoxItem;
            if (item == null) return;
            if (item.Content == null || item.Content is string) item.Content = label;
            AutomationProperties.SetName(item, label);
        }

        /// <summary>The call window's status line follows the voice status, and its mute button the
        /// mute state.</summary>
        internal void RefreshCallWindowVoiceControls(Window window)
        {
            if (window == null || window != _callWindow) return;
            SyncCallMuteButtons();
            TextBlock voice = _txtVoiceChrome;
            if (_txtCallWinStatus != null && voice != null && !string.IsNullOrEmpty(voice.Text))
                _txtCallWinStatus.Text = voice.Text;
        }
    }

    /// <summary>The voice controls of the call window, refreshed through its owner.</summary>
    internal static class CallWindowVoiceControls
    {
        public static void RefreshVoiceControls(this Window window)
        {
            var main = App.OpenMainWindow();
            if (main != null) main.RefreshCallWindowVoiceControls(window);
        }
    }

    /// <summary>Saves the audio settings with the other preferences.</summary>
    internal static class AudioPrefsStore
    {
        public static bool Save(UserPrefs prefs)
        {
            return prefs != null && prefs.Save();
        }
    }
}
