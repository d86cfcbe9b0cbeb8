/*
 * Handles the main window's keyboard shortcuts and keeps the private-conversation state current.
 * OnPreviewKey tests shortcuts in priority order: the Ctrl+R recording toggle, Alt+H help, and
 * then, only while the main view is visible, tab, call, room, effect, Esc and push-to-talk keys.
 * OnPreviewKeyUp shares the _pttLiveKeyHeld and _pttLiveToggleMode flags with it, so releasing a
 * held push-to-talk key ends the transmission. Typing notices are throttled. RefreshDmStateAsync
 * reads the conversation state, updates receipts, the typing status and the pinned bar, reloads
 * history when the revision changes, and polls again while the peer is typing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void handler, so WPF reads e.Handled when the method reaches its first await.
        /// Every branch therefore sets Handled before awaiting anything.
        /// </summary>
        private async void OnPreviewKey(object sender, KeyEventArgs e)
        {
            // Skips events that another handler has already consumed.
            if (e.Handled) return;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Normalizing here lets Alt+H, Alt+R and the others compare against plain letter keys.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Ctrl+R na aba de conversa privada liga/desliga a gravação para o
            // contato ativo, mesmo com foco no campo de texto.
            if (Keyboard.Modifiers == ModifierKeys.Control && key == Key.R
                && _mainView.IsVisible && _tabs.SelectedIndex == 1
                && !string.IsNullOrEmpty(_activeContactId))
            {
                e.Handled = true;
                // Auto-repeat is still marked handled, so it never reaches the text box, but
                // holding Ctrl+R toggles recording only once.
                if (!e.IsRepeat) await ToggleRecordingAsync("dm", _activeContactId);
                return;
            }

            // Alt+H funciona em qualquer aba, inclusive em login/espera de código.
            if (Keyboard.Modifiers == ModifierKeys.Alt && key == Key.H)
            {
                e.Handled = true;
                ShowHelpDialog();
                return;
            }

            // Atalhos da tela principal (Alt+número troca de aba).
            if (_mainView.Visibility == Visibility.Visible)
            {
                // Plain Tab or Shift+Tab only. If HandleCustomTab returns false, the key falls
                // through and WPF moves focus as usual.
                if (key == Key.Tab && (Keyboard.Modifiers == ModifierKeys.None || Keyboard.Modifiers == ModifierKeys.Shift))
                {
                    if (HandleCustomTab(Keyboard.Modifiers == ModifierKeys.Shift))
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // Alt+1 to Alt+5 map to tab indices 0 to 4. For example, Alt+3 selects index 2,
                // the tab the push-to-talk check below expects.
                if (Keyboard.Modifiers == ModifierKeys.Alt)
                {
                    if (key == Key.D1 || key == Key.NumPad1) { e.Handled = true; _tabs.SelectedIndex = 0; return; }
                    if (key == Key.D2 || key == Key.NumPad2) { e.Handled = true; _tabs.SelectedIndex = 1; return; }
                    if (key == Key.D3 || key == Key.NumPad3) { e.Handled = true; _tabs.SelectedIndex = 2; return; }
                    if (key == Key.D4 || key == Key.NumPad4) { e.Handled = true; _tabs.SelectedIndex = 3; return; }
                    if (key == Key.D5 || key == Key.NumPad5) { e.Handled = true; _tabs.SelectedIndex = 4; return; }
                    if (key == Key.R) { e.Handled = true; await RepeatLastAudioAsync(); return; }
                    if (key == Key.A) { e.Handled = true; await AnswerOrJumpToCallAsync(); return; }
                    if (key == Key.D) { e.Handled = true; await DeclineOrEndCallAsync(); return; }
                }

                // Shift+F10/Apps na árvore de salas abre o menu de opções da sala.
                bool appsKey = key == Key.Apps || (key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift);
                // When focus is outside the rooms tree, the Apps key is not consumed and keeps its
                // normal behaviour.
                if (appsKey && _roomsTree != null && _roomsTree.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    if (!e.IsRepeat) OpenRoomOptionsMenu();
                    return;
                }

                // Eco de digitação: com o foco num campo de texto, a própria
                // caixa de texto já lê cada caractere pela UIA; aqui só falamos
                // o espaço, se ativado nas preferências.
                if (Keyboard.Modifiers == ModifierKeys.None && key == Key.Space && _prefs.SpeakSpaceInText && IsTextInputFocused())
                    SpeakEcho("espaço");

                // R sem modificadores, fora de campo de texto e de menus: sai da
                // sala atual.
                if (Keyboard.Modifiers == ModifierKeys.None && key == Key.R && !e.IsRepeat
                    && !IsTextInputFocused()
                    && !(Keyboard.FocusedElement is MenuItem) && !(Keyboard.FocusedElement is ComboBoxItem))
                {
                    e.Handled = true;
                    await LeaveCurrentRoomAsync();
                    return;
                }

                // The modifier test is an equality check, so Ctrl+Shift combinations skip this
                // block and reach the push-to-talk check below.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    if (key == Key.M) { e.Handled = true; await ToggleLiveMicAsync(); return; }

                    // Demais atalhos com Ctrl: efeitos.
                    if (key == Key.Space) HandleEffectShortcut(sender, e);
                    else EffectHotkey_KeyDown(sender, e);
                    // Returns only when one of the effect handlers consumed the key. Otherwise the
                    // Esc and push-to-talk checks still run.
                    if (e.Handled) return;
                }

                // Esc: solta o PTT ativo ou aguardando; senão cancela a gravação
                // em andamento, sem enviar.
                if (key == Key.Escape)
                {
                    // Releasing push-to-talk takes priority over cancelling a recording. If
                    // neither applies, Esc is left unhandled.
                    if (_pttLiveActive || _pttWaitingFloor)
                    {
                        e.Handled = true;
                        await ReleasePttLiveAsync("Tecla Esc");
                        return;
                    }
                    if (_isRecording || _recordStarting)
                    {
                        e.Handled = true;
                        await CancelRecordingAsync();
                        return;
                    }
                }

                // F9 ou Ctrl+Shift+Espaço: PTT com o contato escolhido na aba
                // Push to Talk.
                bool recKey = (Keyboard.Modifiers == ModifierKeys.None && key == Key.F9)
                    || (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.Space);
                // The key is consumed even on repeats and while push-to-talk is already live, so
                // holding F9 triggers nothing else.
                if (recKey)
                {
                    e.Handled = true;

                    if (!e.IsRepeat && !_pttLiveActive && !_pttWaitingFloor)
                    {
                        // _pttLiveKeyHeld is set before the acquire call, so a key-up that arrives
                        // while the floor is still being requested can release it.
                        if (_tabs.SelectedIndex == 2 && !string.IsNullOrEmpty(_pttContactId))
                        {
                            _pttLiveKeyHeld = true;
                            await AcquirePttLiveAsync("dm", _pttContactId, toggleMode: false);
                        }
                        else
                        {
                            // The hint depends on the tab: on index 2 a contact is missing, while
                            // from any other tab the user is sent to Alt+3.
                            Announce(_tabs.SelectedIndex == 2
                                ? "Escolha um contato na lista do Push to Talk primeiro."
                                : "O PTT fica na aba Push to Talk. Vá para ela com Alt mais 3 e escolha um contato.");
                        }
                    }
                }
            }
        }

        private async void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Same Key.System normalization as the key-down handler.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Shift+F10/Apps sobre a árvore de salas ou com o menu dela aberto:
            // a tecla é consumida aqui.
            if ((key == Key.Apps || (key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
                && _roomsTree != null && (_roomsTree.IsKeyboardFocusWithin || (_roomsTree.ContextMenu != null && _roomsTree.ContextMenu.IsOpen)))
            {
                // The key-up is consumed as well, including while the tree's context menu is open,
                // so the release does not act on the menu or the tree.
                e.Handled = true;
                return;
            }

            // PTT estilo TeamSpeak: soltar qualquer tecla do atalho encerra o aperto.
            if (_pttLiveKeyHeld && !_pttLiveToggleMode
                && (key == Key.F9 || key == Key.Space || key == Key.LeftCtrl || key == Key.RightCtrl
                    || key == Key.LeftShift || key == Key.RightShift))
            {
                // Releasing any single key of the combo ends the press, for example letting go of
                // only Ctrl in Ctrl+Shift+Space. The flag is cleared first, so later key-ups of
                // the remaining keys do not release twice.
                _pttLiveKeyHeld = false;
                if (_pttLiveActive || _pttWaitingFloor)
                    await ReleasePttLiveAsync("Tecla PTT solta");
            }
        }

        // Avisa o contato que estamos digitando, no máximo a cada 4 segundos.
        private async void OnDmInputTextChanged(object sender, TextChangedEventArgs e)
        {
            // Nothing is sent while a saved draft is being restored, when no contact is active, or
            // when the box is blank.
            if (_restoringDmDraft || string.IsNullOrEmpty(_activeContactId) || string.IsNullOrWhiteSpace(_txtDmInput.Text))
                return;
            // Throttle example: a notice sent at 0 s causes changes at 2 s to be skipped, and the
            // next change at 4.1 s sends again.
            if ((DateTime.UtcNow - _lastTypingSent).TotalSeconds < 4)
                return;
            // The timestamp is updated before the call, so a failed send still starts a new
            // 4-second window.
            _lastTypingSent = DateTime.UtcNow;
            try
            {
                // A failure here only loses a typing notice, and the exception is swallowed.
                await _api.SendTypingAsync(_activeContactId);
            }
            catch { }
        }

        // Estado da conversa privada: confirmações de leitura/entrega,
        // "digitando", mensagem fixada e revisão do histórico.
        private async Task RefreshDmStateAsync()
        {
            if (string.IsNullOrEmpty(_activeContactId)) return;
            try
            {
                // The id is captured before the await. If the user switches conversation
                // meanwhile, the next check drops the stale result.
                var contactId = _activeContactId;
                var state = await _api.GetConversationStateAsync(contactId);
                if (state == null || contactId != _activeContactId) return;

                // Both ids are stored every time, but own message statuses are redrawn only when
                // either one actually changed.
                bool receiptsChanged = state.peer_last_read_id != _peerReadId
                                       || state.peer_last_delivered_id != _peerDeliveredId;
                _peerReadId = state.peer_last_read_id;
                _peerDeliveredId = state.peer_last_delivered_id;
                if (receiptsChanged) RefreshOwnStatuses();

                // The status text and the announcement change only when typing flips, so repeated
                // polls do not announce again.
                if (state.typing != _peerTyping)
                {
                    _peerTyping = state.typing;
                    _txtDmStatus.Text = state.typing ? _activeContactName + " está digitando…" : "Conversa privada";
                    if (state.typing) Announce(_activeContactName + " está digitando.", false);
                }

                // While the peer is typing, a one-shot 7-second timer calls this method again.
                // Each poll that still sees typing schedules the next one, and polling stops once
                // typing turns false.
                if (state.typing)
                {
                    var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
                    t.Tick += async (_, __) =>
                    {
                        t.Stop();
                        await RefreshDmStateAsync();
                    };
                    t.Start();
                }

                _pinned = state.pinned;
                // The pinned bar is the StackPanel kept in _txtPinned.Tag. Without it, only
                // _pinned is updated.
                var pinnedBar = _txtPinned != null ? _txtPinned.Tag as StackPanel : null;
                if (pinnedBar != null)
                {
                    pinnedBar.Visibility = _pinned == null ? Visibility.Collapsed : Visibility.Visible;
                    // Shows the file name for file messages, otherwise the text, cut by Short to
                    // 120 characters.
                    if (_pinned != null)
                        _txtPinned.Text = "Mensagem fixada: " + ResolveUserName(_pinned.sender_id) + ": "
                            + Short(_pinned.file != null ? "Arquivo " + _pinned.file.name : _pinned.text, 120);
                }

                // A negative _dmRevision skips the reload, and the assignment at the end then
                // records the current revision.
                if (_dmRevision >= 0 && state.revision != _dmRevision)
                {
                    int seen = _dmRevision;
                    _dmRevision = state.revision;
                    // A reload that fails puts the old revision back, so the next state read
                    // reloads again.
                    try { await ReloadDmInPlaceAsync(); }
                    catch { if (contactId == _activeContactId) _dmRevision = seen; throw; }
                    // Marks the conversation read only after the reload succeeds.
                    await MarkDmReadIfVisibleAsync();
                }
                // Reached only without an exception. A failed reload rethrows to the outer catch
                // and skips this line, so the restored old revision stays.
                _dmRevision = state.revision;
            }
            catch { }
        }
    }
}
