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
            // Wait(0) never blocks: a poll arriving while another runs is skipped, not queued.
            if (!_api.IsAuthenticated || !_refreshGate.Wait(0)) return;
            try
            {
                await PollUpdatesCoreAsync();
            }
            catch (Exception ex)
            {
                // A 401 that survives the session refresh means the session is gone: polling stops.
                if (ex is ApiException ae && ae.StatusCode == 401) { _pollTimer?.Stop(); Announce("Sessão expirada. Faça login novamente.", true); return; }
                ErrorLog.Write(ex);
            }
            finally { _refreshGate.Release(); }
        }
    }
}
