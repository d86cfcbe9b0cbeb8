using System.IO;

namespace QuaroNia
{
    public static partial class AudioCacheStore
    {
        /// <summary>
        /// Deletes every cached audio file under the given data folder (its "AudioCache"
        /// subfolder) and returns true when none is left; files still in use are skipped and make
        /// the result false. A missing cache folder counts as clean.
        /// </summary>
        public static bool ClearAudioCache(string dataDir)
        {
            string dir = Path.Combine(dataDir, "AudioCache");
            if (!Directory.Exists(dir)) return true;
            bool clean = true;
            foreach (string f in Directory.GetFiles(dir))
            {
                try { File.Delete(f); }
                catch (IOException) { clean = false; }
                catch (System.UnauthorizedAccessException) { clean = false; }
            }
            return clean && Directory.GetFiles(dir).Length == 0;
        }
    }
}
