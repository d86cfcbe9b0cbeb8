using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    public partial class ApiClient
    {
        /// <summary>
        /// The address of a test tone the server generates: a sine at the frequency, for the
        /// duration (such as "2s"), at the sample rate, encoded with the codec.
        /// </summary>
        public string BuildTestAudioUrl(string baseUrl, string codec, int frequencyHz, string duration, int sampleRate)
        {
            string root = string.IsNullOrEmpty(baseUrl) ? _baseUrl : baseUrl.TrimEnd('/');
            return string.Format("{0}/v1/test-audio?codec={1}&frequency={2}&duration={3}&sample_rate={4}",
                root, Uri.EscapeDataString(string.IsNullOrEmpty(codec) ? "wav" : codec), frequencyHz,
                Uri.EscapeDataString(string.IsNullOrEmpty(duration) ? "2s" : duration), sampleRate);
        }
    }

    /// <summary>
    /// Has the server turn audio bytes in one codec into a WAV the audio page can play and the
    /// cache can keep.
    /// </summary>
    public static class AudioCodecTranscodeClient
    {
        /// <summary>
        /// Posts the bytes to the server's transcoder and returns the playable result as a note:
        /// base64 WAV audio, its size and duration, and the label as its name.
        /// </summary>
        public static async Task<RecordedNoteArgs> TranscodeBytesForCacheAsync(HttpClient http, string baseUrl, byte[] data, string codec, string label)
        {
            string url = string.Format("{0}/v1/audio/transcode?from={1}&to=wav",
                (baseUrl ?? "").TrimEnd('/'), Uri.EscapeDataString(string.IsNullOrEmpty(codec) ? "wav" : codec));
            using (var content = new ByteArrayContent(data ?? new byte[0]))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using (var resp = await http.PostAsync(url, content).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        string detail = string.Format("Erro HTTP {0}.", (int)resp.StatusCode);
                        try
                        {
                            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                            if (d != null && d.ContainsKey("detail") && d["detail"] is string) detail = (string)d["detail"];
                        }
                        catch { }
                        throw new ApiException((int)resp.StatusCode, detail);
                    }
                    byte[] wav = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    return new RecordedNoteArgs
                    {
                        Mime = "audio/wav",
                        MediaType = "wav",
                        AudioBase64 = Convert.ToBase64String(wav),
                        SizeBytes = wav.Length,
                        DurationSec = WavDurationSeconds(wav),
                        Label = label
                    };
                }
            }
        }

        /// <summary>Whole seconds of a PCM WAV (at least 1), read from its header.</summary>
        private static int WavDurationSeconds(byte[] wav)
        {
            if (wav == null || wav.Length < 44) return 1;
            int byteRate = BitConverter.ToInt32(wav, 28);
            if (byteRate <= 0) return 1;
            return Math.Max(1, (wav.Length - 44) / byteRate);
        }
    }
}
