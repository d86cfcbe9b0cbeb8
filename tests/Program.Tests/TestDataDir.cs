using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroNia.Tests
{
    /// <summary>
    /// Points the app's data folder (LocalApplicationData) at a fresh temporary folder through
    /// the environment, for the length of one test, and removes it afterwards.
    /// </summary>
    public sealed class TestDataDir : IDisposable
    {
        private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");

        public TestDataDir()
        {
            Root = Path.Combine(Path.GetTempPath(), "quaronia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
        }

        public string Root { get; }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldXdg);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", _oldLocal);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
