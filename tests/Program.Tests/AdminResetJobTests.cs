using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The administrator's password reset, against the stand-in.</summary>
    [Collection("server")]
    public class AdminResetJobTests
    {
        private readonly ServerFixture _f;

        public AdminResetJobTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task AdminResetsAPasswordToATemporaryOne()
        {
            var (admin, _) = await _f.SignUpAsync("admin");
            var user = _f.Server.Client();
            await user.RegisterAsync("lia@teste.local", "lia_r", "senha-segura");
            await user.LoginAsync("lia@teste.local", "senha-segura", false);
            var me = await user.GetMeAsync();
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => user.AdminResetPasswordAsync(null, me.id))).StatusCode);

            var reset = await admin.AdminResetPasswordAsync(null, me.id);
            // The reset is expected to end the user's sessions, so the client that was already
            // signed in fails its next call with 401 and does not keep working on its old token.
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => user.GetMeAsync())).StatusCode);
            await Assert.ThrowsAsync<ApiException>(() => _f.Server.Client().LoginAsync("lia@teste.local", "senha-segura", false));
            await _f.Server.Client().LoginAsync("lia@teste.local", reset.temporary_password, false);
        }
    }
}
