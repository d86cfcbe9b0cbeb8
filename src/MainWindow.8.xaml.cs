/*
 * Builds the account-creation dialog in code and handles password recovery, the logout click, the
 * polling interval and audio callbacks. The dialog stacks its controls in a grid of ten
 * auto-height rows, and a local doCreate function validates the input and registers the account.
 * On success doCreate copies the new credentials into the main login fields and reuses the normal
 * login handler. StartPollControl picks the poll period from socket state, window visibility and
 * whether a room or conversation is open. The audio log and recorder error callbacks push their
 * text onto the UI dispatcher.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        void BtnCreateAccount_Click(object sender, RoutedEventArgs e)
        {
            // The window is centred on and owned by the main window and cannot be resized.
            var dlg = new Window
            {
                Title = "Criar conta",
                Width = 420,
                Height = 460,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };
            // Ten auto rows, top to bottom: title, subtitle, email label, email with test button,
            // username label, username, password label, password panel, status text, button row.
            var root = new Grid { Margin = new Thickness(22) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var title = new TextBlock
            {
                Text = "Criar nova conta",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(title, 0);
            root.Children.Add(title);

            var subtitle = new TextBlock
            {
                Text = "Você pode trocar estes dados depois.",
                Foreground = SystemColors.GrayTextBrush,
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(subtitle, 1);
            root.Children.Add(subtitle);

            var labelEmail = new TextBlock { Text = "E-mail", Margin = new Thickness(0, 0, 0, 5) };
            Grid.SetRow(labelEmail, 2);
            root.Children.Add(labelEmail);
            var tEmail = new TextBox { Height = 30, ToolTip = "E-mail" };
            // Three columns: the email box stretches, a fixed 16-pixel gap, then the test button
            // at its natural width.
            var emailPanel = new Grid();
            emailPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            emailPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            emailPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var testEmailBtn = new Button
            {
                Content = "Testar",
                Height = 30,
                MinWidth = 62,
                Padding = new Thickness(9, 4, 9, 4)
            };
            // The button is disabled during the request, which blocks repeated tests. It is
            // re-enabled in finally on success and failure alike. Errors are shown in a message
            // box rather than in the dialog's status line.
            testEmailBtn.Click += async (_, _) =>
            {
                testEmailBtn.IsEnabled = false;
                try
                {
                    // Sends the trimmed email. The result shows the returned email, fixed id and
                    // both version strings.
                    var testMe = await _api.TestEmailAsync(tEmail.Text.Trim());
                    System.Windows.MessageBox.Show(
                        $"Sua conta retornou: {testMe.email}\n\nId fixo: {testMe.id}\nQuaroNia: {testMe.appVersion}\nServidor: {testMe.serverVersion}",
                        "Teste de e-mail",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        ex.Message,
                        "Erro no teste de e-mail",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally { testEmailBtn.IsEnabled = true; }
            };
            Grid.SetColumn(tEmail, 0);
            Grid.SetColumn(testEmailBtn, 2);
            emailPanel.Children.Add(tEmail);
            emailPanel.Children.Add(testEmailBtn);
            Grid.SetRow(emailPanel, 3);
            root.Children.Add(emailPanel);

            var labelUser = new TextBlock { Text = "Nome de usuário", Margin = new Thickness(0, 12, 0, 5) };
            Grid.SetRow(labelUser, 4);
            root.Children.Add(labelUser);
            var tUser = new TextBox { Height = 30, ToolTip = "Nome de usuário" };
            Grid.SetRow(tUser, 5);
            root.Children.Add(tUser);

            var labelPass = new TextBlock { Text = "Senha", Margin = new Thickness(0, 12, 0, 5) };
            Grid.SetRow(labelPass, 6);
            root.Children.Add(labelPass);
            var tPass = new PasswordBox { Height = 30, ToolTip = "Senha" };
            var tPassVis = new TextBox { Height = 30, ToolTip = "Senha visível", Visibility = Visibility.Collapsed };
            var chkShow = new CheckBox { Content = "Mostrar senha" };
            var passPanel = new Grid();
            passPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            passPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The hidden and visible password controls share row 0 of this panel, so only one of
            // them shows at a time. The checkbox sits in row 1.
            passPanel.Children.Add(tPass);
            passPanel.Children.Add(tPassVis);
            Grid.SetRow(tPassVis, 0);
            Grid.SetRow(tPass, 0);
            Grid.SetRow(chkShow, 1);
            passPanel.Children.Add(chkShow);
            chkShow.Margin = new Thickness(0, 6, 0, 0);
            // Toggling copies the current value into the control that becomes visible. doCreate
            // reads whichever control the checkbox marks as shown.
            chkShow.Checked += (_, _) => { tPassVis.Text = tPass.Password; tPass.Visibility = Visibility.Collapsed; tPassVis.Visibility = Visibility.Visible; };
            chkShow.Unchecked += (_, _) => { tPass.Password = tPassVis.Text; tPassVis.Visibility = Visibility.Collapsed; tPass.Visibility = Visibility.Visible; };
            // Each of these handlers copies only when its own control is the hidden one, as the
            // checkbox state determines.
            tPass.PasswordChanged += (_, _) => { if (chkShow.IsChecked == true) tPassVis.Text = tPass.Password; };
            tPassVis.TextChanged += (_, _) => { if (chkShow.IsChecked != true) tPass.Password = tPassVis.Text; };
            Grid.SetRow(passPanel, 7);
            root.Children.Add(passPanel);

            var tStatus = new TextBlock { Foreground = System.Windows.Media.Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
            // Both password controls are labelled by the same "Senha" text, so screen readers name
            // them identically.
            AutomationProperties.SetLabeledBy(tEmail, labelEmail);
            AutomationProperties.SetLabeledBy(tUser, labelUser);
            AutomationProperties.SetLabeledBy(tPass, labelPass);
            AutomationProperties.SetLabeledBy(tPassVis, labelPass);
            // Down or Enter moves from email to username to password. Up goes back one field.
            // Enter in either password control submits through doCreate. Each handled key is
            // marked so it does not reach the control.
            tEmail.PreviewKeyDown += (_, kd) => { if (kd.Key == Key.Down) { tUser.Focus(); kd.Handled = true; } if (kd.Key == Key.Enter) { tUser.Focus(); kd.Handled = true; } };
            tUser.PreviewKeyDown += (_, kd) => { if (kd.Key == Key.Up) { tEmail.Focus(); kd.Handled = true; } if (kd.Key == Key.Down) { tPass.Focus(); kd.Handled = true; } if (kd.Key == Key.Enter) { tPass.Focus(); kd.Handled = true; } };
            tPass.PreviewKeyDown += (_, kd) => { if (kd.Key == Key.Up) { tUser.Focus(); kd.Handled = true; } if (kd.Key == Key.Down) { tPassVis.Focus(); kd.Handled = true; } if (kd.Key == Key.Enter) { doCreate(); kd.Handled = true; } };
            tPassVis.PreviewKeyDown += (_, kd) => { if (kd.Key == Key.Up) { tPass.Focus(); kd.Handled = true; } if (kd.Key == Key.Enter) { doCreate(); kd.Handled = true; } };
            // ESC vai para o último item: mostrar senha
            dlg.PreviewKeyDown += (_, kd) => { if (kd.Key == Key.Escape) { chkShow.Focus(); kd.Handled = true; } };
            // Initial keyboard focus goes to the email box once the dialog has loaded.
            dlg.Loaded += (_, _) => tEmail.Focus();
            Grid.SetRow(tStatus, 8);
            root.Children.Add(tStatus);

            // Button row: an empty tip text on the left, then Cancelar, then the primary create
            // button.
            var row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tip = new TextBlock
            {
                Text = "",
                Foreground = System.Windows.Media.Brushes.Gray,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            var btnCancel = new Button { Content = "Cancelar", Width = 100, Height = 32, IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
            btnCancel.Click += (_, _) => dlg.Close();
            var btnCreate = new Button
            {
                Content = "Criar conta e entrar",
                Width = 170,
                Height = 32,
                IsDefault = true,
                Background = (System.Windows.Media.Brush)FindResource("PrimaryButtonBrush"),
                Foreground = System.Windows.Media.Brushes.White,
            };
            // Async void so key and click handlers can call it directly. Validation failures and
            // server errors both write to the red status line and are announced at high priority,
            // and the dialog stays open.
            async void doCreate()
            {
                var email = tEmail.Text.Trim();
                var username = tUser.Text.Trim();
                var password = chkShow.IsChecked == true ? tPassVis.Text : tPass.Password;
                // Email and username are trimmed, but the password is not, and it needs at least 8
                // characters. Example: "abc12345" passes and "abc1234" fails.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(username) || password.Length < 8)
                {
                    tStatus.Text = "Preencha e-mail, nome de usuário e senha com pelo menos 8 caracteres.";
                    Announce(tStatus.Text, highPriority: true);
                    return;
                }
                tStatus.Text = "Criando conta...";
                try
                {
                    // On success the main login fields receive the new credentials. The dialog is
                    // closed, and then the regular login handler runs as if the login button were
                    // clicked.
                    await _api.RegisterAsync(email, username, password);
                    _txtEmail.Text = email;
                    _txtPassword.Password = password;
                    if (_txtPasswordVisible != null) _txtPasswordVisible.Text = password;
                    dlg.Close();
                    await BtnLogin_Click(this, new RoutedEventArgs());
                }
                catch (Exception ex)
                {
                    tStatus.Text = "Não foi possível criar conta: " + ex.Message;
                    Announce(tStatus.Text, highPriority: true);
                }
            }
            btnCreate.Click += (_, _) => doCreate();
            Grid.SetColumn(tip, 0);
            Grid.SetColumn(btnCancel, 1);
            Grid.SetColumn(btnCreate, 2);
            row.Children.Add(tip);
            row.Children.Add(btnCancel);
            row.Children.Add(btnCreate);
            Grid.SetRow(row, 9);
            root.Children.Add(row);

            dlg.Content = root;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Recovery uses the email already typed into the main login field. The server's reply text
        /// is shown and announced as-is.
        /// </summary>
        async void BtnForgot_Click(object sender, RoutedEventArgs e)
        {
            var email = _txtEmail.Text.Trim();
            if (string.IsNullOrEmpty(email))
            {
                _txtAuthStatus.Text = "Digite seu e-mail acima para solicitar a recuperação de senha.";
                Announce(_txtAuthStatus.Text, highPriority: true);
                return;
            }
            _txtAuthStatus.Text = "Enviando solicitacao de recuperação...";
            try
            {
                var msg = await _api.ForgotPasswordAsync(email);
                _txtAuthStatus.Text = msg;
                Announce(msg);
            }
            catch (Exception ex)
            {
                _txtAuthStatus.Text = "Erro na recuperação: " + ex.Message;
                Announce(_txtAuthStatus.Text, highPriority: true);
            }
        }

        void BtnLogout_Click(object sender, RoutedEventArgs e)
            => _ = DoLogoutAsync();

        /// <summary>
        /// Always restarts the timer with a new period. Socket connected: 6 s in a room, 12 s
        /// otherwise. Socket disconnected: 20 s when hidden or minimized, else 4 s in a room or
        /// with a conversation open, else 8 s. Example: disconnected, visible, DM open gives 4000
        /// ms.
        /// </summary>
        void StartPollControl()
        {
            _pollTimer.Stop();
            int interval;
            if (_socketConnected)
            {
                interval = _inRoom ? 6000 : 12000;
            }
            else
            {
                interval = (!IsVisible || WindowState == WindowState.Minimized)
                    ? 20000
                    : (_inRoom || _activeContactId != null ? 4000 : 8000);
            }
            _pollTimer.Interval = TimeSpan.FromMilliseconds(interval);
            _pollTimer.Start();
        }

        /// <summary>
        /// Both callbacks queue the UI update on the dispatcher without waiting, so they can be
        /// raised from any thread.
        /// </summary>
        void OnAudioLog(string msg) => Dispatcher.InvokeAsync(() => _txtStatus.Text = msg);
        void OnRecorderErr(string msg) => Dispatcher.InvokeAsync(() => { _txtVoiceError.Text = msg; Announce("Gravação: " + msg, highPriority: true); });
    }
}
