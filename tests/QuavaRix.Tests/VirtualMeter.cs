using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QuavaRix.Tests
{
    /// <summary>
    /// A socat pty pair with the meter stand-in (DeviceSim) on one end; Port is the other end,
    /// for the program. Dispose ends both processes.
    /// </summary>
    public class VirtualMeter : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "swlite-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat, _sim;

        public string Port => Path.Combine(_dir, "program");

        public VirtualMeter() : this("") { }

        protected VirtualMeter(string simArgs)
        {
            Directory.CreateDirectory(_dir);
            string meterEnd = Path.Combine(_dir, "meter");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={meterEnd} pty,raw,echo=0,link={Port}");
            for (int i = 0; i < 50 && !(File.Exists(meterEnd) && File.Exists(Port)); i++) Thread.Sleep(100);

            _sim = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(AppContext.BaseDirectory, "DeviceSim.dll")}\" {meterEnd} {simArgs}")
            { RedirectStandardOutput = true });
            // The stand-in prints its first line once its port is open.
            if (_sim.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("DeviceSim did not start");
        }

        public void Dispose()
        {
            foreach (var p in new[] { _sim, _socat })
            {
                try { p.Kill(); p.WaitForExit(); } catch { }
                p.Dispose();
            }
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    public class V1Meter : VirtualMeter
    {
        public V1Meter() : base("--v1") { }
    }
}
