/*
 * Drives each server job end to end through ApiClient, the client the app itself uses, against the
 * server held by the shared ServerFixture. Most tests create fresh accounts with _f.SignUpAsync,
 * so lookups by id or username hit only that test's users. Within a test, each step depends on
 * server state the earlier calls left behind, so the order matters. Errors show up in three forms:
 * ApiException with StatusCode and Code, result objects with Ok and Status for DM file and
 * delivery calls, or a false return with the status in Errors.Last. Belonging to the "server"
 * collection keeps these tests from running in parallel with each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>One test per server job, through ApiClient as the app calls it, against the stand-in.</summary>
    [Collection("server")]
    public class ServerJobTests
    {
        /// <summary>
        /// The fixture is shared across the collection, so its server, its Data folder and its
        /// installer bytes persist from test to test.
        /// </summary>
        private readonly ServerFixture _f;

        public ServerJobTests(ServerFixture f) { _f = f; }

        [Fact]
        public async Task SignUpSignInProfileAndPassword()
        {
            var api = _f.Server.Client();
            var created = await api.RegisterAsync("bia@teste.local", "bia_s", "senha-segura");
            var login = await api.LoginAsync("bia@teste.local", "senha-segura", true);
            Assert.True(api.IsAuthenticated);
            // The id from registration must match the one GetMeAsync returns after login, tying
            // the new account to the signed-in session.
            Assert.Equal(created.id, (await api.GetMeAsync()).id);

            var me = await api.UpdateProfileAsync("Bia Souza", "bia_souza");
            Assert.Equal("Bia Souza", me.display_name);
            Assert.Equal("bia_souza", me.username);
            // The photo goes up as base64 text and comes down as raw bytes, so the equality check
            // on the next line proves the encoding survives the round trip.
            Assert.True((await api.UploadPhotoAsync("image/png", Convert.ToBase64String(new byte[] { 9, 8, 7 }))).has_photo);
            Assert.Equal(new byte[] { 9, 8, 7 }, await api.DownloadPhotoBytesAsync(me.id));
            Assert.Contains("e-mail", await api.ForgotPasswordAsync("bia@teste.local"));

            // Changing the password issues a new refresh token into LastIssuedRefreshToken and
            // invalidates the one from login. A separate client then fails to refresh with the old
            // token, while this client's access still works, as the GetMeAsync after it shows.
            string token = await api.ChangePasswordAsync("senha-segura", "outra-senha");
            Assert.False(string.IsNullOrEmpty(token));
            Assert.NotEqual(login.refresh_token, api.LastIssuedRefreshToken);
            await Assert.ThrowsAsync<ApiException>(() => _f.Server.Client().RefreshSessionAsync(login.refresh_token));
            Assert.Equal("Bia Souza", (await api.GetMeAsync()).display_name);

            // Revoking the refreshed token makes the next refresh with it fail with 401. The last
            // login succeeds only with the new password.
            var refreshed = await api.RefreshSessionAsync(api.LastIssuedRefreshToken);
            await api.RevokeRefreshTokenAsync(refreshed.refresh_token);
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.RefreshSessionAsync(refreshed.refresh_token));
            Assert.Equal(401, ex.StatusCode);
            await api.LoginAsync("bia@teste.local", "outra-senha", false);
        }

        [Fact]
        public async Task RoomsWithPasswordAudioPresenceAndVoice()
        {
            var (owner, ownerMe) = await _f.SignUpAsync("dono");
            var (guest, guestMe) = await _f.SignUpAsync("convidado");
            // Only channels, application and bitrate are set; SameAs compares them with the room's
            // stored audio, so the server must echo them unchanged.
            var audio = new RoomAudioDto { channels = 2, application = "music", bitrate_kbps = 96 };
            var room = await owner.CreateRoomAsync("Sala do rádio", "abc123", audio);
            Assert.True(room.has_password);
            Assert.True(audio.SameAs(room.audio));

            // A wrong room password gives 403, and a presence ping before joining is refused with
            // the code not_participant. Presence therefore needs a successful join first.
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => guest.JoinRoomWithPasswordAsync(room.id, "errada"))).StatusCode);
            Assert.Equal("not_participant", (await Assert.ThrowsAsync<ApiException>(() => guest.PingRoomPresenceAsync(room.id))).Code);
            await guest.JoinRoomWithPasswordAsync(room.id, "abc123");
            await guest.PingRoomPresenceAsync(room.id);
            // Only the guest appears in participant_ids: the owner created the room but sent no
            // presence ping.
            var listed = (await owner.GetRoomsAsync()).Single(r => r.id == room.id);
            Assert.Equal(new[] { guestMe.id }, listed.participant_ids);

            // A participant must get the exact voice URL the server is set up with, plus a
            // non-empty token.
            var voice = await guest.GetVoiceTokenAsync(room.id);
            Assert.Equal("ws://127.0.0.1:7880", voice.url);
            Assert.False(string.IsNullOrEmpty(voice.token));

            // Only sample_rate is sent, and the reply carries 16000 back. Renaming is for the
            // owner alone, so the guest gets 403.
            Assert.Equal(16000, (await owner.ChangeRoomAudioAsync(room.id, new RoomAudioDto { sample_rate = 16000 })).sample_rate);
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => guest.RenameRoomAsync(room.id, "Minha"))).StatusCode);
            Assert.Equal("Sala nova", (await owner.RenameRoomAsync(room.id, "Sala nova")).title);
            // Leaving presence drops participant_count to 0, and after deletion the room no longer
            // appears in the list.
            await guest.LeaveRoomPresenceAsync();
            Assert.Equal(0, (await owner.GetRoomsAsync()).Single(r => r.id == room.id).participant_count);
            await owner.DeleteRoomAsync(room.id);
            Assert.DoesNotContain(await owner.GetRoomsAsync(), r => r.id == room.id);
        }

        [Fact]
        public async Task RoomChatMessages()
        {
            var (a, aMe) = await _f.SignUpAsync("ana");
            var (b, _) = await _f.SignUpAsync("beto");
            var room = await a.CreateRoomAsync("Conversa");
            var first = await a.SendRoomMessageAsync(room.id, "Olá, sala!");
            await b.SendRoomMessageAsync(room.id, "Oi, Ana.");
            // An after-id of 0 lists the whole history in send order. Passing first.id returns
            // only later messages, here just the one reply.
            var all = await b.ListRoomMessagesAsync(room.id, 0);
            Assert.Equal(new[] { "Olá, sala!", "Oi, Ana." }, all.Select(m => m.text));
            Assert.Equal(aMe.display_name, all[0].sender_name);
            Assert.Equal("Oi, Ana.", (await a.ListRoomMessagesAsync(room.id, first.id)).Single().text);
        }

        [Fact]
        public async Task ClearChatHidesHistoryOnlyForWhoClears()
        {
            var (a, aMe) = await _f.SignUpAsync("clara");
            var (b, bMe) = await _f.SignUpAsync("caio");
            await a.SendMessageAsync(bMe.id, "Oi, Caio");
            await b.SendMessageAsync(aMe.id, "Oi!");
            // Clearing is per viewer: the one who clears sees an empty thread, while the peer
            // still has both messages.
            await a.ClearDmAsync(bMe.id);
            Assert.Empty(await a.GetMessagesAsync(bMe.id));
            Assert.Equal(2, (await b.GetMessagesAsync(aMe.id)).Count);
            // A message sent after the clear is the only one the clearer sees, so the clear hides
            // older messages and not the conversation itself.
            await b.SendPrivateTextAsync(aMe.id, "Depois da limpeza", null, null, null, "");
            Assert.Equal("Depois da limpeza", (await a.GetMessagesAsync(bMe.id)).Single().text);

            var room = await a.CreateRoomAsync("Limpeza");
            await a.SendRoomMessageAsync(room.id, "antes");
            // Room chat clears the same way: the clearer then lists only messages sent after the
            // clear, while the other account still lists both.
            await a.ClearRoomChatAsync(room.id);
            Assert.Empty(await a.ListRoomMessagesAsync(room.id, 0));
            await a.SendRoomMessageAsync(room.id, "depois");
            Assert.Equal("depois", (await a.ListRoomMessagesAsync(room.id, 0)).Single().text);
            Assert.Equal(2, (await b.ListRoomMessagesAsync(room.id, 0)).Count);
        }

        [Fact]
        public async Task RoomRecordingsKeepTheirAudio()
        {
            var (a, aMe) = await _f.SignUpAsync("gravador");
            var room = await a.CreateRoomAsync("Gravações");
            byte[] audio = { 79, 103, 103, 83, 1, 2, 3 };
            // The audio goes up as base64, and DownloadRoomRecordingBytesAsync must return the
            // same bytes. Listing after rec.id is empty because no later recording exists.
            var rec = await a.CreateRoomRecordingAsync(room.id, "ogg", Convert.ToBase64String(audio));
            Assert.Equal(aMe.id, rec.sender_id);
            Assert.Equal(rec.id, (await a.ListRoomRecordingsAsync(room.id, 0)).Single().id);
            Assert.Empty(await a.ListRoomRecordingsAsync(room.id, rec.id));
            Assert.Equal(audio, await a.DownloadRoomRecordingBytesAsync(rec.id));
        }

        [Fact]
        public async Task DirectMessagesFromSendToSearch()
        {
            var (a, aMe) = await _f.SignUpAsync("carla");
            var (b, bMe) = await _f.SignUpAsync("davi");
            var (c, cMe) = await _f.SignUpAsync("eva");
            // The contact search by username must find the other account.
            Assert.Contains(await a.GetContactsAsync(bMe.username), p => p.id == bMe.id);

            var hello = await a.SendMessageAsync(bMe.id, "Bom dia, Davi");
            // Passing hello.id as the reply target makes the server copy the quoted text into
            // reply_preview.
            var reply = await b.SendMessageAsync(aMe.id, "Bom dia!", hello.id);
            Assert.Equal("Bom dia, Davi", reply.reply_preview);
            Assert.True((await a.EditMessageAsync(hello.id, "Bom dia, Davi!")).edited);
            // The forward keeps the original author's display name in forwarded_from and carries
            // the edited text. The third account then sees it in its thread with the forwarder.
            var fwd = await b.ForwardMessageAsync(hello.id, cMe.id);
            Assert.Equal(aMe.display_name, fwd.forwarded_from);
            Assert.Equal("Bom dia, Davi!", (await c.GetMessagesAsync(bMe.id)).Single().text);

            // The pin and typing signal from one side show up in the peer's conversation state.
            // Unread is 1 because the peer's own reply does not count.
            await a.PinMessageAsync(bMe.id, hello.id);
            await a.SendTypingAsync(bMe.id);
            var state = await b.GetConversationStateAsync(aMe.id);
            Assert.True(state.typing);
            Assert.Equal(hello.id, state.pinned.id);
            Assert.Equal(1, (await b.GetConversationsAsync()).Single(x => x.peer_id == aMe.id).unread);
            // Marking read up to hello.id turns that message's status to read on the sender's side
            // and sets peer_last_read_id to it.
            await b.MarkReadAsync(aMe.id, hello.id);
            Assert.Equal("read", (await a.GetMessagesAsync(bMe.id)).Single(m => m.id == hello.id).status);
            Assert.Equal(hello.id, (await a.GetConversationStateAsync(bMe.id)).peer_last_read_id);

            // "dia!" matches only the reply: the edited hello reads "Bom dia, Davi!", which
            // contains "dia," but not "dia!". Updates after hello.id return only the later reply.
            Assert.Equal(reply.id, (await a.SearchMessagesAsync(bMe.id, "dia!")).Single().id);
            Assert.Equal(reply.id, (await a.GetMessageUpdatesAsync(bMe.id, hello.id)).Single().id);
            // The receiver's inbox holds only the message it received; its own reply and the
            // forward to the third account are not in it.
            var inbox = await b.GetInboxAsync(0, 0);
            Assert.Equal(hello.id, inbox.messages.Single().id);
            // Deleting with true leaves the message in the peer's thread marked deleted. Deleting
            // with false removes it from the deleter's own thread.
            await a.DeleteMessageAsync(hello.id, true);
            Assert.True((await b.GetMessagesAsync(aMe.id)).Single(m => m.id == hello.id).deleted);
            await b.DeleteMessageAsync(reply.id, false);
            Assert.DoesNotContain(await b.GetMessagesAsync(aMe.id), m => m.id == reply.id);
        }

        [Fact]
        public async Task VoiceNotesAreStoredAndServed()
        {
            var (a, aMe) = await _f.SignUpAsync("fabio");
            var (b, bMe) = await _f.SignUpAsync("gabi");
            byte[] audio = { 26, 69, 223, 163, 5 };
            // The note is stored for the receiver, listed for it after id 0, served back byte for
            // byte, and shown in its inbox notes with the sender's id.
            var note = await a.CreateVoiceNoteAsync(bMe.id, "webm", Convert.ToBase64String(audio));
            Assert.Equal(bMe.id, note.receiver_id);
            Assert.Equal(note.id, (await b.ListVoiceNotesAsync(aMe.id, 0)).Single().id);
            Assert.Equal(audio, await b.DownloadVoiceNoteBytesAsync(note.id));
            Assert.Equal(aMe.id, (await b.GetInboxAsync(0, 0)).notes.Single().sender_id);
        }

        [Fact]
        public async Task FilesAreStreamedBothWays()
        {
            var (a, _) = await _f.SignUpAsync("hugo");
            var (b, bMe) = await _f.SignUpAsync("iris");
            string src = Path.Combine(_f.Data, "relatorio.pdf"), dest = Path.Combine(_f.Data, "baixado.pdf");
            // 700000 bytes from a fixed seed, so the content is the same on every run. Both
            // progress callbacks must end at 100, and the mime type must come back as
            // application/pdf for the .pdf name.
            var bytes = new byte[700000];
            new Random(3).NextBytes(bytes);
            File.WriteAllBytes(src, bytes);
            int lastUp = -1, lastDown = -1;
            var msg = await a.UploadFileAsync(bMe.id, src, null, p => lastUp = p);
            Assert.Equal(100, lastUp);
            Assert.Equal("relatorio.pdf", msg.file.name);
            Assert.Equal("application/pdf", msg.file.mime);
            Assert.Equal(bytes.Length, msg.file.size);

            await b.DownloadFileAsync(msg.file.id, dest, p => lastDown = p);
            Assert.Equal(100, lastDown);
            Assert.Equal(bytes, File.ReadAllBytes(dest));
            // The download writes to dest plus ".baixando" first; that file must be gone once the
            // finished file is in place.
            Assert.False(File.Exists(dest + ".baixando"));
        }

        [Fact]
        public async Task ArchiveBoardReceiptsAndFileHandOver()
        {
            var (a, aMe) = await _f.SignUpAsync("marta");
            var (b, bMe) = await _f.SignUpAsync("nuno");
            string src = Path.Combine(_f.Data, "fotos.zip"), dest = Path.Combine(_f.Data, "fotos-recebidas.zip");
            File.WriteAllBytes(src, new byte[] { 1, 2, 3, 4, 5 });
            var text = await a.SendMessageAsync(bMe.id, "oi");
            var file = await a.UploadFileAsync(bMe.id, src, null, null);

            // The board row for the sender points at its last message, the file sent after the
            // text, and counts both as unread. Loading the board also adds the sender to
            // VisibleIds.
            var row = (await b.GetBoardAsync()).profiles.Single(p => p.id == aMe.id);
            Assert.Equal(file.id, row.last_message_id);
            Assert.Equal(2, row.unread_count);
            Assert.Contains(aMe.id, b.VisibleIds);

            // The delivery receipt carries a third argument built from the two ids joined by a
            // colon, and it sets peer_last_delivered_id to the text's id.
            await b.SendDmDeliveredAsync(aMe.id, text.id, aMe.id + ":" + bMe.id);
            Assert.Equal(text.id, (await a.GetConversationStateAsync(bMe.id)).peer_last_delivered_id);
            // A read receipt up to the later file id covers the earlier text too: the text's
            // read_id becomes file.id.
            Assert.True(await b.SendDmReadAsync(aMe.id, file.id, null));
            Assert.Equal(file.id, (await a.GetThreadInfoAsync(bMe.id)).Single(m => m.id == text.id).read_id);

            long got = 0;
            // The progress callback gets bytes done and total; all 5 bytes must arrive. Status
            // stays 0 when the download succeeds.
            var down = await b.DownloadDmFileAsync(aMe.id, file.id, dest, (done, total) => got = done);
            Assert.True(down.Ok);
            // The window reads a status of 200 as a body that failed the size check.
            Assert.Equal(0, b.Status);
            Assert.Equal(5, got);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(dest));
            // Only the receiver may finalize the hand-over, so the sender gets 403. Once
            // finalized, the file is marked unavailable, and a second download fails with 404.
            Assert.Equal(403, (await a.FinalizeDmDeliveryAsync(bMe.id, file.id)).Status);
            var handed = await b.FinalizeDmDeliveryAsync(aMe.id, file.id);
            Assert.True(handed.Ok);
            Assert.False(handed.Data.file.available);
            var again = await b.DownloadDmFileAsync(aMe.id, file.id, dest + "2", null);
            Assert.False(again.Ok);
            Assert.Equal(404, again.Status);
        }

        [Fact]
        public async Task CallsRingAcceptInviteAndEnd()
        {
            var (a, _) = await _f.SignUpAsync("joao");
            var (b, bMe) = await _f.SignUpAsync("kelly");
            var (c, cMe) = await _f.SignUpAsync("lia");
            // Passing true asks for video. Before accepting, the callee is refused a voice token
            // with 403; after accepting, it gets one for the call's room.
            var call = await a.StartCallAsync(bMe.id, true);
            Assert.True(call.video);
            var ringing = (await b.ListCallsAsync()).Single();
            Assert.Equal("ringing", ringing.state);
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => b.GetVoiceTokenAsync(call.room))).StatusCode);
            Assert.Equal("accepted", (await b.CallActionAsync(call.id, "accept")).state);
            Assert.Equal(call.room, (await b.GetVoiceTokenAsync(call.room)).room);

            // Inviting a third account makes the call a group. The invitee rings, and its accept
            // brings member_count to 3.
            Assert.True((await a.InviteToCallAsync(call.id, cMe.id)).group);
            Assert.Equal("ringing", (await c.ListCallsAsync()).Single().state);
            Assert.Equal(3, (await c.CallActionAsync(call.id, "accept")).member_count);
            // Once both other members end, only the caller is left, so the caller reads the call
            // as ended.
            await c.CallActionAsync(call.id, "end");
            await b.CallActionAsync(call.id, "end");
            Assert.Equal("ended", (await a.ListCallsAsync()).Single().state);
        }

        [Fact]
        public async Task InviteFromTheRoomRosterIntoACall()
        {
            var (a, aMe) = await _f.SignUpAsync("tito");
            var (b, bMe) = await _f.SignUpAsync("ursula");
            var (c, cMe) = await _f.SignUpAsync("vera");
            var room = await a.CreateRoomAsync("Roda de conversa");
            // All three ping the room, so all of them are on the live roster.
            foreach (var api in new[] { a, b, c }) await api.PingRoomPresenceAsync(room.id);
            var call = await a.StartCallAsync(bMe.id);
            await b.CallActionAsync(call.id, "accept");

            var roster = await a.FetchLiveRosterAsync();
            // The roster marks the callee who accepted as in_call and the third account as not.
            Assert.Equal(new[] { true, false }, new[] { bMe.id, cMe.id }.Select(id => roster.Single(m => m.id == id).in_call));
            string veraEmail = roster.Single(m => m.id == cMe.id).email;
            // Inviting by the roster's e-mail rings the third account. An unknown e-mail makes
            // InviteCallAsync return false and leaves 404 in Errors.Last.
            Assert.True(await a.InviteCallAsync(call, veraEmail));
            Assert.Equal("ringing", (await c.ListCallsAsync()).Single().state);
            Assert.False(await a.InviteCallAsync(call, "ninguem@teste.local"));
            Assert.Equal(404, Errors.Last.Status);
        }

        [Fact]
        public async Task CallActionsReachTheOtherSideAsEvents()
        {
            var (a, aMe) = await _f.SignUpAsync("abel");
            var (b, bMe) = await _f.SignUpAsync("berta");
            var (c, _) = await _f.SignUpAsync("caio");
            // last_id is read before any call, so only events from this test are counted for each
            // account.
            int start = (await c.GetServerEventsAsync(null)).last_id;
            var call = await a.StartCallAsync(bMe.id);
            await b.CallActionAsync(call.id, "accept");
            await a.CallActionAsync(call.id, "end");
            // A second call is started and declined at once. The caller sees answer then decline
            // from the callee, the callee sees the caller's end, and the third account sees none.
            await b.CallActionAsync((await a.StartCallAsync(bMe.id)).id, "decline");
            Assert.Equal(new[] { "dm.answer " + bMe.display_name, "dm.decline " + bMe.display_name }, await CallEventsAsync(a, start));
            Assert.Equal(new[] { "dm.end " + aMe.display_name }, await CallEventsAsync(b, start));
            Assert.Empty(await CallEventsAsync(c, start));
        }

        [Fact]
        public async Task WhoLeavesAGroupCallReadsItAsEnded()
        {
            var (a, b, c, call) = await GroupCallAsync("dora", "edu", "fabio");
            await c.CallActionAsync(call.id, "accept");
            // In a group call, a callee who ends reads the call as ended, while the caller, still
            // with the invitee, reads it as accepted.
            Assert.Equal("ended", (await b.CallActionAsync(call.id, "end")).state);
            Assert.Equal("ended", (await b.ListCallsAsync()).Single().state);
            Assert.Equal("accepted", (await a.ListCallsAsync()).Single().state);
            // The callee who left is free for a new call.
            var (_, gilMe) = await _f.SignUpAsync("gil");
            // That callee can start a new call right away, and the new call rings.
            Assert.Equal("ringing", (await b.StartCallAsync(gilMe.id)).state);
        }

        [Fact]
        public async Task AnInviteeWhoDeclinesReadsTheCallAsDeclined()
        {
            var (a, _, c, call) = await GroupCallAsync("gabi", "hugo", "iris");
            // The invitee who declines reads the call as declined; for the caller it stays
            // accepted.
            Assert.Equal("declined", (await c.CallActionAsync(call.id, "decline")).state);
            Assert.Equal("accepted", (await a.ListCallsAsync()).Single().state);
        }

        [Fact]
        public async Task UsernameLosesOneLeadingAt()
        {
            var api = _f.Server.Client();
            // One leading @ is dropped both at registration and on profile update. Passing null as
            // the display name changes only the username.
            Assert.Equal("juca_a", (await api.RegisterAsync("juca@teste.local", "@juca_a", "senha-segura")).username);
            await api.LoginAsync("juca@teste.local", "senha-segura", false);
            Assert.Equal("juca_b", (await api.UpdateProfileAsync(null, "@juca_b")).username);
        }

        /// <summary>The call events (dm.*) after the given event id, each as its kind and the actor's name.</summary>
        private static async Task<string[]> CallEventsAsync(ApiClient api, int after)
        {
            // Keeps only kinds starting with "dm." and joins each kind with its label, for example
            // "dm.end " followed by the actor's display name.
            return (await api.GetServerEventsAsync(after)).events.Where(e => e.kind.StartsWith("dm.")).Select(e => e.kind + " " + e.label).ToArray();
        }

        /// <summary>A call the first person made and the second accepted, with the third invited.</summary>
        private async Task<(ApiClient A, ApiClient B, ApiClient C, CallDto Call)> GroupCallAsync(string caller, string callee, string invitee)
        {
            // The caller rings the callee, the callee accepts, and the caller invites the third
            // account, which is left ringing for the test to act on.
            var (a, _) = await _f.SignUpAsync(caller);
            var (b, bMe) = await _f.SignUpAsync(callee);
            var (c, cMe) = await _f.SignUpAsync(invitee);
            var call = await a.StartCallAsync(bMe.id);
            await b.CallActionAsync(call.id, "accept");
            await a.InviteToCallAsync(call.id, cMe.id);
            return (a, b, c, call);
        }

        [Fact]
        public async Task PushToTalkFloorPassesInTurn()
        {
            var (a, aMe) = await _f.SignUpAsync("mara");
            var (b, bMe) = await _f.SignUpAsync("nuno");
            // The first request on a free channel is granted, and its voice room equals
            // livekit_room. The peer's request then queues at position 1.
            var first = await a.PttAcquireAsync("dm", bMe.id);
            Assert.Equal("granted", first.status);
            Assert.Equal(first.livekit_room, first.voice.room);
            var second = await b.PttAcquireAsync("dm", aMe.id);
            Assert.Equal("queued", second.status);
            Assert.Equal(1, second.queue_position);

            // The queued side sees the floor holder as an active incoming talker.
            var incoming = await b.PttIncomingAsync();
            Assert.True(incoming.active);
            Assert.Equal(aMe.id, incoming.from_id);
            await a.PttRenewAsync(first.channel_key, first.grant_id);
            // The holder renews with its grant id, and the queued side renews with null because it
            // holds no grant yet.
            await b.PttRenewAsync(second.channel_key, null);
            await a.PttReleaseAsync(first.channel_key, first.grant_id);

            // Releasing passes the floor to the queued side, which then holds it with its own new
            // grant id. The old grant can no longer be renewed.
            var status = await b.PttStatusAsync("dm", aMe.id);
            Assert.True(status.is_mine);
            Assert.False(string.IsNullOrEmpty(status.grant_id));
            await Assert.ThrowsAsync<ApiException>(() => a.PttRenewAsync(first.channel_key, first.grant_id));
            await b.PttReleaseAsync(status.channel_key, status.grant_id);
            // After the last holder releases, the other side sees no active incoming talker.
            Assert.False((await a.PttIncomingAsync()).active);
        }

        [Fact]
        public async Task AdminAnnouncesListsMovesAndUnbans()
        {
            var (admin, adminMe) = await _f.SignUpAsync("admin");
            var (user, userMe) = await _f.SignUpAsync("otavio");
            // This account must come back with is_admin set, and a normal account gets 403 when it
            // lists online users.
            Assert.True(adminMe.is_admin);
            Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => user.AdminListOnlineAsync())).StatusCode);

            // The heartbeat puts the user online, so the admin listing can find it after the move,
            // in the target room.
            await user.SendPresenceHeartbeatAsync();
            int start = (await user.GetServerEventsAsync(null)).last_id;
            await admin.AdminAnnounceAsync("Manutenção às 22h.");
            var room = await admin.CreateRoomAsync("Destino", "segredo");
            await admin.AdminMoveAsync(null, userMe.id, room.id);
            Assert.Equal(room.id, (await admin.AdminListOnlineAsync()).Single(o => o.account_id == userMe.id).room_id);
            // The user's events after start hold the announcement text and a moved event with the
            // target room's id.
            var events = (await user.GetServerEventsAsync(start)).events;
            Assert.Equal("Manutenção às 22h.", events.Single(e => e.kind == "announcement").text);
            Assert.Equal(room.id, events.Single(e => e.kind == "moved").room_id);

            await admin.AdminBanAsync(null, userMe.id);
            // The ban is found by the user's display name and records who banned it. Unbanning by
            // e-mail removes it, and the final login proves the account can sign in again.
            var ban = (await admin.AdminListBansAsync()).Single(x => x.label == userMe.display_name);
            Assert.Equal(adminMe.display_name, ban.banned_by);
            await admin.AdminUnbanAsync(ban.email);
            Assert.DoesNotContain(await admin.AdminListBansAsync(), x => x.email == ban.email);
            await _f.Server.Client().LoginAsync(ban.email, "senha-segura", false);
        }

        [Fact]
        public async Task UpdateCheckAndVerifiedDownload()
        {
            var api = _f.Server.Client();
            var version = await api.GetClientVersionAsync();
            Assert.Equal("9.0.0", version.latest_version);
            Assert.Equal("/v1/client/download/QuaroNia-9.0.0.exe", version.download_path);
            string dest = Path.Combine(_f.Data, "instalador.exe");
            int progress = -1;
            // The returned hash must be the lowercase hex SHA-256 of the fixture's installer and
            // match the advertised sha256. Progress must reach 100, and the file must hold the
            // same bytes.
            string sha = await api.DownloadUpdateAsync(version.download_path, dest, version.size, p => progress = p, CancellationToken.None);
            using (var hash = SHA256.Create())
                Assert.Equal(BitConverter.ToString(hash.ComputeHash(_f.Installer)).Replace("-", "").ToLowerInvariant(), sha);
            Assert.Equal(version.sha256, sha);
            Assert.Equal(100, progress);
            Assert.Equal(_f.Installer, File.ReadAllBytes(dest));

            // An absolute URL to another host and a size one byte off both throw
            // InvalidOperationException. An unknown path on the server gives an ApiException with
            // 404.
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadUpdateAsync("http://outro.example/v1/client/download/x.exe", dest, 0, null, CancellationToken.None));
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.DownloadUpdateAsync(version.download_path, dest, version.size + 1, null, CancellationToken.None));
            Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.DownloadUpdateAsync("/v1/client/download/outro.exe", dest, 0, null, CancellationToken.None))).StatusCode);
        }

        [Fact]
        public async Task RoomMusicSearchCommandsAndClientSource()
        {
            var (a, _) = await _f.SignUpAsync("paula");
            var room = await a.CreateRoomAsync("Música");
            await a.PingRoomPresenceAsync(room.id);
            var state = await a.GetRoomMusicAsync(room.id);
            // After the presence ping, music is configured and the member may control it; nothing
            // plays yet.
            Assert.True(state.configured && state.can_control);
            Assert.Null(state.current);

            var found = (await a.SearchMusicAsync(room.id, "brisa", "music")).Single();
            // Enqueueing into an empty player makes that track current. Enqueueing the playlist
            // then puts Aurora and Brisa in the queue.
            state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object> { ["action"] = "enqueue", ["video_id"] = found.video_id });
            Assert.Equal("Brisa", state.current.title);
            var playlist = (await a.SearchMusicAsync(room.id, "class", "playlist")).Single();
            state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object> { ["action"] = "enqueue", ["playlist_id"] = playlist.playlist_id });
            Assert.Equal(new[] { "Aurora", "Brisa" }, state.queue.Select(t => t.title));
            // Actions send the revision they last saw: pausing with the current one works, and
            // skipping with an older one is refused with 409.
            state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object> { ["action"] = "pause", ["revision"] = state.revision });
            Assert.True(state.paused);
            Assert.Equal(409, (await Assert.ThrowsAsync<ApiException>(() => a.ChangeRoomMusicAsync(room.id,
                new Dictionary<string, object> { ["action"] = "skip", ["revision"] = state.revision - 1 }))).StatusCode);

            // A watch link in the search query resolves to its video id from the v parameter.
            var link = (await a.SearchMusicAsync(room.id, "https://videos.example/watch?v=abc123", "music")).Single();
            Assert.Equal("abc123", link.video_id);
            // play_now with prefer_client_source leaves the player loading until a client uploads
            // the audio. The pending request names the current entry.
            state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object>
                { ["action"] = "play_now", ["revision"] = state.revision, ["video_id"] = link.video_id, ["prefer_client_source"] = true });
            Assert.True(state.loading);
            var request = await a.GetMusicSourceRequestAsync(room.id, CancellationToken.None);
            Assert.Equal(state.current.entry_id, request.entry_id);
            // After the upload, loading clears and no source request is pending.
            await a.UploadMusicSourceAsync(room.id, request.entry_id, new MemoryStream(new byte[] { 73, 68, 51 }), CancellationToken.None);
            Assert.False((await a.GetRoomMusicAsync(room.id)).loading);
            Assert.Null(await a.GetMusicSourceRequestAsync(room.id, CancellationToken.None));

            state = await a.ChangeRoomMusicAsync(room.id, new Dictionary<string, object>
                { ["action"] = "play_now", ["revision"] = (await a.GetRoomMusicAsync(room.id)).revision, ["video_id"] = "xyz", ["prefer_client_source"] = true });
            // Reporting that the client source failed sets playback_error, and the player moves on
            // so that Aurora becomes current.
            await a.ReportMusicSourceFailureAsync(room.id, state.current.entry_id, CancellationToken.None);
            state = await a.GetRoomMusicAsync(room.id);
            Assert.False(string.IsNullOrEmpty(state.playback_error));
            Assert.Equal("Aurora", state.current.title);
        }

        [Fact]
        public async Task PresenceEventsAndTheStreamLongPoll()
        {
            var (a, aMe) = await _f.SignUpAsync("rui");
            var (b, bMe) = await _f.SignUpAsync("sara");
            // The first wait, from 0 with no boot, returns at once with the topic "all". The next
            // one, from first.v and boot, stays pending until a message arrives, then returns with
            // "dm" and a higher v.
            var first = await b.WaitForChangesAsync(0, null);
            Assert.Equal(new[] { "all" }, first.topics);
            var wait = b.WaitForChangesAsync(first.v, first.boot);
            await a.SendMessageAsync(bMe.id, "Chegou?");
            var next = await wait;
            Assert.Contains("dm", next.topics);
            Assert.True(next.v > first.v);

            int start = (await b.GetServerEventsAsync(null)).last_id;
            // A heartbeat shows the account online to contacts, and going offline hides it. Events
            // after start record server_join then server_leave for that account.
            await a.SendPresenceHeartbeatAsync();
            Assert.True((await b.GetContactsAsync(aMe.username)).Single().online);
            await a.GoOfflineAsync();
            Assert.False((await b.GetContactsAsync(aMe.username)).Single().online);
            Assert.Equal(new[] { "server_join", "server_leave" }, (await b.GetServerEventsAsync(start)).events.Where(e => e.account_id == aMe.id).Select(e => e.kind));
        }
    }
}
