using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The rules ApiClient applies to every server answer, checked against the stand-in.</summary>
    [Collection("server")]
    public class ApiClientRuleTests
    {
        private readonly ServerFixture _f;

        public ApiClientRuleTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task UnauthorizedRefreshesOnceAndRetries()
        {
            var (api, me) = await _f.SignUpAsync("renata");
            var refreshed = new List<LoginResultDto>();
            api.SessionRefreshed += refreshed.Add;
            api.SetToken("token-desconhecido");
            Assert.Equal(me.id, (await api.GetMeAsync()).id);
            Assert.Single(refreshed);
            Assert.False(string.IsNullOrEmpty(refreshed[0].refresh_token));

            api.SetToken("outro-token");
            // With no refresh token there is nothing to refresh with, so the 401 must reach the
            // caller with the server's detail text, and the refresh count stays at one.
            api.SetRefreshToken(null);
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetMeAsync());
            Assert.Equal(401, ex.StatusCode);
            Assert.Equal("Sessão expirada ou inválida. Entre novamente.", ex.Message);
            Assert.Single(refreshed);
        }

        [Fact]
        public async Task SecondUnauthorizedAfterRefreshIsNotRetriedAgain()
        {
            using (var server = new StandInServer("Auth:AccessTokenSeconds=0"))
            {
                var api = server.Client();
                await api.RegisterAsync("tati@teste.local", "tati", "senha-segura");
                await api.LoginAsync("tati@teste.local", "senha-segura", false);
                int refreshes = 0;
                api.SessionRefreshed += r => refreshes++;
                Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => api.GetRoomsAsync())).StatusCode);
                Assert.Equal(1, refreshes);
            }
        }

        [Fact]
        public async Task OutdatedClientGetsUpdateRequiredOn426()
        {
            // Client:MinVersion=9.0.0 sets a minimum the test expects this client to be below, so
            // even registering must fail with 426 and raise UpdateRequired once.
            using (var server = new StandInServer("Client:MinVersion=9.0.0"))
            {
                var api = server.Client();
                int raised = 0;
                api.UpdateRequired += () => raised++;
                var ex = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("ugo@teste.local", "ugo", "senha-segura"));
                Assert.Equal(426, ex.StatusCode);
                Assert.Contains("9.0.0", ex.Message);
                Assert.Equal(1, raised);
                // The version endpoint must still answer an outdated client, and it reports the
                // configured minimum.
                Assert.Equal("9.0.0", (await api.GetClientVersionAsync()).min_version);
            }
        }

        [Fact]
        public async Task RemovedAccountRaisesAccountRemovedWithTheHeaderKind()
        {
            var (admin, _) = await _f.SignUpAsync("admin");
            // Each kind uses a fresh account. Store.RevokeAll remembers the kind for each removed
            // access token, and Authenticate sends it with the 401.
            foreach (string kind in new[] { "kick", "ban" })
            {
                var (user, userMe) = await _f.SignUpAsync("vitor");
                var removed = new List<string>();
                user.AccountRemoved += (k, message) => removed.Add(k + ": " + message);
                if (kind == "kick") await admin.AdminKickAsync(null, userMe.id); else await admin.AdminBanAsync(null, userMe.id);
                var ex = await Assert.ThrowsAsync<ApiException>(() => user.GetRoomsAsync());
                Assert.Equal(401, ex.StatusCode);
                // Assert.Single also proves AccountRemoved fired exactly once, with the same
                // message the exception carries.
                Assert.Equal(kind + ": " + ex.Message, Assert.Single(removed));
            }
        }

        [Fact]
        public async Task ErrorTextAndCodeComeFromDetail()
        {
            var api = _f.Server.Client();
            // An unknown account gets only a readable detail text, so Code must stay null.
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ninguem@teste.local", "senha-errada", false));
            Assert.Equal("E-mail ou senha incorretos.", ex.Message);
            Assert.Null(ex.Code);

            var (owner, _) = await _f.SignUpAsync("xana");
            var (other, _) = await _f.SignUpAsync("yuri");
            var room = await owner.CreateRoomAsync("Fechada", "senha1");
            ex = await Assert.ThrowsAsync<ApiException>(() => other.SendRoomMessageAsync(room.id, "Oi"));
            Assert.Equal(403, ex.StatusCode);
            Assert.Equal("not_participant", ex.Code);
        }

        [Fact]
        public async Task UploadLimitAndPartialDownloadFile()
        {
            var (a, _) = await _f.SignUpAsync("zeca");
            var (b, bMe) = await _f.SignUpAsync("wagner");
            string big = Path.Combine(_f.Data, "grande.bin");
            // SetLength makes a file one byte over ApiClient.MaxFileBytes without writing its
            // content, and the upload must be refused with 413.
            using (var fs = File.Create(big)) fs.SetLength(ApiClient.MaxFileBytes + 1);
            Assert.Equal(413, (await Assert.ThrowsAsync<ApiException>(() => a.UploadFileAsync(bMe.id, big, null, null))).StatusCode);
            File.Delete(big);

            string dest = Path.Combine(_f.Data, "nota-baixada.txt");
            // A download that fails with 404 must leave an existing destination file as it was,
            // and it must leave no .baixando partial file behind.
            File.WriteAllText(dest, "conteúdo antigo");
            Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => b.DownloadFileAsync("inexistente", dest, null))).StatusCode);
            Assert.Equal("conteúdo antigo", File.ReadAllText(dest));
            Assert.False(File.Exists(dest + ".baixando"));
        }
    }
}
