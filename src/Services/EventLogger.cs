/*
 * Appends per-device event records, as a Markdown table, to a file named from the device serial
 * number and resolved against the current directory. StartSession writes a dated heading, the
 * table header and a connection row; Log appends one row per event; ClearLog deletes the file. All
 * three share one lock, so rows from different threads do not interleave, and they swallow any I/O
 * error. A null or blank serial makes each call do nothing.
 */
using System;
using System.IO;
using System.Text;

namespace QuavaRix.Services
{
    public static class EventLogger
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; the size is checked only when a session starts.
        /// </summary>
        private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 МБ

        public static string GetFilePath(string serialNumber)
        {
            return "SW Lite Log [" + serialNumber + "].md";
        }

        public static void StartSession(string serialNumber, string deviceName, string port, int baudRate)
        {
            if (string.IsNullOrWhiteSpace(serialNumber)) return;
            try
            {
                lock (_lock)
                {
                    string filePath = GetFilePath(serialNumber);

                    // An oversized log is deleted outright before the new header, so it starts
                    // over rather than being trimmed.
                    if (File.Exists(filePath) && new FileInfo(filePath).Length > MaxFileSizeBytes)
                        File.Delete(filePath);

                    // The leading newline separates the new heading from the last row of the
                    // previous session's table.
                    string header =
                        $"\n## {DateTime.Now:dd.MM.yyyy HH:mm:ss} | {deviceName} | С/Н: {serialNumber}\n\n" +
                        "| Время    | Событие |\n|----------|---------|\n" +
                        $"| {DateTime.Now:HH:mm:ss} | ▶ Подключение ({port}, {baudRate} бод) |\n";
                    File.AppendAllText(filePath, header, Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void Log(string serialNumber, string action)
        {
            if (string.IsNullOrWhiteSpace(serialNumber)) return;
            try
            {
                lock (_lock)
                {
                    string filePath = GetFilePath(serialNumber);
                    // Each row carries only the time of day; the date comes from the heading of
                    // the session it falls under.
                    File.AppendAllText(filePath,
                        $"| {DateTime.Now:HH:mm:ss} | {action} |\n",
                        Encoding.UTF8);
                }
            }
            catch { }
        }

        public static void ClearLog(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber)) return;
            try
            {
                lock (_lock)
                {
                    string filePath = GetFilePath(serialNumber);
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
            }
            catch { }
        }
    }
}
