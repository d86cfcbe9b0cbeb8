/*
 * Wraps a JSON-over-HTTP chat API for a desktop client: accounts and sessions, rooms, direct
 * messages, voice notes, calls, room recordings, push-to-talk, attachments, client updates,
 * presence, event polling and room music. Most calls go through SendJsonAsync. It builds the URL
 * from the base address, attaches the current bearer token, serializes a dictionary payload, and
 * maps the response to a DTO or an ApiException. The access and refresh tokens are shared mutable
 * state: LoginAsync, RefreshSessionAsync and ChangePasswordAsync install them, and a 401 triggers
 * one serialized refresh through TryRefreshSessionAsync before a single retry. Several HttpClient
 * instances differ only in timeout or redirect handling, so uploads, polls and music transfers do
 * not inherit the 20-second default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>Cliente HTTP da API (token de acesso + refresh token).</summary>
    public partial class ApiClient
    {
        /// <summary>
        /// SendJsonAsync falls back to this 20-second client whenever a caller passes no other
        /// client.
        /// </summary>
        private readonly HttpClient _http;      // chamadas gerais
        /// <summary>
        /// Also used directly for voice note and recording downloads, which authenticate only
        /// through the default Authorization header that SetToken places on this client.
        /// </summary>
        private readonly HttpClient _audioHttp; // notas de voz e gravações (timeout maior)
        /// <summary>
        /// One serializer handles request payloads, response bodies and error bodies; its length
        /// limit is raised in the constructor.
        /// </summary>
        private readonly JavaScriptSerializer _json;
        /// <summary>
        /// Kept without a trailing slash; every path starts with '/' and is appended by plain
        /// concatenation.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Read fresh at the start of each request attempt; when null or empty, no Authorization
        /// header is added and IsAuthenticated is false.
        /// </summary>
        private string _token;                  // Bearer access token
        /// <summary>
        /// Null when absent; SetRefreshToken turns blank strings into null, so the refresh checks
        /// only need IsNullOrEmpty.
        /// </summary>
        private string _refreshToken;
        /// <summary>
        /// Single-slot lock so concurrent 401s perform at most one refresh at a time; callers that
        /// waited see the new token and skip their own refresh.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Raised with the server's login result only after an automatic refresh inside
        /// TryRefreshSessionAsync succeeds; direct calls to LoginAsync or RefreshSessionAsync do
        /// not raise it.
        /// </summary>
        public event Action<LoginResultDto> SessionRefreshed;
        /// <summary>
        /// Raised by SendJsonAsync on a 426 response, before the ApiException is thrown.
        /// </summary>
        public event Action UpdateRequired;
        /// <summary>
        /// Receives the removal kind, taken from the first value of the removal response header,
        /// and the server's error message extracted from the body.
        /// </summary>
        public event Action<string, string> AccountRemoved;

        // Teto de tamanho para anexos (300 MB).
        public const long MaxFileBytes = 314572800;

        /// <summary>
        /// Attachment client with no timeout, built by CreateFileHttp; SetToken never gives it a
        /// default Authorization header, so SendFileRequestAsync sets one on each request.
        /// </summary>
        private readonly HttpClient _fileHttp;
        /// <summary>
        /// 45-second client used only by WaitForChangesAsync.
        /// </summary>
        private readonly HttpClient _streamHttp;
        /// <summary>
        /// 38-second client for music search and for music commands without a playlist_id.
        /// </summary>
        private readonly HttpClient _musicHttp;
        /// <summary>
        /// 130-second client for music commands that carry a playlist_id.
        /// </summary>
        private readonly HttpClient _playlistHttp;
        /// <summary>
        /// No timeout and no redirect following; cancellation comes only from the token passed to
        /// SendMusicSourceAsync.
        /// </summary>
        private readonly HttpClient _musicSourceHttp;

        /// <summary>
        /// All HttpClient instances are built once here and live as long as this object; every
        /// client except _fileHttp gets the client-version header in the loop below, and _fileHttp
        /// gets it inside CreateFileHttp.
        /// </summary>
        public ApiClient(string baseUrl)
        {
            // ServicePointManager is process-wide, so this restricts outbound connections made
            // through the .NET Framework HTTP stack to TLS 1.2 for the whole process, not only for
            // this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            _baseUrl = (baseUrl ?? "https://api.chatservice.example").TrimEnd('/');

            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(20);

            _audioHttp = new HttpClient();
            _audioHttp.Timeout = TimeSpan.FromMinutes(5);

            _musicHttp = new HttpClient();
            _musicHttp.Timeout = TimeSpan.FromSeconds(38);
            _playlistHttp = new HttpClient();
            _playlistHttp.Timeout = TimeSpan.FromSeconds(130);
            _musicSourceHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            _musicSourceHttp.Timeout = Timeout.InfiniteTimeSpan;

            _fileHttp = CreateFileHttp();
            _streamHttp = new HttpClient();
            _streamHttp.Timeout = TimeSpan.FromSeconds(45);
            // Added without header validation; _fileHttp is left out of this list because
            // CreateFileHttp already adds the same header.
            foreach (HttpClient c in new[] { _http, _musicHttp, _playlistHttp, _musicSourceHttp, _streamHttp, _audioHttp })
                c.DefaultRequestHeaders.TryAddWithoutValidation("X-QuaroNia-Client-Version", "8.9.3");
            _json = new JavaScriptSerializer();
            // Raises the serializer's length limit to 32 MiB of characters, both when writing and
            // when reading, so large base64 audio or photo payloads and long lists fit.
            _json.MaxJsonLength = 32 * 1024 * 1024;
        }

        public string BaseUrl { get { return _baseUrl; } }

        public void SetRefreshToken(string refreshToken)
        {
            // Empty or whitespace-only input is stored as null, which makes TryRefreshSessionAsync
            // return false at once.
            _refreshToken = string.IsNullOrWhiteSpace(refreshToken) ? null : refreshToken;
        }

        /// <summary>
        /// True whenever a non-empty access token is held; expiry is not checked.
        /// </summary>
        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(_token); } }

        /// <summary>
        /// Sets the token field and the default Authorization header on four clients; null or empty
        /// clears both. _fileHttp, _streamHttp and _musicSourceHttp are not touched, so requests on
        /// them rely on the per-request header their senders add.
        /// </summary>
        public void SetToken(string token)
        {
            _token = token;
            var bearer = string.IsNullOrEmpty(token) ? null : new AuthenticationHeaderValue("Bearer", token);
            _http.DefaultRequestHeaders.Authorization = bearer;
            _musicHttp.DefaultRequestHeaders.Authorization = bearer;
            _playlistHttp.DefaultRequestHeaders.Authorization = bearer;
            _audioHttp.DefaultRequestHeaders.Authorization = bearer;
        }

        public void Logout()
        {
            // Clears both tokens locally only; telling the server is left to
            // RevokeRefreshTokenAsync.
            SetToken(null);
            SetRefreshToken(null);
        }

        // ----------------------------- helpers HTTP -----------------------------

        private string ExtractError(string body, HttpStatusCode code)
        {
            // Pulls a readable message from an error body: a string "detail" is returned as is,
            // and for a list "detail" the first element's "msg" is used. Any parse failure,
            // missing key or other shape falls through to the generic text, e.g. "Erro HTTP 502."
            // for an HTML gateway page.
            try
            {
                var d = _json.Deserialize<Dictionary<string, object>>(body);
                if (d != null && d.ContainsKey("detail"))
                {
                    object det = d["detail"];
                    if (det is string) return (string)det;
                    // Only the first entry of a list-shaped detail is used; any later messages in
                    // it are dropped.
                    if (det is object[] arr && arr.Length > 0)
                    {
                        if (arr[0] is Dictionary<string, object> first && first.ContainsKey("msg"))
                            return Convert.ToString(first["msg"]);
                    }
                }
            }
            catch { }
            return string.Format("Erro HTTP {0}.", (int)code);
        }

        /// <summary>
        /// Sends a JSON request and maps the response: 426 raises UpdateRequired and a 401 carrying
        /// X-QuaroNia-Removed raises AccountRemoved, and both then throw. Any other 401 on a
        /// non-auth path gets one session refresh and one retry. Other failures throw ApiException,
        /// a string T returns the raw body, and any other T is deserialized.
        /// </summary>
        private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object payload, HttpClient client = null)
        {
            // Auth endpoints never trigger a refresh on 401, so a failed /v1/auth/refresh cannot
            // recurse into another refresh, and a wrong password at login goes straight to the
            // exception.
            bool isAuth = path.StartsWith("/v1/auth/", StringComparison.Ordinal);
            // The loop runs at most twice: the retry branch requires attempt == 0, so a second 401
            // falls through to the exception.
            for (int attempt = 0; ; attempt++)
            {
                // Snapshot of the token used for this attempt; TryRefreshSessionAsync compares it
                // with _token to tell whether another caller has already replaced it.
                var expiredToken = _token;
                // A new request is built on each attempt because an HttpRequestMessage cannot be
                // sent twice; the payload is serialized again each time.
                using (var req = new HttpRequestMessage(method, _baseUrl + path))
                {
                    // The per-request header overrides any client default, so clients that
                    // SetToken does not update still authenticate with the current token.
                    if (!string.IsNullOrEmpty(expiredToken))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expiredToken);
                    if (payload != null)
                    {
                        string body = _json.Serialize(payload);
                        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }

                    // client defaults to _http; callers pass _audioHttp, _streamHttp, _musicHttp
                    // or _playlistHttp when a longer timeout is needed.
                    using (var resp = await (client ?? _http)
                        .SendAsync(req).ConfigureAwait(false))
                    {
                // The body is read before any status check because every branch below needs it,
                // either for ExtractError or for the result.
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A 426 runs the UpdateRequired handlers synchronously and then throws,
                        // even if no handler is attached.
                        if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
                        {
                            var handlers = UpdateRequired;
                            if (handlers != null) handlers();
                            throw new ApiException((int)resp.StatusCode, ExtractError(text, resp.StatusCode));
                        }

                        IEnumerable<string> removedValues;
                        if (resp.StatusCode == HttpStatusCode.Unauthorized
                            && resp.Headers.TryGetValues("X-QuaroNia-Removed", out removedValues))
                        {
                            string kind = "kick";
                            // Only the first header value is used; if the header exists with no
                            // values, the kind stays "kick".
                            foreach (string value in removedValues) { kind = value; break; }
                            string message = ExtractError(text, resp.StatusCode);
                            var handlers = AccountRemoved;
                            if (handlers != null) handlers(kind, message);
                            // The removal check runs before the refresh branch, so a removed
                            // account is never retried with a refreshed token.
                            throw new ApiException((int)HttpStatusCode.Unauthorized, message);
                        }

                        // Example: a call made with an expired token gets 401 on attempt 0; if the
                        // refresh succeeds, the loop continues, attempt 1 reads the new _token,
                        // and a second 401 then throws.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized
                            && attempt == 0
                            && !isAuth
                            && !string.IsNullOrEmpty(expiredToken)
                            && await TryRefreshSessionAsync(expiredToken).ConfigureAwait(false))
                            continue;

                        // Reached by any non-success status, including a 401 whose refresh failed
                        // or a 401 on the retry.
                        if (!resp.IsSuccessStatusCode)
                            throw new ApiException((int)resp.StatusCode, ExtractError(text, resp.StatusCode));

                        // A string T returns the raw body unparsed, including an empty body, so
                        // endpoints without a useful result skip deserialization.
                        if (typeof(T) == typeof(string))
                            return (T)(object)text;
                        return _json.Deserialize<T>(text);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a newer token is available, either because another caller refreshed
        /// while this one waited or because this call refreshed it. Any exception during the
        /// refresh yields false, so SendJsonAsync throws for the original 401.
        /// </summary>
        private async Task<bool> TryRefreshSessionAsync(string expiredToken)
        {
            // Returns early without taking the lock when there is no refresh token to use.
            if (string.IsNullOrEmpty(_refreshToken)) return false;
            await _refreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Double-check after the lock is taken. Example: three requests fail with token A;
                // the first refreshes to B, and the other two then see B != A and return true
                // without a second refresh.
                if (!string.IsNullOrEmpty(_token) && _token != expiredToken) return true;
                // Checked again under the lock because the refresh token may have been cleared
                // while this caller waited.
                if (string.IsNullOrEmpty(_refreshToken)) return false;
                // RefreshSessionAsync installs both new tokens before returning; its request uses
                // an auth path, so SendJsonAsync will not refresh again inside it.
                var refreshed = await RefreshSessionAsync(_refreshToken).ConfigureAwait(false);
                var handlers = SessionRefreshed;
                // Handlers run while the lock is still held; an exception from a handler is caught
                // below and turns the result into false, although the tokens have already been
                // replaced.
                if (handlers != null) handlers(refreshed);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Released in finally so an exception from the refresh cannot leave other callers
                // waiting on the lock.
                _refreshLock.Release();
            }
        }

        // ----------------------------- Auth -----------------------------

        public async Task<ProfileDto> RegisterAsync(string email, string username, string password)
        {
            // Creates the account only; no token is installed here, so a login is still needed to
            // get a session.
            var payload = new Dictionary<string, object>();
            payload["email"] = email;
            payload["username"] = username;
            payload["password"] = password;
            return await SendJsonAsync<ProfileDto>(HttpMethod.Post, "/v1/accounts", payload).ConfigureAwait(false);
        }

        public async Task<LoginResultDto> LoginAsync(string email, string password, bool remember)
        {
            var payload = new Dictionary<string, object>();
            payload["email"] = email;
            payload["password"] = password;
            payload["remember"] = remember;
            // The same fixed device label is sent on login and on refresh.
            payload["device_label"] = "Windows Desktop";
            var resp = await SendJsonAsync<LoginResultDto>(HttpMethod.Post, "/v1/auth/login", payload).ConfigureAwait(false);
            // A success response without an access token is treated as a failure with code 500,
            // and the current tokens stay untouched.
            if (resp == null || string.IsNullOrEmpty(resp.access_token))
                throw new ApiException(500, "Token de acesso ausente.");
            // Installs the access token first, then the refresh token; a missing refresh_token
            // clears any previous one.
            SetToken(resp.access_token);
            SetRefreshToken(resp.refresh_token);
            return resp;
        }

        /// <summary>
        /// Exchanges a refresh token for a new pair; TryRefreshSessionAsync calls it under the
        /// lock, and a direct call raises no SessionRefreshed event.
        /// </summary>
        public async Task<LoginResultDto> RefreshSessionAsync(string refreshToken)
        {
            var payload = new Dictionary<string, object>();
            payload["refresh_token"] = refreshToken;
            payload["device_label"] = "Windows Desktop";
            var resp = await SendJsonAsync<LoginResultDto>(HttpMethod.Post, "/v1/auth/refresh", payload).ConfigureAwait(false);
            // A response without an access token is reported with code 401, the same code as an
            // expired session.
            if (resp == null || string.IsNullOrEmpty(resp.access_token))
                throw new ApiException(401, "Sessão expirada.");
            SetToken(resp.access_token);
            // The returned refresh token replaces the old one, and a null value clears it.
            SetRefreshToken(resp.refresh_token);
            return resp;
        }

        public async Task RevokeRefreshTokenAsync(string refreshToken)
        {
            // Best-effort server-side revocation: blank input does nothing, and every error,
            // network failures included, is swallowed. Local tokens are not cleared here.
            if (string.IsNullOrWhiteSpace(refreshToken)) return;
            try
            {
                var payload = new Dictionary<string, object>();
                payload["refresh_token"] = refreshToken;
                await SendJsonAsync<string>(HttpMethod.Post, "/v1/auth/logout", payload).ConfigureAwait(false);
            }
            catch { }
        }

        public async Task<string> ForgotPasswordAsync(string email)
        {
            var payload = new Dictionary<string, object>();
            payload["email"] = email;
            var resp = await SendJsonAsync<Dictionary<string, object>>(HttpMethod.Post, "/v1/auth/forgot-password", payload).ConfigureAwait(false);
            // Falls back to a fixed confirmation text when the response is null or has no
            // "message" key.
            return resp != null && resp.ContainsKey("message") ? Convert.ToString(resp["message"]) : "Solicitacao enviada.";
        }

        public Task<ProfileDto> GetMeAsync()
        {
            // Profile of the account that owns the current token.
            return SendJsonAsync<ProfileDto>(HttpMethod.Get, "/v1/me", null);
        }

        // ----------------------------- Salas -----------------------------

        public Task<List<RoomDto>> GetRoomsAsync()
        {
            return SendJsonAsync<List<RoomDto>>(HttpMethod.Get, "/v1/rooms", null);
        }

        public Task<RoomDto> CreateRoomAsync(string title)
        {
            // Each shorter overload passes null for the options it omits and ends in the
            // three-argument form.
            return CreateRoomAsync(title, null);
        }

        public Task<RoomDto> CreateRoomAsync(string title, string password)
        {
            return CreateRoomAsync(title, password, null);
        }

        public Task<RoomDto> CreateRoomAsync(string title, string password, RoomAudioDto audio)
        {
            var payload = new Dictionary<string, object>();
            payload["title"] = title;
            // A blank password is left out of the payload instead of being sent empty.
            if (!string.IsNullOrWhiteSpace(password)) payload["password"] = password;
            if (audio != null)
            {
                // Audio settings travel as a nested object built by RoomAudioDto.ToDictionary.
                payload["audio"] = audio.ToDictionary();
            }
            return SendJsonAsync<RoomDto>(HttpMethod.Post, "/v1/rooms", payload);
        }

        public Task<RoomAudioDto> ChangeRoomAudioAsync(string roomId, RoomAudioDto audio)
        {
            // ToDictionary is called on audio directly, so audio must not be null; the room id is
            // escaped into the path.
            return SendJsonAsync<RoomAudioDto>(
                HttpMethod.Put,
                string.Format("/v1/rooms/{0}/audio", Uri.EscapeDataString(roomId)),
                audio.ToDictionary());
        }

        public Task<string> JoinRoomWithPasswordAsync(string roomId, string password)
        {
            var payload = new Dictionary<string, object>();
            // A null password is sent as an empty string instead of being omitted; the raw
            // response text is returned.
            payload["password"] = password ?? "";
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/rooms/" + Uri.EscapeDataString(roomId) + "/join", payload);
        }

        public Task<CallDto> InviteToCallAsync(string callId, string recipientId)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            return SendJsonAsync<CallDto>(
                HttpMethod.Post,
                "/v1/calls/" + Uri.EscapeDataString(callId) + "/invite",
                payload);
        }

        /// <summary>
        /// Chooses one identifier: a non-blank accountId wins and the email is ignored; otherwise
        /// the trimmed email is sent, with null becoming an empty string.
        /// </summary>
        private static Dictionary<string, object> AdminTarget(string email, string accountId)
        {
            var payload = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(accountId))
                payload["account_id"] = accountId;
            else
                payload["email"] = (email ?? "").Trim();
            return payload;
        }

        public Task<string> AdminKickAsync(string email, string accountId)
        {
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/admin/kick", AdminTarget(email, accountId));
        }

        public Task<string> AdminBanAsync(string email, string accountId)
        {
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/admin/ban", AdminTarget(email, accountId));
        }

        public Task<string> AdminUnbanAsync(string email)
        {
            var payload = new Dictionary<string, object>();
            // Unban accepts only an email, trimmed, with null sent as an empty string.
            payload["email"] = (email ?? "").Trim();
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/admin/unban", payload);
        }

        public Task<List<AdminBanDto>> AdminListBansAsync()
        {
            return SendJsonAsync<List<AdminBanDto>>(HttpMethod.Get, "/v1/admin/bans", null);
        }

        public Task<List<AdminOnlineDto>> AdminListOnlineAsync()
        {
            return SendJsonAsync<List<AdminOnlineDto>>(HttpMethod.Get, "/v1/admin/online", null);
        }

        public Task<string> AdminMoveAsync(string email, string accountId, string roomId)
        {
            var payload = AdminTarget(email, accountId);
            // The room id is added to the same dictionary AdminTarget built, next to whichever
            // identifier it chose.
            payload["room_id"] = roomId;
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/admin/move", payload);
        }

        public Task<string> AdminAnnounceAsync(string text)
        {
            var payload = new Dictionary<string, object>();
            payload["text"] = text;
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/admin/announce", payload);
        }

        // ----------------------------- Voz -----------------------------

        public Task<VoiceConnectionDto> GetVoiceTokenAsync(string roomId)
        {
            var payload = new Dictionary<string, object>();
            payload["room_id"] = roomId;
            // Requests voice connection details for the room, returned as a VoiceConnectionDto.
            return SendJsonAsync<VoiceConnectionDto>(HttpMethod.Post, "/v1/voice/token", payload);
        }

        public Task<List<ProfileDto>> GetContactsAsync(string query)
        {
            // A blank query sends no filter at all; otherwise the trimmed, escaped text goes in
            // the query parameter.
            string filter = string.IsNullOrWhiteSpace(query) ? "" : "?query=" + Uri.EscapeDataString(query.Trim());
            return SendJsonAsync<List<ProfileDto>>(HttpMethod.Get, "/v1/contacts" + filter, null);
        }

        public Task<List<MessageDto>> GetMessagesAsync(string contactId)
        {
            return SendJsonAsync<List<MessageDto>>(HttpMethod.Get, "/v1/messages/" + Uri.EscapeDataString(contactId), null);
        }

        public Task<List<MessageDto>> GetMessageUpdatesAsync(string contactId, int afterId)
        {
            // afterId goes into the after query parameter next to the escaped contact id.
            return SendJsonAsync<List<MessageDto>>(HttpMethod.Get,
                string.Format("/v1/messages/{0}/updates?after={1}", Uri.EscapeDataString(contactId), afterId), null);
        }

        public Task<MessageDto> SendMessageAsync(string recipientId, string text)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            payload["text"] = text;
            return SendJsonAsync<MessageDto>(HttpMethod.Post, "/v1/messages", payload);
        }

        public Task<List<VoiceNoteDto>> ListVoiceNotesAsync(string contactId, int afterId)
        {
            return SendJsonAsync<List<VoiceNoteDto>>(HttpMethod.Get,
                string.Format("/v1/voice-notes/{0}?after={1}", Uri.EscapeDataString(contactId), afterId), null);
        }

        public Task<VoiceNoteDto> CreateVoiceNoteAsync(string recipientId, string codec, string audioBase64)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            payload["codec"] = codec;
            payload["audio_base64"] = audioBase64;
            // Sent through _audioHttp so the base64 body gets the five-minute timeout instead of
            // 20 seconds.
            return SendJsonAsync<VoiceNoteDto>(HttpMethod.Post, "/v1/voice-notes", payload, _audioHttp);
        }

        // Baixa os bytes de uma nota de voz pelo id.
        public async Task<byte[]> DownloadVoiceNoteBytesAsync(int noteId)
        {
            // Calls the client directly instead of SendJsonAsync because the body is binary, so
            // there is no 401 refresh and no 426 or removal handling here.
            using (var resp = await _audioHttp.GetAsync(
                string.Format("{0}/v1/voice-notes/{1}/content", _baseUrl, noteId)).ConfigureAwait(false))
            {
                // Any failure gets a fixed message; the server's error body is not read.
                if (!resp.IsSuccessStatusCode)
                    throw new ApiException((int)resp.StatusCode, "Áudio indisponível.");
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        // ----------------------------- Chamadas -----------------------------

        /// Lista as chamadas do usuario logado.
        public Task<List<CallDto>> ListCallsAsync()
        {
            return SendJsonAsync<List<CallDto>>(HttpMethod.Get, "/v1/calls", null);
        }

        public Task<CallDto> StartCallAsync(string recipientId)
        {
            // Shorthand for a call without video.
            return StartCallAsync(recipientId, false);
        }

        public Task<CallDto> StartCallAsync(string recipientId, bool video)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            if (video) payload["video"] = true;   // omitido = chamada normal
            return SendJsonAsync<CallDto>(HttpMethod.Post, "/v1/calls", payload);
        }

        public Task<CallDto> CallActionAsync(string callId, string action)
        {
            var payload = new Dictionary<string, object>();
            // The action text is passed through as given; this method does not check its value.
            payload["action"] = action;
            return SendJsonAsync<CallDto>(HttpMethod.Post,
                string.Format("/v1/calls/{0}/action", Uri.EscapeDataString(callId)), payload);
        }

        // ----------------------------- Gravacao de sala -----------------------------

        /// Lista gravacoes de sala de `afterId` em diante.
        public Task<List<RoomRecordingDto>> ListRoomRecordingsAsync(string roomId, int afterId)
        {
            return SendJsonAsync<List<RoomRecordingDto>>(HttpMethod.Get,
                string.Format("/v1/room-recordings/{0}?after={1}", Uri.EscapeDataString(roomId), afterId), null);
        }

        /// Envia uma gravacao (base64) para a sala.
        public Task<RoomRecordingDto> CreateRoomRecordingAsync(string roomId, string codec, string audioBase64)
        {
            var payload = new Dictionary<string, object>();
            payload["room_id"] = roomId;
            payload["codec"] = codec;
            payload["audio_base64"] = audioBase64;
            // Uses _audioHttp for its five-minute timeout, like CreateVoiceNoteAsync.
            return SendJsonAsync<RoomRecordingDto>(HttpMethod.Post, "/v1/room-recordings", payload, _audioHttp);
        }

        /// Baixa os bytes de uma gravacao do servidor pelo id.
        public async Task<byte[]> DownloadRoomRecordingBytesAsync(int recordId)
        {
            // Same direct-download pattern as DownloadVoiceNoteBytesAsync, with a
            // recording-specific error message.
            using (var resp = await _audioHttp.GetAsync(
                string.Format("{0}/v1/room-recordings/{1}/content", _baseUrl, recordId)).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new ApiException((int)resp.StatusCode, "Gravação indisponível.");
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        public Task<ProfileDto> UpdateProfileAsync(string displayName, string username)
        {
            var payload = new Dictionary<string, object>();
            // display_name is sent whenever it is non-null, so an empty string is still sent,
            // while username is sent only when non-blank.
            if (displayName != null) payload["display_name"] = displayName;
            if (!string.IsNullOrWhiteSpace(username)) payload["username"] = username;
            // The HTTP method is built from the string "PATCH", which the server receives
            // unchanged.
            return SendJsonAsync<ProfileDto>(new HttpMethod("PATCH"), "/v1/me", payload);
        }

        public Task<ProfileDto> UploadPhotoAsync(string mime, string photoBase64)
        {
            var payload = new Dictionary<string, object>();
            payload["mime"] = mime;
            payload["photo_base64"] = photoBase64;
            // The photo travels as base64 text next to its MIME type.
            return SendJsonAsync<ProfileDto>(HttpMethod.Put, "/v1/me/photo", payload);
        }

        // Foto da conta; null quando o servidor não a entrega.
        public async Task<byte[]> DownloadPhotoBytesAsync(string accountId)
        {
            // Uses _http directly, so authentication comes from its default header and there is no
            // refresh on 401.
            using (var resp = await _http.GetAsync(
                string.Format("{0}/v1/accounts/{1}/photo", _baseUrl, Uri.EscapeDataString(accountId))).ConfigureAwait(false))
            {
                // Any non-success status returns null instead of throwing; network errors still
                // throw.
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        // ----------------------------- Senha -----------------------------
        public string LastIssuedRefreshToken { get; private set; }

        /// Altera a senha e rotaciona os refresh tokens (reautentica neste device).
        public async Task<string> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            var payload = new Dictionary<string, object>();
            payload["current_password"] = currentPassword;
            payload["new_password"] = newPassword;
            // The response is read as a loose dictionary rather than a DTO, so both tokens are
            // optional.
            var resp = await SendJsonAsync<Dictionary<string, object>>(HttpMethod.Post, "/v1/auth/change-password", payload).ConfigureAwait(false);
            // A response without an access token leaves the current access token in place.
            string token = resp != null && resp.ContainsKey("access_token") ? Convert.ToString(resp["access_token"]) : null;
            if (!string.IsNullOrEmpty(token)) SetToken(token);
            // Unlike the access token, the refresh token is always overwritten: a missing or null
            // value clears it, and LastIssuedRefreshToken records the same value.
            string refresh = resp != null && resp.ContainsKey("refresh_token") && resp["refresh_token"] != null ? Convert.ToString(resp["refresh_token"]) : null;
            SetRefreshToken(refresh); LastIssuedRefreshToken = refresh;
            // Returns the new access token, or null when the server sent none.
            return token;
        }

        // ----------------------------- Mensagens de sala -----------------------------

        /// Lista mensagens da sala de `afterId` em diante.
        public Task<List<RoomMessageDto>> ListRoomMessagesAsync(string roomId, int afterId)
        {
            return SendJsonAsync<List<RoomMessageDto>>(HttpMethod.Get,
                string.Format("/v1/room-messages/{0}?after={1}", Uri.EscapeDataString(roomId), afterId), null);
        }

        public Task<RoomMessageDto> SendRoomMessageAsync(string roomId, string text)
        {
            var payload = new Dictionary<string, object>();
            payload["room_id"] = roomId;
            payload["text"] = text;
            return SendJsonAsync<RoomMessageDto>(HttpMethod.Post, "/v1/room-messages", payload);
        }

        public Task<string> PingRoomPresenceAsync(string roomId)
        {
            // Posted with no body; the raw response text is returned.
            return SendJsonAsync<string>(HttpMethod.Post,
                string.Format("/v1/rooms/{0}/presence", Uri.EscapeDataString(roomId)), null);
        }

        public Task<string> LeaveRoomPresenceAsync()
        {
            // No room id is sent; the request carries only the authenticated session.
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/rooms/leave", null);
        }

        public Task<RoomDto> RenameRoomAsync(string roomId, string title)
        {
            var payload = new Dictionary<string, object>();
            payload["title"] = title;
            return SendJsonAsync<RoomDto>(new HttpMethod("PATCH"),
                string.Format("/v1/rooms/{0}", Uri.EscapeDataString(roomId)), payload);
        }

        // ----------------------------- Atualização -----------------------------

        public Task<ClientVersionDto> GetClientVersionAsync()
        {
            return SendJsonAsync<ClientVersionDto>(HttpMethod.Get, "/v1/client/version", null);
        }

        // Baixa o instalador para `destination` e devolve o SHA-256 (hex minúsculo) do conteúdo.
        public async Task<string> DownloadUpdateAsync(string downloadPath, string destination, long expectedSize, Action<int> progress, CancellationToken cancellationToken)
        {
            // Any path outside the /v1/client/download/ prefix is rejected before the URL is built
            // from _baseUrl.
            if (string.IsNullOrEmpty(downloadPath) || !downloadPath.StartsWith("/v1/client/download/", StringComparison.Ordinal))
                throw new InvalidOperationException("Endereço de atualização inválido.");
            // A separate client with no timeout, so the download is bounded only by the
            // cancellation token; it sets no Authorization header and is disposed once the
            // download ends.
            using (var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-QuaroNia-Client-Version", "8.9.3");
                // ResponseHeadersRead lets reading begin before the whole body is buffered, so the
                // file is written as it arrives.
                using (var resp = await http.GetAsync(_baseUrl + downloadPath,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new ApiException((int)resp.StatusCode, "Não foi possível baixar a atualização.");
                    // Falls back to expectedSize when Content-Length is missing; if both are 0 or
                    // less, no progress is reported.
                    long total = resp.Content.Headers.ContentLength ?? expectedSize;
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fs = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                    using (var sha = SHA256.Create())
                    {
                        // The 80 KiB buffer matches the FileStream buffer size passed above.
                        byte[] buf = new byte[81920];
                        long got = 0; int last = -1, n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await fs.WriteAsync(buf, 0, n, cancellationToken).ConfigureAwait(false);
                            // Hashes exactly the bytes just written, block by block, so the final
                            // digest covers the file on disk.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            // Hard ceiling of 536870912 bytes whatever size was declared; the part
                            // already written stays at destination when this throws.
                            if (got > 536870912L)
                                throw new InvalidOperationException("A atualização excede o tamanho permitido.");
                            if (total > 0 && progress != null)
                            {
                                // Example: 4,000,000 of 10,000,000 bytes gives 40; Math.Min caps
                                // the value at 100 when more bytes arrive than announced.
                                int p = (int)Math.Min(100L, (got * 100) / total);
                                // Reports only when the tens digit changes. Because -1 / 10
                                // truncates to 0, values 0-9 are never reported; for a run of 3,
                                // 7, 12, 25 the callback fires with 12 and then 25.
                                if (p / 10 != last / 10) { last = p; progress(p); }
                            }
                        }
                        // Finishes the hash; sha.Hash is only available after this call.
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // Completeness is checked only when expectedSize is positive, and the
                        // count is compared with expectedSize, not with Content-Length.
                        if (expectedSize > 0 && got != expectedSize)
                            throw new InvalidOperationException("O download da atualização ficou incompleto.");
                        // The 32-byte digest becomes 64 lowercase hex characters once
                        // BitConverter's dashes are removed.
                        return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
        }

        // ----------------------------- Presença / eventos -----------------------------

        public Task<string> SendPresenceHeartbeatAsync()
        {
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/presence/heartbeat", null);
        }

        public Task<string> GoOfflineAsync()
        {
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/presence/offline", null);
        }

        public Task<ServerEventsResultDto> GetServerEventsAsync(int? afterId)
        {
            // A null afterId leaves the parameter out entirely, while 0 is still sent as after=0.
            string path = afterId.HasValue ? "/v1/events?after=" + afterId.Value : "/v1/events";
            return SendJsonAsync<ServerEventsResultDto>(HttpMethod.Get, path, null);
        }

        public Task<string> DeleteRoomAsync(string roomId)
        {
            return SendJsonAsync<string>(HttpMethod.Delete,
                string.Format("/v1/rooms/{0}", Uri.EscapeDataString(roomId)), null);
        }

        // ----------------------------- PTT -----------------------------

        public Task<PttAcquireResultDto> PttAcquireAsync(string scope, string targetId)
        {
            var payload = new Dictionary<string, object>();
            payload["scope"] = scope;
            payload["target_id"] = targetId;
            return SendJsonAsync<PttAcquireResultDto>(HttpMethod.Post, "/v1/ptt/acquire", payload);
        }

        public async Task PttRenewAsync(string channelKey, string grantId)
        {
            var payload = new Dictionary<string, object>();
            payload["channel_key"] = channelKey;
            payload["grant_id"] = grantId;
            // The response is parsed and then discarded; only a failure matters, and it surfaces
            // as ApiException.
            await SendJsonAsync<Dictionary<string, object>>(HttpMethod.Post, "/v1/ptt/renew", payload).ConfigureAwait(false);
        }

        public async Task PttReleaseAsync(string channelKey, string grantId)
        {
            var payload = new Dictionary<string, object>();
            payload["channel_key"] = channelKey;
            // grant_id is optional on release, and an empty one is left out.
            if (!string.IsNullOrEmpty(grantId)) payload["grant_id"] = grantId;
            await SendJsonAsync<Dictionary<string, object>>(HttpMethod.Post, "/v1/ptt/release", payload).ConfigureAwait(false);
        }

        public Task<PttStatusDto> PttStatusAsync(string scope, string targetId)
        {
            // Both values are escaped; a null scope or targetId makes Uri.EscapeDataString throw
            // before any request is sent.
            string path = "/v1/ptt/status?scope=" + Uri.EscapeDataString(scope) +
                          "&target_id=" + Uri.EscapeDataString(targetId);
            return SendJsonAsync<PttStatusDto>(HttpMethod.Get, path, null);
        }

        public Task<PttIncomingDto> PttIncomingAsync()
        {
            return SendJsonAsync<PttIncomingDto>(HttpMethod.Get, "/v1/ptt/incoming", null);
        }

        // ----------------------------- Anexos 1:1 -----------------------------

        // HttpClient só para anexos: timeout ilimitado, pois transferências grandes
        // excedem os 20 s do _http.
        private static HttpClient CreateFileHttp()
        {
            // Adds the client-version header itself because the constructor loop does not include
            // this client.
            var h = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            h.DefaultRequestHeaders.TryAddWithoutValidation("X-QuaroNia-Client-Version", "8.9.3");
            return h;
        }

        public Task<MessageDto> SendMessageAsync(string recipientId, string text, int? replyToId)
        {
            var payload = new Dictionary<string, object>();
            payload["recipient_id"] = recipientId;
            payload["text"] = text;
            // Same as the two-argument SendMessageAsync, plus reply_to_id when a value is given.
            if (replyToId.HasValue) payload["reply_to_id"] = replyToId.Value;
            return SendJsonAsync<MessageDto>(HttpMethod.Post, "/v1/messages", payload);
        }

        public Task<MessageDto> EditMessageAsync(int messageId, string text)
        {
            var payload = new Dictionary<string, object>();
            payload["text"] = text;
            // The integer id is concatenated into the path as digits, so no escaping is needed.
            return SendJsonAsync<MessageDto>(new HttpMethod("PATCH"), "/v1/messages/" + messageId, payload);
        }

        public Task<string> DeleteMessageAsync(int messageId, bool forAll)
        {
            // forAll is sent as the literal query text true or false.
            return SendJsonAsync<string>(HttpMethod.Delete,
                "/v1/messages/" + messageId + "?for_all=" + (forAll ? "true" : "false"), null);
        }

        public Task<MessageDto> ForwardMessageAsync(int messageId, string recipientId)
        {
            var payload = new Dictionary<string, object>();
            payload["message_id"] = messageId;
            payload["recipient_id"] = recipientId;
            return SendJsonAsync<MessageDto>(HttpMethod.Post, "/v1/messages/forward", payload);
        }

        public Task<string> MarkReadAsync(string peerId, int lastId)
        {
            var payload = new Dictionary<string, object>();
            // lastId is sent as last_id; the peer id goes in the path.
            payload["last_id"] = lastId;
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/read", payload);
        }

        public Task<string> SendTypingAsync(string peerId)
        {
            var payload = new Dictionary<string, object>();
            // An empty dictionary is posted, so the request carries "{}" as application/json
            // instead of no body.
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/typing", payload);
        }

        public Task<string> PinMessageAsync(string peerId, int? messageId)
        {
            var payload = new Dictionary<string, object>();
            // A null messageId is still included and serialized as JSON null.
            payload["message_id"] = messageId;
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/pin", payload);
        }

        public Task<ConversationStateDto> GetConversationStateAsync(string peerId)
        {
            return SendJsonAsync<ConversationStateDto>(HttpMethod.Get, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/state", null);
        }

        // Conversas do usuário logado.
        public Task<List<ConversationDto>> GetConversationsAsync()
        {
            return SendJsonAsync<List<ConversationDto>>(HttpMethod.Get, "/v1/conversations", null);
        }

        // Busca mensagens por texto dentro da conversa com `peerId`.
        public Task<List<MessageDto>> SearchMessagesAsync(string peerId, string query)
        {
            // The query is not trimmed, and a null query makes Uri.EscapeDataString throw.
            return SendJsonAsync<List<MessageDto>>(HttpMethod.Get,
                "/v1/messages/" + Uri.EscapeDataString(peerId) + "/search?q=" + Uri.EscapeDataString(query), null);
        }

        // Faz a chamada HTTP com re-auth automático (mesmo padrão do SendJsonAsync) e devolve a
        // resposta crua — usada pelos fluxos de binário (anexos) onde o corpo não é JSON.
        private async Task<HttpResponseMessage> SendFileRequestAsync(Func<HttpRequestMessage> build, HttpCompletionOption mode)
        {
            // This follows the same refresh-once pattern as SendJsonAsync but without the 426 and
            // X-QuaroNia-Removed handling. On success the caller owns and must dispose the
            // response.
            for (int attempt = 0; ; attempt++)
            {
                // Token snapshot that TryRefreshSessionAsync compares with _token, as in
                // SendJsonAsync.
                string expired = _token;
                // build runs once per attempt, so a retry gets a new request and, for uploads, a
                // newly opened file stream, since the first stream has already been read.
                var req = build();
                if (!string.IsNullOrEmpty(expired))
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", expired);
                HttpResponseMessage resp;
                // A send that fails before the body is streamed leaves the request, and an
                // upload's file stream, open unless they are disposed here.
                try { resp = await _fileHttp.SendAsync(req, mode).ConfigureAwait(false); }
                catch { req.Dispose(); throw; }
                // Both callers use /v1/files paths, so unlike SendJsonAsync there is no auth-path
                // exclusion before the refresh.
                if (resp.StatusCode == HttpStatusCode.Unauthorized
                    && attempt == 0 && !string.IsNullOrEmpty(expired)
                    && await TryRefreshSessionAsync(expired).ConfigureAwait(false))
                { resp.Dispose(); continue; }
                if (!resp.IsSuccessStatusCode)
                {
                    string body = "";
                    // Reading the error body is best-effort; if it fails, ExtractError falls back
                    // to the generic HTTP message.
                    try { body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
                    int code = (int)resp.StatusCode;
                    resp.Dispose();
                    throw new ApiException(code, ExtractError(body, (HttpStatusCode)code));
                }
                return resp;
            }
        }

        // Conteúdo enviado em streaming, com progresso (0–100) notificado a cada bloco.
        private sealed class ProgressStreamContent : HttpContent
        {
            private readonly Stream _src;
            private readonly long _len;
            private readonly Action<int> _progress;
            /// <summary>
            /// len is reported as the content length and drives the percentage; progress may be
            /// null.
            /// </summary>
            public ProgressStreamContent(Stream src, long len, Action<int> progress) { _src = src; _len = len; _progress = progress; }
            /// <summary>Disposing the content closes the file stream even when it was never sent.</summary>
            protected override void Dispose(bool disposing) { if (disposing) _src.Dispose(); base.Dispose(disposing); }
            /// <summary>
            /// Copies in 256 KiB blocks and reports a new whole percentage only when it changes;
            /// with len 0 every block reports 100.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                byte[] buf = new byte[262144];
                long sent = 0; int last = -1, n;
                // The using closes the source after the first send, which is why a retried upload
                // needs the new stream that build opens.
                using (var src = _src)
                {
                    while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await stream.WriteAsync(buf, 0, n).ConfigureAwait(false);
                        sent += n;
                        // Example: 5 MiB sent of a 20 MiB file gives 25, because the integer
                        // division rounds down.
                        int p = _len > 0 ? (int)((sent * 100) / _len) : 100;
                        if (p != last && _progress != null) { last = p; _progress(p); }
                    }
                }
            }
            /// <summary>
            /// Always reports a known length, so HttpClient sends a Content-Length header instead
            /// of using chunked encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length) { length = _len; return true; }
        }

        public async Task<MessageDto> UploadFileAsync(string recipientId, string path, int? replyToId, Action<int> progress)
        {
            // FileInfo.Length throws if the file does not exist, before any request is made.
            var fi = new FileInfo(path);
            // Files larger than MaxFileBytes are rejected locally with code 413 before any network
            // traffic; a file of exactly MaxFileBytes passes.
            if (fi.Length > MaxFileBytes) throw new ApiException(413, "O arquivo deve ter até 300 MB.");
            // Recipient, file name and optional reply id travel in the query string, while the
            // body is the raw file bytes.
            string url = string.Format("{0}/v1/files?recipient_id={1}&name={2}{3}",
                _baseUrl, Uri.EscapeDataString(recipientId), Uri.EscapeDataString(fi.Name),
                replyToId.HasValue ? "&reply_to_id=" + replyToId.Value : "");
            // The builder opens the file itself, so each attempt streams it from the start.
            using (var resp = await SendFileRequestAsync(() => {
                var req = new HttpRequestMessage(HttpMethod.Post, url);
                var fs = File.OpenRead(path);
                var content = new ProgressStreamContent(fs, fi.Length, progress);
                // The content type comes from the extension through MimeOf; unknown extensions
                // become application/octet-stream.
                content.Headers.ContentType = new MediaTypeHeaderValue(MimeOf(fi.Extension));
                content.Headers.ContentLength = fi.Length;
                req.Content = content;
                return req;
            }, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false))
            {
                // ResponseContentRead was requested, so the JSON body is already buffered when it
                // is read here.
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return _json.Deserialize<MessageDto>(text);
            }
        }

        // Baixa o anexo de uma mensagem para `destPath` (streaming, com progresso opcional).
        public async Task DownloadFileAsync(string fileId, string destPath, Action<int> progress)
        {
            // ResponseHeadersRead lets large files stream straight to disk instead of being held
            // in memory.
            using (var resp = await SendFileRequestAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/files/" + Uri.EscapeDataString(fileId)),
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                // 0 when the server sends no Content-Length, which turns progress reporting off.
                long len = resp.Content.Headers.ContentLength ?? 0L;
                // Data goes to a side file that is renamed only after the whole body arrives, so
                // an interrupted transfer leaves destPath untouched.
                string partial = destPath + ".baixando";
                using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = File.Create(partial))
                {
                    byte[] buf = new byte[262144];
                    long got = 0; int last = -1, n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buf, 0, n).ConfigureAwait(false);
                        got += n;
                        if (len > 0 && progress != null)
                        {
                            // Example: 3 MB received of 12 MB gives 25; the callback fires only
                            // when the whole percentage changes.
                            int p = (int)((got * 100) / len);
                            if (p != last) { last = p; progress(p); }
                        }
                    }
                }
                // File.Move fails when the target exists, so an existing file at destPath is
                // deleted first and then replaced.
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(partial, destPath);
            }
        }

        private static string MimeOf(string ext)
        {
            // The extension includes its dot and is matched case-insensitively; null or anything
            // unlisted maps to application/octet-stream.
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".pdf": return "application/pdf";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".txt": return "text/plain";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".mp3": return "audio/mpeg";
                case ".mp4": return "video/mp4";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }

        // ----------------------------- Caixa de entrada -----------------------------

        public Task<InboxDto> GetInboxAsync(int afterMessage, int afterNote)
        {
            // Two separate cursors, one for messages and one for voice notes, formatted with the
            // invariant culture so the query holds plain digits.
            string path = "/v1/inbox?after_message=" + afterMessage.ToString(CultureInfo.InvariantCulture) +
                          "&after_note=" + afterNote.ToString(CultureInfo.InvariantCulture);
            return SendJsonAsync<InboxDto>(HttpMethod.Get, path, null);
        }

        public Task<StreamResultDto> WaitForChangesAsync(long after, string boot)
        {
            string path = "/v1/stream?after=" + after.ToString(CultureInfo.InvariantCulture);
            // An empty or null boot value is left out of the query.
            if (!string.IsNullOrEmpty(boot))
                path = path + "&boot=" + Uri.EscapeDataString(boot);
            // Sent through _streamHttp with its 45-second timeout instead of the 20-second
            // default.
            return SendJsonAsync<StreamResultDto>(HttpMethod.Get, path, null, _streamHttp);
        }

        // ----------------------------- Música -----------------------------

        private static string RoomMusicPath(string roomId)
        {
            // Shared prefix for the room music endpoints; the room id is escaped here once.
            return "/v1/rooms/" + Uri.EscapeDataString(roomId) + "/music";
        }

        internal Task<RoomMusicDto> GetRoomMusicAsync(string roomId)
        {
            return SendJsonAsync<RoomMusicDto>(HttpMethod.Get, RoomMusicPath(roomId), null);
        }

        internal Task<List<MusicTrackDto>> SearchMusicAsync(string roomId, string query, string mode)
        {
            string path = RoomMusicPath(roomId) + "/search?q=" +
                Uri.EscapeDataString(query) + "&mode=" + Uri.EscapeDataString(mode);
            // Search uses the 38-second music client; query and mode must not be null, since both
            // are escaped.
            return SendJsonAsync<List<MusicTrackDto>>(HttpMethod.Get, path, null, _musicHttp);
        }

        internal Task<RoomMusicDto> ChangeRoomMusicAsync(string roomId, Dictionary<string, object> command)
        {
            // A command containing playlist_id goes through the 130-second client, and any other
            // command through the 38-second one.
            HttpClient client = command.ContainsKey("playlist_id") ? _playlistHttp : _musicHttp;
            return SendJsonAsync<RoomMusicDto>(HttpMethod.Post, RoomMusicPath(roomId), command, client);
        }

        internal async Task<MusicSourceRequestDto> GetMusicSourceRequestAsync(string roomId, CancellationToken cancellationToken)
        {
            // Goes through SendMusicSourceAsync, which has no token refresh, update handling or
            // removal handling.
            string text = await SendMusicSourceAsync(HttpMethod.Get, RoomMusicPath(roomId) +
                "/source", null, cancellationToken).ConfigureAwait(false);
            // An empty body yields null instead of being deserialized.
            return string.IsNullOrEmpty(text) ? null : _json.Deserialize<MusicSourceRequestDto>(text);
        }

        internal Task UploadMusicSourceAsync(string roomId, string entryId, Stream audio, CancellationToken cancellationToken)
        {
            // The caller's stream is wrapped as is; disposing the request in SendMusicSourceAsync
            // also disposes this content and, with it, the stream.
            var content = new StreamContent(audio);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            string path = RoomMusicPath(roomId) + "/source/" + Uri.EscapeDataString(entryId);
            return SendMusicSourceAsync(HttpMethod.Put, path, content, cancellationToken);
        }

        internal Task ReportMusicSourceFailureAsync(string roomId, string entryId, CancellationToken cancellationToken)
        {
            // Posts with no body to the entry's /failed sub-path.
            string path = RoomMusicPath(roomId) + "/source/" + Uri.EscapeDataString(entryId) + "/failed";
            return SendMusicSourceAsync(HttpMethod.Post, path, null, cancellationToken);
        }

        /// <summary>
        /// Sends once with the current token as a per-request header and no retry; any non-success
        /// throws ApiException with ExtractError's message, and success returns the raw body text.
        /// </summary>
        private async Task<string> SendMusicSourceAsync(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, _baseUrl + path))
            {
                request.Content = content;
                string token = _token;
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Redirects are not followed, so a 3xx response reaches the status check below and
                // throws.
                using (HttpResponseMessage response = await _musicSourceHttp
                    .SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new ApiException((int)response.StatusCode, ExtractError(text, response.StatusCode));
                    return text;
                }
            }
        }
    }
}
