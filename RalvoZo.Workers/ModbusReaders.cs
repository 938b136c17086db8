/*
 * Reads electricity meters and pulse counters over Modbus, through a serial port in RTU or ASCII
 * framing or through a TCP connection, and turns the raw input registers into payload objects.
 * Each concrete reader's ReadRegisters opens a new connection with the shared _Connect. It then
 * makes one or more ReadInputRegisters calls, scales or combines the register words into the
 * payload, and calls _Close whether the read worked or not. The base-class connection fields
 * therefore live only for the length of one call. Any exception, from opening the port to decoding
 * a register, is swallowed and becomes a false return.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using Modbus.Device;
using Modbus.IO;
using Modbus.Utility;
using RalvoZo.Data;
using RalvoZo.Data.Payload;
using Data = RalvoZo.Data;
using Payload = RalvoZo.Data.Payload;

namespace RalvoZo.Workers
{
    #region ABSTRACT METHODS
    /// <summary>
    /// Base for the device readers, where T is the payload type a reader fills. The three protected
    /// fields hold the connection for one ReadRegisters call: _Connect creates them and _Close
    /// releases them.
    /// </summary>
    public abstract class ModbusReader<T>
    {
        protected ModbusMaster _master = null;
        protected TcpClient _tcpClient = null;
        protected SerialPort _serialPort = null;
        /// <summary>
        /// Kept by _Connect so that _Close knows which kind of connection to release. _Connect
        /// stores the new settings before it calls _Close, so _Close goes by the new port type.
        /// </summary>
        private PortSettings _portSettings;

        /// <summary>
        /// Returns true only when every register was read and decoded. On false, data may already
        /// hold a new, partly filled object, because the readers assign it before they read.
        /// </summary>
        public abstract bool ReadRegisters(PortSettings p, byte address, ref T data);

        /// <summary>
        /// Releases any earlier connection, then opens the one p.Type asks for and builds a Modbus
        /// master on it. It returns true only for the two serial types and the TCP type. Any other
        /// type leaves res false and nothing open. An exception such as a missing or busy port, an
        /// unreachable host or a bad port number is swallowed and also gives false.
        /// </summary>
        protected virtual bool _Connect(PortSettings p)
        {
            bool res = false;
            _portSettings = p;
            _Close();
            try
            {
                switch (p.Type)
                {
                case Data.PortType.serialRtu:
                    _serialPort = new SerialPort();
                    _serialPort.PortName = p.PortName;
                    _serialPort.BaudRate = p.Baudrate;
                    _serialPort.Parity = p.Parity;
                    _serialPort.DataBits = p.DataBits;
                    _serialPort.StopBits = p.StopBits;
                    _serialPort.Handshake = Handshake.None;
                    _serialPort.Open();
                    _master = ModbusSerialMaster.CreateRtu(_serialPort);
                    // Serial timeouts are in milliseconds: each request may wait 800 ms, and a
                    // failed request is tried again up to twice, with 500 ms pauses.
                    _master.Transport.ReadTimeout = 800;
                    _master.Transport.WriteTimeout = 800;
                    _master.Transport.WaitToRetryMilliseconds = 500;
                    _master.Transport.Retries = 2;
                    res = true;
                    break;
                case Data.PortType.serialAscii:
                    _serialPort = new SerialPort();
                    _serialPort.PortName = p.PortName;
                    _serialPort.BaudRate = p.Baudrate;
                    _serialPort.Parity = p.Parity;
                    _serialPort.DataBits = p.DataBits;
                    _serialPort.StopBits = p.StopBits;
                    _serialPort.Handshake = Handshake.None;
                    _serialPort.Open();
                    // Same serial setup as the RTU branch; only the framing of the master differs.
                    _master = ModbusSerialMaster.CreateAscii(_serialPort);
                    _master.Transport.ReadTimeout = 800;
                    _master.Transport.WriteTimeout = 800;
                    _master.Transport.WaitToRetryMilliseconds = 500;
                    _master.Transport.Retries = 2;
                    res = true;
                    break;
                case Data.PortType.tcpTransparent:
                    // For TCP the port number is carried in PortName as text. A non-numeric value
                    // makes Convert.ToInt32 throw, and the catch below turns that into false.
                    _tcpClient = new TcpClient(p.Host, Convert.ToInt32(p.PortName));
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // Linger off and DontLinger on make Close return at once, without waiting for
                    // unsent data; Mono takes Linger only as a LingerOption.
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(false, 0));
                    _tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                    _master = ModbusIpMaster.CreateIp(_tcpClient);
                    // TCP requests get a longer 1000 ms timeout than serial ones, with the same
                    // two retries 500 ms apart.
                    _master.Transport.ReadTimeout = 1000;
                    _master.Transport.WriteTimeout = 1000;
                    _master.Transport.WaitToRetryMilliseconds = 500;
                    _master.Transport.Retries = 2;
                    res = true;
                    break;
                }
            }
            catch(Exception)
            {
            }
            return res;
        }

        /// <summary>
        /// Closes whatever _Connect opened for the port type stored in _portSettings, and clears
        /// the fields so the next _Connect starts from nothing. Returns true for the serial and TCP
        /// types, and false for any other type or when closing throws.
        /// </summary>
        protected virtual bool _Close()
        {
            bool res = false;
            try
            {
                switch (_portSettings.Type)
                {
                case Data.PortType.serialRtu:
                case Data.PortType.serialAscii:
                    if (_serialPort != null && _serialPort.IsOpen) _serialPort.Close();
                    if (_master != null)
                    {
                        _master.Dispose();
                        _serialPort.Dispose();
                        _serialPort = null;
                        _master = null;
                    }
                    res = true;
                    break;
                case Data.PortType.tcpTransparent:
                    if (_tcpClient != null)
                    {
                        // The socket is closed before the client; with the linger options set in
                        // _Connect, the close returns at once.
                        _tcpClient.Client.Close();
                        _tcpClient.Close();
                    }
                    if (_master != null)
                    {
                        _master.Dispose();
                        _tcpClient = null;
                        _master = null;
                    }
                    res = true;
                    break;
                }
            }
            catch(Exception)
            {
            }
            return res;
        }
    }
    #endregion

    #region TRIPHASIC ANRET
    public class TriphasicAnretReader: ModbusReader<Payload.TriphasicParams>
    {
        /// <summary>
        /// Reads 66 input registers from address 0 in one request and decodes them as register
        /// pairs. Pairs 0–13 hold seven 32-bit float totals, 14–19 the three line-to-line voltages,
        /// and 20–61 seven groups of three per-phase floats. The last four registers, 62–65, hold
        /// the two 32-bit energy counters.
        /// </summary>
        public override bool ReadRegisters(PortSettings p, byte address, ref Payload.TriphasicParams data)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    // Both arrays are created before reading, with three entries each, so the
                    // per-phase loops below can fill them by index.
                    data = new Payload.TriphasicParams();
                    data.ConcatVoltage = new double[3];
                    data.Phases = new Payload.TriphasicPhaseParams[3];
                    // read data
                    ushort[] conts = _master.ReadInputRegisters(address, 0, 66);
                    // GetSingle takes the high-order word first, so register 0 is the upper half
                    // of the float and register 1 the lower half.
                    data.Voltage = ModbusUtility.GetSingle(conts[0], conts[1]);
                    data.Current = ModbusUtility.GetSingle(conts[2], conts[3]);
                    data.ActivePower = ModbusUtility.GetSingle(conts[4], conts[5]);
                    data.ApparentPower = ModbusUtility.GetSingle(conts[6], conts[7]);
                    data.ReactivePower = ModbusUtility.GetSingle(conts[8], conts[9]);
                    data.PowerFactor = ModbusUtility.GetSingle(conts[10], conts[11]);
                    data.Frequency = ModbusUtility.GetSingle(conts[12], conts[13]);
                    for (int i = 14; i < 20; i+=2)
                    {
                        // The index maps a pair start to a slot: i = 14 gives 0, 16 gives 1 and 18
                        // gives 2. Each later loop does the same from its own start.
                        data.ConcatVoltage[(i - 14) / 2] = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 20; i < 26; i+=2)
                    {
                        data.Phases[(i - 20) / 2].Voltage = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 26; i < 32; i+=2)
                    {
                        data.Phases[(i - 26) / 2].Current = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 32; i < 38; i+=2)
                    {
                        data.Phases[(i - 32) / 2].ActivePower = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 38; i < 44; i+=2)
                    {
                        data.Phases[(i - 38) / 2].ApparentPower = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 44; i < 50; i+=2)
                    {
                        data.Phases[(i - 44) / 2].ReactivePower = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 50; i < 56; i+=2)
                    {
                        data.Phases[(i - 50) / 2].PowerFactor = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    for (int i = 56; i < 62; i+=2)
                    {
                        data.Phases[(i - 56) / 2].PhaseShift = ModbusUtility.GetSingle(conts[i], conts[i + 1]);
                    }
                    // Energy counters are unsigned 32-bit integers in tenths, high word first. For
                    // example, words 0x0001 and 0x0002 give 65538, which is stored as 6553.8.
                    data.ActiveEnergy = ModbusUtility.GetUInt32(conts[62], conts[63]) / 10.0;
                    data.ReactiveEnergy = ModbusUtility.GetUInt32(conts[64], conts[65]) / 10.0;
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            // Runs whether or not the read worked, so a connection is never kept from one call to
            // the next.
            _Close();
            return res;
        }
    }
    #endregion

    #region MONOPHASIC ANRET
    public class MonophasicAnretReader: ModbusReader<Payload.MonophasicParams>
    {
        /// <summary>
        /// Single-phase version of the same float layout, reading 20 registers from address 0. The
        /// first six pairs match the triphasic totals. Frequency comes from pair 14–15 instead of
        /// 12–13, and the two energies from 16–19.
        /// </summary>
        public override bool ReadRegisters(PortSettings p, byte address, ref Payload.MonophasicParams data)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    data = new Payload.MonophasicParams();
                    ushort[] conts = _master.ReadInputRegisters(address, 0, 20);
                    data.Voltage = ModbusUtility.GetSingle(conts[0], conts[1]);
                    data.Current = ModbusUtility.GetSingle(conts[2], conts[3]);
                    data.ActivePower = ModbusUtility.GetSingle(conts[4], conts[5]);
                    data.ApparentPower = ModbusUtility.GetSingle(conts[6], conts[7]);
                    data.ReactivePower = ModbusUtility.GetSingle(conts[8], conts[9]);
                    data.PowerFactor = ModbusUtility.GetSingle(conts[10], conts[11]);
                    data.Frequency = ModbusUtility.GetSingle(conts[14], conts[15]);
                    data.ActiveEnergy = ModbusUtility.GetUInt32(conts[16], conts[17]) / 10.0;
                    data.ReactiveEnergy = ModbusUtility.GetUInt32(conts[18], conts[19]) / 10.0;
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            _Close();
            return res;
        }
    }
    #endregion

    #region TRIPHASIC CONTAX
    public class TriphasicContaxReader: ModbusReader<Payload.TriphasicParams>
    {
        public override bool ReadRegisters(PortSettings p, byte address, ref Payload.TriphasicParams data)
        {
            // The base contract reads with the divisor of 100.
            return ReadRegisters(p, address, ref data, false);
        }

        /// <summary>
        /// Reads three blocks: 25 scaled integer registers from 70, four from 95, and two 32-bit
        /// energy counters at 8192 and 8960. useThousands changes the divisor for currents and
        /// powers from 100 to 1000, so a raw current of 1234 becomes 12.34 or 1.234. Voltages,
        /// power factors, frequency and phase shifts keep fixed scales.
        /// </summary>
        public bool ReadRegisters(PortSettings p, byte address, ref Payload.TriphasicParams data, bool useThousands)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    data = new Payload.TriphasicParams();
                    data.ConcatVoltage = new double[3];
                    data.Phases = new Payload.TriphasicPhaseParams[3];
                    int d = (useThousands ? 1000 : 100);
                    // Offsets in this block: 0–2 phase voltages, 3–5 line voltages, 6–8 currents,
                    // 9–11 then 12 for active power per phase then total, 13–15 then 16 for
                    // reactive, 17–19 then 20 for apparent, and 21–23 then 24 for power factor.
                    ushort[] conts = _master.ReadInputRegisters(address, 70, 25);
                    for (int i = 0; i < 3; i++)
                    {
                        data.Phases[i].Voltage = conts[i] / 10.0;
                    }
                    for (int i = 3; i < 6; i++)
                    {
                        data.ConcatVoltage[i - 3] = conts[i] / 10.0;
                    }
                    for (int i = 6; i < 9; i++)
                    {
                        data.Phases[i - 6].Current = (double)conts[i] / d;
                    }
                    for (int i = 9; i < 12; i++)
                    {
                        // Active power, reactive power and power factor are signed 16-bit values,
                        // so the word is cast to Int16 before scaling. Raw 65436 is -100, which
                        // gives -1.00 with the divisor 100. Currents and apparent power stay
                        // unsigned.
                        data.Phases[i - 9].ActivePower = (Int16)conts[i] / (double)d;
                    }
                    data.ActivePower = (Int16)conts[12] / (double)d;
                    for (int i = 13; i < 16; i++)
                    {
                        data.Phases[i - 13].ReactivePower = (Int16)conts[i] / (double)d;
                    }
                    data.ReactivePower = (Int16)conts[16] / (double)d;
                    for (int i = 17; i < 20; i++)
                    {
                        data.Phases[i - 17].ApparentPower = conts[i] / (double)d;
                    }
                    data.ApparentPower = conts[20] / (double)d;
                    for (int i = 21; i < 24; i++)
                    {
                        data.Phases[i - 21].PowerFactor = (Int16)conts[i] / 1000.0;
                    }
                    data.PowerFactor = (Int16)conts[24] / 1000.0;
                    // read 95
                    conts = _master.ReadInputRegisters(address, 95, 4);
                    // Frequency is in hundredths, so 5000 gives 50.00; the three phase shifts that
                    // follow are in tenths.
                    data.Frequency = conts[0] / 100.0;
                    for (int i = 1; i < 4; i++)
                    {
                        data.Phases[i - 1].PhaseShift = conts[i] / 10.0;
                    }
                    // energies
                    conts = _master.ReadInputRegisters(address, 8192, 2);
                    // Both energies are unsigned 32-bit counters in thousandths, high word first.
                    // The reactive counter at 8960 lies 768 registers after the active one at
                    // 8192.
                    data.ActiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                    conts = _master.ReadInputRegisters(address, 8960, 2);
                    data.ReactiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            _Close();
            return res;
        }
    }
    #endregion

    #region MONOPHASIC CONTAX
    public class MonophasicContaxReader: ModbusReader<MonophasicParams>
    {
        /// <summary>
        /// Reads a single-phase meter with the triphasic Contax register map, taking only the
        /// first-phase entries of the 22-register block from 70. Offsets 0, 6, 9, 13, 17 and 21 are
        /// registers 70, 76, 79, 83, 87 and 91. The divisor is fixed at 100, and frequency and both
        /// energies are read as in the triphasic reader.
        /// </summary>
        public override bool ReadRegisters(PortSettings p, byte address, ref MonophasicParams data)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    data = new MonophasicParams();
                    ushort[] conts = _master.ReadInputRegisters(address, 70, 22);
                    data.Voltage = conts[0] / 10.0;
                    data.Current = conts[6] / 100.0;
                    data.ActivePower = (Int16)conts[9] / 100.0;
                    data.ReactivePower = (Int16)conts[13] / 100.0;
                    data.ApparentPower = conts[17] / 100.0;
                    // Power factor is signed, as in the triphasic reader: raw 65036 gives -0.5.
                    data.PowerFactor = (Int16)conts[21] / 1000.0;
                    conts = _master.ReadInputRegisters(address, 95, 1);
                    data.Frequency = conts[0] / 100.0;
                    conts = _master.ReadInputRegisters(address, 8192, 2);
                    data.ActiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                    conts = _master.ReadInputRegisters(address, 8960, 2);
                    data.ReactiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            _Close();
            return res;
        }
    }
    #endregion

    #region 3IN1 CONTAX
    public class ThreeInOneContaxReader: ModbusReader<ContaxDtsParams>
    {
        /// <summary>
        /// Reads a device with three single-phase inputs. Input k takes phase k's entries of the
        /// triphasic block from 70. All three share the one frequency register at 95, and each
        /// input has its own pair of energy counters.
        /// </summary>
        public override bool ReadRegisters(PortSettings p, byte address, ref ContaxDtsParams data)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    data = new ContaxDtsParams();
                    data.Inputs = new MonophasicParams[3];
                    ushort[] conts = _master.ReadInputRegisters(address, 70, 25);
                    for (int i = 0; i < 3; i++)
                    {
                        data.Inputs[i].Voltage = conts[i] / 10.0;
                    }
                    for (int i = 6; i < 9; i++)
                    {
                        data.Inputs[i - 6].Current = conts[i] / 100.0;
                    }
                    for (int i = 9; i < 12; i++)
                    {
                        data.Inputs[i - 9].ActivePower = (Int16)conts[i] / 100.0;
                    }
                    for (int i = 13; i < 16; i++)
                    {
                        data.Inputs[i - 13].ReactivePower = (Int16)conts[i] / 100.0;
                    }
                    for (int i = 17; i < 20; i++)
                    {
                        data.Inputs[i - 17].ApparentPower = conts[i] / 100.0;
                    }
                    for (int i = 21; i < 24; i++)
                    {
                        data.Inputs[i - 21].PowerFactor = (Int16)conts[i] / 1000.0;
                    }
                    conts = _master.ReadInputRegisters(address, 95, 1);
                    data.Inputs[0].Frequency = data.Inputs[1].Frequency =
                        data.Inputs[2].Frequency = conts[0] / 100.0;
                    // The energy counters sit 768 (3 × 256) registers apart and alternate active,
                    // reactive. Input 0 uses 0x2600 (9728) and 10496, input 1 uses 11264 and
                    // 12032, and input 2 uses 12800 and 13568.
                    ushort regAddress = 0x2600;
                    for (int k = 0; k < 3; k++)
                    {
                        conts = _master.ReadInputRegisters(address, regAddress, 2);
                        data.Inputs[k].ActiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                        regAddress += 3 * 256;
                        conts = _master.ReadInputRegisters(address, regAddress, 2);
                        data.Inputs[k].ReactiveEnergy = ModbusUtility.GetUInt32(conts[0], conts[1]) / 1000.0;
                        regAddress += 3 * 256;
                    }
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            _Close();
            return res;
        }
    }
    #endregion

    #region CONTAX
    public class ContaxNetReader: ModbusReader<ContaxParams>
    {
        /// <summary>
        /// Reads 16 registers from address 0 as eight unsigned 32-bit pulse counters, high word
        /// first: registers 0–1 fill Pulses[0] and 14–15 fill Pulses[7]. The array length follows
        /// regCount, so changing regCount changes the number of counters.
        /// </summary>
        public override bool ReadRegisters(PortSettings p, byte address, ref ContaxParams data)
        {
            bool res = false;
            if (_Connect(p))
            {
                try
                {
                    data = new ContaxParams();
                    ushort regCount = 16;
                    ushort[] conts = _master.ReadInputRegisters(address, 0, regCount);
                    data.Pulses = new uint[regCount / 2];
                    for (int i = 0; i < regCount; i+=2)
                    {
                        data.Pulses[i / 2] = ModbusUtility.GetUInt32(conts[i], conts[i + 1]);
                    }
                    res = true;
                }
                catch(Exception)
                {
                }
            }
            _Close();
            return res;
        }
    }
    #endregion
}
