/*
 * Checks AppSettings.Normalize, which clamps NumDevices into 1..8 and makes Devices exactly that
 * long, keeping existing entries and filling gaps with default DeviceConfig objects named by
 * position.
 */
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Models;
using Xunit;

namespace QuavaRix.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void Normalize_ClampsCount_AndPadsDevicesWithNumberedDefaults()
        {
            // With Devices null and a count of 12, the count drops to 8 and eight numbered
            // defaults are built.
            var s = new AppSettings { NumDevices = 12, Devices = null };
            s.Normalize();

            Assert.Equal(8, s.NumDevices);
            Assert.Equal(Enumerable.Range(1, 8).Select(i => "Влагомер " + i), s.Devices.Select(d => d.Name));
            Assert.Equal(19200, s.Devices[7].BaudRate);
            Assert.Equal(127, s.Devices[7].SlaveId);

            // Zero is raised to 1, the lower bound.
            s.NumDevices = 0;
            s.Normalize();
            Assert.Equal(1, s.NumDevices);
            Assert.Single(s.Devices);
        }

        [Fact]
        public void Normalize_KeepsExistingDevices_AndDropsExtraOnes()
        {
            var first = new DeviceConfig { Name = "A", Port = "COM3" };
            var s = new AppSettings
            {
                NumDevices = 2,
                Devices = new List<DeviceConfig> { first, new DeviceConfig { Name = "B" }, new DeviceConfig { Name = "C" } }
            };
            s.Normalize();

            // Assert.Same expects the very same object back, and entry C goes because the count is
            // 2.
            Assert.Same(first, s.Devices[0]);
            Assert.Equal(new[] { "A", "B" }, s.Devices.Select(d => d.Name));
        }
    }
}
