using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class AudioBridge
    {
        /// <summary>The server client, for the audio that comes from or goes to the server.</summary>
        internal ApiClient Api { get; set; }

        /// <summary>The server's HTTP client for audio bytes (it carries the session token).</summary>
        internal HttpClient Http
        {
            get
            {
                if (Api == null) throw new InvalidOperationException("Servidor não ligado à ponte de áudio.");
                return Api.AudioHttp;
            }
        }

        /// <summary>The local audio cache folder.</summary>
        internal string CacheDir { get { return AudioCacheStore.CacheDir; } }

        private static string SafeFileName(string name, string fallback)
        {
            string safe = string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return safe;
        }

        /// <summary>
        /// Writes the note's audio into the cache, named after its label, and returns the path
        /// (also kept in the note's FilePath).
        /// </summary>
        internal string CacheRecordingBytes(RecordedNoteArgs args)
        {
            byte[] bytes = Convert.FromBase64String(args.AudioBase64 ?? "");
            string name = SafeFileName(args.Label, "nota") + "_" + DateTime.UtcNow.Ticks + "." + args.MediaType;
            string path = Path.Combine(CacheDir, name);
            File.WriteAllBytes(path, bytes);
            args.FilePath = path;
            return path;
        }

        /// <summary>Deletes a cache file after the delay; a file already gone or in use is left alone.</summary>
        internal void ScheduleCacheDeletion(string path, int delayMs)
        {
            if (string.IsNullOrEmpty(path)) return;
            Task.Delay(delayMs).ContinueWith(t =>
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            });
        }

        /// <summary>Plays a note on this computer only, at normal speed.</summary>
        internal Task PlayRecordingLocallyAsync(RecordedNoteArgs args)
        {
            string b64 = !string.IsNullOrEmpty(args.AudioBase64) || string.IsNullOrEmpty(args.FilePath)
                ? args.AudioBase64
                : Convert.ToBase64String(File.ReadAllBytes(args.FilePath));
            return PlayBase64Async(b64, args.Mime, 1.0);
        }

        /// <summary>Copies a cached recording to a file, creating its folder.</summary>
        internal Task SaveRecordingToFileAsync(string sourcePath, string destFile)
        {
            return Task.Run(() =>
            {
                string dir = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.Copy(sourcePath, destFile, true);
            });
        }

        /// <summary>Downloads a recording from the server into the cache and returns its path.</summary>
        internal async Task<string> DownloadRecordingAsync(string url, string fileName)
        {
            byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
            string path = Path.Combine(CacheDir, SafeFileName(fileName, "gravacao"));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// The page decodes the audio and encodes it in the format ("wav", "webm", "mp3", "ogg",
        /// "g711", "g722", "g726", or "png" for a picture of the waveform). Returns the bytes and
        /// their MIME type.
        /// </summary>
        internal async Task<Tuple<byte[], string>> ConvertAudioAsync(byte[] data, string mime, string format)
        {
            var f = new Dictionary<string, object>();
            f["audio"] = Convert.ToBase64String(data);
            f["mime"] = mime ?? "";
            f["format"] = format;
            var res = await CallAsync("convertAudio", f);
            string b64 = res != null && res.ContainsKey("audio") ? Convert.ToString(res["audio"]) : "";
            if (string.IsNullOrEmpty(b64)) throw new InvalidOperationException("A conversão de áudio não devolveu dados.");
            string outMime = res.ContainsKey("mime") ? Convert.ToString(res["mime"]) : "";
            return Tuple.Create(Convert.FromBase64String(b64), outMime);
        }

        /// <summary>The MIME type for an audio file extension.</summary>
        internal static string MimeForExtension(string ext)
        {
            switch ((ext ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "mp3": return "audio/mpeg";
                case "wav": return "audio/wav";
                case "ogg":
                case "opus": return "audio/ogg";
                case "m4a":
                case "aac": return "audio/mp4";
                case "flac": return "audio/flac";
                default: return "audio/webm";
            }
        }

        /// <summary>
        /// Gets a room message ready to upload. The picked audio is read from disk and, when the
        /// draft asks for it, converted by the page; a text-only message carries its text as a
        /// small text file for the local copy.
        /// </summary>
        internal async Task<MessageDraftPayload> PrepareMessageMediaAsync(MessageDraftArgs args)
        {
            string text = (args.Text ?? "").Trim();
            var payload = new MessageDraftPayload
            {
                Text = text,
                HasMedia = args.HasMedia,
                CreatedAt = DateTime.UtcNow,
                TranscodeSuffix = args.TranscodeSuffix,
                ClientMessageId = Guid.NewGuid().ToString("N")
            };
            if (!args.HasMedia)
            {
                payload.File = new MessageDraftFile
                {
                    FileName = "mensagem_" + DateTime.Now.ToString("HHmmss") + ".txt",
                    Data = System.Text.Encoding.UTF8.GetBytes(text)
                };
                payload.ServerText = text;
                payload.SizeBytes = payload.File.Data.LongLength;
                return payload;
            }

            byte[] data = await Task.Run(() => File.ReadAllBytes(args.MediaFilePath)).ConfigureAwait(true);
            string mime = MimeForExtension(args.MediaType);
            string fileName = Path.GetFileName(args.MediaFilePath);
            if (!string.IsNullOrEmpty(args.TranscodeSuffix))
            {
                var converted = await ConvertAudioAsync(data, mime, args.TranscodeSuffix).ConfigureAwait(true);
                data = converted.Item1;
                mime = string.IsNullOrEmpty(converted.Item2) ? MimeForExtension(args.TranscodeSuffix) : converted.Item2;
                fileName = Path.GetFileNameWithoutExtension(fileName) + "." + args.TranscodeSuffix;
            }
            payload.Mime = mime;
            payload.File = new MessageDraftFile { FileName = fileName, Data = data };
            payload.SizeBytes = data.LongLength;
            payload.ServerText = string.IsNullOrEmpty(text) ? "Áudio: " + fileName : text + " (áudio: " + fileName + ")";
            return payload;
        }
    }
}
