/*
 * Tests how user preferences load, clamp and save, each inside a fresh data folder, plus a
 * config.json beside the test binaries that can override the saved server address. Out-of-range or
 * blank values and unreadable JSON give defaults, the 128k bitrate migration runs once and is
 * recorded, and only http or https addresses from config.json win over the saved one.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace QuaroNia.Tests
{
    public class UserPrefsTests : IDisposable
    {
        private readonly TestDataDir _dir = new TestDataDir();
        /// <summary>
        /// config.json sits in the binaries folder, outside the temporary data folder, so Dispose
        /// deletes it itself.
        /// </summary>
        private readonly string _configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        public void Dispose()
        {
            File.Delete(_configPath);
            _dir.Dispose();
        }

        private static void WritePrefs(string json)
        {
            File.WriteAllText(UserPrefs.PrefsPath, json);
        }

        [Fact]
        public void OutOfRangeValuesFallBackToTheirDefaults()
        {
            // 250 and 101 are too high, walkie is not a known mode, the theme is only a space and
            // the address is empty, so each takes its default; 48000 also comes back as 128000.
            WritePrefs("{\"FontScale\":250,\"Bitrate\":48000,\"Quality128Applied\":true,\"EarconVolume\":101,\"PttMode\":\"walkie\",\"Theme\":\" \",\"ApiBaseUrl\":\"\"}");
            var loaded = UserPrefs.Load();
            Assert.Equal(100, loaded.FontScale);
            Assert.Equal(128000, loaded.Bitrate);
            Assert.Equal(70, loaded.EarconVolume);
            Assert.Equal("handsfree", loaded.PttMode);
            Assert.Equal("dark", loaded.Theme);
            Assert.Equal("https://api.chatvoz.example", loaded.ApiBaseUrl);

            // Values just below range reset too (99, -1), while 16000 is kept because the
            // migration is already marked applied.
            WritePrefs("{\"FontScale\":99,\"Bitrate\":16000,\"Quality128Applied\":true,\"EarconVolume\":-1}");
            loaded = UserPrefs.Load();
            Assert.Equal(100, loaded.FontScale);
            Assert.Equal(16000, loaded.Bitrate);
            Assert.Equal(70, loaded.EarconVolume);
        }

        [Fact]
        public void The128kMigrationRunsOnceAndIsSaved()
        {
            // With the flag false, loading raises the bitrate to 128000 and sets the flag.
            WritePrefs("{\"Bitrate\":16000,\"Quality128Applied\":false}");
            var first = UserPrefs.Load();
            Assert.Equal(128000, first.Bitrate);
            Assert.True(first.Quality128Applied);

            first.Bitrate = 24000;
            Assert.True(first.Save());
            // The reload keeps 24000 because the saved flag stops the migration from running
            // again.
            Assert.Equal(24000, UserPrefs.Load().Bitrate);
        }

        [Fact]
        public void CorruptPrefsGiveDefaults()
        {
            // Malformed JSON gives the same defaults as a fresh preferences object rather than an
            // exception.
            WritePrefs("{ not json");
            var loaded = UserPrefs.Load();
            Assert.Equal(100, loaded.FontScale);
            Assert.Equal(128000, loaded.Bitrate);
            Assert.Equal("handsfree", loaded.PttMode);
        }

        [Fact]
        public void ConfigJsonOverridesTheServerAddressOnlyWithHttpUrls()
        {
            new UserPrefs { ApiBaseUrl = "https://saved.example" }.Save();
            // Spaces around the config address are trimmed before it is used.
            File.WriteAllText(_configPath, new JavaScriptSerializer().Serialize(new { api_base_url = " http://127.0.0.1:5080 " }));
            Assert.Equal("http://127.0.0.1:5080", UserPrefs.Load().ApiBaseUrl);

            File.WriteAllText(_configPath, "{\"api_base_url\":\"ftp://other.example\"}");
            // A non-http scheme is ignored, so the saved address stays.
            Assert.Equal("https://saved.example", UserPrefs.Load().ApiBaseUrl);

            // With no preferences file, the config address still applies.
            File.Delete(UserPrefs.PrefsPath);
            File.WriteAllText(_configPath, "{\"api_base_url\":\"https://local.example\"}");
            Assert.Equal("https://local.example", UserPrefs.Load().ApiBaseUrl);
        }
    }
}
