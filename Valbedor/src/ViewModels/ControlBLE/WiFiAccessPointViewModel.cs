/*
 * Lists the Wi-Fi networks found by the device and connects it to the one the user picks. Init
 * stores the control and starts a scan. Picking an item through SelectedAccessPoint either
 * connects an open network at once or shows a form, whose commands connect with a password,
 * connect to a manually entered network, or cancel. After a connect request the page is popped,
 * and for scanned secured or open networks Control.IsBusy is set. The WANState handler in
 * ConfigurationViewModel clears that flag once the state changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using ControlBLE;
using ControlBLE.Models;
using MvvmHelpers;
using Xamarin.Forms;

namespace Valbedor.ViewModels.ControlBLE
{
    public class WiFiAccessPointViewModel : BaseViewModel
    {
        private Base _Control;
        public Base Control
        {
            get { return _Control; }
            set { _Control = value; OnPropertyChanged(); }
        }

        private AccessPointModel accessPointModel;
        public AccessPointModel AccessPointModel
        {
            get => accessPointModel;
            set => SetProperty(ref accessPointModel, value);
        }

        private ObservableCollection<AccessPointModel> accessPointList;
        public ObservableCollection<AccessPointModel> AccessPointList
        {
            get => accessPointList;
            set
            {
                accessPointList = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The order matches SecurityIntToString, so position n holds the name for SecurityInt n.
        /// </summary>
        private readonly List<string> security = new List<string> { "OPEN", "WEP", "WPA", "WPA2", "WPA/WPA2" };
        public List<string> Security => security;

        private AccessPointModel selectedAccessPoint;
        /// <summary>
        /// After a pick is handled the property is reset to null; the nested set stops at the null
        /// check, and the next tap on the same row counts as a change again.
        /// </summary>
        public AccessPointModel SelectedAccessPoint
        {
            get => selectedAccessPoint;
            set
            {
                SetProperty(ref selectedAccessPoint, value);

                if (selectedAccessPoint is null) { return; }

                ConnectToAccessPoint(selectedAccessPoint);
                SelectedAccessPoint = null;
            }
        }

        private int listHeight;
        public int ListHeight
        {
            get => listHeight;
            set => SetProperty(ref listHeight, value);
        }

        private bool showAccessPointConnect;
        public bool ShowAccessPointConnect
        {
            get => showAccessPointConnect;
            set
            {
                showAccessPointConnect = value;
                OnPropertyChanged();
            }
        }

        private bool isOtherAccessPoint;
        public bool IsOtherAccessPoint
        {
            get => isOtherAccessPoint;
            set
            {
                isOtherAccessPoint = value;
                OnPropertyChanged();
            }
        }

        public ICommand ConnectWiFiCommand { get; set; }
        public ICommand ConnectWiFiOtherCommand { get; set; }
        public ICommand CancelWiFiConnectCommand { get; set; }
        public ICommand RefreshAPListCommand { get; set; }

        public WiFiAccessPointViewModel()
        {
            AccessPointList = new ObservableCollection<AccessPointModel>();
            
            // The empty model is stored in the field directly, so the setter does not call
            // ConnectToAccessPoint before any network is chosen.
            selectedAccessPoint = new AccessPointModel();
            
            ConnectWiFiCommand = new Command(ConnectToAccessPointSecure);
           
            ConnectWiFiOtherCommand = new Command(ConnectToAccessPointOther);
            
            CancelWiFiConnectCommand = new Command(CancelWiFiConnect);
            
            RefreshAPListCommand = new Command(ScanWiFi);
        }

        public async void Init(Base control)
        {
            Control = control;
            ScanWiFi();
        }

        /// <summary>
        /// Only swaps the control; no new scan is started.
        /// </summary>
        public async void Resume(Base control)
        {
            Control = control;
        }

        private async void ScanWiFi()
        {
            IsBusy = true;

            // The old list is emptied at once, and the new results replace the collection instead
            // of being added to it.
            AccessPointList.Clear();

            var apl = await Control.NetworkModel.ScanWifi();

            await Task.Delay(500);
         
            // Each row counts as 60 with 10 added, so 5 networks give 310.
            ListHeight = (apl.Count * 60) + 10;
            
            AccessPointList = new ObservableCollection<AccessPointModel>(apl);

            IsBusy = false;
        }

        /// <summary>
        /// IsOther opens the manual entry form, an OPEN network connects without a form, and any
        /// other security shows the password form with IsOtherAccessPoint false.
        /// </summary>
        private async void ConnectToAccessPoint(AccessPointModel ap)
        {
            AccessPointModel = ap;

            if (ap.IsOther)
            {
                IsOtherAccessPoint = true;
                ShowAccessPointConnect = true;
            }
            else
            {
                if (ap.Security == "OPEN")
                {
                    await Control.NetworkModel.ConnectToAccessPoint(AccessPointModel);
                    
                    await Application.Current.MainPage.Navigation.PopAsync();

                    Control.IsBusy = true;
                }
                else
                {
                    IsOtherAccessPoint = false;
                    ShowAccessPointConnect = true;
                }
            }
        }

        /// <summary>
        /// Sends AccessPointModel as filled in by the form, hides the form, then pops the page and
        /// sets Control.IsBusy on the main thread.
        /// </summary>
        private async void ConnectToAccessPointSecure()
        {
            await Control.NetworkModel.ConnectToAccessPoint(AccessPointModel);
            
            IsOtherAccessPoint = false;
            
            ShowAccessPointConnect = false;

            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.Navigation.PopAsync();

                    Control.IsBusy = true;
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Manual networks carry security as a number, which is converted to the string that
        /// ConnectToAccessPoint receives; unlike the other paths, Control.IsBusy is not set here.
        /// </summary>
        private async void ConnectToAccessPointOther()
        {
            AccessPointModel.Security = SecurityIntToString(AccessPointModel.SecurityInt);
            
            await Control.NetworkModel.ConnectToAccessPoint(AccessPointModel);
            
            IsOtherAccessPoint = false;
            
            ShowAccessPointConnect = false;

            try
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.Navigation.PopAsync();
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Hides the form without connecting, and AccessPointModel keeps its last value.
        /// </summary>
        private void CancelWiFiConnect()
        {
            IsOtherAccessPoint = false;
            ShowAccessPointConnect = false;
        }

        /// <summary>
        /// Maps 0 to 4 onto the names in security, and any other value gives an empty string.
        /// Example: 3 gives WPA2.
        /// </summary>
        private string SecurityIntToString(int value)
        {
            var s = "";

            switch (value)
            {
                case 0:
                    s = "OPEN";
                    break;

                case 1:
                    s = "WEP";
                    break;

                case 2:
                    s = "WPA";
                    break;

                case 3:
                    s = "WPA2";
                    break;

                case 4:
                    s = "WPA/WPA2";
                    break;
            }

            return s;
        }
    }
}
