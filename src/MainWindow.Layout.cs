using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// Layout helpers: the tab refresh, the conversation status line, the status aliases of the
    /// polling control, and the state of the quick-start actions.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>Set when the user cancels the automatic entry into the last room.</summary>
        private bool _autoConnectCanceled;

        /// <summary>The room "Entrar na sala recente" enters again.</summary>
        private RoomDto _lastRoom;

        /// <summary>Set when the room is entered again without asking for its password.</summary>
        private bool _skipStartupPasswordPrompt;

        /// <summary>Set when the user chose to quit the program rather than only sign out.</summary>
        private bool _isQuitting;

        /// <summary>Whether the user is in a voice room.</summary>
        private bool _inRoom { get { return !string.IsNullOrEmpty(_joinedRoomId); } }

        /// <summary>The status line of the window (the footer).</summary>
        private TextBlock _txtStatus { get { return _txtFooterStatus; } }

        /// <summary>Where voice and recording errors are shown (the footer).</summary>
        private TextBlock _txtVoiceError { get { return _txtFooterStatus; } }

        /// <summary>
        /// The status line of the private conversation: who is typing, the open conversation, or
        /// the hint to pick a contact.
        /// </summary>
        private void UpdateChatStatus()
        {
            if (_txtDmStatus == null) return;
            if (string.IsNullOrEmpty(_activeContactId))
                _txtDmStatus.Text = "Selecione um contato para conversar";
            else
                _txtDmStatus.Text = _peerTyping ? _activeContactName + " está digitando…" : "Conversa privada";
        }

        /// <summary>
        /// Reloads what the selected tab shows: 0 rooms, 1 conversations and 2 push-to-talk
        /// (both from the contact list), 3 profile, 4 settings (devices on the first visit, and
        /// the recording statistics).
        /// </summary>
        private async Task RefreshCurrentTabAsync(int index)
        {
            if (!_api.IsAuthenticated) return;
            try
            {
                switch (index)
                {
                    case 0:
                        await RefreshRoomsAsync();
                        break;
                    case 1:
                    case 2:
                        await LoadContactsAsync(_lastContactQuery ?? "");
                        break;
                    case 3:
                        SyncProfileUI();
                        break;
                    case 4:
                        if (!_devicesLoadedOnce && !_loadingDevices)
                        {
                            _devicesLoadedOnce = true;
                            await RefreshAudioDevicesAsync();
                        }
                        UpdateVaultStats();
                        break;
                }
            }
            catch (Exception ex)
            {
                _txtFooterStatus.Text = "Não foi possível atualizar a aba: " + ex.Message;
            }
        }
    }
}
