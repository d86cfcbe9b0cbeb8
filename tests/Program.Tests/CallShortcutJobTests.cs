using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The call and live-PTT shortcuts (F3, Alt+D, the private PTT offer) against the stand-in.</summary>
    [Collection("server")]
    public class CallShortcutJobTests
    {
        private readonly ServerFixture _f;

        /// <summary>
        /// Tests in the "server" collection share one ServerFixture, and xUnit runs them one after
        /// another, not in parallel.
        /// </summary>
        public CallShortcutJobTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task ShortcutsFindAndEndTheCallAndSeeTheLivePttOffer()
        {
            var (a, aMe) = await _f.SignUpAsync("otilia");
            var (b, bMe) = await _f.SignUpAsync("pericles");
            await a.StartCallAsync(bMe.id);
            // The ringing call shows up on the callee's side as an active voice session whose peer
            // is the caller.
            var session = await b.GetVoiceSessionAsync();
            Assert.True(session.Ok && session.Data.active);
            Assert.Equal(aMe.id, session.Data.peer_user_id);
            // Stopping the session from the callee's side ends it for the caller as well.
            Assert.True((await b.StopVoiceSessionAsync(session.Data.sessionId)).Ok);
            Assert.False((await a.GetVoiceSessionAsync()).Data.active);

            var grant = await a.PttAcquireAsync("dm", bMe.id);
            // Single() fails on zero or several offers, so exactly one pending offer must reach
            // the peer, carrying the caller's grant.
            var offer = (await b.PttIncomingOffersAsync()).Data.Single();
            Assert.Equal(grant.grant_id, offer.grant_id);
            Assert.Equal(aMe.id, offer.requester_user_id);
        }

        [Fact]
        public async Task BannerButtonsAnswerDeclineAndEndThroughTheCallEnvelope()
        {
            var (a, _) = await _f.SignUpAsync("quiteria");
            var (b, bMe) = await _f.SignUpAsync("raul");
            var call = await a.StartCallAsync(bMe.id);
            // PostCallAsync returns the raw JSON text, so the call state is read from inside the
            // envelope.
            var accepted = Call(await b.PostCallAsync(call.id, "accept"));
            Assert.Equal("accepted", accepted.state);
            var ended = Call(await a.PostCallAsync(call.id, "end"));
            Assert.Equal("ended", ended.state);

            var second = await a.StartCallAsync(bMe.id);
            var declined = Call(await b.PostCallAsync(second.id, "decline"));
            Assert.Equal("declined", declined.state);
            // After one ended call and one declined call, the caller has nothing left ringing or
            // accepted.
            Assert.DoesNotContain(await a.ListCallsAsync(), k => k.state == "ringing" || k.state == "accepted");
        }

        /// <summary>The call inside the {"call": ...} envelope the banner buttons read.</summary>
        private static CallDto Call(string envelope)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Envelope>(envelope).call;
        }

        /// <summary>
        /// The property is named "call" to match the key in the JSON the server returns.
        /// </summary>
        public class Envelope { public CallDto call { get; set; } }
    }
}
