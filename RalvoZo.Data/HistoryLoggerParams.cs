using System;

namespace RalvoZo.Data {
    /// <summary>
    /// A history logger's row: Interval is in milliseconds.
    /// </summary>
    public struct HistoryLoggerParams {
        public uint Id;
        public DateTime Date;
        public uint DeviceId;
        public DeviceType DeviceType;
        public string Address;
        public uint Input;
        public uint Interval;
    }
}
