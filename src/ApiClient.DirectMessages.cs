using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>The outcome of a server call that reports failure as a value instead of an
    /// exception: Ok, the HTTP status, the server's error code and message.</summary>
    public class DmResult
    {
        public bool Ok { get; set; }
        /// <summary>HTTP status of the answer (0 when no answer came).</summary>
        public int Status { get; set; }
        /// <summary>Machine-readable code: the server's code, "http" for a failure without one,
        /// "network" when the server was not reached, "invalid" for a body that failed the check.</summary>
        public string CodeError { get; set; }
        /// <summary>The server's message in Portuguese, when it sent one.</summary>
        public string Error { get; set; }

        internal static void Fill(DmResult r, Exception ex)
        {
            r.Ok = false;
            ApiException api = ex as ApiException;
            if (api != null)
            {
                r.Status = api.StatusCode;
                r.CodeError = api.Code ?? "http";
                r.Error = api.Message;
            }
            else if (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                r.CodeError = "network";
                r.Error = "Falha de conexão com o QuaroNia.";
            }
            else System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }

    /// <summary>A <see cref="DmResult"/> carrying the answer's data when Ok.</summary>
    public class DmResult<T> : DmResult
    {
        public T Data { get; set; }
    }

    /// <summary>The contacts board: every contact with the last message exchanged and the count
    /// of unread messages.</summary>
    public class BoardPageDto
    {
        public List<ProfileDto> profiles { get; set; }
    }

    public partial class ApiClient
    {
        private readonly object _dmCacheGate = new object();
        private readonly Dictionary<string, ProfileDto> _profileCache = new Dictionary<string, ProfileDto>();
        private readonly HashSet<string> _visibleIds = new HashSet<string>();
        private readonly Dictionary<int, int> _failedDownloads = new Dictionary<int, int>();

        /// <summary>
        /// HTTP status of the last file download whose answer could not be used: 200 when the
        /// server answered but the received body failed the size check, the error status when the
        /// server refused; 0 after a download that was received whole.
        /// </summary>
        public int Status { get; private set; }

        /// <summary>Ids of the contacts on the last board read (the people the user may write to).</summary>
        public HashSet<string> VisibleIds
        {
            get { lock (_dmCacheGate) return new HashSet<string>(_visibleIds); }
        }

        /// <summary>The whole conversation with the contact, oldest first.</summary>
        public Task<List<MessageDto>> GetThreadInfoAsync(string peerId)
        {
            return GetMessagesAsync(peerId);
        }

        /// <summary>Reads the contacts board and remembers which contacts it shows.</summary>
        public async Task<BoardPageDto> GetBoardAsync()
        {
            var board = await SendJsonAsync<BoardPageDto>(HttpMethod.Get, "/v1/board", null).ConfigureAwait(false);
            if (board.profiles == null) board.profiles = new List<ProfileDto>();
            lock (_dmCacheGate)
            {
                _visibleIds.Clear();
                foreach (ProfileDto p in board.profiles) if (p != null && p.id != null) _visibleIds.Add(p.id);
            }
            return board;
        }

        /// <summary>Keeps the profile for later name lookups.</summary>
        public void Cache(ProfileDto p)
        {
            if (p == null || string.IsNullOrEmpty(p.id)) return;
            lock (_dmCacheGate) _profileCache[p.id] = p;
        }

        /// <summary>True when a profile with a user name is cached for the id.</summary>
        public bool TryGiveUserName(string accountId)
        {
            ProfileDto p;
            lock (_dmCacheGate)
                return accountId != null && _profileCache.TryGetValue(accountId, out p) && !string.IsNullOrEmpty(p.username);
        }

        /// <summary>Forgets the files the server reported gone, so a new download asks again
        /// (called once the conversation was read again).</summary>
        public void ClearFailedCache()
        {
            lock (_dmCacheGate) _failedDownloads.Clear();
            Status = 0;
        }

        /// <summary>Tells the server the messages up to lastId reached this device. The key
        /// (see ChatHistoryStore.ConversationKey) must name the contact.</summary>
        public Task<string> SendDmDeliveredAsync(string peerId, int lastId, string conversationKey)
        {
            CheckConversationKey(peerId, conversationKey);
            var payload = new Dictionary<string, object>();
            payload["last_id"] = lastId;
            return SendJsonAsync<string>(HttpMethod.Post, "/v1/conversations/" + Uri.EscapeDataString(peerId) + "/delivered", payload);
        }

        /// <summary>Sends the read receipt up to lastId; false when the server did not take it.</summary>
        public async Task<bool> SendDmReadAsync(string peerId, int lastId, string conversationKey)
        {
            CheckConversationKey(peerId, conversationKey);
            try
            {
                await MarkReadAsync(peerId, lastId).ConfigureAwait(false);
                return true;
            }
            catch (ApiException) { return false; }
            catch (HttpRequestException) { return false; }
        }

        /// <summary>Deletes a message for me or for everyone. Data is the message as the server
        /// now shows it (null when it is no longer shown to me).</summary>
        public async Task<DmResult<MessageDto>> DeleteDmMessageAsync(string peerId, int messageId, bool forAll)
        {
            var r = new DmResult<MessageDto>();
            try
            {
                await DeleteMessageAsync(messageId, forAll).ConfigureAwait(false);
                r.Ok = true;
                r.Status = 200;
            }
            catch (Exception ex) { DmResult.Fill(r, ex); return r; }
            // The deletion stands even if re-reading the message fails; Data then stays null.
            try
            {
                var after = await GetMessageUpdatesAsync(peerId, messageId - 1).ConfigureAwait(false);
                if (after != null) r.Data = after.Find(m => m.id == messageId);
            }
            catch (ApiException) { }
            catch (HttpRequestException) { }
            return r;
        }

        /// <summary>The server's message for a failed result, or the fallback text.</summary>
        public string DescribeHttpError(DmResult r, string fallback)
        {
            if (r == null || r.Ok) return fallback;
            if (r.CodeError == "network") return "falha de conexão com o QuaroNia; " + fallback;
            if (r.Status == 404) return "a mensagem ou o arquivo não existe mais no servidor.";
            if (r.Status == 403) return "você não tem permissão para isso.";
            return string.IsNullOrWhiteSpace(r.Error) || r.Error == r.CodeError ? fallback : r.Error;
        }

        /// <summary>Messages of the conversation containing the text.</summary>
        public Task<List<MessageDto>> SearchDmMessagesAsync(string peerId, string query)
        {
            return SearchMessagesAsync(peerId, query);
        }

        /// <summary>
        /// Downloads the file of a message to destPath, reporting bytes received and the total
        /// when known. The body must match the size the server announced; otherwise the result
        /// fails with "invalid" and <see cref="Status"/> is 200. A file the server reported gone
        /// is not asked for again until <see cref="ClearFailedCache"/>.
        /// </summary>
        public async Task<DmResult> DownloadDmFileAsync(string peerId, int messageId, string destPath, Action<long, long?> progress)
        {
            var r = new DmResult();
            int gone;
            lock (_dmCacheGate)
            {
                if (_failedDownloads.TryGetValue(messageId, out gone))
                {
                    r.Status = Status = gone;
                    r.CodeError = "not_found";
                    r.Error = "O arquivo não está mais no servidor.";
                    return r;
                }
            }
            AudioCacheStore.BeginDownload(messageId, destPath);
            try
            {
                var thread = await GetMessagesAsync(peerId).ConfigureAwait(false);
                MessageDto m = thread == null ? null : thread.Find(x => x.id == messageId);
                if (m == null || m.file == null || !m.file.available) throw new ApiException(404, "O arquivo não está mais no servidor.");
                using (var resp = await SendFileRequestAsync(() =>
                    new HttpRequestMessage(HttpMethod.Get, _baseUrl + "/v1/files/" + Uri.EscapeDataString(m.file.id)),
                    HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    long? total = resp.Content.Headers.ContentLength;
                    long got = 0;
                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var fs = File.Create(destPath))
                    {
                        byte[] buf = new byte[262144];
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                        {
                            await fs.WriteAsync(buf, 0, n).ConfigureAwait(false);
                            got += n;
                            if (progress != null) progress(got, total);
                        }
                    }
                    r.Status = (int)resp.StatusCode;
                    if ((total.HasValue && got != total.Value) || got != m.file.size)
                    {
                        Status = r.Status;
                        r.CodeError = "invalid";
                        r.Error = "O arquivo recebido não tem o tamanho informado pelo servidor.";
                        return r;
                    }
                }
                Status = 0;
                r.Ok = true;
            }
            catch (Exception ex)
            {
                DmResult.Fill(r, ex);
                Status = r.Status;
                if (r.Status == 404) lock (_dmCacheGate) _failedDownloads[messageId] = 404;
            }
            return r;
        }

        /// <summary>Confirms that the message's file was saved on this device; the server then
        /// deletes the file. Data is the message as the server now shows it.</summary>
        public async Task<DmResult<MessageDto>> FinalizeDmDeliveryAsync(string peerId, int messageId)
        {
            var r = new DmResult<MessageDto>();
            try
            {
                r.Data = await SendJsonAsync<MessageDto>(HttpMethod.Post, "/v1/messages/" + messageId + "/file/delivered", new Dictionary<string, object>()).ConfigureAwait(false);
                r.Ok = r.Data != null && r.Data.receiver_id != null && (r.Data.receiver_id == peerId || r.Data.sender_id == peerId);
                r.Status = 200;
            }
            catch (Exception ex) { DmResult.Fill(r, ex); }
            return r;
        }

        private static void CheckConversationKey(string peerId, string conversationKey)
        {
            if (string.IsNullOrEmpty(conversationKey)) return;
            if (Array.IndexOf(conversationKey.Split(':'), peerId) < 0)
                throw new ArgumentException("O recibo é de outra conversa.", "conversationKey");
        }
    }
}
