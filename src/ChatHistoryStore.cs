using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// The conversation archive on this device: the messages of each direct conversation as last
    /// read from the server, and the receipts this device already sent (read and delivered up to
    /// which message). One JSON file per contact in the "Historico" folder under
    /// <see cref="UserPrefs.DataDir"/>; receipts are kept per signed-in account.
    /// </summary>
    public static class ChatHistoryStore
    {
        private static readonly object Gate = new object();

        /// <summary>Messages at most this many are kept per conversation; older ones are dropped.</summary>
        public const int MaxMessages = 5000;

        private static string Dir
        {
            get
            {
                string dir = Path.Combine(UserPrefs.DataDir, "Historico");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>The key of the conversation between two accounts, the same on both sides:
        /// the two ids in ordinal order joined by ':'.</summary>
        public static string ConversationKey(string a, string b)
        {
            return string.CompareOrdinal(a, b) <= 0 ? a + ":" + b : b + ":" + a;
        }

        /// <summary>Id of the newest archived message of the conversation (0 when empty).</summary>
        public static int LastMessageId(string peerId)
        {
            lock (Gate)
            {
                Archive a = Load(peerId);
                int last = 0;
                foreach (MessageDto m in a.messages) if (m.id > last) last = m.id;
                return last;
            }
        }

        /// <summary>Number of archived messages of the conversation.</summary>
        public static int CountMessages(string peerId)
        {
            lock (Gate) return Load(peerId).messages.Count;
        }

        /// <summary>An archived message by id, or null.</summary>
        public static MessageDto GetMessage(string peerId, int messageId)
        {
            lock (Gate) return Load(peerId).messages.Find(m => m.id == messageId);
        }

        /// <summary>
        /// Merges a page read from the server into the archive: its messages replace the archived
        /// copies with the same id, and older archived messages are kept.
        /// </summary>
        public static void ArchiveMessages(string peerId, List<MessageDto> page)
        {
            if (page == null) return;
            lock (Gate)
            {
                Archive a = Load(peerId);
                var byId = new Dictionary<int, MessageDto>();
                foreach (MessageDto m in a.messages) byId[m.id] = m;
                foreach (MessageDto m in page) if (m != null) byId[m.id] = m;
                a.messages = new List<MessageDto>(byId.Values);
                a.messages.Sort((x, y) => x.id.CompareTo(y.id));
                if (a.messages.Count > MaxMessages) a.messages.RemoveRange(0, a.messages.Count - MaxMessages);
                a.page_start_id = FirstId(page);
                Save(peerId, a);
            }
        }

        /// <summary>Replaces the archived messages with the page read from the server.</summary>
        public static void ReplaceMessages(string peerId, List<MessageDto> page)
        {
            lock (Gate)
            {
                Archive a = Load(peerId);
                a.messages = page == null ? new List<MessageDto>() : page.FindAll(m => m != null);
                a.messages.Sort((x, y) => x.id.CompareTo(y.id));
                a.page_start_id = FirstId(page);
                Save(peerId, a);
            }
        }

        /// <summary>True when the archive holds messages older than the last page read from the
        /// server, which the feed does not show until they are loaded.</summary>
        public static bool HasMore(string accountId, string peerId)
        {
            return OlderMessages(accountId, peerId).Count > 0;
        }

        /// <summary>The archived messages of the account's conversation that are older than the
        /// last page read from the server, oldest first.</summary>
        public static List<MessageDto> OlderMessages(string accountId, string peerId)
        {
            lock (Gate)
            {
                Archive a = Load(peerId);
                if (a.page_start_id <= 0) return new List<MessageDto>();
                return a.messages.FindAll(m => m.id < a.page_start_id && (accountId == null || m.sender_id == accountId || m.receiver_id == accountId));
            }
        }

        /// <summary>
        /// For the messages shown before the reload: when the archive now shows a message's file
        /// as gone (downloaded by the receiver and deleted from the server, or the message deleted),
        /// the download record of that message and its temporary file are dropped.
        /// </summary>
        public static void PruneUnavailableFileCaches(string accountId, string peerId, MessageDto[] shown)
        {
            if (shown == null) return;
            Archive a;
            lock (Gate) a = Load(peerId);
            foreach (MessageDto old in shown)
            {
                if (old == null || old.file == null) continue;
                MessageDto now = a.messages.Find(m => m.id == old.id);
                if (now == null || now.deleted || now.file == null || !now.file.available)
                    AudioCacheStore.RemoveDownload(old.id);
            }
        }

        /// <summary>True when this account already sent the read receipt up to messageId.</summary>
        public static bool WasAlreadyRead(string accountId, string peerId, int messageId)
        {
            return LastReadTo(accountId, peerId) >= messageId;
        }

        /// <summary>Up to which message this account sent the delivery receipt.</summary>
        public static int LastDeliveredTo(string accountId, string peerId)
        {
            lock (Gate) return ReceiptOf(Load(peerId), accountId).delivered;
        }

        /// <summary>Up to which message this account sent the read receipt.</summary>
        public static int LastReadTo(string accountId, string peerId)
        {
            lock (Gate) return ReceiptOf(Load(peerId), accountId).read;
        }

        /// <summary>
        /// Records receipts the server took. Each mark only moves forward (0 leaves it as it is);
        /// a read is also a delivery.
        /// </summary>
        public static void StoreReceipt(string accountId, string peerId, int readId, int deliveredId, int voiceNoteId)
        {
            lock (Gate)
            {
                Archive a = Load(peerId);
                Receipt r = ReceiptOf(a, accountId);
                r.read = Math.Max(r.read, readId);
                r.delivered = Math.Max(r.delivered, Math.Max(deliveredId, readId));
                r.voice_note = Math.Max(r.voice_note, voiceNoteId);
                a.receipts[accountId ?? ""] = r;
                Save(peerId, a);
            }
        }

        private static int FirstId(List<MessageDto> page)
        {
            int first = 0;
            if (page != null)
                foreach (MessageDto m in page)
                    if (m != null && (first == 0 || m.id < first)) first = m.id;
            return first;
        }

        private static Receipt ReceiptOf(Archive a, string accountId)
        {
            Receipt r;
            return a.receipts.TryGetValue(accountId ?? "", out r) && r != null ? r : new Receipt();
        }

        private static string PathOf(string peerId)
        {
            string safe = peerId ?? "";
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(Dir, "conversa-" + safe + ".json");
        }

        private static Archive Load(string peerId)
        {
            string path = PathOf(peerId);
            try
            {
                if (File.Exists(path))
                {
                    var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    Archive a = serializer.Deserialize<Archive>(File.ReadAllText(path));
                    if (a != null)
                    {
                        if (a.messages == null) a.messages = new List<MessageDto>();
                        if (a.receipts == null) a.receipts = new Dictionary<string, Receipt>();
                        return a;
                    }
                }
            }
            catch (Exception ex)
            {
                // A damaged archive starts over; the server still holds the conversation.
                ErrorLog.Write(ex);
            }
            return new Archive();
        }

        private static void Save(string peerId, Archive a)
        {
            string path = PathOf(peerId);
            string tmp = path + ".tmp";
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(tmp, serializer.Serialize(a));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>The file of one conversation.</summary>
        public class Archive
        {
            public List<MessageDto> messages { get; set; } = new List<MessageDto>();
            public int page_start_id { get; set; }
            public Dictionary<string, Receipt> receipts { get; set; } = new Dictionary<string, Receipt>();
        }

        /// <summary>Receipts one account sent in the conversation.</summary>
        public class Receipt
        {
            public int read { get; set; }
            public int delivered { get; set; }
            public int voice_note { get; set; }
        }
    }
}
