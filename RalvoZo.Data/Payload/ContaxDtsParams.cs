using System;

namespace RalvoZo.Data.Payload {
    /// <summary>
    /// One single-phase measurement block for each input.
    /// </summary>
    [Serializable]
    public struct ContaxDtsParams {
        public MonophasicParams[] Inputs;
    }
}
