/*
 * Holds one meter's connection, auto-save and display settings as plain settable properties, each
 * starting at a default value.
 */
namespace QuavaRix.Models
{
    /// <summary>
    /// One device's [DeviceN] section of SWLite.ini. The defaults equal those of
    /// MainWindow.LoadSettings.
    /// </summary>
    public class DeviceConfig
    {
        public string Name { get; set; } = "";
        public string Port { get; set; } = "";
        public int BaudRate { get; set; } = 19200;
        public int StopBits { get; set; } = 1;
        public int SlaveId { get; set; } = 127;
        public string AutoSavePath { get; set; } = "";
        public int AutoSaveIntervalSeconds { get; set; } = 60;
        public bool AutoSaveEnabled { get; set; }
        /// <summary>
        /// Each Scale pair lies 10 units outside its Y pair: humidity 0..100 against -10..110,
        /// temperature -40..80 against -50..90.
        /// </summary>
        public double HumYMin { get; set; } = 0;
        public double HumYMax { get; set; } = 100;
        public double TempYMin { get; set; } = -40;
        public double TempYMax { get; set; } = 80;
        public double HumScaleMin { get; set; } = -10;
        public double HumScaleMax { get; set; } = 110;
        public double TempScaleMin { get; set; } = -50;
        public double TempScaleMax { get; set; } = 90;
    }
}
