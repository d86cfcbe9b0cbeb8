using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class AudioBridge
    {
        /// <summary>
        /// Whisper: the page sends the published microphone only to the participants with these
        /// identities (account ids). An empty list sends it to the whole room again.
        /// </summary>
        public Task SetWhisperTargetsAsync(List<string> identities)
        {
            var f = new Dictionary<string, object>();
            f["targets"] = (identities ?? new List<string>()).ToArray();
            return CallAsync("whisper", f);
        }
    }
}
