/*
 * Lets the user clear their own copy of the active direct-message or room chat, opens the admin
 * and settings dialogs, and updates voice status text and call volume. The two clear paths share
 * one sequence: check that there is a target, read its id into a local, optionally ask for
 * confirmation, call the API, then reload history through a refresh helper that takes the message
 * to announce. Any failure in the API call or the reload is caught and announced at high priority.
 * Voice status setters and volume changes also refresh the call window's controls when one is
 * open.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
namespace QuaroNia
{
    public partial class MainWindow
    {
        async void BtnClearDm_Click(object sender, RoutedEventArgs e)
            => await ClearActiveDmChatAsync();

        /// <summary>
        /// Passing false skips the OK/Cancel prompt and clears right away. Validation, the API call
        /// and the reload run the same either way.
        /// </summary>
        async Task ClearActiveDmChatAsync(bool requireConfirmation = true)
        {
            if (string.IsNullOrEmpty(_activeContactId) || _me == null)
            {
                Announce("Selecione uma conversa primeiro.");
                return;
            }
            // The API call and the reload both use this local copy instead of re-reading
            // _activeContactId after the dialog and the awaits.
            var peerId = _activeContactId;
            var peerName = FriendlyDmName(_activeContactName, peerId);
            // Any result other than OK cancels, including closing the box.
            if (requireConfirmation && System.Windows.MessageBox.Show(
                    $"Limpar a conversa com {peerName}?\n\nSuas mensagens serão apagadas para você. A outra pessoa continuará vendo o histórico dela, a menos que ela também use Limpar conversa.",
                    "Limpar conversa",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            try
            {
                // The history reload runs only if the server clear succeeds. An exception from
                // either step lands in the catch below.
                await _api.ClearDmAsync(peerId);
                await RefreshDmHistoryAfterResetAsync(peerId, "Conversa limpa para você. A outra pessoa continua vendo o histórico dela.");
            }
            catch (Exception ex)
            {
                Announce("Falha ao limpar a conversa: " + ex.Message, highPriority: true);
            }
        }

        async void BtnClearRoom_Click(object sender, RoutedEventArgs e)
            => await ClearActiveRoomChatAsync();

        async Task ClearActiveRoomChatAsync(bool requireConfirmation = true)
        {
            // Only the short name is checked. The display name falls back to it on the next lines
            // when _joinedRoomName is null.
            if (_joinedRoomShortName == null)
            {
                Announce("Entre em uma sala primeiro.");
                return;
            }
            var roomShort = _joinedRoomShortName;
            var roomName = _joinedRoomName ?? roomShort;
            if (requireConfirmation && System.Windows.MessageBox.Show(
                    $"Limpar somente sua visualização do chat da sala {roomName}?\n\nAs mensagens e figurinhas deixam de aparecer para você aqui. Outras pessoas não serão afetadas.",
                    "Limpar chat da sala",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            try
            {
                await _api.ClearRoomChatAsync(roomShort);
                await RefreshRoomHistoryAfterResetAsync(roomShort, "Chat da sala limpo para você. As outras pessoas continuam vendo o histórico delas.");
            }
            catch (Exception ex)
            {
                Announce("Falha ao limpar chat da sala: " + ex.Message, highPriority: true);
            }
        }
        void BtnAdmin_Click(object sender, RoutedEventArgs e) { if (IsAdmin) ShowAdminDialog(); }
        void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The window is given the negation of _socketConnected and is owned by this window, so
            // it stays modal over it.
            var win = new SettingsWindow(!_socketConnected) { Owner = this };
            // Settings apply only when the dialog returned true, Saved is set and NewSettings is
            // non-null. Focus is restored on every outcome.
            var ok = win.ShowDialog() == true && win.Saved && win.NewSettings != null;
            RefocusAfterModal();
            if (ok)
            {
                _audio.CloseDiagnosticsPreview();
                // Not awaited, so the click handler returns while the saved settings are still
                // being processed.
                _ = ProcessSavedSettingsAsync(win.NewSettings!);
            }
        }
        void SetVoiceChrome(string text)
        {
            _txtVoiceChrome.Text = text;
            _callWindow?.RefreshVoiceControls();
        }

        void SetLiveMicChrome(string text)
        {
            _txtLiveMicChrome.Text = text;
            _callWindow?.RefreshVoiceControls();
        }

        void AdjustVoiceVolume(float delta) => AdjustVoiceVolume(delta, null);

        /// <summary>
        /// The new mix is clamped to 0..2 and saved as a whole percent before the connection check.
        /// A change made outside a call therefore still persists, but then AbrirSala runs and no
        /// status text or list item is updated.
        /// </summary>
        void AdjustVoiceVolume(float delta, string? listLabel)
        {
            var previous = _audio.VoiceMix;
            // Example: previous 1.95 plus delta 0.1 gives 2.05, clamped to 2, stored as 200 and
            // spoken as "200 por cento".
            var next = Math.Max(0, Math.Min(2, previous + delta));
            _audio.VoiceMix = next;
            _prefs.VoiceMixPercent = (int)(next * 100);
            AudioPrefsStore.Save(_prefs);
            if (!_voiceConnected) { AbrirSala(); return; }
            SetVoiceChrome($"Volume da chamada, {Math.Round(next * 100)} por cento");
            if (!string.IsNullOrWhiteSpace(listLabel))
                RefreshSelectedVoiceListItem(listLabel!);
        }
    }
}
