using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>Server calls of the DM composer, the call banner, the room creation dialog and the
    /// "clear chat" commands, in the forms those parts call them.</summary>
    public partial class ApiClient
    {
        /// <summary>
        /// Sends a private text message. The reply id links it to the answered message; the reply
        /// author and excerpt and the mention markdown are sent only when present.
        /// </summary>
        public Task<MessageDto> SendPrivateTextAsync(string recipientId, string text, int? replyToId,
            string replyToAuthor, string replyToExcerpt, string mentionsMarkdown)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            payload["text"] = text;
            if (replyToId.HasValue) payload["reply_to_id"] = replyToId.Value;
            if (!string.IsNullOrEmpty(replyToAuthor)) payload["reply_to_author"] = replyToAuthor;
            if (!string.IsNullOrEmpty(replyToExcerpt)) payload["reply_to_excerpt"] = replyToExcerpt;
            if (!string.IsNullOrEmpty(mentionsMarkdown)) payload["mentions"] = mentionsMarkdown;
            return SendJsonAsync<MessageDto>(HttpMethod.Post, "/v1/messages", payload);
        }

        /// <summary>
        /// Creates a room with its channel properties: topic, voice on or off, the user limit and
        /// the recording quota (0 leaves the server's limits), plus password and audio settings.
        /// </summary>
        public Task<RoomDto> CreateRoomAsync(string title, string password, string topic, bool voiceEnabled,
            int maxUsers, int recordingQuotaMb, RoomAudioDto audio)
        {
            var payload = new Dictionary<string, object>();
            payload["title"] = title;
            if (!string.IsNullOrWhiteSpace(password)) payload["password"] = password;
            if (!string.IsNullOrWhiteSpace(topic)) payload["topic"] = topic;
            payload["voice"] = voiceEnabled;
            if (maxUsers > 0) payload["max_users"] = maxUsers;
            if (recordingQuotaMb > 0) payload["recording_quota_mb"] = recordingQuotaMb;
            if (audio != null) payload["audio"] = audio.ToDictionary();
            return SendJsonAsync<RoomDto>(HttpMethod.Post, "/v1/rooms", payload);
        }

        /// <summary>
        /// Posts a call action and returns the answer as the call envelope {"call": {...}}; the
        /// server answers with the call itself, which becomes the "call" member.
        /// </summary>
        public async Task<string> PostCallAsync(string callId, string action)
        {
            var payload = new Dictionary<string, object>();
            payload["action"] = action;
            string body = await SendJsonAsync<string>(HttpMethod.Post,
                string.Format("/v1/calls/{0}/action", Uri.EscapeDataString(callId)), payload).ConfigureAwait(false);
            return "{\"call\":" + (string.IsNullOrWhiteSpace(body) ? "null" : body) + "}";
        }

        /// <summary>
        /// Ends every ringing or accepted call the account takes part in and returns how many were
        /// ended. A null account id ends all of the signed-in user's live calls.
        /// </summary>
        public async Task<int> EndCallAsync(string accountId)
        {
            var calls = await ListCallsAsync().ConfigureAwait(false);
            int ended = 0;
            if (calls == null) return 0;
            foreach (var call in calls)
            {
                if (call == null || (call.state != "ringing" && call.state != "accepted")) continue;
                if (accountId != null && call.caller_id != accountId && call.callee_id != accountId) continue;
                await CallActionAsync(call.id, "end").ConfigureAwait(false);
                ended++;
            }
            return ended;
        }

        /// <summary>Hides the whole conversation with the peer for the signed-in user only.</summary>
        public Task ClearDmAsync(string peerId)
        {
            return SendJsonAsync<string>(HttpMethod.Post,
                "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/clear", new Dictionary<string, object>());
        }

        /// <summary>Hides the room's chat so far for the signed-in user only.</summary>
        public Task ClearRoomChatAsync(string roomId)
        {
            return SendJsonAsync<string>(HttpMethod.Post,
                "/v1/room-messages/" + Uri.EscapeDataString(roomId) + "/clear", new Dictionary<string, object>());
        }
    }
}
