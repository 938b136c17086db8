namespace RalvoZo.Data {
    /// <summary>
    /// Meter type, stored as a number in HardDevices.Type; the database side and the reader side
    /// name the same values differently.
    /// </summary>
    public enum DeviceType {
        Unknown = 0,
        Triphasic = 1, triphasicAnret = 1,
        triphasicAnretNoCT = 2,
        MonophasicSchlumberger = 3, triphasicContaxRN = 3,
        VegasEmpresarial = 4, triphasicContaxRD = 4,
        VegasMedia = 5, triphasicContaxRDThousands = 5,
        VegasUFG = 6, triphasicContaxRT = 6,
        MonophasicGe = 7, monophasicAnret = 7,
        MonophasicGeRevC = 8, monophasicContaxRN = 8,
        ContaxDt = 9, contaxNet = 9,
        ContaxMpdt = 10, dtElectricMeter = 10,
        ContaxCpdt = 11, dtElectricMeterPlus = 11,
        ContaxDt50 = 12, threeInOneContax = 12
    }
}
