namespace QuaroNia
{
    /// <summary>State shared by the background polls across ticks.</summary>
    internal static class SyncState
    {
        /// <summary>
        /// The grant of the last live private PTT transmission already offered to the user, so
        /// the next poll does not ask again about the same one.
        /// </summary>
        public static string IncomingPttShownGrantId { get; set; }
    }
}
