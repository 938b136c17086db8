// Stand-in for an energy meter, which these machines lack. Listens on 127.0.0.1 at the given TCP
// port and answers Read Input Registers (function 04) with the register values given on its
// command line (a register not given reads 0). It frames as Modbus TCP, or as RTU or ASCII bytes
// for a serial line that socat joins to the port.
//   mono Meter.exe tcp|rtu|ascii PORT [REGISTER=VALUE ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Modbus.Utility;

static class Meter
{
    static readonly Dictionary<int, ushort> Registers = new Dictionary<int, ushort>();

    static void Main(string[] args)
    {
        string mode = args[0];
        foreach (var arg in args.Skip(2))
        {
            var pair = arg.Split('=');
            Registers[int.Parse(pair[0])] = ushort.Parse(pair[1]);
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
        listener.Start();
        Console.WriteLine("Meter ({0}) listening on {1}", mode, listener.LocalEndpoint);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(mode, client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(string mode, TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                while (true)
                {
                    if (mode == "tcp") ServeTcp(stream);
                    else if (mode == "rtu") ServeRtu(stream);
                    else ServeAscii(stream);
                }
            }
            catch (IOException) { }
        }
    }

    /// <summary>The reply PDU to a request PDU: registers, or exception 01 for other functions.</summary>
    static byte[] Answer(byte[] pdu)
    {
        if (pdu[0] != 4) return new byte[] { (byte)(pdu[0] | 0x80), 1 };
        int start = (pdu[1] << 8) | pdu[2], count = (pdu[3] << 8) | pdu[4];
        if (count < 1 || count > 125) return new byte[] { 0x84, 3 };
        var reply = new List<byte> { 4, (byte)(count * 2) };
        for (int i = start; i < start + count; i++)
        {
            ushort value;
            Registers.TryGetValue(i, out value);
            reply.Add((byte)(value >> 8));
            reply.Add((byte)value);
        }
        return reply.ToArray();
    }

    static byte[] Read(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int offset = 0; offset < count; )
        {
            int read = stream.Read(buffer, offset, count - offset);
            if (read <= 0) throw new IOException("closed");
            offset += read;
        }
        return buffer;
    }

    static void ServeTcp(Stream stream)
    {
        byte[] header = Read(stream, 7);
        byte[] pdu = Read(stream, ((header[4] << 8) | header[5]) - 1);
        byte[] reply = Answer(pdu);
        header[4] = (byte)((reply.Length + 1) >> 8);
        header[5] = (byte)(reply.Length + 1);
        byte[] frame = header.Concat(reply).ToArray();
        stream.Write(frame, 0, frame.Length);
    }

    static void ServeRtu(Stream stream)
    {
        // Every request is read as eight bytes, the size of a function 04 request. A real RTU
        // slave frames by silence between characters, so other requests here break the framing.
        byte[] request = Read(stream, 8);
        byte[] crc = ModbusUtility.CalculateCrc(request, 6);
        if (crc[0] != request[6] || crc[1] != request[7]) return;
        byte[] frame = new[] { request[0] }.Concat(Answer(request.Skip(1).Take(5).ToArray())).ToArray();
        frame = frame.Concat(ModbusUtility.CalculateCrc(frame, frame.Length)).ToArray();
        stream.Write(frame, 0, frame.Length);
    }

    static void ServeAscii(Stream stream)
    {
        var line = new StringBuilder();
        int c;
        while ((c = stream.ReadByte()) != '\n')
        {
            if (c < 0) throw new IOException("closed");
            line.Append((char)c);
        }
        string text = line.ToString().Trim().TrimStart(':');
        byte[] request = Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
        if (request.Length != 7 || ModbusUtility.CalculateLrc(request, 6) != request[6]) return;
        byte[] frame = new[] { request[0] }.Concat(Answer(request.Skip(1).Take(5).ToArray())).ToArray();
        string reply = ":" + string.Concat(frame.Select(b => b.ToString("X2"))) +
                       ModbusUtility.CalculateLrc(frame, frame.Length).ToString("X2") + "\r\n";
        byte[] bytes = Encoding.ASCII.GetBytes(reply);
        stream.Write(bytes, 0, bytes.Length);
    }
}
