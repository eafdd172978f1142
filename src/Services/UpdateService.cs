using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace QuavaRix.Services
{
    /// <summary>What the last update check found.</summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        /// <summary>The manifest has no parseable [Program] Version or no Url.</summary>
        public bool IsManifestInvalid { get; set; }
        public bool IsProgramUpdateAvailable { get; set; }
    }

    /// <summary>
    /// Checks the vendor's manifest for a newer build, downloads it and lets the new build copy
    /// itself over the program folder once this process has ended.
    /// </summary>
    public static class UpdateService
    {
        public const string CurrentVersion = "2.4";

        /// <summary>
        /// The manifest is INI text: [Program] Version=…, Url=… (a zip of the program folder) and
        /// optionally [TabDescr] Url=…. A test or a run may point this at another address.
        /// </summary>
        public static string ManifestUrl = "https://vendor.example/software/swlite-update.ini";

        private const string UpdaterArg = "--update";
        private const string ExeName = "QuavaRix.exe";
        /// <summary>Relative, like CalibrationService.Load's default, so both name the same file.</summary>
        private const string TabDescrFile = "TabDescr.ini";

        public static UpdateInfo Latest { get; private set; }

        /// <summary>
        /// Null when the manifest cannot be downloaded. TabDescr.ini is updated independently of
        /// the program: its failure changes nothing else.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            string manifestFile = Path.GetTempFileName();
            try
            {
                // The splash waits for this check, so the timeout is short.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    File.WriteAllText(manifestFile, await http.GetStringAsync(ManifestUrl));
                    var ini = IniFile.Read(manifestFile);
                    string version = IniFile.Get(ini, "Program", "Version");
                    string url = IniFile.Get(ini, "Program", "Url");
                    bool valid = Version.TryParse(version, out Version newVersion) && url.Length > 0;
                    var info = new UpdateInfo
                    {
                        Version = version,
                        Url = url,
                        IsManifestInvalid = !valid,
                        IsProgramUpdateAvailable = valid && newVersion > Version.Parse(CurrentVersion)
                    };
                    await _UpdateTabDescrAsync(http, IniFile.Get(ini, "TabDescr", "Url"));
                    Latest = info;
                    return info;
                }
            }
            catch { return null; }
            finally { try { File.Delete(manifestFile); } catch { } }
        }

        private static async Task _UpdateTabDescrAsync(HttpClient http, string url)
        {
            if (url.Length == 0) return;
            try
            {
                byte[] data = await http.GetByteArrayAsync(url);
                if (!File.Exists(TabDescrFile) || !File.ReadAllBytes(TabDescrFile).SequenceEqual(data))
                    File.WriteAllBytes(TabDescrFile, data);
            }
            catch { }
        }

        /// <summary>
        /// Unpacks the new build into a temporary folder and starts its QuavaRix.exe with the
        /// updater arguments. True once it is started; the caller then shuts down.
        /// </summary>
        public static async Task<bool> DownloadAndInstallAsync(UpdateInfo info)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "SWLiteUpdate");
                string zip = dir + ".zip";
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                    File.WriteAllBytes(zip, await http.GetByteArrayAsync(info.Url));
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                ZipFile.ExtractToDirectory(zip, dir);
                // A trailing backslash would escape the closing quote on the command line.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                Process.Start(new ProcessStartInfo(Path.Combine(dir, ExeName),
                    $"{UpdaterArg} {Process.GetCurrentProcess().Id} \"{appDir}\"") { UseShellExecute = false });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// False unless args are "--update &lt;process id&gt; &lt;program folder&gt;". Then this is
        /// the new build: it waits for the old process to end, copies its own folder over the
        /// program folder, starts the program there and returns true.
        /// </summary>
        public static bool TryRunUpdater(string[] args)
        {
            if (args == null || args.Length != 3 || args[0] != UpdaterArg || !int.TryParse(args[1], out int pid))
                return false;
            // GetProcessById throws when the process has already ended.
            try { using (var old = Process.GetProcessById(pid)) old.WaitForExit(30000); } catch { }
            try
            {
                string source = AppDomain.CurrentDomain.BaseDirectory;
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string dest = Path.Combine(args[2], file.Substring(source.Length).TrimStart('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(file, dest, true);
                }
                Process.Start(new ProcessStartInfo(Path.Combine(args[2], ExeName)) { UseShellExecute = false });
            }
            catch { }
            return true;
        }
    }
}
