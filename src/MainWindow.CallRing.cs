using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuaroNia
{
    /// <summary>
    /// The incoming-call ring, the missed-call record and the call banner's helpers under the
    /// names RespondCallAsync, HandleCallRingTimeoutAsync and the call window use.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>True while an incoming call rings and its ring repeats.</summary>
        private bool _dmCallRingOn;

        /// <summary>True stops the repeated ring of the current incoming call without answering.</summary>
        private bool _dmSuppressCallRing;

        private DispatcherTimer _ringWatchdog;

        /// <summary>
        /// Repeats the ring earcon every 4 s while an incoming call addressed to this user still
        /// rings. The watchdog stops itself when the call is answered, declined, ended or gone.
        /// </summary>
        private void StartWatchdogRing()
        {
            _dmCallRingOn = true;
            _dmSuppressCallRing = false;
            if (_ringWatchdog == null)
            {
                _ringWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                _ringWatchdog.Tick += delegate
                {
                    bool ringing = _activeCall != null && _activeCall.state == "ringing"
                        && _me != null && _activeCall.callee_id == _me.id;
                    if (!_dmCallRingOn || _dmSuppressCallRing || !ringing)
                    {
                        StopWatchdogRing();
                        return;
                    }
                    _audio.PlayEarconFireAndForget("ring");
                };
            }
            _ringWatchdog.Start();
        }

        private void StopWatchdogRing()
        {
            _dmCallRingOn = false;
            if (_ringWatchdog != null) _ringWatchdog.Stop();
        }

        /// <summary>
        /// Records a call that was not answered: the contact's row in the DM list shows
        /// "Chamada perdida" with the time, and the call log keeps the entry.
        /// </summary>
        private void RecordMissedCall(string peerId, string peerName)
        {
            if (string.IsNullOrEmpty(peerId)) return;
            string when = DateTime.Now.ToString("HH:mm");
            _lastDmPreview[peerId] = "Chamada perdida às " + when;
            LiveLog.Write("missed", string.Format("{0} ({1}) às {2}", string.IsNullOrEmpty(peerName) ? "Participante" : peerName, peerId, when));
            UpdateContactLabelsInPlace();
        }

        /// <summary>Opens the "invite to the call" dialog.</summary>
        private async void ShowInviteToCallDialog()
        {
            await ShowInviteToCallDialogAsync();
        }

        /// <summary>Turns the camera of the current call on or off.</summary>
        private Task ToggleCallVideoAsync()
        {
            return ToggleCameraAsync();
        }

        /// <summary>
        /// Enters the room with the given id and connects its voice, without the password prompt
        /// (used right after creating the room). The room list is reloaded when the room is not in
        /// it yet.
        /// </summary>
        private async Task ConnectVoiceAsync(string roomId)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            RoomDto room = _rooms.Find(r => r.id == roomId);
            if (room == null)
            {
                await LoadRoomsAsync();
                room = _rooms.Find(r => r.id == roomId);
            }
            if (room == null)
            {
                Announce("A sala não foi encontrada na lista de salas.", true);
                return;
            }
            await EnterRoomAndConnectAsync(room, true);
        }

        /// <summary>True while an incoming call rings for this user and its banner is shown.</summary>
        internal bool IncomingCallShowing
        {
            get
            {
                return _activeCall != null && _activeCall.state == "ringing" && _me != null
                    && _activeCall.callee_id == _me.id && _callBanner != null && _callBanner.Visibility == Visibility.Visible;
            }
        }

        /// <summary>The audio-device settings as saved.</summary>
        internal AudioPrefs CurrentAudioPrefs()
        {
            return new AudioPrefs { SpeakerDevice = _prefs.OutputDeviceId ?? "" };
        }

        /// <summary>The output device selected in the sound tab ("" for the system default), or
        /// null before the tab is built.</summary>
        internal string SelectedOutputDeviceId
        {
            get
            {
                var item = _cmbOutputDevice != null ? _cmbOutputDevice.SelectedItem as ComboBoxItem : null;
                return item != null ? Convert.ToString(item.Tag) : null;
            }
        }

        /// <summary>The audio page bridge.</summary>
        internal AudioBridge AudioEngine { get { return _audio; } }

        /// <summary>The earcon player, under the name the composer uses.</summary>
        private AudioBridge SoundPlayer { get { return _audio; } }
    }
}
