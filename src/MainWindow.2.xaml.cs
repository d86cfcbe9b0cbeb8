/*
 * Keeps keyboard focus, screen-reader output, sign-in and the rooms tree of the main window
 * working together. The focus handlers record the last focused element and its enclosing TreeView
 * or ListBox in weak references. A lost-focus handler then queues one recovery pass at Input
 * priority that restores focus from those records. Announcements go to window live regions, the
 * footer, a UI Automation notification on the most relevant status element and, when enabled, a
 * SAPI voice. Both login paths finish the same way after the server returns a profile: they build
 * the main view, show the call window, load rooms and rebuild the tree by reconciling existing
 * TreeViewItems, so expansion and focus survive a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs only for focus landing inside the main view. Weak references let removed tree or
        /// list items be collected while still recorded here. The container is reset to null when
        /// the new focus sits in neither a TreeView nor a ListBox, so recovery will not return to a
        /// stale list.
        /// </summary>
        private void OnFocusMaskGotFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(e.NewFocus is DependencyObject focused) || _mainView == null || !IsInside(focused, _mainView)) return;
            _lastUserFocus = new WeakReference(focused);
            DependencyObject container = null;
            DependencyObject current = focused;
            while (current != null)
            {
                if (current is TreeView || current is ListBox) { container = current; break; }
                // Non-Visual elements such as content elements have no visual parent, so the walk
                // switches to the logical tree for them. The loop stops at the nearest TreeView or
                // ListBox, or at the top.
                current = current is System.Windows.Media.Visual
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            _lastFocusContainer = container != null ? new WeakReference(container) : null;
        }

        private void OnFocusMaskLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The queued flag makes a burst of lost-focus events schedule only one recovery, and
            // nothing is queued while the main view is hidden.
            if (_focusRecoveryQueued || _mainView == null || _mainView.Visibility != Visibility.Visible) return;
            DependencyObject lost = e.NewFocus as DependencyObject;
            // Focus moving to another element inside the window is a normal move. Only focus going
            // to null, to the window itself or outside it triggers recovery.
            if (lost != null && lost != this && IsInside(lost, this)) return;
            _focusRecoveryQueued = true;
            // Input priority lets pending input and focus changes settle before recovery looks at
            // where focus ended up.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(RecoverLostFocus));
        }

        private void RecoverLostFocus()
        {
            // Cleared first so a later loss can queue a new pass even if this one returns early.
            // An inactive window means focus left for another application, and that is left alone.
            _focusRecoveryQueued = false;
            if (_mainView.Visibility != Visibility.Visible || !IsActive) return;
            DependencyObject focused = Keyboard.FocusedElement as DependencyObject;
            // Focus on a usable element inside the window, or on anything outside it, needs no
            // repair. Only null focus, focus on the window itself, or an unusable UIElement fall
            // through to the restore steps.
            if (focused != null && focused != this)
            {
                UIElement focusedElement = focused as UIElement;
                if (!IsInside(focused, this)) return;
                if (focusedElement == null || IsUsableFocusTarget(focusedElement)) return;
            }

            // Targets may have been collected since they were recorded, so each is read from its
            // weak reference and may be null.
            UIElement last = _lastUserFocus != null ? _lastUserFocus.Target as UIElement : null;
            DependencyObject container = _lastFocusContainer != null ? _lastFocusContainer.Target as DependencyObject : null;
            // Fallback order is: the last focused element; for the rooms tree, its current item;
            // for a visible list, its selected item or item 0; then the list itself. Each step
            // runs only when the previous Focus call failed.
            RunAllowedFocusChange(() =>
            {
                if (IsUsableFocusTarget(last) && last.Focus()) return;
                if (container == _roomsTree)
                {
                    FocusRoomsTreeItem();
                    return;
                }
                ListBox list = container as ListBox;
                if (list != null && list.IsVisible)
                {
                    if (list.Items.Count > 0)
                    {
                        int index = list.SelectedIndex >= 0 ? list.SelectedIndex : 0;
                        // Under virtualization the item container may not exist yet, and
                        // ContainerFromIndex would return null. Scrolling and a layout pass
                        // generate it first. Example: with SelectedIndex -1 and five items, this
                        // scrolls to and focuses item 0.
                        list.ScrollIntoView(list.Items[index]);
                        list.UpdateLayout();
                        ListBoxItem item = list.ItemContainerGenerator.ContainerFromIndex(index) as ListBoxItem;
                        if (item != null && item.Focus()) return;
                    }
                    list.Focus();
                }
            });
        }

        /// <summary>
        /// True for any TextBoxBase (so TextBox and RichTextBox), a PasswordBox, or a ComboBox only
        /// when it is editable and typed keys go into text.
        /// </summary>
        private static bool IsTextInputFocused()
        {
            object focused = Keyboard.FocusedElement;
            return focused is TextBoxBase || focused is PasswordBox ||
                (focused is ComboBox combo && combo.IsEditable);
        }

        // Eco de teclas via notificação do AutomationPeer do elemento focado.
        private void SpeakEcho(string text)
        {
            // The notification is raised from the focused element's peer, or the window's when the
            // focused element is not a UIElement. RaiseNotificationEvent is found by reflection,
            // and the call is skipped when it is missing or does not take four parameters. Any
            // exception is swallowed.
            try
            {
                UIElement source = (Keyboard.FocusedElement as UIElement) ?? this;
                AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(source);
                if (peer == null) return;
                MethodInfo raise = typeof(AutomationPeer).GetMethod("RaiseNotificationEvent");
                if (raise == null) return;
                ParameterInfo[] parameters = raise.GetParameters();
                if (parameters.Length != 4) return;
                object activity = Enum.ToObject(parameters[0].ParameterType, 4); // Other
                object processing = Enum.ToObject(parameters[1].ParameterType, 0); // ImportantAll
                raise.Invoke(peer, new object[] { activity, processing, text, "QuaroNiaKeyEcho" });
            }
            catch { /* leitor de tela indisponível — sem ação */ }
        }

        /// <summary>
        /// The form other parts call: polite by default; highPriority or interrupt, or polite set to
        /// false, makes the announcement assertive.
        /// </summary>
        private void Announce(string message, bool highPriority = false, bool polite = true, bool interrupt = false)
        {
            // Two arguments pick the (string, bool) overload, because C# prefers the candidate
            // that needs no default values, so this does not call itself. Example: Announce(msg,
            // interrupt: true) is assertive, while Announce(msg) is polite.
            Announce(message, highPriority || interrupt || !polite);
        }

        /// <summary>Speak(...) is the polite announcement under the name some parts use.</summary>
        private void Speak(string message)
        {
            // Passes false, so this always goes through the polite region.
            Announce(message, false);
        }

        // Barramento de status em cascata: ao vivo (janela de chamada -> footer principal) -> AutomationPeer LiveRegionChanged -> SAPI direto
        private void Announce(string message, bool assertive)
        {
            // Blank or whitespace messages are dropped before any state changes, so the toggle
            // below flips only for real announcements.
            if (string.IsNullOrWhiteSpace(message)) return;
            _announceToggle = !_announceToggle;
            string value = message + (_announceToggle ? "" : "\u00A0");

            // Regiões ao vivo no nível da janela — a troca do nome é percebida pelos leitores
            TextBlock live = assertive ? _liveAssertive : _livePolite;
            live.Text = value;
            AutomationProperties.SetName(live, value);

            // Footer principal com live=polite/assertive
            if (_txtFooterStatus != null)
            {
                // The footer gets the plain message without the alternating space. Its live
                // setting is rewritten on each call to match this announcement.
                _txtFooterStatus.Text = message;
                AutomationProperties.SetLiveSetting(_txtFooterStatus, assertive ? AutomationLiveSetting.Assertive : AutomationLiveSetting.Polite);
            }

            Action fireUia = () =>
            {
                try
                {
                    // The target is the call window's status text while that window is visible and
                    // active and the status is showing. Otherwise it is the footer when visible,
                    // and otherwise the main window.
                    FrameworkElement target = (_callWindow != null && _callWindow.IsVisible && _callWindow.IsActive && _txtCallWinStatus != null && _txtCallWinStatus.IsVisible)
                        ? (FrameworkElement)_txtCallWinStatus
                        : (_txtFooterStatus != null && _txtFooterStatus.IsVisible) ? (FrameworkElement)_txtFooterStatus : this;
                    AutomationPeer peer = UIElementAutomationPeer.CreatePeerForElement(target);
                    if (peer != null)
                    {
                        // This uses the same reflective lookup as SpeakEcho. LiveRegionChanged on
                        // the visible footer is raised afterwards whenever the target peer exists,
                        // even if the notification method was not found.
                        MethodInfo mi = typeof(AutomationPeer).GetMethod("RaiseNotificationEvent");
                        if (mi != null)
                        {
                            var ps = mi.GetParameters();
                            if (ps.Length == 4)
                            {
                                object activity = Enum.ToObject(ps[0].ParameterType, 3); // ActionAborted
                                object processing = Enum.ToObject(ps[1].ParameterType, assertive ? 1 : 3); // ImportantMostRecent / MostRecent
                                mi.Invoke(peer, new object[] { activity, processing, message, "QuaroNiaStatus" });
                            }
                        }
                        if (_txtFooterStatus != null && _txtFooterStatus.IsVisible)
                        {
                            AutomationPeer footerPeer = UIElementAutomationPeer.CreatePeerForElement(_txtFooterStatus);
                            if (footerPeer != null) footerPeer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
                        }
                    }
                }
                catch { /* leitor de tela indisponível — sem ação */ }
            };

            // Com uma tecla modificadora pressionada, a notificação é adiada.
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                // The timer is local and stops itself on its first tick, so fireUia runs once, 140
                // ms later. Without modifiers it is queued at Input priority instead.
                var delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
                delayTimer.Tick += delegate { delayTimer.Stop(); fireUia(); };
                delayTimer.Start();
            }
            else
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, fireUia);
            }

            // TTS nativo quando habilitado nas preferências (SAPI via COM, sem dependências externas)
            if (_prefs.TtsEnabled)
            {
                try
                {
                    // The COM voice is created on the first announcement with TTS enabled and then
                    // kept in _sapiVoice. A missing ProgID leaves it null and speech is skipped.
                    // Speak is late-bound through InvokeMember, so no interop assembly is needed.
                    if (_sapiVoice == null)
                    {
                        Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                        if (t != null) _sapiVoice = Activator.CreateInstance(t);
                        ApplySpeechVolume();
                    }
                    if (_sapiVoice != null)
                        _sapiVoice.GetType().InvokeMember("Speak", BindingFlags.InvokeMethod, null, _sapiVoice, new object[] { message, 3 });
                }
                catch { /* SAPI indisponível — sem TTS */ }
            }
        }

        // Pega a senha da área de login (caixa bloqueada ou caixa visível conforme o checkbox).
        private string GetAuthPassword()
        {
            // While the show-password box is checked the visible TextBox holds the current text;
            // otherwise the PasswordBox does.
            if (_chkShowAuthPassword != null && _chkShowAuthPassword.IsChecked == true)
                return _txtPasswordVisible.Text;
            return _txtPassword.Password;
        }

        private void ClearAuthPassword()
        {
            // Both boxes are cleared so neither copy keeps the old password for a later toggle.
            _txtPassword.Clear();
            if (_txtPasswordVisible != null) _txtPasswordVisible.Clear();
        }

        // Esquecer login precisa continuar acessivel mesmo depois que a conta salva e removida.
        private void UpdateForgetButtonVisibility()
        {
            if (_btnForgetLogin == null) return;
            // Any of three things counts as saved data: the remember flag, a stored last e-mail,
            // or a protected session. Example: with RememberLogin off but a session still stored,
            // the button stays visible.
            bool hasSavedLoginData = _prefs.RememberLogin || !string.IsNullOrEmpty(_prefs.LastEmail) || ProtectedSessionStore.HasSavedSession();
            _btnForgetLogin.Visibility = hasSavedLoginData ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ForgetSavedLoginData()
        {
            // Only the login fields of the preferences are reset and saved before the protected
            // session is cleared; other preferences keep their values.
            _prefs.RememberLogin = false;
            _prefs.LastEmail = "";
            _prefs.Save();
            ProtectedSessionStore.ClearSession();
            if (_chkRememberLogin != null) _chkRememberLogin.IsChecked = false;
            _txtEmail.Clear();
            ClearAuthPassword();
            // Re-evaluated after clearing, so the button reflects whatever is still stored.
            UpdateForgetButtonVisibility();
            _txtAuthStatus.Text = "Dados de login removidos deste dispositivo. Suas preferências de acessibilidade foram mantidas.";
            Announce(_txtAuthStatus.Text, false);
            _txtEmail.Focus();
        }

        // Login automático: lembra o e-mail + senha (protegidos pelo Windows — só este usuário nesta máquina consegue ler).
        private async Task<bool> TryRestoreRememberedSessionAsync()
        {
            // A stored refresh token is preferred over the remembered e-mail and password. The
            // e-mail comes from preferences, trimmed and lower-cased, or from the protected store
            // when preferences have none.
            string savedToken = ProtectedSessionStore.LoadSessionToken();
            string password = ProtectedSessionStore.LoadRememberedPassword();
            string email = string.IsNullOrWhiteSpace(_prefs.LastEmail)
                ? ProtectedSessionStore.LoadRememberedEmail()
                : _prefs.LastEmail.Trim().ToLowerInvariant();
            if (_prefs.RememberLogin)
            {
                // With RememberLogin on, restore needs either a token or both an e-mail and a
                // password. With it off, nothing is attempted and false is returned.
                if (string.IsNullOrEmpty(savedToken) && (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))) return false;
                _txtEmail.Text = email ?? "";
                _chkRememberLogin.IsChecked = true;
                _txtAuthStatus.Text = "Entrando automaticamente…";
            }
            else
            {
                return false;
            }
            try
            {
                ProfileDto me = null;
                try
                {
                    // An ApiException from refresh, login or GetMe is swallowed, leaving me null
                    // so stored data is cleared below. Other exceptions reach the outer catch,
                    // which leaves stored data untouched and returns false.
                    _refreshToken = (!string.IsNullOrEmpty(savedToken)
                        ? await _api.RefreshSessionAsync(savedToken)
                        : await _api.LoginAsync(email, password, _prefs.RememberLogin)).refresh_token;
                    me = await _api.GetMeAsync();
                }
                catch (ApiException) { }
                if (me != null)
                {
                    // An active voice session is ended before _account is replaced, so it is torn
                    // down under the previous account.
                    if (_voiceConnected) await DoLogoutAsync();
                    _account = me;
                    // With RememberSession off, the stored token is cleared even when this restore
                    // itself used one.
                    if (_prefs.RememberSession) ProtectedSessionStore.SaveSessionToken(_refreshToken); else ProtectedSessionStore.ClearSession();
                    _prefs.ApplyRole(me.is_admin ? "admin" : "user");
                    _prefs.Save();
                    // The main view is built before it is shown. Rooms load only after the tree
                    // has focus, and FocusRoomsTreeItem runs after loading so it sees the loaded
                    // rooms.
                    BuildMainView();
                    _mainView.Visibility = Visibility.Visible;
                    _callWindow.Visibility = Visibility.Visible;
                    _callWindow.Activate();
                    _callWindow.Title = "GS Talk — Chamada · " + email;
                    _txtCallWinStatus.Text = "Conectado como " + email;
                    _roomsTree.Focus();
                    _txtFooterStatus.Text = "Conectado. Tab entre seções; nas salas, tecle Seta Direita para abrir.";
                    await LoadRoomsAsync();
                    FocusRoomsTreeItem();
                    return true;
                }
                // A rejected token clears the stored session; a rejected e-mail and password pair
                // clears the remembered e-mail instead.
                if (!string.IsNullOrEmpty(savedToken)) ProtectedSessionStore.ClearSession();
                else ProtectedSessionStore.ClearRememberedEmail();
            }
            catch
            {
                // sem internet na abertura — não trava a tela de login
            }
            return false;
        }

        // ===== Sessão =====
        private async Task DoLoginAsync()
        {
            // The e-mail is normalized to trimmed lower case, the same form stored as LastEmail
            // and shown in the call window title.
            string email = (_txtEmail.Text ?? "").Trim().ToLowerInvariant();
            string password = GetAuthPassword();
            _txtAuthStatus.Text = "Entrando…";
            // The button stays disabled for the whole attempt. It is re-enabled at the end after
            // success, refusal or connection error, since every exception is caught.
            _btnSendCode.IsEnabled = false;
            try
            {
                ProfileDto me = null;
                string refusal = null;
                try
                {
                    _refreshToken = (await _api.LoginAsync(email, password, _prefs.RememberLogin)).refresh_token;
                    me = await _api.GetMeAsync();
                }
                catch (ApiException ex) { refusal = ex.Message; }
                if (me != null)
                {
                    if (_voiceConnected) await DoLogoutAsync();
                    _account = me;
                    if (_prefs.RememberSession) ProtectedSessionStore.SaveSessionToken(_refreshToken); else ProtectedSessionStore.ClearSession();
                    // With RememberLogin on, the e-mail is saved in both preferences and the
                    // protected store; with it off, both are cleared.
                    // TryRestoreRememberedSessionAsync reads from these same places.
                    if (_prefs.RememberLogin) { _prefs.LastEmail = email; ProtectedSessionStore.SaveRememberedEmail(email); } else { _prefs.LastEmail = ""; ProtectedSessionStore.ClearRememberedEmail(); }
                    _prefs.ApplyRole(me.is_admin ? "admin" : "user");
                    _prefs.Save();
                    BuildMainView();
                    _mainView.Visibility = Visibility.Visible;
                    _callWindow.Visibility = Visibility.Visible;
                    _callWindow.Activate();
                    _callWindow.Title = "GS Talk — Chamada · " + email;
                    _txtCallWinStatus.Text = "Conectado como " + email;
                    _roomsTree.Focus();
                    _txtFooterStatus.Text = "Conectado. Tab entre seções; nas salas, tecle Seta Direita para abrir.";
                    await LoadRoomsAsync();
                    FocusRoomsTreeItem();
                }
                else
                {
                    // A refusal shows the server's reason.
                    _txtAuthStatus.Text = refusal ?? "Falha ao entrar.";
                }
            }
            catch (Exception ex)
            {
                _txtAuthStatus.Text = "Erro de conexão com o servidor: " + ex.Message;
            }
            _btnSendCode.IsEnabled = true;
        }

        // ===== Cadastro: e-mail + senha + @usuário =====
        private void ShowRegisterDialog()
        {
            // Builds a modal dialog with e-mail, username and password fields, and the e-mail
            // field starts with the text from the login screen.
            Window dlg = CreateStyledDialog("Criar Nova Conta — GS Talk", 520, 400);
            var panel = new StackPanel { Margin = new Thickness(16) };

            var lblEmail = new TextBlock { Text = "E-mail:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            var tEmail = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10), Text = (_txtEmail.Text ?? "").Trim() };
            AutomationProperties.SetLabeledBy(tEmail, lblEmail);
            AutomationProperties.SetHelpText(tEmail, "E-mail válido para criar a conta.");

            var lblUser = new TextBlock { Text = "Nome de usuário (ex: @fulano):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            var tUser = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetLabeledBy(tUser, lblUser);
            AutomationProperties.SetHelpText(tUser, "3 a 32 caracteres: letras, numeros ou sublinhado.");

            var lblPass = new TextBlock { Text = "Senha (8 a 128 caracteres):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
            var passRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            passRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var passHost = new Grid();
            var tPass = new PasswordBox { MinHeight = 40, Padding = new Thickness(8) };
            AutomationProperties.SetLabeledBy(tPass, lblPass);
            AutomationProperties.SetHelpText(tPass, "Mínimo de 8 e máximo de 128 caracteres.");
            var tPassVis = new TextBox { MinHeight = 40, Padding = new Thickness(8), Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(tPassVis, "Senha de cadastro visível");
            passHost.Children.Add(tPass);
            passHost.Children.Add(tPassVis);
            Grid.SetColumn(passHost, 0);
            var chkShow = new CheckBox { Content = "Exibir senha", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.SemiBold };
            AutomationProperties.SetName(chkShow, "Exibir senha enquanto digita");
            Grid.SetColumn(chkShow, 1);
            // Toggling copies the password between the PasswordBox and the visible TextBox.
            // Whichever box is shown holds the current text, and the create handler reads that
            // one.
            chkShow.Checked += delegate
            {
                if (tPassVis != null)
                {
                    tPassVis.Text = tPass.Password;
                    tPassVis.Visibility = Visibility.Visible;
                    tPass.Visibility = Visibility.Collapsed;
                }
            };
            chkShow.Unchecked += delegate
            {
                if (tPassVis != null)
                {
                    tPass.Password = tPassVis.Text;
                    tPass.Visibility = Visibility.Visible;
                    tPassVis.Visibility = Visibility.Collapsed;
                }
            };
            passRow.Children.Add(passHost);
            passRow.Children.Add(chkShow);

            var tStatus = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10), FontWeight = FontWeights.SemiBold };

            var bRow = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var btnCancel = MakeButton("Cancelar (Esc)", "default", delegate { dlg.Close(); });
            btnCancel.IsCancel = true;
            btnCancel.Margin = new Thickness(0, 0, 8, 0);
            var btnDo = MakeButton("Criar Conta e Entrar", "primary", delegate
            {
                // Checks run in order and stop at the first failure, which writes a message and
                // focuses the field. The e-mail must contain an @ and a dot, the username must
                // have at least 3 characters, and the password must have 8 to 128. Example:
                // "ana@mail" fails for lack of a dot.
                string mail = (tEmail.Text ?? "").Trim().ToLowerInvariant();
                string uname = (tUser.Text ?? "").Trim().ToLowerInvariant();
                string pass = (chkShow.IsChecked == true ? tPassVis.Text : tPass.Password) ?? "";
                if (string.IsNullOrEmpty(mail) || !mail.Contains("@") || !mail.Contains("."))
                {
                    tStatus.Text = "E-mail inválido. Informe um endereço real (ex: seunome@gmail.com).";
                    tEmail.Focus();
                    return;
                }
                if (uname.Length < 3)
                {
                    tStatus.Text = "Nome de usuário deve ter ao menos 3 caracteres (ex: @fulano).";
                    tUser.Focus();
                    return;
                }
                if (pass.Length < 8)
                {
                    tStatus.Text = "Senha deve ter no mínimo 8 caracteres.";
                    tPass.Focus();
                    return;
                }
                if (pass.Length > 128)
                {
                    tStatus.Text = "Senha deve ter no máximo 128 caracteres.";
                    tPass.Focus();
                    return;
                }
                tStatus.Text = "Criando conta e entrando…";
                // The account call is started without awaiting, so the dialog stays responsive. It
                // receives the dialog and the status block so it can report its result there.
                _ = TryCreateAccountAndEnterAsync(dlg, mail, pass, uname, tStatus);
            });
            btnDo.IsDefault = true;
            bRow.Children.Add(btnCancel);
            bRow.Children.Add(btnDo);

            panel.Children.Add(lblEmail);
            panel.Children.Add(tEmail);
            panel.Children.Add(lblUser);
            panel.Children.Add(tUser);
            panel.Children.Add(lblPass);
            panel.Children.Add(passRow);
            panel.Children.Add(tStatus);
            panel.Children.Add(bRow);
            // Tab cycles within the panel instead of leaving the dialog's fields.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            dlg.Content = panel;
            // Theme and font scale come from preferences. The base size 14 is scaled by FontScale
            // as a percent, so 125 gives 17.5.
            ApplyStyleRecursive(panel, ThemePalette.ForName(_prefs.Theme), 14 * (_prefs.FontScale / 100.0));
            // Focus is set on Loaded because the field can take focus only once the window is
            // shown.
            dlg.Loaded += delegate { tEmail.Focus(); };
            dlg.ShowDialog();
        }

        private async Task DoForgotPasswordAsync()
        {
            // Só contas com e-mail válido têm recuperação.
            string email = (_txtEmail.Text ?? "").Trim().ToLowerInvariant();
            // This uses the same e-mail shape check as registration, so nothing is sent without an
            // @ and a dot.
            if (string.IsNullOrEmpty(email) || !email.Contains("@") || !email.Contains("."))
            {
                _txtAuthStatus.Text = "Informe seu e-mail da conta no campo acima antes de recuperar a senha.";
                _txtEmail.Focus();
                return;
            }
            _txtAuthStatus.Text = "Enviando link de recuperação para " + email + "…";
            try
            {
                var parts = new List<string>();
                parts.Add("E-mail enviado! Verifique sua caixa de entrada (e a pasta de Spam).");
                string mailStatus = await _api.ForgotPasswordAsync(email);
                // A non-empty status string from the server is added on a second line after the
                // success text.
                if (mailStatus != null && mailStatus.Length > 0)
                {
                    parts.Add(string.Concat("Status técnico: ", mailStatus));
                }
                _txtAuthStatus.Text = string.Join("\n", parts);
            }
            catch (ApiException ex)
            {
                // A refusal shows the server's reason.
                _txtAuthStatus.Text = string.IsNullOrEmpty(ex.Message) ? "Falha ao solicitar recuperação de senha." : ex.Message;
            }
            catch (Exception ex)
            {
                _txtAuthStatus.Text = "Erro de conexão com o servidor: " + ex.Message;
            }
        }

        private async Task EnsureAudioReadyWithPrefsAsync()
        {
            // After the audio runtime is ready it waits 60 ms. ConfigureAwait(false) lets this
            // method finish off the UI thread, and nothing here follows the delay.
            await EnsureAudioRuntimeAsync();
            await Task.Delay(60).ConfigureAwait(false);
        }

        // ---------- Salas ----------
        private async Task LoadRoomsAsync()
        {
            try
            {
                List<RoomDto> rooms = await _api.GetRoomsAsync();
                // The list is replaced only after the call succeeds. On failure the previous rooms
                // stay and only the footer shows the error. A null result leaves the list empty,
                // and the tree is rebuilt without moving focus.
                _rooms.Clear();
                if (rooms != null) _rooms.AddRange(rooms);
                RebuildRoomsTree(false);
            }
            catch (Exception ex)
            {
                _txtFooterStatus.Text = "Erro de conexão com o servidor: " + ex.Message;
            }
        }

        // Reconstrói a árvore preservando os itens: TreeView não recria os containers no clear+add, o que zerava o foco do teclado (foco saltava pra raiz) e os nós expandidos. Agora localiza o container pela tag e só atualiza header/fonte, mantendo nó expandido e foco.
        private void RebuildRoomsTree(bool focusTree)
        {
            // The first pass reconciles every room's members and gathers account ids across rooms
            // in a case-insensitive set, so a user seen twice counts once. Example: ids "Ana1" and
            // "ana1" in two rooms plus "bia" give 2 online.
            var observedMembers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var roomMembersById = new Dictionary<string, List<string>>();
            var roomMemberIdsById = new Dictionary<string, List<string>>();
            for (int r = 0; r < _rooms.Count; r++)
            {
                RoomDto room = _rooms[r];
                bool isMyRoom = _voiceConnected && room.id == _joinedRoomId;
                List<string> members = ReconcileRoomMembers(room, isMyRoom, out List<string> memberIds);
                roomMembersById[room.id] = members;
                roomMemberIdsById[room.id] = memberIds;
                for (int m = 0; m < memberIds.Count; m++)
                    observedMembers.Add(memberIds[m]);
            }

            // O cabeçalho deriva exclusivamente da lista de usuários já reconciliada, sem uma segunda contagem.
            int totalOnline = observedMembers.Count;
            string rootHeader = string.Format("Servidor GS Talk Brasil — {0} {1}, {2} {3} online", _rooms.Count, _rooms.Count == 1 ? "sala" : "salas", totalOnline, totalOnline == 1 ? "usuário" : "usuários");
            // The root is recreated only when the tree no longer holds exactly that one root item.
            // Otherwise the same container is reused, keeping expansion and focus.
            if (_treeRoot == null || _roomsTree.Items.Count != 1 || !ReferenceEquals(_roomsTree.Items[0], _treeRoot))
            {
                _roomsTree.Items.Clear();
                _treeRoot = new TreeViewItem { IsExpanded = true, FontWeight = FontWeights.Bold };
                _roomsTree.Items.Add(_treeRoot);
            }
            // Header and automation name are written only when the text differs, so unchanged
            // nodes are not touched.
            if (!Equals(_treeRoot.Header, rootHeader))
            {
                _treeRoot.Header = rootHeader;
                AutomationProperties.SetName(_treeRoot, rootHeader);
            }

            var roomNodes = new Dictionary<string, TreeViewItem>();
            // Existing room nodes are indexed by room id, and the first node for an id wins. Nodes
            // whose room is gone are not put in desiredRooms, so ApplyTreeChildren removes them.
            for (int i = 0; i < _treeRoot.Items.Count; i++)
            {
                TreeViewItem item = _treeRoot.Items[i] as TreeViewItem;
                if (item != null && item.Tag is RoomDto && !roomNodes.ContainsKey(((RoomDto)item.Tag).id)) roomNodes[((RoomDto)item.Tag).id] = item;
            }

            var desiredRooms = new List<TreeViewItem>();
            for (int i = 0; i < _rooms.Count; i++)
            {
                RoomDto r = _rooms[i];
                TreeViewItem rItem;
                // A new room node starts collapsed, while a reused one keeps its expansion. Its
                // Tag is refreshed with the current RoomDto either way.
                if (!roomNodes.TryGetValue(r.id, out rItem)) rItem = new TreeViewItem { IsExpanded = false };
                rItem.Tag = r;
                bool isMyRoom = _voiceConnected && r.id == _joinedRoomId;
                List<string> members = roomMembersById[r.id];
                int mcount = members.Count;
                // Example: a room with 1 member reads "1 usuário conectado" and one with 3 reads
                // "3 usuários conectados". The user's own room also gets "(Você está aqui)" and
                // bold text.
                string csuffix = string.Format("{0} {1}", mcount, mcount == 1 ? "usuário conectado" : "usuários conectados");
                string header = isMyRoom
                    ? string.Format("{0} (Você está aqui) — {1}", RoomDisplayTitle(r), csuffix)
                    : string.Format("{0} — {1}", RoomDisplayTitle(r), csuffix);
                if (!Equals(rItem.Header, header))
                {
                    rItem.Header = header;
                    AutomationProperties.SetName(rItem, header + ". Pressione Seta Direita para ver usuários, E para entrar, R para sair, tecla Aplicações para opções.");
                }
                FontWeight fw = isMyRoom ? FontWeights.Bold : FontWeights.Normal;
                if (rItem.FontWeight != fw) rItem.FontWeight = fw;
                // User children are reconciled on the same node, so an expanded room keeps its
                // open state and its focused user.
                ReconcileRoomUsers(rItem, r, members, roomMemberIdsById[r.id]);
                desiredRooms.Add(rItem);
            }
            // With no rooms, a single placeholder node is kept and reused across rebuilds.
            if (_rooms.Count == 0)
            {
                if (_treeNoRoomsItem == null)
                {
                    _treeNoRoomsItem = new TreeViewItem { Header = "Nenhuma sala criada. Use o botão Criar Sala para criar a primeira." };
                    AutomationProperties.SetName(_treeNoRoomsItem, "Nenhuma sala criada. Use o botão Criar Sala para criar a primeira.");
                }
                desiredRooms.Add(_treeNoRoomsItem);
            }
            ApplyTreeChildren(_treeRoot, desiredRooms);
            RefreshTreeTabTarget();
            if (focusTree) FocusRoomsTreeItem();
        }

        // Aplica diferença nos nós de usuário da sala (preserva por accountId para não perder foco/seleção) e no nó vazio.
        private void ReconcileRoomUsers(TreeViewItem rItem, RoomDto r, List<string> members, List<string> ids)
        {
            // Existing user nodes are keyed by account id, or by "name:" plus label when they have
            // none. The node tagged "__vazia__" is the empty-room placeholder.
            var existing = new Dictionary<string, TreeViewItem>();
            TreeViewItem emptyNode = null;
            for (int c = 0; c < rItem.Items.Count; c++)
            {
                TreeViewItem ci = rItem.Items[c] as TreeViewItem;
                if (ci == null) continue;
                RoomUserNode rn = ci.Tag as RoomUserNode;
                if (rn != null)
                {
                    string key = rn.AccountId ?? ("name:" + rn.Label);
                    if (!existing.ContainsKey(key)) existing[key] = ci;
                }
                else if ("__vazia__".Equals(ci.Tag)) emptyNode = ci;
            }

            var desired = new List<TreeViewItem>();
            for (int i = 0; i < members.Count; i++)
            {
                // ids may be shorter than members. A missing id, or one already in "name:" form,
                // falls back to the name key, so such users match by label. Example: member "Ana"
                // with no id uses key "name:Ana".
                string aid = i < ids.Count ? ids[i] : null;
                string realAid = !string.IsNullOrEmpty(aid) && !aid.StartsWith("name:", StringComparison.Ordinal) ? aid : null;
                string key = realAid ?? ("name:" + members[i]);
                TreeViewItem ci;
                if (existing.TryGetValue(key, out ci))
                {
                    // A matched node keeps its container and gets the current room object. Header
                    // and label change only when the name differs.
                    RoomUserNode rn = (RoomUserNode)ci.Tag;
                    rn.Room = r;
                    if (rn.Label != members[i] || !Equals(ci.Header, members[i]))
                    {
                        rn.Label = members[i];
                        ci.Header = members[i];
                    }
                    // The admin hint is added only for admins, and only on users with a real
                    // account id.
                    AutomationProperties.SetName(ci, "Usuário " + members[i] + " na sala " + r.title + (IsAdmin && realAid != null ? ". Tecla Aplicações para mover, chutar ou banir." : ""));
                }
                else
                {
                    // Usuário que aparece pela primeira vez: constrói um nó acessível.
                    ci = MakeUserNode(r, members[i], aid);
                    // W, A, Ctrl+R and Shift+E on the person: whisper to them (WhisperUser_PreviewKeyDown).
                    ci.PreviewKeyDown += WhisperUser_PreviewKeyDown;
                }
                desired.Add(ci);
            }
            // The placeholder is reused when present and is listed only while the room has no
            // members; with members it is left out and so removed.
            if (members.Count == 0)
            {
                if (emptyNode == null) emptyNode = new TreeViewItem { Header = "Nenhum usuário conectado", Tag = "__vazia__" };
                AutomationProperties.SetName(emptyNode, "Nenhum usuário conectado na sala " + r.title);
                desired.Add(emptyNode);
            }
            ApplyTreeChildren(rItem, desired);
        }

        private void ApplyTreeChildren(TreeViewItem parent, List<TreeViewItem> desired)
        {
            // Before anything is removed, this finds the first child that will go away while
            // holding keyboard focus. Focus moves to the desired item at the same index, clamped
            // to the last one, or to the parent when none remain. Example: a focused child at
            // index 4 with three desired items moves focus to desired[2].
            var wanted = new HashSet<TreeViewItem>(desired);
            int removedFocusIndex = -1;
            for (int i = 0; i < parent.Items.Count; i++)
            {
                TreeViewItem item = parent.Items[i] as TreeViewItem;
                if (item != null && !wanted.Contains(item) && item.IsKeyboardFocusWithin)
                {
                    removedFocusIndex = i;
                    break;
                }
            }
            if (removedFocusIndex >= 0)
            {
                TreeViewItem target = null;
                if (desired.Count > 0) target = desired[Math.Min(removedFocusIndex, desired.Count - 1)];
                TreeViewItem fallback = target ?? parent;
                RunAllowedFocusChange(delegate
                {
                    fallback.IsSelected = true;
                    fallback.Focus();
                });
            }
            // Removes unwanted and non-TreeViewItem children from the end, so earlier indexes stay
            // valid during removal.
            for (int i = parent.Items.Count - 1; i >= 0; i--)
            {
                TreeViewItem item = parent.Items[i] as TreeViewItem;
                if (item == null || !wanted.Contains(item)) parent.Items.RemoveAt(i);
            }
            // Each desired item is then placed at index i, and moved only when it sits elsewhere.
            // A moved item that had focus loses it on removal, so focus is put back after the
            // insert.
            for (int i = 0; i < desired.Count; i++)
            {
                TreeViewItem item = desired[i];
                int at = parent.Items.IndexOf(item);
                if (at == i) continue;
                bool hadFocus = item.IsKeyboardFocusWithin;
                if (at >= 0) parent.Items.RemoveAt(at);
                parent.Items.Insert(i, item);
                if (hadFocus) RunAllowedFocusChange(delegate { item.Focus(); });
            }
        }

        private void RefreshTreeTabTarget() { }

        private TreeViewItem CurrentTreeFocusTarget()
        {
            // Returns null when the tree is missing or empty; otherwise the root item is the
            // default answer.
            if (_roomsTree == null || _roomsTree.Items.Count == 0) return null;
            TreeViewItem home = _roomsTree.Items[0] as TreeViewItem;
            TreeViewItem selected = _roomsTree.SelectedItem as TreeViewItem;
            if (selected != null && home != null)
            {
                bool inside = selected == home || IsInside(selected, home);
                if (inside)
                {
                    // A selection is kept when it is the root, a direct child of the root, or
                    // inside an expanded node. A user under a collapsed room maps to that room,
                    // and anything else falls back to the root.
                    TreeViewItem parent = ItemsControl.ItemsControlFromItemContainer(selected) as TreeViewItem;
                    if (parent == null || parent == home || parent.IsExpanded) return selected;
                    if (parent.Tag is RoomDto) return parent; // Usuário recolhido ainda está representado pela sua sala.
                }
            }
            return home;
        }
    }
}
