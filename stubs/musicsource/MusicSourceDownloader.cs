// QuaroNia stand-in for the music-source downloader (outside code that fetches a track's audio from a video site): it fetches the track's audio file over plain HTTP(S) from the link the room was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>A downloaded music source: its id (registered with <see cref="ClientMusicSourceStream"/>), when it expires and its size in bytes.</summary>
    public class MusicSourceDownloadResult
    {
        public string source_id { get; set; }
        public DateTime expires_at { get; set; }
        public long size { get; set; }
    }

    /// <summary>The downloader cannot run on this computer (no writable temporary folder).</summary>
    public class MusicSourceRuntimeUnavailableException : Exception
    {
        public MusicSourceRuntimeUnavailableException(string message) : base(message) { }
    }

    /// <summary>A download that failed, with an HTTP-like status and a code.</summary>
    public class MusicSourceDownloadException : Exception
    {
        public MusicSourceDownloadException(int statusCode, string code, string message) : base(message)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public int StatusCode { get; }
        public string Code { get; }
    }

    /// <summary>
    /// The playback session kept while a track is fetched for a synchronised video: here, the
    /// addresses fetched for it. VideoGeneration counts them; ExportSession hands them to the server.
    /// </summary>
    public class SyncVideoSessionManager
    {
        private readonly List<string> _fetched = new List<string>();

        public int VideoGeneration { get { lock (_fetched) return _fetched.Count; } }

        internal void Record(string url)
        {
            lock (_fetched) _fetched.Add(url);
        }

        public Dictionary<string, object> ExportSession()
        {
            lock (_fetched)
                return new Dictionary<string, object> { { "generation", _fetched.Count }, { "urls", _fetched.ToArray() } };
        }

        /// <summary>Forgets the session; always true, so it can run inside an exception filter.</summary>
        public bool ResetAndClose()
        {
            lock (_fetched) _fetched.Clear();
            return true;
        }
    }

    /// <summary>Fetches a track's audio over HTTP(S) into a temporary folder.</summary>
    public static class MusicSourceDownloader
    {
        /// <summary>The largest accepted track, 50 MB.</summary>
        private const long MaxBytes = 50L * 1024 * 1024;

        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly Lazy<bool> Available = new Lazy<bool>(CanStage);

        /// <summary>Whether downloads can run here: the temporary folder takes files.</summary>
        public static bool IsAvailable { get { return Available.Value; } }

        /// <summary>Qualities that ask for a page of a site rather than a media file ("site", "site:...").</summary>
        public static bool IsInternetSiteQuality(string quality)
        {
            return quality != null && (quality == "site" || quality.StartsWith("site:", StringComparison.Ordinal));
        }

        /// <summary>Qualities that ask for a synchronised video session ("video-session", "video-session:...").</summary>
        public static bool IsSyncVideoSessionQuality(string quality)
        {
            return quality != null && (quality == "video-session" || quality.StartsWith("video-session:", StringComparison.Ordinal));
        }

        /// <summary>Downloads the audio at the address and registers it as a new source that expires in 10 minutes.</summary>
        public static async Task<MusicSourceDownloadResult> DownloadMp3Async(string url, string quality,
            CancellationToken cancellationToken, SyncVideoSessionManager session)
        {
            if (!IsAvailable) throw new MusicSourceRuntimeUnavailableException("A pasta temporária não aceita arquivos.");
            string folder = Path.Combine(Path.GetTempPath(), "QuaroNiaMusic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = await DownloadAsync(url, folder, cancellationToken).ConfigureAwait(false);
            if (session != null) session.Record(url);
            string sourceId = Guid.NewGuid().ToString("N");
            ClientMusicSourceStream.Register(sourceId, path);
            return new MusicSourceDownloadResult { source_id = sourceId, expires_at = DateTime.UtcNow.AddMinutes(10), size = new FileInfo(path).Length };
        }

        /// <summary>Downloads the audio at the address (the track's link) into the folder and returns the file's path.</summary>
        public static async Task<string> DownloadAsync(string link, string folder, CancellationToken cancellationToken)
        {
            Uri uri;
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new MusicSourceDownloadException(422, "unsupported_source", "A faixa não tem um endereço de áudio que possa ser baixado.");
            string path = Path.Combine(folder, "faixa" + SafeExtension(uri));
            using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    throw new MusicSourceDownloadException((int)response.StatusCode, "source_unavailable", "O endereço da faixa respondeu " + (int)response.StatusCode + ".");
                if (response.Content.Headers.ContentLength > MaxBytes)
                    throw new MusicSourceDownloadException(413, "source_too_large", "A faixa tem mais de 50 MB.");
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buffer = new byte[65536];
                    long total = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        if (total > MaxBytes) throw new MusicSourceDownloadException(413, "source_too_large", "A faixa tem mais de 50 MB.");
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    }
                    if (total == 0) throw new MusicSourceDownloadException(422, "empty_source", "O endereço da faixa não trouxe áudio.");
                }
            }
            return path;
        }

        private static string SafeExtension(Uri uri)
        {
            string ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            return ext.Length > 1 && ext.Length <= 5 && ext.Substring(1).IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? ext : ".mp3";
        }

        private static bool CanStage()
        {
            try
            {
                string probe = Path.Combine(Path.GetTempPath(), "QuaroNiaMusic-" + Guid.NewGuid().ToString("N") + ".probe");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
