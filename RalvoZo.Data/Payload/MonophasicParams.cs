using System;

namespace RalvoZo.Data.Payload {
    /// <summary>
    /// Serializable formatters store fields by name, so renaming one breaks reading data written
    /// earlier.
    /// </summary>
    [Serializable]
    public struct MonophasicParams {
        public double Voltage;
        public double Current;
        public double ActivePower;
        public double ApparentPower;
        public double ReactivePower;
        public double PowerFactor;
        public double Frequency;
        public double ActiveEnergy;
        public double ReactiveEnergy;
    }
}
