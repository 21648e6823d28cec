/*
 * Drives the firmware update screen for one ControlBLE.Base device. Init stores the device,
 * subscribes to its UpdateModel and DeviceStatusModel change events, and starts a delayed cloud
 * version check whose outcome is shown through the UpdateCheck_* flags. Once flashing begins,
 * UpdateModel events move the screen through three phase flags, IsFUS, IsFUP and IsFUE, while
 * device status events raise IsBYE and IsBooting. Commands start the flash, close the check frame
 * or leave the screen. Init must run before the check, StartUpdate or ExitUpdate, since they
 * dereference Control.
 */
using ControlBLE;
using ControlBLE.Models;
using MvvmHelpers;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor
{
    public class UpdateViewModel : BaseViewModel
    {
		#region < Properties >
        /// <summary>
        /// The device whose update and status models this view model listens to; only Init sets it
        /// in the shown code.
        /// </summary>
        ControlBLE.Base _Control;
        public ControlBLE.Base Control
        {
            get => _Control;
            set
            {
                _Control = value;
                OnPropertyChanged("Control");
            }
        }
        #region CheckeingUpdate
        /// <summary>
        /// Per-part results of the last check; when both are true, UpdateCheck_IsLatest becomes
        /// true. They are plain fields with no change notification.
        /// </summary>
        bool IsLatest_Main;
        bool IsLatest_Net;
        /// <summary>
        /// Raw net version string from the check, copied into the device information when a net
        /// update ends with ok.
        /// </summary>
        string Net_Version;

        bool checkingForUpdate;
        public bool CheckingForUpdate
        {
            get => checkingForUpdate;
            set => SetProperty(ref checkingForUpdate, value);
        }

        bool updateCheck_IsError;
        public bool UpdateCheck_IsError
        {
            get => updateCheck_IsError;
            set => SetProperty(ref updateCheck_IsError, value);
        }

        bool updateCheck_IsAvaliable;
        public bool UpdateCheck_IsAvaliable
        {
            get => updateCheck_IsAvaliable;
            set => SetProperty(ref updateCheck_IsAvaliable, value);
        }

        bool updateCheck_IsLatest;
        public bool UpdateCheck_IsLatest
        {
            get => updateCheck_IsLatest;
            set => SetProperty(ref updateCheck_IsLatest, value);
        }

        string updateCheck_MainVersion;
        public string UpdateCheck_MainVersion
        {
            get => updateCheck_MainVersion;
            set => SetProperty(ref updateCheck_MainVersion, value);
        }

        string updateCheck_NetVersion;
        public string UpdateCheck_NetVersion
        {
            get => updateCheck_NetVersion;
            set => SetProperty(ref updateCheck_NetVersion, value);
        }
        #endregion
        #region Flashing
        string updateTypeVersion;
        public string UpdateTypeVersion
        {
            get => updateTypeVersion;
            set => SetProperty(ref updateTypeVersion, value);
        }

        bool updating;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, unlike the
        /// SetProperty-based properties; IsFUS, IsFUP and IsFUE behave the same way.
        /// </summary>
        public bool Updating
        {
            get => updating;
            set
            {
                updating = value;
                OnPropertyChanged("Updating");
            }
        }

        bool isFUS;
        /// <summary>
        /// Phase flags for the start, progress and end of flashing. Each update handler that
        /// touches them sets one true and the other two false, and Check_UpdateMain skips its query
        /// while any of them is set.
        /// </summary>
        public bool IsFUS
        {
            get => isFUS;
            set
            {
                isFUS = value;
                OnPropertyChanged("IsFUS");
            }
        }

        bool isFUP;
        public bool IsFUP
        {
            get => isFUP;
            set
            {
                isFUP = value;
                OnPropertyChanged("IsFUP");
            }
        }
        bool isFUE;
        public bool IsFUE
        {
            get => isFUE;
            set
            {
                isFUE = value;
                OnPropertyChanged("IsFUE");
            }
        }

        bool isBYE;
        public bool IsBYE
        {
            get => isBYE;
            set => SetProperty(ref isBYE, value);
        }
        bool isBooting;
        public bool IsBooting
        {
            get => isBooting;
            set => SetProperty(ref isBooting, value);
        }



        string updatePercent;
        /// <summary>
        /// Display text such as 38%, written by handel_UpdateProgress; ResetUI sets it to -1.
        /// </summary>
        public string UpdatePercent
        {
            get => updatePercent;
            set => SetProperty(ref updatePercent, value);
        }

        double updateProgress;
        /// <summary>
        /// Fraction from 0 to 1, derived from the percent by handel_UpdateProgress.
        /// </summary>
        public double UpdateProgress
        {
            get => updateProgress;
            set => SetProperty(ref updateProgress, value);
        }

        bool updateError;
        public bool UpdateError
        {
            get => updateError;
            set => SetProperty(ref updateError, value);
        }
        bool updateTimeOut;
        public bool UpdateTimeOut
        {
            get => updateTimeOut;
            set => SetProperty(ref updateTimeOut, value);
        }

        bool canCancel;
        /// <summary>
        /// Cleared once a start succeeds or progress arrives, and set back to true on timeout or
        /// error.
        /// </summary>
        public bool CanCancel
        {
            get => canCancel;
            set => SetProperty(ref canCancel, value);
        }
        #endregion
        #region COMMANDS
        public ICommand StartUpdateCommand { get; set; }
        public ICommand CloseUpdateCommand { get; set; }
        public ICommand ExitUpdateCommand { get; set; }
        #endregion
        #endregion

        #region< Constructor >
        /// <summary>
        /// The commands are created here, but StartUpdate and ExitUpdate rely on Control, which
        /// only Init supplies.
        /// </summary>
        public UpdateViewModel()
        {
            ResetUI();

            StartUpdateCommand = new Command(StartUpdate);
            CloseUpdateCommand = new Command(CloseUpdate);
            ExitUpdateCommand = new Command(ExitUpdate);
        }
        #endregion

        #region <Method>
        public async void Init(ControlBLE.Base control)
        {
            // Handlers are attached before the check starts, so update events arriving during the
            // check's delay still reach this view model. Check_UpdateMain is not awaited, so Init
            // returns at once.
            Control = control;

            Control.UpdateModel.PropertyChanged += UpdateModel_PropertyChanged;
            Control.DeviceStatusModel.PropertyChanged += DeviceStatusModel_PropertyChanged;

            Check_UpdateMain();
        }

        /// <summary>
        /// Reset all UI elmenet to default value
        /// </summary>
        void ResetUI()
        {
            // All defaults are applied inside one action marshalled to the main thread, so bound
            // views receive the changes on the UI thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                CanCancel = true;
                UpdateCheck_IsError = false;
                UpdateCheck_IsLatest = false;
                UpdateCheck_IsAvaliable = false;
                IsLatest_Main = false;
                IsLatest_Net = false;
                UpdateCheck_IsLatest = false;
                Updating = false;
                IsFUS = false;
                IsFUP = false;
                IsFUE = false;
                IsBusy = false;
                IsBYE = false;
                IsBooting = false;
                UpdatePercent = "-1";
                UpdateError = false;
                UpdateTimeOut = false;
            });
        }
        #region CheckUpdate

        /// <summary>
        /// Check update method
        /// </summary>
        public async void Check_UpdateMain()
        {

            // The 2.5 s pause comes first; if flashing has started in the meantime, any set phase
            // flag ends the check without querying.
            await Task.Delay(2500);
            if (IsFUS) return;
            if (IsFUP) return;
            if (IsFUE) return;

            // Main is examined first. A failed call, or Main equal to error, marks the check as
            // failed and returns before Net is read.
            UpdateCheckModel check = await Control.UpdateModel.CheckFirmwareUpdate();

            if (check.IsError)
            {
                UpdateCheck_IsError = true;
            }
            else
            {
                if (check.Main == "error")
                {
                    UpdateCheck_IsError = true;
                }
                else if (check.Main == "latest")
                {
                    IsLatest_Main = true;
                }
                else
                {
                    // Main's version text is set here, but Net is still examined and can withdraw
                    // this availability.
                    UpdateCheck_IsAvaliable = true;
                    UpdateCheck_MainVersion = $"Main: Version {check.Main}";
                }
            }

            if (UpdateCheck_IsError)
            {
                return;
            }  

            // Worked case: Main latest and Net 1.2 give IsLatest_Main true,
            // UpdateCheck_IsAvaliable true and the text Net: Version 1.2, so UpdateCheck_IsLatest
            // stays false. Net equal to error withdraws an availability set by Main and marks the
            // check as failed.
            if (check.Net == "error")
            {
                 UpdateCheck_IsAvaliable = false;
                UpdateCheck_IsError = true;
            }
            else if (check.Net == "latest")
            {
                IsLatest_Net = true;
            }
            else
            {
                UpdateCheck_IsAvaliable = true;
                UpdateCheck_NetVersion = $"Net: Version {check.Net}";
                Net_Version = check.Net;
            }
            // The up-to-date state is shown only when both parts report latest.
            if (IsLatest_Main && IsLatest_Net)
            {
                UpdateCheck_IsLatest = true;
            }

        }
        #endregion
        #region Listener Model

        /// <summary>
        /// Add listener to UpdateModel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each handled property is read back from the sender cast to UpdateModel; other
            // property names are ignored.
            switch (e.PropertyName)
            {
                case nameof(UpdateModel.UpdateStart):

                    handel_UpdateStart((sender as UpdateModel).UpdateStart);
                    break;

                case nameof(UpdateModel.UpdateProgress):

                    handel_UpdateProgress((sender as UpdateModel).UpdateProgress);
                    break;

                case nameof(UpdateModel.UpdateEnd):

                    handel_UpdateEnd((sender as UpdateModel).UpdateEnd);
                    break;
            }
        }

        /// <summary>
        /// Add listener to DeviceStatusModel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceStatusModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch(e.PropertyName)
            {
                case nameof(DeviceStatusModel.IsRebooting):
                    // Mirrored in both directions and set on the calling thread, not marshalled to
                    // the main thread.
                    IsBYE = (sender as DeviceStatusModel).IsRebooting;
                    break;
                case nameof(DeviceStatusModel.IsBooting):
                    // Only a change to true is posted. A false value leaves IsBooting unchanged,
                    // and no shown code clears it after construction.
                    if ((sender as DeviceStatusModel).IsBooting)
                    {
                       
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            IsBooting = true;
                        });
                    }
                    break;
            }
        }
        #endregion
        #region UpdateModel Handel
        /// <summary>
        /// Reset all UI element to handel UpdateModel
        /// </summary>
        void UpdatingDisplayReset()
        {
            // Marks the screen as updating and hides all three check outcomes, so only the
            // flashing state is shown.
            Device.BeginInvokeOnMainThread(() =>
            {
                Updating = true;
                UpdateCheck_IsAvaliable = false;
                UpdateCheck_IsLatest = false;
                UpdateCheck_IsError = false;
            });
        }

        /// <summary>
        /// Handle Update_Start data from UpdateModel
        /// </summary>
        /// <param name="model">UpdateModel</param>
        public void handel_UpdateStart(UpdatingModel model)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsFUS = true;
                IsFUP = false;
                IsFUE = false;

                // For UpdateType main and UpdateVersion 2.0 this shows Main Version: 2.0;
                // UppercaseFirst turns an empty or null type into an empty string.
                UpdateTypeVersion = $"{GlobalUtils.UppercaseFirst(model.UpdateType)} Version: {model.UpdateVersion}";

                UpdatingDisplayReset();
            });
        }

        /// <summary>
        /// Handle Update_Progress from UpdateModel
        /// </summary>
        /// <param name="value">Progress percentage</param>
        public void handel_UpdateProgress(string value)
        {
            // Parsed with the invariant culture, so a dot is the decimal separator on every device
            // locale; a non-numeric string throws here, before anything is posted. For 37.6 the
            // text becomes 38% and UpdateProgress becomes 0.376, the 0 to 1 range a progress bar
            // uses.
            double progress = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            Device.BeginInvokeOnMainThread(() =>
            {
                IsFUS = false;
                IsFUP = true;
                IsFUE = false;
                UpdatePercent = $"{progress.ToString("0")}%";
                UpdateProgress = progress /100;
                // Arriving progress means flashing is underway, so cancel is disabled and an
                // earlier error flag is cleared.
                CanCancel = false;
                UpdateError = false;
                UpdatingDisplayReset();
            });
        } 

        /// <summary>
        /// Handle Update_End data from UpdateModel
        /// </summary>
        /// <param name="model">UpdateModel</param>
        public void handel_UpdateEnd(UpdatingModel model)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Only the exact string ok counts as success. Timeout and any other value leave
                // the phase flags unchanged and re-enable cancel.
                if (model.UpdateComplete == "ok")//Update complete
                {
                    IsFUS = false;
                    IsFUP = false;
                    IsFUE = true;

                    if (model.UpdateType == "net")
                    {
                        // The net version remembered from the check becomes the device's reported
                        // net version.
                        Control.InformationModel.Version_Net = Net_Version;
                    }
                    UpdatingDisplayReset();
                }
                else if(model.UpdateComplete == "timeout") //Update timed out
                {
                    CanCancel = true;
                    UpdateTimeOut = true;
                }
                else//Error Update
                {
                    CanCancel = true;
                    UpdateError = true;
                }
            });
        }
        #endregion
        #region Command

        /// <summary>
        /// Command to start update
        /// </summary>
        private async void StartUpdate()
        {
            // CanCancel changes only when the device accepts the start; a false result leaves it
            // as it was.
            IsBusy = true;
            bool startResult = await Control.UpdateModel.StartUpdate();

            if(startResult) CanCancel = false;
        }

        /// <summary>
        /// Command to exit update frame (Back to Control Page)
        /// </summary>
        private void ExitUpdate()
        {
            // Handlers are detached first, so events arriving after the screen closes no longer
            // reach this view model.
            Control.UpdateModel.PropertyChanged -= UpdateModel_PropertyChanged;
            Control.DeviceStatusModel.PropertyChanged -= DeviceStatusModel_PropertyChanged;

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Any exception from popping a modal is swallowed, so the pop to root still runs.
                try
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
                catch (Exception){}

                await Application.Current.MainPage.Navigation.PopToRootAsync();
            });
        }

        /// <summary>
        /// Command to close cloud check update frame (Back to Control/HubFrame Page)
        /// </summary>
        private void CloseUpdate()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Unlike ExitUpdate, this leaves the event handlers attached.
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }
        #endregion
        #endregion
    }
}
