using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>
    /// The admin tools and call invitations in the form the admin panel calls them: each call
    /// reports its outcome (a bool or an ApiResult) instead of throwing, and records it in
    /// <see cref="Errors"/> so the panel can tell a refusal from a lost connection.
    /// </summary>
    public partial class ApiClient
    {
        private static async Task<ApiResult> ReportAsync(Func<Task> call)
        {
            try
            {
                await call().ConfigureAwait(false);
                return Errors.Record(ApiResult.Success());
            }
            catch (Exception ex) when (ex is ApiException || ex is HttpRequestException || ex is TaskCanceledException || ex is TimeoutException)
            {
                return Errors.Record(ApiResult.FromException(ex));
            }
        }

        /// <summary>Bans by account id when given, otherwise by e-mail; false when the server refused or did not answer.</summary>
        public async Task<bool> BanAsync(string email, string accountId = null)
        {
            return (await ReportAsync(() => AdminBanAsync(email, accountId)).ConfigureAwait(false)).Ok;
        }

        public async Task<bool> MoveUserAsync(string accountId, string email, string roomId)
        {
            return (await ReportAsync(() => AdminMoveAsync(email, accountId, roomId)).ConfigureAwait(false)).Ok;
        }

        /// <summary>The announcement to everyone connected.</summary>
        public async Task<bool> BroadcastAsync(string text)
        {
            return (await ReportAsync(() => AdminAnnounceAsync(text)).ConfigureAwait(false)).Ok;
        }

        public Task<ApiResult> KickAsync(string email)
        {
            return ReportAsync(() => AdminKickAsync(email, null));
        }

        /// <summary>NotFound when the e-mail was not banned.</summary>
        public Task<ApiResult> UnbanAsync(string email)
        {
            return ReportAsync(() => AdminUnbanAsync(email));
        }

        /// <summary>The banned e-mails, or null with the failure recorded.</summary>
        public async Task<List<AdminBanDto>> FetchBansAsync()
        {
            List<AdminBanDto> bans = null;
            var r = await ReportAsync(async () => { bans = await AdminListBansAsync().ConfigureAwait(false); }).ConfigureAwait(false);
            return r.Ok ? (bans ?? new List<AdminBanDto>()) : null;
        }

        /// <summary>
        /// The people connected now, as admin entries, and how many of them are online; users is
        /// null when the list could not be loaded.
        /// </summary>
        public async Task<(List<AdminOnlineEntry> users, int online)> FetchOnlineAsync()
        {
            List<AdminOnlineDto> list = null;
            var r = await ReportAsync(async () => { list = await AdminListOnlineAsync().ConfigureAwait(false); }).ConfigureAwait(false);
            if (!r.Ok) return (null, 0);
            var users = new List<AdminOnlineEntry>();
            int online = 0;
            foreach (var p in list ?? new List<AdminOnlineDto>())
            {
                if (p == null) continue;
                // Everyone the server lists here is connected; where they are goes in the reason.
                users.Add(new AdminOnlineEntry
                {
                    AccountId = p.account_id,
                    Username = p.label,
                    Email = p.email,
                    IsOnline = true,
                    RoomId = p.room_id,
                    ActionReason = string.IsNullOrEmpty(p.room_title) ? "fora das salas" : "na sala " + p.room_title,
                });
                online++;
            }
            return (users, online);
        }

        /// <summary>The people in the voice room the signed-in account is in, or null with the failure recorded.</summary>
        public async Task<List<LiveRosterMemberDto>> FetchLiveRosterAsync()
        {
            List<LiveRosterMemberDto> roster = null;
            var r = await ReportAsync(async () =>
            {
                roster = await SendJsonAsync<List<LiveRosterMemberDto>>(HttpMethod.Get, "/v1/live/roster", null).ConfigureAwait(false);
            }).ConfigureAwait(false);
            return r.Ok ? (roster ?? new List<LiveRosterMemberDto>()) : null;
        }

        /// <summary>
        /// Invites the person with this e-mail, found in the current room's roster, into the call.
        /// False when the person is no longer in the room (recorded as NotFound) or the server refused.
        /// </summary>
        public async Task<bool> InviteCallAsync(CallDto call, string email)
        {
            if (call == null || string.IsNullOrEmpty(call.id)) return false;
            var r = await ReportAsync(async () =>
            {
                var roster = await SendJsonAsync<List<LiveRosterMemberDto>>(HttpMethod.Get, "/v1/live/roster", null).ConfigureAwait(false);
                string recipientId = null;
                foreach (var m in roster ?? new List<LiveRosterMemberDto>())
                    if (m != null && string.Equals(m.email, email, StringComparison.OrdinalIgnoreCase)) { recipientId = m.id; break; }
                if (recipientId == null) throw new ApiException(404, "Essa pessoa não está mais na sala.");
                await InviteToCallAsync(call.id, recipientId).ConfigureAwait(false);
            }).ConfigureAwait(false);
            return r.Ok;
        }
    }
}
