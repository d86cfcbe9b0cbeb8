/*
 * Handles the sign-in side of the main window: restoring a session saved in ProtectedSessionStore,
 * logging in with e-mail and password, and toggling password visibility, along with a microphone
 * test, playback-speed changes and keyboard playback in feed lists. A successful restore and a
 * successful login run the same startup sequence: sync the profile UI, swap the auth view for the
 * main view, start server presence, load rooms, contacts, recordings and messages, then start the
 * poll timer and realtime, update vault stats, announce and focus the rooms tree. The fields
 * _refreshToken, _me and _prefs are shared state written here. Status texts shown in labels are
 * also passed to Announce.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only after a stored session is validated and the main view is open. It
        /// returns false when nothing is stored, when both tokens are empty, or when any exception
        /// ends the attempt.
        /// </summary>
        private async Task<bool> TryAutoLoginAsync()
        {
            string email;
            string token;
            string refresh;
            // When loading fails it returns false at once, before any status text is set.
            if (!ProtectedSessionStore.TryLoadSession(out email, out token, out refresh))
            {
                return false;
            }

            _txtAuthStatus.Text = "Restaurando sessão salva...";
            try
            {
                // The refresh path is chosen in two cases: the stored access token is rejected
                // with a 401 while a refresh token exists, or there is no access token but there
                // is a refresh token.
                bool useRefresh = false;
                if (!string.IsNullOrEmpty(token))
                {
                    _api.SetToken(token);
                    try
                    {
                        _api.SetRefreshToken(refresh);
                        // Set before the call: a refresh inside it replaces this with the new token.
                        _refreshToken = refresh;
                        _me = await _api.GetMeAsync();
                    }
                    catch (ApiException ex) when (ex.StatusCode == 401 && !string.IsNullOrWhiteSpace(refresh))
                    {
                        // Only a 401 combined with a non-blank refresh token falls back to
                        // refreshing. Any other ApiException, or a 401 with no refresh token, goes
                        // to the outer catch, which clears the stored session.
                        useRefresh = true;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(refresh))
                {
                    useRefresh = true;
                }
                else
                {
                    // With neither token present, the method returns false and leaves the
                    // "restoring" status text in place.
                    return false;
                }

                if (useRefresh)
                {
                    // The new token pair is saved under the same e-mail, so the next restore uses
                    // it instead of the refresh token just spent.
                    var loginResult = await _api.RefreshSessionAsync(refresh);
                    _refreshToken = loginResult.refresh_token;
                    ProtectedSessionStore.SaveSession(email, loginResult.access_token, loginResult.refresh_token);
                    _me = await _api.GetMeAsync();
                }

                // The poll timer and realtime start only after all the initial loads have
                // finished, because each load is awaited in turn.
                SyncProfileUI();
                _authView.Visibility = Visibility.Collapsed;
                _mainView.Visibility = Visibility.Visible;

                await StartServerPresenceAsync();
                await LoadRoomsAsync();
                await LoadContactsAsync("");
                await LoadRoomRecordingsAsync(reset: true);
                await LoadRoomMessagesAsync(true);
                _pollTimer.Start();
                StartRealtime();
                UpdateVaultStats();
                Announce(string.Format("Sessão restaurada para {0}. Conectado ao GS Talk.", _me.username), false);
                _roomsTree.Focus();
                return true;
            }
            catch (ApiException ex)
            {
                // Any API failure drops the client's tokens, the in-memory refresh token and the
                // stored session.
                _api.Logout();
                _refreshToken = null;
                ProtectedSessionStore.ClearSession();

                // A 401 at this point means the session itself was rejected, so the remember
                // preference, the saved e-mail and the checkbox are reset as well.
                if (ex.StatusCode == 401)
                {
                    _prefs.RememberLogin = false;
                    _prefs.LastEmail = "";
                    _prefs.Save();
                    if (_chkRememberLogin != null) _chkRememberLogin.IsChecked = false;
                    _txtEmail.Clear();
                    UpdateForgetButtonVisibility();
                    _txtAuthStatus.Text = "Sua sessão expirou (mais de 90 dias sem uso ou senha alterada). Os dados salvos foram removidos; informe e-mail e senha para entrar.";
                }
                else
                {
                    // For other API errors the preferences stay as they are, and the stored e-mail
                    // is put back in the field for a manual login.
                    if (!string.IsNullOrEmpty(email)) _txtEmail.Text = email;
                    _txtAuthStatus.Text = "Não foi possível restaurar a sessão: " + ex.Message;
                }
                Announce(_txtAuthStatus.Text, false);
            }
            catch (TaskCanceledException)
            {
                // On a timeout, unlike an ApiException, the stored session and preferences are
                // kept, so a later start can try the restore again.
                _api.Logout();
                if (!string.IsNullOrEmpty(email))
                {
                    _txtEmail.Text = email;
                }
                _txtAuthStatus.Text = "Tempo esgotado ao validar sessão salva. Sua preferencia foi mantida; tente entrar novamente.";
                Announce(_txtAuthStatus.Text, false);
            }
            catch
            {
                // Any other exception is treated like a timeout: the stored session is kept and
                // only the client is logged out.
                _api.Logout();
                if (!string.IsNullOrEmpty(email))
                {
                    _txtEmail.Text = email;
                }
                _txtAuthStatus.Text = "Sem conexão com o servidor para validar sessão salva. Sua preferencia foi mantida.";
                Announce(_txtAuthStatus.Text, false);
            }
            return false;
        }

        /// <summary>
        /// EnsureAudioReadyWithPrefsAsync runs outside the try block, so its exceptions are not
        /// turned into status text here.
        /// </summary>
        private async Task BtnSoundTest_Click(object sender, RoutedEventArgs e)
        {
            await EnsureAudioReadyWithPrefsAsync();
            try
            {
                _txtSoundTestStatus.Text = "Fale agora por 3 segundos... você ouvira sua voz em seguida.";
                Announce(_txtSoundTestStatus.Text, true);
                await _audio.TestMicrophoneAsync(_prefs.InputDeviceId, _prefs.OutputDeviceId);
                _txtSoundTestStatus.Text = "Reproduzindo o retorno do teste de microfone.";
                Announce(_txtSoundTestStatus.Text, false);
            }
            catch (Exception ex)
            {
                _txtSoundTestStatus.Text = "Erro ao testar microfone: " + ex.Message;
                Announce(_txtSoundTestStatus.Text, true);
            }
        }

        private async Task BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            string email = _txtEmail.Text.Trim();
            string password = GetAuthPassword();
            // Only the e-mail is trimmed, so a password made only of spaces still passes this
            // check.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                _txtAuthStatus.Text = "Informe e-mail e senha.";
                Announce(_txtAuthStatus.Text, true);
                return;
            }

            _txtAuthStatus.Text = "Conectando...";
            try
            {
                // A missing checkbox counts as "do not remember".
                bool rememberLogin = _chkRememberLogin != null && _chkRememberLogin.IsChecked == true;
                LoginResultDto result = await _api.LoginAsync(email, password, rememberLogin);
                _refreshToken = result.refresh_token;
                _me = await _api.GetMeAsync();
                _prefs.RememberLogin = rememberLogin;
                // The last e-mail is kept only when login is remembered; otherwise it is
                // overwritten with an empty string.
                _prefs.LastEmail = rememberLogin ? email : "";
                _prefs.Save();
                // This starts as true so that a login that is not remembered never triggers the
                // warning below.
                bool secureSessionSaved = true;
                if (rememberLogin)
                {
                    secureSessionSaved = ProtectedSessionStore.SaveSession(email, result.access_token, result.refresh_token);
                }
                else
                {
                    // Logging in without "remember" removes any session saved by an earlier login.
                    ProtectedSessionStore.ClearSession();
                }
                UpdateForgetButtonVisibility();
                // The password is cleared only after success; after a failure the field keeps it
                // for another try.
                ClearAuthPassword();
                SyncProfileUI();
                _authView.Visibility = Visibility.Collapsed;
                _mainView.Visibility = Visibility.Visible;

                await StartServerPresenceAsync();
                await LoadRoomsAsync();
                await LoadContactsAsync("");
                await LoadRoomRecordingsAsync(reset: true);
                await LoadRoomMessagesAsync(true);
                _pollTimer.Start();
                StartRealtime();
                UpdateVaultStats();
                if (rememberLogin && !secureSessionSaved)
                {
                    Announce(string.Format("Bem-vindo, {0}. Conectado, mas não foi possível salvar a sessão protegida neste dispositivo.", _me.username), true);
                }
                else
                {
                    Announce(string.Format("Bem-vindo, {0}. Conectado ao GS Talk.", _me.username), false);
                }
                _roomsTree.Focus();
            }
            catch (Exception ex)
            {
                // Any exception from the login, the profile request or the startup loads ends
                // here.
                _txtAuthStatus.Text = "Falha no login: " + ex.Message;
                Announce(_txtAuthStatus.Text, true);
            }
        }

        private void BtnShowPass_Checked(object sender, RoutedEventArgs e)
        {
            // The caret is moved to the end so typing continues after the revealed text.
            _txtPasswordVisible.Text = _txtPassword.Password;
            _txtPasswordVisible.CaretIndex = _txtPasswordVisible.Text.Length;
            _txtPassword.Visibility = Visibility.Collapsed;
            _txtPasswordVisible.Visibility = Visibility.Visible;
            Announce("Exibir senha ativado.", false);
        }

        private void BtnShowPass_Unchecked(object sender, RoutedEventArgs e)
        {
            // Edits made while the password was visible are copied back into the PasswordBox
            // before the plain-text copy is cleared.
            _txtPassword.Password = _txtPasswordVisible.Text;
            _txtPasswordVisible.Clear();
            _txtPasswordVisible.Visibility = Visibility.Collapsed;
            _txtPassword.Visibility = Visibility.Visible;
            Announce("Exibir senha desativado.", false);
        }

        /// <summary>
        /// The speed is always stored on the entry, but live playback changes only when this
        /// entry's key is the one playing. The message is formatted with the current culture, so a
        /// speed of 1.5 may read "1.5x" or "1,5x".
        /// </summary>
        private async void PlayerSpeed_ValueChanged(object sender, double speed)
        {
            var entry = ((FrameworkElement)sender).DataContext as FeedEntry;
            if (entry == null) return;
            entry.Speed = speed;
            if (_currentPlayingKey == entry.Key)
                await _audio.SetPlaybackSpeedAsync(speed);
            Announce(string.Format("Velocidade ajustada para {0}x.", speed), false);
        }

        private void AttachFeedAudioKeyHandler(ListBox lb)
        {
            lb.KeyDown += async (s, e) =>
            {
                // When a Button has focus, Enter and Space are left to the button. Otherwise they
                // play the selected entry if it is audio and mark the key as handled. Keys on
                // entries that are not audio are not handled.
                bool notOnButton = !(Keyboard.FocusedElement is Button);
                if ((e.Key == Key.Return && notOnButton) || (e.Key == Key.Space && notOnButton))
                {
                    var entry = lb.SelectedItem as FeedEntry;
                    if (entry != null && entry.IsAudio)
                    {
                        e.Handled = true;
                        await PlayFeedAudioAsync(entry);
                    }
                }
            };
        }
    }
}
