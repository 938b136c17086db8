/*
 * Reports a port event: which kind of event happened and that port's settings. Both are fixed at
 * construction and read-only afterwards.
 */
using System;

namespace RalvoZo.Data {
    public class PortsEventArgs : EventArgs {
        private readonly PortSettings _port;
        private readonly PortsEventType _eventType;

        public PortsEventArgs(PortsEventType eventType, PortSettings port){
            _port = port;
            _eventType = eventType;
        }

        public PortSettings Port { get { return _port; } }
        public PortsEventType EventType { get { return _eventType; } }
    }
}
