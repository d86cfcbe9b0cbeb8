namespace QuaroNia
{
    public partial class UserPrefs
    {
        /// <summary>
        /// Keep a copy of recorded notes and sent room media in <see cref="FileOutputFolder"/>,
        /// one subfolder per room or contact.
        /// </summary>
        public bool SaveLocalOutput { get; set; }

        /// <summary>The folder for the local copies; empty means no copies are kept.</summary>
        public string FileOutputFolder { get; set; } = "";

        /// <summary>Length of the server's test tone, in seconds (zero or less means 2 s).</summary>
        public int TestDuration { get; set; } = 2;

        /// <summary>The codec the server encodes the test tone in ("wav" or "g711").</summary>
        public string TestCodec { get; set; } = "wav";

        /// <summary>Pitch of the test tone, in hertz.</summary>
        public int TestFrequency { get; set; } = 990;
    }
}
