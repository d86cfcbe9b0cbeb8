/*
 * Connects the voice component's events to window state and builds the whole window's visual tree
 * in code. Each `_audio` event handler queues its work onto the window's dispatcher, so that
 * controls and shared fields such as `_liveMicOn`, `_voiceConnected` and `_participants` are only
 * touched on the UI thread. `BuildLayout` stacks a hidden web view, two screen-reader live
 * regions, the login card and the tabbed main view in one grid cell. The login card covers the
 * main view, which starts collapsed. `BuildMainView` docks a header and a footer around a five-tab
 * `TabControl` whose selection changes trigger a status update and a refresh of the chosen tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace QuaroNia
{
    /// <summary>
    /// GS Talk WPF native client window.
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Every handler below uses `Dispatcher.BeginInvoke`, which queues the work on the window's
        /// thread whatever thread raised the event, because WPF controls may only be changed from
        /// the thread that owns them.
        /// </summary>
        private void WireAudioEvents()
        {
            _audio.CodecDetected += codec =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _txtStatCodec!.Text = codec;
                    UpdateCodecBadge();
                }));
            };

            // The roster event carries the full participant list, so the old list is cleared
            // before `AddRange`; appending alone would keep people who left and duplicate those
            // still present. The rooms tree and header are rebuilt only after the list is
            // replaced.
            _audio.RosterChanged += list =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _participants.Clear();
                    _participants.AddRange(list);
                    RebuildRoomsTree(false);
                    UpdateActiveRoomHeader();
                }));
            };

            _audio.MicChanged += enabled =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _liveMicOn = enabled;
                    UpdateVoiceButtons();
                }));
            };

            // The same percentage drives the main meter and, when it exists, the sound-test meter.
            // The text flips to "active" only above 12: 13 shows "Sinal de voz ativo (13%)", while
            // 12 or less shows the silence text.
            _audio.MicLevelChanged += pct =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _barMicLevel!.Value = pct;
                    if (_barSoundTestLevel != null) _barSoundTestLevel.Value = pct;
                    _txtMicLevel!.Text = pct > 12 ? $"Sinal de voz ativo ({pct}%)" : "Silencio / Baixo";
                }));
            };

            // The handler wraps an async lambda in an `Action`, so `BeginInvoke` starts it and
            // does not wait for the uploads inside it. A `Kind` of "ptt" takes the push-to-talk
            // branch; every other kind goes through `SendRecordedNoteAsync`.
            _audio.NoteRecorded += args =>
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // The push-to-talk branch resets the record button's text and colour before
                    // uploading. `_pttRecordingIsDm` chooses between the direct-message upload and
                    // the room upload.
                    if (args.Kind == "ptt")
                    {
                        _pttRecording = false;
                        _btnPttRecord!.Content = "Gravar mensagem por voz (Segurar F7 ou SPACE)";
                        _btnPttRecord.Background = System.Windows.Media.Brushes.DodgerBlue;

                        if (_pttRecordingIsDm)
                        {
                            await SendDmVoiceFileUploadAsync(args.FilePath, args.DurationMs);
                        }
                        else
                        {
                            await SendVoiceFileUploadAsync(args.FilePath, args.DurationMs);
                        }

                        // The file is deleted only after the awaited upload has returned, so the
                        // upload can still read it. A failed delete is ignored so the cue still
                        // plays.
                        try { File.Delete(args.FilePath); } catch { }

                        ProgressMicroCue();
                    }
                    else
                    {
                        // When sending fails, the handler returns at once. The recording state is
                        // not finished, no success earcon plays and the recorded file is not
                        // deleted here.
                        if (!await SendRecordedNoteAsync(args)) return;
                        FinishRecordingState();
                        _audio.PlayEarconFireAndForget("success");
                        string phrase = args.Kind == "dmVoice" ? "Áudio do Direct Message enviado." : "Áudio da mensagem gravada com êxito.";
                        Announce(phrase, false);
                        try { File.Delete(args.FilePath); } catch { }

                        try
                        {
                            // The typing-stop message is sent only when a socket exists. Any
                            // failure in building or sending it is swallowed, so the note already
                            // sent still counts as success and the cue below still plays.
                            if (_ws != null)
                            {
                                // Outside a room, the id is "dm_" plus both user ids sorted
                                // ordinally and joined by "_". For example, ids "b7" and "a3" give
                                // "dm_a3_b7" whichever side sends.
                                var typingStopObj = new
                                {
                                    type = "dmTyping",
                                    token = _auth.Token,
                                    roomId = _currentRoom != null ? _currentRoom.Id : "dm_" + string.Join("_", new[] { _auth.UserId, _activeDmPeerUserId }.OrderBy(x => x, StringComparer.Ordinal)),
                                    mode = "stop"
                                };
                                await WsSendJsonAsync(_ws, new JavaScriptSerializer().Serialize(typingStopObj));
                                System.Diagnostics.Debug.WriteLine("[DIRECT_MESSAGE_SUCCESS] Mídia enviada! dmTyping stop transmitido e estado offline restaurado.");
                            }
                        }
                        catch { }

                        ProgressMicroCue();
                    }
                }));
            };

            // A reason of "size" gets the specific short-or-over-16-MB message, and any other
            // reason gets the generic failure text. The recording state is finished first, so the
            // UI leaves recording mode before the error is announced.
            _audio.RecordingFailed += reason =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    FinishRecordingState();
                    _audio.PlayEarconFireAndForget("error");
                    Announce(reason == "size" ? "Áudio muito curto ou acima do limite de 16 MB." : "Não foi possível concluir a gravação de áudio.", true);
                }));
            };

            // After a disconnect, the voice flags are cleared and the participant list is emptied
            // before the buttons, tree and header are refreshed, so none of them shows stale
            // people or a live mic.
            _audio.Disconnected += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _voiceConnected = false;
                    _liveMicOn = false;
                    _participants.Clear();
                    UpdateVoiceButtons();
                    RebuildRoomsTree(false);
                    UpdateActiveRoomHeader();
                    Announce("Desconectado da sala de voz.", false);
                }));
            };

            _audio.Reconnecting += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Announce("Reconectando voz...", false);
                }));
            };

            // The reconnect event reports whether the microphone is live, and that value replaces
            // `_liveMicOn` before the buttons are redrawn.
            _audio.Reconnected += mic =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _liveMicOn = mic;
                    UpdateVoiceButtons();
                    Announce("Voz reconectada.", false);
                }));
            };

            // A sound effect someone played to the room is announced with who played it.
            _audio.SoundReceived += (name, from) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                    Announce(string.IsNullOrEmpty(from) ? name + " na sala." : from + " tocou " + name + ".", false)));
            };

            // `_playbackEndsRestorePtt` is one-shot: when set, it is cleared and push-to-talk
            // transmission is force-stopped. Otherwise the live mic is turned back on. Both
            // actions happen only while voice is connected and push-to-talk is active.
            _audio.PlaybackEnded += () =>
            {
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (_playbackEndsRestorePtt)
                    {
                        _playbackEndsRestorePtt = false;
                        if (_voiceConnected && _pttActive)
                        {
                            ForceStopPttTransmit();
                        }
                    }
                    else
                    {
                        if (_voiceConnected && _pttActive)
                        {
                            await _audio.SetLiveMicEnabledAsync(true);
                        }
                    }
                    // The end of a voice note or room recording goes on to the next one of its feed.
                    if (_currentPlayingKey != null) PlayNextFeedAudioAsync();
                }));
            };
        }

        /// <summary>
        /// Every child goes into the single cell of `_rootGrid`, where later children are drawn
        /// above earlier ones. Order therefore matters: the web view sits at the bottom and the
        /// login card is added last so it lies over the main view.
        /// </summary>
        private void BuildLayout()
        {
            _rootGrid = new Grid();
            _rootGrid.Children.Add(_hiddenWebView);

            // Nearly invisible 1x1 live regions that screen readers announce through Polite and Assertive live settings.
            _livePolite = new TextBlock
            {
                Width = 1,
                Height = 1,
                Opacity = 0.01,
                IsHitTestVisible = false,
                Focusable = false
            };
            // Both regions are identical except for their live setting. The polite one is read
            // after current speech, and the assertive one is meant to interrupt it.
            AutomationProperties.SetLiveSetting(_livePolite, AutomationLiveSetting.Polite);

            _liveAssertive = new TextBlock
            {
                Width = 1,
                Height = 1,
                Opacity = 0.01,
                IsHitTestVisible = false,
                Focusable = false
            };
            AutomationProperties.SetLiveSetting(_liveAssertive, AutomationLiveSetting.Assertive);

            _rootGrid.Children.Add(_livePolite);
            _rootGrid.Children.Add(_liveAssertive);


            BuildAuthView();
            BuildMainView();
            // `_mainView` starts collapsed, so only the login card is visible and focusable at
            // startup. `BuildMainView` must have run first or this dereference fails.
            _mainView!.Visibility = Visibility.Collapsed;

            _rootGrid.Children.Add(_mainView);
            _rootGrid.Children.Add(_authView);
            Content = _rootGrid;


        }

        /// <summary>
        /// Builds the login card: e-mail, password with a show toggle, remember-login option,
        /// forget button, action buttons and a status line, stacked vertically in that order.
        /// </summary>
        private void BuildAuthView()
        {
            _authView = new Border
            {
                Padding = new Thickness(24),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 440,
                MaxWidth = 560,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(2)
            };
            _authView.Tag = "card";

            var stack = new StackPanel();
            var h1 = new TextBlock { Text = "GS Talk — Comunicador Acessível", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            h1.Tag = "h1";

            // The server address is read from `_prefs` once, when the card is built. Nothing here
            // refreshes this text if the preference changes later.
            var sub = new TextBlock { Text = $"Voz leve em Opus • Foco em acessibilidade • Conectado a {_prefs.ApiBaseUrl}", Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap };
            sub.Tag = "muted";

            var lblEmail = new TextBlock { Text = "E-mail:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            _txtEmail = new TextBox { MinHeight = 42, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetLabeledBy(_txtEmail, lblEmail);
            AutomationProperties.SetHelpText(_txtEmail, "Informe o e-mail da sua conta GS Talk.");

            var lblPass = new TextBlock { Text = "Senha (8 a 128 caracteres):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            var passGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            passGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            passGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The masked `PasswordBox` and a plain `TextBox` share one grid cell, and the checkbox
            // handlers below keep exactly one of them visible. Both are labelled by the same label
            // for screen readers.
            var passHolder = new Grid();
            _txtPassword = new PasswordBox { MinHeight = 42, Padding = new Thickness(8) };
            AutomationProperties.SetLabeledBy(_txtPassword, lblPass);
            AutomationProperties.SetHelpText(_txtPassword, "Digite sua senha de 8 a 128 caracteres.");

            _txtPasswordVisible = new TextBox { MinHeight = 42, Padding = new Thickness(8), Visibility = Visibility.Collapsed };
            AutomationProperties.SetLabeledBy(_txtPasswordVisible, lblPass);
            AutomationProperties.SetHelpText(_txtPasswordVisible, "Senha visível de 8 a 128 caracteres.");

            passHolder.Children.Add(_txtPassword);
            passHolder.Children.Add(_txtPasswordVisible);
            Grid.SetColumn(passHolder, 0);

            _chkShowAuthPassword = new CheckBox { Content = "Exibir senha", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            AutomationProperties.SetName(_chkShowAuthPassword, "Exibir senha enquanto digita");
            Grid.SetColumn(_chkShowAuthPassword, 1);

            // Showing the password copies it into the plain box and puts the caret at the end so
            // typing continues naturally. Hiding it copies the text back and clears the plain box,
            // so the readable copy does not linger while collapsed.
            _chkShowAuthPassword.Checked += (s, e) =>
            {
                _txtPasswordVisible!.Text = _txtPassword!.Password;
                _txtPasswordVisible.CaretIndex = _txtPasswordVisible.Text.Length;
                _txtPassword.Visibility = Visibility.Collapsed;
                _txtPasswordVisible.Visibility = Visibility.Visible;
                Announce("Exibir senha ativado.", false);
            };
            _chkShowAuthPassword.Unchecked += (s, e) =>
            {
                _txtPassword!.Password = _txtPasswordVisible!.Text;
                _txtPasswordVisible.Clear();
                _txtPasswordVisible.Visibility = Visibility.Collapsed;
                _txtPassword.Visibility = Visibility.Visible;
                Announce("Exibir senha desativado.", false);
            };

            passGrid.Children.Add(passHolder);
            passGrid.Children.Add(_chkShowAuthPassword);

            // The checkbox starts from the saved preference. Unchecking it immediately turns the
            // preference off, blanks the stored e-mail, saves, and clears the protected session.
            // Checking it writes nothing here and only announces.
            _chkRememberLogin = new CheckBox
            {
                Content = "Lembrar login neste dispositivo",
                IsChecked = _prefs.RememberLogin,
                Margin = new Thickness(0, 2, 0, 4),
                FontWeight = FontWeights.SemiBold
            };
            AutomationProperties.SetName(_chkRememberLogin, "Lembrar login neste dispositivo");
            AutomationProperties.SetHelpText(_chkRememberLogin, "Mantem você conectado por até 90 dias sem uso usando token rotativo protegido pelo Windows DPAPI. Se ficar mais de 90 dias sem entrar, os dados sao apagados. Sua senha nunca e salva.");
            _chkRememberLogin.Unchecked += (s, e) =>
            {
                _prefs.RememberLogin = false;
                _prefs.LastEmail = "";
                _prefs.Save();
                ProtectedSessionStore.ClearSession();
                UpdateForgetButtonVisibility();
                Announce("Lembrar login desativado. Dados locais removidos.", false);
            };
            _chkRememberLogin.Checked += (s, e) =>
            {
                Announce("Lembrar login ativado. Seu e-mail e sessão protegida serão mantidos apos entrar.", false);
            };

            var tipRem = new TextBlock { Text = "Mantem você conectado por até 90 dias sem uso (token rotativo protegido por DPAPI). Sua senha nunca e salva.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            tipRem.Tag = "muted";

            _btnForgetLogin = MakeButton("Esquecer dados salvos neste dispositivo", "default", (s, e) =>
            {
                ForgetSavedLoginData();
            });
            _btnForgetLogin.Margin = new Thickness(0, 0, 0, 10);
            AutomationProperties.SetName(_btnForgetLogin, "Esquecer e-mail e sessão salvos neste dispositivo");

            var authButtons = new WrapPanel { Margin = new Thickness(0, 6, 0, 10) };
            // "Entrar" is the default button, so Enter in any field of the card triggers login.
            // The same button is kept as `_btnSendCode` for use elsewhere.
            var btnEntrar = MakeButton("Entrar", "primary", async (s, e) => await BtnLogin_Click(s, e));
            _btnSendCode = btnEntrar;
            btnEntrar.IsDefault = true;
            btnEntrar.Margin = new Thickness(0, 0, 8, 8);

            var btnCreate = MakeButton("Criar Conta", "default", (s, e) => ShowRegisterDialog());
            btnCreate.Margin = new Thickness(0, 0, 8, 8);

            var btnForgot = MakeButton("Esqueci minha senha", "default", async (s, e) => await DoForgotPasswordAsync());
            btnForgot.Margin = new Thickness(0, 0, 8, 8);

            authButtons.Children.Add(btnEntrar);
            authButtons.Children.Add(btnCreate);
            authButtons.Children.Add(btnForgot);

            _txtAuthStatus = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold };

            stack.Children.Add(h1);
            stack.Children.Add(sub);
            stack.Children.Add(lblEmail);
            stack.Children.Add(_txtEmail);
            stack.Children.Add(lblPass);
            stack.Children.Add(passGrid);
            stack.Children.Add(_chkRememberLogin);
            stack.Children.Add(tipRem);
            stack.Children.Add(_btnForgetLogin);
            stack.Children.Add(authButtons);
            stack.Children.Add(_txtAuthStatus);

            _authView.Child = stack;
        }

        /// <summary>
        /// Builds the signed-in view as a `DockPanel`: the header docks top, the footer docks
        /// bottom, and the tab control, added last, fills the remaining space.
        /// </summary>
        private void BuildMainView()
        {
            _mainView = new DockPanel { Margin = new Thickness(12) };

            // Card header
            var headerBorder = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            headerBorder.Tag = "card";

            var headerDock = new DockPanel();
            var stackLeft = new StackPanel { Orientation = Orientation.Vertical };

            var brand = new TextBlock { Text = "GS Talk — Comunicador Acessível", FontWeight = FontWeights.Bold };
            brand.Tag = "h1";

            _txtHeaderRoom = new TextBlock { Text = "Nenhuma sala selecionada" };
            _txtHeaderRoom.Tag = "muted";

            stackLeft.Children.Add(brand);
            stackLeft.Children.Add(_txtHeaderRoom);

            var headerRight = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _txtHeaderUser = new TextBlock { Text = "", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), FontWeight = FontWeights.Bold };

            _btnHeaderCallJump = MakeButton("Ir para Chamada (Alt+A)", "success", (s, e) => JumpToActiveCall());
            _btnHeaderCallJump.Visibility = Visibility.Collapsed;
            _btnHeaderCallJump.Margin = new Thickness(0, 0, 8, 0);
            AutomationProperties.SetName(_btnHeaderCallJump, "Ir para chamada recebida ou ativa, atalho Alt mais A");

            var btnHelp = MakeButton("Atalhos e Ajuda (Alt+H)", "primary", (s, e) => ShowHelpDialog());
            btnHelp.Margin = new Thickness(0, 0, 8, 0);

            var btnLogout = MakeButton("Sair", "default", async (s, e) => await LogoutAsync());

            headerRight.Children.Add(_txtHeaderUser);
            headerRight.Children.Add(_btnHeaderCallJump);
            headerRight.Children.Add(btnHelp);
            headerRight.Children.Add(btnLogout);

            // `headerRight` is docked right and added before `stackLeft`, so the brand and room
            // text take whatever width the buttons leave.
            DockPanel.SetDock(headerRight, Dock.Right);
            headerDock.Children.Add(headerRight);
            headerDock.Children.Add(stackLeft);

            headerBorder.Child = headerDock;
            DockPanel.SetDock(headerBorder, Dock.Top);
            _mainView.Children.Add(headerBorder);

            // Footer card (accessibility status tips bar)
            var footerBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 8, 0, 0)
            };
            footerBorder.Tag = "card";

            _txtFooterStatus = new TextBlock { Text = "Pronto • Alt+1 a Alt+5: abas | Ctrl+M: microfone contínuo | F9 ou Ctrl+Shift+Espaço: PTT ao vivo | Alt+H: ajuda." };
            _txtFooterStatus.Tag = "muted";

            footerBorder.Child = _txtFooterStatus;
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            _mainView.Children.Add(footerBorder);

            // Two handlers are attached. `SelectionChanged` is a routed event that also bubbles up
            // from lists and combo boxes inside the tabs, so the second handler acts only when the
            // source is a `TabControl`.
            _tabs = new TabControl { BorderThickness = new Thickness(0) };
            _tabs.SelectionChanged += OnTabSelectionChanged;
            _tabs.SelectionChanged += async (s, ev) =>
            {
                if (ev.Source is TabControl && _tabs != null)
                {
                    UpdateChatStatus();
                    await RefreshCurrentTabAsync(_tabs.SelectedIndex);
                }
            };

            // Tabs are added in a fixed order, so indexes 0 to 4 are rooms, direct messages,
            // push-to-talk, profile and settings. `RefreshCurrentTabAsync` receives
            // `SelectedIndex`, so reordering these lines changes which tab each index refreshes.
            _tabs.Items.Add(BuildRoomsTab());
            _tabs.Items.Add(BuildDmsTab());
            _tabs.Items.Add(BuildPttTab());
            _tabs.Items.Add(BuildProfileTab());
            _tabs.Items.Add(BuildSettingsTab());

            _mainView.Children.Add(_tabs);
        }
    }
}
