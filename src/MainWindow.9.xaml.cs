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
        private async Task EnterRoomAsync(RoomDto? room, bool skipPasswordPrompt = false)
        {
            if (room == null) return;

            // The password prompt is skipped for admins, for the room owner, when the caller
            // passes skipPasswordPrompt, and when this room is already the joined one, so
            // re-entering the current room never asks again.
            if (room.has_password && !skipPasswordPrompt && !IsAdmin && (_me == null || room.owner_id != _me.id) && _joinedRoomId != room.id)
            {
                string? pwd = PromptRoomPassword(room);
                if (pwd == null)
                {
                    Announce($"Entrada na sala {room.title} cancelada.");
                    return;
                }
                try
                {
                    await _api.JoinRoomWithPasswordAsync(room.id, pwd);
                }
                catch (ApiException ex)
                {
                    _audio.PlayEarconFireAndForget("error");
                    // A 403 is announced as a wrong password. Any other API status falls back to
                    // the server message.
                    Announce(ex.StatusCode == 403 ? $"Senha incorreta. Você não entrou na sala {room.title}." : $"Não foi possível entrar na sala: {ex.Message}", true);
                    return;
                }
                catch (Exception ex)
                {
                    Announce($"Não foi possível entrar na sala: {ex.Message}", true);
                    return;
                }
            }

            // This must be read before _activeRoomId is overwritten, or a room switch would never
            // be detected and the old room's feed and positions would carry over.
            bool roomChanged = _activeRoomId != room.id;
            _activeRoomId = room.id;
            _activeRoomTitle = room.title;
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
            // sees the joined room whether or not the voice connect succeeds.
            try { await _api.PingRoomPresenceAsync(_joinedRoomId); } catch { }
            // A voice connection to the same room is kept. A connection to a different room is
            // torn down by hand first so that ToggleVoiceConnectionAsync, which disconnects when
            // _voiceConnected is true, connects to the new room instead.
            if (!_voiceConnected || roomChanged)
            {
                if (_voiceConnected)
                {
                    try { await _audio.LeaveRoomAsync(); } catch { }
                    _voiceConnected = false;
                    _liveMicOn = false;
                }
                await ToggleVoiceConnectionAsync();
            }
            try { await _api.PingRoomPresenceAsync(_joinedRoomId); } catch { }
            await LoadRoomsAsync();
            // sala tem conversa (gravação ou transcrição): carrega sem tocar nada (silencioso)
            await LoadRoomRecordingsAsync(reset: true);
            await LoadRoomMessagesAsync(silent: true);
        }

        private async Task LeaveCurrentRoomAsync()
        {
            // Push-to-talk is released before anything else, even when there turns out to be no
            // room to leave.
            if (_pttLiveActive || _pttWaitingFloor)
                await ReleasePttLiveAsync("Saída da sala");
            if (!_voiceConnected && string.IsNullOrEmpty(_joinedRoomId))
            {
                Announce("Você não está conectado em nenhuma sala no momento.");
                return;
            }

            // The title is captured up front so the final announcement still names the room after
            // the joined state is cleared.
            string roomTitle = _activeRoomTitle;
            SetJoinedRoom(null);
            if (_voiceConnected)
                await ToggleVoiceConnectionAsync();

            try { await _api.LeaveRoomPresenceAsync(); } catch { }
            ClearRoomContent();
            await LoadRoomsAsync();
            Announce($"Você saiu da sala {roomTitle}.", true);
        }

        private async Task DeleteRoomAsync(RoomDto room)
        {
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
            var btnNo = new Button { Content = "Não", Width = 70, Height = 28, Margin = new Thickness(5, 0, 0, 0), IsDefault = true };
            btnYes.Click += async (s, e) =>
            {
                try
                {
                    // Voice is dropped directly rather than through ToggleVoiceConnectionAsync, so
                    // no "left voice" announcement or earcon plays before the deletion result.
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
                    // If the delete call throws, the joined state has already been cleared, but
                    // the active room and its content stay as they were.
                    await _api.DeleteRoomAsync(room.id);
                    confirm.Close();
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
                    confirm.Close();
                    _audio.PlayEarconFireAndForget("error");
                    Announce($"Não foi possível excluir a sala: {ex.Message}", true);
                }
            };
            btnNo.Click += (s, e) => confirm.Close();
            btnPanel.Children.Add(btnYes);
            btnPanel.Children.Add(btnNo);
            panel.Children.Add(btnPanel);
            confirm.Content = panel;
            // Focus starts on "Não", which is also the default button, so pressing Enter cancels
            // instead of deleting.
            confirm.Loaded += (s, e) => btnNo.Focus();
            // ShowDialog blocks, so the returned task completes only after the dialog closes. The
            // async Yes handler can still be running at that point.
            confirm.ShowDialog();
        }

        private async Task SelectRoomAsync(RoomDto? room)
        {
            if (room == null) return;

            bool roomChanged = _activeRoomId != room.id;
            _activeRoomId = room.id;
            _activeRoomTitle = room.title;
            // Unlike EnterRoomAsync, the playback positions and feed reset here even when the same
            // room is selected again.
            _lastRoomRecId = 0;
            _lastRoomMsgId = 0;
            _roomFeed.Clear();
            if (_voiceConnected && roomChanged)
            {
                // sai da voz da sala anterior e entra na nova
                await ToggleVoiceConnectionAsync();
                await ToggleVoiceConnectionAsync();
            }
            else
            {
                // Only the no-reconnect path refreshes the tree and header here, because the
                // toggle calls already do that.
                RebuildRoomsTree();
                UpdateActiveRoomHeader();
            }
            await LoadRoomRecordingsAsync(reset: true);
            await LoadRoomMessagesAsync(silent: true);
            _audio.PlayEarconFireAndForget("roomJoin");
            Announce($"Sala selecionada: {room.title}.");
        }

        private async Task ToggleVoiceConnectionAsync()
        {
            try
            {
                if (_voiceConnected)
                {
                    await _audio.LeaveRoomAsync();
                    // _participants is emptied on disconnect so that no speakers from the old call
                    // remain listed.
                    _callVoiceId = null; _voiceConnected = false; _liveMicOn = false; _participants.Clear();
                    _audio.PlayEarconFireAndForget("roomLeave");
                    UpdateVoiceButtons();
                    RebuildRoomsTree();
                    UpdateActiveRoomHeader();
                    Announce("Saiu da voz ao vivo.");
                    return;
                }
                if (string.IsNullOrEmpty(_activeRoomId) && (_roomsTree.SelectedItem as TreeViewItem)?.Tag is RoomDto)
                { await EnterSelectedRoomAsync(); return; }
                if (string.IsNullOrEmpty(_activeRoomId))
                {
                    Announce("Nenhuma sala selecionada. Crie uma sala ou escolha uma na Árvore de Salas.", true);
                    return;
                }
                Announce($"Conectando na sala de voz {_activeRoomTitle}...");
                await EnsureAudioReadyWithPrefsAsync();
                var voice = await _api.GetVoiceTokenAsync(_activeRoomId);
                VoiceConnectionDto connectionInfo = voice;
                // The room's audio settings are stored before joining so later changes can be
                // compared against what was actually applied.
                _appliedRoomAudio = AudioOfRoom(_activeRoomId);
                await _audio.JoinRoomAsync(connectionInfo.url, connectionInfo.token, _appliedRoomAudio);
                _callVoiceId = null;
                _voiceConnected = true;
                // The joined room is set only after the audio join succeeds. If any earlier step
                // throws, only the error earcon and message happen and the state stays
                // disconnected.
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
    }
}
