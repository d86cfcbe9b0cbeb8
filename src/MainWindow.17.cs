using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;

using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace QuaroNia
{
    public partial class MainWindow
    {
        // ----- Efeitos sonoros -----
        async Task EnsureEffectsLoadedAsync()
        {
            if (_effectsLoaded) return;
            await EnsureAudioReadyWithPrefsAsync();
            // All nine slots are sent, including empty ones, which go across as null.
            for (int k = 0; k < 9; k++) await SendEffectToAudioAsync(k);
            // Set only after every slot was sent; if a send throws, the next play tries the whole
            // load again.
            _effectsLoaded = true;
        }
        async Task SendEffectToAudioAsync(int slot)
        {
            string f = SoundEffectsStore.FileOf(slot);
            // The clip is read whole and sent as Base64, so a large file costs about four thirds
            // of its size in memory for each send.
            await _audio.LoadEffectAsync(slot, f == null ? null : Convert.ToBase64String(File.ReadAllBytes(f)));
        }
        async Task TriggerEffectAsync(int slot)
        {
            // Cleared before any early return, so even an empty slot or an out-of-range slot
            // resets it.
            _lastEffectZero = null;
            if (slot < 0 || slot >= 9) return;
            if (SoundEffectsStore.FileOf(slot) == null) { Announce($"Efeito {slot + 1} está vazio. Configure em Configurações, Efeitos sonoros.", true); return; }
            if (!_voiceConnected) { Announce("Os efeitos sonoros tocam numa sala de voz ou numa chamada. Entre numa sala primeiro.", true); return; }
            if (IsEffectOnCooldown(slot))
            {
                Announce("Aguarde o tempo da transmissão.");
                return;
            }
            // The room and call are captured before waiting so the check after loading can tell
            // whether the user left or switched voice while this play was queued.
            string originRoom = _joinedRoomId, originCall = _callVoiceId;
            // Waits on the same gate as pause, resume and stop, so a play never overlaps a control
            // command or another load and play.
            await _effectCommands.WaitAsync();
            try
            {
                await EnsureEffectsLoadedAsync();
                // Se saiu da voz ou trocou de sala enquanto a fila e o carregamento terminavam, o efeito não toca.
                if (!_voiceConnected || _joinedRoomId != originRoom || _callVoiceId != originCall) return;
                await _audio.PlayEffectAsync(slot, true);
                MarkEffectUsed(slot);
                // In a call the effect reaches the other call member; otherwise everyone in the voice room.
                if (originCall != null)
                {
                    Announce(EffectLabel(slot) + ": preparado no player para os ouvintes da conversa.");
                }
                else
                {
                    Announce(EffectLabel(slot) + ": transmitido para todos os ativos nesta sala.");
                }
            }
            catch (Exception x) { Announce("Não foi possível tocar o efeito: " + x.Message, true); }
            finally { _effectCommands.Release(); }
        }
        async Task ControlEffectAsync(string command)
        {
            await _effectCommands.WaitAsync();
            try
            {
                if (command == "all") { await _audio.StopEffectsAsync(); Announce("Efeitos sonoros parados.", false); return; }
                var status = await _audio.ControlEffectAsync(command);
                // Any status other than paused, playing or stopped is announced as no effect
                // playing.
                Announce(status == "paused" ? "Efeito pausado." : status == "playing" ? "Efeito em reprodução." : status == "stopped" ? "Efeito parado." : "Nenhum efeito em reprodução.", false);
            }
            catch (Exception x) { Announce("Não foi possível controlar o efeito: " + x.Message, true); }
            finally { _effectCommands.Release(); }
        }
        async void PauseEffect() => await ControlEffectAsync("pause");
        async void ResumeEffect() => await ControlEffectAsync("resume");
        async void StopEffect() => await ControlEffectAsync("stop");
        /// <summary>
        /// Despite its name, this stops every effect.
        /// </summary>
        async void PlayEffectOneTime() => await ControlEffectAsync("all");
        // Diálogo Configurações: o botão de uma linha toca o efeito dela.
        RoutedEventHandler EffectRowClick(int slot) => async (s, x) => await TriggerEffectAsync(slot);
        // Diálogo Configurações: o botão de arquivo de uma linha abre o seletor, grava o efeito e o envia ao motor de áudio.
        RoutedEventHandler ChooseEffectFileClick(Window dlg, int slot, TextBlock lbl) => async (s, x) =>
        {
            var pick = new OpenFileDialog
            {
                Title = "Arquivo de áudio para o efeito " + (slot + 1),
                Filter = "Áudio (MP3, WAV, OGG, M4A, AAC, FLAC, OPUS)|*.mp3;*.wav;*.ogg;*.oga;*.opus;*.m4a;*.aac;*.flac;*.webm"
            };
            // A cancelled or closed picker leaves the slot as it was.
            if (pick.ShowDialog(dlg) != true) return;
            try
            {
                // The choice is saved before the audio engine is prepared, so it persists even if
                // sending the clip fails below.
                SoundEffectsStore.Set(slot, pick.FileName);
                await EnsureAudioReadyWithPrefsAsync();
                await SendEffectToAudioAsync(slot);
                lbl.Text = EffectLabel(slot);
                RefreshEffectsGrid();
                Announce($"Efeito {slot + 1} configurado: {SoundEffectsStore.NameOf(slot)}.", true);
            }
            catch (Exception ex)
            {
                _audio.PlayEarconFireAndForget("error");
                Announce("Não foi possível usar esse arquivo: " + ex.Message, true);
            }
        };

        // Um efeito transmitido ocupa o canal por um instante: o mesmo número não toca de novo
        // antes disso, para que segurar ou repetir o atalho não encavale cópias do som.
        static readonly TimeSpan EffectCooldown = TimeSpan.FromSeconds(2);
        readonly DateTime[] _effectLastPlayed = new DateTime[SoundEffectsStore.SlotCount];

        /// <summary>True while the slot's last broadcast is younger than the cooldown.</summary>
        bool IsEffectOnCooldown(int slot)
        {
            if (slot < 0 || slot >= _effectLastPlayed.Length) return false;
            return DateTime.UtcNow - _effectLastPlayed[slot] < EffectCooldown;
        }

        /// <summary>Starts the slot's cooldown after a broadcast.</summary>
        void MarkEffectUsed(int slot)
        {
            if (slot >= 0 && slot < _effectLastPlayed.Length) _effectLastPlayed[slot] = DateTime.UtcNow;
        }

        /// <summary>
        /// Ctrl+Space: the first slot still without a sound, so the shortcut tells which number is
        /// free to configure; -1 (nothing to play) when all nine hold a clip.
        /// </summary>
        int EffectWithoutSoundIndex { get { return SoundEffectsStore.FirstEmptySlot(); } }

        /// <summary>Maps Ctrl+1 to Ctrl+9 (top row or keypad) to slots 0 to 8.</summary>
        static bool TryEffectSlot(Key key, out int slot)
        {
            if (key >= Key.D1 && key <= Key.D9) { slot = key - Key.D1; return true; }
            if (key >= Key.NumPad1 && key <= Key.NumPad9) { slot = key - Key.NumPad1; return true; }
            slot = -1;
            return false;
        }

        /// <summary>"Parar todos os efeitos": stops every effect on the audio page.</summary>
        Task StopAllEffectsAsync() => ControlEffectAsync("all");
    }
}
