/*
 * Runs the server project as a child dotnet process for tests. The constructor builds the dll when
 * needed, picks a free loopback port, passes each setting as a command-line switch and polls the
 * version endpoint until it answers. The fixture below starts one such server with an admin email,
 * an update file and a music folder. The collection definition makes every test tagged "server"
 * share that one process, and Dispose kills it and deletes the temporary folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace QuaroNia.Tests
{
    /// <summary>
    /// The stand-in server of stubs/server, built when its dll is missing or older than its
    /// sources, started on 127.0.0.1 with a free port and the given settings, and stopped on
    /// Dispose.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// Serializes builds so two servers starting at once never run dotnet build on the project
        /// together.
        /// </summary>
        private static readonly object BuildGate = new object();
        private readonly Process _process;
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Each server gets its own storage folder, passed as Storage:Dir and deleted on Dispose.
        /// </summary>
        private readonly string _storage = Path.Combine(Path.GetTempPath(), "quaronia-standin-files-" + Guid.NewGuid().ToString("N"));

        public StandInServer(params string[] settings)
        {
            string dll = EnsureBuilt();
            // Port 0 lets the OS choose a free port; the listener stops at once so the server can
            // bind to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(_storage);
            // Every setting becomes a quoted switch, so "Key=Value" is passed as "--Key=Value".
            var start = Dotnet("\"" + dll + "\" --urls " + Url + " \"--Storage:Dir=" + _storage + "\" "
                + string.Join(" ", settings.Select(s => "\"--" + s + "\"")));
            start.WorkingDirectory = Path.GetDirectoryName(dll);
            _process = Process.Start(start);
            // Both streams append to one log under a lock, because the two events can fire on
            // different threads; the log appears only if start-up fails.
            _process.OutputDataReceived += (o, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.ErrorDataReceived += (o, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            using (var http = new HttpClient())
            {
                // Polls every 100 ms for up to 60 seconds and stops early if the process has
                // exited.
                for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(100))
                {
                    if (_process.HasExited || DateTime.UtcNow > until)
                        throw new InvalidOperationException("O servidor substituto não respondeu:\n" + _log);
                    // A refused connection surfaces from .Result as an AggregateException and just
                    // means the server is not listening yet; a non-success status also keeps
                    // polling.
                    try { if (http.GetAsync(Url + "/v1/client/version").Result.IsSuccessStatusCode) break; }
                    catch (AggregateException) { }
                }
            }
        }

        public string Url { get; }

        /// <summary>
        /// Each call makes a separate client for the same Url; SignUpAsync takes one per account.
        /// </summary>
        public ApiClient Client() { return new ApiClient(Url); }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process ends between the check and the
            // call; that is ignored, and the wait allows up to ten seconds.
            try { if (!_process.HasExited) _process.Kill(); } catch (InvalidOperationException) { }
            _process.WaitForExit(10000);
            _process.Dispose();
            try { Directory.Delete(_storage, true); } catch (IOException) { }
        }

        private static ProcessStartInfo Dotnet(string arguments)
        {
            // DOTNET_HOST_PATH is used when set; otherwise dotnet is looked up on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The test run's own build settings must not leak into the server's build.
            foreach (string key in start.EnvironmentVariables.Keys.Cast<string>().ToList())
                if (key.StartsWith("MSBUILD", StringComparison.OrdinalIgnoreCase) || key.StartsWith("VSTEST", StringComparison.OrdinalIgnoreCase))
                    start.EnvironmentVariables.Remove(key);
            return start;
        }

        private static string EnsureBuilt()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until a folder holds stubs/server/Server.csproj.
            // TrimEnd drops a trailing separator so GetDirectoryName moves to the real parent, and
            // at the root it returns null.
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "server", "Server.csproj")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            if (dir == null) throw new InvalidOperationException("stubs/server não encontrado.");
            string server = Path.Combine(dir, "stubs", "server");
            string dll = Path.Combine(server, "bin", "Debug", "net10.0", "QuaroNia.StandIn.dll");
            lock (BuildGate)
            {
                // Only files directly in the project folder set the newest time, not subfolders;
                // the csproj found above means Max never sees an empty list.
                DateTime newest = Directory.GetFiles(server).Select(File.GetLastWriteTimeUtc).Max();
                // A dll at least as new as the newest of those files skips the build.
                if (File.Exists(dll) && File.GetLastWriteTimeUtc(dll) >= newest) return dll;
                // -nodeReuse:false keeps MSBuild from leaving worker nodes running after the
                // build.
                using (var build = Process.Start(Dotnet("build \"" + Path.Combine(server, "Server.csproj") + "\" -c Debug -nologo -nodeReuse:false")))
                {
                    // Both streams are read asynchronously before waiting, so a full pipe cannot
                    // stall the build.
                    Task<string> output = build.StandardOutput.ReadToEndAsync(), errors = build.StandardError.ReadToEndAsync();
                    build.WaitForExit();
                    if (build.ExitCode != 0) throw new InvalidOperationException("Falha ao compilar o servidor substituto:\n" + output.Result + errors.Result);
                }
                return dll;
            }
        }
    }

    /// <summary>The stand-in shared by the job tests, with an admin, an update file and a music library.</summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string AdminEmail = "admin@teste.local", VoiceSecret = "segredo-de-teste";
        private static int _count;

        public ServerFixture()
        {
            Data = Path.Combine(Path.GetTempPath(), "quaronia-standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Data, "musicas", "Classicos"));
            Installer = new byte[200000];
            // A fixed seed gives the same 200,000 bytes on every run; they stay available through
            // Installer.
            new Random(7).NextBytes(Installer);
            File.WriteAllBytes(Path.Combine(Data, "QuaroNia-9.0.0.exe"), Installer);
            // Two tracks go in the Classicos subfolder and one at the library root.
            foreach (string f in new[] { "Classicos/Aurora.mp3", "Classicos/Brisa.mp3", "Solo de piano.ogg" })
                File.WriteAllBytes(Path.Combine(Data, "musicas", f), new byte[] { 1, 2, 3 });
            Server = new StandInServer("Admin:Emails:0=" + AdminEmail, "Client:LatestVersion=9.0.0",
                "Client:UpdateFile=" + Path.Combine(Data, "QuaroNia-9.0.0.exe"), "Music:LibraryDir=" + Path.Combine(Data, "musicas"),
                "LiveKit:ApiKey=chave-de-teste", "LiveKit:ApiSecret=" + VoiceSecret, "LiveKit:Url=ws://127.0.0.1:7880");
        }

        public string Data { get; }
        public byte[] Installer { get; }
        public StandInServer Server { get; }

        /// <summary>Registers a new account and signs it in; an admin when the name is "admin".</summary>
        public async Task<(ApiClient Api, ProfileDto Me)> SignUpAsync(string name)
        {
            int n = Interlocked.Increment(ref _count);
            // Only the name admin maps to AdminEmail, the address the Admin:Emails setting names.
            string email = name == "admin" ? AdminEmail : name + n + "@teste.local";
            var api = Server.Client();
            try { await api.RegisterAsync(email, name + n, "senha-segura"); }
            catch (ApiException ex) when (ex.StatusCode == 409 && name == "admin") { }
            await api.LoginAsync(email, "senha-segura", false);
            return (api, await api.GetMeAsync());
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
}
