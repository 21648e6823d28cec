/*
 * Holds fixed User-Agent strings for several browsers and a media player, plus one that is just
 * the program name.
 */
namespace Eldelin {
    public class UserAgentStrings {
        public const string IE6 = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
        /// <summary>
        /// IE7 and Firefox3 begin with the header name "User-Agent: "; the other constants hold
        /// only the value.
        /// </summary>
        public const string IE7 = "User-Agent: Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 6.0; SLCC1; .NET CLR 2.0.50727; Media Center PC 5.0; .NET CLR 3.0.04506; InfoPath.2; .NET CLR 3.5.21022)";
        public const string Firefox2 = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.1.9) Gecko/20071025 Firefox/2.0.0.9";
        public const string Firefox3 = "User-Agent: Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9) Gecko/2008052906 Firefox/3.0";
        public const string WMP11 = "Windows-Media-Player/11.0.6000.6344";
        public const string Eldelin = "Eldelin";
    }
}
