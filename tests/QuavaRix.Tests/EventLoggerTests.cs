/*
 * Checks that EventLogger writes a Markdown file per serial under a relative path, with a heading
 * and table header before event rows, and writes nothing for a blank serial.
 */
using System;
using System.IO;
using QuavaRix.Services;
using Xunit;

namespace QuavaRix.Tests
{
    public class EventLoggerTests
    {
        [Fact]
        public void Session_WritesHeaderThenRows_AndClearLogDeletesTheFile()
        {
            // A random serial keeps each run's file apart from earlier ones.
            string serial = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string path = EventLogger.GetFilePath(serial);
            Assert.Equal("SW Lite Log [" + serial + "].md", path);

            EventLogger.StartSession(serial, "Влагомер 1", "COM3", 19200);
            EventLogger.Log(serial, "🚨 ТРЕВОГА: a | b");
            string[] lines = File.ReadAllLines(path);

            Assert.StartsWith("## ", lines[1]);
            Assert.EndsWith("| Влагомер 1 | С/Н: " + serial, lines[1]);
            Assert.Equal("| Время    | Событие |", lines[3]);
            Assert.EndsWith("| ▶ Подключение (COM3, 19200 бод) |", lines[5]);
            Assert.EndsWith("| 🚨 ТРЕВОГА: a | b |", lines[6]);

            EventLogger.ClearLog(serial);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void BlankSerial_WritesNothing()
        {
            // A space-only serial counts as blank, like an empty one.
            EventLogger.StartSession(" ", "Влагомер 1", "COM3", 19200);
            EventLogger.Log("", "x");
            Assert.False(File.Exists(EventLogger.GetFilePath(" ")));
            Assert.False(File.Exists(EventLogger.GetFilePath("")));
        }
    }
}
