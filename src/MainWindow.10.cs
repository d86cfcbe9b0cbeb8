/*
 * Routes keyboard, double-click and button events in the window to async actions for contact
 * search and selection, private calls, recording, direct messages, room chat and the live mic.
 * Every handler is async void and awaits a single task, so an exception from that task is raised
 * on the WPF dispatcher rather than returned to the caller.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only Return starts a search; marking it handled keeps the key from being processed
        /// further.
        /// </summary>
        private async void TxtContactSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await LoadContactsAsync(_txtContactSearch.Text);
            }
        }

        private async void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Reloads contacts on any key down, reading the contact search box field rather than
            // the sender.
            await LoadContactsAsync(_txtContactSearch.Text);
        }

        private async void LstContacts_KeyDown(object sender, KeyEventArgs e)
        {
            // Acts only when the selected item is a ListBoxItem whose Tag holds a ProfileDto;
            // otherwise the key is left unhandled.
            if (e.Key == Key.Return && (_lstContacts.SelectedItem is ListBoxItem item) && (item.Tag is ProfileDto c))
            {
                e.Handled = true;
                await SelectContactAsync(c);
            }
        }

        private async void LstContacts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Maps the clicked element up to its ListBoxItem container, so double-clicks on empty
            // list space yield null and do nothing.
            ListBoxItem item = ItemsControl.ContainerFromElement(_lstContacts, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null && (item.Tag is ProfileDto c))
            {
                await SelectContactAsync(c);
            }
        }

        private async void BtnMic_Click(object sender, RoutedEventArgs e)
        {
            // The mic button passes false and the camera button passes true to the same call-start
            // method.
            await StartPrivateCallAsync(false);
        }

        private async void BtnCam_Click(object sender, RoutedEventArgs e)
        {
            await StartPrivateCallAsync(true);
        }

        private async void BtnCallAccept_Click(object sender, RoutedEventArgs e)
        {
            // Accept, decline and end all go through RespondCallAsync, differing only by the
            // action string.
            await RespondCallAsync("accept");
        }

        private async void BtnCallDecline_Click(object sender, RoutedEventArgs e)
        {
            await RespondCallAsync("decline");
        }

        private async void BtnCallMute_Click(object sender, RoutedEventArgs e)
        {
            await ToggleCallMuteAsync();
        }

        private async void BtnCallEnd_Click(object sender, RoutedEventArgs e)
        {
            await RespondCallAsync("end");
        }

        private async void BtnCancelRecording_Click(object sender, RoutedEventArgs e)
        {
            await CancelRecordingAsync();
        }

        private async void TxtRoomSelf_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse down here toggles recording with the "dm" kind and whichever contact id is
            // active at that moment.
            await ToggleRecordingAsync("dm", _activeContactId);
        }

        private async void TxtDmInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await SendDmTextAsync();
            }
        }

        private async void BtnSendDmText_Click(object sender, RoutedEventArgs e)
        {
            await SendDmTextAsync();
        }

        private async void TxtRoomChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                await SendRoomChatMessageAsync();
            }
        }

        private async void BtnSendRoomChat_Click(object sender, RoutedEventArgs e)
        {
            await SendRoomChatMessageAsync();
        }

        private async void BtnViewLive_Click(object sender, RoutedEventArgs e)
        {
            // This button toggles the live mic rather than showing a view.
            await ToggleLiveMicAsync();
        }

    }
}
