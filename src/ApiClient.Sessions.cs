using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>The voice call this account is in, as the call and DM shortcuts see it.</summary>
    public class VoiceSessionDto
    {
        /// <summary>True while a call involving this account is ringing or accepted.</summary>
        public bool active { get; set; }
        /// <summary>The other party of the call (the caller when this account is called).</summary>
        public string peer_user_id { get; set; }
        /// <summary>The call id, used to stop the session.</summary>
        public string sessionId { get; set; }
    }

    /// <summary>A live private PTT transmission offered to this account.</summary>
    public class PttOfferDto
    {
        public string grant_id { get; set; }
        public string channel_key { get; set; }
        public string requester_user_id { get; set; }
        public string requester_name { get; set; }
    }

    public partial class ApiClient
    {
        /// <summary>The account this client is calling through the native call flow, if any.</summary>
        public string PendingNativeCallTargetUserId { get; set; }

        /// <summary>Runs a call and turns an ApiException into a failed result.</summary>
        private static async Task<DmResult<T>> AsResultAsync<T>(Func<Task<T>> call)
        {
            try
            {
                return new DmResult<T> { Ok = true, Data = await call().ConfigureAwait(false) };
            }
            catch (ApiException ex)
            {
                var failed = new DmResult<T>();
                DmResult.Fill(failed, ex);
                return failed;
            }
        }

        /// <summary>Marks this account online on the server (the presence heartbeat).</summary>
        public Task<DmResult<string>> GoOnlineAsync()
        {
            return AsResultAsync(() => SendPresenceHeartbeatAsync());
        }

        /// <summary>
        /// Leaves the given room on the server. The server keeps one current room per account, so
        /// leaving does not need the id; it is taken for the callers that name the room.
        /// </summary>
        public Task<string> LeaveRoomAsync(string roomId)
        {
            return LeaveRoomPresenceAsync();
        }

        /// <summary>Stops this account's room presence on the server.</summary>
        public Task<string> StopRoomPresenceAsync()
        {
            return LeaveRoomPresenceAsync();
        }

        /// <summary>The ringing or accepted call this account is in, from the calls list.</summary>
        public Task<DmResult<VoiceSessionDto>> GetVoiceSessionAsync()
        {
            return AsResultAsync(async () =>
            {
                var me = await GetMeAsync().ConfigureAwait(false);
                var calls = await ListCallsAsync().ConfigureAwait(false);
                var session = new VoiceSessionDto();
                if (me == null || calls == null) return session;
                foreach (var call in calls)
                {
                    if (call == null || (call.state != "ringing" && call.state != "accepted")) continue;
                    session.active = true;
                    session.sessionId = call.id;
                    session.peer_user_id = call.caller_id == me.id ? call.callee_id : call.caller_id;
                    break;
                }
                return session;
            });
        }

        /// <summary>Ends (or, while it rings, cancels) the call with the given id.</summary>
        public Task<DmResult<CallDto>> StopVoiceSessionAsync(string sessionId)
        {
            return AsResultAsync(() => CallActionAsync(sessionId, "end"));
        }

        /// <summary>
        /// Sends a call event to a peer: "dm.end", "dm.decline", "dm.accept" or "dm.answer" act on
        /// the ringing or accepted call with that peer. Returns false when there is no such call or
        /// the server refuses.
        /// </summary>
        public async Task<bool> SendDmEventAsync(string targetUserId, string roomId, string kind)
        {
            string action;
            switch (kind)
            {
                case "dm.end": action = "end"; break;
                case "dm.decline": action = "decline"; break;
                case "dm.accept":
                case "dm.answer": action = "accept"; break;
                default: throw new ArgumentException("Evento de chamada desconhecido: " + kind, "kind");
            }
            try
            {
                var calls = await ListCallsAsync().ConfigureAwait(false);
                if (calls == null) return false;
                foreach (var call in calls)
                {
                    if (call == null || (call.state != "ringing" && call.state != "accepted")) continue;
                    if (call.caller_id != targetUserId && call.callee_id != targetUserId) continue;
                    if (!string.IsNullOrEmpty(roomId) && call.room != roomId) continue;
                    await CallActionAsync(call.id, action).ConfigureAwait(false);
                    return true;
                }
                return false;
            }
            catch (ApiException)
            {
                return false;
            }
        }

        /// <summary>The live private PTT transmissions now offered to this account.</summary>
        public Task<DmResult<List<PttOfferDto>>> PttIncomingOffersAsync()
        {
            return AsResultAsync(async () =>
            {
                var offers = new List<PttOfferDto>();
                var inc = await PttIncomingAsync().ConfigureAwait(false);
                if (inc != null && inc.active)
                {
                    offers.Add(new PttOfferDto
                    {
                        grant_id = string.IsNullOrEmpty(inc.grant_id) ? inc.channel_key : inc.grant_id,
                        channel_key = inc.channel_key,
                        requester_user_id = inc.from_id,
                        requester_name = inc.from_name,
                    });
                }
                return offers;
            });
        }

        /// <summary>Gives up the floor or the queue place on a channel, whatever grant is held.</summary>
        public Task PttReleaseAsync(string channelKey)
        {
            return PttReleaseAsync(channelKey, null);
        }

        /// <summary>Renews the grant or the queue place held on a channel.</summary>
        public Task PttRenewAsync(string channelKey)
        {
            return PttRenewAsync(channelKey, null);
        }
    }

    /// <summary>Reads claims from the voice access token (a JWT) without checking its signature.</summary>
    public static class VoiceTokenClaims
    {
        /// <summary>The "sub" claim (the identity the token was issued for), or null.</summary>
        public static string Subject(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string[] parts = token.Split('.');
            if (parts.Length < 2) return null;
            try
            {
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                var claims = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object sub;
                return claims != null && claims.TryGetValue("sub", out sub) && sub != null ? Convert.ToString(sub) : null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
