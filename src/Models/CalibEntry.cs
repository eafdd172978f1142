namespace QuavaRix.Models
{
    /// <summary>One calibration table of a device.</summary>
    public class CalibEntry
    {
        public int TableNumber { get; set; }
        /// <summary>Checksum (KS) of the table; 0 on V1 devices, which do not report it.</summary>
        public int Ks { get; set; }
        public string Description { get; set; } = "";

        /// <summary>
        /// Text of the calibration combo. Tables with the same checksum get the same description,
        /// so two entries can share it.
        /// </summary>
        public string DisplayName => Description;
    }
}
