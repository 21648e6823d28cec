/*
 * Backs the BLE main control page. It keeps the active Base control and forwards volume gestures
 * from CircleProgress, as well as button and source commands, to Control.ControlModel. It also
 * opens the configuration page with a freshly initialised ConfigurationViewModel. InitClient must
 * run before any command, since each handler dereferences Control. The two volume handlers are
 * attached in the constructor and removed only in UnloadAsync, so that call is needed when the
 * page goes away.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using ControlBLE;
using Valbedor.Models;
using Valbedor.Views.BLE;
using System;
using Xamarin.Forms;

namespace Valbedor.ViewModels.ControlBLE
{
    public class ControlViewModel : GlobalViewModel
    {
        public ICommand SendMSRCommand { get; set; }
        public ICommand SendSRCCommand { get; set; }
        public ICommand ShowSourceListCommand { get; set; }
        public ICommand ShowTopMenuCommand { get; set; }
        public ICommand CheckUpdateCommand { get; set; }
        public ICommand DismissOnboardingCommand { get; set; }
        public ICommand ShowOnboardingCommand { get; set; }
        public ICommand OpenApp_Command { get; set; }
        public ICommand EditURL_Command { get; set; }
        public ICommand ShowConfigurationCommand { get; set; }

        private bool isSending;
        private Base _Control;
        public Base Control
        {
            get { return _Control; }
            set { _Control = value; OnPropertyChanged(); }
        }

        private bool isFetching;
        public bool IsFetching
        {
            get => isFetching;
            set => SetProperty(ref isFetching, value);
        }

        private bool isSaving;

        public bool IsSaving
        {
            get => isSaving;
            set => SetProperty(ref isSaving, value);
        }

        private bool isUpdating;
        public bool IsUpdating
        {
            get => isUpdating;
            set => SetProperty(ref isUpdating, value);
        }

        private bool onboarding_IsVisible;
        public bool Onboarding_IsVisible
        {
            get => onboarding_IsVisible;
            set => SetProperty(ref onboarding_IsVisible, value);
        }

        /// <summary>
        /// Lowest accepted firmware major version for product "210".
        /// </summary>
        private int minMajorVersion = 1;
        private bool updateRequired;
        public bool UpdateRequired
        {
            get => updateRequired;
            set => SetProperty(ref updateRequired, value);
        }


        public ControlViewModel()
        {
            SendMSRCommand = new Command<string>(MSRCommand);

            SendSRCCommand = new Command<string>(SourceCommand);

            ShowSourceListCommand = new Command(ShowSourceList);

            ShowTopMenuCommand = new Command(ShowTopMenu);

            CheckUpdateCommand = new Command(CheckForUpdate);

            ShowOnboardingCommand = new Command(ShowOnboarding);

            OpenApp_Command = new Command<string>(OpenApp);
            EditURL_Command = new Command(ShowEditURL);
            ShowConfigurationCommand = new Command(ShowConfiguration);
            SourceList_IsVisible = false;

            CircleProgress.VolumeEvent += CircleProgress_VolumeEvent;
            CircleProgress.VolumeEndEvent += CircleProgress_VolumeEndEvent;
        }

        public Task UnloadAsync()
        {
            CircleProgress.VolumeEvent -= CircleProgress_VolumeEvent;
            CircleProgress.VolumeEndEvent -= CircleProgress_VolumeEndEvent;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the control as the last BLE control, then compares the first dot-separated part
        /// of its version with minMajorVersion. Example: "0.9.2" gives 0, which is below 1, so
        /// UpdateRequired becomes true; a first part that is not a number makes Convert.ToInt32
        /// throw.
        /// </summary>
        public async void InitClient(Base control)
        {
            Control = control;
            Models.DeviceConnections.BLE_LastControl = control;

            IsBusy = false;

            var versionSplit = control.InformationModel.Version.Split('.');
           
            if (Control.InformationModel.Product is "210" && Convert.ToInt32(versionSplit[0]) < minMajorVersion)
            {
                UpdateRequired = true;
            }

            if (Control.InformationModel.Product == "210")
            {
                await QuereyUpdate_Main();
            }
        }

        /// <summary>
        /// Volume changes are dropped in standby. VolumeEvent sends SendSVNCommand while the
        /// gesture runs, and VolumeEndEvent sends SendSVNFinalCommand when it ends.
        /// </summary>
        private async void CircleProgress_VolumeEvent(object sender, string e)
        {
            if (Control.ControlModel.Standby) { return; }

            await Control.ControlModel.SendSVNCommand(e);
        }

        private async void CircleProgress_VolumeEndEvent(object sender, string e)
        {
            if (Control.ControlModel.Standby) { return; }

            await Control.ControlModel.SendSVNFinalCommand(e);
        }
        
        /// <summary>
        /// isSending drops any command that arrives while an earlier one is still awaited. For
        /// "SB", the source list is shown first when the device is already in standby, and the top
        /// menu is hidden either way.
        /// </summary>
        private async void MSRCommand(string cmd)
        {
            if (isSending) { return; }

            if (cmd == "SB")
            {
                if (Control.ControlModel.Standby)
                {
                    ShowSourceList();
                }

                TopMenu_IsVisible = false;
            }

            isSending = true;
            await Control.ControlModel.SendMSRCommand(cmd);
            isSending = false;
        }

        /// <summary>
        /// ShowSourceList runs only after the source command has completed.
        /// </summary>
        private async void SourceCommand(string cmd)
        {
            await Control.ControlModel.SelectSourceCommand(cmd);

            ShowSourceList();
        }

        /// <summary>
        /// Init is async void and not awaited, so the page is pushed while the fetch is still
        /// running and can show IsFetching meanwhile.
        /// </summary>
        private void ShowConfiguration()
        {
            ControlManagerViewModel.Instance.BLE_ConfigurationViewModel = new ConfigurationViewModel();

            ControlManagerViewModel.Instance.BLE_ConfigurationViewModel.Init(Control);

            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.Navigation.PushAsync(new Configuration { BindingContext = ControlManagerViewModel.Instance.BLE_ConfigurationViewModel }); });

            TopMenu_IsVisible = false;
        }

        private async void ShowOnboarding()
        {
            Onboarding_IsVisible = true;
            TopMenu_IsVisible = false;
        }

        private async Task QuereyUpdate_Main()
        {
        }

        private void CheckForUpdate()
        {
        }
    }
}
