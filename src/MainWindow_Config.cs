/*
 * Builds two settings sub-tabs in code: "Som" for audio devices, tests, sound feedback, volume and
 * Opus bitrate, and "Acessibilidade" for theme, font scale, WCAG options and spoken notices. Each
 * tab is a scrolling card of controls. Each control handler writes the new value into _prefs,
 * calls Save at once, copies audio values into _audio, and then announces the change or sends it
 * to the web page. Small factory methods create the switches, buttons, theme radios and stat boxes
 * with the shared styling. WebBridge and _playerWindow are both other names for _audio, and
 * _engine exposes only _voiceConnected.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace QuaroNia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a new "Som" tab and stores its controls in fields (device combos, level bar,
        /// status text, volume slider, bitrate combo, stat text blocks) so other methods can update
        /// them. The tab has two cards: devices and tests, then sounds and voice quality.
        /// </summary>
        private TabItem BuildSoundSettingsSubTab()
        {
            var tiSound = new TabItem { Header = "Som" };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
            var panel = new StackPanel();

            var cardDevices = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12), Tag = "card" };
            var stackDevices = new StackPanel();
            stackDevices.Children.Add(new TextBlock { Text = "Dispositivos de Som e Testes", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10), Tag = "h2" });

            stackDevices.Children.Add(new TextBlock { Text = "Dispositivo de entrada (Microfone):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) });
            _cmbInputDevice = new ComboBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(_cmbInputDevice, "Dispositivo de entrada microfone");
            // The placeholder item has an empty Tag to stand for the system default. SelectedIndex
            // is set before the SelectionChanged handler is attached, so building the tab does not
            // run a device change.
            _cmbInputDevice.Items.Add(new ComboBoxItem { Content = "Padrão do sistema", Tag = "" });
            _cmbInputDevice.SelectedIndex = 0;
            // The input and output combos share this handler, so a change in either one runs
            // OnDeviceSelectionChangedAsync. The lambda is async and only awaits, so the event
            // does not wait for it to finish.
            _cmbInputDevice.SelectionChanged += async (s, e) => await OnDeviceSelectionChangedAsync();
            stackDevices.Children.Add(_cmbInputDevice);

            stackDevices.Children.Add(new TextBlock { Text = "Dispositivo de saída (Alto-falante / Fone):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) });
            _cmbOutputDevice = new ComboBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetName(_cmbOutputDevice, "Dispositivo de saída alto-falante");
            _cmbOutputDevice.Items.Add(new ComboBoxItem { Content = "Padrão do sistema", Tag = "" });
            _cmbOutputDevice.SelectedIndex = 0;
            _cmbOutputDevice.SelectionChanged += async (s, e) => await OnDeviceSelectionChangedAsync();
            stackDevices.Children.Add(_cmbOutputDevice);

            var panelTests = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The refresh and test buttons pass async lambdas to MakeButton's RoutedEventHandler,
            // so clicks start the work and return at once.
            var btnRefreshDevices = MakeButton("Carregar / Atualizar Dispositivos", "default", async (s, e) => await RefreshAudioDevicesAsync());
            btnRefreshDevices.Margin = new Thickness(0, 0, 8, 6);
            var btnTestSpeaker = MakeButton("Testar Alto-falante", "primary", async (s, e) => await TestSpeakerAsync());
            btnTestSpeaker.Margin = new Thickness(0, 0, 8, 6);
            var btnTestMic = MakeButton("Testar Microfone (3s)", "success", async (s, e) => await TestMicrophoneAsync());
            panelTests.Children.Add(btnRefreshDevices);
            panelTests.Children.Add(btnTestSpeaker);
            panelTests.Children.Add(btnTestMic);
            stackDevices.Children.Add(panelTests);

            // Scaled 0 to 100, starting empty. Assigned to a field so the microphone test can fill
            // it.
            _barSoundTestLevel = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 14, Margin = new Thickness(0, 4, 0, 4) };
            AutomationProperties.SetName(_barSoundTestLevel, "Nível de entrada no teste de microfone");
            stackDevices.Children.Add(_barSoundTestLevel);

            _txtSoundTestStatus = new TextBlock { Text = "Clique em Carregar Dispositivos para listar seus microfones e alto-falantes.", Tag = "muted" };
            stackDevices.Children.Add(_txtSoundTestStatus);

            cardDevices.Child = stackDevices;
            panel.Children.Add(cardDevices);

            var cardSounds = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(14), Tag = "card" };
            var stackSounds = new StackPanel();

            var dpSoundsHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // The button only opens the confirmation dialog; the clearing itself happens in
            // ShowClearCacheDialog.
            var btnClearCache = MakeButton("Apagar Cache de Áudios", "danger", (s, e) => ShowClearCacheDialog());
            DockPanel.SetDock(btnClearCache, Dock.Right);
            dpSoundsHeader.Children.Add(btnClearCache);
            var tbSoundTitle = new TextBlock { Text = "Sons de aviso e qualidade das mensagens de voz", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Tag = "h2" };
            dpSoundsHeader.Children.Add(tbSoundTitle);
            stackSounds.Children.Add(dpSoundsHeader);

            // Propriedades das configurações persistem imediatamente (Save).
            stackSounds.Children.Add(MakeSwitch("Ignorar silêncio: não transmitir chiado quando você não está falando (recomendado)", _prefs.IgnoreSilence, async (v) =>
            {
                _prefs.IgnoreSilence = v;
                _audio.IgnoreSilence = v;
                _prefs.Save();
                Announce(v ? "Supressão de silêncio ativada." : "Supressão de silêncio desativada.");
                if (WebBridge.WebViewReady) await WebBridge.SendToWebAsync(new { type = "pref/set", ignoreSilence = v });
            }));

            // Turning feedback sounds off also stops current playback on _playerWindow, which is
            // _audio, so a sound already playing does not keep going.
            _tglEarcons = MakeSwitch("Sons de Feedback (Earcons)", _prefs.EarconsEnabled, (v) =>
            {
                _prefs.EarconsEnabled = v;
                _audio.EarconsEnabled = v;
                _prefs.Save();
                if (!v) _playerWindow.StopPlayback();
            });
            stackSounds.Children.Add(_tglEarcons);

            // Uses the same text format as the slider handler below, so the label reads the same
            // before and after the first move.
            _txtVolDisplay = new TextBlock { Text = $"Volume dos sons do GS Talk: {_prefs.EarconVolume}%", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) };
            stackSounds.Children.Add(_txtVolDisplay);
            // Snaps to steps of 5 from 0 to 100. Value is set in the initializer before
            // ValueChanged is attached, so building the tab saves nothing.
            _sldVolume = new Slider { Minimum = 0, Maximum = 100, TickFrequency = 5, IsSnapToTickEnabled = true, Value = _prefs.EarconVolume, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(_sldVolume, "Volume dos earcons e emojis sonoros");
            _sldVolume.ValueChanged += async (s, e) =>
            {
                // One slider drives two volumes. For example, 65 gives EarconVolume 65 and
                // TtsVolume 0.65, and ApplySpeechVolume turns that back into SAPI volume 65. The
                // order matters: TtsVolume must be set before ApplySpeechVolume reads it.
                _prefs.EarconVolume = (int)Math.Round(_sldVolume.Value);
                _audio.EarconVolume = _prefs.EarconVolume;
                _audio.TtsVolume = _prefs.EarconVolume / 100.0;
                ApplySpeechVolume();
                if (_txtVolDisplay != null) _txtVolDisplay.Text = $"Volume dos sons do GS Talk: {_prefs.EarconVolume}%";
                _prefs.Save();
                if (WebBridge.WebViewReady) await WebBridge.SendToWebAsync(new { type = "pref/set", earconVolume = _prefs.EarconVolume });
            };
            stackSounds.Children.Add(_sldVolume);

            stackSounds.Children.Add(new TextBlock { Text = "Qualidade / Taxa de Bits (Opus):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) });
            _cmbBitrate = new ComboBox { MinHeight = 40, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(_cmbBitrate, "Qualidade e taxa de bits Opus");
            // Each item's Tag holds the rate in bits per second as a boxed int; the handler reads
            // it back with an int pattern.
            _cmbBitrate.Items.Add(new ComboBoxItem { Content = "16 kbps — Ultra Leve (~7,2 MB/hora)", Tag = 16000 });
            _cmbBitrate.Items.Add(new ComboBoxItem { Content = "24 kbps — Voz Cristalina (~10,8 MB/hora)", Tag = 24000 });
            _cmbBitrate.Items.Add(new ComboBoxItem { Content = "32 kbps — Alta Nitidez (~14,4 MB/hora)", Tag = 32000 });
            _cmbBitrate.Items.Add(new ComboBoxItem { Content = "64 kbps — Muito Alta (~28,8 MB/hora)", Tag = 64000 });
            _cmbBitrate.Items.Add(new ComboBoxItem { Content = "128 kbps — Máxima, 48 kHz (~57,6 MB/hora — Padrão)", Tag = 128000 });
            
            // This array must list the rates in the same order as the items above. A saved rate
            // that is not listed gives IndexOf -1, which Math.Max turns into 0: a saved 48000
            // shows as 16 kbps. Index selection happens before the handler is attached, so that
            // fallback is not saved.
            var bitratesOrder = new[] { 16000, 24000, 32000, 64000, 128000 };
            _cmbBitrate.SelectedIndex = Math.Max(0, Array.IndexOf(bitratesOrder, _prefs.Bitrate));
            _cmbBitrate.SelectionChanged += async (s, e) =>
            {
                // Runs only when the selected item is a ComboBoxItem whose Tag is an int, so a
                // null selection does nothing.
                if (_cmbBitrate.SelectedItem is ComboBoxItem item && item.Tag is int br)
                {
                    _prefs.Bitrate = br;
                    _audio.Bitrate = br;
                    _prefs.Save();
                    // The room header badge and the hour estimate show the new rate at once.
                    UpdateCodecBadge(); UpdateVaultStats();
                    // With the page ready, the new rate is sent as audio/prefs. Otherwise the user
                    // is only told it applies on the next server connection, e.g. 24000 is spoken
                    // as 24 kilobits.
                    if (WebBridge.WebViewReady) await WebBridge.SendToWebAsync(new { type = "audio/prefs", bitrate = br });
                    else Announce($"Bitrate alterado para {br / 1000} quilobits por segundo. Válido na próxima conexão ao servidor.");
                    // _engine builds a fresh struct from _voiceConnected on every read. The
                    // quality warning is spoken only while voice is connected and the chosen rate
                    // is anything other than 128000.
                    if (_engine is { IsConnected: true } && br != 128000)
                    {
                        Announce("Atenção: uma taxa abaixo de 128 kbps reduz a qualidade do seu áudio para os outros usuários.");
                    }
                }
            };
            stackSounds.Children.Add(_cmbBitrate);

            // Four columns, one per AddStatBox call below. Each call returns the value TextBlock,
            // stored so its text can be changed later.
            var statsRow = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            _txtStatCodec = AddStatBox(statsRow, "Codec Detectado", _audio.DetectedCodec);
            // A fixed starting text for the estimate; UpdateVaultStats runs at the end of this
            // method, after these blocks exist.
            _txtStatHourEst = AddStatBox(statsRow, "Estimativa 1 Hora", "~10,8 MB");
            _txtStatCount = AddStatBox(statsRow, "Áudios em Cache", "0");
            _txtStatDisk = AddStatBox(statsRow, "Espaço em Disco", "0 KB");
            stackSounds.Children.Add(statsRow);

            cardSounds.Child = stackSounds;
            panel.Children.Add(cardSounds);

            scroll.Content = panel;
            tiSound.Content = scroll;
            // Called only after the stat fields have been assigned, so this first refresh can
            // reach them.
            UpdateVaultStats();
            return tiSound;
        }

        #region 2. Aba Configurações >> Acessibilidade (Temas e Visual)
        /// <summary>
        /// Builds the "Acessibilidade" tab: theme radios, font scale buttons and slider, and
        /// toggles. Each handler saves _prefs at once.
        /// </summary>
        private TabItem BuildAccessibilitySubTab()
        {
            var tiAccess = new TabItem { Header = "Acessibilidade" };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
            var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(14), Tag = "card" };
            var stack = new StackPanel();

            // Radio Buttons de Temas (Visual)
            stack.Children.Add(new TextBlock { Text = "Visual, Contraste e Leitores de Tela (Referencia WCAG 2.2)", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10), Tag = "h2" });

            // The four radios share one GroupName, so checking one unchecks the others. Each
            // starts checked only if _prefs.Theme equals its value.
            _rbDark = MakeThemeRadio("1. Escuro Confortavel (Padrão)", "dark");
            _rbHcYellow = MakeThemeRadio("2. Alto Contraste: Amarelo no Preto (17.5:1)", "hc-yellow");
            _rbHcWhite = MakeThemeRadio("3. Alto Contraste: Branco no Preto (21:1)", "hc-white");
            _rbHcLight = MakeThemeRadio("4. Claro de Alto Contraste (Preto no Branco)", "hc-light");

            stack.Children.Add(_rbDark);
            stack.Children.Add(_rbHcYellow);
            stack.Children.Add(_rbHcWhite);
            stack.Children.Add(_rbHcLight);

            // Controles de Fonte Acessível (100% até 200%)
            _txtFontDisplay = new TextBlock { Text = "Tamanho da Fonte: 100%", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 12, 0, 4) };
            stack.Children.Add(_txtFontDisplay);

            var panelFontBtns = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // A- and A+ pass FontScale plus or minus 10 with no range check here. For example, at
            // 100 A- passes 90, so any limit is up to SetFontScale.
            var btnMinus = MakeButton("A-", "default", (s, e) => SetFontScale(_prefs.FontScale - 10));
            btnMinus.Margin = new Thickness(0, 0, 6, 0);
            var btnReset = MakeButton("Restaurar 100%", "default", (s, e) => SetFontScale(100));
            btnReset.Margin = new Thickness(0, 0, 6, 0);
            var btnPlus = MakeButton("A+", "default", (s, e) => SetFontScale(_prefs.FontScale + 10));

            panelFontBtns.Children.Add(btnMinus);
            panelFontBtns.Children.Add(btnReset);
            panelFontBtns.Children.Add(btnPlus);
            stack.Children.Add(panelFontBtns);

            // Snaps to steps of 10 between 100 and 200, and starts at the saved scale before its
            // handler is attached.
            _sldFont = new Slider { Minimum = 100, Maximum = 200, TickFrequency = 10, IsSnapToTickEnabled = true, Value = _prefs.FontScale, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(_sldFont, "Ajuste fino do tamanho da fonte de 100 a 200 por cento");
            _sldFont.ValueChanged += (s, e) =>
            {
                // Rounds the snapped value and calls SetFontScale only when it differs from the
                // saved scale, so a slider value that already matches the pref triggers nothing.
                int newVal = (int)Math.Round(_sldFont.Value);
                if (newVal != _prefs.FontScale) SetFontScale(newVal);
            };
            stack.Children.Add(_sldFont);

            // Switches de Acessibilidade Ampliada (WCAG 2.2)
            _tglTextSpacing = MakeSwitch("Espaçamento Ampliado de Texto (WCAG 1.4.12)", _prefs.TextSpacing, (v) =>
            {
                _prefs.TextSpacing = v;
                _prefs.Save();
                ApplyThemeAndTypography();
                Announce("Espaçamento ampliado " + (v ? "ativado." : "desativado."));
            });

            _tglUltraFocus = MakeSwitch("Foco Ultra-Visível Reforçado (5px)", _prefs.UltraFocus, (v) =>
            {
                _prefs.UltraFocus = v;
                _prefs.Save();
                ApplyThemeAndTypography();
                Announce("Foco ultra-visível " + (v ? "ativado." : "desativado."));
            });

            _tglReducedMotion = MakeSwitch("Reduzir Movimentos e Animações", _prefs.ReducedMotion, (v) =>
            {
                _prefs.ReducedMotion = v;
                _prefs.Save();
                Announce("Reduzir movimentos " + (v ? "ativado." : "desativado."));
            });

            _tglTts = MakeSwitch("Voz Integrada Opcional (SAPI PT-BR — desative se usa NVDA/JAWS)", _prefs.TtsEnabled, (v) =>
            {
                _prefs.TtsEnabled = v;
                _prefs.Save();
                Announce(v ? "Voz integrada ativada." : "Voz integrada desativada.");
            });

            stack.Children.Add(_tglTextSpacing);
            stack.Children.Add(_tglUltraFocus);
            stack.Children.Add(_tglReducedMotion);
            stack.Children.Add(_tglTts);

            stack.Children.Add(new TextBlock { Text = "Avisos e mensagens", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 14, 0, 6), Tag = "h2" });

            // These four notice switches only store and save a flag and speak a confirmation;
            // nothing in this tab reads the flags back.
            stack.Children.Add(MakeSwitch("Receber mensagens da sala atual (falar as mensagens novas da sala)", _prefs.AnnounceRoomMessages, (v) =>
            {
                _prefs.AnnounceRoomMessages = v;
                _prefs.Save();
                Announce(v ? "Mensagens da sala atual serão faladas." : "Mensagens da sala atual não serão faladas. Elas continuam no histórico da sala.");
            }));

            stack.Children.Add(MakeSwitch("Receber mensagens privadas (falar quem mandou e o texto, mesmo com outra conversa aberta)", _prefs.AnnouncePrivateMessages, (v) =>
            {
                _prefs.AnnouncePrivateMessages = v;
                _prefs.Save();
                Announce(v ? "Mensagens privadas novas serão faladas." : "Mensagens privadas novas não serão faladas. Elas continuam na conversa.");
            }));

            stack.Children.Add(MakeSwitch("Receber avisos de conexão (quem entra e sai do servidor e das salas)", _prefs.AnnounceConnections, (v) =>
            {
                _prefs.AnnounceConnections = v;
                _prefs.Save();
                Announce(v ? "Avisos de conexão ativados." : "Avisos de conexão desativados.");
            }));

            stack.Children.Add(MakeSwitch("Falar a tecla Espaço nos campos de texto", _prefs.SpeakSpaceInText, (v) =>
            {
                _prefs.SpeakSpaceInText = v;
                _prefs.Save();
                Announce(v ? "A tecla Espaço será falada nos campos de texto." : "A tecla Espaço não será falada pelo GS Talk.");
            }));

            // The settings window holds the rest, such as the sound when sending a private message.
            var btnSettings = MakeButton("Mais configurações (som ao enviar mensagem privada e outras)", "default", BtnSettings_Click);
            btnSettings.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(btnSettings);

            card.Child = stack;
            scroll.Content = card;
            tiAccess.Content = scroll;
            return tiAccess;
        }
        #endregion

        #region Utilitários de Builder de UI
        /// <summary>
        /// Adds a bordered label/value box to parent and returns only the value TextBlock, which is
        /// the part callers update.
        /// </summary>
        private TextBlock AddStatBox(Panel parent, string label, string initialValue)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(10),
                Margin = new Thickness(4),
                Tag = "surfaceAlt"
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = label, Tag = "muted" });
            var valTb = new TextBlock { Text = initialValue, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 0) };
            sp.Children.Add(valTb);
            border.Child = sp;
            parent.Children.Add(border);
            return valTb;
        }

        /// <summary>
        /// The Checked handler is attached after IsChecked is set in the initializer, so the radio
        /// that starts checked does not fire it during construction.
        /// </summary>
        private RadioButton MakeThemeRadio(string label, string themeValue)
        {
            var rb = new RadioButton
            {
                Content = label,
                GroupName = "ThemeGroup",
                IsChecked = _prefs.Theme == themeValue,
                Margin = new Thickness(0, 4, 0, 4),
                FontWeight = FontWeights.SemiBold
            };
            rb.Checked += (s, e) =>
            {
                // Skips everything when the theme is already current, so re-checking the active
                // theme does not save, restyle, play the earcon or announce again.
                if (_prefs.Theme != themeValue)
                {
                    _prefs.Theme = themeValue;
                    _prefs.Save();
                    ApplyThemeAndTypography();
                    // Plays the navigation earcon without awaiting it, then speaks the label of
                    // the chosen theme.
                    _audio.PlayEarconFireAndForget("treeNav");
                    Announce("Tema alterado para " + label);
                }
            };
            return rb;
        }

        /// <summary>
        /// Returns a toggle whose text always ends in Ativado or Desativado. It uses Click rather
        /// than Checked, so onChanged runs only on user toggles and not because of the initial
        /// IsChecked value.
        /// </summary>
        private System.Windows.Controls.Primitives.ToggleButton MakeSwitch(string label, bool initial, Action<bool> onChanged)
        {
            var tb = new System.Windows.Controls.Primitives.ToggleButton
            {
                IsChecked = initial,
                Content = $"{label}: {(initial ? "Ativado" : "Desativado")}",
                MinHeight = 44,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 4, 0, 4),
                Tag = "default",
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            tb.Click += (s, e) =>
            {
                // IsChecked is a nullable bool; comparing to true treats null as off. The caption
                // is updated before the callback runs.
                bool isOn = tb.IsChecked == true;
                tb.Content = $"{label}: {(isOn ? "Ativado" : "Desativado")}";
                onChanged(isOn);
            };
            return tb;
        }

        /// <summary>
        /// onClick may be null, which gives a button with no click handler attached.
        /// </summary>
        private Button MakeButton(string text, string styleTag, RoutedEventHandler? onClick)
        {
            var btn = new Button { Content = text, MinHeight = 42, Padding = new Thickness(12, 6, 12, 6), FontWeight = FontWeights.Bold, Tag = styleTag };
            if (onClick != null) btn.Click += onClick;
            return btn;
        }
        #endregion

        #region Áudio: nomes usados pela aba Som
        /// <summary>The audio page, under the name the sound tab uses.</summary>
        private AudioBridge WebBridge => _audio;

        /// <summary>The player of voice messages and recordings, which plays on the audio page.</summary>
        private AudioBridge _playerWindow => _audio;

        /// <summary>The live voice as the sound tab checks it: connected while a room's voice is up.</summary>
        private VoiceEngineState _engine => new VoiceEngineState(_voiceConnected);

        /// <summary>
        /// A read-only wrapper with only IsConnected, so code can use the property pattern {
        /// IsConnected: true } on _engine.
        /// </summary>
        private struct VoiceEngineState
        {
            public VoiceEngineState(bool isConnected) { IsConnected = isConnected; }
            public bool IsConnected { get; }
        }

        /// <summary>
        /// Gives the built-in SAPI voice the speech volume kept in the audio bridge (0 to 1 becomes
        /// SAPI's 0 to 100). The voice exists only after its first use; Announce creates it.
        /// </summary>
        private void ApplySpeechVolume()
        {
            // Does nothing until the SAPI voice exists; the volume is only applied once Announce
            // has created it.
            if (_sapiVoice == null) return;
            try
            {
                // Clamps TtsVolume to 0 to 1 before scaling. For example, 1.3 becomes 100 and 0.42
                // becomes 42.
                int volume = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, _audio.TtsVolume)) * 100);
                // Sets the COM voice's Volume property by late-bound reflection. Any exception is
                // written to ErrorLog and not rethrown, so a failed volume change does not stop
                // the slider handler.
                _sapiVoice.GetType().InvokeMember("Volume", System.Reflection.BindingFlags.SetProperty, null, _sapiVoice, new object[] { volume });
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }
        #endregion
    }
}
