/*
 * Tests UpdateService against a local HTTP server. The constructor finds a free loopback port,
 * starts an HttpListener there, runs the serve loop in the background and points the static
 * ManifestUrl at it. The loop answers /manifest.ini with _manifest as UTF-8 and any other path
 * with the raw _file bytes. Tests set those fields before each call. xUnit builds a fresh instance
 * per test, so each test gets its own port. Dispose closes the listener, which ends the loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QuavaRix.Services;
using Xunit;

namespace QuavaRix.Tests
{
    /// <summary>
    /// ManifestUrl is static, so these tests share one class and run one after another. A local
    /// HttpListener on 127.0.0.1 serves the manifests.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _base;
        /// <summary>
        /// Both fields are read by the serve loop at request time, so a test can change them
        /// between calls.
        /// </summary>
        private string _manifest = "";
        private byte[] _file = new byte[0];

        public UpdateServiceTests()
        {
            _base = $"http://127.0.0.1:{_FreePort()}/";
            _listener.Prefixes.Add(_base);
            _listener.Start();
            Task.Run(_Serve);
            UpdateService.ManifestUrl = _base + "manifest.ini";
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port. Stopping the listener releases the port for
        /// HttpListener or, in the failure test, leaves it with nothing listening.
        /// </summary>
        private static int _FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task _Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                byte[] body = ctx.Request.Url.AbsolutePath == "/manifest.ini" ? Encoding.UTF8.GetBytes(_manifest) : _file;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public async Task CheckAsync_ComparesTheManifestVersion_AndFlagsABadManifest()
        {
            // 99.1 is above the current version, so an update is reported.
            _manifest = "[Program]\nVersion=99.1\nUrl=" + _base + "new.zip\n";
            var info = await UpdateService.CheckAsync();
            Assert.True(info.IsProgramUpdateAvailable);
            Assert.False(info.IsManifestInvalid);
            Assert.Equal("99.1", info.Version);
            // CheckAsync also stores its result in Latest.
            Assert.Same(info, UpdateService.Latest);

            // A manifest with the running version reports no update.
            _manifest = "[Program]\nVersion=" + UpdateService.CurrentVersion + "\nUrl=" + _base + "new.zip\n";
            Assert.False((await UpdateService.CheckAsync()).IsProgramUpdateAvailable);

            // A body that is not an ini gives a result flagged invalid, not null.
            _manifest = "<html>Not found</html>";
            info = await UpdateService.CheckAsync();
            Assert.True(info.IsManifestInvalid);
            Assert.False(info.IsProgramUpdateAvailable);

            // Nothing listens on this new port, so the request fails and CheckAsync gives null.
            UpdateService.ManifestUrl = $"http://127.0.0.1:{_FreePort()}/manifest.ini";
            Assert.Null(await UpdateService.CheckAsync());
        }

        [Fact]
        public async Task CheckAsync_ReplacesTabDescrNamedByTheManifest()
        {
            // A [TabDescr] Url in the manifest makes CheckAsync download that file over
            // TabDescr.ini in the working directory.
            _manifest = "[Program]\nVersion=1.0\nUrl=x\n[TabDescr]\nUrl=" + _base + "TabDescr.ini\n";
            _file = Encoding.UTF8.GetBytes("[TableDescription]\n1111=Пшеница\n");
            File.WriteAllText("TabDescr.ini", "[TableDescription]\n1111=old\n");
            try
            {
                Assert.NotNull(await UpdateService.CheckAsync());
                // Load indexes entries by their numeric key, so 1111 shows the downloaded name,
                // not "old".
                Assert.Equal("Пшеница", CalibrationService.Load("TabDescr.ini")[1111]);
            }
            finally { File.Delete("TabDescr.ini"); }
        }

        [Fact]
        public async Task DownloadAndInstall_StartsTheNewBuildWithUpdaterArguments()
        {
            // The "new build" is a script named QuavaRix.exe that records its arguments.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                var entry = archive.CreateEntry("QuavaRix.exe");
                // The Unix mode sits in the top 16 bits of the external attributes: octal 755 is
                // 493, shifted left 16. This keeps the extracted script executable.
                entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                using (var w = new StreamWriter(entry.Open()))
                    w.Write("#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
            }
            _file = zip.ToArray();
            // The script writes "$0.args" beside itself, so this path is where the zip is
            // extracted.
            string argsFile = Path.Combine(Path.GetTempPath(), "SWLiteUpdate", "QuavaRix.exe.args");

            Assert.True(await UpdateService.DownloadAndInstallAsync(new UpdateInfo { Url = _base + "new.zip" }));
            // The new build is started without waiting, so this polls up to 50 × 100 ms, about 5
            // s, for the args file.
            for (int i = 0; i < 50 && !File.Exists(argsFile); i++) await Task.Delay(100);
            // The updater gets --update, this process's id and the program folder without a
            // trailing slash.
            string expected = $"--update {Environment.ProcessId} {AppContext.BaseDirectory.TrimEnd('/')}";
            Assert.Equal(expected, File.ReadAllText(argsFile).Trim());

            _file = Encoding.UTF8.GetBytes("not a zip");
            // Bytes that are not a zip make the install return false.
            Assert.False(await UpdateService.DownloadAndInstallAsync(new UpdateInfo { Url = _base + "new.zip" }));
        }

        [Fact]
        public void TryRunUpdater_OnlyForUpdaterArgs_CopiesItsFolderOverTheProgram()
        {
            Assert.False(UpdateService.TryRunUpdater(new string[0]));
            // An argument list with a non-numeric process id is not run as the updater.
            Assert.False(UpdateService.TryRunUpdater(new[] { "--update", "x", "/tmp" }));

            // This process has already ended, so its id names a program that has exited.
            Process ended = Process.Start("true");
            ended.WaitForExit();
            string target = Path.Combine(Path.GetTempPath(), "swlite-target-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The folder copied is the running build's folder, so the test assemblies appear
                // in the target.
                Assert.True(UpdateService.TryRunUpdater(new[] { "--update", ended.Id.ToString(), target }));
                Assert.True(File.Exists(Path.Combine(target, "QuavaRix.Tests.dll")));
                Assert.True(File.Exists(Path.Combine(target, "DeviceSim.dll")));
            }
            finally { Directory.Delete(target, true); }
        }
    }
}
