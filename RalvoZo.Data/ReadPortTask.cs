using System;

namespace RalvoZo.Data {
    /// <summary>
    /// A meter read queued on a port worker; LoggerId is 0 for a plain read, else the history
    /// logger that asked for it.
    /// </summary>
    [Serializable]
    public struct ReadPortTask {
        public DateTime Date;
        public uint DeviceId;
        public DeviceType DeviceType;
        public string DeviceAddress;
        public uint LoggerId;
        public int RetryCount;
    }
}
