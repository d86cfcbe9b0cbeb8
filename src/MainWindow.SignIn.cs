using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    /// <summary>
    /// Sign-in view members under the names the sign-in code uses: the server client, the
    /// signed-in account, sign-up with entry, and sign-out.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>The sign-in button of the form; disabled while a sign-in request runs.</summary>
        private Button _btnSendCode;

        /// <summary>The server client (the profile tab's sign-out uses this name).</summary>
        private ApiClient _websiteClient { get { return _api; } }

        /// <summary>The signed-in account, the same as <see cref="_me"/>.</summary>
        private ProfileDto _account
        {
            get { return _me; }
            set { _me = value; }
        }

        /// <summary>
        /// Creates the account from the sign-up dialog and signs in with it. Errors stay in the
        /// dialog's status line; on success the dialog closes and the normal sign-in runs with the
        /// new e-mail and password.
        /// </summary>
        private async Task TryCreateAccountAndEnterAsync(Window dlg, string email, string password, string username, TextBlock status)
        {
            try
            {
                await _api.RegisterAsync(email, username, password);
            }
            catch (Exception ex)
            {
                status.Text = "Não foi possível criar a conta: " + ex.Message;
                Announce(status.Text, true);
                return;
            }
            _txtEmail.Text = email;
            _txtPassword.Password = password;
            if (_txtPasswordVisible != null) _txtPasswordVisible.Text = password;
            Announce("Conta criada. Entrando…", false);
            dlg.Close();
            await BtnLogin_Click(this, new RoutedEventArgs());
        }

        /// <summary>The header's "Sair": signs out and returns to the sign-in view.</summary>
        private Task LogoutAsync()
        {
            return DoLogoutAsync();
        }
    }
}
