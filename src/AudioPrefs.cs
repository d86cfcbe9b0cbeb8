namespace QuaroNia
{
    /// <summary>The audio-device settings: the output device chosen for sounds ("" follows the
    /// system default).</summary>
    public sealed class AudioPrefs
    {
        public string SpeakerDevice { get; set; }

        /// <summary>The device to use: the saved one when set, otherwise the one in use now, and ""
        /// (system default) when neither is known.</summary>
        public static string ResolveCurrentDeviceValue(string saved, string current)
        {
            if (!string.IsNullOrEmpty(saved)) return saved;
            return current ?? "";
        }
    }
}
