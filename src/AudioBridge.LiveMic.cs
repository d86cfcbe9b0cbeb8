using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class AudioBridge
    {
        /// <summary>
        /// Opens or closes the microphone of the voice room the page is connected to, the same
        /// "mic" message as <see cref="SetMicAsync"/>.
        /// </summary>
        public Task SetLiveMicEnabledAsync(bool enabled)
        {
            return SetMicAsync(enabled);
        }
    }
}
