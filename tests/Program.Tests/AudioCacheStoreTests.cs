/*
 * Checks the audio cache store inside a fresh data folder for each test. File names come from a
 * cleaned key plus an extension picked from the content type, and the stats and clear calls work
 * on the files saved there.
 */
using System;
using System.IO;
using Xunit;

namespace QuaroNia.Tests
{
    public class AudioCacheStoreTests : IDisposable
    {
        private readonly TestDataDir _dir = new TestDataDir();

        public void Dispose() { _dir.Dispose(); }

        [Fact]
        public void PathDependsOnCodecAndKeepsTheKeyInTheCacheFolder()
        {
            // Slashes, backslashes and colons in the key become underscores. The content type is
            // expected to match regardless of case and parameters, so an OGG type with codecs
            // still gives .ogg.
            Assert.Equal(Path.Combine(AudioCacheStore.CacheDir, "room_1_rec_2.ogg"), AudioCacheStore.GetPath("room/1\\rec:2", "audio/OGG; codecs=opus"));
            Assert.EndsWith(".webm", AudioCacheStore.GetPath("note", "audio/webm"));
            // A null content type gives the same .webm as audio/webm.
            Assert.EndsWith(".webm", AudioCacheStore.GetPath("note", null));
        }

        [Fact]
        public void StatsCountSavedFilesAndClearEmptiesTheCache()
        {
            AudioCacheStore.SaveBytes("a", "ogg", new byte[1536]);
            AudioCacheStore.SaveBytes("b", "webm", new byte[100]);
            // Saving key b again replaces its file, so the stats are 2 files and 1536 + 200 = 1736
            // bytes.
            AudioCacheStore.SaveBytes("b", "webm", new byte[200]);

            AudioCacheStore.GetStats(out int count, out long bytes);
            Assert.Equal(2, count);
            Assert.Equal(1736, bytes);

            AudioCacheStore.ClearAll();
            AudioCacheStore.GetStats(out count, out bytes);
            Assert.Equal(0, count);
            Assert.Equal(0, bytes);
        }
    }
}
