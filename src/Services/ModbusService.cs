/*
 * Talks to a measuring device over Modbus RTU on a serial port, reading holding registers and
 * converting them to humidity, temperature, refractive index, frequencies and calibration table
 * numbers. Connect opens the port and resets the stored version to V2. DetectVersion reads
 * register 3 and sets that version, which then picks the register addresses and scaling of the
 * version-dependent reads, so it belongs between Connect and those reads. Every bus transaction
 * goes through ReadHolding, WriteSingle or WriteActiveCalib under one lock, which turn any
 * exception into null or false. ProbePort uses a short-lived instance to test a port and slave
 * address for a device and return its serial number.
 */
using System;
using System.IO.Ports;
using Modbus.Device;

namespace QuavaRix.Services
{
    public class ModbusService : IDisposable
    {
        private SerialPort _port;
        private IModbusMaster _master;
        private readonly object _lock = new object();
        /// <summary>
        /// V2 until DetectVersion reads the type code; Connect and Disconnect put it back to V2.
        /// </summary>
        private DeviceVersion _version;
        private string _firmwareVersionStr = "";

        public DeviceVersion Version => _version;
        public string FirmwareVersionString => _firmwareVersionStr;

        /// <summary>
        /// Reports only that the port is open, not that a device answers.
        /// </summary>
        public bool IsConnected => _port != null && _port.IsOpen;

