/*
 * Fixed TCP port numbers for the Eldelin services, plus a tagger port that the settings store can
 * override. AudioEndpointManagement1 and AudioEndpointClock1 share 9030, and AudioEndpointControl1
 * and AudioEndpointUnicast1 share 9050.
 */
namespace Eldelin
{
    public class EldelinPorts
    {
        public const int	IPNP					=   9001;
        public const int	Logger					=   9002;
        public const int	FileSystem				=   9003;
        public const int	Store					=   9004;
        public const int	BrokerXml				=   9009;
        public const int	BrokerData				=   9010;
        public const int	BrokerCrestron			=   9011;
        public const int	BrokerFseMessages		=   9012;
		public const int	BrokerHttpMessages		=   9013;
        public const int	Worker					=   9021;
        public const int	RTSP					=   9028;
        public const int	AudioEndpointMulticast	=   9029;
		public const int	AudioEndpointManagement1=   9030;
		public const int	AudioEndpointClock1		=   9030;
        public const int	AudioEndpointControl1   =   9050;
		public const int	AudioEndpointUnicast1	=   9050;
		public const int	WebFileSystem			=	9080;
		public const int	HttpDiag				=	9099;

		public static int Tagger 
		{
			get 
			{ 
				// The setting is looked up on first access only, so later changes to taggerport
				// are not seen. A taggerport that exists but is not an integer yields 0, because
				// Int falls back to 0.
				if (_taggerportchecked)
					return _taggerport;
	
        		var tp = new EldelinProperty("", "taggerport");
				if (tp.Exists)
					_taggerport = tp.Int;
				_taggerportchecked = true;

				return _taggerport;
			}
		}
        private static int _taggerport = 9090;       //the default
        private static bool _taggerportchecked = false;
   }
}  // namespace Eldelin
