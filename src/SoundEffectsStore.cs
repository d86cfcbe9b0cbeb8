using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// The nine sound-effect slots (0 to 8, Ctrl+1 to Ctrl+9). A chosen file is copied into the
    /// "efeitos" folder of <see cref="UserPrefs.DataDir"/>, so the slot keeps working when the
    /// original is moved, and "efeitos.json" there records each slot's copy and original name.
    /// </summary>
    internal static class SoundEffectsStore
    {
        /// <summary>The largest accepted effect file, 10 MB, as the effects dialog tells the user.</summary>
        public const long MaxBytes = 10L * 1024 * 1024;

        private static readonly object Gate = new object();

        private static string Folder { get { return Path.Combine(UserPrefs.DataDir, "efeitos"); } }

        private static string IndexPath { get { return Path.Combine(Folder, "efeitos.json"); } }

        /// <summary>The stored copy of the slot's file, or null when the slot is empty or its copy is gone.</summary>
        public static string FileOf(int slot)
        {
            lock (Gate)
            {
                Dictionary<string, string> entry;
                if (!Load().TryGetValue(slot.ToString(), out entry) || !entry.ContainsKey("file")) return null;
                string path = Path.Combine(Folder, entry["file"]);
                return File.Exists(path) ? path : null;
            }
        }

        /// <summary>The name the user knows the slot's effect by (the original file name without extension), or null when empty.</summary>
        public static string NameOf(int slot)
        {
            lock (Gate)
            {
                if (FileOf(slot) == null) return null;
                Dictionary<string, string> entry = Load()[slot.ToString()];
                return entry.ContainsKey("name") ? entry["name"] : null;
            }
        }

        /// <summary>Copies the file into the slot, replacing what it held. Throws when the file is missing or larger than <see cref="MaxBytes"/>.</summary>
        public static void Set(int slot, string sourcePath)
        {
            CheckSlot(slot);
            var info = new FileInfo(sourcePath);
            if (!info.Exists) throw new FileNotFoundException("O arquivo escolhido não existe mais.", sourcePath);
            if (info.Length > MaxBytes) throw new InvalidOperationException("O arquivo tem mais de 10 MB.");
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                var index = Load();
                string file = "efeito" + (slot + 1) + info.Extension.ToLowerInvariant();
                RemoveCopy(index, slot);
                File.Copy(sourcePath, Path.Combine(Folder, file), true);
                index[slot.ToString()] = new Dictionary<string, string>
                {
                    { "file", file },
                    { "name", Path.GetFileNameWithoutExtension(info.Name) },
                };
                Save(index);
            }
        }

        /// <summary>Empties the slot and deletes its stored copy; an empty slot stays as it is.</summary>
        public static void Remove(int slot)
        {
            CheckSlot(slot);
            lock (Gate)
            {
                var index = Load();
                if (!index.ContainsKey(slot.ToString())) return;
                RemoveCopy(index, slot);
                index.Remove(slot.ToString());
                Save(index);
            }
        }

        private static void CheckSlot(int slot)
        {
            if (slot < 0 || slot > 8) throw new ArgumentOutOfRangeException("slot", "Os efeitos vão de 1 a 9.");
        }

        private static void RemoveCopy(Dictionary<string, Dictionary<string, string>> index, int slot)
        {
            Dictionary<string, string> old;
            if (index.TryGetValue(slot.ToString(), out old) && old.ContainsKey("file"))
            {
                string path = Path.Combine(Folder, old["file"]);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>The index by slot number; a missing or unreadable index reads as all slots empty.</summary>
        private static Dictionary<string, Dictionary<string, string>> Load()
        {
            try
            {
                if (File.Exists(IndexPath))
                {
                    var index = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(IndexPath));
                    if (index != null) return index;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is InvalidOperationException)
            {
                ErrorLog.Write(ex);
            }
            return new Dictionary<string, Dictionary<string, string>>();
        }

        private static void Save(Dictionary<string, Dictionary<string, string>> index)
        {
            // Written to a temporary file first, so a failed write never leaves a cut index.
            string temp = IndexPath + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(index));
            if (File.Exists(IndexPath)) File.Delete(IndexPath);
            File.Move(temp, IndexPath);
        }
    }
}