        public bool Connect(string portName, int baudRate, int stopBits)
        {
            // Releases any earlier port first, so reconnecting never leaves two ports open.
            Disconnect();
            _version = DeviceVersion.V2;
            _firmwareVersionStr = "";
            try
            {
                // 8 data bits, no parity; any stopBits other than 2 gives one stop bit. The 1000
                // ms timeouts make a silent device end each transaction in a timeout exception,
                // which the register helpers turn into null or false.
                _port = new SerialPort(portName, baudRate, Parity.None, 8,
                    stopBits == 2 ? StopBits.Two : StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };
                _port.Open();
                _master = ModbusSerialMaster.CreateRtu(_port);
                return true;
            }
            catch
            {
                // Cleans up a port that was created but failed to open or to get a master, then
                // reports failure.
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            // The lock keeps a disconnect from tearing down the master in the middle of a
            // transaction. Each step has its own try, so one failing step does not skip the rest.
            lock (_lock)
            {
                try { _master?.Dispose(); } catch { }
                try { _port?.Close(); } catch { }
                try { _port?.Dispose(); } catch { }
                _master = null;
                _port = null;
                _version = DeviceVersion.V2;
                _firmwareVersionStr = "";
            }
        }

        public ushort[] ReadHolding(byte slaveId, ushort address, ushort count)
        {
            lock (_lock)
            {
                // Null means "no reading", both when not connected and when the request fails;
                // every reader below passes that on as null.
                if (_master == null) return null;
                try { return _master.ReadHoldingRegisters(slaveId, address, count); }
                catch { return null; }
            }
        }

        public bool WriteSingle(byte slaveId, ushort address, ushort value)
        {
            lock (_lock)
            {
                if (_master == null) return false;
                try { _master.WriteSingleRegister(slaveId, address, value); return true; }
                catch { return false; }
            }
        }

        public DeviceVersion DetectVersion(byte slaveId)
        {
            ushort[] regs = ReadHolding(slaveId, 3, 1);
            if (regs != null)
            {
                // Register 3 packs the type code in its low 10 bits and a minor number in the
                // upper 6. Example: 0x0841 gives type 65 and minor 2, so the string is "65.1" and
                // the version V2; minor 0 would give "65". Type codes below 65 mean V1. If the
                // read fails, the version and string stay as they were.
                int typeCode = regs[0] & 0x03FF;
                int minorCode = (regs[0] >> 10) & 0x3F;
                _firmwareVersionStr = minorCode == 0
                    ? $"{typeCode}"
                    : $"{typeCode}.{minorCode - 1}";
                _version = typeCode < 65 ? DeviceVersion.V1 : DeviceVersion.V2;
            }
            return _version;
        }

        public double? ReadHumidity(byte slaveId)
        {
            ushort[] regs = ReadHolding(slaveId, 0, 1);
            if (regs == null) return null;
            // Hundredths: 4523 gives 45.23.
            return regs[0] / 100.0;
        }

        public double? ReadTemperature(byte slaveId)
        {
            ushort address = _version == DeviceVersion.V1 ? (ushort)1 : (ushort)20;
            ushort[] regs = ReadHolding(slaveId, address, 1);
            if (regs == null) return null;
            // V1 holds whole units offset by 273 (298 gives 25); V2 holds tenths with the same
            // offset (2985 gives 25.5).
            return _version == DeviceVersion.V1
                ? regs[0] - 273
                : regs[0] / 10.0 - 273;
        }

        public int? ReadSerial(byte slaveId)
        {
            ushort address = _version == DeviceVersion.V1 ? (ushort)221 : (ushort)5;
            ushort[] regs = ReadHolding(slaveId, address, 1);
            if (regs == null) return null;
            return regs[0];
        }

        public int? ReadCalibCount(byte slaveId)
        {
            ushort[] regs = ReadHolding(slaveId, 163, 1);
            if (regs == null) return null;
            return regs[0];
        }

        public ushort[] ReadCalibList(byte slaveId, int count)
        {
            // V1 yields null, since this reader has no list address for it; a count of zero or
            // less returns an empty array without using the bus.
            if (_version == DeviceVersion.V1) return null;
            if (count <= 0) return new ushort[0];
            return ReadHolding(slaveId, 896, (ushort)count);
        }

        public int? ReadActiveCalib(byte slaveId)
        {
            ushort[] regs = ReadHolding(slaveId, 164, 1);
            if (regs == null) return null;
            return regs[0];
        }

        public double? ReadRefractiveIndex(byte slaveId)
        {
            ushort address = _version == DeviceVersion.V1 ? (ushort)229 : (ushort)6;
            ushort[] regs = ReadHolding(slaveId, address, 2);
            if (regs == null) return null;
            // Two registers, high word first, scaled by 100000: regs[0] = 1 and regs[1] = 34464
            // give (34464 + 65536) / 100000 = 1.0.
            return (regs[1] + regs[0] * 65536.0) / 100000.0;
        }

        public double? ReadAverageFrequency(byte slaveId)
        {
            ushort address = _version == DeviceVersion.V1 ? (ushort)227 : (ushort)8;
            ushort[] regs = ReadHolding(slaveId, address, 2);
            if (regs == null) return null;
            // Same high-word-first pairing as the refractive index, scaled by 1000.
            return (regs[1] + regs[0] * 65536.0) / 1000.0;
        }

        public double? ReadCalibFrequency(byte slaveId)
        {
            ushort[] regs;
            // V1 keeps this in one register in tenths at 22; V2 keeps it as a high-word-first pair
            // in thousandths at 292.
            if (_version == DeviceVersion.V1)
            {
                regs = ReadHolding(slaveId, 22, 1);
                if (regs == null) return null;
                return regs[0] / 10.0;
            }

            regs = ReadHolding(slaveId, 292, 2);
            if (regs == null) return null;
            return (regs[1] + regs[0] * 65536.0) / 1000.0;
        }

        /// <summary>
        /// Reads the same values as the single readers above but in fewer transactions. A block
        /// whose read fails leaves its fields as the new MeasurementData had them, and the other
        /// blocks are still read.
        /// </summary>
        public MeasurementData ReadAllMeasurements(byte slaveId)
        {
            MeasurementData data = new MeasurementData();

            if (_version == DeviceVersion.V1)
            {
                ushort[] hrTemp = ReadHolding(slaveId, 0, 2); // addr 0-1: HR и T
                if (hrTemp != null)
                {
                    data.Humidity = hrTemp[0] / 100.0;
                    data.Temperature = hrTemp[1] - 273;
                }

                // The V1 block 227–230 holds the average frequency pair and then the refractive
                // index pair, the same addresses as the separate readers.
                ushort[] sc = ReadHolding(slaveId, 227, 4); // addr 227-230
                if (sc != null)
                {
                    data.AverageFrequency = (sc[1] + sc[0] * 65536.0) / 1000.0;
                    data.RefractiveIndex = (sc[3] + sc[2] * 65536.0) / 100000.0;
                }

                ushort[] calibReg = ReadHolding(slaveId, 22, 1); // addr 22
                if (calibReg != null)
                {
                    data.CalibFrequency = calibReg[0] / 10.0;
                }
                return data;
            }

            // Registers 0–20 in one request: index 0 humidity, 6–7 refractive index, 8–9 average
            // frequency, 20 temperature, with the same scaling as the separate V2 readers.
            ushort[] all = ReadHolding(slaveId, 0, 21);
            if (all != null)
            {
                data.Humidity = all[0] / 100.0;
                data.RefractiveIndex = (all[7] + all[6] * 65536.0) / 100000.0;
                data.AverageFrequency = (all[9] + all[8] * 65536.0) / 1000.0;
                data.Temperature = all[20] / 10.0 - 273;
            }

            ushort[] freq = ReadHolding(slaveId, 292, 2);
            if (freq != null) data.CalibFrequency = (freq[1] + freq[0] * 65536.0) / 1000.0;

            return data;
        }

        public bool WriteActiveCalib(byte slaveId, int tableNumber)
        {
            lock (_lock)
            {
                if (_master == null) return false;
                // Uses a multiple-register write of a single value to register 164, the register
                // ReadActiveCalib reads.
                try { _master.WriteMultipleRegisters(slaveId, 164, new ushort[] { (ushort)tableNumber }); return true; }
                catch { return false; }
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        // Попытаться сделать handshake на указанном порту + SlaveId.
        // Возвращает (found, serial).
        //   found = true когда устройство отвечает и serial > 0
        //   serial = 0  нет устройства / ошибка / serial=0
        public static (bool found, int serial) ProbePort(string portName, int baudRate, int slaveId)
        {
            // Any exception, including one from disposal, is reported as no device.
            try
            {
                // The temporary instance is disposed on every return path, so the port is closed
                // again after the probe.
                using (ModbusService m = new ModbusService())
                {
                    // The probe always uses one stop bit.
                    if (!m.Connect(portName, baudRate, 1)) return (false, 0);
                    // If this read fails the version stays V2 from Connect, so the V2 checks below
                    // run and fail on their own reads.
                    m.DetectVersion((byte)slaveId);
                    if (m.Version == DeviceVersion.V1)
                    {
                        ushort[] fm = m.ReadHolding((byte)slaveId, 4, 1); // addr 4
                        // A V1 device must report 15 in register 4; any other value, or no answer,
                        // means no matching device.
                        if (fm == null || fm[0] != 15) return (false, 0);
                        ushort[] sn = m.ReadHolding((byte)slaveId, 221, 1); // addr 221
                        // A serial of 0 counts as no device.
                        if (sn == null || sn[0] == 0) return (false, 0);
                        return (true, sn[0]);
                    }
                    else
                    {
                        ushort[] sn = m.ReadHolding((byte)slaveId, 5, 1); // addr 5
                        if (sn == null || sn[0] == 0) return (false, 0);
                        ushort[] fm = m.ReadHolding((byte)slaveId, 257, 1); // addr 257
                        if (fm == null) return (false, 0);
                        // В V2 FM-метка = серийник: устройство отзеркалило serial в регистр 257.
                        // Если регистр 257 пуст (0) или метка не совпадает с заявленным serial —
                        // на этом слейв-адресе прошивки нет.
                        return (sn[0] == fm[0]) ? (true, sn[0]) : (false, 0);
                    }
                }
            }
            catch
            {
                return (false, 0);
            }
        }
    }
}
