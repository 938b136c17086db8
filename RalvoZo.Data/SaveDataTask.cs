using System;

namespace RalvoZo.Data {
    /// <summary>
    /// A reading waiting to be stored by the database worker; kept on disk between runs.
    /// </summary>
    [Serializable]
    public class SaveDataTask {
        public DateTime Date;
        public uint CommPortId;
        public uint DeviceId;
        public DeviceType DeviceType;
        public string DeviceAddress;
        public byte[] Payload;
    }
}
