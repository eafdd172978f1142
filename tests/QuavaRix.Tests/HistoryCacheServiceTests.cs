/*
 * Tests HistoryCacheService against its file on disk: points appended out of order, plus two
 * hand-written bad lines, must load back filtered by the since time and sorted with NaN kept, and
 * Clear must succeed both with and without a file.
 */
using System;
using System.IO;
using QuavaRix.Services;
using Xunit;

namespace QuavaRix
{
    // DevicePanel is a WPF control and cannot be linked here; this repeats only its MeasurePoint,
    // which HistoryCacheService stores.
    public partial class DevicePanel
    {
        internal struct MeasurePoint
        {
            public DateTime Time;
            public double Hum;
            public double Temp;
        }
    }
}

namespace QuavaRix.Tests
{
    public class HistoryCacheServiceTests
    {
        [Fact]
        public void Load_GivesThePointsSinceInTimeOrder_SkippingDamagedLines_AndClearDeletes()
        {
            // A GUID in the key gives each run its own file.
            string key = "Test" + Guid.NewGuid().ToString("N");
            DateTime now = new DateTime(2026, 3, 2, 12, 0, 0);
            // NaN survives because the "R" format writes it as text that invariant-culture
            // double.TryParse reads back.
            HistoryCacheService.Append(key, new DevicePanel.MeasurePoint { Time = now.AddMinutes(-1), Hum = 45.25, Temp = double.NaN });
            // At -40 minutes this point falls before the 30-minute bound and is dropped.
            HistoryCacheService.Append(key, new DevicePanel.MeasurePoint { Time = now.AddMinutes(-40), Hum = 10, Temp = 1 });
            HistoryCacheService.Append(key, new DevicePanel.MeasurePoint { Time = now.AddMinutes(-2), Hum = 44.5, Temp = -3.5 });
            string file = Path.Combine(AppContext.BaseDirectory, "History " + key + ".txt");
            // The first line has two fields and the second a non-numeric humidity, so Load skips
            // both.
            File.AppendAllText(file, "damaged;line\n2026-03-02 11:59:30.000;x;1\n");

            var points = HistoryCacheService.Load(key, now.AddMinutes(-30));

            // The -2 minute point must come first although it was appended after the -1 minute
            // one.
            Assert.Equal(2, points.Length);
            Assert.Equal(now.AddMinutes(-2), points[0].Time);
            Assert.Equal(-3.5, points[0].Temp);
            Assert.Equal(45.25, points[1].Hum);
            Assert.True(double.IsNaN(points[1].Temp));

            Assert.True(HistoryCacheService.Clear(key));
            // After Clear, Load finds no file and returns an empty array; the second Clear shows a
            // missing file still gives true.
            Assert.Empty(HistoryCacheService.Load(key, DateTime.MinValue));
            Assert.True(HistoryCacheService.Clear(key));
        }
    }
}
