using System;

namespace RalvoZo.Data.Payload {
    /// <summary>
    /// Pulse counters of a pulse meter, one for each input.
    /// </summary>
    [Serializable]
    public struct ContaxParams {
        public uint[] Pulses;
    }
}
