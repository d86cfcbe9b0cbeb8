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

        private bool FocusRoomsTreeItem()
        {
            if (_roomsTree == null)
            {
                return false;
            }

            TreeViewItem target = CurrentTreeFocusTarget();
            if (target == null)
            {
                return _roomsTree.Focus();
            }

            // The target item is selected before it is focused, so selection and keyboard focus
            // agree.
            target.IsSelected = true;
            if (target.Focus())
            {
                return true;
            }

            return _roomsTree.Focus();
        }

        private static bool IsInside(DependencyObject node, DependencyObject container)
        {
            while (node != null)
            {
                if (node == container)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only Visual or Visual3D nodes, so other nodes
                // skip it. When there is no visual parent, the logical parent is used instead.
                // That lets the walk climb out of content elements and popups.
                DependencyObject parent = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : null;
                if (parent == null)
                {
                    parent = LogicalTreeHelper.GetParent(node);
                }
                node = parent;
            }
            return false;
        }

        private static bool IsSingleStopContainer(DependencyObject node)
        {
            return node is TreeView || node is ListBox || node is ComboBox;
        }

        private static void CollectOrderedStops(DependencyObject node, List<UIElement> stops)
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(node, i);
                UIElement element = child as UIElement;
                // Hidden or disabled elements are skipped along with their whole subtree. Children
                // that are not UIElements are still searched.
                if (element != null && (!element.IsVisible || !element.IsEnabled))
                {
                    continue;
                }

                // Only the selected, focusable tab header becomes a stop. No tab item is searched
                // for nested stops.
                TabItem tab = child as TabItem;
                if (tab != null)
                {
                    if (tab.IsSelected && tab.Focusable)
                    {
                        stops.Add(tab);
                    }
                    continue;
                }

                // Lists, trees and combo boxes count as one stop. Their items are never collected
                // separately, so Tab moves past the whole control at once.
                if (element != null && IsSingleStopContainer(child))
                {
                    stops.Add(element);
                    continue;
                }

                // ScrollViewer is excluded because it is focusable by default and would otherwise
                // add an invisible stop.
                bool declaredStop = element != null &&
                    element.Focusable &&
                    KeyboardNavigation.GetIsTabStop(element) &&
                    !(child is ScrollViewer);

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
                    CollectOrderedStops(child, stops);
                }
            }
        }

        private bool FocusStop(UIElement stop)
        {
            // The rooms tree uses its own focus logic, which also selects the target item.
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
                    // The selected item is focused, or the first item when none is selected.
                    // ScrollIntoView followed by UpdateLayout creates the item container under
                    // virtualization. Without it, ContainerFromIndex returns null and focus falls
                    // through to the list itself.
                    int index = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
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
                    // SelectedItem is a TreeViewItem only when the tree holds containers directly.
                    // For data-bound items the cast gives null and the tree itself gets focus.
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

            // This is the fallback for every stop type, and also for a list or tree whose item
            // could not take focus.
            return stop.Focus();
        }

        private bool HandleCustomTab(bool backward)
        {
            if (_mainView == null || _mainView.Visibility != Visibility.Visible)
            {
                return false;
            }

            // Custom Tab handling applies only while focus is inside the visible main view.
            // Anywhere else it returns false.
            DependencyObject focus = Keyboard.FocusedElement as DependencyObject;
            if (focus == null || !IsInside(focus, _mainView))
            {
                return false;
            }

            List<UIElement> stops = new List<UIElement>();
            CollectOrderedStops(_mainView, stops);
            if (stops.Count == 0)
            {
                return false;
            }

            int current = -1;
            // Outer stops are added before the stops nested inside them, so scanning from the end
            // finds the innermost stop that holds focus.
            for (int i = stops.Count - 1; i >= 0; i--)
            {
                if (stops[i] == focus || IsInside(focus, stops[i]))
                {
                    current = i;
                    break;
                }
            }

            // Each stop gets at most one try. A stop that refuses focus is passed over and the
            // next one in the same direction is tried. If every stop refuses, the method returns
            // false and the default Tab handling applies.
            for (int attempt = 1; attempt <= stops.Count; attempt++)
            {
                int next;
                if (current < 0)
                {
                    // When focus is in none of the stops, forward movement starts at the first
                    // stop and backward movement starts at the last.
                    next = backward ? stops.Count - attempt : attempt - 1;
                }
                else
                {
                    // C# % keeps the sign of the dividend, so a backward step can go negative and
                    // needs wrapping. With 5 stops, current 0 and attempt 1, the result is -1 % 5
                    // = -1, which becomes 4.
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
        /// Merges the stored member list of a room with the live voice participants. It returns
        /// display names and fills uniqueIds in the same order. Ids are compared
        /// case-insensitively. A name without an id gets the key "name:" plus the lowercased name,
        /// so "Ana" and "ana" collapse into one entry.
        /// </summary>
        private List<string> ReconcileRoomMembers(RoomDto r, bool isActiveVoiceRoom, out List<string> uniqueIds)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> ids = new List<string>();

            if (r != null && r.participants != null)
            {
                for (int i = 0; i < r.participants.Count; i++)
                {
                    string p = (r.participants[i] ?? "").Trim();
                    if (string.IsNullOrEmpty(p)) continue;
                    // participant_ids is matched to participants by index. A missing or blank id
                    // at that index falls back to the name key.
                    string id = r.participant_ids != null && i < r.participant_ids.Count && !string.IsNullOrWhiteSpace(r.participant_ids[i])
                        ? r.participant_ids[i].Trim()
                        : "name:" + p.ToLowerInvariant();
                    if (!map.ContainsKey(id))
                    {
                        map[id] = p;
                        ids.Add(id);
                    }
                }
            }

            // Live participants count only for the room the user is joined to by voice. A
            // participant already listed keeps its position but takes the live display text. For
            // example, "Ana" becomes "Ana (Falando)" while she is speaking.
            if (isActiveVoiceRoom && _participants != null && _participants.Count > 0)
            {
                for (int j = 0; j < _participants.Count; j++)
                {
                    var p = _participants[j];
                    if (p == null) continue;
                    // The display name falls back to the id, then to a fixed label. The id falls
                    // back to the name key, so a participant with neither still gets a stable key.
                    string name = !string.IsNullOrWhiteSpace(p.name) ? p.name.Trim() : (p.id ?? "Usuário");
                    string id = !string.IsNullOrWhiteSpace(p.id) ? p.id.Trim() : "name:" + name.ToLowerInvariant();
                    string display = name + (p.speaking ? " (Falando)" : "");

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
        /// This public entry point handles the password prompt for private rooms. It then calls the
        /// inner overload with skipPasswordPrompt true, so the user is never asked twice.
        /// </summary>
        private async Task EnterRoomAndConnectAsync(RoomDto room)
        {
            if (room == null) return;
            // A private room without a password cannot be entered by password. The user is told
            // and nothing else happens.
            if (room.is_public == 0)
            {
                if (!room.has_password)
                {
                    Announce("Sala privada. Apenas administradores podem convidar usuários diretamente.", true);
                    return;
                }

                string pwd = PromptPasswordDialog("Senha da Sala", $"A sala \"{room.title}\" é privada. Digite a senha para continuar:");
                // An empty or cancelled prompt aborts quietly.
                if (string.IsNullOrWhiteSpace(pwd)) return;

                try
                {
                    Announce("Verificando acesso...", false);
                    // The password is checked against the server before any voice join. On failure
                    // the method shows the error and returns without touching voice state.
                    await Api.VerifyRoomPasswordAsync(_audio.Http, room.id, UserPrefs.PasswordPreview(pwd));
                }
                catch (Exception ex)
                {
                    Announce("Falha na autenticação: " + ex.Message, true);
                    MessageBox.Show(this, "Senha incorreta ou acesso negado: " + ex.Message, "Erro de Autenticação", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            await EnterRoomAndConnectAsync(room, true);
        }

        private async Task EnterRoomAndConnectAsync(RoomDto room, bool skipPasswordPrompt)
        {
            if (room == null) return;

            // SelectRoomAsync sets the active room and may replace this room's entry in _rooms
            // with fresh details. The room object passed in can therefore differ from the one
            // stored in the list.
            await SelectRoomAsync(room);
            // Joining the room that already has a live voice connection does nothing.
            if (_voiceConnected && _joinedRoomId == room.id) return;

            try
            {
                // Only one voice connection exists at a time, so the current room is disconnected
                // before another is joined.
                if (_voiceConnected)
                {
                    await ToggleVoiceConnectionAsync();
                }

                // When the permission is unknown, the room details are loaded again. If that load
                // fails, the permission is assumed to be "use" so the voice join can still be
                // attempted.
                if (string.IsNullOrWhiteSpace(room.permission))
                {
                    try
                    {
                        await SelectRoomAsync(room);
                    }
                    catch (Exception detailEx)
                    {
                        room.permission = "use";
                        Announce("Não foi possível confirmar os detalhes da sala agora. Tentando entrar na voz.", false);
                        MessageBox.Show(this,
                            "Os detalhes da sala não puderam ser carregados na pré-validação, mas o áudio será tentado. Detalhe técnico: " + detailEx.Message,
                            "Aviso",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }

                // This is checked again because the awaits above give other handlers a chance to
                // finish a join first.
                if (_voiceConnected && _joinedRoomId == room.id) return;

                // A private room without a password can be entered only with admin permission or
                // when direct calls are accepted.
                if (room.is_public == 0 && !room.has_password && (room.permission == null || (room.permission != "admin" && !room.can_accept_direct_calls)))
                {
                    Announce("Sala privada. Sem permissão para entrar ou receber convites diretos.", false);
                    return;
                }

                string pwd = null;
                if (room.has_password && (room.permission == null || (room.permission != "admin" && !room.can_accept_direct_calls)))
                {
                    if (skipPasswordPrompt)
                    {
                        pwd = skipPasswordPrompt ? null : PromptPasswordDialog("Senha da Sala", $"A sala \"{room.title}\" é privada. Digite a senha para continuar:");
                        if (string.IsNullOrWhiteSpace(pwd) && !skipPasswordPrompt)
                        {
                            Announce("Senha obrigatória não informada.", false);
                            return;
                        }
                    }
                }

                JoinVoiceResponse join;
                try
                {
                    Announce("Solicitando autorização...", false);
                    join = await _audio.Api.JoinVoiceRoomAsync(room.id, pwd);
                }
                catch (Exception ex)
                {
                    // The retry depends on the error message containing "senha incorreta" and
                    // happens at most once. A second failure goes to the outer catch, which rolls
                    // everything back.
                    if (ex.Message.Contains("senha incorreta") && !skipPasswordPrompt)
                    {
                        Announce("Senha incorreta.", true);
                        pwd = PromptPasswordDialog("Senha Incorreta", $"A senha para a sala \"{room.title}\" está incorreta.\nDigite a senha novamente para tentar:");
                        if (string.IsNullOrWhiteSpace(pwd)) return;
                        join = await _audio.Api.JoinVoiceRoomAsync(room.id, pwd);
                    }
                    else
                    {
                        throw;
                    }
                }

                // Connection flags are set before the audio setup, so any later failure falls into
                // the catch that resets them.
                _joinedRoomId = room.id;
                _liveMicOn = false;
                _voiceConnected = true;

                Announce("Autorização concedida. Restaurando estilos de sala e codec de voz...", false);

                // The mic is kept off and captured audio is cleared before connecting, so no
                // leftover buffer reaches the new room.
                _audio.LiveMicActive = false;
                _audio.ClearCapturedAudio();
                // Every audio preference is applied again on each join, so changes made while
                // disconnected take effect at the next join.
                _audio.Codec = _prefs.UseOpus ? "opus" : "g711";
                _audio.Bitrate = _prefs.Bitrate;
                _audio.FrameMs = _prefs.FrameMs;
                _audio.Dtx = _prefs.Dtx;
                _audio.SelectedInput = _prefs.InputDevice?.Id ?? "";
                _audio.SelectedOutput = _prefs.OutputDevice?.Id ?? "";
                _audio.InputLevel = _prefs.InputLevel;
                _audio.OutputLevel = _prefs.OutputLevel;
                _audio.MonitorAudio = _prefs.MonitorAudio;
                _audio.NoiseSuppression = _prefs.NoiseSuppression;
                _audio.EchoCancellation = _prefs.EchoCancellation;
                _audio.AutoGainControl = _prefs.AutoGainControl;
                _audio.FileOutputFolder = _prefs.FileOutputFolder;
                _audio.SaveFileOutput = _prefs.SaveFileOutput;

                _audio.PlayEarconFireAndForget("joinRoom");

                await _audio.ConnectLiveKitRoomAsync(
                    join.livekit_url,
                    join.token,
                    room.id
                );

                var spatialRoom = room;
                // Spatial mapping of the mic is turned on only for rooms that allow video sharing.
                // Otherwise it is turned off, so mapping from an earlier room does not carry over.
                if (room.can_share_video)
                {
                    _audio.EnableMicSpatialMapping(spatialRoom, _prefs.Binaural);
                }
                else
                {
                    _audio.DisableMicSpatialMapping();
                }

                // The mic is turned on only after the room connection succeeds. _liveMicOn becomes
                // true only once EnableMicAsync has returned.
                await _audio.EnableMicAsync();
                _liveMicOn = true;

                UpdateActiveRoomHeader();
                UpdateVoiceButtons();
                UpdateCodecBadge();
                // Participants and room audio refresh in the background, so the join does not wait
                // on them.
                _ = RefreshParticipantsAsync();
                _ = PollRoomAudioAsync();

                Announce(
                    $"Bem-vindo à sala {room.title}. " +
                    $"Joystick mantém direção enquanto mexe, centraliza ao soltar e repete sucesso com espaço. " +
                    $"PageUp sobe, PageDown desce e shift mais PageUp repete sucesso vertical.",
                    false
                );

                if (room.can_share_video && _audio.Video != null)
                {
                    // The acknowledgement callback can arrive off the UI thread, so the
                    // announcement and earcon are marshalled through the Dispatcher.
                    _audio.Video.OnAcknowledgementReceived = (cmd, label) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            Announce($"{label}", false);
                            _audio.PlayEarconFireAndForget("success");
                        });
                    };

                    if (_prefs.VideoAutoActivate)
                    {
                        VideoOutputWindow.GetOrCreate(this).Show();
                        _audio.Video.ActivateCamera();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure undoes the whole join: the mic stops, the connection is dropped, and
                // the active room selection is cleared as well.
                _audio.StopMic();
                await _audio.DisconnectLiveKitRoomAsync();
                _voiceConnected = false;
                _liveMicOn = false;
                _activeRoomId = null;
                _activeRoomTitle = "";
                _joinedRoomId = null;
                UpdateActiveRoomHeader();
                UpdateVoiceButtons();

                string details = ex.Message;
                string help = "Código do erro interno: reveja o console do Windows ou a aba Monitoramento para o detalhe técnico.";
                // Help text is chosen by matching substrings in the exception message. A message
                // that matches none of them keeps the generic text.
                if (details.Contains("401") || details.Contains("Unauthorized"))
                {
                    help = "Acesso negado pela sala. Se ela for privada, confirme a senha, permissão, convite direto e se ela ainda existe.";
                }
                else if (details.Contains("404") || details.ToLower().Contains("not found"))
                {
                    help = "O servidor não encontrou a sala ou a URL pública informada está incorreta.";
                }
                else if (details.Contains("429"))
                {
                    help = "Aguarde alguns segundos e tente novamente.";
                }
                else if (details.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    help = "A conexão foi cancelada. Aguarde alguns segundos e tente entrar na voz novamente.";
                }

                Announce("Falha ao entrar: " + details, false);
                MessageBox.Show(this,
                    $"Não foi possível entrar na voz da sala.\n\nDetalhe técnico: {details}\n\n{help}",
                    "Erro de conexão de voz",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This tears down voice like the disconnect branch of ToggleVoiceConnectionAsync, but
        /// plays no earcon and announces nothing. It does nothing when voice is not connected.
        /// </summary>
        private async Task LeaveCurrentRoomAsync()
        {
            if (_voiceConnected)
            {
                _audio.StopTestAudio();
                _audio.SetPlaybackSpatialSink(null);
                _audio.StopMic();
                await _audio.DisconnectLiveKitRoomAsync();
                _voiceConnected = false;
                _liveMicOn = false;
                _joinedRoomId = null;
                _participants.Clear();
                UpdateVoiceButtons();
                UpdateActiveRoomHeader();
            }
        }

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
            var btnNo = MakeButton("Cancelar (Esc)", "default", (s, e2) => { dlg.DialogResult = false; dlg.Close(); });
            btnNo.IsCancel = true;
            btnNo.Margin = new Thickness(0, 0, 8, 0);

            var btnDelete = MakeButton("Sim, Excluir Sala", "danger", (s, e2) => { dlg.DialogResult = true; dlg.Close(); });

            actionPanel.Children.Add(btnNo);
            actionPanel.Children.Add(btnDelete);

            stack.Children.Add(txtQuestion);
            stack.Children.Add(actionPanel);

            KeyboardNavigation.SetTabNavigation(stack, KeyboardNavigationMode.Cycle);
            dlg.Content = stack;
            ApplyStyleRecursive(stack, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));

            dlg.Loaded += (s, e2) => btnNo.Focus();
            dlg.ShowDialog();
        }

        /// <summary>
        /// The active room fields and UI change before any await. Messages, recordings and
        /// participants then load in the background.
        /// </summary>
        private async Task SelectRoomAsync(RoomDto room)
        {
            if (room == null) return;
            _activeRoomId = room.id;
            _activeRoomTitle = room.title;
            UpdateActiveRoomHeader();
            UpdateVoiceButtons();
            UpdateModeButtons();
            _ = LoadRoomMessagesAsync(true);
            _ = LoadRoomRecordingsAsync(true);
            _ = RefreshParticipantsAsync();

            try
            {
                var detail = await _audio.Api.GetRoomAsync(room.id);
                // Fresh details replace the stored entry only when the room is still in _rooms.
                // Errors while fetching leave the old entry as it was.
                int idx = _rooms.FindIndex(r => r.id == room.id);
                if (idx >= 0)
                {
                    _rooms[idx] = detail.room;
                    _activeRoomTitle = detail.room.title;
                }
            }
            catch { }
        }

        private void UpdateActiveRoomHeader()
        {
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
            // The count starts from the live participants and is replaced by the reconciled member
            // count when the active room is in _rooms.
            int memberSum = _participants.Count;
            for (int i = 0; i < _rooms.Count; i++)
            {
                if (_rooms[i].id == _activeRoomId)
                {
                    List<string> idCheck;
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
                // Bitrate is held in bits per second. For example, 32000 shows as 32 kbps.
                _txtCodecBadge.Text = $"Opus • {(_prefs.Bitrate / 1000)} kbps";
            }
        }

        private void UpdateVoiceButtons()
        {
            _btnConnectVoice.Content = _voiceConnected ? "Desconectar Voz ao Vivo" : "Conectar Voz ao Vivo (LiveKit)";
            // The connect button is always collapsed, but its text and tag are kept up to date.
            _btnConnectVoice.Visibility = Visibility.Collapsed;
            _btnConnectVoice.Tag = _voiceConnected ? "danger" : "success";
            _btnLiveMic.IsEnabled = _voiceConnected;
            _btnLiveMic.Content = _liveMicOn ? "Desativar microfone (Ctrl+M)" : "Ativar microfone (Ctrl+M)";
            _btnLiveMic.Tag = _liveMicOn ? "danger" : "default";
            AutomationProperties.SetName(_btnLiveMic,
                _liveMicOn
                    ? "Microfone ativado (Ctrl mais M para desativar)"
                    : "Microfone desativado (Ctrl mais M para ativar)");
            ApplyThemeAndTypography();
        }

        private async Task ToggleVoiceConnectionAsync()
        {
            if (_voiceConnected)
            {
                try
                {
                    _audio.PlayEarconFireAndForget("leaveRoom");
                    _audio.StopTestAudio();
                    _audio.SetPlaybackSpatialSink(null);
                    _audio.StopMic();
                    await _audio.DisconnectLiveKitRoomAsync();
                    _voiceConnected = false;
                    _liveMicOn = false;
                    _joinedRoomId = null;
                    _participants.Clear();
                    UpdateVoiceButtons();
                    UpdateActiveRoomHeader();
                    Announce("Voz desconectada com sucesso. Sons e caixa de diálogo no mudo.", false);
                }
                catch (Exception ex)
                {
                    Announce("Erro ao desconectar: " + ex.Message, true);
                }
            }
            else if (!string.IsNullOrEmpty(_activeRoomId))
            {
                int idx = _rooms.FindIndex(r => r.id == _activeRoomId);
                if (idx >= 0)
                {
                    _ = EnterRoomAndConnectAsync(_rooms[idx]);
                }
            }
            else if (_roomsTree.SelectedItem is RoomDto r)
            {
                _ = EnterRoomAndConnectAsync(r);
            }
            else
            {
                Announce("Escolha uma sala na árvore primeiro.", true);
            }
        }

        private async Task ToggleLiveMicAsync()
        {
            if (!_voiceConnected)
            {
                Announce("Conecte-se à sala para ativar o microfone vivo.", true);
                return;
            }

            try
            {
                if (_liveMicOn)
                {
                    _audio.StopMic();
                    _liveMicOn = false;
                    _audio.PlayEarconFireAndForget("micOff");
                    Announce("Microfone vivo desativado. Sons e movimentos podem continuar para os outros usuarios.", false);
                }
                else
                {
                    await _audio.EnableMicAsync();
                    _liveMicOn = true;
                    _audio.PlayEarconFireAndForget("micOn");
                    Announce("Microfone vivo ativado. Ctrl mais M desativa.", false);
                }
            }
            catch (Exception ex)
            {
                _liveMicOn = false;
                Announce("Erro ao alternar microfone: " + ex.Message, true);
            }

            UpdateVoiceButtons();
        }

        private void UpdateModeButtons()
        {
            var palette = ThemePalette.ForName(_prefs.Theme);

            if (_btnRoomRecordVoice != null)
            {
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
                UpdateDmComposerAction();
            }

            if (_btnDmCancelRecord != null)
            {
                _btnDmCancelRecord.Visibility = (_isRecording && _recordingScope == "dm") ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Toggling in the scope that is recording stops and sends. A request from the other scope
        /// is refused, so only one recording runs at a time.
        /// </summary>
        private async Task ToggleRecordingAsync(string scope, string targetId)
        {
            if (_isRecording)
            {
                if (_recordingScope == scope)
                {
                    await StopRecordingAsync();
                }
                else
                {
                    Announce("Ação ignorada: você já está gravando uma mensagem de voz nesta conversa. Pare a gravação atual para iniciar outra.", false);
                }
            }
            else
            {
                await StartRecordingAsync(scope, targetId);
            }
        }

        private async Task StartRecordingAsync(string scope, string targetId)
        {
            if (_isRecording)
            {
                Announce("Você já está gravando uma mensagem de voz.", false);
                return;
            }

            string conditionError;
            if (scope == "room" && !CanSendRoomMessages(out conditionError))
            {
                Announce(conditionError, false);
                return;
            }
            if (scope == "dm" && !CanSendDirectMessages(out conditionError))
            {
                Announce(conditionError, false);
                return;
            }

            try
            {
                await _audio.StartRecordingAsync();
                // Recording state changes only after the audio layer has started. A failed start
                // leaves the flags untouched.
                _isRecording = true;
                _recordingScope = scope;
                _recordStopping = false;
                _recTimer.Start();
                _audio.PlayEarconFireAndForget("micOn");
                _audio.PlayEarconFireAndForget("chatSentVoice");
                UpdateModeButtons();
                Announce("Gravando mensagem de voz. Pressione espaço para parar.", false);
            }
            catch (Exception ex)
            {
                Announce("Erro ao iniciar gravação: " + ex.Message, true);
            }
        }

        private async Task StopRecordingAsync()
        {
            // _recordStopping blocks a second stop while the first is still awaiting the audio
            // layer.
            if (!_isRecording || _recordStopping) return;
            _recordStopping = true;

            string scope = _recordingScope;
            // The target is captured before the await, so changing room or contact during the stop
            // does not redirect it. The note is still dropped when the target is empty.
            string targetId = scope == "room" ? _activeRoomId : _activeContactId;

            try
            {
                RecordedNoteArgs args = await _audio.StopRecordingAsync();
                _isRecording = false;
                _recordStopping = false;
                _recTimer.Stop();
                _txtRecTimer.Text = "00:00";
                _barMicLevel.Value = 0;
                _txtMicLevel.Text = "Nível de Voz: Aguardando microfone";
                _audio.PlayEarconFireAndForget("micOff");
                UpdateModeButtons();

                if (args != null && !string.IsNullOrWhiteSpace(targetId))
                {
                    await HandleRecordedNoteAsync(args);
                }
                else
                {
                    Announce("Nota de voz descartada por falta de alvo ou áudio inválido.", false);
                }
            }
            catch (Exception ex)
            {
                _isRecording = false;
                _recordStopping = false;
                _recTimer.Stop();
                Announce("Erro ao parar gravação: " + ex.Message, true);
                UpdateModeButtons();
            }
        }

        /// <summary>
        /// Cancelling stops the audio layer and throws the result away, so nothing is uploaded.
        /// </summary>
        private async Task CancelRecordingAsync()
        {
            if (!_isRecording) return;

            try
            {
                await _audio.StopRecordingAsync();
                _isRecording = false;
                _recordStopping = false;
                _recTimer.Stop();
                _txtRecTimer.Text = "00:00";
                _barMicLevel.Value = 0;
                _txtMicLevel.Text = "Nível de Voz: Aguardando microfone";
                _audio.PlayEarconFireAndForget("cancelled");
                UpdateModeButtons();
                Announce("Gravação de áudio de voz cancelada com sucesso.", false);
            }
            catch (Exception ex)
            {
                _isRecording = false;
                _recordStopping = false;
                _recTimer.Stop();
                Announce("Erro ao cancelar gravação: " + ex.Message, true);
                UpdateModeButtons();
            }
        }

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

        private async Task GenerateTestAudioAsync(string scope, string targetId)
        {
            Announce("Gerando áudio de teste a 990 Hertz e tocando...", false);
            try
            {
                // A duration of zero or less falls back to "2s".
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
                // The cached test audio is deleted after 12 s.
                _audio.ScheduleCacheDeletion(cachePath, 12000);

                await _audio.PlayRecordingLocallyAsync(transcodeArgs);

                AddRoomTextEntry(new RoomMessageDto
                {
                    id = "test-" + Guid.NewGuid().ToString("N"),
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

        private async Task HandleRecordedNoteAsync(RecordedNoteArgs args)
        {
            string scope = args.Scope;
            string targetId = args.TargetId;
            string cachePath = args.FilePath;

            // Without a local output folder, the cached note is scheduled for deletion after 30 s.
            bool localCopy = _prefs.SaveLocalOutput && !string.IsNullOrWhiteSpace(_prefs.FileOutputFolder);

            if (!localCopy)
            {
                _audio.ScheduleCacheDeletion(cachePath, 30000);
            }

            long size = new FileInfo(cachePath).Length;

            if (scope == "room")
            {
                FeedEntry entry = new FeedEntry
                {
                    Key = "local-rec-" + Guid.NewGuid().ToString("N"),
                    IsAudio = true,
                    Scope = "room",
                    RemoteId = "",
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
                    // The output folder is named after the room title, or after the contact for a
                    // direct message. The name is sanitized first.
                    string datePart = scope == "room" ? _activeRoomTitle : (_contacts.FirstOrDefault(c => c.id == _activeContactId)?.display_name ?? "Chat");
                    string safeDate = ToSafePathComponent(datePart);
                    string dayFolder = Path.Combine(_prefs.FileOutputFolder, safeDate);
                    // File names have one-second resolution, so two notes saved in the same second
                    // to the same folder get the same name.
                    string fileName = $"rec_{DateTime.Now:HHmmss}.{args.MediaType}";
                    string destFile = Path.Combine(dayFolder, fileName);
                    TryFileTransferAccess(dayFolder, true);
                    await _audio.SaveRecordingToFileAsync(cachePath, destFile);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                await UploadRecordingFireAndForgetAsync(scope, targetId, args, 6);
            }
            catch (Exception ex)
            {
                // A 404 or Not Found means the room or conversation is gone, so no retry time is
                // announced.
                if (ex.Message.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    ex.Message.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Announce("Falha no envio de voz: o servidor não encontrou o destino. Verifique se você ainda faz parte da sala ou da conversa direta.", false);
                    AddSystemRoomEvent("Falha no envio de voz: destino não encontrado ou você foi removido.");
                }
                else
                {
                    // The default wait is 8 s. It is overridden by a number after
                    // "retry_after_seconds" in the message. For example, "retry_after_seconds": 15
                    // gives 15.
                    int retrySeconds = 8;
                    var retryMatch = System.Text.RegularExpressions.Regex.Match(ex.Message, @"(?i)retry_after_seconds[^0-9]*(\d+)");
                    if (retryMatch.Success) int.TryParse(retryMatch.Groups[1].Value, out retrySeconds);
                    Announce($"Upload pendente: o servidor pediu para tentar novamente em {retrySeconds} segundos. A gravação local segue disponível.", false);
                    AddSystemRoomEvent($"Upload pendente: tentaremos publicar novamente em {retrySeconds}s.");
                }
            }
        }

        private async Task LoadRoomRecordingsAsync(bool reset)
        {
            if (string.IsNullOrEmpty(_activeRoomId)) return;

            try
            {
                List<RoomRecordingDto> recs = await _audio.Api.GetRoomRecordingsAsync(_activeRoomId);
                bool changed = false;

                foreach (RoomRecordingDto r in recs)
                {
                    // Uploads still pending are skipped, so they do not appear twice next to the
                    // local entry added for them.
                    if (_audio.IsUploadPendingRecordingId(r.id))
                    {
                        continue;
                    }

                    // The extension comes from media_type, then from codec, then defaults to wav.
                    string mediaType = string.IsNullOrWhiteSpace(r.media_type) ? (r.codec ?? "wav") : r.media_type;
                    string cachePath;
                    try
                    {
                        cachePath = await _audio.DownloadRecordingAsync(r.download_url, r.id + "." + mediaType);
                    }
                    catch
                    {
                        // A recording that fails to download is left out of this pass and can be
                        // picked up on a later load.
                        continue;
                    }

                    bool exists = false;
                    foreach (FeedEntry e in _roomFeed)
                    {
                        // Entries are deduplicated by server id, so repeated loads never add the
                        // same recording twice.
                        if (e.RemoteId == r.id)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (exists) continue;

                    changed = true;

                    string senderName = ResolveUserName(r.sender_id);

                    FeedEntry entry = new FeedEntry
                    {
                        Key = "room-rec-" + r.id,
                        IsAudio = true,
                        Scope = "room",
                        RemoteId = r.id,
                        SenderName = senderName,
                        TimeText = ShortTime(r.created_at),
                        Author = $"{senderName} • {ShortTime(r.created_at)}",
                        Text = $"Mensagem de voz ({r.codec}) - Pressione Enter para reproduzir localmente",
                        Codec = r.codec,
                        CacheFile = cachePath
                    };
                    _roomFeed.Add(entry);
                }

                if (changed)
                {
                    // The feed is capped at 80 only when something was added. The oldest entries
                    // are dropped first.
                    TrimFeed(_roomFeed, 80);
                    _txtRoomAudioCount.Text = $"{_roomFeed.Count} item(ns) na sala";
                }
            }
            catch (Exception ex)
            {
                Announce("Erro ao carregar gravações da sala: " + ex.Message, false);
            }
        }

        private async Task SendRoomChatMessageAsync()
        {
            string err;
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

                var prepareArgs = new QuaroNia.MessageDraftArgs
                {
                    Text = text,
                    MediaFilePath = _draftMediaFilePath,
                    MediaType = _draftMediaType,
                    TranscodeSuffix = _draftTranscodeSuffix
                };

                MessageDraftPayload payload = await _audio.PrepareMessageMediaAsync(prepareArgs);

                // When the payload reports no size, the byte length of the file is used instead.
                long payloadSize = payload.SizeBytes > 0 ? payload.SizeBytes : payload.File.Data.LongLength;
                // The optimistic entry is shown before the upload starts. Its key is passed to the
                // upload so that entry can be found again later.
                var optimisticEntry = new FeedEntry
                {
                    Key = "optimistic-room-" + Guid.NewGuid().ToString("N"),
                    IsAudio = false,
                    IsSystem = true,
                    Scope = "room",
                    RemoteId = "uploading_optimistic",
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

                // When the output folder could not be written, a copy goes to the cache folder
                // instead. A tick prefix keeps repeated names distinct.
                if (savedPath == null && _prefs.SaveLocalOutput)
                {
                    string tempDir = _audio.CacheDir;
                    Directory.CreateDirectory(tempDir);
                    string safeFileName = ToSafePathComponent(payload.File.FileName);
                    savedPath = Path.Combine(tempDir, $"chat_{DateTime.UtcNow.Ticks}_{safeFileName}");
                    try { File.WriteAllBytes(savedPath, payload.File.Data); }
                    catch { savedPath = null; }
                }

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
                // The finally block re-enables the composer and returns focus to it on both
                // success and failure.
                _roomChatInput.IsEnabled = true;
                _btnAttachRoomMedia.IsEnabled = true;
                _btnSendRoomChat.IsEnabled = true;
                _btnSendRoomChat.Content = "Enviar Mensagem";
                _roomChatInput.Focus();
            }
        }

        private async Task LoadRoomMessagesAsync(bool initial)
        {
            if (string.IsNullOrEmpty(_activeRoomId)) return;
            // This guard keeps polls from overlapping. It is always cleared in finally.
            if (_messagePollInFlight) return;
            _messagePollInFlight = true;
            try
            {
                List<RoomMessageDto> messages = await _audio.Api.GetRoomMessagesAsync(_activeRoomId);
                int unreadCount = 0;
                long latestSeq = 0;

                // The initial load takes every message. Later polls take only messages after the
                // stored baseline sequence.
                long pendingSince = initial ? 0 : _roomMessageBaselineSeq;
                long queuedSince = pendingSince;
                foreach (RoomMessageDto m in messages)
                {
                    if (m.seq <= pendingSince) continue;
                    // On the initial load, messages go straight into the feed. Later polls queue
                    // them as realtime events instead.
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
                // After a poll, the baseline moves to the highest queued sequence, so those
                // messages are not queued again.
                if (!initial) _roomMessageBaselineSeq = queuedSince;
                TrimFeed(_roomFeed, 120);
                latestSeq = TrackedRoomMessageRevision();

                if (initial)
                {
                    long baseline = Api.LatestMessageSequence(messages);
                    // Math.Max keeps the baseline from moving backwards when the initial list is
                    // older than what has already been seen.
                    _roomMessageBaselineSeq = Math.Max(baseline, _roomMessageBaselineSeq);
                    _roomLastAuditSeq = Math.Max(_audio.Api.RoomLastAuditSeq(_activeRoomId), latestSeq);
                }
                else
                {
                    foreach (RoomMessageDto m in messages)
                    {
                        if (m.sender_id != _me?.id && (_viewCombo == null || _viewCombo.SelectedIndex != 0))
                        {
                            unreadCount++;
                        }
                    }
                }

                // The unread badge is shown only when the view combo is not on its first item. It
                // replaces the content of the item tagged "chats".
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
                // Errors during the initial load are ignored. Errors during later polls are
                // reported to monitoring.
                if (!initial) ReportMonitorError(ex);
            }
            finally
            {
                _messagePollInFlight = false;
            }
        }

        private void AddRoomTextEntry(RoomMessageDto m, bool announceInBackground)
        {
            // Keys use the same "room-msg-" prefix as loaded messages, so a message that is
            // already shown is not added again.
            string key = "room-msg-" + m.id;
            foreach (FeedEntry e in _roomFeed)
            {
                if (e.Key == key) return;
            }

            string senderName = string.IsNullOrWhiteSpace(m.sender_name) ? ResolveUserName(m.sender_id) : m.sender_name;
            // The user's own messages are labelled with the username, whatever sender_name says.
            if (_me != null && m.sender_id == _me.id)
            {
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

            if (announceInBackground)
            {
                _audio.PlayEarconFireAndForget("newMsg");
                Announce($"{senderName} disse: {m.text}", false);
            }
        }

        private void AddOrUpdateRoomAudio(RoomRecordingDto r, string cachePath, long sizeBytes)
        {
            // Keys use the same "room-rec-" prefix as LoadRoomRecordingsAsync, so both paths agree
            // on duplicates.
            string key = "room-rec-" + r.id;
            foreach (FeedEntry e in _roomFeed)
            {
                if (e.Key == key) return;
            }

            string senderName = ResolveUserName(r.sender_id);
            string timeStr = ShortTime(r.created_at);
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
            // System events trim the shared feed to 60 items, while other paths allow 80 or 120.
            // Which cap applies depends on the last call made.
            TrimFeed(_roomFeed, 60);
        }

        private static void TrimFeed(ObservableCollection<FeedEntry> feed, int maxItems)
        {
            // Items are removed from the front, so the oldest entries go first.
            while (feed.Count > maxItems)
            {
                feed.RemoveAt(0);
            }
        }

        private async Task PlayFeedAudioAsync(FeedEntry entry)
        {
            if (entry == null || !entry.IsAudio) return;
            try
            {
                string path = await ResolveFeedAudioPathAsync(entry, false);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    Announce("Áudio indisponível para reprodução.", false);
                    return;
                }

                await _audio.PlayRecordingLocallyAsync(new RecordedNoteArgs { FilePath = path, CodecsProcessedWith = "none" });
            }
            catch (Exception ex)
            {
                Announce("Erro na reprodução de áudio: " + ex.Message, false);
            }
            finally
            {
                // Playback state is cleared even when playback fails or the file is missing.
                _audio.ClearCurrentPlayback();
            }
        }

        private async Task<bool> PlayNextFeedAudioAsync(string endedKey)
        {
            FeedEntry next = await Task.Run(() =>
            {
                // Returns the first uncancelled audio entry after endedKey. If endedKey is not in
                // the feed, the result is null.
                bool sawCurrent = false;
                for (int i = 0; i < _roomFeed.Count; i++)
                {
                    FeedEntry e = _roomFeed[i];
                    if (!sawCurrent)
                    {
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

            // The end of the audio list is signalled with an earcon and the method returns false.
            _audio.PlayEarconFireAndForget("playlistLoop");
            return false;
        }

        private async Task ExportFeedAudioAsync(FeedEntry entry)
        {
            if (entry == null || !entry.IsAudio) return;
            try
            {
                string sourcePath = entry.CacheFile;
                if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                {
                    // When the cached file is missing, a room recording is downloaded again from
                    // the active room. The entry is assumed to belong to the room that is active
                    // now.
                    if (string.Equals(entry.Scope, "room", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.RemoteId))
                    {
                        string downloadUrl = _audio.Api.ResolveUrl("/api/rooms/" + Uri.EscapeDataString(_activeRoomId) + "/recordings/" + Uri.EscapeDataString(entry.RemoteId) + "/download");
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

                _activeMenuEntry = entry;
                ContextMenu menu = new ContextMenu();

                MenuItem miPng = new MenuItem { Header = "Exportar PNG (.png)" };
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
                // The original format keeps the source file's own extension.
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
            // Only the newest feed entry is checked. If it is text, nothing is played, even when
            // older audio exists.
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

        private async Task LoadContactsAsync(string query)
        {
            string search = query ?? "";
            string url = "/api/directory/search?query=" + Uri.EscapeDataString(search);
            List<ProfileDto> contacts = await _audio.Api.GetAsync<List<ProfileDto>>(url);
            // The contact list is rebuilt under the lock and sorted by display name, ignoring
            // case.
            lock (_contacts)
            {
                _contacts.Clear();
                _contacts.AddRange(contacts ?? new List<ProfileDto>());
                _contacts.Sort((a, b) => string.Compare(a.display_name, b.display_name, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrEmpty(_activeContactId))
            {
                // The open conversation has its unread count reset after each reload.
                ProfileDto c = _contacts.Find(x => x.id == _activeContactId);
                if (c != null)
                {
                    c.unread_count = 0;
                }
            }
        }

        private void UpdateStartCallButtonVisibility()
        {
            if (_btnStartCall == null) return;
            bool isContactSelected = !string.IsNullOrEmpty(_activeContactId);
            // The call buttons are hidden while a call is ringing or accepted. They are shown only
            // when a contact is selected.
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

        private async Task SelectContactAsync(ProfileDto contact)
        {
            if (contact == null) return;
            _activeContactId = contact.id;

            _dmHeader.Text = "Conversa Privada com " + contact.display_name;
            UpdateStartCallButtonVisibility();
            UpdateModeButtons();

            // The DM audio feed is cleared before the new conversation loads, so items from the
            // previous contact do not stay on screen.
            if (_dmAudioFeed != null) _dmAudioFeed.Clear();

            _audio.PlayEarconFireAndForget("dmOpen");
            Announce("Abrindo IM com " + contact.display_name, false);
            _ = LoadChatMessagesAsync(true);
        }
    }
}
