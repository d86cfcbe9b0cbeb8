namespace QuaroNia
{
    /// <summary>Settings of the DM composer, saved with the other preferences.</summary>
    public partial class UserPrefs
    {
        /// <summary>Plays a sound when a private message is sent. On by default.</summary>
        public bool NotifyPrivatesSound { get; set; } = true;

        /// <summary>The contact whose conversation is the user's "messages to me" (notes to self);
        /// null when none is chosen.</summary>
        public string MessagesToMe { get; set; }

        /// <summary>The newest message id read in the "messages to me" conversation.</summary>
        public int LastReadMessageId { get; set; }

        /// <summary>The volume of the other voices in calls and rooms, in percent (0-200).</summary>
        public int VoiceMixPercent { get; set; } = 100;
    }
}
