using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// Answers the sign-in code that still speaks the form-style requests ("/api/login",
    /// "/api/sendRecoveryEmail", "/api/getRooms" with a small JSON body and a
    /// {"success": ..., "reason": ...} reply) by making the matching <see cref="ApiClient"/>
    /// calls to the server. Replies are built as JSON responses in that shape.
    /// </summary>
    internal sealed class ApiHttpAdapter
    {
        private readonly ApiClient _api;
        private readonly Func<bool> _remember;
        private readonly Action<string> _refreshTokenIssued;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };

        /// <param name="api">The server client.</param>
        /// <param name="remember">Whether a sign-in asks for a long-lived session.</param>
        /// <param name="refreshTokenIssued">Receives the refresh token of each new session.</param>
        public ApiHttpAdapter(ApiClient api, Func<bool> remember, Action<string> refreshTokenIssued)
        {
            _api = api;
            _remember = remember;
            _refreshTokenIssued = refreshTokenIssued;
        }

        public Task<HttpResponseMessage> GetAsync(string url)
        {
            return SendAsync("GET", url, null);
        }

        public async Task<HttpResponseMessage> PostAsync(string url, HttpContent content)
        {
            string body = content == null ? null : await content.ReadAsStringAsync();
            return await SendAsync("POST", url, body);
        }

        private async Task<HttpResponseMessage> SendAsync(string method, string url, string body)
        {
            string path = PathOf(url);
            var args = string.IsNullOrWhiteSpace(body)
                ? new Dictionary<string, object>()
                : _json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            object reply;
            HttpStatusCode status = HttpStatusCode.OK;
            try
            {
                if (method == "POST" && path == "/api/login") reply = await LoginAsync(args);
                else if (method == "POST" && path == "/api/sendRecoveryEmail") reply = await RecoverAsync(args);
                else if (method == "GET" && path == "/api/getRooms")
                    reply = new GetRoomsResponseDto { success = true, rooms = await _api.GetRoomsAsync() ?? new List<RoomDto>() };
                else
                {
                    status = HttpStatusCode.NotFound;
                    reply = new GetRoomsResponseDto { success = false, reason = "Operação desconhecida: " + method + " " + path };
                }
            }
            catch (ApiException ex)
            {
                status = (HttpStatusCode)ex.StatusCode;
                reply = new LoginResponseDto { success = false, reason = ex.Message };
            }
            return new HttpResponseMessage(status)
            {
                Content = new StringContent(_json.Serialize(reply), Encoding.UTF8, "application/json")
            };
        }

        /// <summary>The path of a request address, whatever server address comes before it.</summary>
        private static string PathOf(string url)
        {
            int at = (url ?? "").IndexOf("/api/", StringComparison.Ordinal);
            string path = at >= 0 ? url.Substring(at) : (url ?? "");
            int query = path.IndexOf('?');
            return query >= 0 ? path.Substring(0, query) : path;
        }

        private static string Arg(Dictionary<string, object> args, string key)
        {
            object v;
            return args.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        /// <summary>
        /// A "sessionToken" resumes that session (it is the refresh token); otherwise the e-mail
        /// and password sign in. The reply carries the account and the new session token.
        /// </summary>
        private async Task<LoginResponseDto> LoginAsync(Dictionary<string, object> args)
        {
            string sessionToken = Arg(args, "sessionToken");
            string email = Arg(args, "email");
            LoginResultDto session = !string.IsNullOrEmpty(sessionToken)
                ? await _api.RefreshSessionAsync(sessionToken)
                : await _api.LoginAsync(email ?? "", Arg(args, "password") ?? "", _remember());
            if (_refreshTokenIssued != null) _refreshTokenIssued(session.refresh_token);
            ProfileDto me = await _api.GetMeAsync();
            var account = new LoginAccountDto
            {
                id = me.id,
                username = me.username,
                display_name = me.display_name,
                has_photo = me.has_photo,
                online = me.online,
                is_admin = me.is_admin,
                email = email,
                role = me.is_admin ? "admin" : "user"
            };
            return new LoginResponseDto { success = true, account = account, sessionToken = session.refresh_token };
        }

        private async Task<RecoverResultDto> RecoverAsync(Dictionary<string, object> args)
        {
            string message = await _api.ForgotPasswordAsync(Arg(args, "email") ?? "");
            return new RecoverResultDto { success = true, status = message };
        }
    }

    /// <summary>Builds the small JSON bodies of the form-style requests.</summary>
    internal static class MinJson
    {
        /// <summary>A JSON object: keys and values added in order.</summary>
        internal sealed class Obj : Dictionary<string, object> { }

        /// <summary>The object as a UTF-8 JSON request body.</summary>
        internal static HttpContent Http(Obj body)
        {
            return new StringContent(new JavaScriptSerializer().Serialize(body ?? new Obj()), Encoding.UTF8, "application/json");
        }
    }

    /// <summary>The signed-in account with the e-mail used and its role.</summary>
    public class LoginAccountDto : ProfileDto
    {
        public string email { get; set; }
        public string role { get; set; }
    }

    /// <summary>Reply of "/api/login".</summary>
    public class LoginResponseDto
    {
        public bool success { get; set; }
        public string reason { get; set; }
        public string sessionToken { get; set; }
        public LoginAccountDto account { get; set; }
    }

    /// <summary>Reply of "/api/sendRecoveryEmail".</summary>
    public class RecoverResultDto
    {
        public bool success { get; set; }
        public string reason { get; set; }
        public string status { get; set; }
        public string resetLink { get; set; }
    }

    /// <summary>Reply of "/api/getRooms".</summary>
    public class GetRoomsResponseDto
    {
        public bool success { get; set; }
        public string reason { get; set; }
        public List<RoomDto> rooms { get; set; }
    }
}
