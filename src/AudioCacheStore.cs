/*
 * Stores audio byte arrays as files in an AudioCache folder under UserPrefs.DataDir, reports how
 * many files it holds and their total size, and deletes them all. GetPath turns a key and codec
 * into a file path inside that folder, and SaveBytes writes to that path. Every member reaches the
 * folder through CacheDir, which creates it on demand, so none of them needs to check that it
 * exists.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;

namespace QuaroNia
{
    /// <summary>
    /// Quản lý file audio đã mã hóa tại máy local.
    /// </summary>
    public static partial class AudioCacheStore
    {
        public static string CacheDir
        {
            get
            {
                string dir = Path.Combine(UserPrefs.DataDir, "AudioCache");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string GetPath(string key, string codec)
        {
            // A codec containing "ogg" anywhere, in any case (e.g. "audio/OGG"), gives .ogg; null
            // or any other codec gives .webm.
            string ext = (codec != null && codec.IndexOf("ogg", StringComparison.OrdinalIgnoreCase) >= 0) ? ".ogg" : ".webm";
            // Slashes and colons become underscores so the key stays one file name, e.g. "a/b:c"
            // becomes "a_b_c".
            string safe = key.Replace("/", "_").Replace("\\", "_").Replace(":", "_");
            return Path.Combine(CacheDir, safe + ext);
        }

        /// <summary>
        /// Lưu file audio bytes xuống tệp, trả về đường dẫn đã lưu.
        /// </summary>
        public static string SaveBytes(string key, string codec, byte[] bytes)
        {
            string path = GetPath(key, codec);
            // A file already saved under the same key and extension is overwritten.
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static void GetStats(out int fileCount, out long totalBytes)
        {
            fileCount = 0;
            totalBytes = 0;
            // Errors are swallowed; a failure while summing sizes leaves fileCount at the full
            // count and totalBytes only partly summed.
            try
            {
                string[] files = Directory.GetFiles(CacheDir);
                fileCount = files.Length;
                foreach (string f in files)
                {
                    FileInfo fi = new FileInfo(f);
                    totalBytes += fi.Length;
                }
            }
            catch { }
        }

        public static void ClearAll()
        {
            try
            {
                string[] files = Directory.GetFiles(CacheDir);
                foreach (string f in files)
                {
                    // Each delete has its own catch, so one locked file does not stop the rest
                    // being removed.
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        public static string FormatBytes(long bytes)
        {
            // Zero or negative gives "0 KB"; 1536 gives "1.5 KB"; 3145728 gives "3.00 MB".
            if (bytes <= 0) return "0 KB";
            if (bytes < 1024 * 1024) return string.Format("{0:0.0} KB", bytes / 1024.0);
            return string.Format("{0:0.00} MB", bytes / (1024.0 * 1024.0));
        }
    }
}
