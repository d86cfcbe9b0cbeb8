using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The administrator's password reset and the server's test tone, against the stand-in.</summary>
    [Collection("server")]
    public class AdminAndTestAudioJobTests
    {
        private readonly ServerFixture _f;

        public AdminAndTestAudioJobTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task AdminResetsAPasswordToATemporaryOne()
        {
            var (admin, _) = await _f.SignUpAsync("admin");
            var user = _f.Server.Client();
            await user.RegisterAsync("lia@teste.local", "lia_r", "senha-segura");
            await user.LoginAsync("lia@teste.local", "senha-segura", false);
            var me = await user.GetMeAsync();
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => user.AdminResetPasswordAsync(null, me.id))).StatusCode);

            var reset = await admin.AdminResetPasswordAsync("lia@teste.local", null);
            Assert.Equal(me.id, reset.account_id);
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => user.GetMeAsync())).StatusCode);
            await Assert.ThrowsAsync<ApiException>(() => _f.Server.Client().LoginAsync("lia@teste.local", "senha-segura", false));
            await _f.Server.Client().LoginAsync("lia@teste.local", reset.temporary_password, false);
        }

        [Fact]
        public async Task TestToneInG711ComesBackAsPlayableWav()
        {
            var (api, _) = await _f.SignUpAsync("tom");
            byte[] tone = await api.AudioHttp.GetByteArrayAsync(api.BuildTestAudioUrl(api.BaseUrl, "g711", 990, "1s", 8000));
            Assert.Equal(44 + 8000, tone.Length);

            var note = await AudioCodecTranscodeClient.TranscodeBytesForCacheAsync(api.AudioHttp, api.BaseUrl, tone, "g711", "Teste G711");
            byte[] wav = Convert.FromBase64String(note.AudioBase64);
            Assert.Equal(44 + 16000, wav.Length);
            Assert.Equal("wav", note.MediaType);
            Assert.Equal(1, note.DurationSec);
            short[] pcm = Enumerable.Range(0, 8000).Select(i => BitConverter.ToInt16(wav, 44 + 2 * i)).ToArray();
            int rises = Enumerable.Range(1, pcm.Length - 1).Count(i => pcm[i - 1] < 0 && pcm[i] >= 0);
            Assert.InRange(rises, 985, 995);

            var ex = await Assert.ThrowsAsync<ApiException>(() => AudioCodecTranscodeClient.TranscodeBytesForCacheAsync(api.AudioHttp, api.BaseUrl, tone, "mp3", "x"));
            Assert.Equal(415, ex.StatusCode);
        }
    }
}
