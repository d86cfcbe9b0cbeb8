namespace QuaroNia
{
    public partial class UserPrefs
    {
        /// <summary>The room to rejoin at the next start; 0 when there is none.</summary>
        public int SavedRoomId { get; set; }

        /// <summary>Bitrate (bit/s) of the live PTT transmission; 0 keeps the recording bitrate.</summary>
        public int PttLiveAudioQuality { get; set; }

        /// <summary>Mutes what others say while this user transmits live PTT.</summary>
        public bool MuteHeardAudio { get; set; }

        /// <summary>
        /// The key that talks while held ("CtrlShift", "Alt", "Ctrl", "Shift", "F9".."F12");
        /// null or "None" turns the keyboard PTT binding off.
        /// </summary>
        public string PttActivationKey { get; set; }
    }
}
