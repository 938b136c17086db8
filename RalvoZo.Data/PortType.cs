namespace RalvoZo.Data {
    /// <summary>
    /// Transport of a communication port; serialAmrnet is a serial line to the radio gateway.
    /// </summary>
    public enum PortType {
        UNKNOWN = 0,
        serialRtu, ComPort = serialRtu,
        serialAscii,
        tcpTransparent, TcpClient = tcpTransparent,
        serialAmrnet
    }
}
