/*
 * Builds the main window's profile and settings tabs in code and stores the controls in fields of
 * the partial class so other methods can read and update them. The profile tab has a round photo
 * preview with a picker button, display-name and username boxes, a logout button, and a password
 * card. Each of the card's three password fields pairs a masked PasswordBox with a plain TextBox
 * in the same Grid cell, and a checkbox copies text between the pair and swaps which one is
 * visible. SetProfilePreview turns raw image bytes into the preview image. The settings tab nests
 * three sub-tabs in a second TabControl.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the whole profile tab and assigns the fields it shares with the rest of the
        /// window, such as _imgProfilePhoto, _txtProfDisplayName, _txtProfUsername, the password
        /// pairs and _txtProfileStatus. Code that reads those fields works on the controls made
        /// here.
        /// </summary>
        private TabItem BuildProfileTab()
        {
            var tab = new TabItem { Header = "Perfil (Alt+4)" };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) };
            var panel = new StackPanel { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
            
            // Profile Card
            var profileBorder = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12), Tag = "card" };
            var profilePanel = new StackPanel();
            profilePanel.Children.Add(new TextBlock { Text = "Meu Perfil", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10), Tag = "h2" });

            var photoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            // The radius of 42 is half of the 84 width and height, so the border draws as a circle
            // around the photo.
            var photoBorder = new Border { Width = 84, Height = 84, CornerRadius = new CornerRadius(42), BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 14, 0), ClipToBounds = true, Tag = "surfaceAlt" };
            // UniformToFill keeps the aspect ratio and crops the overflow. A 200x100 picture is
            // scaled to 168x84 and trimmed at the sides to fill the 84x84 area.
            _imgProfilePhoto = new Image { Stretch = Stretch.UniformToFill };
            AutomationProperties.SetName(_imgProfilePhoto, "Foto de perfil atual");
            photoBorder.Child = _imgProfilePhoto;
            
            var photoInfo = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _txtProfilePhotoStatus = new TextBlock { Text = "Nenhuma foto enviada", Margin = new Thickness(0, 0, 0, 6), Tag = "muted" };
            // The handler awaits the picker-and-upload method, so the button only starts the work
            // and does not block the UI thread while it runs.
            var btnChoosePhoto = MakeButton("Escolher foto de perfil (JPG, PNG ou WEBP)", "primary", async (_, __) => await PickAndUploadPhotoAsync());
            photoInfo.Children.Add(_txtProfilePhotoStatus);
            photoInfo.Children.Add(btnChoosePhoto);
            
            photoRow.Children.Add(photoBorder);
            photoRow.Children.Add(photoInfo);
            profilePanel.Children.Add(photoRow);

            var lblName = new TextBlock { Text = "Nome de exibição:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            _txtProfDisplayName = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(_txtProfDisplayName, "Nome de exibição");
            var lblUser = new TextBlock { Text = "Nome de usuário (@):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            _txtProfUsername = new TextBox { MinHeight = 40, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetName(_txtProfUsername, "Nome de usuário");

            var butRow = new WrapPanel();
            var btnSaveProf = MakeButton("Salvar Nome", "primary", async (_, __) => await SaveProfileAsync());
            btnSaveProf.Margin = new Thickness(0, 0, 8, 4);
            // Order matters here. The server logout is awaited first, then the locally stored
            // session is cleared, then the window closes with DialogResult true. If LogoutAsync
            // throws, the session stays stored and the window stays open. Setting DialogResult is
            // only allowed when the window was opened with ShowDialog.
            var btnLogout = MakeButton("Deslogar da Conta", "danger", async (_, __) =>
            {
                await _websiteClient.LogoutAsync();
                ProtectedSessionStore.ClearSession();
                this.DialogResult = true;
                this.Close();
            });
            butRow.Children.Add(btnSaveProf);
            butRow.Children.Add(btnLogout);
            
            profilePanel.Children.Add(lblName);
            profilePanel.Children.Add(_txtProfDisplayName);
            profilePanel.Children.Add(lblUser);
            profilePanel.Children.Add(_txtProfUsername);
            profilePanel.Children.Add(butRow);
            
            profileBorder.Child = profilePanel;
            panel.Children.Add(profileBorder);

            // Password Card
            var passBorder = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2), Padding = new Thickness(16), Tag = "card" };
            var passPanel = new StackPanel();
            passPanel.Children.Add(new TextBlock { Text = "Alterar Senha", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10), Tag = "h2" });

            var lblCur = new TextBlock { Text = "Senha atual:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            // Both boxes sit in the single cell of this Grid and overlap. Only one of them is
            // visible at a time, so the field keeps its place in the layout whichever one is
            // shown.
            var curGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            _txtCurPass = new PasswordBox { MinHeight = 40, Padding = new Thickness(8) };
            AutomationProperties.SetName(_txtCurPass, "Senha atual");
            _txtCurPassVisible = new TextBox { MinHeight = 40, Padding = new Thickness(8), Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(_txtCurPassVisible, "Senha atual visível");
            curGrid.Children.Add(_txtCurPass);
            curGrid.Children.Add(_txtCurPassVisible);

            var lblNew = new TextBlock { Text = "Nova senha (mínimo 8 caracteres):", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            var newGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            _txtNewPass = new PasswordBox { MinHeight = 40, Padding = new Thickness(8) };
            // The box takes its accessible name from the label text, which includes the
            // 8-character minimum. The help text adds the 128-character maximum for screen
            // readers.
            AutomationProperties.SetLabeledBy(_txtNewPass, lblNew);
            AutomationProperties.SetHelpText(_txtNewPass, "Mínimo de 8 e máximo de 128 caracteres.");
            _txtNewPassVisible = new TextBox { MinHeight = 40, Padding = new Thickness(8), Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(_txtNewPassVisible, "Nova senha visível");
            newGrid.Children.Add(_txtNewPass);
            newGrid.Children.Add(_txtNewPassVisible);

            var lblConf = new TextBlock { Text = "Confirmar nova senha:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 4) };
            var confGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            _txtConfirmPass = new PasswordBox { MinHeight = 40, Padding = new Thickness(8) };
            AutomationProperties.SetName(_txtConfirmPass, "Confirmar nova senha");
            _txtConfirmPassVisible = new TextBox { MinHeight = 40, Padding = new Thickness(8), Visibility = Visibility.Collapsed };
            AutomationProperties.SetName(_txtConfirmPassVisible, "Confirmar nova senha visível");
            confGrid.Children.Add(_txtConfirmPass);
            confGrid.Children.Add(_txtConfirmPassVisible);

            _chkShowProfilePasswords = new CheckBox { Content = "Exibir senhas enquanto digito", Margin = new Thickness(0, 0, 0, 12), FontWeight = FontWeights.SemiBold };
            AutomationProperties.SetName(_chkShowProfilePasswords, "Exibir senhas enquanto digita");
            // Copies each masked value into its plain twin before swapping visibility. The caret
            // goes to the end so typing continues after the existing text: "abc" puts the caret at
            // 3. While checked, edits exist only in the TextBoxes.
            _chkShowProfilePasswords.Checked += (_, __) => {
                _txtCurPassVisible.Text = _txtCurPass.Password;
                _txtCurPassVisible.CaretIndex = _txtCurPassVisible.Text.Length;
                _txtNewPassVisible.Text = _txtNewPass.Password;
                _txtNewPassVisible.CaretIndex = _txtNewPassVisible.Text.Length;
                _txtConfirmPassVisible.Text = _txtConfirmPass.Password;
                _txtConfirmPassVisible.CaretIndex = _txtConfirmPassVisible.Text.Length;
                _txtCurPass.Visibility = Visibility.Collapsed;
                _txtCurPassVisible.Visibility = Visibility.Visible;
                _txtNewPass.Visibility = Visibility.Collapsed;
                _txtNewPassVisible.Visibility = Visibility.Visible;
                _txtConfirmPass.Visibility = Visibility.Collapsed;
                _txtConfirmPassVisible.Visibility = Visibility.Visible;
                Announce("Exibir senhas ativado.", false);
            };
            // Moves the typed text back into the PasswordBoxes, then clears the TextBoxes so no
            // plain-text copy stays in them. Edits made while the passwords were shown survive
            // only because of this copy-back.
            _chkShowProfilePasswords.Unchecked += (_, __) => {
                _txtCurPass.Password = _txtCurPassVisible.Text;
                _txtCurPassVisible.Clear();
                _txtNewPass.Password = _txtNewPassVisible.Text;
                _txtNewPassVisible.Clear();
                _txtConfirmPass.Password = _txtConfirmPassVisible.Text;
                _txtConfirmPassVisible.Clear();
                _txtCurPassVisible.Visibility = Visibility.Collapsed;
                _txtCurPass.Visibility = Visibility.Visible;
                _txtNewPassVisible.Visibility = Visibility.Collapsed;
                _txtNewPass.Visibility = Visibility.Visible;
                _txtConfirmPassVisible.Visibility = Visibility.Collapsed;
                _txtConfirmPass.Visibility = Visibility.Visible;
                Announce("Exibir senhas desativado.", false);
            };

            var btnChgPass = MakeButton("Alterar Senha", "primary", async (_, __) => await ChangePasswordFromProfileAsync());
            // Starts empty; the password-change flow fills it with its result, and the wrapping
            // keeps long messages inside the card width.
            _txtProfileStatus = new TextBlock { Text = "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };

            passPanel.Children.Add(lblCur);
            passPanel.Children.Add(curGrid);
            passPanel.Children.Add(lblNew);
            passPanel.Children.Add(newGrid);
            passPanel.Children.Add(lblConf);
            passPanel.Children.Add(confGrid);
            passPanel.Children.Add(_chkShowProfilePasswords);
            passPanel.Children.Add(btnChgPass);
            passPanel.Children.Add(_txtProfileStatus);
            
            passBorder.Child = passPanel;
            panel.Children.Add(passBorder);

            scroll.Content = panel;
            tab.Content = scroll;
            return tab;
        }

        /// <summary>
        /// Decodes image bytes into the preview. Any failure, including null or unreadable bytes,
        /// is swallowed and leaves the previous image in place. Because it sets a control's Source,
        /// it must run on the UI thread.
        /// </summary>
        private void SetProfilePreview(byte[] bytes)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    // OnLoad makes EndInit read and decode the whole stream at once. Without it
                    // the image would read lazily from a MemoryStream that the using block has
                    // already disposed.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                    // Freezing makes the bitmap immutable, so it no longer depends on the thread
                    // that created it and WPF can skip change tracking.
                    image.Freeze();
                    _imgProfilePhoto.Source = image;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the settings tab as a nested TabControl. Sub-tabs appear in the order they are
        /// added: sound, accessibility, effects.
        /// </summary>
        private TabItem BuildSettingsTab()
        {
            var tab = new TabItem { Header = "Configurações (Alt+5)" };
            // A zero border keeps the inner tab strip from drawing a second frame inside the outer
            // tab's content.
            var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0), BorderThickness = new Thickness(0) };
            tabs.Items.Add(BuildSoundSettingsSubTab());
            tabs.Items.Add(BuildAccessibilitySubTab());
            tabs.Items.Add(BuildEffectsSubTab());
            // WireTabArrows is given the finished nested control after all three sub-tabs are in
            // place.
            WireTabArrows(tabs);
            tab.Content = tabs;
            return tab;
        }
    }
}
