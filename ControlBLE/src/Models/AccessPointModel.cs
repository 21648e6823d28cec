/*
 * Holds one access point entry as bindable properties: SSID, quality, security as text and as a
 * number, passphrase and an IsOther flag. Each setter uses MvvmHelpers' SetProperty, which stores
 * the value and raises PropertyChanged only when it differs from the current one.
 */
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class AccessPointModel : BaseViewModel
    {
        string _Ssid;
        public string Ssid
        {
            get => _Ssid;
            set => SetProperty(ref _Ssid, value);
        }
        int _Quality;
        public int Quality
        {
            get => _Quality;
            set => SetProperty(ref _Quality, value);
        }
        string _Security;
        public string Security
        {
            get => _Security;
            set => SetProperty(ref _Security, value);
        }
        /// <summary>
        /// Kept beside Security so the setting is available as text and as a number; nothing here
        /// keeps the two in step.
        /// </summary>
        int _SecurityInt;
        public int SecurityInt
        {
            get => _SecurityInt;
            set => SetProperty(ref _SecurityInt, value);
        }
        string _Passphrase;
        public string Passphrase
        {
            get => _Passphrase;
            set => SetProperty(ref _Passphrase, value);
        }
        bool _IsOther;
        public bool IsOther
        {
            get => _IsOther;
            set => SetProperty(ref _IsOther, value);
        }
    }
}
