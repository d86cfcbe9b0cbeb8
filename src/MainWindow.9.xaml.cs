/*
 * Joins, leaves, selects and deletes chat rooms, and connects or disconnects the live voice link
 * of the active room. All of these methods work on shared window state: the active room id and
 * title, the joined room set through SetJoinedRoom, the _voiceConnected and _liveMicOn flags, and
 * the feed read positions. EnterRoomAndConnectAsync runs the full path: an optional password
 * check, then setting the active and joined room, then a presence ping, a voice token and the
 * audio join, and finally reloading the rooms list, recordings and messages. SelectRoomAsync and
 * LeaveCurrentRoomAsync reuse ToggleVoiceConnectionAsync for the voice part, and that method only
 * flips the link for whichever room is active at the time of the call.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        async Task EnterRoomAndConnectAsync(RoomDto room, bool skipPasswordPrompt = false)
        {
            if (room == null) return;

            // The password is asked only when the room has one, the caller did not skip the
            // prompt, the user is not an admin, does not own the room and has not already joined
            // it. When _me is null, the owner test cannot pass, so the prompt is shown.
            if (room.has_password && !skipPasswordPrompt && !IsAdmin && (_me == null || room.owner_id != _me.id) && _joinedRoomId != room.id)
            {
                string? pwd = PromptRoomPassword(room);
                // A null result means the dialog was cancelled, which is not the same as an empty
                // password.
                if (pwd == null)
                {
                    Announce($"Entrada na sala {room.title} cancelada.");
                    return;
                }
                try
                {
                    Announce("Verificando acesso...", false);
                    try
                    {
                        await _api.JoinRoomWithPasswordAsync(room.id, pwd);
                    }
                    catch (ApiException ex) when (ex.StatusCode == 403)
                    {
                        // A wrong password gets one second chance. A second failure goes to the
                        // catches below.
                        Announce("Senha incorreta.", true);
                        pwd = PromptRoomPassword(room);
                        // A cancelled or blank second attempt returns quietly, with no
                        // announcement and no room change.
                        if (string.IsNullOrWhiteSpace(pwd)) return;
                        await _api.JoinRoomWithPasswordAsync(room.id, pwd);
                    }
                }
                catch (ApiException ex)
                {
                    _audio.PlayEarconFireAndForget("error");
                    // Reached by a first non-403 failure or by a 403 on the second attempt. Either
                    // way the method returns before any room state is touched.
                    Announce(ex.StatusCode == 403 ? $"Senha incorreta. Você não entrou na sala {room.title}." : $"Não foi possível entrar na sala: {ex.Message}", true);
                    MessageBox.Show(this, "Senha incorreta ou acesso negado: " + ex.Message, "Erro de Autenticação", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                catch (Exception ex)
                {
                    Announce($"Não foi possível entrar na sala: {ex.Message}", true);
                    return;
                }
            }

            // This is computed before _activeRoomId is overwritten. A true value clears the feed
            // positions below and forces the voice link to be rebuilt.
            bool roomChanged = _activeRoomId != room.id;
            _activeRoomId = room.id;
            _activeRoomTitle = room.title;
            // The joined room must be set before the presence ping, because the ping sends
            // _joinedRoomId.
            SetJoinedRoom(room.id);
            if (roomChanged)
            {
                // zera a posição da última transcrição/gravação que o leitor tocou
                // pra troca de sala tocar desde o início da conversa
                _lastRoomRecId = 0;
                _lastRoomMsgId = 0;
                _roomFeed.Clear();
            }
            // Presence is pinged before the voice step and pinged again after it, so the server
            // sees the joined room while the voice connects. A failed voice step leaves it again.
            try { await _api.PingRoomPresenceAsync(_joinedRoomId); } catch { }
            // A voice connection to the same room is kept. A connection to a different room is
            // torn down by hand first, so the join below starts from a disconnected state.
            if (!_voiceConnected || roomChanged)
            {
                try
                {
                    if (_voiceConnected)
                    {
                        try { await _audio.LeaveRoomAsync(); } catch { }
                        _voiceConnected = false;
                        _liveMicOn = false;
                    }

                    Announce("Solicitando autorização...", false);
                    // The token is requested before the flags change, so a refused token leaves
                    // _voiceConnected false when the catch below runs.
                    VoiceConnectionDto voice = await _api.GetVoiceTokenAsync(room.id);

                    _liveMicOn = false;
                    // The flags are set before the audio join. If JoinRoomAsync throws, the catch
                    // resets them along with the room state.
                    _voiceConnected = true;

                    Announce("Autorização concedida. Restaurando estilos de sala e codec de voz...", false);
                    await EnsureAudioReadyWithPrefsAsync();
                    // The room's audio settings are stored in _appliedRoomAudio so the same values
                    // used for the join stay on record.
                    _appliedRoomAudio = AudioOfRoom(room.id);
                    await _audio.JoinRoomAsync(voice.url, voice.token, _appliedRoomAudio);
                    _callVoiceId = null;
                    _audio.PlayEarconFireAndForget("roomJoin");
                    UpdateActiveRoomHeader();
                    UpdateVoiceButtons();

                    Announce(
                        $"Bem-vindo à sala {room.title}. " +
                        "Microfone fechado. Pressione Ctrl mais M para abrir o microfone.",
                        false
                    );
                }
                catch (Exception ex)
                {
                    // A failed voice step undoes the whole entry: it leaves the audio room, clears
                    // the active and joined room, and drops presence. The user ends up in no room,
                    // not in a room without voice.
                    try { await _audio.LeaveRoomAsync(); } catch { }
                    _voiceConnected = false;
                    _liveMicOn = false;
                    _activeRoomId = null;
                    _activeRoomTitle = "";
                    SetJoinedRoom(null);
                    try { await _api.LeaveRoomPresenceAsync(); } catch { }
                    UpdateActiveRoomHeader();
                    UpdateVoiceButtons();
                    ErrorLog.Write(ex);

                    string details = ex.Message;
                    // An ApiException carries its HTTP status apart from the server text, so the
                    // status is put in front of the details for the checks below.
                    if (ex is ApiException apiEx && apiEx.StatusCode > 0 && !details.Contains(apiEx.StatusCode.ToString())) details = $"HTTP {apiEx.StatusCode}: {details}";
                    string help = "O detalhe técnico foi gravado no arquivo erros.log da pasta de dados.";
                    // The checks run in order and the first match wins. For example, an
                    // ApiException with status 429 and message "Too Many Requests" becomes "HTTP
                    // 429: Too Many Requests". It contains neither 401/403 nor 404/"not found", so
                    // the 429 advice is picked.
                    if (details.Contains("401") || details.Contains("403") || details.Contains("Unauthorized"))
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

                    _audio.PlayEarconFireAndForget("error");
                    Announce("Falha ao entrar: " + details, false);
                    MessageBox.Show(this,
                        $"Não foi possível entrar na voz da sala.\n\nDetalhe técnico: {details}\n\n{help}",
                        "Erro de conexão de voz",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }
            }
            // The second ping follows the voice step, whether or not that step ran.
            try { await _api.PingRoomPresenceAsync(_joinedRoomId); } catch { }
            await LoadRoomsAsync();
            // sala tem conversa (gravação ou transcrição): carrega sem tocar nada (silencioso)
            await LoadRoomRecordingsAsync(reset: true);
            await LoadRoomMessagesAsync(silent: true);
        }

        private async Task LeaveCurrentRoomAsync()
        {
            // An open or pending push-to-talk turn is released first, so the floor is not held
            // after the room is gone.
            if (_pttLiveActive || _pttWaitingFloor)
                await ReleasePttLiveAsync("Saída da sala");
            // There is nothing to leave only when there is neither a voice link nor a joined room.
            // Either one alone still goes through the teardown below.
            if (!_voiceConnected && string.IsNullOrEmpty(_joinedRoomId))
            {
                Announce("Você não está conectado em nenhuma sala no momento.");
                return;
            }

            // The title is read before the teardown calls, so the closing announcement names the
            // room that was left.
            string roomTitle = _activeRoomTitle;
            SetJoinedRoom(null);
            // With _voiceConnected true, ToggleVoiceConnectionAsync takes its disconnect branch
            // and clears the call, mic and participant state.
            if (_voiceConnected)
                await ToggleVoiceConnectionAsync();

            try { await _api.LeaveRoomPresenceAsync(); } catch { }
            ClearRoomContent();
            await LoadRoomsAsync();
            Announce($"Você saiu da sala {roomTitle}.", true);
        }

        private async Task DeleteRoomAsync(RoomDto room)
        {
            // A modal confirmation built in code. The returned Task completes when ShowDialog
            // returns, while the Yes handler runs as its own async lambda.
            var confirm = new Window
            {
                Title = "Excluir sala",
                Width = 380,
                Height = 180,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };
            var panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new Label { Content = $"Deseja realmente excluir a sala {room.title}?", Margin = new Thickness(0, 0, 0, 15) });
            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            var btnYes = new Button { Content = "Sim", Width = 70, Height = 28, Margin = new Thickness(5, 0, 0, 0) };
            // "Não" is the default button, and it receives focus on Loaded, so Enter cancels
            // unless the user moves to "Sim".
            var btnNo = new Button { Content = "Não", Width = 70, Height = 28, Margin = new Thickness(5, 0, 0, 0), IsDefault = true };
            btnYes.Click += async (s, e) =>
            {
                try
                {
                    // When the room being deleted is the joined one, its voice link is dropped
                    // before the delete request. This state stays cleared even if the request
                    // fails.
                    if (_joinedRoomId == room.id)
                    {
                        SetJoinedRoom(null);
                        if (_voiceConnected)
                        {
                            try { await _audio.LeaveRoomAsync(); } catch { }
                            _voiceConnected = false;
                            _liveMicOn = false;
                        }
                    }
                    await _api.DeleteRoomAsync(room.id);
                    confirm.Close();
                    // Active content is cleared only when the deleted room was the one displayed.
                    // Deleting another room leaves the current view as it is.
                    if (_activeRoomId == room.id)
                    {
                        _activeRoomId = null;
                        _activeRoomTitle = "";
                        ClearRoomContent();
                    }
                    await LoadRoomsAsync();
                    UpdateActiveRoomHeader();
                    _audio.PlayEarconFireAndForget("roomLeave");
                    Announce($"Sala {room.title} excluída com sucesso.", true);
                }
                catch (Exception ex)
                {
                    // On failure the dialog is closed as well, so the error is announced in the
                    // main window.
                    confirm.Close();
                    _audio.PlayEarconFireAndForget("error");
                    Announce($"Não foi possível excluir a sala: {ex.Message}", true);
                }
            };
            btnNo.Click += (s, e) => confirm.Close();
            // Esc closes the confirmation like the other dialogs' cancel buttons.
            btnNo.IsCancel = true;
            btnPanel.Children.Add(btnYes);
            btnPanel.Children.Add(btnNo);
            panel.Children.Add(btnPanel);
            confirm.Content = panel;
            confirm.Loaded += (s, e) => btnNo.Focus();
            confirm.ShowDialog();
        }

        private async Task SelectRoomAsync(RoomDto? room)
        {
            if (room == null) return;

            // This must be read before _activeRoomId changes. It decides whether an existing voice
            // link has to move.
            bool roomChanged = _activeRoomId != room.id;
            _activeRoomId = room.id;
            _activeRoomTitle = room.title;
            // Unlike EnterRoomAndConnectAsync, the playback positions and feed reset here even when the same
            // room is selected again.
            _lastRoomRecId = 0;
            _lastRoomMsgId = 0;
            _roomFeed.Clear();
            // The first toggle disconnects, because _voiceConnected is true. The second sees
            // _activeRoomId already set to the new room and connects there. Both toggles rebuild
            // the tree and header, which is why only the else branch does so itself.
            if (_voiceConnected && roomChanged)
            {
                // sai da voz da sala anterior e entra na nova
                await ToggleVoiceConnectionAsync();
                await ToggleVoiceConnectionAsync();
            }
            else
            {
                RebuildRoomsTree();
                UpdateActiveRoomHeader();
            }
            // The whole conversation of the selected room is loaded again without announcing each
            // item, to match the zeroed positions above.
            await LoadRoomRecordingsAsync(reset: true);
            await LoadRoomMessagesAsync(silent: true);
            _audio.PlayEarconFireAndForget("roomJoin");
            Announce($"Sala selecionada: {room.title}.");
        }

        private async Task ToggleVoiceConnectionAsync()
        {
            try
            {
                // Disconnect branch. The flags and participants are cleared only after
                // LeaveRoomAsync succeeds.
                if (_voiceConnected)
                {
                    try
                    {
                        await _audio.LeaveRoomAsync();
                    }
                    catch (Exception ex)
                    {
                        _audio.PlayEarconFireAndForget("error");
                        Announce("Erro ao desconectar: " + ex.Message, true);
                        // When leaving fails, _voiceConnected stays true, so the next toggle tries
                        // to disconnect again.
                        return;
                    }
                    _callVoiceId = null; _voiceConnected = false; _liveMicOn = false; _participants.Clear();
                    _audio.PlayEarconFireAndForget("roomLeave");
                    UpdateVoiceButtons();
                    RebuildRoomsTree();
                    UpdateActiveRoomHeader();
                    Announce("Saiu da voz ao vivo.");
                    return;
                }
                // With no active room but a room selected in the tree, the full entry path is
                // used, so password and presence handling still apply.
                if (string.IsNullOrEmpty(_activeRoomId) && (_roomsTree.SelectedItem as TreeViewItem)?.Tag is RoomDto)
                {
                    await EnterSelectedRoomAsync();
                    return;
                }
                if (string.IsNullOrEmpty(_activeRoomId))
                {
                    Announce("Nenhuma sala selecionada. Crie uma sala ou escolha uma na Árvore de Salas.", true);
                    return;
                }
                Announce($"Conectando na sala de voz {_activeRoomTitle}...");
                // Here the audio is prepared before the token is requested.
                // EnterRoomAndConnectAsync uses the opposite order.
                await EnsureAudioReadyWithPrefsAsync();
                var voice = await _api.GetVoiceTokenAsync(_activeRoomId);
                VoiceConnectionDto connectionInfo = voice;
                _appliedRoomAudio = AudioOfRoom(_activeRoomId);
                await _audio.JoinRoomAsync(connectionInfo.url, connectionInfo.token, _appliedRoomAudio);
                _callVoiceId = null;
                // The flag is set only after JoinRoomAsync returns. An exception in the steps
                // before it leaves the window disconnected, and the catch below only reports it.
                _voiceConnected = true;
                SetJoinedRoom(_activeRoomId);
                _audio.PlayEarconFireAndForget("roomJoin");
                UpdateVoiceButtons();
                UpdateActiveRoomHeader();
                Announce($"Conectado na voz ao vivo da sala {_activeRoomTitle}. Microfone fechado. Pressione Ctrl mais M para abrir o microfone.");
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce($"Não foi possível conectar na voz: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Rebuilds the rooms tree without moving keyboard focus into it, for the callers that
        /// only refresh what the tree shows.
        /// </summary>
        private void RebuildRoomsTree()
        {
            RebuildRoomsTree(false);
        }

        /// <summary>
        /// Loads the active room's messages in the named form other callers use: a reset or a
        /// silent load is the initial load (whole history, nothing announced); otherwise only
        /// new messages are taken.
        /// </summary>
        private Task LoadRoomMessagesAsync(bool reset = false, bool silent = false)
        {
            // For example, LoadRoomMessagesAsync(silent: true) forwards true, and
            // LoadRoomMessagesAsync() with no arguments forwards false.
            return LoadRoomMessagesAsync(reset || silent);
        }
    }
}
