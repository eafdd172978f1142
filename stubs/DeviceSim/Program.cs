// Stand-in for the humidity meter itself (a device, not rebuilt): a Modbus RTU slave on a serial
// port that answers functions 03, 06 and 16 from a table of holding registers laid out as
// ModbusService reads them. Pair it with the program through a virtual serial pair (socat on
// Linux, a null-modem emulator on Windows).
//   dotnet run --project stubs/DeviceSim -- <serial port> [--slave N] [--v1]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Modbus.Device;

internal static class Program
{
    private const int TableCount = 3;
    private const ushort Serial = 12345;

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: DeviceSim <serial port> [--slave N] [--v1]");
            return 2;
        }
        int slave = 127;
        int at = Array.IndexOf(args, "--slave");
        if (at >= 0 && at + 1 < args.Length) slave = int.Parse(args[at + 1]);
        bool v1 = Array.IndexOf(args, "--v1") >= 0;
        ushort[] regs = v1 ? _V1Table() : _V2Table();

        using (var port = new SerialPort(args[0], 19200, Parity.None, 8, StopBits.One))
        {
            port.Open();
            Console.WriteLine($"DeviceSim: {(v1 ? "V1" : "V2")} meter, slave {slave}, on {args[0]}");
            var random = new Random();
            while (true)
            {
                byte[] frame = _ReadFrame(port);
                // Frames with a bad CRC or for another slave get no answer.
                if (frame.Length < 4 || !ModbusSerialMaster.CheckCrc(frame) || frame[0] != slave) continue;
                // Humidity and temperature wander a little, so a chart has something to show.
                regs[0] = (ushort)(4500 + random.Next(-50, 51));
                if (v1) regs[1] = (ushort)(298 + random.Next(-1, 2));
                else regs[20] = (ushort)(2981 + random.Next(-5, 6));
                byte[] reply = _Answer(frame, regs);
                port.Write(reply, 0, reply.Length);
            }
        }
    }

    private static ushort[] _V2Table()
    {
        var r = new ushort[896 + TableCount];
        r[0] = 4500;                        // humidity ×100: 45.00 %
        r[3] = (3 << 10) | 65;              // type 65, minor 3 → firmware "65.2"
        r[5] = Serial;
        _Put32(r, 6, 133250);               // K ×100000: 1.3325
        _Put32(r, 8, 50123);                // resonance frequency ×1000: 50.123
        r[20] = 2981;                       // 298.1 K → 25.1 °C
        r[163] = TableCount;
        r[164] = 1;                         // active table
        r[257] = Serial;                    // the firmware mirrors the serial here
        _Put32(r, 292, 49876);              // calibration frequency ×1000: 49.876
        for (int i = 0; i < TableCount; i++) r[896 + i] = (ushort)(1111 * (i + 1));   // KS per table
        return r;
    }

    private static ushort[] _V1Table()
    {
        var r = new ushort[896 + TableCount];
        r[0] = 4500;                        // humidity ×100
        r[1] = 298;                         // temperature in K → 25 °C
        r[3] = 40;                          // type below 65 → V1
        r[4] = 15;                          // V1 firmware mark
        r[22] = 498;                        // calibration frequency ×10: 49.8
        r[163] = TableCount;
        r[164] = 2;
        r[221] = Serial;
        _Put32(r, 227, 50123);              // frequency ×1000
        _Put32(r, 229, 133250);             // K ×100000
        return r;
    }

    private static void _Put32(ushort[] r, int address, int value)
    {
        r[address] = (ushort)(value >> 16);
        r[address + 1] = (ushort)value;
    }

    /// <summary>
    /// Waits for the first byte, then takes bytes until the line stays silent for 20 ms: the gap
    /// that ends an RTU frame.
    /// </summary>
    private static byte[] _ReadFrame(SerialPort port)
    {
        var frame = new List<byte>();
        port.ReadTimeout = SerialPort.InfiniteTimeout;
        frame.Add((byte)port.ReadByte());
        port.ReadTimeout = 20;
        try { while (true) frame.Add((byte)port.ReadByte()); }
        catch (TimeoutException) { }
        return frame.ToArray();
    }

    private static byte[] _Answer(byte[] f, ushort[] regs)
    {
        // Every request of functions 03, 06 and 16 has at least 8 bytes.
        if (f.Length < 8) return _Exception(f, 3);
        byte function = f[1];
        int address = f[2] << 8 | f[3];
        int count = f[4] << 8 | f[5];
        var body = new List<byte> { f[0], function };
        switch (function)
        {
            case 3:
                if (count < 1 || address + count > regs.Length) return _Exception(f, 2);
                body.Add((byte)(count * 2));
                for (int i = 0; i < count; i++)
                {
                    body.Add((byte)(regs[address + i] >> 8));
                    body.Add((byte)regs[address + i]);
                }
                break;
            case 6:
                if (address >= regs.Length) return _Exception(f, 2);
                regs[address] = (ushort)count;                      // for 06 this word is the value
                for (int i = 2; i < 6; i++) body.Add(f[i]);
                break;
            case 16:
                if (count < 1 || address + count > regs.Length || f.Length < 9 + count * 2) return _Exception(f, 2);
                for (int i = 0; i < count; i++) regs[address + i] = (ushort)(f[7 + i * 2] << 8 | f[8 + i * 2]);
                for (int i = 2; i < 6; i++) body.Add(f[i]);
                break;
            default:
                return _Exception(f, 1);
        }
        return _WithCrc(body);
    }

    private static byte[] _Exception(byte[] f, byte code) => _WithCrc(new List<byte> { f[0], (byte)(f[1] | 0x80), code });

    private static byte[] _WithCrc(List<byte> body)
    {
        body.Add(0);
        body.Add(0);
        byte[] frame = body.ToArray();
        ModbusSerialMaster.AppendCrc(frame);
        return frame;
    }
}
