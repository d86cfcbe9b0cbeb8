using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>Audio page calls of the notification sounds, the microphone test with its levels
    /// and the call voice volume.</summary>
    public partial class AudioBridge
    {
        /// <summary>
        /// Plays an earcon on the given output device ("" for the page's current one). Like the
        /// other earcons, nothing is sent while the page is not ready.
        /// </summary>
        public Task PlayEarconOnDeviceAsync(string name, string outputId)
        {
            if (!IsReady) return Task.FromResult(0);
            var f = new Dictionary<string, object>();
            f["name"] = name;
            if (!string.IsNullOrEmpty(outputId)) f["outputDeviceId"] = outputId;
            return CallAsync("earcon", f);
        }

        /// <summary>Plays a sound by the name the composer uses ("message" is the sent-message
        /// earcon; other names are earcon names).</summary>
        public void Play(string sound)
        {
            PlayEarconFireAndForget(sound == "message" ? "msgSent" : sound);
        }

        private float _voiceMix = 1f;

        /// <summary>
        /// The volume of the other voices in calls and rooms, 1 = as received, 0..2. A new value
        /// is sent to the page at once when it is ready; it is kept either way.
        /// </summary>
        public float VoiceMix
        {
            get { return _voiceMix; }
            set
            {
                _voiceMix = Math.Max(0f, Math.Min(2f, value));
                SendVoiceMix();
            }
        }

        private async void SendVoiceMix()
        {
            if (!IsReady) return;
            try { await CallAsync("voiceVolume", new Dictionary<string, object> { { "volume", (double)_voiceMix } }); } catch { }
        }

        /// <summary>Stops the sound of a speaker or microphone test still playing, when the
        /// settings are closed.</summary>
        public async void CloseDiagnosticsPreview()
        {
            if (!IsReady) return;
            try { await CallAsync("stopPlayback", null); } catch { }
        }

        /// <summary>
        /// Records the microphone for the given time and returns its level: the approximate level
        /// in dB, and the average and peak in percent (0-100). The page's answer gives them when it
        /// measures ("db", "avg", "peak"); otherwise they come from the page's micLevel events
        /// received during the test.
        /// </summary>
        public async Task<Tuple<double, int, int>> TestMicrophoneAsync(string inputId, int durationMs)
        {
            var f = new Dictionary<string, object>();
            f["inputDeviceId"] = inputId ?? "";
            f["durationMs"] = durationMs;
            f["measure"] = true;
            var samples = new List<int>();
            Action<int> onLevel = pct => { lock (samples) samples.Add(pct); };
            DateTime started = DateTime.UtcNow;
            MicLevelChanged += onLevel;
            Dictionary<string, object> d;
            try
            {
                d = await CallAsync("testMicrophone", f);
                bool measured = d != null && d.ContainsKey("avg") && d["avg"] != null;
                int left = durationMs - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                if (!measured && left > 0) await Task.Delay(left);
            }
            finally { MicLevelChanged -= onLevel; }

            int avg, peak;
            if (d != null && d.ContainsKey("avg") && d["avg"] != null)
            {
                avg = Convert.ToInt32(d["avg"]);
                peak = d.ContainsKey("peak") && d["peak"] != null ? Convert.ToInt32(d["peak"]) : avg;
            }
            else
            {
                lock (samples)
                {
                    avg = samples.Count == 0 ? 0 : (int)Math.Round(samples.Average());
                    peak = samples.Count == 0 ? 0 : samples.Max();
                }
            }
            // Without the page's figure, the level in dB is taken from the average as a fraction of
            // full scale, e.g. 10% gives -20 dB; silence is floored at -90 dB.
            double db = d != null && d.ContainsKey("db") && d["db"] != null
                ? Convert.ToDouble(d["db"])
                : (avg > 0 ? 20 * Math.Log10(avg / 100.0) : -90.0);
            return Tuple.Create(db, avg, peak);
        }
    }
}
