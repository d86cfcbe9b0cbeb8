using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    public partial class MainWindow
    {
        // Local numbers: a stable positive int per server id (contact or room) for the code that
        // keeps whole-number handles. A number never changes or gets reused while the app runs,
        // so it stays valid when the lists are rebuilt.
        private readonly Dictionary<string, int> _localNumbers = new Dictionary<string, int>();
        private readonly List<string> _localNumberIds = new List<string>();

        /// <summary>The contact whose live PTT offer is being asked about, or null.</summary>
        private ProfileDto _incomingPttContact;

        /// <summary>The contacts list of the Messages tab.</summary>
        private ListBox _dmContacts { get { return _lstContacts; } }

        /// <summary>The number for a server id (from 1), or 0 for an empty id.</summary>
        private int LocalNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            lock (_localNumbers)
            {
                int n;
                if (!_localNumbers.TryGetValue(id, out n))
                {
                    _localNumberIds.Add(id);
                    n = _localNumberIds.Count;
                    _localNumbers[id] = n;
                }
                return n;
            }
        }

        /// <summary>The server id behind a local number, or null for an unknown number.</summary>
        private string IdOfLocalNumber(int number)
        {
            lock (_localNumbers)
            {
                return number >= 1 && number <= _localNumberIds.Count ? _localNumberIds[number - 1] : null;
            }
        }

        private ProfileDto ContactByNumber(int number)
        {
            string id = IdOfLocalNumber(number);
            if (id == null) return null;
            for (int i = 0; i < _contacts.Count; i++)
                if (_contacts[i] != null && _contacts[i].id == id) return _contacts[i];
            return null;
        }

        /// <summary>The contact's local number for a user id, or 0 when the user is not a contact.</summary>
        private int ResolveContactIdFromUserId(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return 0;
            for (int i = 0; i < _contacts.Count; i++)
                if (_contacts[i] != null && _contacts[i].id == userId) return LocalNumber(userId);
            return 0;
        }

        /// <summary>The open private conversation, or null when none is open.</summary>
        private DmContactView _activeContact
        {
            get
            {
                if (string.IsNullOrEmpty(_activeContactId)) return null;
                var contact = ContactByNumber(LocalNumber(_activeContactId));
                return contact == null ? null : new DmContactView(this, contact);
            }
        }

        /// <summary>
        /// The conversation with a contact. All conversations share the Messages tab, so this
        /// does not switch the tab; it gives the handle the call and PTT code acts on.
        /// </summary>
        private DmContactView EnsureContactWindow(int contactNumber)
        {
            var contact = ContactByNumber(contactNumber);
            return contact == null ? null : new DmContactView(this, contact);
        }

        /// <summary>The conversation with a contact, by account id.</summary>
        private DmContactView EnsureContactWindow(string contactId)
        {
            return EnsureContactWindow(LocalNumber(contactId));
        }

        /// <summary>Shows the call window for the call with a contact.</summary>
        private void OpenCallWindow(int contactNumber)
        {
            var contact = ContactByNumber(contactNumber);
            string name = contact == null ? "Contato"
                : (string.IsNullOrWhiteSpace(contact.display_name) ? contact.username : contact.display_name);
            OpenOrUpdateCallWindow(name, _activeCall != null && _activeCall.state == "accepted");
        }

        /// <summary>Answers the call ringing for the user, or else moves to the active call.</summary>
        internal async Task AnswerActiveCallAsync()
        {
            if (_activeCall != null && _activeCall.state == "ringing" && _me != null && _activeCall.callee_id == _me.id)
                await HandleCallAction("accept");
            else
                JumpToActiveCall();
        }

        /// <summary>
        /// Tears down the call with a peer on this side after the server ended it: timers, call
        /// voice, call window, banner, and the announcement.
        /// </summary>
        private async Task EndCallWithPeerLocallyAsync(string peerId)
        {
            var call = _activeCall;
            if (call == null || (call.caller_id != peerId && call.callee_id != peerId)) return;
            if (_ringTimer != null) _ringTimer.Stop();
            _callTimer.Stop();
            _callMuted = false;
            _activeCall = null;
            await LeaveCallVoiceAsync(call.id);
            CloseCallWindow();
            _callBanner.Visibility = Visibility.Collapsed;
            if (_btnHeaderCallJump != null) _btnHeaderCallJump.Visibility = Visibility.Collapsed;
            UpdateStartCallButtonVisibility();
            _audio.PlayEarconFireAndForget("callEnded");
            Announce("Chamada encerrada.", true);
        }

        /// <summary>Listens to the live private PTT a contact is transmitting now.</summary>
        private async Task JoinIncomingDmPttAsync(string peerId)
        {
            var inc = await _api.PttIncomingAsync();
            if (inc == null || !inc.active || inc.from_id != peerId || inc.voice == null)
            {
                Announce("A fala ao vivo já terminou. Ela fica gravada na conversa.", true);
                return;
            }
            // MonitorPttIncomingAsync joins the channel once per transmission and announces it.
            await MonitorPttIncomingAsync();
        }

        /// <summary>
        /// Reads one contact's online flag from the server into the contact list. It may run off
        /// the UI thread; the list is read and written on the UI thread.
        /// </summary>
        private async Task RefreshContactPresenceAsync(int contactNumber)
        {
            var contact = Dispatcher.Invoke(new Func<ProfileDto>(() => ContactByNumber(contactNumber)));
            if (contact == null || string.IsNullOrEmpty(contact.username)) return;
            var found = await _api.GetContactsAsync(contact.username);
            if (found == null) return;
            for (int i = 0; i < found.Count; i++)
            {
                if (found[i] != null && found[i].id == contact.id)
                {
                    bool online = found[i].online;
                    Dispatcher.Invoke(new Action(() => contact.online = online));
                    return;
                }
            }
        }

        /// <summary>Redraws a contact's row (online state, unread count, preview).</summary>
        private void RefreshContactIndicator(int contactNumber)
        {
            string id = IdOfLocalNumber(contactNumber);
            if (id == null || _lstContacts == null) return;
            var contact = ContactByNumber(contactNumber);
            foreach (object obj in _lstContacts.Items)
            {
                var item = obj as ListBoxItem;
                var stored = item == null ? null : item.Tag as ProfileDto;
                if (stored == null || stored.id != id) continue;
                if (contact != null && !ReferenceEquals(contact, stored)) stored.online = contact.online;
                UpdateDmContact(item, stored);
                return;
            }
        }

        /// <summary>Picks a file and sends it to a contact, opening the conversation first.</summary>
        private async Task AttachRecordingToContactAsync(int contactNumber, string filter)
        {
            var contact = ContactByNumber(contactNumber);
            if (contact == null) { Announce("Selecione uma conversa primeiro.", true); return; }
            if (contact.id != _activeContactId) await OpenContactDmAsync(contact);
            await AttachFileAsync(filter);
        }

        /// <summary>
        /// One private conversation as the call and PTT code sees it: the contact, its local
        /// number, whether it is on screen, and the actions on it.
        /// </summary>
        private sealed class DmContactView
        {
            private readonly MainWindow _owner;
            private readonly ProfileDto _contact;

            public DmContactView(MainWindow owner, ProfileDto contact)
            {
                _owner = owner;
                _contact = contact;
                id = owner.LocalNumber(contact.id);
            }

            /// <summary>The contact's local number.</summary>
            public int id { get; private set; }

            /// <summary>The contact's profile.</summary>
            public ProfileDto Tag { get { return _contact; } }

            /// <summary>True when this conversation is open on the Messages tab of a visible window.</summary>
            public bool IsVisible
            {
                get
                {
                    return _owner.IsVisible && _owner._tabs != null && _owner._tabs.SelectedIndex == 1
                        && _owner._activeContactId == _contact.id;
                }
            }

            public int GetPeerId()
            {
                return id;
            }

            /// <summary>Ends the call with this contact on this side (the server already ended it).</summary>
            public async void MarkCallEndedLocally()
            {
                try { await _owner.EndCallWithPeerLocallyAsync(_contact.id); }
                catch (Exception ex) { _owner.ReportUnexpectedError(ex); }
            }

            /// <summary>Starts listening to this contact's live private PTT.</summary>
            public Task StartOrJoinIncomingDmPttMixerAsync()
            {
                return _owner.JoinIncomingDmPttAsync(_contact.id);
            }
        }
    }

    /// <summary>The call window's actions, reached through its owner.</summary>
    internal static class CallWindowActions
    {
        /// <summary>Answers the ringing call (or moves to the active one) from the call window.</summary>
        public static Task AnswerPeerVoiceAsync(this Window callWindow)
        {
            var owner = callWindow == null ? null : callWindow.Owner as MainWindow;
            return owner == null ? Task.FromResult(0) : owner.AnswerActiveCallAsync();
        }
    }
}
