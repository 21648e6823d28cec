namespace ControlBLE
{
    /// <summary>
    /// Holds the GUID strings that Discovery uses to filter scans and that Base uses to open its
    /// service and characteristic.
    /// </summary>
    public static class Guids
    {
        public static readonly string GUID_Discovery = "bc2f4cc6-aaef-4351-9034-d66268656c75";
        public static readonly string GUID_Service = "bc2f4cc6-aaef-4351-9034-d66268e328f0";
        public static readonly string GUID_Characteristic = "06d1e5e7-79ad-4a71-8faa-373789f7d93c";
    }
}
