/*
 * Holds one DiscoveryViewModel, built once by the static field initializer and shared through
 * Instance.
 */
namespace Valbedor.ViewModels
{
    public class NetworkDiscovery
    {
        private static readonly DiscoveryViewModel _instance = new DiscoveryViewModel();

        public static DiscoveryViewModel Instance => _instance;

        public NetworkDiscovery()
        {
        }
    }
}
