using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class ApiClient
    {
        // The highest room message sequence this client has fetched, per room.
        private readonly Dictionary<string, long> _roomAuditSeq = new Dictionary<string, long>();

        /// <summary>The client used for audio bytes; it carries the bearer token.</summary>
        internal HttpClient AudioHttp { get { return _audioHttp; } }

        /// <summary>An absolute URL for a server path such as "/v1/room-recordings/5/content".</summary>
        public string ResolveUrl(string path)
        {
            if (string.IsNullOrEmpty(path)) return _baseUrl;
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return path;
            return _baseUrl + (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path);
        }

        /// <summary>
        /// The room's whole message history as the server keeps it, and notes how far this client
        /// has read it (see <see cref="RoomLastAuditSeq"/>).
        /// </summary>
        public async Task<List<RoomMessageDto>> GetRoomMessagesAsync(string roomId)
        {
            List<RoomMessageDto> messages = await ListRoomMessagesAsync(roomId, 0).ConfigureAwait(false)
                ?? new List<RoomMessageDto>();
            long latest = LatestMessageSequence(messages);
            lock (_roomAuditSeq)
            {
                long seen;
                if (!_roomAuditSeq.TryGetValue(roomId, out seen) || latest > seen) _roomAuditSeq[roomId] = latest;
            }
            return messages;
        }

        /// <summary>The highest message sequence fetched for the room so far, 0 before any fetch.</summary>
        public long RoomLastAuditSeq(string roomId)
        {
            if (string.IsNullOrEmpty(roomId)) return 0;
            lock (_roomAuditSeq)
            {
                long seen;
                return _roomAuditSeq.TryGetValue(roomId, out seen) ? seen : 0;
            }
        }

        /// <summary>The highest sequence in a message list, 0 for an empty or missing list.</summary>
        public long LatestMessageSequence(List<RoomMessageDto> messages)
        {
            long latest = 0;
            if (messages == null) return latest;
            foreach (RoomMessageDto m in messages)
                if (m != null && m.seq > latest) latest = m.seq;
            return latest;
        }
    }
}
