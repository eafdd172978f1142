// Replacement for NModbus4's Modbus.Device, which no package registry here serves. It holds only
// the members ModbusService calls and speaks real Modbus RTU over the given SerialPort: functions
// 03, 06 and 16, CRC-16 (polynomial 0xA001, low byte first). Written from the protocol.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    public class ModbusSerialMaster : IModbusMaster
    {
        private readonly SerialPort _port;

        private ModbusSerialMaster(SerialPort port) { _port = port; }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) => new ModbusSerialMaster(serialPort);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = _Transact(slaveAddress, 3,
                new[] { Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints) },
                3 + numberOfPoints * 2);
            // The byte count must match the registers asked for.
            if (reply[2] != numberOfPoints * 2) throw new IOException("Modbus: wrong byte count");
            var result = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                result[i] = (ushort)(reply[3 + i * 2] << 8 | reply[4 + i * 2]);
            return result;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            _Transact(slaveAddress, 6, new[] { Hi(registerAddress), Lo(registerAddress), Hi(value), Lo(value) }, 6);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var body = new byte[5 + data.Length * 2];
            body[0] = Hi(startAddress); body[1] = Lo(startAddress);
            body[2] = Hi((ushort)data.Length); body[3] = Lo((ushort)data.Length);
            body[4] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                body[5 + i * 2] = Hi(data[i]);
                body[6 + i * 2] = Lo(data[i]);
            }
            _Transact(slaveAddress, 16, body, 6);
        }

        public void Dispose() { }

        /// <summary>
        /// Sends one request and returns the reply without its CRC. replyLength counts the slave id,
        /// function and data. A timeout, an exception reply or a damaged reply throws.
        /// </summary>
        private byte[] _Transact(byte slave, byte function, byte[] body, int replyLength)
        {
            var request = new byte[body.Length + 4];
            request[0] = slave;
            request[1] = function;
            Array.Copy(body, 0, request, 2, body.Length);
            AppendCrc(request);

            _port.DiscardInBuffer();
            _port.Write(request, 0, request.Length);

            var head = new byte[2];
            _ReadExactly(head, 0, 2);
            bool isException = head[1] == (function | 0x80);
            var reply = new byte[(isException ? 3 : replyLength) + 2];
            reply[0] = head[0]; reply[1] = head[1];
            _ReadExactly(reply, 2, reply.Length - 2);

            if (!CheckCrc(reply)) throw new IOException("Modbus: bad CRC");
            if (reply[0] != slave) throw new IOException("Modbus: reply from another slave");
            if (isException) throw new IOException("Modbus: exception code " + reply[2]);
            if (reply[1] != function) throw new IOException("Modbus: unexpected function " + reply[1]);
            return reply;
        }

        /// <summary>
        /// Each Read waits up to the port's ReadTimeout and throws TimeoutException when nothing
        /// arrives.
        /// </summary>
        private void _ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = _port.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }

        private static byte Hi(ushort v) => (byte)(v >> 8);
        private static byte Lo(ushort v) => (byte)v;

        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>Writes the CRC of all but the last two bytes into those two, low byte first.</summary>
        public static void AppendCrc(byte[] frame)
        {
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        public static bool CheckCrc(byte[] frame)
        {
            if (frame.Length < 4) return false;
            ushort crc = Crc16(frame, frame.Length - 2);
            return frame[frame.Length - 2] == (byte)crc && frame[frame.Length - 1] == (byte)(crc >> 8);
        }
    }
}
