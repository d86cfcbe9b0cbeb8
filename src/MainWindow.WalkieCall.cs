/*
 * Maps single call actions onto RespondCallAsync or JumpToActiveCall, based on the state of
 * _activeCall and on whether the current user is its callee.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        private async Task JumpToActiveCallCompatAsync()
        {
            // Only a ringing call aimed at the current user is accepted; every other case,
            // including no call, jumps to the call view.
            if (_activeCall != null && _activeCall.state == "ringing" && _me != null && _activeCall.callee_id == _me.id)
                await RespondCallAsync("accept");
            else
                JumpToActiveCall();
        }

        private async Task EndOrDeclineActiveCallCompatAsync()
        {
            if (_activeCall == null || (_activeCall.state != "ringing" && _activeCall.state != "accepted"))
            {
                Announce("Nenhuma chamada ativa ou recebida no momento.");
                return;
            }

            // A ringing call aimed at the user is declined; an outgoing ringing call or an
            // accepted call is ended.
            bool incoming = _activeCall.state == "ringing" && _me != null && _activeCall.callee_id == _me.id;
            await RespondCallAsync(incoming ? "decline" : "end");
        }
    }
}
