using System;

namespace RalvoZo.Data {
    /// <summary>
    /// A read result as reported by a port worker.
    /// </summary>
    public class WorkerTask {
        public DateTime Date;
        public uint CommPortId;
        public uint DeviceId;
        public DeviceType DeviceType;
        public string DeviceAddress;
        public bool IsLogger;
        public byte[] Payload;
    }
}
