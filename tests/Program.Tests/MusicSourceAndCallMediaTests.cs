/*
 * Runs two end-to-end flows against the shared server. A room track that the client must supply
 * goes from request through ticket, announced upload and room event until it is resolved. In a
 * call, the callee turns on the camera and sends a recording that the caller then downloads as a
 * voice note. Each test signs up its own accounts, so it does not depend on state other tests
 * leave on the same server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>The music-source worker's server job and the current call's camera and recording, through ApiClient, against the stand-in.</summary>
    [Collection("server")]
    public class MusicSourceAndCallMediaTests
    {
        private readonly ServerFixture _f;

        /// <summary>
        /// xUnit injects the one fixture shared by every test in the server collection.
        /// </summary>
        public MusicSourceAndCallMediaTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task ClientSuppliesALinkedTrackThroughTicketTransferAndRoomEvent()
        {
            var (a, aMe) = await _f.SignUpAsync("lia");
            var room = await a.CreateRoomAsync("Som");
            await a.PingRoomPresenceAsync(room.id);
            const string link = "https://audio.example/faixas/mar.mp3";
            // Asking for a client source leaves the state loading, with the requester recorded,
            // until a client supplies the track.
            var state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object>
                { ["action"] = "play_now", ["video_id"] = link, ["prefer_client_source"] = true });
            Assert.True(state.loading);
            Assert.Equal(aMe.username, state.current.requested_by.username);

            // Single expects exactly one open request for the new room and throws on none or
            // several.
            var request = (await a.ClientMusicSourceRequestsAsync(room.id)).Requests.Single();
            var ticket = await a.ClientMusicSourceTicketAsync(room.id, request.id);
            Assert.Equal(link, ticket.youtube_url);
            var sync = await a.MusicSourceSyncAsync(room.id);
            // Before anything is sent, the sync reports the source as incomplete with nothing
            // pending.
            Assert.True(sync.Incomplete && sync.Pending == null);

            var evidence = new HttpTransferAnnouncementEvidence();
            var sent = await a.SendMusicSourceRoomEventAsync(room.id, request.id, "client-ready", "collector", "fonte-1",
                DateTime.UtcNow.AddMinutes(5), new MemoryStream(new byte[] { 73, 68, 51 }), 3, CancellationToken.None, evidence);
            Assert.NotNull(evidence.AnnouncementCommittedAt);
            // Once an announcement has been committed, a Timeout terminal state with these flags
            // still evaluates to IgnoredOrResolved.
            Assert.Equal(MusicSourceOutcome.IgnoredOrResolved, MusicSourceOutcomeResolver.Evaluate(true, false,
                sent.AnnouncementCommittedAt, MusicSourceAnnouncementTerminalState.Timeout));
            // The room event the operation sends ends the request: the room stops loading.
            await a.PerformMusicSourceOperationAsync(
                () => a.RoomEventAsync(room.id, ticket.kind, ticket.action, request.id, "fonte-1"), CancellationToken.None);

            // After the room event the request no longer exists: loading is off, the list is empty
            // and its ticket fails with request_not_found.
            Assert.False((await a.GetRoomMusicAsync(room.id)).loading);
            Assert.Empty((await a.ClientMusicSourceRequestsAsync(room.id)).Requests);
            var gone = await Assert.ThrowsAsync<ApiException>(() => a.ClientMusicSourceTicketAsync(room.id, request.id));
            Assert.Equal("request_not_found", gone.Code);
            // A request_not_found failure is not retried, while a 503 with no code is.
            Assert.False(HttpMusicSourceClient.ShouldRetryFailure(gone.Status, gone.Code));
            Assert.True(HttpMusicSourceClient.ShouldRetryFailure(503, null));
        }

        [Fact]
        public async Task CameraAndRecordingOfTheCurrentCall()
        {
            var (a, _) = await _f.SignUpAsync("caio");
            var (b, bMe) = await _f.SignUpAsync("dora");
            var call = await a.StartCallAsync(bMe.id);
            await b.CallActionAsync(call.id, "accept");
            Assert.True((await b.EnableCameraAsync()).video);

            // The recording goes as a base64 data URL with a webm/opus type; the caller should
            // find exactly one voice note from the callee holding the same three bytes.
            await b.SendCallRecordingAsync(4, "data:audio/webm;codecs=opus;base64," + Convert.ToBase64String(new byte[] { 26, 69, 223 }));
            var note = (await a.ListVoiceNotesAsync(bMe.id, 0)).Single();
            Assert.Equal(new byte[] { 26, 69, 223 }, await a.DownloadVoiceNoteBytesAsync(note.id));
        }
    }
}
