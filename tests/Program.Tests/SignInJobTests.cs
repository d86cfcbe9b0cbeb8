/*
 * Tests two server calls through clients on the shared fixture. The email check returns the id of
 * the account using an address, or an empty id, and the typing indicator is set and cleared by one
 * user and read by the other through the conversation state.
 */
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The sign-in helpers' server jobs, through ApiClient, against the stand-in.</summary>
    [Collection("server")]
    public class SignInJobTests
    {
        private readonly ServerFixture _f;

        public SignInJobTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task EmailCheckSaysWhoUsesTheAddress()
        {
            var api = _f.Server.Client();
            // A free address with spaces and capitals gives an empty id, not an error.
            Assert.Equal("", (await api.TestEmailAsync(" Livre@Teste.local ")).id);
            var (user, me) = await _f.SignUpAsync("checado");
            var taken = await api.TestEmailAsync(me.username + "@teste.local");
            Assert.Equal(me.id, taken.id);
            // An address with no @ is refused with status 400.
            Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.TestEmailAsync("sem-arroba"))).StatusCode);
        }

        [Fact]
        public async Task TypingStopClearsTheIndicator()
        {
            var (a, aMe) = await _f.SignUpAsync("digita");
            var (b, bMe) = await _f.SignUpAsync("le");
            await a.SendTypingAsync(bMe.id);
            Assert.True((await b.GetConversationStateAsync(aMe.id)).typing);
            await a.StopTypingAsync(bMe.id);
            Assert.False((await b.GetConversationStateAsync(aMe.id)).typing);
        }
    }
}
