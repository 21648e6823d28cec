/*
 * Fetches identification data from a device through the command object passed to the constructor
 * and exposes it as bindable properties. Query_DeviceInformation picks a list of query strings by
 * product code, sends them in order, splits each reply with StringParser and copies chosen fields
 * into Serial, Product and the version properties. Query_PID runs only the first of those queries.
 * Every setter goes through SetProperty, so bound views are notified when a value changes.
 */
using MvvmHelpers;
using System.Threading.Tasks;

namespace ControlBLE.Models
{
    public class InformationModel: BaseViewModel
    {
        string serial;
        public string Serial { get { return serial; } set { SetProperty(ref serial, value); } }

        string serial_Net;
        public string Serial_Net { get { return serial_Net; } set { SetProperty(ref serial_Net, value); } }

        string serial_BT;
        public string Serial_BT { get { return serial_BT; } set { SetProperty(ref serial_BT, value); } }

        string version;
        public string Version { get { return version; } set { SetProperty(ref version, value); } }

        string version_Net;
        public string Version_Net { get { return version_Net; } set { SetProperty(ref version_Net, value); } }

        string version_BT;
        public string Version_BT { get { return version_BT; } set { SetProperty(ref version_BT, value); } }

        string product;
        public string Product { get { return product; } set { SetProperty(ref product, value); } }

        string lan_IPAddr;
        public string LAN_IPAddr { get { return lan_IPAddr; } set { SetProperty(ref lan_IPAddr, value); } }

        string lan_MAC;
        public string LAN_MAC { get { return lan_MAC; } set { SetProperty(ref lan_MAC, value); } }

        string wan_IPAddr;
        public string WAN_IPAddr { get { return wan_IPAddr; } set { SetProperty(ref wan_IPAddr, value); } }

        string wan_MAC;
        public string WAN_MAC { get { return wan_MAC; } set { SetProperty(ref wan_MAC, value); } }

        string wan_SSID;
        public string WAN_SSID { get { return wan_SSID; } set {SetProperty(ref wan_SSID, value); } }

        /// <summary>
        /// Sends the queries and returns the raw reply strings; it is supplied by the constructor's
        /// caller rather than created here.
        /// </summary>
        Base command;
        StringParser stringParser;
        /// <summary>
        /// Holds the query list chosen by the last Query_DeviceInformation call and is replaced on
        /// each call that has a known product code.
        /// </summary>
        private string[] querey;

        public InformationModel(Base command)
        {
            this.command = command;
            this.stringParser = new StringParser();
        }

        public async Task Query_DeviceInformation(string product)
        {
            // Only the product codes 210, B12 and BTR are recognised, and 210 also asks for the
            // network module's PID. Any other code returns before anything is sent.
            if (product == "210")
            {
                querey = new string[] { "?PID", "?PID bt", "?PID net" };
            }
            else if (product == "B12")
            {
                querey = new string[] { "?PID", "?PID bt" };
            }
            else if (product == "BTR")
            {
                querey = new string[] { "?PID", "?PID bt" };
            }
            else
            {
                return;
            }

            // Queries run one after another in list order. A null or empty reply ends the whole
            // method, so properties filled by earlier replies keep their new values and later ones
            // stay unchanged.
            foreach (var q in querey)
            {
                string o = await command.GetQuery(q);
                if (o is null)
                {
                    return;
                }

                string[] arr = stringParser.SmartSplit(o);
                if (arr.Length == 0)
                {
                    return;
                }


                // Each reply has its own field layout. The main PID reply gives serial, product
                // and version at positions 0 to 2, the net reply's version is at position 2, and
                // the bt reply's version is at position 0.
                switch (q)
                {
                    case "?PID":
                        Serial = (arr[0]);
                        Product = ProducIDConverter(arr[1]);
                        Version = (arr[2]);
                        break;

                    case "?PID net":
                        Version_Net = (arr[2]);
                        break;

                    case "?PID bt":
                        Version_BT = arr[0];
                        break;

                }
            }
        }


        public async Task Query_PID()
        {

            string querey = "?PID";
            string o = await command.GetQuery(querey);

            if (o is null)
            {
                return;
            }

            string[] arr = stringParser.SmartSplit(o);
            if (arr.Length == 0)
            {
                return;
            }

            Serial = (arr[0]);
            Product = ProducIDConverter(arr[1]);
            Version = (arr[2]);
        }

        /// <summary>
        /// Reports the product code B12 as BTR and passes every other code through unchanged, so a
        /// device answering B12 shows BTR in Product.
        /// </summary>
        private string ProducIDConverter(string product)
        {
            string convertedProduct;

            if (product == "B12")
            {
                convertedProduct = "BTR";
            }
            else
            {
                convertedProduct = product;
            }

            return convertedProduct;
        }
    }
}
