using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// The sound effects board: nine slots (0 to 8, played with Ctrl+1 to Ctrl+9), each holding
    /// one audio clip. A chosen file is copied into the "Efeitos" folder under
    /// <see cref="UserPrefs.DataDir"/>, so the effect keeps working when the original file is
    /// moved or deleted; the name shown for the slot is kept in "efeitos.json" in that folder.
    /// </summary>
    public static class SoundEffectsStore
    {
        /// <summary>Number of effect slots.</summary>
        public const int SlotCount = 9;

        /// <summary>Largest clip accepted, 10 MB: the clip travels whole to the audio page.</summary>
        public const long MaxBytes = 10L * 1024 * 1024;

        private static readonly object Gate = new object();

        private static string Dir
        {
            get
            {
                string dir = Path.Combine(UserPrefs.DataDir, "Efeitos");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string IndexPath { get { return Path.Combine(Dir, "efeitos.json"); } }

        /// <summary>The stored copy of the slot's clip, or null when the slot is empty or its copy
        /// is gone.</summary>
        public static string FileOf(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return null;
            lock (Gate)
            {
                Entry e;
                if (!Load().TryGetValue(slot.ToString(), out e) || e == null || string.IsNullOrEmpty(e.file)) return null;
                string path = Path.Combine(Dir, e.file);
                return File.Exists(path) ? path : null;
            }
        }

        /// <summary>The name shown for the slot (the chosen file's name without extension), or
        /// null when the slot is empty.</summary>
        public static string NameOf(int slot)
        {
            if (FileOf(slot) == null) return null;
            lock (Gate)
            {
                Entry e;
                return Load().TryGetValue(slot.ToString(), out e) && e != null ? e.name : null;
            }
        }

        /// <summary>Copies the audio file into the slot, replacing what it held. Throws with a
        /// message in Portuguese when the file is missing, empty or larger than 10 MB.</summary>
        public static void Set(int slot, string sourcePath)
        {
            if (slot < 0 || slot >= SlotCount) throw new ArgumentOutOfRangeException("slot");
            FileInfo fi = new FileInfo(sourcePath);
            if (!fi.Exists) throw new FileNotFoundException("O arquivo escolhido não existe mais.", sourcePath);
            if (fi.Length == 0) throw new InvalidDataException("O arquivo escolhido está vazio.");
            if (fi.Length > MaxBytes) throw new InvalidDataException("O efeito deve ter até 10 MB.");
            lock (Gate)
            {
                Dictionary<string, Entry> all = Load();
                string stored = "efeito-" + (slot + 1) + "-" + DateTime.UtcNow.Ticks + fi.Extension.ToLowerInvariant();
                File.Copy(fi.FullName, Path.Combine(Dir, stored), true);
                Entry old;
                if (all.TryGetValue(slot.ToString(), out old) && old != null) DeleteCopy(old.file);
                all[slot.ToString()] = new Entry { file = stored, name = Path.GetFileNameWithoutExtension(fi.Name) };
                Save(all);
            }
        }

        /// <summary>Empties the slot and deletes its stored copy.</summary>
        public static void Remove(int slot)
        {
            lock (Gate)
            {
                Dictionary<string, Entry> all = Load();
                Entry old;
                if (!all.TryGetValue(slot.ToString(), out old)) return;
                all.Remove(slot.ToString());
                Save(all);
                if (old != null) DeleteCopy(old.file);
            }
        }

        /// <summary>The first slot without a clip, or -1 when all nine are filled.</summary>
        public static int FirstEmptySlot()
        {
            for (int i = 0; i < SlotCount; i++)
                if (FileOf(i) == null) return i;
            return -1;
        }

        private static void DeleteCopy(string file)
        {
            if (string.IsNullOrEmpty(file)) return;
            try { File.Delete(Path.Combine(Dir, Path.GetFileName(file))); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static Dictionary<string, Entry> Load()
        {
            try
            {
                if (!File.Exists(IndexPath)) return new Dictionary<string, Entry>();
                var all = new JavaScriptSerializer().Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexPath));
                return all ?? new Dictionary<string, Entry>();
            }
            catch (Exception ex)
            {
                // A damaged index reads as an empty board instead of breaking every effect key.
                ErrorLog.Write(ex);
                return new Dictionary<string, Entry>();
            }
        }

        private static void Save(Dictionary<string, Entry> all)
        {
            string tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(all));
            if (File.Exists(IndexPath)) File.Delete(IndexPath);
            File.Move(tmp, IndexPath);
        }

        /// <summary>One slot in efeitos.json.</summary>
        public class Entry
        {
            public string file { get; set; }
            public string name { get; set; }
        }
    }
}
