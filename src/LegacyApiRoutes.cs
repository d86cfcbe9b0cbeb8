using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>
    /// The server routes some parts call in the older "/api/..." form, with a JSON text body and a
    /// JSON text answer. Each route is answered by the matching ApiClient call, and the answer is
    /// given back in the shape those parts read. An unknown route throws ApiException 404.
    /// </summary>
    public sealed class LegacyApiRoutes
    {
        private readonly ApiClient _api;

        public LegacyApiRoutes(ApiClient api)
        {
            if (api == null) throw new ArgumentNullException("api");
            _api = api;
        }

        /// <summary>GET of an older route. "/api/me" gives the signed-in profile.</summary>
        public async Task<string> GetAsync(string path)
        {
            if (path == "/api/me")
                return Json.Serialize(await _api.GetMeAsync());
            throw new ApiException(404, "Rota desconhecida: " + path);
        }

        /// <summary>
        /// POST of an older route. "/api/calls/private/start" ({callee_id, video}) starts a call and
        /// answers {"call": ...}; "/api/admin/kick" ({email, account_id}) disconnects the account
        /// and answers {"ok", "name"}, where ok is false when the account was not online.
        /// </summary>
        public async Task<string> PostAsync(string path, string jsonBody)
        {
            var body = Json.Deserialize<Dictionary<string, object>>(jsonBody) ?? new Dictionary<string, object>();
            if (path == "/api/calls/private/start")
            {
                string callee = Field(body, "callee_id");
                bool video = body.ContainsKey("video") && body["video"] is bool && (bool)body["video"];
                CallDto call = await _api.StartCallAsync(callee, video);
                return Json.Serialize(new CallResponseDto { call = call });
            }
            if (path == "/api/admin/kick")
            {
                string email = Field(body, "email");
                string accountId = Field(body, "account_id");
                AdminOnlineDto target = null;
                var online = await _api.AdminListOnlineAsync();
                if (online != null)
                    foreach (var o in online)
                        if ((accountId != null && o.account_id == accountId)
                            || (accountId == null && email != null && string.Equals(o.email, email, StringComparison.OrdinalIgnoreCase)))
                        { target = o; break; }
                if (target == null)
                    return Json.Serialize(new AdminActionResultDto { ok = false, name = email });
                await _api.AdminKickAsync(target.email, target.account_id);
                return Json.Serialize(new AdminActionResultDto { ok = true, name = string.IsNullOrEmpty(target.label) ? target.email : target.label });
            }
            throw new ApiException(404, "Rota desconhecida: " + path);
        }

        private static string Field(Dictionary<string, object> body, string key)
        {
            object v;
            return body.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }
    }

    /// <summary>A call answer in the envelope form: {"call": {...}}.</summary>
    public class CallResponseDto
    {
        public CallDto call { get; set; }
    }

    /// <summary>The answer of an admin action: whether it was done and the account's name.</summary>
    public class AdminActionResultDto
    {
        public bool ok { get; set; }
        public string name { get; set; }
    }
}
