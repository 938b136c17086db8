// Stand-in for the Modbus master library's utility class, which no package registry here serves.
// Only the members that RalvoZo's readers (and the stand-in meter) call.
using System;

namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>Joins two registers into a float; the first register is the high word.</summary>
        public static float GetSingle(ushort highOrderValue, ushort lowOrderValue)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(GetUInt32(highOrderValue, lowOrderValue)), 0);
        }

        /// <summary>Joins two registers into a 32-bit value; the first register is the high word.</summary>
        public static uint GetUInt32(ushort highOrderValue, ushort lowOrderValue)
        {
            return ((uint)highOrderValue << 16) | lowOrderValue;
        }

        /// <summary>CRC-16 of an RTU frame, low byte first.</summary>
        public static byte[] CalculateCrc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        /// <summary>LRC of an ASCII frame: the two's complement of the byte sum.</summary>
        public static byte CalculateLrc(byte[] data, int count)
        {
            byte sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            return (byte)(-sum);
        }
    }
}
