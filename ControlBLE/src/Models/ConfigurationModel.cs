using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmHelpers;

namespace ControlBLE.Models
{
    /// <summary>
    /// The device's configuration items. Each is read with "?CGV key", answered by "*CGV "value"",
    /// and stored with "#CSV key "value"", answered by "*AOK" or "*ERR". Volumes are held as picker
    /// indexes and on/off items as bools, converted by Converters.
    /// </summary>
    public class ConfigurationModel : BaseViewModel
    {
        string deviceName;
        public string DeviceName { get { return deviceName; } set { SetProperty(ref deviceName, value); } }

        /// <summary>
        /// True while the device still wants the first-time setup wizard.
        /// </summary>
        bool wizard;
        public bool Wizard { get { return wizard; } set { SetProperty(ref wizard, value); } }

        int volStart;
        public int VolStart { get { return volStart; } set { SetProperty(ref volStart, value); } }

        int btVolStart;
        public int BTVolStart { get { return btVolStart; } set { SetProperty(ref btVolStart, value); } }

        int volMax;
        public int VolMax { get { return volMax; } set { SetProperty(ref volMax, value); } }

        bool btVolCtrl;
        public bool BTVolCtrl { get { return btVolCtrl; } set { SetProperty(ref btVolCtrl, value); } }

        bool mhr;
        public bool MHR { get { return mhr; } set { SetProperty(ref mhr, value); } }

        bool wifi;
        public bool WiFi { get { return wifi; } set { SetProperty(ref wifi, value); } }

        /// <summary>
        /// Picker items: index n is the device value IntToString_StartVolume(n), "27" to "87".
        /// </summary>
        public List<string> StartVolumeValues { get; } = Enumerable.Range(0, 61).Select(Converters.IntToString_StartVolume).ToList();

        /// <summary>
        /// Picker items: index n is the device value n + 28, "28" to "99".
        /// </summary>
        public List<string> MaxVolumeValues { get; } = Enumerable.Range(0, 72).Select(Converters.IntToString_MaxVolume).ToList();

        Base command;
        StringParser stringParser;

        public ConfigurationModel(Base command)
        {
            this.command = command;
            this.stringParser = new StringParser();
        }

        /// <summary>
        /// The value of one item, or null when the device answered "*ERR" or nothing.
        /// </summary>
        async Task<string> GetItem(string key)
        {
            string o = await command.GetConfig("?CGV ", key);

            if (o is null || o == "*ERR")
            {
                return null;
            }

            string[] arr = stringParser.SmartSplit(o);
            if (arr.Length == 0)
            {
                return null;
            }

            return arr[0];
        }

        public async Task Config_GetDeviceName()
        {
            var value = await GetItem("devicename");
            if (value != null)
                DeviceName = value;
        }

        public async Task Config_GetWizard()
        {
            var value = await GetItem("wizard");
            if (value != null)
                Wizard = Converters.OnOffToBool(value);
        }

        public async Task Config_GetMHR()
        {
            var value = await GetItem("mhr");
            if (value != null)
                MHR = Converters.OnOffToBool(value);
        }

        /// <summary>
        /// Reads every item the product has, one after another; only "210" has Wi-Fi. An item the
        /// device does not answer keeps its value.
        /// </summary>
        public async Task Config_GetConfig(string product)
        {
            await Config_GetDeviceName();

            var value = await GetItem("volstart");
            if (value != null)
                VolStart = Converters.StringToInt_StartVolume(value);

            value = await GetItem("btvolctrl");
            if (value != null)
                BTVolCtrl = Converters.OnOffToBool(value);

            value = await GetItem("btvolstart");
            if (value != null)
                BTVolStart = Converters.StringToInt_StartVolume(value);

            value = await GetItem("volmax");
            if (value != null)
                VolMax = Converters.StringToInt_MaxVolume(value);

            await Config_GetMHR();

            if (product == "210")
            {
                value = await GetItem("wifi");
                if (value != null)
                    WiFi = Converters.OnOffToBool(value);
            }
        }

        /// <summary>
        /// Stores the item named by key from its property. Item is the label the user knows it by;
        /// an unknown key is not sent and fails.
        /// </summary>
        public async Task<ConfigurationStoreResponse> Store_ConfigItem(string key)
        {
            string value;
            string item;
            switch (key)
            {
                case "devicename": value = DeviceName; item = "Device Name"; break;
                case "volstart": value = Converters.IntToString_StartVolume(VolStart); item = "System Start Volume"; break;
                case "btvolctrl": value = Converters.BoolToOnOFF(BTVolCtrl); item = "Bluetooth Volume Control"; break;
                case "btvolstart": value = Converters.IntToString_StartVolume(BTVolStart); item = "Bluetooth Start Volume"; break;
                case "volmax": value = Converters.IntToString_MaxVolume(VolMax); item = "Bluetooth Volume Limit"; break;
                case "mhr": value = Converters.BoolToOnOFF(MHR); item = "MHR"; break;
                case "wifi": value = Converters.BoolToOnOFF(WiFi); item = "Wi-Fi"; break;
                default: return new ConfigurationStoreResponse { Successful = false, Item = key };
            }

            bool result = await command.SendCommand(string.Format("#CSV {0} \"{1}\"", key, value));

            return new ConfigurationStoreResponse { Successful = result, Item = item };
        }

        /// <summary>
        /// Tells the device that first-time setup is done, so Wizard reads false from now on.
        /// </summary>
        public async Task<bool> Config_WizardComplete()
        {
            bool result = await command.SendCommand(string.Format("#CSV {0} \"{1}\"", "wizard", Converters.BoolToOnOFF(false)));
            if (result)
                Wizard = false;
            return result;
        }

        /// <summary>
        /// Restores the device's factory configuration; the device restarts after "*AOK".
        /// </summary>
        public async Task<bool> FactoryReset()
        {
            return await command.SendCommand("#FRS");
        }
    }
}
