/*
 * Holds the program's settings as properties with defaults, plus one DeviceConfig per meter in
 * Devices, which Normalize trims or pads to match NumDevices.
 */
using System.Collections.Generic;

namespace QuavaRix.Models
{
    /// <summary>
    /// Settings stored in SWLite.ini. The defaults equal those of MainWindow.LoadSettings.
    /// </summary>
    public class AppSettings
    {
        public int NMinutes { get; set; } = 30;
        public double UpdateInterval { get; set; } = 1.0;
        public int NumDevices { get; set; } = 1;
        public string Theme { get; set; } = "dark";
        public string Language { get; set; } = "ru-RU";
        public bool CombineCharts { get; set; } = true;
        public bool ChartAutoMode { get; set; } = true;
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = 1390;
        public double WindowHeight { get; set; } = 880;
        public string HkStartAll { get; set; } = "F5";
        public string HkStopAll { get; set; } = "F6";
        public string HkSettings { get; set; } = "F4";
        public string HkExplorer { get; set; } = "Ctrl+E";
        public string HkTutorial { get; set; } = "F1";
        public string HkTheme { get; set; } = "Ctrl+T";
        public bool AutoReconnect { get; set; } = true;
        public int AutoReconnectDelaySec { get; set; } = 5;

        private List<DeviceConfig> _devices = new List<DeviceConfig>();
        public List<DeviceConfig> Devices
        {
            get => _devices;
            // A null assignment becomes an empty list, so Normalize and other readers of Devices
            // never see null.
            set => _devices = value ?? new List<DeviceConfig>();
        }

        /// <summary>
        /// Clamps NumDevices to 1..8 and makes Devices hold exactly NumDevices entries: extra ones
        /// are dropped, missing ones are added as "Влагомер N" with default settings.
        /// </summary>
        public void Normalize()
        {
            // Clamping must come first: a negative NumDevices would give RemoveRange a negative
            // index and throw.
            if (NumDevices < 1) NumDevices = 1;
            if (NumDevices > 8) NumDevices = 8;
            // For example, NumDevices 3 with 5 entries gives RemoveRange(3, 2), which keeps the
            // first three.
            if (Devices.Count > NumDevices) Devices.RemoveRange(NumDevices, Devices.Count - NumDevices);
            // For example, 1 entry and NumDevices 3 adds "Влагомер 2" and "Влагомер 3", since each
            // name uses the count before its own add.
            while (Devices.Count < NumDevices)
                Devices.Add(new DeviceConfig { Name = $"Влагомер {Devices.Count + 1}" });
        }
    }
}
