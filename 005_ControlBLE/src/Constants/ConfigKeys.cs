namespace ControlBLE.Constants
{
    /// <summary>
    /// Names of the configuration items read with "?CGV key" and stored with "#CSV key "value"".
    /// </summary>
    public static class ConfigKeys
    {
        public const string DeviceName = "devicename";
        public const string VolStart = "volstart";
        public const string BTVolCtrl = "btvolctrl";
        public const string BTVolStart = "btvolstart";
        public const string VolMax = "volmax";
        public const string MHR = "mhr";
        public const string WiFi = "wifi";
        public const string Wizard = "wizard";
    }
}
