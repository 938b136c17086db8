// Stand-in for the Modbus master library's masters, which no package registry here serves: only
// the factories and the read of input registers (function 04) that RalvoZo's readers call.
using System;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus.Device
{
    public abstract class ModbusMaster : IDisposable
    {
        public ModbusTransport Transport { get; private set; }

        protected ModbusMaster(ModbusTransport transport) { Transport = transport; }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Transport.UnicastMessage(slaveAddress, new byte[] {
                4, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            // A slave exception throws InvalidOperationException here, where the library's master
            // throws SlaveException.
            if (reply[0] == 0x84)
                throw new InvalidOperationException(string.Format("Slave exception {0}.", reply[1]));
            if (reply[0] != 4 || reply[1] != numberOfPoints * 2)
                throw new InvalidOperationException("Unexpected reply.");
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            return registers;
        }

        public void Dispose() { Transport.Dispose(); }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport) { }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort));
        }

        public static ModbusSerialMaster CreateAscii(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusAsciiTransport(serialPort));
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport) { }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new ModbusIpTransport(tcpClient));
        }
    }
}
