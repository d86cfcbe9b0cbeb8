/*
 * Clears an effect slot: it removes the slot from the store, asks the mixer to unload it while
 * ignoring any failure, then updates the label, refreshes the effects grid and announces the slot
 * as a one-based number.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>Remove o efeito do slot e, se carregado, descarrega do mixer.</summary>
        private async void DeleteRoomSoundEffect(int slot, TextBlock lbl)
        {
            SoundEffectsStore.Remove(slot);
            try { await _audio.LoadEffectAsync(slot, null); } catch { /* descarregar é best-effort */ }
            lbl.Text = EffectLabel(slot);
            RefreshEffectsGrid();
            Announce($"Efeito {slot + 1} removido.", true);
        }
    }
}
