/*
 * Runs the periodic update poll one at a time, stopping polling and warning the user when the
 * error says the session expired, and logging every other failure.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace QuaroNia
{
    public partial class MainWindow : Window
    {
        // Uma unica sondagem por vez.
        private async Task PollUpdatesAsync()
        {
            // Wait(0) fails at once when a poll is still running, so an overlapping tick is
            // skipped instead of queued, and Release only runs after a successful Wait.
            if (!_api.IsAuthenticated || !_refreshGate.Wait(0)) return;
            try
            {
                await PollUpdatesCoreAsync();
            }
            catch (Exception ex)
            {
                // An expired session is recognised only by this text in the exception message.
                if (ex.Message != null && ex.Message.Contains("Sessão expirada"))
                {
                    if (_pollTimer != null) _pollTimer.Stop();
                    MessageBox.Show("Sua sessão foi encerrada em outro dispositivo ou expirou.",
                        "Sessão expirada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Announce("Sessão expirada. Faça login novamente.", true);
                    return;
                }
                ErrorLog.Write(ex);
            }
            finally { _refreshGate.Release(); }
        }
    }
}
