using System;
using System.Net.Sockets;

namespace RalvoZo.Service {
    
    /// <summary>
    /// Network state is an object storing actual TCP Client and port id number
    /// 
    /// We need to create own object in order to store port info when process async callbacks
    /// </summary>
    class CommNetworkState {
        /// <summary>  Id of the probed port </summary>
        public UInt32 PortId;
        /// <summary>  TcpClient client  </summary>
        public TcpClient Client;
    }
}
