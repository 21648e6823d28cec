/*
 * Declares a contract for checking whether each of five named apps is installed and for opening
 * three of them.
 */
namespace Valbedor
{
    public interface IDependencyIsAppInstalled
    {
        bool IsEldelinAppInstalled();
        bool IsSonosAppInstalled();
        bool IsSpotifyAppInstalled();
        bool IsRoonAppInstalled();
        bool IsTidalAppInstalled();

        void OpenSonos();
        void OpenRoon();
        void OpenTidal();
    }
}
