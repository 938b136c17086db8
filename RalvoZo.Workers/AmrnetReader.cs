/*
 * Talks to meters over a serial line by sending one text request per read and turning the reply
 * lines into payload events. Connect builds and opens a port from the given settings, and
 * ReadRegisters writes a CONTAX request for a validated address and then blocks on _waitHandle.
 * The port's DataReceived handler, running on the serial event thread, reads lines, hands each to
 * _ParseData, raises OnDataReceived for each line that parses, and finally signals _waitHandle so
 * the waiting ReadRegisters returns. Connect must succeed before ReadRegisters is called, and
 * Close detaches the handlers and disposes the port.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Threading;

using RalvoZo.Data;
using RalvoZo.Data.Payload;

namespace RalvoZo.Workers
{
    /// <summary>
    /// Carries the parsed address and the serialized ContaxParams from _ParseData to the event that
    /// OnDataEvent raises.
    /// </summary>
    class AmrnetPacket
    {
        // Public Serializables
        public string Address { get; set; }

        public byte[] Data { get; set; }
    }

    public class AmrnetReader
    {
        // Private Variables
        private static Regex _addrRegex = new Regex(
            @"^([0-9A-F]{2}[:-]){3,8}([0-9A-F]{2})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Replaced on each Connect and set to null by Close, so it is null before the first
        /// Connect and after any Close.
        /// </summary>
        protected SerialPort _serialPort;
        private PortSettings _portSettings;
        private SerialDataReceivedEventHandler _serialDataHandler;
        private SerialErrorReceivedEventHandler _serialErrorHandler;
        /// <summary>
        /// Manual-reset event: ReadRegisters resets it and waits on it, and the data handler sets
        /// it after its read loop, so it stays signaled until the next Reset.
        /// </summary>
        private ManualResetEvent _waitHandle;

        // Constructors
        public AmrnetReader()
        {
            // Both handlers are kept in fields so that Close can remove the same delegate
            // instances that Connect added.
            _serialDataHandler = new SerialDataReceivedEventHandler(_SerialPort_DataReceivedHandler);
            _serialErrorHandler = new SerialErrorReceivedEventHandler(_SerialPort_ErrorReceivedHandler);
            _waitHandle = new ManualResetEvent(false);
        }

        // Public Event Types
        public delegate void AmrnetDataEventHandler(
            object sender,
            AmrnetDataEventArgs e);

        // Events
        public event AmrnetDataEventHandler OnDataReceived;

        // Methods
        public bool Connect(PortSettings p)
        {
            bool retVal = false;

            // The settings are stored before opening, so they stay recorded even when the open
            // fails.
            _portSettings = p;

            // Closing first detaches and disposes any earlier port, so two ports never feed the
            // same handlers.
            Close();
            try
            {
                _serialPort = new SerialPort();
                _serialPort.PortName = p.PortName;
                _serialPort.BaudRate = p.Baudrate;
                _serialPort.Parity = p.Parity;
                _serialPort.DataBits = p.DataBits;
                _serialPort.StopBits = p.StopBits;

                _serialPort.Handshake = Handshake.None;

                // WriteLine and ReadLine both use this terminator, so requests end in CRLF and
                // replies are split on CRLF.
                _serialPort.NewLine = "\r\n";

                // With no complete line within 500 ms, ReadLine throws a timeout, and that ends
                // the read loop in the data handler.
                _serialPort.ReadTimeout = 500;
                _serialPort.DataReceived += _serialDataHandler;
                _serialPort.ErrorReceived += _serialErrorHandler;
                // Open serial port
                _serialPort.Open();

                retVal = true;

            }
            catch (Exception)
            {
                // Failed to open port
            }
            // False when setting any property or opening the port threw; the exception is
            // swallowed.
            return retVal;
        }

        public bool Close()
        {
            bool retVal = false;
            try
            {
                // With no port there is nothing to release, and the method still returns true.
                if (_serialPort != null)
                {
                    _serialPort.DataReceived -= _serialDataHandler;
                    _serialPort.ErrorReceived -= _serialErrorHandler;
                    // Need to close the port before the stream is freed.
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                    _serialPort.Dispose();
                    _serialPort = null;
                }
                retVal = true;
            }
            catch (Exception)
            {
                // Failed to close port
            }
            return retVal;
        }

        /// <summary>
        /// The address must match the pattern of 4 to 9 hex byte pairs joined by ':' or '-'. For
        /// example, "0A:1B:2C:3D" matches and "0A1B" does not. A non-matching address sends
        /// nothing, but the call still waits for the full timeout unless some data arrives.
        /// </summary>
        public void ReadRegisters(string address)
        {
            // The reset comes before the write, so a signal left from an earlier reply cannot
            // release this call at once.
            _waitHandle.Reset();
            try
            {
                address = address.Trim();
                Match m = _addrRegex.Match(address);
                if (m.Success)
                {
                    if (!_serialPort.IsOpen)
                    {
                        _serialPort.Open();
                    }
                    // For "0A:1B:2C:3D" this writes "CMD<0A:1B:2C:3D>CONTAX:3;" followed by CRLF.
                    _serialPort.WriteLine(string.Format(@"CMD<{0}>CONTAX:3;", address));
                }
            }
            catch (Exception)
            {
            }
            // Waits at most 5000 ms. The result is discarded, so the caller cannot tell a reply
            // from a timeout.
            _waitHandle.WaitOne(5000);
        }

        private void _SerialPort_DataReceivedHandler(
            object sender,
            SerialDataReceivedEventArgs e)
        {
            try
            {
                string data = _serialPort.ReadLine();
                // The loop keeps reading while the last line was non-empty or bytes are still
                // buffered. It usually ends when ReadLine times out and the exception is caught.
                while (data.Length > 0 || _serialPort.BytesToRead > 0)
                {
                    AmrnetPacket packet = new AmrnetPacket();
                    if (_ParseData(data, ref packet))
                    {
                        // Notify listeners of data
                        OnDataEvent(new AmrnetDataEventArgs(
                                packet.Address,
                                packet.Data,
                                DateTime.Now));
                    }
                    data = _serialPort.ReadLine();
                }
            }
            catch (Exception)
            {
            }
            // Set whether or not any line parsed, so a reply that does not parse still wakes
            // ReadRegisters.
            _waitHandle.Set();
        }

        private void _SerialPort_ErrorReceivedHandler(
            object sender,
            SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// A line is accepted only when it splits on single spaces into exactly 12 fields and the
        /// first field is "P:AB". The address is field 4 with its first two characters removed, and
        /// fields 7 to 11 are parsed as uint pulse counts.
        /// </summary>
        private bool _ParseData(string data, ref AmrnetPacket packet)
        {
            Match m = null;
            string[] values = data.Split(' ');
            string address = string.Empty;
            if ((!string.IsNullOrEmpty(data)) && values.Length == 12 &&
                string.Compare(values[0], "P:AB") == 0)
            {

                // For example, a field "xx0A:1B:2C:3D" yields "0A:1B:2C:3D", which must then match
                // the same address pattern.
                address = values[4].Trim().Substring(2);
                m = _addrRegex.Match(address);

                if (m.Success)
                {
                    // 12 - 7 = 5 values, taken from fields 7 through 11.
                    string[] val = new string[values.Length - 7];
                    Array.ConstrainedCopy(values, 7, val, 0, values.Length - 7);
                    ContaxParams p = new ContaxParams();
                    p.Pulses = Array.ConvertAll(val, new Converter<string, uint>(uint.Parse));

                    packet.Address = address;
                    packet.Data = PayloadSerializer<ContaxParams>.Serialize(p);
                    return true;
                }
            }
            return false;
        }

        private void OnDataEvent(AmrnetDataEventArgs e)
        {
            // The delegate is copied to a local, so an unsubscribe between the null check and the
            // call cannot leave a null invocation.
            AmrnetDataEventHandler handler = OnDataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
