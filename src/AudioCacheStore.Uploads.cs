using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// File transfers of direct messages: the uploads in progress (one file and one audio upload
    /// per conversation at a time) and the downloads in progress with their temporary files.
    /// Each upload leaves a marker in the "Envios" folder under <see cref="UserPrefs.DataDir"/>
    /// until it ends, so uploads cut off by closing the app are found and cleared later.
    /// </summary>
    public static partial class AudioCacheStore
    {
        private static readonly object TransferGate = new object();
        private static readonly Dictionary<string, UploadMarker> ActiveUploads = new Dictionary<string, UploadMarker>();
        private static readonly Dictionary<int, string> ActiveDownloads = new Dictionary<int, string>();

        private static string UploadsDir
        {
            get
            {
                string dir = Path.Combine(UserPrefs.DataDir, "Envios");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>True while this app is sending a file of the same kind (audio or not) to the
        /// conversation.</summary>
        public static bool HasActiveUploadFor(string peerId, bool audio)
        {
            lock (TransferGate)
            {
                foreach (UploadMarker u in ActiveUploads.Values)
                    if (u.peer_id == peerId && u.audio == audio) return true;
                return false;
            }
        }

        /// <summary>
        /// Registers an upload to the conversation and writes its marker; disposing the returned
        /// object (when the upload ends, successfully or not) removes both.
        /// </summary>
        public static IDisposable BeginSenderUpload(string peerId, bool audio, string path)
        {
            var marker = new UploadMarker
            {
                id = Guid.NewGuid().ToString("N"),
                peer_id = peerId,
                audio = audio,
                name = Path.GetFileName(path),
                path = path,
                started_at = DateTime.UtcNow.ToString("o")
            };
            lock (TransferGate) ActiveUploads[marker.id] = marker;
            try { File.WriteAllText(MarkerPath(marker.id), new JavaScriptSerializer().Serialize(marker)); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return new UploadHandle(marker.id);
        }

        /// <summary>
        /// Clears the markers of uploads to the conversation that a previous run of the app left
        /// behind (cut off when it closed). Returns the names of those files that never reached
        /// the conversation, that is, with no message of that name in the feed.
        /// </summary>
        public static List<string> StopOrphanedUploads(string peerId, IEnumerable<FeedEntry> feed)
        {
            var lost = new List<string>();
            if (string.IsNullOrEmpty(peerId)) return lost;
            var arrived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (feed != null)
                foreach (FeedEntry fe in feed)
                    if (fe != null && fe.Message != null && fe.Message.file != null && fe.Message.file.name != null)
                        arrived.Add(fe.Message.file.name);
            string[] files;
            try { files = Directory.GetFiles(UploadsDir, "*.json"); }
            catch (IOException) { return lost; }
            var json = new JavaScriptSerializer();
            foreach (string f in files)
            {
                UploadMarker m;
                try { m = json.Deserialize<UploadMarker>(File.ReadAllText(f)); }
                catch (Exception) { m = null; }
                if (m != null && m.peer_id != peerId) continue;
                lock (TransferGate) if (m != null && ActiveUploads.ContainsKey(m.id)) continue;
                if (m != null && !arrived.Contains(m.name ?? "")) lost.Add(m.name);
                try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return lost;
        }

        /// <summary>Records the temporary file of a download in progress for a message.</summary>
        public static void BeginDownload(int messageId, string tempPath)
        {
            lock (TransferGate) ActiveDownloads[messageId] = tempPath;
        }

        /// <summary>Ends the download record of the message and deletes its temporary file if it
        /// is still on disk.</summary>
        public static void RemoveDownload(int messageId)
        {
            string temp;
            lock (TransferGate)
            {
                if (!ActiveDownloads.TryGetValue(messageId, out temp)) return;
                ActiveDownloads.Remove(messageId);
            }
            try { if (!string.IsNullOrEmpty(temp) && File.Exists(temp)) File.Delete(temp); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string MarkerPath(string id)
        {
            return Path.Combine(UploadsDir, id + ".json");
        }

        private static void EndUpload(string id)
        {
            lock (TransferGate) ActiveUploads.Remove(id);
            try { File.Delete(MarkerPath(id)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>The marker of one upload, as written to disk.</summary>
        public class UploadMarker
        {
            public string id { get; set; }
            public string peer_id { get; set; }
            public bool audio { get; set; }
            public string name { get; set; }
            public string path { get; set; }
            public string started_at { get; set; }
        }

        private sealed class UploadHandle : IDisposable
        {
            private string _id;
            public UploadHandle(string id) { _id = id; }
            public void Dispose()
            {
                if (_id == null) return;
                EndUpload(_id);
                _id = null;
            }
        }
    }
}
