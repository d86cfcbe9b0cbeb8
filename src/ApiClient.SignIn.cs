using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class ApiClient
    {
        /// <summary>
        /// The access token of the current session, or null when signed out. Used by code that
        /// signs its own messages with the session.
        /// </summary>
        internal string AccessToken { get { return _token; } }

        /// <summary>
        /// Ends the session on the server and here: the account is marked offline, the refresh
        /// token is revoked, and then both tokens are dropped. Server failures do not stop the
        /// local sign-out.
        /// </summary>
        public async Task LogoutAsync()
        {
            string refresh = _refreshToken;
            if (IsAuthenticated)
            {
                try { await GoOfflineAsync().ConfigureAwait(false); } catch { }
            }
            await RevokeRefreshTokenAsync(refresh).ConfigureAwait(false);
            Logout();
        }

        /// <summary>
        /// Downloads the installer that /v1/client/version announces into the temporary folder
        /// and returns its path, or null when the server offers no download. A file whose SHA-256
        /// differs from the announced one is deleted and reported as an error.
        /// </summary>
        public async Task<string> DownloadClientUpdateAsync()
        {
            ClientVersionDto info = await GetClientVersionAsync().ConfigureAwait(false);
            if (info == null || string.IsNullOrEmpty(info.download_path)) return null;
            string name = string.IsNullOrEmpty(info.file) ? "QuaroNiaSetup.exe" : Path.GetFileName(info.file);
            string destination = Path.Combine(Path.GetTempPath(), name);
            string sha = await DownloadUpdateAsync(info.download_path, destination, info.size, null, CancellationToken.None).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(info.sha256) && !string.Equals(sha, info.sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(destination); } catch { }
                throw new InvalidOperationException("O instalador baixado não confere com o anunciado pelo servidor.");
            }
            return destination;
        }

        /// <summary>Clears this user's typing indicator in the conversation with the peer.</summary>
        public Task<string> StopTypingAsync(string peerId)
        {
            return SendJsonAsync<string>(HttpMethod.Delete, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/typing", null);
        }

        /// <summary>
        /// Checks an e-mail address with the server before sign-up: the normalized address, the id
        /// of the account already using it (empty when it is free) and the versions.
        /// </summary>
        public Task<EmailTestDto> TestEmailAsync(string email)
        {
            var payload = new Dictionary<string, object>();
            payload["email"] = email;
            return SendJsonAsync<EmailTestDto>(HttpMethod.Post, "/v1/auth/test-email", payload);
        }
    }
}
