using System.IO.Ports;

namespace RalvoZo.Data {
    /// <summary>
    /// One communication port. For a TCP port PortName holds the port number and Host the address.
    /// </summary>
    public struct PortSettings {
        public uint Id;
        public string PortName;
        public string Description;
        public PortType Type;
        public bool Available;
        public int Baudrate;
        public int DataBits;
        public Parity Parity;
        public StopBits StopBits;
        public string Host;
    }
}
