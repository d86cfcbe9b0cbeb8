namespace QuaroNia
{
    /// <summary>Program-wide locations, under the names some windows use for them.</summary>
    internal static class Program
    {
        /// <summary>The per-user data folder (prefs, cache, logs): UserPrefs.DataDir.</summary>
        public static string DataDir { get { return UserPrefs.DataDir; } }
    }
}
