namespace QuavaRix.Services
{
    /// <summary>Register map of a meter: V1 for type codes below 65, V2 otherwise.</summary>
    public enum DeviceVersion { V1, V2 }

    /// <summary>One poll of a meter. A value that could not be read stays null.</summary>
    public struct MeasurementData
    {
        public double? Humidity;
        public double? Temperature;
        public double? RefractiveIndex;
        public double? AverageFrequency;
        public double? CalibFrequency;
    }
}
