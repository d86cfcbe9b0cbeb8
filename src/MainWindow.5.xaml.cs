/*
 * Holds the profile actions and the push-to-talk button handlers of the main window. The
 * change-password, save-profile and photo-upload actions each report progress and errors in the
 * profile status text and announce it. Each action that succeeds in saving replaces the cached
 * account `_me` with the server's reply, and SyncProfileUI then redraws the header and profile
 * fields from it. The push-to-talk handlers share the flags `_pttLiveActive`, `_pttWaitingFloor`,
 * `_pttLiveToggleMode` and `_pttLiveKeyHeld`, so that a mouse hold, a keyboard toggle and a held
 * key do not open or close the mic twice.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        // ---------------- Perfil ----------------

        private async Task ChangePasswordFromProfileAsync()
        {
            // The show-passwords checkbox picks which of each pair of fields is read: the visible
            // text boxes or the password boxes. A null checkbox counts as unchecked.
            bool show = _chkShowProfilePasswords?.IsChecked == true;
            string cur = show ? _txtCurPassVisible.Text : _txtCurPass.Password;
            string nw = show ? _txtNewPassVisible.Text : _txtNewPass.Password;
            string cfm = show ? _txtConfirmPassVisible.Text : _txtConfirmPass.Password;

            // A new password of 7 characters is rejected here and one of 8 passes. The
            // confirmation is compared only after this check.
            if (string.IsNullOrEmpty(cur) || nw.Length < 8)
            {
                _txtProfileStatus.Text = "Informe a senha atual e uma nova senha com no mínimo 8 caracteres.";
                Announce(_txtProfileStatus.Text, true);
                return;
            }
            // The comparison is ordinal and case-sensitive, so "Senha123" and "senha123" do not
            // match.
            if (nw != cfm)
            {
                _txtProfileStatus.Text = "A confirmacao não coincide com a nova senha.";
                Announce(_txtProfileStatus.Text, true);
                return;
            }

            _txtProfileStatus.Text = "Alterando senha...";
            try
            {
                // The refresh token is not returned by this call: it is read afterwards from
                // `_api.LastIssuedRefreshToken`.
                string email = await _api.ChangePasswordAsync(cur, nw);
                _refreshToken = _api.LastIssuedRefreshToken;
                // The stored session is rewritten only when remember-login is on and both the
                // saved email and the returned email are non-empty. Otherwise the new token lives
                // only in memory.
                if (_prefs.RememberLogin && !string.IsNullOrEmpty(_prefs.LastEmail) && !string.IsNullOrEmpty(email))
                {
                    // Atualiza o refresh-token cacheado da sessão lembrada.
                    _refreshToken = _api.LastIssuedRefreshToken;
                    ProtectedSessionStore.SaveSession(_prefs.LastEmail, email, _api.LastIssuedRefreshToken);
                }
                // Both the hidden and the visible variant of every field are cleared, so the
                // password is left in neither of them.
                _txtCurPass.Clear(); _txtCurPassVisible.Clear();
                _txtNewPass.Clear(); _txtNewPassVisible.Clear();
                _txtConfirmPass.Clear(); _txtConfirmPassVisible.Clear();
                _txtProfileStatus.Text = "Senha alterada com sucesso.";
                Announce(_txtProfileStatus.Text);
            }
            catch (Exception ex)
            {
                // On failure the fields are kept as typed, so the user can correct them and retry.
                _txtProfileStatus.Text = "Erro ao alterar senha: " + ex.Message;
                Announce(_txtProfileStatus.Text, true);
            }
        }

        private async Task SaveProfileAsync()
        {
            // Without a loaded account nothing is sent and the status text is left unchanged.
            if (_me == null) return;
            var name = _txtProfDisplayName.Text.Trim();
            var username = _txtProfUsername.Text.Trim();
            _txtProfileStatus.Text = "...";
            try
            {
                // The server's reply replaces the cached account, and the fields are redrawn from
                // it rather than from what was typed.
                _me = await _api.UpdateProfileAsync(name, username);
                SyncProfileUI();
                _txtProfileStatus.Text = "Perfil atualizado com sucesso.";
                Announce(_txtProfileStatus.Text);
            }
            catch (Exception ex)
            {
                _txtProfileStatus.Text = "Erro ao atualizar perfil: " + ex.Message;
                Announce(_txtProfileStatus.Text, true);
            }
        }

        private async Task PickAndUploadPhotoAsync()
        {
            var dlg = new OpenFileDialog
            {
                Title = "Escolher foto de perfil (até 512 KB)",
                Filter = "Imagens (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp"
            };
            // Cancelling the dialog returns before any status text is touched.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var bytes = File.ReadAllBytes(dlg.FileName);
                // 524288 is 512 × 1024, so a file of exactly 512 KB is accepted and one byte more
                // is rejected. The limit applies to the raw bytes, before Base64 enlarges them by
                // about a third.
                if (bytes.Length > 524288)
                {
                    _txtProfileStatus.Text = "A foto escolhida ultrapassa 512 KB. Escolha uma imagem menor.";
                    Announce(_txtProfileStatus.Text, true);
                    return;
                }
                string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                // Only .png and .webp get their own type. Every other extension, including .jpg
                // and .jpeg, is sent as image/jpeg.
                string mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";
                var b64 = Convert.ToBase64String(bytes);
                _txtProfilePhotoStatus.Text = "...";
                _me = await _api.UploadPhotoAsync(mime, b64);
                // The preview is drawn from the local bytes at once. SyncProfileUI may then
                // download the photo again and redraw it.
                SetProfilePreview(bytes);
                SyncProfileUI();
                _txtProfilePhotoStatus.Text = "Foto atualizada";
                _txtProfileStatus.Text = "Foto de perfil enviada e salva com sucesso.";
                _audio.PlayEarconFireAndForget("newMsg");
                Announce(_txtProfileStatus.Text);
            }
            catch (Exception ex)
            {
                _txtProfileStatus.Text = "Erro ao enviar foto: " + ex.Message;
                Announce(_txtProfileStatus.Text, true);
            }
        }

        /// <summary>
        /// This method is async void, so callers go on as soon as the first await is reached and
        /// never see the download finish or fail.
        /// </summary>
        private async void SyncProfileUI()
        {
            if (_me == null) return;
            // For example, display name "Ana" and username "ana1" give "Ana (ana1)". A blank
            // display name gives just "ana1".
            string finalName = string.IsNullOrWhiteSpace(_me.display_name) ? _me.username : $"{_me.display_name} ({_me.username})";
            _txtHeaderUser.Text = finalName;
            _txtHeaderUser.Text += _me.is_admin ? " - Administrador" : " - Usuário";
            // The admin panel's button follows the signed-in account from the first sign-in on.
            if (_btnAdmin != null) _btnAdmin.Visibility = IsAdmin ? Visibility.Visible : Visibility.Collapsed;

            if (_txtProfDisplayName != null) _txtProfDisplayName.Text = _me.display_name ?? "";
            if (_txtProfUsername != null) _txtProfUsername.Text = _me.username ?? "";
            if (_txtProfilePhotoStatus != null)
                _txtProfilePhotoStatus.Text = _me.has_photo ? "Foto carregada" : "Nenhuma foto enviada";

            // An account without a photo clears the image and skips the download.
            if (!_me.has_photo)
            {
                if (_imgProfilePhoto != null)
                    _imgProfilePhoto.Source = null;
                return;
            }
            try
            {
                // Any download failure is swallowed, leaving whatever preview was already shown.
                var bytes = await _api.DownloadPhotoBytesAsync(_me.id);
                if (bytes != null && bytes.Length > 0) SetProfilePreview(bytes);
            }
            catch { /* foto opcional */ }
        }


        // ---------------- Push-to-talk: abordagem acessível (segurar ou alternar) ----------------

        // Clique alterna o mic, a não ser que o botão ou a tecla já estejam sendo segurados.
        private async void PttLiveDmPress_Click(object sender, RoutedEventArgs e)
        {
            // Every entry point needs a contact to have been chosen first. Without one, the user
            // hears a warning and nothing else happens.
            if (string.IsNullOrEmpty(_pttContactId)) { Announce("Escolha um contato na lista do Push to Talk primeiro.", true); return; }
            if (_btnPttLiveDm.IsMouseCaptured || _pttLiveKeyHeld) return; // já segurando o botão
            // A mouse Click comes after the release has freed the capture: the press and the
            // release already ran, so only a keyboard Click toggles.
            if (!(InputManager.Current.MostRecentInputDevice is KeyboardDevice)) return;
            // A keyboard activation toggles: the same key press opens the mic, and the next one
            // closes it.
            await TogglePttLiveAccessibleAsync("dm", _pttContactId);
        }

        // Pressionar-e-segurar o botão fala: captura o mouse para que soltar o botão libere o mic.
        private async void PttLiveDmPress_PushDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(_pttContactId)) { Announce("Escolha um contato na lista do Push to Talk primeiro.", true); return; }
            // This guard keeps a second press from acquiring again while the mic is open or a
            // floor request is pending.
            if (_pttLiveActive || _pttWaitingFloor) return; // já segurando
            // Mouse capture makes the release arrive at this button even if the pointer has moved
            // off it, so MouseUp can close the mic.
            _btnPttLiveDm.CaptureMouse();
            await AcquirePttLiveAsync("dm", _pttContactId, usingSpace: false);
        }

        // Força a liberação apenas quando está segurando o botão (modo segurar),
        // não em modo alternado nem quando a tecla está sendo segurada.
        private async void PttLiveDmPress_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the button releases the mic only in hold mode with a mouse-driven session
            // open or pending. Toggle mode, a held key and an idle state return early.
            if (_pttLiveToggleMode || _pttLiveKeyHeld || (!_pttLiveActive && !_pttWaitingFloor)) return;
            await ReleasePttLiveAsync("Perda de captura do mouse");
        }

        private async void PttLiveDmPress_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Capture is released even in toggle mode, so the button does not keep receiving mouse
            // input.
            if (_btnPttLiveDm.IsMouseCaptured) _btnPttLiveDm.ReleaseMouseCapture();
            // Em modo alternado o mic segue aberto depois do toque: não derruba nada aqui.
            if (_pttLiveToggleMode) return;
            if (_pttLiveActive || _pttWaitingFloor) await ReleasePttLiveAsync("Botão solto");
        }

        /// <summary>
        /// These click handlers only await the profile actions, and each of those catches its own
        /// errors.
        /// </summary>
        private async void ProfBtnLogout_Click(object sender, RoutedEventArgs e)
        {
            await DoLogoutAsync();
        }

        private async void ProfBtnChangePass_Click(object sender, RoutedEventArgs e)
        {
            await ChangePasswordFromProfileAsync();
        }

        private async void ProfBtnSaveProfile_Click(object sender, RoutedEventArgs e)
        {
            await SaveProfileAsync();
        }

        private async void ProfBtnUploadPhoto_Click(object sender, RoutedEventArgs e)
        {
            await PickAndUploadPhotoAsync();
        }

        /// <summary>
        /// SelectionChanged also fires for selections changed from code, so the device-change logic
        /// runs then too.
        /// </summary>
        private async void DeviceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await OnDeviceSelectionChangedAsync();
        }
    }
}
