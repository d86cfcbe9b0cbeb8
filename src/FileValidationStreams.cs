using System.IO;
using System.Text;

namespace QuaroNia
{
    /// <summary>
    /// Checks on names of files that come from the server before they touch the disk.
    /// </summary>
    public static class FileValidationStreams
    {
        /// <summary>
        /// The file name part of a name sent by another person, safe to save under a folder:
        /// folders ("a/b", "..\\b") are dropped, characters Windows refuses become '_', and
        /// leading and trailing spaces and dots are trimmed. Gives "" when nothing is left.
        /// </summary>
        public static string DisplayNameFromPath(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string n = name.Replace('/', '\\');
            int slash = n.LastIndexOf('\\');
            if (slash >= 0) n = n.Substring(slash + 1);
            var sb = new StringBuilder(n.Length);
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in n)
                sb.Append(c < 32 || System.Array.IndexOf(invalid, c) >= 0 || c == ':' ? '_' : c);
            return sb.ToString().Trim().Trim('.').Trim();
        }
    }
}
