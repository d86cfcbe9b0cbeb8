using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>The room the user is joined to, from the room list, or null.</summary>
        private RoomDto _joinedRoom
        {
            get
            {
                if (string.IsNullOrEmpty(_joinedRoomId)) return null;
                for (int i = 0; i < _rooms.Count; i++)
                    if (_rooms[i] != null && _rooms[i].id == _joinedRoomId) return _rooms[i];
                // The list may already have dropped the room (deleted); its id and the shown
                // title are still known.
                return new RoomDto { id = _joinedRoomId, title = _joinedRoomId == _activeRoomId ? _activeRoomTitle : "" };
            }
        }

        /// <summary>True when the signed-in account is a server administrator.</summary>
        private bool _isAdmin { get { return _me != null && _me.is_admin; } }

        /// <summary>Goes back to the start tab with no room open, focusing the rooms tree.</summary>
        private void ShowLobbyScreen()
        {
            _activeRoomId = null;
            _activeRoomTitle = "";
            UpdateActiveRoomHeader();
            if (_tabs != null) _tabs.SelectedIndex = 0;
            if (_roomsTree != null) _roomsTree.Focus();
        }

        // ---------------- Ctrl+R: room voice message ----------------

        private string _currentRecordTargetRoomTitle = "";

        /// <summary>The local number of the room being recorded for, or 0.</summary>
        private int _currentRecordTargetRoomId
        {
            get { return _isRecording && _recordingScope == "room" ? LocalNumber(_recordingTargetId) : 0; }
        }

        /// <summary>Identifies the take in progress (its start time), or null.</summary>
        private string _currentRecordCaptureId
        {
            get { return _isRecording ? _recStartedAt.Ticks.ToString(CultureInfo.InvariantCulture) : null; }
        }

        private async Task StartRoomAudioRecordingAsync(string roomId, string roomTitle)
        {
            _currentRecordTargetRoomTitle = roomTitle ?? "";
            await StartRecordingAsync("room", roomId);
        }

        /// <summary>Stops and sends the take, when it is still the same take for the same room.</summary>
        private async Task StopRoomAudioRecordingAsync(int roomNumber, string captureId, string roomTitle)
        {
            if (_recordingScope != "room" || IdOfLocalNumber(roomNumber) != _recordingTargetId
                || captureId != _currentRecordCaptureId)
                return;
            _currentRecordTargetRoomTitle = roomTitle ?? _currentRecordTargetRoomTitle;
            await StopRecordingAsync();
        }

        // ---------------- F4: narration only ----------------

        private CheckBox _narrationOnlyBox;

        /// <summary>
        /// "Apenas locução": speech only, without the sound cues. Checked turns the earcons off
        /// (saved in the preferences and sent to the audio page), unchecked turns them back on.
        /// </summary>
        private CheckBox _chkNarrationOnly
        {
            get
            {
                if (_narrationOnlyBox == null)
                {
                    _narrationOnlyBox = new CheckBox { Content = "Modo apenas locução (sem sons de aviso)", IsChecked = !_prefs.EarconsEnabled };
                    _narrationOnlyBox.Checked += delegate { ApplyNarrationOnly(true); };
                    _narrationOnlyBox.Unchecked += delegate { ApplyNarrationOnly(false); };
                }
                return _narrationOnlyBox;
            }
        }

        private void ApplyNarrationOnly(bool narrationOnly)
        {
            _prefs.EarconsEnabled = !narrationOnly;
            _prefs.Save();
            if (_tglEarcons != null && _tglEarcons.IsChecked != !narrationOnly) _tglEarcons.IsChecked = !narrationOnly;
            _ = _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
        }

        // ---------------- PTT: timer, keys ----------------

        /// <summary>
        /// Tick of the PTT timer. A queue place let go without a key-up is given up; otherwise the
        /// grant is renewed, the time limit enforced and the queue polled for the floor.
        /// </summary>
        private async Task RenewPttLiveFloorAsync()
        {
            if (_pttWaitingFloor && !IsPttStillHeld())
            {
                await OnPttRenewTickAsync();
                return;
            }
            await MonitorPttLiveAsync();
        }

        /// <summary>
        /// Asks for the floor; usingSpace marks a press of Ctrl+Shift+Espaço, which the key-up of
        /// the space bar ends.
        /// </summary>
        private Task AcquirePttLiveAsync(string scope, string targetId, bool usingSpace, bool toggleMode = false)
        {
            if (usingSpace) _pttLiveKeyHeld = true;
            return AcquirePttLiveAsync(scope, targetId, toggleMode);
        }

        /// <summary>The PTT key went down: asks for the floor to the contact chosen in the PTT tab.</summary>
        private async void HandlePttPress(string key, string keyName)
        {
            try
            {
                if (_pttLiveActive || _pttWaitingFloor) return;
                if (string.IsNullOrEmpty(_pttContactId))
                {
                    _pttLiveKeyHeld = false;
                    Announce("Escolha um contato na lista do Push to Talk para falar com a tecla " + keyName + ".", true);
                    return;
                }
                await AcquirePttLiveAsync("dm", _pttContactId, usingSpace: key == "Space");
            }
            catch (Exception ex)
            {
                ReportUnexpectedError(ex);
            }
        }

        /// <summary>The PTT key came up: ends the transmission or the wait, unless it was latched.</summary>
        private async void HandlePttRelease(string key, string keyName)
        {
            try
            {
                if (_pttLiveToggleMode) return;
                if (_pttLiveActive || _pttWaitingFloor) await ReleasePttLiveAsync("Tecla " + keyName + " solta");
            }
            catch (Exception ex)
            {
                ReportUnexpectedError(ex);
            }
        }

        /// <summary>The preferences, as the keyboard PTT binding reads them.</summary>
        private PrefsAccess _settings { get { return new PrefsAccess(_prefs); } }

        private sealed class PrefsAccess
        {
            public PrefsAccess(UserPrefs settings) { Settings = settings; }
            public UserPrefs Settings { get; private set; }
        }

        /// <summary>The move dialog's controls and target, for its Mover button.</summary>
        private sealed partial class MoveUserDialogContext
        {
            public ComboBox cmb;
            public Window dlg;
            public MainWindow bit;
            public string email;
            public string accountId;
            public string who;
        }
    }
}
