/*
 * Manages the audio devices and sound-feedback settings of the main window, keeping the saved
 * preferences (`_prefs`) and the audio engine (`_audio`) in step. RefreshAudioDevicesAsync
 * rebuilds the microphone and output combo boxes from the engine's device list. Index 0 of each
 * list is the system-default entry, and the saved device ids are reselected after the rebuild.
 * While that runs, `_loadingDevices` makes OnDeviceSelectionChangedAsync return early. When it is
 * not set, a selection change writes both combo tags to the preferences and then switches the
 * engine's devices. The toggle, slider and bitrate handlers each save their preference and then
 * send all four audio preferences together through SyncAudioPrefsAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Forms;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using FontWeights = System.Windows.FontWeights;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Line = System.Windows.Shapes.Line;
using ListBox = System.Windows.Controls.ListBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.IO.Path;
using Slider = System.Windows.Controls.Slider;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async Task OnDeviceSelectionChangedAsync()
        {
            // `_loadingDevices` is true only while RefreshAudioDevicesAsync clears and refills the
            // lists, so selections made during the rebuild are neither saved nor applied.
            if (_loadingDevices) return;
            if (!IsLoaded || _cmbInputDevice == null || _cmbOutputDevice == null) return;
            var inputItem = _cmbInputDevice.SelectedItem as ComboBoxItem;
            var outputItem = _cmbOutputDevice.SelectedItem as ComboBoxItem;
            // Only the microphone name is spoken; "desconhecido" is used when no input item is
            // selected.
            string inputLabel = (_cmbInputDevice.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "desconhecido";
            // 1. Persiste imediatamente a escolha pelo device.id estável.
            // Tags hold the device id strings set in RefreshAudioDevicesAsync; no selection is
            // stored as the empty default id.
            _prefs.InputDeviceId = inputItem == null ? "" : Convert.ToString(inputItem.Tag);
            _prefs.OutputDeviceId = outputItem == null ? "" : Convert.ToString(outputItem.Tag);
            // Preferences are saved before awaiting the device switch, so the choice is kept even
            // if SetDevicesAsync throws.
            _prefs.Save();
            // 2. Anuncia comutação não bloqueante ao leitor de tela.
            Announce($"Trocando microfone para: {inputLabel}. Aguarde um segundo.");
            // An empty id here means the system-default entry that RefreshAudioDevicesAsync places
            // at index 0.
            await _audio.SetDevicesAsync(_prefs.InputDeviceId, _prefs.OutputDeviceId);
            _txtSoundTestStatus.Text = "Dispositivos de som atualizados.";
            Announce("Dispositivos de som atualizados.");
        }

        private async Task RefreshAudioDevicesAsync()
        {
            // Reset in the finally block, so a failed listing never leaves device changes
            // permanently suppressed.
            _loadingDevices = true;
            try
            {
                _txtSoundTestStatus.Text = "Carregando dispositivos de áudio...";
                Announce(_txtSoundTestStatus.Text, false);
                // The engine must be ready before it can enumerate devices.
                await EnsureAudioReadyWithPrefsAsync();
                var devices = await _audio.ListDevicesAsync();
                _cmbInputDevice.Items.Clear();
                _cmbInputDevice.Items.Add(new ComboBoxItem { Content = "Padrão do sistema", Tag = "" });
                // Stays 0 (system default) unless a saved id matches. Device i sits at combo index
                // i + 1 because of the default entry; a match with devices.Item1[2] selects index
                // 3.
                int selInput = 0;
                for (int i = 0; i < devices.Item1.Count; i++)
                {
                    var item = devices.Item1[i];
                    _cmbInputDevice.Items.Add(new ComboBoxItem { Content = item.label, Tag = item.id });
                    // If two devices share an id, the later one wins.
                    if (item.id == _prefs.InputDeviceId) selInput = i + 1;
                }
                // Reaplica a preferência salva (pelo ID estável) depois de recarregar a lista.
                _cmbInputDevice.SelectedIndex = selInput;

                _cmbOutputDevice.Items.Clear();
                _cmbOutputDevice.Items.Add(new ComboBoxItem { Content = "Padrão do sistema", Tag = "" });
                int selOutput = 0;
                for (int i = 0; i < devices.Item2.Count; i++)
                {
                    var item = devices.Item2[i];
                    _cmbOutputDevice.Items.Add(new ComboBoxItem { Content = item.label, Tag = item.id });
                    if (item.id == _prefs.OutputDeviceId) selOutput = i + 1;
                }
                _cmbOutputDevice.SelectedIndex = selOutput;
                // These counts exclude the two "Padrão do sistema" entries.
                _txtSoundTestStatus.Text = "Encontrados " + devices.Item1.Count + " microfone(s) e " + devices.Item2.Count + " dispositivo(s) de saída.";
                Announce(_txtSoundTestStatus.Text);
                // If a saved microphone id is not found, the list falls back to the default and
                // this note replaces the count message. The stored id in `_prefs` is not changed
                // here, and there is no matching note for the output device.
                if (selInput == 0 && !string.IsNullOrEmpty(_prefs.InputDeviceId))
                {
                    _txtSoundTestStatus.Text = "Nota: seu microfone preferido da última sessão está desconectado. Usando padrão do Windows.";
                    Announce(_txtSoundTestStatus.Text);
                }
            }
            catch (Exception ex)
            {
                // Any failure in readiness, listing or filling the lists ends up here, and the
                // message is announced with the second argument set to true.
                _txtSoundTestStatus.Text = "Erro ao listar dispositivos: " + ex.Message;
                Announce(_txtSoundTestStatus.Text, true);
            }
            finally
            {
                _loadingDevices = false;
            }
        }

        private async Task TestSpeakerAsync()
        {
            try
            {
                // The test uses the saved output id, so an empty id plays on the default device.
                await EnsureAudioReadyWithPrefsAsync();
                _txtSoundTestStatus.Text = "Reproduzindo som de teste no alto-falante selecionado...";
                Announce(_txtSoundTestStatus.Text);
                await _audio.TestSpeakerAsync(_prefs.OutputDeviceId);
            }
            catch (Exception ex)
            {
                _txtSoundTestStatus.Text = "Erro ao testar alto-falante: " + ex.Message;
                Announce(_txtSoundTestStatus.Text, true);
            }
        }

        private async Task TestMicrophoneAsync()
        {
            // The 3-second wording matches the 3000 passed to TestMicrophoneAsync below; change
            // both together.
            _txtSoundTestStatus.Text = "Gravando 3 segundos do microfone selecionado";
            Announce(_txtSoundTestStatus.Text);
            // The level bar is only reset here and is not updated from the result in this method.
            _barSoundTestLevel.Value = 0;
            try
            {
                await EnsureAudioReadyWithPrefsAsync();
                var tuple = await _audio.TestMicrophoneAsync(_prefs.InputDeviceId, 3000);
                double db = Convert.ToDouble(tuple.Item1);
                int avg = Convert.ToInt32(tuple.Item2);
                int peak = Convert.ToInt32(tuple.Item3);
                // The invariant culture keeps a dot as the decimal separator, e.g. -23.46 dB is
                // shown as "-23.5" whatever the system locale is.
                string txt = "Gravação feita. Nível aproximado: " + db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB. Média: " + avg + ". Pico: " + peak + ".";
                _txtSoundTestStatus.Text = txt;
                Announce(txt);
            }
            catch (Exception ex)
            {
                _txtSoundTestStatus.Text = "Erro ao testar microfone: " + ex.Message;
                Announce(_txtSoundTestStatus.Text, true);
            }
        }

        /// <summary>
        /// This is `async void`, so the caller does not wait for the engine sync to finish.
        /// </summary>
        private async void OnIgnoreSilenceChangedAsync(bool v)
        {
            _prefs.IgnoreSilence = v;
            _prefs.Save();
            // Every sync sends all four audio preferences, not just the one that changed.
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
            Announce(v ? "Ignorar silêncio ativado. Quando você não estiver falando, a sala recebe silêncio em vez de chiado." : "Ignorar silêncio desativado. O microfone transmite também os momentos de silêncio.");
        }

        private async void OnEarconsChangedAsync(bool v)
        {
            _prefs.EarconsEnabled = v;
            _prefs.Save();
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
            // A sample earcon plays only when feedback is turned on, and only after the sync, so
            // it uses the new setting.
            if (v) _audio.PlayEarconFireAndForget("newMsg");
            Announce("Sons de feedback " + (v ? "ativados." : "desativados."));
        }

        private async void OnSoundFeedbackVolumeChangedAsync()
        {
            // The slider value is rounded, e.g. 42.6 becomes 43. Moves that stay within the same
            // whole percent return early without saving or syncing.
            int pct = (int)Math.Round(_sldVolume.Value);
            if (pct == _prefs.EarconVolume) return;
            _prefs.EarconVolume = pct;
            _prefs.Save();
            _txtVolDisplay.Text = "Volume dos sons do GS Talk: " + pct + "%";
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
        }

        private async void OnBitrateComboChangedAsync()
        {
            var item = _cmbBitrate.SelectedItem as ComboBoxItem;
            // Only items whose Tag holds a boxed int are accepted; any other selection is ignored.
            if (item == null || !(item.Tag is int)) return;
            _prefs.Bitrate = (int)item.Tag;
            _prefs.Save();
            // The codec badge and vault stats are refreshed after the save, so they read the new
            // bitrate.
            UpdateCodecBadge();
            UpdateVaultStats();
            await _audio.SyncAudioPrefsAsync(_prefs.EarconsEnabled, _prefs.EarconVolume, _prefs.Bitrate, _prefs.IgnoreSilence);
            // Integer division drops the remainder, e.g. 24000 is announced as 24 kbps and 12500
            // as 12 kbps.
            Announce("Qualidade Opus alterada para " + (_prefs.Bitrate / 1000) + " kbps.");
        }
    }
}
