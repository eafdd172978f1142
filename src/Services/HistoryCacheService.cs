using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuavaRix.Services
{
    /// <summary>
    /// Keeps each panel's history on disk so that it survives a restart: one text file per key
    /// ("Device1".."Device8") beside SWLite.ini, one "time;humidity;temperature" line per point in
    /// the invariant culture.
    /// </summary>
    internal static class HistoryCacheService
    {
        private static readonly object _lock = new object();
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private static string _GetFilePath(string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "History " + key + ".txt");
        }

        private static string _FormatLine(DevicePanel.MeasurePoint pt)
        {
            var inv = CultureInfo.InvariantCulture;
            return pt.Time.ToString(TimeFormat, inv) + ";" + pt.Hum.ToString("R", inv) + ";" + pt.Temp.ToString("R", inv);
        }

        /// <summary>Called from the poll thread; an I/O error only loses this point.</summary>
        public static void Append(string key, DevicePanel.MeasurePoint pt)
        {
            if (string.IsNullOrEmpty(key)) return;
            try { lock (_lock) File.AppendAllText(_GetFilePath(key), _FormatLine(pt) + Environment.NewLine); }
            catch { }
        }

        /// <summary>
        /// The points at or after since, in time order; damaged lines are skipped. The file is
        /// rewritten with just these points, so it does not grow past the chart window.
        /// </summary>
        public static DevicePanel.MeasurePoint[] Load(string key, DateTime since)
        {
            var points = new List<DevicePanel.MeasurePoint>();
            if (string.IsNullOrEmpty(key)) return points.ToArray();
            var inv = CultureInfo.InvariantCulture;
            try
            {
                lock (_lock)
                {
                    string path = _GetFilePath(key);
                    if (!File.Exists(path)) return points.ToArray();
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] p = line.Split(';');
                        if (p.Length == 3 &&
                            DateTime.TryParseExact(p[0], TimeFormat, inv, DateTimeStyles.None, out DateTime time) &&
                            double.TryParse(p[1], NumberStyles.Float, inv, out double hum) &&
                            double.TryParse(p[2], NumberStyles.Float, inv, out double temp) &&
                            time >= since)
                            points.Add(new DevicePanel.MeasurePoint { Time = time, Hum = hum, Temp = temp });
                    }
                    points = points.OrderBy(pt => pt.Time).ToList();
                    File.WriteAllLines(path, points.Select(_FormatLine));
                }
            }
            catch { }
            return points.ToArray();
        }

        /// <summary>Deletes the key's file; true also when there was none, false on failure.</summary>
        public static bool Clear(string key)
        {
            try
            {
                lock (_lock) File.Delete(_GetFilePath(key));
                return true;
            }
            catch { return false; }
        }
    }
}
