/*
 * Builds a custom Tab order for the main view, keeps the room header, member list and voice and
 * recording buttons in step with the current state, and moves room text, voice notes and picked
 * audio from local feed entries to the server. Most paths meet in _roomFeed, the observable list
 * the room view shows. New items are added there before they are uploaded and are later re-keyed
 * or replaced by what the server returns. Room polling keeps a message sequence baseline so that
 * each poll only queues messages newer than the last one taken. Exporting audio depends on an
 * order of calls: the export menu records its entry in _activeMenuEntry, and the save handler
 * reads it when the user clicks an item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Puts keyboard focus on a room tree item when there is one, so arrow keys start from a
        /// real node rather than from the empty tree. It returns false at once when the tree does
        /// not exist. Otherwise the result is whatever Focus returned on the item or on the tree.
        /// </summary>
        private bool FocusRoomsTreeItem()
        {
            if (_roomsTree == null)
            {
                return false;
            }

            // CurrentTreeFocusTarget chooses the item; when it gives none, only the tree control
            // itself can take focus.
            TreeViewItem target = CurrentTreeFocusTarget();
            if (target == null)
            {
                return _roomsTree.Focus();
            }

            // The item is selected before it is focused so that the highlighted node and the
            // focused node are the same one.
            target.IsSelected = true;
            if (target.Focus())
            {
                return true;
            }

            // An item can refuse focus, for example when it is collapsed away or not yet laid out.
            // The tree itself is tried as the last resort.
            return _roomsTree.Focus();
        }

        /// <summary>
        /// Reports whether node is container or one of its descendants by walking up the parents
        /// until container or the root is reached. A null node gives false.
        /// </summary>
        private static bool IsInside(DependencyObject node, DependencyObject container)
        {
            while (node != null)
            {
                if (node == container)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent throws for objects that are neither Visual nor
                // Visual3D, so those objects go straight to the logical tree.
                DependencyObject parent = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : null;
                if (parent == null)
                {
                    // The logical parent covers nodes that have no visual parent, such as content
                    // inside a popup or a root element, so the walk can still reach container.
                    parent = LogicalTreeHelper.GetParent(node);
                }
                node = parent;
            }
            return false;
        }

        /// <summary>
        /// Lists, trees and combo boxes count as one Tab stop. CollectOrderedStops adds the control
        /// itself and does not search its items, so moving among the items is left to the control.
        /// </summary>
        private static bool IsSingleStopContainer(DependencyObject node)
        {
            return node is TreeView || node is ListBox || node is ComboBox;
        }

        /// <summary>
        /// Appends Tab stops to stops in visual-tree order, depth first, so the list follows the
        /// on-screen reading order of the template. The list starts empty in the caller, and this
        /// method only ever adds to it.
        /// </summary>
        private static void CollectOrderedStops(DependencyObject node, List<UIElement> stops)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
                UIElement element = child as UIElement;
                // A hidden or disabled element is skipped together with its whole subtree.
                // Children that are not UIElements are not filtered here, and they are still
                // searched below.
                if (element != null && (!element.IsVisible || !element.IsEnabled))
                {
                    continue;
                }

                // For tabs, only the selected tab's header is a stop. Its page content is hosted
                // by the TabControl's content area and not under the TabItem, so the page is
                // reached through the normal walk and nothing is lost by skipping the TabItem's
                // own subtree.
                TabItem tab = child as TabItem;
                if (tab != null)
                {
                    if (tab.IsSelected && tab.Focusable)
                    {
                        stops.Add(tab);
                    }
                    continue;
                }

                // Single-stop containers are added whole and never searched, even when they are
                // not focusable themselves. FocusStop later moves focus into one of their items.
                if (element != null && IsSingleStopContainer(child))
                {
                    stops.Add(element);
                    continue;
                }

                // A stop must be focusable and marked as a Tab stop. Scroll viewers are left out
                // as stops but are still searched for the controls they wrap.
                bool declaredStop = element != null &&
                    element.Focusable &&
                    KeyboardNavigation.GetIsTabStop(element) &&
                    !(child is ScrollViewer);

                // The stop is added before its own children are searched. A container therefore
                // always comes earlier in the list than the stops nested in it, and
                // HandleCustomTab relies on that order.
                if (declaredStop)
                {
                    stops.Add(element);
                }

                // Text inputs, buttons and sliders are leaf stops; other stops are searched for nested ones.
                if (!declaredStop ||
                    !(child is System.Windows.Controls.Primitives.TextBoxBase ||
                    child is PasswordBox ||
                    child is System.Windows.Controls.Primitives.ButtonBase ||
                    child is Slider))
                {
                    // Stops that are not leaf controls, such as a focusable panel or a user
                    // control, are searched as well, so stops nested inside them follow them in
                    // the list.
                    CollectOrderedStops(child, stops);
                }
            }
        }

        /// <summary>
        /// Moves focus onto one stop and returns whether it took focus. For lists and trees, focus
        /// goes to an item so that arrow keys and screen readers start at the selection.
        /// </summary>
        private bool FocusStop(UIElement stop)
        {
            // The room tree has its own rule for choosing a node, so it is handled by
            // FocusRoomsTreeItem.
            if (stop == _roomsTree)
            {
                return FocusRoomsTreeItem();
            }

            ItemsControl itemsControl = stop as ItemsControl;
            if (itemsControl != null && (stop is ListBox || stop is TreeView))
            {
                ListBox list = stop as ListBox;
                if (list != null && list.Items.Count > 0)
                {
                    // The selected row is used, or the first row when nothing is selected. For
                    // example, SelectedIndex -1 with 5 items focuses item 0.
                    int index = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
                    // With virtualization, a row's container may not exist until the row has been
                    // scrolled into view and laid out. Without these two calls ContainerFromIndex
                    // can return null and the list would fall back to focusing itself.
                    list.ScrollIntoView(list.Items[index]);
                    list.UpdateLayout();
                    ListBoxItem item = list.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                    if (item != null && item.Focus())
                    {
                        return true;
                    }
                }

                TreeView tree = stop as TreeView;
                if (tree != null)
                {
                    // SelectedItem is the data item, so this cast only works when the tree holds
                    // TreeViewItems directly. In a data-bound tree it gives null, and the code
                    // falls through to focusing the tree.
                    TreeViewItem item = tree.SelectedItem as TreeViewItem;
                    if (item == null && tree.Items.Count > 0)
                    {
                        item = tree.Items[0] as TreeViewItem;
                    }
                    if (item != null && item.Focus())
                    {
                        return true;
                    }
                }
            }

            // When neither an item nor the room tree path worked, or the stop is an ordinary
            // control, the element itself is focused.
            return stop.Focus();
        }

        /// <summary>
        /// Replaces default Tab movement inside the main view. It returns true only when some stop
        /// accepted focus. It returns false when the view is hidden, focus is outside the view, no
        /// stops are found, or every stop refused focus, which leaves the key to normal handling.
        /// </summary>
        private bool HandleCustomTab(bool backward)
        {
            if (_mainView == null || _mainView.Visibility != Visibility.Visible)
            {
                return false;
            }

            // Focus must already be inside the main view. Tab presses from dialogs or other
            // regions are not handled here.
            DependencyObject focus = Keyboard.FocusedElement as DependencyObject;
            if (focus == null || !IsInside(focus, _mainView))
            {
                return false;
            }

            List<UIElement> stops = new List<UIElement>();
            // The stop list is rebuilt on every key press, so stops that have appeared, been
            // hidden or been disabled since the last press are taken into account.
            CollectOrderedStops(_mainView, stops);
            if (stops.Count == 0)
            {
                return false;
            }

            int current = -1;
            // The scan runs from the end because nested stops follow their containers. The first
            // match from the back is therefore the innermost stop that holds focus, not the outer
            // container that also contains it.
            for (int i = stops.Count - 1; i >= 0; i--)
            {
                if (stops[i] == focus || IsInside(focus, stops[i]))
                {
                    current = i;
                    break;
                }
            }

            // Each stop is tried at most once, in order, so stops that refuse focus are stepped
            // over. When the current stop is known, the final attempt comes back to it: current
            // plus Count wraps to current.
            for (int attempt = 1; attempt <= stops.Count; attempt++)
            {
                int next;
                if (current < 0)
                {
                    // When focus is in the view but inside no stop, forward starts at the first
                    // stop and backward starts at the last. For example, with 4 stops the first
                    // backward attempt is index 3.
                    next = backward ? stops.Count - attempt : attempt - 1;
                }
                else
                {
                    // C#'s % keeps the sign of the left side, so a backward step from index 0
                    // gives -1. The next line adds Count to wrap it: with 5 stops, (0 - 1) % 5 =
                    // -1, plus 5 gives 4.
                    next = (current + (backward ? -attempt : attempt)) % stops.Count;
                    if (next < 0)
                    {
                        next += stops.Count;
                    }
                }

                if (FocusStop(stops[next]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Merges the room's stored participant list with the live voice participants into display
        /// names. uniqueIds receives the matching ids in the same order. The first time an id is
        /// seen fixes its position, and a later live entry for the same id only changes its label.
        /// </summary>
        private List<string> ReconcileRoomMembers(RoomDto r, bool isActiveVoiceRoom, out List<string> uniqueIds)
        {
            // Ids are compared without regard to case, so "U1" and "u1" count as one member.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> ids = new List<string>();

            if (r != null && r.participants != null)
            {
                for (int i = 0; i < r.participants.Count; i++)
                {
                    // A null name becomes empty after trimming and is skipped, along with blank
                    // names.
                    string p = (r.participants[i] ?? "").Trim();
                    if (string.IsNullOrEmpty(p)) continue;
                    // The id at the same index is used when it is present and not blank. Otherwise
                    // the id is built from the lowercased name, so two unnamed-id entries called
                    // "Ana" and "ana" merge into one.
                    string id = r.participant_ids != null && i < r.participant_ids.Count && !string.IsNullOrWhiteSpace(r.participant_ids[i])
                        ? r.participant_ids[i].Trim()
                        : "name:" + p.ToLowerInvariant();
                    // For the stored list, the first entry with an id wins, and later duplicates
                    // of that id are dropped.
                    if (!map.ContainsKey(id))
                    {
                        map[id] = p;
                        ids.Add(id);
                    }
                }
            }

            // Live participants are merged only when the caller says this room is the active voice
            // room.
            if (isActiveVoiceRoom && _participants != null && _participants.Count > 0)
            {
                for (int j = 0; j < _participants.Count; j++)
                {
                    var p = _participants[j];
                    if (p == null) continue;
                    // A blank name falls back to the participant's id, and a missing id falls back
                    // to "Usuário".
                    string name = !string.IsNullOrWhiteSpace(p.name) ? p.name.Trim() : (p.id ?? "Usuário");
                    string id = !string.IsNullOrWhiteSpace(p.id) ? p.id.Trim() : "name:" + name.ToLowerInvariant();
                    string display = name + (p.speaking ? " (Falando)" : "");

                    // A new live member is added at the end. A known one keeps its place but takes
                    // the live label. For example, stored ["Ana","Bo"] with ids ["u1",""] and a
                    // speaking live "u1" named "Ana" gives ids [u1, name:bo] and labels ["Ana
                    // (Falando)","Bo"].
                    if (!map.ContainsKey(id))
                    {
                        map[id] = display;
                        ids.Add(id);
                    }
                    else
                    {
                        map[id] = display;
                    }
                }
            }

            // The ids come out in first-seen order, and every label is looked up by its id, so the
            // two lists always line up.
            uniqueIds = new List<string>();
            List<string> displayItems = new List<string>();
            for (int k = 0; k < ids.Count; k++)
            {
                string id = ids[k];
                uniqueIds.Add(id);
                displayItems.Add(map[id]);
            }

            return displayItems;
        }

        /// <summary>
        /// Shows a modal confirmation for deleting a room. A null room shows nothing.
        /// </summary>
        private void ShowDeleteRoomDialog(RoomDto room)
        {
            if (room == null) return;

            var dlg = CreateStyledDialog("Excluir Sala?", 460, 220);

            var stack = new StackPanel { Margin = new Thickness(16) };
            var txtQuestion = new TextBlock
            {
                Text = $"Tem certeza que deseja excluir permanentemente a sala \"{room.title}\"?",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            };

            var actionPanel = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            // Cancel has IsCancel set, so Esc closes the dialog with DialogResult false, just like
            // a click on this button.
            var btnNo = MakeButton("Cancelar (Esc)", "default", (s, e2) => { dlg.DialogResult = false; dlg.Close(); });
            btnNo.IsCancel = true;
            btnNo.Margin = new Thickness(0, 0, 8, 0);

            var btnDelete = MakeButton("Sim, Excluir Sala", "danger", (s, e2) => { dlg.DialogResult = true; dlg.Close(); });

            actionPanel.Children.Add(btnNo);
            actionPanel.Children.Add(btnDelete);

            stack.Children.Add(txtQuestion);
            stack.Children.Add(actionPanel);

            // Cycle keeps Tab moving between the two buttons inside the dialog instead of leaving
            // the stack.
            KeyboardNavigation.SetTabNavigation(stack, KeyboardNavigationMode.Cycle);
            dlg.Content = stack;
            // Styling runs after all children are in place so the recursive pass reaches them. The
            // base size is 14 scaled by the FontScale percentage; for example, 125 gives 17.5.
            ApplyStyleRecursive(stack, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));

            // Cancel gets initial focus once the dialog is loaded, so pressing Enter straight away
            // cancels instead of deleting.
            dlg.Loaded += (s, e2) => btnNo.Focus();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Fills the room title, the status line, the header label and the sound-effect hint from
        /// the active room and the voice state.
        /// </summary>
        private void UpdateActiveRoomHeader()
        {
            // When no room is active, the placeholder texts are shown and the method returns
            // before the codec badge is refreshed.
            if (string.IsNullOrEmpty(_activeRoomId))
            {
                _txtActiveRoomTitle.Text = "Nenhuma sala selecionada";
                _txtActiveRoomMeta.Text = "Crie uma sala com o botão Criar Sala ou escolha uma na Árvore de Salas.";
                _txtHeaderRoom.Text = "Nenhuma sala selecionada";
                if (_txtSoundTarget != null)
                {
                    _txtSoundTarget.Text = "Entre numa sala ou chamada para tocar efeitos. Ctrl+1 a Ctrl+9 tocam. Ctrl+0 pausa o efeito atual. Duas vezes rapidamente param o efeito.";
                }
                return;
            }

            _txtActiveRoomTitle.Text = _activeRoomTitle;
            // The count starts as the number of live participants. It is replaced by the
            // reconciled count when the active room is found in _rooms.
            int memberSum = _participants.Count;
            for (int i = 0; i < _rooms.Count; i++)
            {
                if (_rooms[i].id == _activeRoomId)
                {
                    List<string> idCheck;
                    // Live participants are merged only when voice is connected and the active
                    // room is the joined room. In any other case only the stored participants are
                    // counted.
                    memberSum = ReconcileRoomMembers(_rooms[i], _voiceConnected && _rooms[i].id == _joinedRoomId, out idCheck).Count;
                    break;
                }
            }
            string status = _voiceConnected
                ? $"Voz conectada • {memberSum} {(memberSum == 1 ? "usuário conectado" : "usuários conectados")}"
                : "Voz ao vivo desconectada • Entre na sala para conversar";

            _txtActiveRoomMeta.Text = status;
            _txtHeaderRoom.Text = $"Sala: {_activeRoomTitle} • {(_voiceConnected ? "Voz Conectada" : "Somente Texto/Gravações")}";
            if (_txtSoundTarget != null)
            {
                _txtSoundTarget.Text = $"Ctrl+1 a Ctrl+9 tocam o efeito na sala {_activeRoomTitle}, mesmo com o microfone desativado. Ctrl+0 pausa o efeito atual. Duas vezes rapidamente param o efeito.";
            }
            UpdateCodecBadge();
        }

        private void UpdateCodecBadge()
        {
            if (_txtCodecBadge != null)
            {
                // Bitrate is held in bits per second and shown in kbps with integer division. For
                // example, 32000 shows 32 and 24500 shows 24.
                _txtCodecBadge.Text = $"Opus • {(_prefs.Bitrate / 1000)} kbps";
            }
        }

        /// <summary>
        /// Sets the voice connect button and the microphone button to match _voiceConnected and
        /// _liveMicOn, then reapplies the theme.
        /// </summary>
        private void UpdateVoiceButtons()
        {
            _btnConnectVoice.Content = _voiceConnected ? "Desconectar Voz ao Vivo" : "Conectar Voz ao Vivo (LiveKit)";
            _btnConnectVoice.Visibility = Visibility.Collapsed;
            // Tag holds a style name of the same kind MakeButton takes ("danger", "success",
            // "default"). The theme pass at the end runs after the tags change.
            _btnConnectVoice.Tag = _voiceConnected ? "danger" : "success";
            // The microphone button can only be used while voice is connected. Its label still
            // follows _liveMicOn either way.
            _btnLiveMic.IsEnabled = _voiceConnected;
            _btnLiveMic.Content = _liveMicOn ? "Desativar microfone (Ctrl+M)" : "Ativar microfone (Ctrl+M)";
            _btnLiveMic.Tag = _liveMicOn ? "danger" : "default";
            // The accessible name states the current microphone state and the shortcut, so screen
            // readers do not just read the visible label.
            AutomationProperties.SetName(_btnLiveMic,
                _liveMicOn
                    ? "Microfone ativado (Ctrl mais M para desativar)"
                    : "Microfone desativado (Ctrl mais M para ativar)");
            ApplyThemeAndTypography();
        }

        /// <summary>
        /// Sets the room and private-conversation record buttons and their cancel buttons from
        /// _isRecording and _recordingScope. Each control is null-checked, so this can run before
        /// the controls are built.
        /// </summary>
        private void UpdateModeButtons()
        {
            var palette = ThemePalette.ForName(_prefs.Theme);

            if (_btnRoomRecordVoice != null)
            {
                // Only the "room" scope counts here. A private recording in progress leaves the
                // room buttons idle.
                bool recordingRoom = _isRecording && _recordingScope == "room";
                _btnRoomRecordVoice.Content = recordingRoom ? "Parar e enviar mensagem de voz" : "Gravar mensagem de voz";
                _btnRoomRecordVoice.Background = recordingRoom ? palette.Danger : palette.SurfaceAltBg;
                _btnRoomRecordVoice.Foreground = recordingRoom ? palette.DangerText : palette.TextMain;
            }

            if (_btnRoomCancelRecord != null)
            {
                _btnRoomCancelRecord.Visibility = (_isRecording && _recordingScope == "room") ? Visibility.Visible : Visibility.Collapsed;
            }

            if (_btnDmRecord != null)
            {
                bool recordingDm = _isRecording && _recordingScope == "dm";
                string dmAction = recordingDm ? "Parar e enviar mensagem de voz (Ctrl+R)" : "Gravar mensagem de voz (Ctrl+R)";
                _btnDmRecord.Content = recordingDm ? "\uE71A" : "\uE720"; // Stop vs Microphone icons
                _btnDmRecord.ToolTip = dmAction;
                AutomationProperties.SetName(_btnDmRecord, dmAction);
                _btnDmRecord.Background = recordingDm ? palette.Danger : palette.Success;
                _btnDmRecord.Foreground = recordingDm ? palette.DangerText : palette.SuccessText;
                // The composer action is refreshed after the record button changes, since the
                // record button is part of the private composer.
                UpdateDmComposerAction();
            }

            if (_btnDmCancelRecord != null)
            {
                _btnDmCancelRecord.Visibility = (_isRecording && _recordingScope == "dm") ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Ends a recording on the UI: it clears both recording flags, stops the timer, resets the
        /// timer and level display, and then redraws the mode buttons from the cleared state.
        /// </summary>
        private void FinishRecordingState()
        {
            _isRecording = false;
            _recordStopping = false;
            _recTimer.Stop();
            _txtRecTimer.Text = "00:00";
            _barMicLevel.Value = 0;
            _txtMicLevel.Text = "Nível de Voz: Aguardando microfone";
            UpdateModeButtons();
        }

        /// <summary>
        /// Fetches a generated test tone from the server, converts it for the cache, stores and
        /// plays it locally, and posts a local test line in the room feed. Any failure is announced
        /// and also shown in a warning dialog.
        /// </summary>
        private async Task GenerateTestAudioAsync(string scope, string targetId)
        {
            Announce("Gerando áudio de teste a 990 Hertz e tocando...", false);
            try
            {
                // A duration of zero or less falls back to two seconds. For example, 5 becomes
                // "5s".
                string duration = _prefs.TestDuration > 0 ? _prefs.TestDuration + "s" : "2s";
                string url = Api.BuildTestAudioUrl(_audio.Api.BaseUrl, _prefs.TestCodec, _prefs.TestFrequency, duration, 32000);

                var data = await _audio.Http.GetByteArrayAsync(url);
                var transcodeArgs = await AudioCodecTranscodeClient.TranscodeBytesForCacheAsync(
                    _audio.Http,
                    _audio.Api.BaseUrl,
                    data,
                    _prefs.TestCodec,
                    $"Teste {_prefs.TestCodec.ToUpperInvariant()}");

                string cachePath = _audio.CacheRecordingBytes(transcodeArgs);
                // The cached test file is only needed for this playback, so its removal is
                // scheduled right away.
                _audio.ScheduleCacheDeletion(cachePath, 12000);

                await _audio.PlayRecordingLocallyAsync(transcodeArgs);

                AddRoomTextEntry(new RoomMessageDto
                {
                    id = -(Guid.NewGuid().GetHashCode() & int.MaxValue),
                    sender_id = _me?.id ?? "local",
                    sender_name = "Agente de Testes",
                    text = $"[TESTE] Áudio {_prefs.TestCodec.ToUpperInvariant()} gerado localmente a 990 Hertz.",
                    created_at = DateTime.UtcNow.ToString("o")
                }, false);
            }
            catch (Exception ex)
            {
                Announce("Erro ao gerar e tocar áudio: " + ex.Message, true);
                MessageBox.Show(this,
                    $"Não foi possível gerar o áudio de teste.\n\nDetalhe técnico: {ex.Message}",
                    "Erro de áudio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handles a finished voice note: a room note gets an immediate local feed entry, a copy
        /// may be saved to the output folder, and the note is then uploaded. Upload errors are
        /// turned into announcements and room system events instead of being thrown.
        /// </summary>
        private async Task HandleRecordedNoteAsync(RecordedNoteArgs args)
        {
            // Must run first, because it fills in the scope, target and cache file that the rest
            // of the method reads.
            PrepareRecordedNote(args);
            string scope = args.Scope;
            string targetId = args.TargetId;
            string cachePath = args.FilePath;

            // A local copy needs both the preference and a non-blank folder.
            bool localCopy = _prefs.SaveLocalOutput && !string.IsNullOrWhiteSpace(_prefs.FileOutputFolder);

            // When no local copy is kept, the cache file is scheduled for deletion. When a copy is
            // kept, the cache file is left in place here.
            if (!localCopy)
            {
                _audio.ScheduleCacheDeletion(cachePath, 30000);
            }

            long size = new FileInfo(cachePath).Length;

            if (scope == "room")
            {
                // The local entry holds the note in Tag. Once the upload succeeds,
                // UploadRecordingFireAndForgetAsync finds the entry by that reference and gives it
                // the server recording's key.
                FeedEntry entry = new FeedEntry
                {
                    Key = "local-rec-" + Guid.NewGuid().ToString("N"),
                    IsAudio = true,
                    Scope = "room",
                    RemoteId = 0,
                    SenderName = "Você",
                    TimeText = ShortTime(DateTime.Now.ToString("o")),
                    Author = $"Você • {ShortTime(DateTime.Now.ToString("o"))}",
                    Text = $"Mensagem de voz ({args.MediaType.ToUpperInvariant()}) - Pressione Enter para reproduzir localmente",
                    Codec = args.MediaType,
                    CacheFile = cachePath,
                    SizeBytes = size,
                    Tag = args
                };
                _roomFeed.Add(entry);
                _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";
            }
            else if (scope == "dm")
            {
                Announce("Criando gravação de voz...", false);
            }

            if (localCopy)
            {
                try
                {
                    // The folder is named after the room title, or after the open contact's
                    // display name, falling back to "Chat".
                    string datePart = scope == "room" ? _activeRoomTitle : (_contacts.FirstOrDefault(c => c.id == _activeContactId)?.display_name ?? "Chat");
                    string safeDate = ToSafePathComponent(datePart);
                    string dayFolder = Path.Combine(_prefs.FileOutputFolder, safeDate);
                    // The file name comes from the local time. For example, 14:03:27 with media
                    // type webm gives rec_140327.webm, so two notes saved in the same second share
                    // a name.
                    string fileName = $"rec_{DateTime.Now:HHmmss}.{args.MediaType}";
                    string destFile = Path.Combine(dayFolder, fileName);
                    // Creates the folder when it is missing. The result is not checked; a folder
                    // that cannot be written makes the save below throw instead.
                    TryFileTransferAccess(dayFolder, true);
                    await _audio.SaveRecordingToFileAsync(cachePath, destFile);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // Six attempts are allowed, with growing delays between them. When they all fail
                // on a retryable error, one more try is scheduled before the error reaches the
                // catch below.
                await UploadRecordingFireAndForgetAsync(scope, targetId, args, 6);
            }
            catch (Exception ex)
            {
                // A missing destination is recognised only by "404" or "Not Found" in the message
                // text.
                if (ex.Message.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Announce("Falha no envio de voz: o servidor não encontrou o destino. Verifique se você ainda faz parte da sala ou da conversa direta.", false);
                    AddSystemRoomEvent("Falha no envio de voz: destino não encontrado ou você foi removido.");
                }
                else
                {
                    int retrySeconds = 8;
                    // The wait is read from the error text when it contains retry_after_seconds
                    // followed by digits. For example, "retry_after_seconds": 15 gives 15. A
                    // number too large for int makes TryParse leave 0.
                    var retryMatch = System.Text.RegularExpressions.Regex.Match(ex.Message, @"(?i)retry_after_seconds[^0-9]*(\d+)");
                    if (retryMatch.Success) int.TryParse(retryMatch.Groups[1].Value, out retrySeconds);
                    Announce($"Upload pendente: o servidor pediu para tentar novamente em {retrySeconds} segundos. A gravação local segue disponível.", false);
                    AddSystemRoomEvent($"Upload pendente: tentaremos publicar novamente em {retrySeconds}s.");
                }
            }
        }

        /// <summary>
        /// Sends the room input text and any picked audio. The inputs are disabled during the send,
        /// an optimistic feed entry is shown, an optional local copy is written, and then the
        /// upload is awaited. The inputs are re-enabled in every case.
        /// </summary>
        private async Task SendRoomChatMessageAsync()
        {
            string err;
            // Sign-in and an active room are checked first, and then the draft itself. A refusal
            // is announced and nothing is disabled.
            if (!CanSendRoomMessages(out err))
            {
                Announce(err, false);
                return;
            }

            string text = _roomChatInput.Text?.Trim() ?? "";
            var chatArgs = new QuaroNia.MessageDraftArgs
            {
                Text = text,
                MediaFilePath = _draftMediaFilePath,
                MediaType = _draftMediaType,
                TranscodeSuffix = _draftTranscodeSuffix
            };
            if (!TryValidateMessageDraft(chatArgs, out err))
            {
                Announce(err, false);
                return;
            }

            try
            {
                _roomChatInput.IsEnabled = false;
                _btnAttachRoomMedia.IsEnabled = false;
                _btnSendRoomChat.IsEnabled = false;
                _btnSendRoomChat.Content = "Enviando...";
                _audio.PlayEarconFireAndForget("chatSent");

                if (chatArgs.HasMedia)
                {
                    Announce("Preparando a mídia da mensagem...", false);
                }

                // Preparation gets its own arguments object with the same draft values, separate
                // from the one that was validated.
                var prepareArgs = new QuaroNia.MessageDraftArgs
                {
                    Text = text,
                    MediaFilePath = _draftMediaFilePath,
                    MediaType = _draftMediaType,
                    TranscodeSuffix = _draftTranscodeSuffix
                };

                MessageDraftPayload payload = await _audio.PrepareMessageMediaAsync(prepareArgs);

                // The payload's size is used when it is positive, or else the length of its data.
                long payloadSize = payload.SizeBytes > 0 ? payload.SizeBytes : payload.File.Data.LongLength;
                // The entry is marked as a system, non-audio item and holds the payload in Tag.
                // UploadMessageFileFireAndForgetAsync finds it by key and removes it once the
                // server has answered.
                var optimisticEntry = new FeedEntry
                {
                    Key = "optimistic-room-" + Guid.NewGuid().ToString("N"),
                    IsAudio = false,
                    IsSystem = true,
                    Scope = "room",
                    RemoteId = 0,
                    SenderName = _me?.display_name ?? "Você",
                    TimeText = "Pendente...",
                    Author = $"Você • Agora (Publicando...)",
                    Text = payload.ServerText + (payloadSize > 0 ? $" [Processando {AudioCacheStore.FormatBytes(payloadSize)}...]" : " [Processando áudio...]"),
                    CreatedAt = payload.CreatedAt ?? DateTime.UtcNow,
                    FileName = payload.File.FileName ?? "arquivo",
                    SizeBytes = payloadSize,
                    TranscodeSuffix = payload.TranscodeSuffix,
                    ClientMessageId = payload.ClientMessageId,
                    Tag = payload 
                };
                _roomFeed.Add(optimisticEntry);
                _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";

                string savedPath = null;
                // The first choice for the copy is the output folder, under a subfolder named
                // after the room. Any failure there is ignored and leaves savedPath null.
                if (_prefs.SaveLocalOutput && !string.IsNullOrWhiteSpace(_prefs.FileOutputFolder))
                {
                    try
                    {
                        string datePart = _activeRoomTitle ?? "Sala";
                        string safeDate = ToSafePathComponent(datePart);
                        string dayFolder = Path.Combine(_prefs.FileOutputFolder, safeDate);
                        string safeFileName = ToSafePathComponent(payload.File.FileName);
                        string destFile = Path.Combine(dayFolder, safeFileName);
                        TryFileTransferAccess(dayFolder, true);
                        File.WriteAllBytes(destFile, payload.File.Data);
                        savedPath = destFile;
                    }
                    catch
                    {
                    }
                }

                // When saving is on but no folder is set or the folder write failed, the copy goes
                // to the audio cache instead. The tick prefix keeps two copies of the same file
                // name apart.
                if (savedPath == null && _prefs.SaveLocalOutput)
                {
                    string tempDir = _audio.CacheDir;
                    Directory.CreateDirectory(tempDir);
                    string safeFileName = ToSafePathComponent(payload.File.FileName);
                    savedPath = Path.Combine(tempDir, $"chat_{DateTime.UtcNow.Ticks}_{safeFileName}");
                    try { File.WriteAllBytes(savedPath, payload.File.Data); }
                    catch { savedPath = null; }
                }

                // Awaited, so an upload failure jumps to the catch. In that case the typed text
                // and the picked audio are kept, because the clearing lines below are skipped.
                await UploadMessageFileFireAndForgetAsync(payload, optimisticEntry.Key);

                _roomChatInput.Text = "";
                ClearDraftMedia();
                Announce("Mensagem enviada com sucesso.", false);
            }
            catch (Exception ex)
            {
                Announce("Erro ao enviar mensagem: " + ex.Message, false);
            }
            finally
            {
                _roomChatInput.IsEnabled = true;
                _btnAttachRoomMedia.IsEnabled = true;
                _btnSendRoomChat.IsEnabled = true;
                _btnSendRoomChat.Content = "Enviar Mensagem";
                // Focus goes back to the input after both success and failure, so the user can
                // type again right away.
                _roomChatInput.Focus();
            }
        }

        /// <summary>
        /// Polls the active room's messages. The initial load puts every message straight into the
        /// feed. Later polls queue only messages above the stored sequence baseline, drain them
        /// into the feed, and update the unread badge.
        /// </summary>
        private async Task LoadRoomMessagesAsync(bool initial)
        {
            if (string.IsNullOrEmpty(_activeRoomId)) return;
            // Only one poll runs at a time. A call made while another is in flight returns at
            // once, and the flag is cleared in finally.
            if (_messagePollInFlight) return;
            _messagePollInFlight = true;
            try
            {
                List<RoomMessageDto> messages = await _audio.Api.GetRoomMessagesAsync(_activeRoomId);
                int unreadCount = 0;
                long latestSeq = 0;

                // The initial load takes everything, since it starts from 0. Later polls start
                // from the baseline; for example, with a baseline of 40 and fetched sequences 38
                // to 43, only 41, 42 and 43 are queued.
                long pendingSince = initial ? 0 : _roomMessageBaselineSeq;
                long queuedSince = pendingSince;
                foreach (RoomMessageDto m in messages)
                {
                    if (m.seq <= pendingSince) continue;
                    if (initial)
                    {
                        _roomFeed.Add(new FeedEntry
                        {
                            Key = "room-msg-" + m.id,
                            IsAudio = false,
                            Scope = "room",
                            RemoteId = m.id,
                            SenderName = ResolveUserName(m.sender_id),
                            TimeText = ShortTime(m.created_at),
                            Author = $"{ResolveUserName(m.sender_id)} • {ShortTime(m.created_at)}",
                            Text = m.text,
                            FileName = m.file_name,
                            SizeBytes = m.size_bytes,
                            TranscodeSuffix = m.transcode_suffix
                        });
                        // The highest sequence taken is tracked, so the baseline can move past the
                        // messages just handled.
                        if (m.seq > queuedSince) queuedSince = m.seq;
                    }
                    else
                    {
                        _roomMessageEventQueue.Enqueue(new RealtimeMessageEvent
                        {
                            Id = m.id,
                            Scope = "room",
                            Sequence = m.seq,
                            SenderName = ResolveUserName(m.sender_id),
                            PreviewText = MessagePreview(m.text, m.file_name, m.message_type)
                        });
                        if (m.seq > queuedSince) queuedSince = m.seq;
                    }
                }
                // Queued events are turned into feed entries here. On the initial load the queue
                // holds nothing from this poll.
                DrainRoomMessageEvents(messages);
                // A later poll moves the baseline to the highest sequence it queued, which is 43
                // in the example above.
                if (!initial) _roomMessageBaselineSeq = queuedSince;
                // The feed keeps its newest 120 entries, and the oldest are dropped first.
                TrimFeed(_roomFeed, 120);
                // The revision comes from the highest message id in the feed, not from sequence
                // numbers.
                latestSeq = TrackedRoomMessageRevision();

                if (initial)
                {
                    // After the initial load, the baseline becomes the larger of the fetched
                    // messages' latest sequence and any baseline already stored.
                    long baseline = Api.LatestMessageSequence(messages);
                    _roomMessageBaselineSeq = Math.Max(baseline, _roomMessageBaselineSeq);
                    _roomLastAuditSeq = Math.Max(_audio.Api.RoomLastAuditSeq(_activeRoomId), latestSeq);
                }
                else
                {
                    foreach (RoomMessageDto m in messages)
                    {
                        // Only messages after the baseline this poll started from are new.
                        if (m.seq > pendingSince && m.sender_id != _me?.id && (_viewCombo == null || _viewCombo.SelectedIndex != 0))
                        {
                            unreadCount++;
                        }
                    }
                }

                // The badge is only rebuilt when a view selector exists, is not on its first item,
                // and unread messages were found.
                if (!initial && _viewCombo != null && _viewCombo.SelectedIndex != 0 && unreadCount > 0)
                {
                    foreach (ComboBoxItem item in _viewCombo.Items)
                    {
                        if (item.Tag is string tagStr && tagStr == "chats")
                        {
                            var palette = ThemePalette.ForName(_prefs.Theme);
                            item.Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children = {
                                    new TextBlock { Text = "Salas e Chats • " },
                                    new Border {
                                        Background = palette.Danger,
                                        CornerRadius = new CornerRadius(8),
                                        Padding = new Thickness(6, 0, 6, 0),
                                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                        Child = new TextBlock {
                                            Text = unreadCount.ToString(),
                                            FontSize = 11,
                                            FontWeight = FontWeights.Bold,
                                            Foreground = palette.DangerText
                                        }
                                    }
                                }
                            };
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures of the initial load are not reported. Failures of later polls go to the
                // error log.
                if (!initial) ReportMonitorError(ex);
            }
            finally
            {
                _messagePollInFlight = false;
            }
        }

        /// <summary>
        /// Adds one server room message as a text entry. A message whose key is already in the feed
        /// is skipped, so repeated polls do not duplicate it.
        /// </summary>
        private void AddRoomTextEntry(RoomMessageDto m, bool announceInBackground)
        {
            string key = "room-msg-" + m.id;
            foreach (FeedEntry e in _roomFeed)
            {
                if (e.Key == key) return;
            }

            // The server's sender name is preferred, and the id is resolved to a name only when
            // that field is blank.
            string senderName = string.IsNullOrWhiteSpace(m.sender_name) ? ResolveUserName(m.sender_id) : m.sender_name;
            if (_me != null && m.sender_id == _me.id)
            {
                // The user's own messages are labelled as their own, followed by the username.
                senderName = "Você (" + _me.username + ")";
            }
            string timeStr = ShortTime(m.created_at);

            _roomFeed.Add(new FeedEntry
            {
                Key = key,
                IsAudio = false,
                Scope = "room",
                RemoteId = m.id,
                SenderName = senderName,
                TimeText = timeStr,
                Author = string.IsNullOrEmpty(timeStr) ? senderName : $"{senderName} • {timeStr}",
                Text = m.text
            });
            _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";

            // Earcon and announcement happen only when the caller asks. DrainRoomMessageEvents
            // passes false and does its own announcing.
            if (announceInBackground)
            {
                _audio.PlayEarconFireAndForget("newMsg");
                Announce($"{senderName} disse: {m.text}", false);
            }
        }

        /// <summary>
        /// Adds a server room recording as an audio entry keyed by its id. An entry that already
        /// has that key is left unchanged.
        /// </summary>
        private void AddOrUpdateRoomAudio(RoomRecordingDto r, string cachePath, long sizeBytes)
        {
            string key = "room-rec-" + r.id;
            foreach (FeedEntry e in _roomFeed)
            {
                if (e.Key == key) return;
            }

            string senderName = ResolveUserName(r.sender_id);
            string timeStr = ShortTime(r.created_at);
            // The size is only shown when it is positive.
            string sizeStr = sizeBytes > 0 ? $" • {AudioCacheStore.FormatBytes(sizeBytes)}" : "";

            _roomFeed.Add(new FeedEntry
            {
                Key = key,
                IsAudio = true,
                Scope = "room",
                RemoteId = r.id,
                SenderName = senderName,
                TimeText = timeStr,
                Author = string.IsNullOrEmpty(timeStr) ? senderName : $"{senderName} • {timeStr}",
                Text = $"Mensagem de voz ({r.codec}{sizeStr}) — pressione Enter para reproduzir",
                Codec = r.codec,
                CacheFile = cachePath,
                SizeBytes = sizeBytes
            });
            _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";
        }

        /// <summary>
        /// Adds a local notice as a system entry, keyed by the current UTC ticks.
        /// </summary>
        private void AddSystemRoomEvent(string text)
        {
            _roomFeed.Add(new FeedEntry
            {
                Key = "sys-" + DateTime.UtcNow.Ticks,
                IsAudio = false,
                IsSystem = true,
                Scope = "room",
                Author = "Sistema • " + DateTime.Now.ToString("HH:mm"),
                Text = text
            });
            // The limit here is 60, so a system event cuts the feed down further than the 120 a
            // poll keeps.
            TrimFeed(_roomFeed, 60);
        }

        /// <summary>
        /// Removes entries from the front, which are the oldest, until at most maxItems remain. A
        /// maxItems of 0 empties the feed.
        /// </summary>
        private static void TrimFeed(ObservableCollection<FeedEntry> feed, int maxItems)
        {
            while (feed.Count > maxItems)
            {
                feed.RemoveAt(0);
            }
        }

        /// <summary>
        /// Plays the first audio entry after the one with endedKey that has not been cancelled, and
        /// returns whether anything was played. When endedKey is not in the feed, or nothing
        /// follows it, the end-of-list earcon plays and the result is false.
        /// </summary>
        private async Task<bool> PlayNextFeedAudioAsync(string endedKey)
        {
            // The pool thread walks a copy taken here on the UI thread, which owns the feed.
            var feed = _roomFeed.ToList();
            // The search runs on a pool thread over the copy. The feed itself is never touched off
            // the UI thread.
            FeedEntry next = await Task.Run(() =>
            {
                bool sawCurrent = false;
                for (int i = 0; i < feed.Count; i++)
                {
                    FeedEntry e = feed[i];
                    if (!sawCurrent)
                    {
                        // Entries up to and including the one that ended are skipped. Only what
                        // comes after it is searched.
                        sawCurrent = e.Key == endedKey;
                        continue;
                    }

                    if (e.IsAudio && !e.PlaybackCancelled)
                    {
                        return e;
                    }
                }
                return null;
            });

            if (next != null)
            {
                await PlayFeedAudioAsync(next);
                return true;
            }

            _audio.PlayEarconFireAndForget("playlistLoop");
            return false;
        }

        /// <summary>
        /// Finds a local file for an audio entry, downloading a room recording by its remote id
        /// when the cache has none, and then opens a menu of export formats. Non-audio or null
        /// entries are ignored.
        /// </summary>
        private async Task ExportFeedAudioAsync(FeedEntry entry)
        {
            if (entry == null || !entry.IsAudio) return;
            try
            {
                string sourcePath = entry.CacheFile;
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    // Only room entries with a positive remote id can be downloaded. Other entries
                    // without a cached file end at the check below.
                    if (string.Equals(entry.Scope, "room", StringComparison.OrdinalIgnoreCase) && entry.RemoteId > 0)
                    {
                        string downloadUrl = _audio.Api.ResolveUrl("/v1/room-recordings/" + entry.RemoteId + "/content");
                        // The download is named after the codec, or "wav" when the entry has none.
                        string ext = string.IsNullOrWhiteSpace(entry.Codec) ? "wav" : entry.Codec.ToLowerInvariant();
                        Announce("Baixando áudio original para exportação local...", false);
                        sourcePath = await _audio.DownloadRecordingAsync(downloadUrl, entry.RemoteId + "." + ext);
                    }
                }

                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    Announce("Arquivo original do áudio não encontrado no cache local.", false);
                    return;
                }

                // Recorded here because SaveFeedAudioAsAsync reads the entry when a menu item is
                // clicked, not when the menu is built.
                _activeMenuEntry = entry;
                ContextMenu menu = new ContextMenu();

                MenuItem miPng = new MenuItem { Header = "Exportar PNG (.png)" };
                // Each click starts the save and does not wait for it. The save catches its own
                // errors and announces them.
                miPng.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".png");
                menu.Items.Add(miPng);

                MenuItem miOpus = new MenuItem { Header = "Exportar Opus (.opus)" };
                miOpus.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".opus");
                menu.Items.Add(miOpus);

                MenuItem miMp3 = new MenuItem { Header = "Exportar MP3 (.mp3)" };
                miMp3.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".mp3");
                menu.Items.Add(miMp3);

                MenuItem miPcm = new MenuItem { Header = "Exportar PCM WAV (.wav)" };
                miPcm.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".wav");
                menu.Items.Add(miPcm);

                MenuItem miG711 = new MenuItem { Header = "Exportar G.711 μ-law (.wav)" };
                miG711.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".g711.wav");
                menu.Items.Add(miG711);

                MenuItem miG722 = new MenuItem { Header = "Exportar G.722 Wideband (.g722)" };
                miG722.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".g722");
                menu.Items.Add(miG722);

                MenuItem miG726 = new MenuItem { Header = "Exportar G.726 ADPCM (.g726)" };
                miG726.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, ".g726");
                menu.Items.Add(miG726);

                MenuItem miOriginal = new MenuItem
                {
                    Header = "Salvar Formato original (." + (string.IsNullOrWhiteSpace(entry.Codec) ? "wav" : entry.Codec) + ")"
                };
                // "Original" keeps the source file's own extension, so SaveFeedAudioAsAsync copies
                // the file instead of converting it.
                miOriginal.Click += (s, e) => SaveFeedAudioAsAsync(sourcePath, Path.GetExtension(sourcePath));
                menu.Items.Add(miOriginal);

                menu.IsOpen = true;
            }
            catch (Exception ex)
            {
                Announce("Erro ao preparar exportação de áudio: " + ex.Message, false);
            }
        }

        private async Task RepeatLastAudioAsync()
        {
            // On the Messages tab Alt+R replays the open conversation's newest voice note.
            if (_tabs.SelectedIndex == 1) { await PlayLastAudioAsync(); return; }
            // Only the very last feed entry is considered. When that entry is text, an earlier
            // voice note is not replayed.
            FeedEntry last = _roomFeed.Count > 0 ? _roomFeed[_roomFeed.Count - 1] : null;
            if (last != null && last.IsAudio)
            {
                await PlayFeedAudioAsync(last);
            }
            else
            {
                Announce("Nenhum áudio anterior para repetir.", false);
            }
        }

        /// <summary>
        /// The call buttons are shown and enabled only when a contact is open and no call is
        /// ringing or accepted.
        /// </summary>
        private void UpdateStartCallButtonVisibility()
        {
            if (_btnStartCall == null) return;
            bool isContactSelected = !string.IsNullOrEmpty(_activeContactId);
            bool isInCall = _activeCall != null && (_activeCall.state == "ringing" || _activeCall.state == "accepted");

            bool shouldShow = isContactSelected && !isInCall;
            _btnStartCall.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
            _btnStartCall.IsEnabled = shouldShow;

            if (_btnStartVideoCall != null)
            {
                _btnStartVideoCall.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                _btnStartVideoCall.IsEnabled = shouldShow;
            }
        }

        /// <summary>
        /// Opens a private conversation: it makes the contact active, refreshes the header and
        /// buttons, clears the old feed, and starts the initial history load without waiting for
        /// it.
        /// </summary>
        private async Task SelectContactAsync(ProfileDto contact)
        {
            if (contact == null) return;
            // The active contact is set first, because the button updates and the history load
            // below read it.
            _activeContactId = contact.id;

            _dmHeader.Text = "Conversa Privada com " + contact.display_name;
            UpdateStartCallButtonVisibility();
            UpdateModeButtons();

            if (_dmAudioFeed != null) _dmAudioFeed.Clear();

            _audio.PlayEarconFireAndForget("dmOpen");
            Announce("Abrindo IM com " + contact.display_name, false);
            _ = LoadChatMessagesAsync(true);
        }

        // ------------------------------
        // Room chat, recorded notes and feed audio: the members the methods above use
        // ------------------------------

        /// <summary>The server client under the name the room-message code uses.</summary>
        private ApiClient Api { get { return _api; } }

        // Keeps room message polls from overlapping.
        private bool _messagePollInFlight;
        // The highest room message sequence already taken into the feed or the event queue.
        private long _roomMessageBaselineSeq;
        // The highest room message sequence fetched for the active room.
        private long _roomLastAuditSeq;
        // Messages found by a poll and not yet put into the room feed.
        private readonly Queue<RealtimeMessageEvent> _roomMessageEventQueue = new Queue<RealtimeMessageEvent>();
        // A view selector whose "chats" item shows an unread badge; the tabbed layout has none, so
        // it stays null and the badge code skips itself.
        private ComboBox _viewCombo;
        // The feed entry whose export menu is open.
        private FeedEntry _activeMenuEntry;
        // The audio file picked for the next room message.
        private string _draftMediaFilePath;
        /// <summary>
        /// The extension of the picked audio file, lowercased and without the dot.
        /// </summary>
        private string _draftMediaType;
        /// <summary>
        /// "webm" for WAV or FLAC files and null for other files, as PickAndSendRoomMediaAsync sets
        /// it.
        /// </summary>
        private string _draftTranscodeSuffix;
        /// <summary>
        /// This button and the send button are disabled while a room message is being sent.
        /// </summary>
        private Button _btnAttachRoomMedia;
        private Button _btnSendRoomChat;

        /// <summary>The room chat input under the name the send code uses.</summary>
        private TextBox _roomChatInput { get { return _txtRoomChatInput; } }

        /// <summary>The private conversation's title under the name the contact code uses.</summary>
        private TextBlock _dmHeader { get { return _txtDmTitle; } }

        /// <summary>The private conversation's feed (text and voice) under the name the contact code uses.</summary>
        private ObservableCollection<FeedEntry> _dmAudioFeed { get { return _dmFeed; } }

        /// <summary>Loads the open private conversation; the initial load takes its whole history.</summary>
        private Task LoadChatMessagesAsync(bool initial)
        {
            return LoadDmHistoryAsync(initial);
        }

        /// <summary>Background poll failures go to the local error log.</summary>
        private void ReportMonitorError(Exception ex)
        {
            ErrorLog.Write(ex);
        }

        /// <summary>A short text for announcing a message: its text, or what it carries.</summary>
        private static string MessagePreview(string text, string fileName, string messageType)
        {
            // Examples: (null, null, "audio") gives "mensagem de voz"; ("", "a.ogg", "audio")
            // gives "áudio a.ogg"; ("oi", "a.ogg", "file") gives "oi (arquivo a.ogg)".
            string t = (text ?? "").Trim();
            if (string.IsNullOrEmpty(fileName))
            {
                if (!string.IsNullOrEmpty(t)) return t;
                return string.Equals(messageType, "audio", StringComparison.OrdinalIgnoreCase) ? "mensagem de voz" : "mensagem vazia";
            }
            string kind = string.Equals(messageType, "audio", StringComparison.OrdinalIgnoreCase) ? "áudio" : "arquivo";
            return string.IsNullOrEmpty(t) ? kind + " " + fileName : t + " (" + kind + " " + fileName + ")";
        }

        /// <summary>The highest room message id the room feed shows, 0 when it shows none.</summary>
        private long TrackedRoomMessageRevision()
        {
            long latest = 0;
            foreach (FeedEntry e in _roomFeed)
            {
                // Local test messages carry negative ids, so they never raise the result above 0.
                if (e.Key != null && e.Key.StartsWith("room-msg-", StringComparison.Ordinal) && e.RemoteId > latest)
                    latest = e.RemoteId;
            }
            return latest;
        }

        /// <summary>
        /// Puts the messages a poll queued into the room feed, announcing each new one from
        /// someone else when room messages are announced.
        /// </summary>
        private void DrainRoomMessageEvents(List<RoomMessageDto> messages)
        {
            while (_roomMessageEventQueue.Count > 0)
            {
                RealtimeMessageEvent ev = _roomMessageEventQueue.Dequeue();
                // Each event is matched by id against the same poll's messages. An event with no
                // match, or with a scope other than room, is dropped.
                RoomMessageDto m = messages.Find(x => x.id == ev.Id);
                if (m == null || ev.Scope != "room") continue;
                string key = "room-msg-" + m.id;
                // Checked before adding, so only messages that were not already shown are
                // announced.
                bool shown = _roomFeed.Any(e => e.Key == key);
                AddRoomTextEntry(m, false);
                // With no signed-in profile, every message counts as coming from someone else.
                bool fromOther = _me == null || m.sender_id != _me.id;
                if (!shown && fromOther && _prefs.AnnounceRoomMessages)
                {
                    _audio.PlayEarconFireAndForget("newMsg");
                    Announce(ev.SenderName + " disse: " + ev.PreviewText, false);
                }
            }
        }

        /// <summary>A name that is safe as one folder or file name ("Sem nome" when nothing is left).</summary>
        private static string ToSafePathComponent(string name)
        {
            // Example: "  Sala: A/B.. " is trimmed, the invalid ':' and '/' become '_', and the
            // edge spaces and dots are removed, giving "Sala_ A_B".
            string safe = (name ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            safe = safe.Trim(' ', '.');
            // Names are cut to 80 characters. Any space or dot the cut leaves at the end is
            // removed as well.
            if (safe.Length > 80) safe = safe.Substring(0, 80).TrimEnd(' ', '.');
            return safe.Length == 0 ? "Sem nome" : safe;
        }

        /// <summary>
        /// Checks that files can be written into the folder, creating it first when asked. A
        /// failure goes to the error log and gives false.
        /// </summary>
        private static bool TryFileTransferAccess(string folder, bool create)
        {
            try
            {
                // A missing folder gives false without logging when create is false.
                if (!Directory.Exists(folder))
                {
                    if (!create) return false;
                    Directory.CreateDirectory(folder);
                }
                // Writing and then deleting an empty file with a random name proves the folder is
                // writable without touching existing files.
                string probe = Path.Combine(folder, ".quaronia_" + Guid.NewGuid().ToString("N"));
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Write(ex);
                return false;
            }
        }

        /// <summary>
        /// Completes a note from the audio page for its handling: the recording state ends, and the
        /// note gets the destination chosen when recording began and its file in the cache.
        /// </summary>
        private void PrepareRecordedNote(RecordedNoteArgs args)
        {
            // A recording still marked as running is ended first, so the buttons and timer are
            // reset before the note is handled.
            if (_isRecording) FinishRecordingState();
            // A missing scope becomes "dm" only when the recording was private. Every other case
            // becomes "room".
            if (string.IsNullOrEmpty(args.Scope)) args.Scope = _recordingScope == "dm" ? "dm" : "room";
            if (string.IsNullOrEmpty(args.TargetId))
                args.TargetId = !string.IsNullOrEmpty(_recordingTargetId) ? _recordingTargetId : (args.Scope == "dm" ? _activeContactId : _activeRoomId);
            // A note without a file on disk gets a default label, and its bytes are written to the
            // cache.
            if (string.IsNullOrEmpty(args.FilePath) || !File.Exists(args.FilePath))
            {
                if (string.IsNullOrEmpty(args.Label)) args.Label = args.Scope == "dm" ? "voz_privada" : "voz_sala";
                _audio.CacheRecordingBytes(args);
            }
        }

        /// <summary>
        /// Publishes a recorded note to the room or the contact, trying again on busy or failing
        /// server answers up to the number of attempts. A room note's local feed entry then
        /// becomes the server's recording. When every attempt fails, one more try is scheduled
        /// and the error goes to the caller.
        /// </summary>
        private async Task UploadRecordingFireAndForgetAsync(string scope, string targetId, RecordedNoteArgs args, int attempts)
        {
            // Base64 the note already carries is used when present. Otherwise the file is read and
            // encoded once, before any attempt.
            string b64 = !string.IsNullOrEmpty(args.AudioBase64) ? args.AudioBase64 : Convert.ToBase64String(File.ReadAllBytes(args.FilePath));
            string codec = string.IsNullOrEmpty(args.Mime) ? AudioBridge.MimeForExtension(args.MediaType) : args.Mime;
            // The loop ends only by returning on success or by an exception leaving it. Errors
            // that are not retryable are not caught here and go straight to the caller.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(b64);
                    if (scope == "dm")
                    {
                        VoiceNoteDto note = await _api.CreateVoiceNoteAsync(targetId, codec, b64);
                        string path = AudioCacheStore.SaveBytes("dm-note-" + note.id, note.codec, bytes);
                        // A private note is added to the feed only when its contact is still the
                        // open conversation.
                        if (_activeContactId == targetId) AddOrUpdateDmAudio(note, path, bytes.Length);
                        _audio.PlayEarconFireAndForget("msgSent");
                        Announce(string.Format("Mensagem de voz privada enviada ({0}).", AudioCacheStore.FormatBytes(bytes.Length)), false);
                    }
                    else
                    {
                        string roomId = string.IsNullOrEmpty(targetId) ? _activeRoomId : targetId;
                        RoomRecordingDto rec = await _api.CreateRoomRecordingAsync(roomId, codec, b64);
                        foreach (FeedEntry e in _roomFeed)
                        {
                            // The local entry is found by reference to this note's arguments
                            // object, set as Tag in HandleRecordedNoteAsync.
                            if (!ReferenceEquals(e.Tag, args)) continue;
                            // The local entry takes the recording's key, so the next listing of
                            // the room's recordings finds it instead of adding it again.
                            e.Key = "room-rec-" + rec.id;
                            e.RemoteId = rec.id;
                            e.Tag = null;
                            e.Refresh(e.Author, $"Mensagem de voz ({rec.codec} • {AudioCacheStore.FormatBytes(bytes.Length)}) — pressione Enter para reproduzir");
                            break;
                        }
                        _audio.PlayEarconFireAndForget("msgSent");
                        Announce("Mensagem de voz publicada na sala.", false);
                    }
                    UpdateVaultStats();
                    return;
                }
                catch (Exception ex) when (attempt < attempts && IsRetryableUploadError(ex))
                {
                    // The wait grows by 2 seconds per attempt and is capped at 30. With 6 attempts
                    // the waits are 2, 4, 6, 8 and 10 seconds before the final try.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)));
                }
                catch (Exception ex) when (attempts > 1 && IsRetryableUploadError(ex))
                {
                    // Reached on the last attempt. The later retry is called with one attempt, so
                    // this filter does not match for it, and no further retry is scheduled after
                    // that.
                    _ = RetryRecordingUploadLaterAsync(scope, targetId, args, ex);
                    throw;
                }
            }
        }

        /// <summary>Busy, failing or unreachable servers are worth another try; refusals are not.</summary>
        private static bool IsRetryableUploadError(Exception ex)
        {
            var api = ex as ApiException;
            // Rate limiting (429), request timeout (408) and server errors are retried. Other
            // statuses, such as 403 or 404, are not.
            if (api != null) return api.StatusCode == 429 || api.StatusCode == 408 || api.StatusCode >= 500;
            return ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is TimeoutException;
        }

        /// <summary>
        /// The one later try promised when a note could not be published: after the wait the
        /// server asked for (8 s by default), the note is sent once more.
        /// </summary>
        private async Task RetryRecordingUploadLaterAsync(string scope, string targetId, RecordedNoteArgs args, Exception reason)
        {
            int seconds = 8;
            var match = System.Text.RegularExpressions.Regex.Match(reason.Message ?? "", @"(?i)retry_after_seconds[^0-9]*(\d+)");
            if (match.Success) int.TryParse(match.Groups[1].Value, out seconds);
            // With no wait in the message the delay is 8 seconds. A matched number too large for
            // int becomes 0, so the retry runs at once.
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            try
            {
                await UploadRecordingFireAndForgetAsync(scope, targetId, args, 1);
            }
            catch (Exception ex)
            {
                // Nothing awaits this task, so the error is logged and announced here instead of
                // being thrown.
                ErrorLog.Write(ex);
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível publicar a mensagem de voz: " + ex.Message, true);
            }
        }

        /// <summary>Room messages need a signed-in user and an open room.</summary>
        private bool CanSendRoomMessages(out string err)
        {
            err = null;
            // Sign-in is checked before the room, so a signed-out user with a room open gets the
            // sign-in message.
            if (!_api.IsAuthenticated) err = "Entre na sua conta para enviar mensagens.";
            else if (string.IsNullOrEmpty(_activeRoomId)) err = "Entre em uma sala para enviar mensagens.";
            return err == null;
        }

        /// <summary>A room message needs text or audio; text is up to 4000 characters and audio up to 16 MB.</summary>
        private bool TryValidateMessageDraft(MessageDraftArgs args, out string err)
        {
            err = null;
            string text = (args.Text ?? "").Trim();
            // Text is trimmed before it is checked. Whitespace-only text with no audio is refused,
            // and the 4000 limit applies to the trimmed length.
            if (!args.HasMedia && text.Length == 0) err = "Escreva uma mensagem ou escolha um áudio.";
            else if (text.Length > 4000) err = "A mensagem deve ter até 4000 caracteres.";
            else if (args.HasMedia && !File.Exists(args.MediaFilePath)) err = "O áudio escolhido não foi encontrado.";
            else if (args.HasMedia && new FileInfo(args.MediaFilePath).Length > 16L * 1024 * 1024) err = "O áudio deve ter até 16 MB.";
            return err == null;
        }

        /// <summary>Forgets the audio picked for the next room message.</summary>
        private void ClearDraftMedia()
        {
            _draftMediaFilePath = null;
            _draftMediaType = null;
            _draftTranscodeSuffix = null;
        }

        /// <summary>
        /// Lets the user pick an audio file and sends it to the room, with the typed text as its
        /// caption. Uncompressed files are converted to WebM first to keep them small.
        /// </summary>
        private async Task PickAndSendRoomMediaAsync()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Escolher áudio para enviar na sala",
                Filter = "Arquivos de áudio|*.mp3;*.wav;*.ogg;*.opus;*.webm;*.m4a;*.aac;*.flac|Todos os arquivos|*.*"
            };
            if (dlg.ShowDialog(this) != true)
            {
                Announce("Envio de áudio cancelado.", false);
                return;
            }
            // For example, "Voz.WAV" gives "wav", which marks the draft for WebM conversion.
            string ext = Path.GetExtension(dlg.FileName).TrimStart('.').ToLowerInvariant();
            _draftMediaFilePath = dlg.FileName;
            _draftMediaType = ext;
            _draftTranscodeSuffix = ext == "wav" || ext == "flac" ? "webm" : null;
            Announce("Áudio escolhido: " + Path.GetFileName(dlg.FileName) + ".", false);
            // The send also takes whatever text is in the room input, and uses it as the caption.
            await SendRoomChatMessageAsync();
            // A send that was refused keeps nothing picked for a later text message.
            ClearDraftMedia();
        }

        /// <summary>
        /// Publishes a prepared room message: the audio as a room recording and the text as a room
        /// message. The optimistic entry then gives way to what the server kept; on failure it
        /// says so and the error goes to the caller.
        /// </summary>
        private async Task UploadMessageFileFireAndForgetAsync(MessageDraftPayload payload, string optimisticKey)
        {
            // The room is captured at the start, so a room switch during the upload still
            // publishes to the original room.
            string roomId = _activeRoomId;
            FeedEntry optimistic = null;
            foreach (FeedEntry e in _roomFeed)
                if (e.Key == optimisticKey) { optimistic = e; break; }
            try
            {
                RoomRecordingDto rec = null;
                RoomMessageDto msg = null;
                if (payload.HasMedia)
                    rec = await _api.CreateRoomRecordingAsync(roomId, payload.Mime, Convert.ToBase64String(payload.File.Data));
                if (!string.IsNullOrEmpty(payload.Text))
                    msg = await _api.SendRoomMessageAsync(roomId, payload.Text);
                // The optimistic entry is removed once both calls have succeeded, whether or not
                // the room is still active.
                if (optimistic != null) _roomFeed.Remove(optimistic);
                if (roomId == _activeRoomId)
                {
                    if (rec != null)
                    {
                        // The cache file uses the same "room-rec-" key as the feed entry, which
                        // lets later listings find both.
                        string path = AudioCacheStore.SaveBytes("room-rec-" + rec.id, rec.codec, payload.File.Data);
                        AddOrUpdateRoomAudio(rec, path, payload.File.Data.LongLength);
                        UpdateVaultStats();
                    }
                    if (msg != null) AddRoomTextEntry(msg, false);
                }
                _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";
            }
            catch (Exception ex)
            {
                if (optimistic != null)
                    optimistic.Refresh("Você • Não enviado", payload.ServerText + " [Falha no envio: " + ex.Message + "]");
                throw;
            }
        }

        /// <summary>
        /// Saves the audio of the entry whose export menu is open, as the chosen format: the same
        /// format is copied, any other is converted by the audio page.
        /// </summary>
        private async Task SaveFeedAudioAsAsync(string sourcePath, string extension)
        {
            // The entry is read when the save starts, so it is the one whose menu was opened most
            // recently.
            FeedEntry entry = _activeMenuEntry;
            string ext = string.IsNullOrEmpty(extension) ? ".wav" : extension;
            // The file name defaults to the sender and the local time. For example, "Ana" at
            // 14:03:27 gives Ana_20xxMMdd_140327 with the chosen extension.
            string baseName = ToSafePathComponent((entry != null ? entry.SenderName ?? "audio" : "audio") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar áudio",
                FileName = baseName + ext,
                DefaultExt = ext,
                Filter = "Arquivo " + ext + "|*" + Path.GetExtension(ext) + "|Todos os arquivos|*.*",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog(this) != true)
            {
                Announce("Exportação cancelada.", false);
                return;
            }
            try
            {
                string sourceExt = Path.GetExtension(sourcePath);
                // The extensions are compared without regard to case. A match is copied,
                // overwriting the target, which the save dialog has already confirmed.
                if (string.Equals(ext, sourceExt, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sourcePath, dlg.FileName, true);
                }
                else
                {
                    Announce("Convertendo áudio para " + ext + "...", false);
                    // The audio page must be ready before it can convert anything.
                    await EnsureAudioReadyWithPrefsAsync();
                    string format = ext.TrimStart('.').ToLowerInvariant();
                    // ".g711.wav" becomes the format name "g711". Other extensions are used as
                    // given without the dot, such as "mp3".
                    if (format == "g711.wav") format = "g711";
                    // The entry's codec is used as the MIME type only when it looks like one,
                    // meaning it contains '/'. Otherwise the type is derived from the source
                    // file's extension.
                    string mime = entry != null && !string.IsNullOrEmpty(entry.Codec) && entry.Codec.Contains("/")
                        ? entry.Codec
                        : AudioBridge.MimeForExtension(sourceExt);
                    var converted = await _audio.ConvertAudioAsync(File.ReadAllBytes(sourcePath), mime, format);
                    File.WriteAllBytes(dlg.FileName, converted.Item1);
                }
                _audio.PlayEarconFireAndForget("success");
                Announce("Áudio exportado: " + Path.GetFileName(dlg.FileName) + ".", false);
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Erro ao exportar áudio: " + ex.Message, true);
            }
        }
    }
}
