/*
 * Tests ModbusService against a virtual meter reached through a pty path. The meter is shared by
 * the class's tests through the fixture. Each test opens its own ModbusService, connects at 19200
 * baud and talks to slave 127. The tests check version detection, measurement reads, and serial
 * and calibration reads and writes, and that failures come back as null or false rather than
 * throwing. The V1 test starts a separate meter that answers with the V1 register map.
 */
using QuavaRix.Services;
using Xunit;

namespace QuavaRix.Tests
{
    /// <summary>
    /// xUnit creates one VirtualMeter for all tests in this class and disposes it after the last
    /// one, so the tests share the same pty.
    /// </summary>
    public class ModbusServiceTests : IClassFixture<VirtualMeter>
    {
        /// <summary>
        /// The meter answers only at this id; id 5 is used below to get no answer.
        /// </summary>
        private const byte Slave = 127;
        private readonly VirtualMeter _meter;

        public ModbusServiceTests(VirtualMeter meter) { _meter = meter; }

        [Fact]
        public void V2Meter_ReadsMeasurementsSerialAndCalibrations_AndSwitchesTable()
        {
            using (var m = new ModbusService())
            {
                Assert.True(m.Connect(_meter.Port, 19200, 1));
                Assert.Equal(DeviceVersion.V2, m.DetectVersion(Slave));
                // The firmware string is checked only after DetectVersion has run.
                Assert.Equal("65.2", m.FirmwareVersionString);

                // Each field is nullable. Humidity and temperature are checked within a range, and
                // the other three are checked to six decimals.
                MeasurementData d = m.ReadAllMeasurements(Slave);
                Assert.InRange(d.Humidity.Value, 44.5, 45.5);
                Assert.InRange(d.Temperature.Value, 24.5, 25.7);
                Assert.Equal(1.3325, d.RefractiveIndex.Value, 6);
                Assert.Equal(50.123, d.AverageFrequency.Value, 6);
                Assert.Equal(49.876, d.CalibFrequency.Value, 6);

                Assert.Equal(12345, m.ReadSerial(Slave));
                Assert.Equal(3, m.ReadCalibCount(Slave));
                Assert.Equal(new ushort[] { 1111, 2222, 3333 }, m.ReadCalibList(Slave, 3));
                Assert.Equal(1, m.ReadActiveCalib(Slave));
                // After WriteActiveCalib(2), a raw write of 1 to holding register 164 reads back
                // as active calibration 1, so that register holds the active calibration on a V2
                // meter.
                Assert.True(m.WriteActiveCalib(Slave, 2));
                Assert.Equal(2, m.ReadActiveCalib(Slave));
                Assert.True(m.WriteSingle(Slave, 164, 1));
                Assert.Equal(1, m.ReadActiveCalib(Slave));
            }
        }

        [Fact]
        public void ProbePort_FindsTheMeterOnlyAtItsSlaveId()
        {
            // ProbePort is static and opens the port by itself; it returns whether a meter
            // answered, with its serial, or (false, 0).
            Assert.Equal((true, 12345), ModbusService.ProbePort(_meter.Port, 19200, Slave));
            Assert.Equal((false, 0), ModbusService.ProbePort(_meter.Port, 19200, 5));
        }

        [Fact]
        public void FailedReads_GiveNull_AndAMissingPortDoesNotConnect()
        {
            using (var m = new ModbusService())
            {
                Assert.True(m.Connect(_meter.Port, 19200, 1));
                // No answer from another slave id: the read times out.
                Assert.Null(m.ReadHumidity(5));
                // An address outside the meter's table gets exception 02.
                Assert.Null(m.ReadHolding(Slave, 2000, 1));
                // Writes to a slave that never answers give false, not an exception.
                Assert.False(m.WriteActiveCalib(5, 1));
                // The meter still answers after the failures.
                Assert.NotNull(m.ReadHumidity(Slave));
            }
            using (var m = new ModbusService())
            {
                // A path with no pty behind it makes Connect return false, and later reads give
                // null.
                Assert.False(m.Connect(_meter.Port + "-missing", 19200, 1));
                Assert.False(m.IsConnected);
                Assert.Null(m.ReadHumidity(Slave));
            }
        }

        [Fact]
        public void V1Meter_UsesTheV1RegisterMap()
        {
            // This meter lives only for this test and runs beside the shared fixture meter.
            using (var meter = new V1Meter())
            using (var m = new ModbusService())
            {
                Assert.True(m.Connect(meter.Port, 19200, 1));
                Assert.Equal(DeviceVersion.V1, m.DetectVersion(Slave));
                Assert.Equal("40", m.FirmwareVersionString);

                MeasurementData d = m.ReadAllMeasurements(Slave);
                Assert.InRange(d.Humidity.Value, 44.5, 45.5);
                Assert.InRange(d.Temperature.Value, 24, 26);
                Assert.Equal(1.3325, d.RefractiveIndex.Value, 6);
                Assert.Equal(50.123, d.AverageFrequency.Value, 6);
                Assert.Equal(49.8, d.CalibFrequency.Value, 6);
                Assert.Equal(12345, m.ReadSerial(Slave));
                Assert.Equal(2, m.ReadActiveCalib(Slave));
                // A V1 meter has no calibration list, so the read gives null even with a count.
                Assert.Null(m.ReadCalibList(Slave, 3));
                Assert.Equal((true, 12345), ModbusService.ProbePort(meter.Port, 19200, Slave));
            }
        }
    }
}
