/*
 * Builds a modal settings page that edits a copy of the preferences and hands the edited copy back
 * only on save. The constructor only sizes the window and defers building to Loaded. Build then
 * takes the owner's copy of the preferences and creates one control per setting, each seeded from
 * that copy. The Salvar handler copies every control back into the same object, sets NewSettings
 * and Saved, and closes with DialogResult true. Cancelling never touches the copy, so the owner's
 * preferences stay as they were.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuaroNia
{
    /// <summary>
    /// The settings dialog: announcements, sounds, speech and appearance on one page. It edits a
    /// copy of the owner's preferences; Salvar closes it with DialogResult true, Saved set and the
    /// edited copy in NewSettings, and the owner applies them. Cancel leaves everything as it was.
    /// </summary>
    public sealed class SettingsWindow : Window
    {
        /// <summary>
        /// Fixed at construction; it only decides whether the warning text is shown.
        /// </summary>
        private readonly bool _liveLinkDown;
        /// <summary>
        /// Created in Build and shared with the save handler, which writes into this same object.
        /// </summary>
        private UserPrefs _edit;

        /// <summary>True once the user saved.</summary>
        public bool Saved { get; private set; }

        /// <summary>The edited preferences, set when the user saved.</summary>
        public UserPrefs NewSettings { get; private set; }

        /// <param name="liveLinkDown">True while the realtime link to the server is down; the
        /// dialog says so, since new messages and calls are then only seen at the next poll.</param>
        public SettingsWindow(bool liveLinkDown)
        {
            _liveLinkDown = liveLinkDown;
            Title = "Configurações — QuaroNia";
            Width = 560;
            Height = 660;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            // The constructor never sets Owner, so building waits for Loaded, when an owner
            // assigned after construction is in place.
            Loaded += delegate { Build(); };
        }

        private void Build()
        {
            var main = Owner as MainWindow;
            // PrefsCopy gives a copy to edit; without a MainWindow owner the preferences are
            // loaded fresh from disk.
            _edit = main != null ? main.PrefsCopy() : UserPrefs.Load();

            var panel = new StackPanel { Margin = new Thickness(16) };
            if (_liveLinkDown)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "A conexão em tempo real com o servidor está fora do ar. As configurações valem já neste computador; mensagens e chamadas novas chegam na próxima atualização.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                    Tag = "muted"
                });
            }

            AddHeading(panel, "Avisos falados");
            var annRoom = AddCheck(panel, "Falar as mensagens novas da sala atual", _edit.AnnounceRoomMessages);
            var annDm = AddCheck(panel, "Falar as mensagens privadas novas", _edit.AnnouncePrivateMessages);
            var annConn = AddCheck(panel, "Avisar quem entra e sai do servidor e das salas", _edit.AnnounceConnections);
            var space = AddCheck(panel, "Falar a tecla Espaço nos campos de texto", _edit.SpeakSpaceInText);
            var tts = AddCheck(panel, "Voz integrada (SAPI) — desative se usa NVDA ou JAWS", _edit.TtsEnabled);

            AddHeading(panel, "Sons");
            var earcons = AddCheck(panel, "Sons de feedback", _edit.EarconsEnabled);
            var dmSound = AddCheck(panel, "Som ao enviar mensagem privada", _edit.NotifyPrivatesSound);
            var silence = AddCheck(panel, "Ignorar silêncio: não transmitir chiado quando você não está falando", _edit.IgnoreSilence);
            var volume = AddCombo(panel, "Volume dos sons de feedback:");
            // Integer rounding to the nearest 10 picks the item: 47 gives (52/10)*10 = 50 and 44
            // gives 40. A stored volume that rounds past 100 matches no item and leaves the combo
            // empty.
            for (int v = 0; v <= 100; v += 10) AddItem(volume, v + "%", v, v == (_edit.EarconVolume + 5) / 10 * 10);

            AddHeading(panel, "Aparência");
            var theme = AddCombo(panel, "Tema:");
            AddItem(theme, "Escuro confortável", "dark", _edit.Theme == "dark");
            AddItem(theme, "Alto contraste: amarelo no preto", "hc-yellow", _edit.Theme == "hc-yellow");
            AddItem(theme, "Alto contraste: branco no preto", "hc-white", _edit.Theme == "hc-white");
            AddItem(theme, "Claro de alto contraste", "hc-light", _edit.Theme == "hc-light");
            // An unknown or empty theme falls back to the first item, "dark".
            if (theme.SelectedItem == null) theme.SelectedIndex = 0;
            var font = AddCombo(panel, "Tamanho da fonte:");
            // Only an exact multiple of 10 between 100 and 200 is preselected; any other scale
            // falls back to 100% below.
            for (int f = 100; f <= 200; f += 10) AddItem(font, f + "%", f, f == _edit.FontScale);
            if (font.SelectedItem == null) font.SelectedIndex = 0;
            var motion = AddCheck(panel, "Reduzir movimentos e animações", _edit.ReducedMotion);

            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            // IsCancel lets Esc close the dialog without running the save handler, so Saved stays
            // false.
            var cancel = new Button { Content = "Cancelar (Esc)", IsCancel = true, MinHeight = 36, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
            var save = new Button { Content = "Salvar", IsDefault = true, MinHeight = 36, Padding = new Thickness(14, 4, 14, 4) };
            save.Click += delegate
            {
                _edit.AnnounceRoomMessages = annRoom.IsChecked == true;
                _edit.AnnouncePrivateMessages = annDm.IsChecked == true;
                _edit.AnnounceConnections = annConn.IsChecked == true;
                _edit.SpeakSpaceInText = space.IsChecked == true;
                _edit.TtsEnabled = tts.IsChecked == true;
                _edit.EarconsEnabled = earcons.IsChecked == true;
                _edit.NotifyPrivatesSound = dmSound.IsChecked == true;
                _edit.IgnoreSilence = silence.IsChecked == true;
                // If no volume is selected, Items[7] is used, the 70% entry of the 0–100 list.
                _edit.EarconVolume = (int)((ComboBoxItem)volume.SelectedItem ?? (ComboBoxItem)volume.Items[7]).Tag;
                // The theme and font casts depend on the fallbacks above having selected an item.
                _edit.Theme = (string)((ComboBoxItem)theme.SelectedItem).Tag;
                _edit.FontScale = (int)((ComboBoxItem)font.SelectedItem).Tag;
                _edit.ReducedMotion = motion.IsChecked == true;
                NewSettings = _edit;
                Saved = true;
                // Setting DialogResult closes the modal dialog and returns true to ShowDialog.
                DialogResult = true;
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);
            panel.Children.Add(buttons);

            // Tab wraps from the last control back to the first instead of leaving the panel.
            KeyboardNavigation.SetTabNavigation(panel, KeyboardNavigationMode.Cycle);
            // The scroll viewer is not focusable, so Tab goes straight between the controls.
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel, Focusable = false };
            if (main != null) main.StyleDialog(this, panel);
            // Focus starts on the first setting so keyboard and screen-reader users land in the
            // form.
            annRoom.Focus();
        }

        private static void AddHeading(Panel panel, string text)
        {
            panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 6), Tag = "h2" });
        }

        private static CheckBox AddCheck(Panel panel, string label, bool value)
        {
            var cb = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 0, 0, 8) };
            // The automation name repeats the label, so screen readers announce the check box by
            // its text.
            AutomationProperties.SetName(cb, label);
            panel.Children.Add(cb);
            return cb;
        }

        private static ComboBox AddCombo(Panel panel, string label)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 4) });
            var cb = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 0, 0, 8) };
            // The trailing colon is dropped from the spoken name of the combo box.
            AutomationProperties.SetName(cb, label.TrimEnd(':'));
            panel.Children.Add(cb);
            return cb;
        }

        private static void AddItem(ComboBox cb, string text, object tag, bool selected)
        {
            var item = new ComboBoxItem { Content = text, Tag = tag };
            cb.Items.Add(item);
            // Selection happens as items are added; if several items matched, the last one would
            // stay selected.
            if (selected) cb.SelectedItem = item;
        }
    }
}
