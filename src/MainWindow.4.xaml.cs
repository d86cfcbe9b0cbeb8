/*
 * Runs part of the main window's media features: the sound effect grid and its dialog, the
 * real-time channel's connection state and earcons, per-room audio settings, voice quality
 * reports, camera and video display, room music, and window shutdown. Room audio flows from a
 * fresh server snapshot to a signalling key, which is compared with the key last applied before
 * the voice capture is reconfigured. Joining a room builds a new MusicPanel and, when the
 * downloader exists, a worker chained after the previous one, so the old worker ends before the
 * new one reads its room's requests. Background work re-checks its cancellation token, and checks
 * that the panel it was started for is still current, before touching UI state through the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the main window's grid of nine effect buttons from the slots' current labels.
        /// </summary>
        private void RefreshEffectsGrid()
        {
            // With no grid there is nothing to fill; otherwise the old buttons are cleared so a
            // rebuild never doubles them.
            if (_fxGrid == null) return;
            _fxGrid.Children.Clear();
            for (int slot = 0; slot < 9; slot++)
            {
                // Copies the loop counter because the lambda captures a variable and a for loop
                // has only one counter variable; without the copy every button would play slot 9,
                // the counter's value after the loop.
                int s = slot;
                var b = MakeButton(EffectLabel(s), "default", (_, __) => PlayEffect(s));
                b.Margin = new Thickness(4);
                b.MinHeight = 56;
                // The accessible name adds the verb, so a screen reader says what pressing the
                // button does, not only the slot label.
                AutomationProperties.SetName(b, "Tocar " + EffectLabel(s));
                _fxGrid.Children.Add(b);
            }
            // Styles the new buttons with the current theme; the font size is 14 scaled by the
            // percent preference, so FontScale 125 gives 14 × 1.25 = 17.5.
            ApplyStyleRecursive(_fxGrid, ThemePalette.ForName(_prefs.Theme),
                14d * (_prefs.FontScale / 100d));
        }

        /// <summary>
        /// Builds a modal dialog with one row per slot, numbered 0 to 8 in code and shown as 1 to
        /// 9.
        /// </summary>
        private void ShowEffectsConfigDialog()
        {
            var dlg = CreateStyledDialog("Configurar efeitos sonoros", 620, 620);
            // The stack is wrapped in a scroll viewer below, so all nine rows stay reachable
            // within the 620-high window.
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock
            {
                Text = "Escolha um arquivo de áudio (até 10 MB) para cada número. Ctrl e o número tocam o efeito na sala ou na chamada.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
            });
            // Nine slots, the same count RefreshEffectsGrid draws; each row gets choose, listen
            // and remove buttons for one slot.
            for (int i = 0; i < 9; i++)
            {
                // Per-row copy of the counter, so each of the three button lambdas keeps its own
                // slot number.
                int slot = i;
                var label = new TextBlock { Text = EffectLabel(slot), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) };
                var row = new WrapPanel();
                // The caption uses slot + 1, so slot 0 appears as effect 1, matching the number
                // keys the help text names.
                var chooseBtn = MakeButton("Escolher arquivo para o efeito " + (slot + 1), "primary", (_, __) => ChooseEffectFile(slot));
                var testBtn = MakeButton("Ouvir", "default", (_, __) => PlayEffect(slot));
                // The accessible name tells screen reader users that this button plays the effect
                // only locally, which the short caption leaves out.
                AutomationProperties.SetName(testBtn, "Ouvir o efeito " + (slot + 1) + " só para mim");
                var removeBtn = MakeButton("Remover", "danger", (_, __) => RemoveEffect(slot));
                AutomationProperties.SetName(removeBtn, "Remover o efeito " + (slot + 1));
                // The three buttons share one margin; the WrapPanel moves them onto a new line
                // when the dialog is narrow.
                foreach (var b in new[] { chooseBtn, testBtn, removeBtn })
                {
                    b.Margin = new Thickness(0, 0, 8, 4);
                    row.Children.Add(b);
                }
                stack.Children.Add(label);
                stack.Children.Add(row);
            }
            // IsCancel makes Esc press this button, which closes the dialog.
            var closeBtn = MakeButton("Fechar (Esc)", "default", (_, __) => dlg.Close());
            closeBtn.IsCancel = true; closeBtn.Margin = new Thickness(0, 14, 0, 0);
            closeBtn.HorizontalAlignment = HorizontalAlignment.Right;
            stack.Children.Add(closeBtn);
            // Cycle keeps Tab inside the dialog, wrapping from the close button back to the first
            // slot's buttons.
            KeyboardNavigation.SetTabNavigation(stack, KeyboardNavigationMode.Cycle);
            dlg.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
            ApplyStyleRecursive(stack, ThemePalette.ForName(_prefs.Theme),
                14d * (_prefs.FontScale / 100d));
            // Sends the dialog's key presses through the same shortcut handler, so the effect
            // shortcuts keep working while this modal window holds the keyboard.
            dlg.PreviewKeyDown += HandleEffectShortcut;
            // ShowDialog blocks until the dialog closes; meanwhile ChooseEffectFile and
            // RemoveEffect update the bold slot labels in place by finding them by their text.
            dlg.ShowDialog();
        }

        // ---- Tempo real ------------------------------------------------------
        // O servidor envia eventos de salas/avisos/chamadas. Em caso de falha, o
        // polling atual continua reconciliando o estado.

        private void StartRealtime()
        {
            // Without a signed-in user nothing starts, and the counters and flags below keep their
            // old values.
            if (_me == null) return;
            // Each start takes a new generation number; StopRealtime bumps the same counter, so
            // the number handed to the loop below stops matching the current one after any later
            // stop or restart.
            _realtimeGeneration++;
            // Resets the previous session's state: -1 and null mark that nothing has been received
            // yet, and inbox support starts as true again.
            _realtimeVersion = -1;
            _realtimeBoot = null;
            _inboxMessageId = -1;
            _inboxNoteId = -1;
            _inboxSupported = true;
            // With both flags cleared, the first connection of this session plays no "restored"
            // earcon, and a failure before that first connection plays no "lost" earcon.
            _realtimeEverConnected = false;
            _realtimeLostSounded = false;
            // The task is discarded, so the caller continues without waiting for the loop.
            _ = RealtimeLoopAsync(_realtimeGeneration);
        }

        /// <summary>
        /// Ends the current real-time session by making its generation number outdated; no task is
        /// cancelled or awaited here.
        /// </summary>
        private void StopRealtime()
        {
            _realtimeGeneration++;
            // Cleared before the disconnection is reported, so SetRealtimeConnected(false) finds
            // no established connection and a deliberate stop plays no "connection lost" earcon.
            _realtimeEverConnected = false;
            SetRealtimeConnected(false);
        }

        /// <summary>
        /// Records the channel state and runs the earcon, polling and music panel updates once per
        /// change.
        /// </summary>
        private void SetRealtimeConnected(bool connected)
        {
            // Only transitions count: a repeated report of the same state changes nothing, so the
            // earcons and the polling interval react once per change.
            if (_realtimeConnected == connected) return;
            _realtimeConnected = connected;
            // "Problema de conexão" / "Conexão normalizada": a fala visível de
            // navegação não cobre queda e recuperação do canal em tempo real.
            // Só após uma conexão já estabelecida, para não tocar ao subir o
            // app; rearmar a cada queda e avisar só a recuperação; e só enquanto
            // logado — uma falha na tela de login (credenciais erradas) não som.
            if (connected)
            {
                // Trace: the first connect sets EverConnected without sound; a drop plays
                // "connectionLost" and sets LostSounded; the next connect plays
                // "connectionRestored" and clears LostSounded, which arms the next drop.
                if (_realtimeLostSounded) _audio.PlayEarconFireAndForget("connectionRestored");
                _realtimeLostSounded = false;
                _realtimeEverConnected = true;
            }
            else if (_realtimeEverConnected && _api.IsAuthenticated && !_realtimeLostSounded)
            {
                _audio.PlayEarconFireAndForget("connectionLost");
                _realtimeLostSounded = true;
            }
            // Runs on every transition, so the polling interval can follow whether the real-time
            // channel is up.
            AdjustPollingInterval();
            // The music panel of the joined room, when one exists, is told the same state.
            _musicPanel?.SetRealtime(connected);
        }

        /// <summary>
        /// Adds a captioned combo box to the parent and returns it for the caller to fill with
        /// AddItem.
        /// </summary>
        private ComboBox AddAudioCombo(Panel parent, string label, string help)
        {
            var lbl = new TextBlock { Text = label, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) };
            var cb = new ComboBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 6) };
            // The accessible name drops the caption's trailing colon, so "Canais:" becomes
            // "Canais".
            AutomationProperties.SetName(cb, label.TrimEnd(':'));
            // Help text is set only when given; null or empty leaves it unset.
            if (!string.IsNullOrEmpty(help)) AutomationProperties.SetHelpText(cb, help);
            parent.Children.Add(lbl);
            parent.Children.Add(cb);
            return cb;
        }

        private static void AddItem(ComboBox cb, string text, object tag, bool selected)
        {
            // Tag carries the value the editor reads back; Content is only the text shown.
            var item = new ComboBoxItem { Content = text, Tag = tag };
            cb.Items.Add(item);
            // Items are selected as they are added, so if several are flagged the last of them
            // stays selected.
            if (selected) cb.SelectedItem = item;
        }

        /// <summary>
        /// Fills the parent with five labelled combos (application, rate, channels, bitrate, FEC,
        /// DTX share the same AddItem pattern) preselected from the given settings.
        /// </summary>
        private RoomAudioEditor BuildRoomAudioEditor(Panel parent, RoomAudioDto start)
        {
            // A null start falls back to the defaults, so every combo gets a selection from a
            // single set of values.
            var a = start ?? RoomAudioDto.Default();
            var ed = new RoomAudioEditor();
            ed.Application = AddAudioCombo(parent, "Aplicação do áudio:", "Voz usa filtros de eco, ruído e volume automático. Música desliga os filtros para o som sair fiel.");
            // Voice is selected for any application other than exactly "music", including null.
            AddItem(ed.Application, "Voz (VoIP) — padrão", "voip", a.application != "music");
            AddItem(ed.Application, "Música (sem filtros de eco, ruído e volume)", "music", a.application == "music");
            ed.Rate = AddAudioCombo(parent, "Taxa de amostragem:", null);
            foreach (var r in RoomAudioRates)
                AddItem(ed.Rate, (r / 1000) + " kHz" + (r == 48000 ? " — padrão" : ""), r, r == a.sample_rate);
            // A stored rate that is not in the list, such as 44100, selects the last entry, 48
            // kHz.
            if (ed.Rate.SelectedItem == null) ed.Rate.SelectedIndex = RoomAudioRates.Length - 1;
            ed.Channels = AddAudioCombo(parent, "Canais:", null);
            // Mono is selected for every channel count other than 2, including 0.
            AddItem(ed.Channels, "Mono — padrão", 1, a.channels != 2);
            AddItem(ed.Channels, "Estéreo", 2, a.channels == 2);
            ed.Bitrate = AddAudioCombo(parent, "Taxa de bits:", "Quanto maior, melhor a qualidade e maior o uso de internet de quem fala.");
            foreach (var b in RoomAudioBitrates)
                AddItem(ed.Bitrate, b + " kbps" + (b == 128 ? " — padrão" : ""), b, b == a.bitrate_kbps);
            // A stored bitrate outside the list is kept: 40 adds a "40 kbps" item at the end and
            // selects it, so saving without changes keeps 40.
            if (ed.Bitrate.SelectedItem == null)
                AddItem(ed.Bitrate, a.bitrate_kbps + " kbps", a.bitrate_kbps, true);
            ed.Fec = AddAudioCombo(parent, "Correção de erros (FEC):", "Recupera pedaços de voz perdidos quando a internet falha.");
            // Each pair is driven by one boolean, so exactly one of its two items ends up
            // selected.
            AddItem(ed.Fec, "Ligada — padrão", true, a.fec);
            AddItem(ed.Fec, "Desligada", false, !a.fec);
            ed.Dtx = AddAudioCombo(parent, "Transmissão descontínua (DTX):", "Ligada, não envia nada enquanto a pessoa está em silêncio.");
            AddItem(ed.Dtx, "Desligada — padrão", false, !a.dtx);
            AddItem(ed.Dtx, "Ligada", true, a.dtx);
            // The caller reads the choices back through the editor's Build when saving.
            return ed;
        }

        /// <summary>
        /// Looks the room up in the local list and returns its audio settings, or the defaults.
        /// </summary>
        private RoomAudioDto AudioOfRoom(string roomId)
        {
            // Null means no joined room; ApplyAudioCaptureAsync uses that null to do nothing.
            if (string.IsNullOrEmpty(roomId)) return null;
            // A room missing from the local list, or one with no audio set, yields the defaults
            // rather than null.
            foreach (var r in _rooms)
                if (r.id == roomId) return r.audio ?? RoomAudioDto.Default();
            return RoomAudioDto.Default();
        }

        /// <summary>
        /// Shows the room's audio editor to those allowed to change it, and saves through the API.
        /// </summary>
        private void ShowRoomAudioDialog(RoomDto room)
        {
            if (room == null) return;
            // The room's owner or an administrator may edit; anyone else only hears the current
            // settings read out.
            var canEdit = IsAdmin || (_me != null && room.owner_id == _me.id);
            var current = room.audio ?? RoomAudioDto.Default();
            if (!canEdit)
            {
                // Users who cannot edit get the description spoken instead of a dialog.
                Announce("Áudio da sala " + room.title + ": " + current.Describe() + ". Só quem criou a sala ou um administrador pode mudar.", true);
                return;
            }
            var dlg = CreateStyledDialog("Áudio da sala " + room.title, 520, 640);
            // Scrolls when the captions and combos are taller than the 640-high dialog.
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var stack = new StackPanel { Margin = new Thickness(16) };
            var help = new TextBlock
            {
                Text = "Configuração atual: " + current.Describe() + ".",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            };
            stack.Children.Add(help);
            // The editor's combos are appended to the stack before the buttons.
            var ed = BuildRoomAudioEditor(stack, current);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            var cancelBtn = MakeButton("Cancelar (Esc)", "default", (_, __) => dlg.Close());
            cancelBtn.IsCancel = true; cancelBtn.Margin = new Thickness(0, 0, 8, 0);
            var saveBtn = MakeButton("Salvar áudio da sala", "primary", async (_, __) =>
            {
                // The selections are read into a new DTO when the user saves, not when the dialog
                // opens.
                var dto = ed.Build();
                try
                {
                    var result = await _api.RoomAudioAsync(room.id, dto);
                    // Keeps the server's stored settings when the response carries the room;
                    // otherwise the sent DTO is taken as applied.
                    room.audio = result.room != null ? result.room.audio : dto;
                    // Reloads the rooms so the tree and header show the change before it is
                    // announced.
                    await LoadRooms();
                    Announce("Áudio da sala " + room.title + " atualizado: " + (room.audio ?? dto).Describe() + ".", true);
                    // Closes only on success; after an API error the dialog stays open with the
                    // choices intact for another try.
                    dlg.Close();
                }
                catch (ApiException ax)
                {
                    Announce("Não foi possível salvar: " + ax.Message, true);
                }
            });
            // IsDefault makes Enter save, as IsCancel on the other button makes Esc cancel.
            saveBtn.IsDefault = true;
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(saveBtn);
            stack.Children.Add(buttons);
            KeyboardNavigation.SetTabNavigation(stack, KeyboardNavigationMode.Cycle);
            scroll.Content = stack;
            dlg.Content = scroll;
            ApplyStyleRecursive(stack, ThemePalette.ForName(_prefs.Theme),
                14d * (_prefs.FontScale / 100d));
            // Focus moves to the first combo once the dialog has loaded, when it can take focus.
            dlg.Loaded += (_, __) => ed.Application.Focus();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Replaces the local room list with the server's and reconfigures the voice capture when
        /// the joined room's audio changed.
        /// </summary>
        private async Task ApplyJoinedRoomAudioIfChangedAsync()
        {
            try
            {
                // Fetches the full room list; the catch below covers a failure here and in the
                // steps after it.
                var rooms = await _api.RoomsAsync();
                // Substitui o snapshot e as listas inteiras: salas encerradas
                // removidas e ordem/reagregações do servidor refletidas, em vez
                // de só atualizar o áudio de uma sala ainda presente localmente.
                _rooms.Clear();
                _rooms.AddRange(rooms);
                // Redraws from the same snapshot that was just stored.
                await RefreshRoomsAndMusicPanelAsync(rooms);
                // Finds the joined room in the fresh snapshot; a room no longer listed counts as
                // having the default audio.
                var joined = rooms.FirstOrDefault(r => r.id == _joinedRoomId);
                // Reduces the room's audio to its signalling key, so equal settings compare equal
                // as strings.
                var audio = (joined == null ? RoomAudioDto.Default() : joined.audio ?? RoomAudioDto.Default()).SignalingKey();
                // Reconfigures only when a voice room connection exists and the key differs from
                // the one last applied; before any apply the stored signature is null, so any key
                // differs.
                if (_rtcConnection != null && audio != _joinedAudioSignature)
                    await ApplyAudioCaptureAsync(preserveChannel: true, announce: false);
                // Menu items and the header are refreshed even when no audio change was applied.
                UpdateMenuLabels();
            }
            catch (Exception ex) when (ex is ApiException || ex is InvalidOperationException)
            {
                // O reconfigure tem a própria falha declarada. Uma falha somente
                // do snapshot é lista obsoleta, não transporte WebRTC inválido.
                LogBackgroundProblem("atualizar a sala atual após alteração de áudio", ex);
            }
            // Falhas imprevistas sobem ao wrapper para fechar o canal como
            // transporte possivelmente inválido e preservar presença/conta.
        }

        /// <summary>
        /// Reads the settings actually in use on the page's WebRTC connection and speaks them as a
        /// quality report.
        /// </summary>
        private async Task AnnounceRealVoiceQualityAsync()
        {
            // With no voice session the method answers at once and clears the in-flight flag, so a
            // later request is accepted.
            if (!_voiceConnected)
            {
                Announce("Voz: desconectada. Entre em uma sala de voz para testar a qualidade real do áudio.", false);
                _qualityRequestInFlight = false;
                return;
            }
            // Pede ao navegador do canal as configurações REAIS de captura, fluxo
            // de transmissão e os limites verificados do lado do transmissor e da
            // conexão — exatamente o que viaja no WebRTC.
            var raw = await EvalJsAsync(@"(async () => {
  const st = window.__quaronia.captureStatus;
  let sender = null, pair = null;
  if (window.__quaronia.peer) {
    const senders = window.__quaronia.peer.getSenders().filter(s => s.track && s.track.kind === 'audio');
    const sender = senders.find(s => s.track.enabled && !s.track.muted) || (st.applied ? senders[0] : null);
    if (sender) {
      const pm = await sender.getParameters();
      const e = (pm.encodings || [])[0] || {};
      const track = sender.track.getSettings();
      const wire = window.__quaronia.applied || {};
      const codec = pm.codecs && pm.codecs.length ? pm.codecs[0] : null;
      const codecMime = codec && codec.mimeType ? codec.mimeType : '';
      const codecParams = codec && codec.sdpFmtpLine ? codec.sdpFmtpLine : '';
      let mime = codecMime || 'Opus';
      if (st.playing && st.playback.codec) { const c = st.playback.codec; mime = (c.mimeType||'') + (c.sdpFmtpLine ? '; ' + c.sdpFmtpLine : ''); }
      const clock = codecMime.includes('/') ? Number(codecMime.split('/')[1]) : 0;
      const trackRate = Number(track.sampleRate) || 0;
      const config = {
        transport: window.__quaronia.peer.getReceivers().some(r => r.track && r.track.kind === 'audio') ? 'bidirecional' : 'transmissão',
        codec: codecMime || 'Opus',
        codecParameters: codecParams,
        channels: codec && codec.channels ? Number(codec.channels) : (Number(track.channelCount) || 1),
        wireSampleRate: clock,
        captureSampleRate: trackRate || st.audio?.sampleRate || 0,
        wireBitrate: wire.bitrate || e.maxBitrate || pm.encodings?.[0]?.maxBitrate || 0,
        dtx: wire.dtx === true,
        ptime: pm.encodings?.[0]?.ptime || 20,
        local: {
          sampleRate: st.audio?.sampleRate || trackRate || 0,
          channels: Number(track.channelCount) || 0,
          echoCancellation: track.echoCancellation === true,
          noiseSuppression: track.noiseSuppression === true,
          autoGainControl: track.autoGainControl === true,
          pipelineApplication: st.pipelineApplication || 'não calculado',
          denoiseActive: !!st.pipelineStats?.noise,
        },
      };
      if (st.playing && st.playback.codec) {
        const c = st.playback.codec;
        config.playback = {
          codec: c.mimeType || '',
          codecParameters: c.sdpFmtpLine || '',
          channels: Number(c.channels) || 1,
          sampleRate: st.playback.audioContext?.sampleRate || c.clockRate || 0,
        };
      }
      return JSON.stringify(config);
    } else if (pair && (pair.availableOutgoingBitrate || pair.currentRoundTripTime !== undefined)) {
      return JSON.stringify('Conexão: estimativa de saída ' + (pair.availableOutgoingBitrate) + ' bits por segundo; tempo de ida e volta ' + pair.currentRoundTripTime + ' segundos');
    }
    return JSON.stringify('Envio de voz: desconectado');
  }
  return JSON.stringify(null);
})()").ConfigureAwait(false);
            // The script returns JSON text, read back as a string; a JSON null, returned when the
            // page has no peer, becomes a null summary that is spoken as "sem resposta do
            // navegador".
            var summary = new JavaScriptSerializer().Deserialize<string>(raw);
            // ConfigureAwait(false) above can leave this method on a pool thread, so the
            // announcement and the flag reset go back through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                AnnounceAndPushToTalk("Qualidade verificada no transporte WebRTC: " + (summary ?? "sem resposta do navegador"), true);
                // The flag is cleared only after the report has been spoken.
                _qualityRequestInFlight = false;
            });
        }

        /// <summary>
        /// Reads one key from a semicolon-separated fmtp line: for "minptime=10; useinbandfec=1"
        /// and key "useinbandfec" it returns "1"; a missing key returns null.
        /// </summary>
        private static string ParamOf(string fmtp, string key)
        {
            foreach (var p in fmtp.Split(';'))
            {
                // Splits at the first "=" only, so a value containing "=" stays whole; keys are
                // compared after trimming and case-sensitively.
                var kv = p.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && kv[0].Trim() == key) return kv[1].Trim();
            }
            return null;
        }

        // ---- Câmera/vídeo na chamada -----------------------------------------

        private void WireVideoEvents()
        {
            // The handler queues its work on the dispatcher, where the shared video fields and the
            // WebView are touched.
            _audio.VideoCountChanged += n => Dispatcher.BeginInvoke((Action)(() =>
            {
                // Remembers whether video was shown before the update, so the announcement fires
                // only on the change from no video to some.
                var hadVideo = _videoCount > 0;
                _videoCount = n;
                ShowVideoArea(n > 0);
                // Nothing is announced while this user's own camera is on.
                if (!hadVideo && n > 0 && !_cameraOn)
                    Announce("Vídeo da chamada recebido.", false);
            }));
        }

        private void ShowVideoArea(bool show)
        {
            // Without the WebView there is nothing to show or hide.
            if (_hiddenWebView == null) return;
            if (show)
            {
                // O WebView2 visível no canto inferior direito, sobre a tela inteira.
                _hiddenWebView.Width = 520;
                // A fixed 520 by 320 box anchored bottom right with a 16 margin on those two
                // sides.
                _hiddenWebView.Height = 320;
                _hiddenWebView.HorizontalAlignment = HorizontalAlignment.Right;
                _hiddenWebView.VerticalAlignment = VerticalAlignment.Bottom;
                _hiddenWebView.Margin = new Thickness(0, 0, 16, 16);
                // Z-index 1000 puts it above the other children of its panel.
                Panel.SetZIndex(_hiddenWebView, 1000);
            }
            else
            {
                // Hidden by shrinking to one pixel rather than collapsing or removing it, so the
                // control stays in the layout.
                _hiddenWebView.Width = 1;
                _hiddenWebView.Height = 1;
                _hiddenWebView.Margin = new Thickness(0);
                Panel.SetZIndex(_hiddenWebView, 0);
            }
        }

        private Button MakeCameraButton()
        {
            // The caption reflects the camera state at creation; SyncCameraButtons updates it
            // later.
            var btn = MakeButton(_cameraOn ? "Desligar câmera" : "Ligar câmera", "default",
                async (_, __) => await ToggleCameraAsync());
            btn.Margin = new Thickness(0, 0, 8, 4);
            return btn;
        }

        private void SyncCameraButtons()
        {
            // A tela de chamada e a janela flutuante compartilham as instâncias:
            // o rótulo acompanha os dois lugares em qualquer caminho que mude
            // o estado, sem depender de cada ramo lembrar de reconstruir.
            var label = _cameraOn ? "Desligar câmera" : "Ligar câmera";
            // Either field can be null when its screen has not been built; only existing buttons
            // are relabelled, with the accessible name kept equal to the caption.
            foreach (var b in new[] { _btnCameraBanner, _btnCameraWindow })
                if (b != null) { b.Content = label; AutomationProperties.SetName(b, label); }
        }

        private async Task OnCallConnectedVideoAsync(CallDto call)
        {
            // Runs only for video calls and only while the camera is off, so a repeated connect
            // event does nothing.
            if (call?.video != true || _cameraOn) return;
            try
            {
                // Server first, then the page: if the server refuses, the page is never asked to
                // start video.
                await _api.EnableCameraAsync();
                await EvalJsAsync("window.__quaronia.enableVideo()");
                // The flag is set only after both steps have succeeded.
                _cameraOn = true;
                SyncCameraButtons();
                // The own video is shown as on the manual path (SetCameraAsync).
                ShowVideoArea(true);
                Announce("Câmera ligada automaticamente.", false);
            }
            catch (Exception ex) when (ex is ApiException || ex is InvalidOperationException || ex is ArgumentException)
            {
                // Whichever step failed, the page's video is set to off and the failure is logged;
                // nothing is announced.
                await EvalJsAsync("window.__quaronia.setVideoEnabled(false)");
                LogBackgroundProblem("ligar a câmera automaticamente", ex);
                // A chamada de voz continua; a câmera pode ser ligada manualmente.
            }
        }

        private void OnCallEndedVideo()
        {
            // Resets the camera state, the buttons and the video box whatever state the call ended
            // in.
            _cameraOn = false;
            _videoCount = 0;
            SyncCameraButtons();
            ShowVideoArea(false);
        }
        // ---- Música da sala --------------------------------------------------

        private void SetJoinedRoom(string roomId)
        {
            // Re-joining the same room keeps the current panel and worker.
            if (roomId == _joinedRoomId) return;
            _joinedRoomId = roomId;
            // Everything tied to the previous room goes before anything for the new one is built:
            // worker, floating window, panel and player surface.
            StopMusicSourceWorker();
            _musicWindow?.Close();
            _musicPanel?.End();
            _musicPanel = null;
            _roomPlayer.Content = null;
            // Null or empty means leaving a room: teardown only.
            if (string.IsNullOrEmpty(roomId)) return;
            var music = new MusicPanel(_api, roomId, _audio);
            music.TrackStarted += track =>
            {
                // Ignores tracks from a panel that has since been replaced, or while another room
                // is shown, so events never land in the wrong room's list.
                if (_musicPanel != music || _activeRoomId != roomId) return;
                // Without a requester only the track title is added.
                var quem = track.requested_by == null ? "" : track.requested_by.username + " colocou para tocar: ";
                AddSystemRoomEvent(quem + track.title);
            };
            _musicPanel = music;
            _roomPlayer.Content = music.PlayerSurface;
            // Styles the newly attached surface with the current theme and font size.
            ApplyThemeAndTypography();
            music.Start();
            // The new panel starts with the current real-time state; SetRealtimeConnected keeps it
            // in step afterwards.
            music.SetRealtime(_realtimeConnected);
            if (MusicSourceDownloader.IsAvailable)
            {
                // A fresh token source for this room's worker; StopMusicSourceWorker cancels it
                // and hands it to the disposal task.
                _musicSourceCancellation = new CancellationTokenSource();
                // With the downloader at hand this client offers sources until the server says
                // otherwise, and the panel serves the requests that come later through this worker's
                // preparation.
                music.ClientSourceSupported = true;
                // Captures the API client and room id at join time, so later invocations keep
                // targeting this room.
                music.MusicSourceInvoker = (request, token) => PrepareMusicSourceAsync(_api, roomId, request, token);
                // Passes in the previous worker, or its disposal task, so this worker waits for it
                // before reading requests.
                _musicSourceWorker = PollMusicSourceRequestsAsync(
                    _musicSourceWorker, _api, roomId, music, _musicSourceCancellation.Token);
            }
        }

        /// <summary>
        /// Cancels the current worker and replaces it with a task that waits for it and then
        /// disposes its token source.
        /// </summary>
        private void StopMusicSourceWorker()
        {
            // Clearing the field before cancelling makes a second call return at once.
            var cancellation = _musicSourceCancellation;
            if (cancellation == null) return;
            _musicSourceCancellation = null;
            cancellation.Cancel();
            // The worker field now holds the disposal task, which the next
            // PollMusicSourceRequestsAsync waits on as its previous worker.
            _musicSourceWorker = DisposeMusicSourceWorkerAsync(_musicSourceWorker, cancellation);
        }

        private static async Task DisposeMusicSourceWorkerAsync(Task worker, CancellationTokenSource cancellation)
        {
            // Espera o processamento anterior chegar a estado terminal e só
            // então descarta o cancellation source.
            using (cancellation)
            {
                // Only cancellation is swallowed; any other failure leaves this task faulted,
                // after the token source has been disposed.
                try { await worker; }
                catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// Processes the room's queued music source requests once, then syncs with the server and
        /// hands retries and pending work to the panel.
        /// </summary>
        private async Task PollMusicSourceRequestsAsync(
            Task previousWorker,
            ApiClient api,
            string roomId,
            MusicPanel panel,
            CancellationToken cancellationToken)
        {
            try
            {
                // WhenAny returns when the previous worker ends or this token is cancelled,
                // whichever comes first; the infinite delay can only end through cancellation.
                var finished = await Task.WhenAny(previousWorker, Task.Delay(Timeout.Infinite, cancellationToken));
                // Awaiting the finished task rethrows its result: a cancelled delay propagates as
                // cancellation, since the filter below needs the token not cancelled, and ends
                // this worker; a previous worker that ended cancelled is caught and processing
                // continues.
                await finished;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // o worker anterior pode falhar após cancelamento; a nova sala
                // ainda inicializa sua própria fila com isolamento por fonte
            }

            ClientMusicSourceRequestFeedResponse initialFeed;
            try
            {
                // One fetch of the requests queued for this room.
                initialFeed = await api.ClientMusicSourceRequestsAsync(roomId);
            }
            catch (ApiException ex) when (ex.Code == "not_participant" || ex.Status == 403 || ex.Status == 404)
            {
                // Not a participant, forbidden or not found: the worker ends quietly without
                // changing the panel.
                return;
            }
            catch (Exception ex)
            {
                LogBackgroundProblem("preparar fontes de música auxiliadas", ex);
                // Any other failure is logged and client sources are switched off for this panel.
                SetClientMusicSourceSupport(panel, false, cancellationToken);
                return;
            }

            // Collects the ids whose preparation may be tried again; a set keeps a repeated id
            // once.
            var retryable = new HashSet<long>();
            // A null list counts as empty; requests run by slot, then by lower id within a slot.
            var ordered = (initialFeed.Requests ?? new List<MusicSourceRequestDto>())
                .OrderBy(item => item.slot).ThenBy(item => item.id).ToList();
            if (ordered.Count == 0)
            {
                // With no queued requests, the single legacy "next" entry, if present, is turned
                // into a request and processed alone.
                var legacy = MusicSourceRequestDto.FromLegacyNext(initialFeed.LegacyNext);
                if (legacy != null) ordered.Add(legacy);
            }
            foreach (var request in ordered)
            {
                // Checked before each request, so cancellation stops the loop between items; an
                // item in progress receives the token itself.
                if (cancellationToken.IsCancellationRequested) break;
                var outcome = await PrepareMusicSourceAsync(api, roomId, request, cancellationToken);
                if (outcome == MusicSourceOutcome.ClientUnsupported)
                {
                    // The client is marked unsupported and no further item of this feed is tried.
                    SetClientMusicSourceSupport(panel, false, cancellationToken);
                    // items desta resposta não consumidos retornam na próxima
                    // sincronização, mesmo se o transporte tempo real falhar
                    break;
                }
                // Only Retryable ids are kept; IgnoredOrResolved needs nothing more.
                if (outcome == MusicSourceOutcome.Retryable) retryable.Add(request.id);
            }

            if (cancellationToken.IsCancellationRequested) return;
            MusicSourceRequestDto pending = null;
            var hasPending = false;
            var waitForIncompleteResolutions = false;
            try
            {
                // Asks the server for the current sync signals to learn of a request still
                // pending.
                var signals = await api.MusicSourceSyncAsync(roomId);
                // Signals that arrive after cancellation are dropped, leaving pending null.
                if (!cancellationToken.IsCancellationRequested)
                {
                    pending = MusicSourceRequestDto.FromSyncSignals(signals);
                    hasPending = pending != null;
                    // Waits for incomplete resolutions only when the server reports the sync as
                    // incomplete and offers no pending request.
                    waitForIncompleteResolutions = signals?.Incomplete == true && pending == null;
                }
            }
            catch (ApiException ex) when (ex.Code == "not_participant" || ex.Status == 403 || ex.Status == 404)
            {
                return;
            }
            catch (Exception ex)
            {
                // A sync failure other than participation is logged; the retry list below is still
                // handed to the panel.
                LogBackgroundProblem("sincronizar solicitação de fonte de música", ex);
            }

            // Copied into a list before the dispatcher hop, so the UI callback gets a fixed set of
            // ids.
            var retryableIds = retryable.ToList();
            if (cancellationToken.IsCancellationRequested) return;
            await Dispatcher.InvokeAsync(() =>
            {
                // The panel must still be the joined room's panel; a room switch during the awaits
                // drops this whole result.
                if (!cancellationToken.IsCancellationRequested && _musicPanel == panel)
                {
                    panel.RetryMusicSourceInvocations(retryableIds);
                    // Se uma conclusão impedir o sync autoritativo, o app retoma
                    // reconciliando com a fila real do servidor logo após a
                    // conclusão instalar o canal de invocação.
                    if (waitForIncompleteResolutions) panel.CatchUpOnConnect();
                    // A pending request is pushed to the panel only while real-time is connected
                    // and the panel's mode is Auto.
                    if (_realtimeConnected && hasPending && panel.MusicSourceMode == MusicSourceMode.Auto)
                        panel.NotifyPendingMusicSourceResponse(pending);
                }
            });
        }

        private void SetClientMusicSourceSupport(
            MusicPanel panel,
            bool supported,
            CancellationToken cancellationToken)
        {
            // Queued at Background priority and re-checked there, so a panel replaced in the
            // meantime is not changed.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
            {
                if (!cancellationToken.IsCancellationRequested && _musicPanel == panel)
                    panel.ClientSourceSupported = supported;
            }));
        }

        /// <summary>
        /// Downloads one request's source, activates a synchronized video session when the ticket
        /// asks for one, announces the source and reports the room event, mapping every failure to
        /// Retryable, IgnoredOrResolved or ClientUnsupported.
        /// </summary>
        private static async Task<MusicSourceOutcome> PrepareMusicSourceAsync(
            ApiClient api,
            string roomId,
            MusicSourceRequestDto request,
            CancellationToken cancellationToken)
        {
            // Without listed capabilities, the request's kind and action are used as its
            // capability names.
            var capabilities = request.capabilities ?? new[] { request.kind, request.action };
            // A request counts as an internet site or synchronized video request by either its
            // capabilities or its quality value.
            var internetSiteRequest = HasCapability(capabilities, "internet_site_access") ||
                MusicSourceDownloader.IsInternetSiteQuality(request.quality);
            var syncVideoSessionRequest = MusicSourceDownloader.IsSyncVideoSessionQuality(request.quality)
                || HasCapability(capabilities, "sync_youtube_video_session");
            // Declines only when the downloader is missing and the request is neither of those two
            // kinds.
            if (!MusicSourceDownloader.IsAvailable && !internetSiteRequest && !syncVideoSessionRequest)
                return MusicSourceOutcome.ClientUnsupported;

            MusicSourceDownloadResult downloaded;
            try
            {
                ClientMusicSourceTicket ticket;
                try
                {
                    // One ticket per request; the errors listed below end this request without a
                    // download.
                    ticket = await api.ClientMusicSourceTicketAsync(roomId, request.id);
                }
                catch (ApiException ex) when (
                    ex.Code == "request_not_found" || ex.Code == "request_expired" ||
                    ex.Code == "not_participant" || ex.Code == "music_source_unsupported" ||
                    ex.Status == 403 || ex.Status == 404 || ex.Status == 409 || ex.Status == 410)
                {
                    // "music_source_unsupported" switches the client's support off; the other
                    // listed errors are retried or dropped by ShouldRetryFailure on their status
                    // and code.
                    if (ex.Code == "music_source_unsupported")
                        return MusicSourceOutcome.ClientUnsupported;
                    return HttpMusicSourceClient.ShouldRetryFailure(ex.Status, ex.Code)
                        ? MusicSourceOutcome.Retryable
                        : MusicSourceOutcome.IgnoredOrResolved;
                }

                // A ticket whose kind or action differs from the request's, compared ordinally, is
                // declined as unsupported.
                if (!string.Equals(ticket.kind, request.kind, StringComparison.Ordinal) || !string.Equals(ticket.action, request.action, StringComparison.Ordinal))
                    return MusicSourceOutcome.ClientUnsupported;
                // Without listed capabilities, the ticket's action alone is used.
                var ticketCapabilities = ticket.capabilities ?? new[] { ticket.action };
                // Any one of four ticket signals turns the synchronized video session on.
                var activateSyncVideoSession = ticket.activate_youtube_video_session == true ||
                    !string.IsNullOrWhiteSpace(ticket.video_session_token) ||
                    MusicSourceDownloader.IsSyncVideoSessionQuality(ticket.quality) ||
                    HasCapability(ticketCapabilities, "sync_youtube_video_session");
                // The session exists only when activation is wanted; otherwise null is passed to
                // the download.
                var syncVideoSession = activateSyncVideoSession ? new SyncVideoSessionManager() : null;
                // Stays false until download and activation have both passed; the finally block
                // closes the session on every other exit.
                var activationSucceeded = false;
                try
                {
                    // Downloads the ticket's source at the ticket's quality; the result's source
                    // id, expiry and size are used for the announcement below.
                    downloaded = await MusicSourceDownloader.DownloadMp3Async(
                        ticket.youtube_url,
                        ticket.quality,
                        cancellationToken,
                        syncVideoSession);
                    if (syncVideoSession != null)
                    {
                        string sourceJson;
                        try
                        {
                            // A resposta do navegador pode ser bem maior que o
                            // envelope JSON comum de controle.
                            sourceJson = await HttpTransfer.SendJsonAsync(
                                HttpMethod.Post,
                                api.ApiRoot + "/rooms/" + Uri.EscapeDataString(roomId) +
                                    "/music/source-requests/" + ticket.id + "/video-session/activate",
                                new
                                {
                                    kind = request.kind,
                                    action = request.action,
                                    video_session_token = ticket.video_session_token,
                                    session = syncVideoSession.ExportSession(),
                                },
                                api.Token,
                                "video_session_failed",
                                cancellationToken,
                                20_000);
                        }
                        catch (ApiException) when (syncVideoSession.ResetAndClose())
                        {
                            // The filter has already closed the session; if ResetAndClose returned
                            // false the filter does not match and the exception goes on to the
                            // later catches. A caught failure is judged as status 408 with
                            // "video_session_failed".
                            return HttpMusicSourceClient.ShouldRetryFailure(408, "video_session_failed")
                                ? MusicSourceOutcome.Retryable
                                : MusicSourceOutcome.IgnoredOrResolved;
                        }
                        catch (InvalidOperationException)
                        {
                            // An invalid operation closes the session and becomes an ApiException,
                            // which leaves through the finally block and reaches the outer
                            // catches.
                            syncVideoSession.ResetAndClose();
                            throw new ApiException("video_session_failed");
                        }
                        catch (Exception) when (syncVideoSession.ResetAndClose())
                        {
                            // Any other failure, once the filter has closed the session, is marked
                            // Retryable.
                            return MusicSourceOutcome.Retryable;
                        }
                        // A video generation of 0 after activation is judged as status 406 with
                        // "video_session_unsupported".
                        if (syncVideoSession.VideoGeneration == 0)
                        {
                            syncVideoSession.ResetAndClose();
                            return HttpMusicSourceClient.ShouldRetryFailure(406, "video_session_unsupported")
                                ? MusicSourceOutcome.Retryable
                                : MusicSourceOutcome.IgnoredOrResolved;
                        }
                        // The reply is a response envelope; only ok true with data accepted true
                        // counts as activated, and anything else, including a null envelope,
                        // closes the session and marks Retryable.
                        var envelope = new JavaScriptSerializer().Deserialize<ResponseEnvelope<VideoSessionProgress>>(sourceJson);
                        if (envelope?.ok != true || envelope?.data?.accepted != true)
                        {
                            syncVideoSession.ResetAndClose();
                            return MusicSourceOutcome.Retryable;
                        }
                    }
                    activationSucceeded = true;
                }
                finally
                {
                    // Runs for every exit that did not reach the success line, including the early
                    // returns above and exceptions from the download.
                    if (!activationSucceeded) syncVideoSession?.ResetAndClose();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation by this worker's own token drops the request; any other
                // cancellation is retried.
                return cancellationToken.IsCancellationRequested ? MusicSourceOutcome.IgnoredOrResolved : MusicSourceOutcome.Retryable;
            }
            catch (MusicSourceRuntimeUnavailableException)
            {
                // A missing download runtime makes the client unsupported.
                return MusicSourceOutcome.ClientUnsupported;
            }
            catch (MusicSourceDownloadException ex)
            {
                // Download errors carry their own status and code for the same retry rule.
                return HttpMusicSourceClient.ShouldRetryFailure(ex.StatusCode, ex.Code)
                    ? MusicSourceOutcome.Retryable : MusicSourceOutcome.IgnoredOrResolved;
            }
            catch (Exception)
            {
                // Every remaining failure is retried.
                return MusicSourceOutcome.Retryable;
            }

            // A cancellation after a successful download drops the request without announcing it.
            if (cancellationToken.IsCancellationRequested) return MusicSourceOutcome.IgnoredOrResolved;
            using (var stream = new ClientMusicSourceStream())
            {
                var announcementEvidence = new HttpTransferAnnouncementEvidence();
                // RunContinuationsAsynchronously keeps the event handler from running awaiting
                // code inline when it completes the wait.
                var announcementWait = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                announcementEvidence.AnnouncementCommitted += committedAt =>
                {
                    // Only a commit with a time completes the wait; a null time leaves it pending.
                    if (committedAt != null) announcementWait.TrySetResult(true);
                };
                // Cancelling this worker cancels the wait; the registration is removed when the
                // using block ends.
                using (var announcementTimeout = cancellationToken.Register(() =>
                    announcementWait.TrySetCanceled(cancellationToken)))
                {
                    HttpTransferResult transferResult;
                    bool announced;
                    try {
                        // Sends the "client-ready" event with the downloaded source's id, expiry
                        // and size, passing the evidence object that raises AnnouncementCommitted.
                        transferResult = await api.SendMusicSourceRoomEventAsync(
                            roomId, request.id,
                            "client-ready", "collector", downloaded.source_id,
                            downloaded.expires_at, stream, downloaded.size, cancellationToken,
                            announcementEvidence);
                        // announced is true only when the resolver, given the transfer result,
                        // whether the wait completed and a Timeout terminal state, returns
                        // IgnoredOrResolved.
                        announced = MusicSourceOutcomeResolver.Evaluate(
                            true, announcementWait.Task.Status == TaskStatus.RanToCompletion,
                            transferResult.AnnouncementCommittedAt, MusicSourceAnnouncementTerminalState.Timeout) ==
                            MusicSourceOutcome.IgnoredOrResolved;
                    } catch (ApiException) {
                        // An API error still counts as announced when the commit event had already
                        // fired.
                        announced = announcementWait.Task.Status == TaskStatus.RanToCompletion;
                    } catch (OperationCanceledException) when (
                        announcementEvidence.AnnouncementCommittedAt == null) {
                        // Cancelled with no commit recorded: the request is retried.
                        return MusicSourceOutcome.Retryable;
                    } catch (OperationCanceledException) when (
                        !cancellationToken.IsCancellationRequested) {
                        // Cancelled from elsewhere after a commit: whether the wait completed
                        // decides.
                        announced = announcementWait.Task.Status == TaskStatus.RanToCompletion;
                    }
                    // Without an announcement, or once this worker is cancelled, the request is
                    // left as it is.
                    if (!announced || cancellationToken.IsCancellationRequested) return MusicSourceOutcome.IgnoredOrResolved;

                    try
                    {
                        // Reports the room event for the prepared source and returns the outcome
                        // PerformMusicSourceOperationAsync gives.
                        return await api.PerformMusicSourceOperationAsync(() =>
                            api.RoomEventAsync(
                                roomId, request.kind, request.action, request.id, downloaded.source_id),
                            cancellationToken);
                    }
                    catch (ApiException ex)
                    {
                        // A sala projeta sucesso/falha terminal para todos. Uma falha
                        // asserida por client-ready apenas autoriza uma conclusão uma
                        // única vez pelo worker de origem ou pelo coordenador.
                        return HttpMusicSourceClient.ShouldRetryFailure(ex.Status, ex.Code)
                            ? MusicSourceOutcome.Retryable
                            : MusicSourceOutcome.IgnoredOrResolved;
                    }
                    catch (OperationCanceledException)
                    {
                        // The same rule as after the download: this worker's own cancellation
                        // drops the request, any other cancellation retries it.
                        return cancellationToken.IsCancellationRequested
                            ? MusicSourceOutcome.IgnoredOrResolved
                            : MusicSourceOutcome.Retryable;
                    }
                    catch (Exception)
                    {
                        // Unexpected failures are retried.
                        return MusicSourceOutcome.Retryable;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the joined room's music panel in its own window, or brings that window forward.
        /// </summary>
        private void FocusRoomMusic()
        {
            // Takes the panel at call time; the window hosts that same instance.
            var panel = _musicPanel;
            if (panel == null) { Announce("Entre em uma sala para usar Música do YouTube.", false); return; }
            // At most one music window exists; a second call only activates it.
            if (_musicWindow != null) { _musicWindow.Activate(); return; }
            var w = CreateStyledDialog("Música do YouTube — sala " + _activeRoomTitle, 780, 660);
            w.ResizeMode = ResizeMode.CanResize;
            w.Content = panel;
            w.PreviewKeyDown += (_, e) =>
            {
                // Esc closes the window only without modifiers, leaving Esc with modifiers to the
                // panel.
                if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; w.Close(); }
            };
            w.Loaded += (_, __) => panel.FocusSearch();
            // Detaching the panel on close lets it be hosted again; the field is cleared only if
            // it still points at this window, so a newer window is not lost.
            w.Closed += (_, __) => { w.Content = null; if (_musicWindow == w) _musicWindow = null; };
            _musicWindow = w;
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme),
                14d * (_prefs.FontScale / 100d));
            // Show, not ShowDialog: the main window stays usable while the music window is open.
            w.Show();
        }

        private void HandleFixedMusicEvent(string kind, string message)
        {
            // Queued on the dispatcher because the room event list is UI state.
            _ = Dispatcher.BeginInvoke((Action)(() =>
            {
                // Only "music_start" adds the given message; every other kind adds the fixed end
                // message and ignores the message.
                if (kind == "music_start")
                {
                    AddSystemRoomEvent(message);
                    return;
                }
                AddSystemRoomEvent("Música da chamada encerrada sem volta.");
            }));
        }

        private void MainWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The window handle exists from SourceInitialized on, so the message hook is attached
            // here.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null) source.AddHook(AppsKeyHook);
        }
        private async void MainWindow_Closing(object sender, EventArgs e)
        {
            // An async void handler returns to WPF at its first await that does not complete at
            // once, so closing does not wait for the media shutdown.
            await CloseWindowMediaHostAsync();
        }

        private async void MainWindow_Closed(object sender, EventArgs e)
        {
            // Stopping real-time first clears _realtimeEverConnected, so closing plays no
            // "connection lost" earcon.
            StopRealtime();
            RestoreSleep();
            _callTimer.Stop();
            _recTimer.Stop();
            _rampTimer.Stop();
            _diagnosticsTimer.Stop();
            // The music panel is ended before its worker is stopped and its floating window
            // closed.
            if (_musicPanel != null) { _musicPanel.End(); _musicPanel = null; }
            StopMusicSourceWorker();
            if (_musicWindow != null) { _musicWindow.Close(); _musicWindow = null; }
            // The page is asked to stop only when ready; a failure is logged so the disposal below
            // still runs.
            if (_audio.IsReady) try { await EvalJsAsync("window.__quaronia.stop()"); } catch (Exception ex) { ErrorLog.Write(ex); }
            // Disposal comes last, after every step that uses the page.
            _audio.Dispose();
        }

        private void CallTimer_Tick(object sender, EventArgs e)
        {
            // Counts only while the call is accepted; a ringing or ended call leaves the display
            // as it is.
            if (_activeCall != null && _activeCall.state == "accepted")
            {
                // One per tick, so the shown duration is the number of ticks during the accepted
                // call.
                _callSeconds++;
                var t = FormatDuration(_callSeconds);
                _txtCallTimer.Text = $"Chamada de voz • Duração: {t}";
                // The call window's status line exists only when that window has been built; it
                // also shows the microphone state.
                if (_txtCallWinStatus != null)
                    _txtCallWinStatus.Text = $"Em chamada • Duração: {t} • {(_callMuted ? "Microfone silenciado" : "Microfone ativo")}";
            }
        }

        private void RecTimer_Tick(object sender, EventArgs e)
        {
            if (_isRecording)
            {
                // Derived from the start time rather than counted, so a late or skipped tick does
                // not make the display drift.
                var elapsed = (int)(DateTime.UtcNow - _recStartedAt).TotalSeconds;
                _txtRecTimer.Text = FormatDuration(elapsed);
            }
        }

        private async void RecBtnWin_Click(object sender, RoutedEventArgs e)
        {
            // Recording needs an accepted call.
            if (_activeCall == null || _activeCall.state != "accepted")
            {
                Announce("Entre em uma chamada antes de gravar.", true);
                return;
            }

            if (!_isRecording)
            {
                // State and timer are set before the page is awaited, so a second click during
                // that await takes the stop branch.
                _isRecording = true;
                _recStartedAt = DateTime.UtcNow;
                _txtRecTimer.Text = "00:00";
                _recTimer.Start();
                await EvalJsAsync("window.__quaronia.startRecording()");
                Announce("Gravação da chamada iniciada.", true);
            }
            else
            {
                _isRecording = false;
                _recTimer.Stop();
                // The duration is taken when stopping is requested, before waiting for the page's
                // data.
                var duration = (int)(DateTime.UtcNow - _recStartedAt).TotalSeconds;
                var raw = await EvalJsAsync("window.__quaronia.stopRecording()");
                // The page returns the literal text "null" when it has no recording; otherwise a
                // JSON string that is read back and sent with the duration.
                if (raw != "null")
                {
                    var audioDataUrl = new JavaScriptSerializer().Deserialize<string>(raw);  // o canal devolve JSON; só o áudio produzido agora
                    try
                    {
                        await _api.SendCallRecordingAsync(duration, audioDataUrl);
                        Announce("Gravação enviada ao autor da sala.", true);
                    }
                    catch (Exception ex)
                    {
                        // Any upload failure is spoken with its message.
                        Announce("O envio da gravação para o autor falhou: " + ex.Message, true);
                    }
                }
            }
        }

        // ---- Lacunas preenchidas: efeitos, áudio da sala, câmera, encerramento ----

        /// <summary>The sample rates offered for a room, in Hz; the last one is the 48 kHz default.</summary>
        private static readonly int[] RoomAudioRates = { 8000, 12000, 16000, 24000, 48000 };

        /// <summary>The bitrates offered for a room, in kbps, within the 6 to 510 kbps that Opus takes.</summary>
        private static readonly int[] RoomAudioBitrates = { 24, 32, 48, 64, 96, 128, 192, 256, 320, 510 };

        /// <summary>
        /// Set while a voice quality report is being gathered from the audio page, so a second
        /// request does not overlap it; cleared when the report is announced.
        /// </summary>
        private bool _qualityRequestInFlight;

        /// <summary>
        /// The timer of volume ramps. No part of this version starts it yet; it exists so that
        /// closing the window stops it whatever starts it.
        /// </summary>
        private readonly DispatcherTimer _rampTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        /// <summary>
        /// The timer of the voice diagnostics refresh. No part of this version starts it yet; it
        /// exists so that closing the window stops it whatever starts it.
        /// </summary>
        private readonly DispatcherTimer _diagnosticsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        /// <summary>Plays the slot's effect only for this user, as the "Ouvir" buttons say.</summary>
        private void PlayEffect(int slot)
        {
            // The call is not awaited, so the button handler returns at once.
            PlayEffectSlotAsync(slot);
        }

        /// <summary>
        /// Opens the file picker for the slot from the window in front (the effects dialog) and
        /// keeps that dialog's label of the slot up to date.
        /// </summary>
        private void ChooseEffectFile(int slot)
        {
            // The dialog in front owns the file picker; with none active, the main window does.
            Window owner = ActiveDialogOrSelf();
            // ChooseEffectFileClick returns a click handler, which is invoked at once with the
            // owner as sender and new event arguments.
            ChooseEffectFileClick(owner, slot, EffectSlotLabel(owner, slot))(owner, new RoutedEventArgs());
        }

        /// <summary>Empties the slot, updating the label of the slot in the window in front.</summary>
        private void RemoveEffect(int slot)
        {
            // The label is looked up before the deletion runs, while it still shows the slot's
            // current text.
            DeleteRoomSoundEffect(slot, EffectSlotLabel(ActiveDialogOrSelf(), slot));
        }

        private Window ActiveDialogOrSelf()
        {
            // The first active owned window wins; a dialog opened with ShowDialog is normally the
            // active one.
            foreach (Window w in OwnedWindows)
                if (w.IsActive) return w;
            return this;
        }

        /// <summary>
        /// The TextBlock of the window that shows the slot's current label, or a detached one when
        /// the window has none, so the callers can always set its text.
        /// </summary>
        private TextBlock EffectSlotLabel(Window window, int slot)
        {
            // Matching is by exact text, the slot's current label; if two slots share a label, the
            // first TextBlock reached is returned.
            string text = EffectLabel(slot);
            // A depth-first walk of the logical tree using an explicit stack instead of recursion.
            var pending = new Stack<DependencyObject>();
            pending.Push(window);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node is TextBlock tb && tb.Text == text) return tb;
                // Only DependencyObject children are pushed; string content, such as a button
                // caption given as text, is skipped, so buttons with the same text never match.
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                    if (child is DependencyObject d) pending.Push(d);
            }
            // With no match, a detached TextBlock takes the caller's write without showing it
            // anywhere.
            return new TextBlock();
        }

        /// <summary>Reloads the room list from the server and redraws it (the tree, the header and the joined room's audio).</summary>
        private Task LoadRooms()
        {
            // Returns the refresh task itself, so callers can await the reload.
            return RefreshRoomsAsync();
        }

        /// <summary>
        /// Redraws what depends on the room list just stored in <see cref="_rooms"/>: the rooms
        /// tree, the active room header and the joined room's music panel.
        /// </summary>
        private Task RefreshRoomsAndMusicPanelAsync(List<RoomDto> rooms)
        {
            RebuildRoomsTree(false);
            UpdateActiveRoomHeader();
            // The panel is nudged only if the joined room is still in the new list.
            if (_musicPanel != null && rooms.Any(r => r.id == _joinedRoomId)) _musicPanel.Nudge();
            // All work above is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }

        /// <summary>
        /// The voice room connection whose capture follows the room's audio settings: the audio
        /// page while this user is in a voice room (not a call), otherwise null.
        /// </summary>
        private AudioBridge _rtcConnection
        {
            // _audio is returned only with voice connected, no call voice id and a joined room;
            // during a call it is null, so room audio changes are not applied to the call.
            get { return _voiceConnected && string.IsNullOrEmpty(_callVoiceId) && !string.IsNullOrEmpty(_joinedRoomId) ? _audio : null; }
        }

        /// <summary>The signalling key of the room audio the capture was last set up with, or null before the first one.</summary>
        private string _joinedAudioSignature
        {
            // Computed from the last applied DTO, so it changes only when ApplyAudioCaptureAsync
            // succeeds.
            get { return _appliedRoomAudio == null ? null : _appliedRoomAudio.SignalingKey(); }
        }

        /// <summary>
        /// Sets the capture up with the joined room's current audio settings. With preserveChannel
        /// the page reconfigures the running session; without it the room is left and joined again
        /// with a fresh voice token. Failures are announced and logged, not thrown.
        /// </summary>
        private async Task ApplyAudioCaptureAsync(bool preserveChannel, bool announce)
        {
            // Settings come from the local room list, so _rooms must already hold the fresh
            // snapshot.
            var audio = AudioOfRoom(_joinedRoomId);
            // Null only when no room is joined.
            if (audio == null) return;
            try
            {
                if (preserveChannel)
                {
                    await _audio.ApplyRoomAudioAsync(audio);
                }
                else
                {
                    // The token is fetched before leaving, so a token failure leaves the current
                    // session running.
                    var voice = await _api.GetVoiceTokenAsync(_joinedRoomId);
                    await _audio.LeaveRoomAsync();
                    await _audio.JoinRoomAsync(voice.url, voice.token, audio);
                }
                // Recorded only after success; after a failure the old signature stays, so the
                // next comparison still sees a difference and tries again.
                _appliedRoomAudio = audio;
                if (announce) Announce("O áudio da sala mudou: " + audio.Describe() + ".", false);
            }
            catch (Exception ex) when (ex is ApiException || ex is InvalidOperationException || ex is TimeoutException)
            {
                LogBackgroundProblem("aplicar o áudio da sala", ex);
                // With announce false, a failure is only logged.
                if (announce) Announce("Não foi possível aplicar o áudio da sala: " + ex.Message, true);
            }
        }

        /// <summary>Updates the room menu and header items that depend on the joined room.</summary>
        private void UpdateMenuLabels()
        {
            // Leave is enabled exactly when a room is joined; the menu item may not exist yet.
            bool inRoom = !string.IsNullOrEmpty(_joinedRoomId);
            if (_miLeaveRoom != null) _miLeaveRoom.IsEnabled = inRoom;
            UpdateActiveRoomHeader();
        }

        /// <summary>Writes a failure of background work, with what was being done, to the local error log.</summary>
        private static void LogBackgroundProblem(string doing, Exception ex)
        {
            // Wraps the cause in an InvalidOperationException whose message names the failed
            // action, keeping the original as the inner exception.
            ErrorLog.Write(new InvalidOperationException("Falha ao " + doing + ".", ex));
        }

        /// <summary>
        /// Announces the text; while push-to-talk holds or waits for the floor, when speech is
        /// easily talked over, it is also kept in the room's event list to be read again.
        /// </summary>
        private void AnnounceAndPushToTalk(string message, bool assertive)
        {
            Announce(message, assertive);
            // The extra copy goes to the room's event list only while push-to-talk is live or
            // waiting for the floor.
            if (_pttLiveActive || _pttWaitingFloor) AddSystemRoomEvent(message);
        }

        /// <summary>Whether the capability list names the capability (exact, case-sensitive match).</summary>
        private static bool HasCapability(string[] capabilities, string capability)
        {
            // A null list gives false; matching is ordinal, so "Internet_site_access" does not
            // match "internet_site_access".
            return capabilities != null && capabilities.Any(c => string.Equals(c, capability, StringComparison.Ordinal));
        }

        /// <summary>
        /// Ends the media the audio page still holds when the window closes: the voice room,
        /// push-to-talk, playback and effects. Each step is tried, and failures are only logged.
        /// </summary>
        private async Task CloseWindowMediaHostAsync()
        {
            // Nothing to end before the page is ready.
            if (!_audio.IsReady) return;
            // Runs in this order: room, push-to-talk, playback, effects; only
            // InvalidOperationException and TimeoutException are logged and let the next step run.
            foreach (Func<Task> step in new Func<Task>[] { _audio.LeaveRoomAsync, _audio.PttLeaveAsync, _audio.StopPlaybackAsync, _audio.StopEffectsAsync })
            {
                try { await step(); }
                catch (Exception ex) when (ex is InvalidOperationException || ex is TimeoutException) { LogBackgroundProblem("encerrar a mídia ao fechar", ex); }
            }
        }

        /// <summary>
        /// Windows API that sets the calling thread's power request flags; it returns the previous
        /// flags, which are ignored here.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        /// <summary>Withdraws any request of this process to keep the computer and display awake.</summary>
        private static void RestoreSleep()
        {
            const uint EsContinuous = 0x80000000;
            // Passing only the continuous flag drops any system or display requirement set earlier
            // with it, so the normal sleep timers apply again.
            SetThreadExecutionState(EsContinuous);
        }
    }
}
