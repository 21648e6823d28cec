/*
 * Drives a WPS pairing screen for a BLE-connected device. Init subscribes to the device-status and
 * network models. When the network's WPSState becomes "start", the state is set to "1", and after
 * two seconds a one-second timer fills WpsProgress over 62 seconds. When it becomes "end", a
 * result code is chosen from the elapsed seconds and the bar is filled. When the device stops
 * booting, or the user cancels, the handlers are detached and the modal page is closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Valbedor.Utils;
using MvvmHelpers;
using Xamarin.Forms;

namespace Valbedor.ViewModels.ControlBLE
{
    public class WPSEnabledViewModel : BaseViewModel
    {
        /// <summary>
        /// Serves as both the timer's stop point and the divisor that turns elapsed seconds into a
        /// fraction of the bar.
        /// </summary>
        private const float MaxSeconds = 62;
        /// <summary>
        /// Shared by the timer tick and WPSEnd. WPSEnd writes to it to bring the running timer to a
        /// halt.
        /// </summary>
        private float SecondsElapsed;

        private global::ControlBLE.Base _Control;
        private float wpsProgress;
        private string wpsState;
        private string wpsStatus;

        public global::ControlBLE.Base Control
        {
            get
            {
                return _Control;
            }
            set
            {
                _Control = value;
                OnPropertyChanged(nameof(Control));
            }
        }

        public float WpsProgress
        {
            get
            {
                return wpsProgress;
            }
            set
            {
                SetProperty(ref wpsProgress, value);
            }
        }

        public string WpsState
        {
            get
            {
                return wpsState;
            }
            set
            {
                SetProperty(ref wpsState, value);
            }
        }

        public string WpsStatus
        {
            get
            {
                return wpsStatus;
            }
            set
            {
                SetProperty(ref wpsStatus, value);
            }
        }

        public ICommand EnableWPSCommand { get; set; }
        public ICommand CancelWPSCommand { get; set; }


        public WPSEnabledViewModel()
        {
            WpsState = "0";

            EnableWPSCommand = new Command(EnableWPS);
            CancelWPSCommand = new Command(CancelWPS);
        }

        /// <summary>
        /// Each call attaches another pair of handlers. Unsubscribe removes one pair from whatever
        /// Control holds at that moment.
        /// </summary>
        public async void Init(global::ControlBLE.Base control)
        {
            Control = control;
            Control.DeviceStatusModel.PropertyChanged += DeviceStatus_PropertyChanged;
            Control.NetworkModel.PropertyChanged += NetworkModel_PropertyChanged;
        }

        public async void Resume(global::ControlBLE.Base control)
        {
            // Replaces Control only and leaves the existing event subscriptions as they are.
            Control = control;
        }

        private async void WPSInit()
        {
            WpsState = "1";
            WpsStatus = "WPS DISCOVERY ENABLED";

            // The timer starts two seconds after "start", so SecondsElapsed counts from that
            // point, not from the device event.
            await Task.Delay(2000);

            WpsProgressTimer();
        }

        private void DeviceStatus_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(global::ControlBLE.Models.DeviceStatusModel.IsBooting))
            {
                // Leaves WPS mode only on the change to not booting. A change to booting is
                // ignored.
                if (!(sender as global::ControlBLE.Models.DeviceStatusModel).IsBooting) ExitWPSMode();
            }

        }

        private void NetworkModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(global::ControlBLE.Models.NetworkModel.WPSState))
            {
                if ((sender as global::ControlBLE.Models.NetworkModel).WPSState == "start")
                {
                    WPSInit();
                }
                else
                {
                    if ((sender as global::ControlBLE.Models.NetworkModel).WPSState == "end")
                    {
                        WPSEnd();
                    }
                }
            }
        }

        public void WpsProgressTimer()
        {
            SecondsElapsed = 0;
            // Each tick adds one second while SecondsElapsed is at most 62. For example, after 31
            // ticks the progress is 31/62 = 0.5. The 63rd tick gives 63/62, which is clamped to 1,
            // and the tick after that returns false to end the timer.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                if (SecondsElapsed <= MaxSeconds)
                {
                    ++SecondsElapsed;
                    float amnt = SecondsElapsed / MaxSeconds;
                    if (amnt > 1.0f)
                        amnt = 1.0f;

                    WpsProgress = amnt;

                    return true;
                }

                return false;
            });
        }

        private void WPSEnd()
        {
            // The result code comes from the elapsed seconds: under 10 gives "3", 10 through 61
            // gives "2", and 62 or more gives "3". For example, ending at 30 s gives "2" and
            // ending at 5 s gives "3".
            if (SecondsElapsed < 10)
            {
                WpsState = "3";
            }
            else
            {
                if (SecondsElapsed < MaxSeconds)
                {
                    WpsState = "2";
                }
                else
                {
                    WpsState = "3";
                }
            }

            WpsProgress = 1.0f;

            WpsStatus = "EXITING WPS DISCOVERY";
            // With the count at 62, the next tick still passes the ≤ check once and keeps the bar
            // at 1, then the tick after returns false, so the timer stops two ticks later.
            SecondsElapsed = MaxSeconds;
        }

        private async void EnableWPS()
        {
            // This only asks the device to start WPS. The screen changes later, when the device
            // reports WPSState.
            await Control.NetworkModel.EnableWPS();

        }

        private async void ExitWPSMode()
        {
            // Waits 400 ms before detaching and closing. The pop runs on the main thread because
            // the handler that calls this may fire on another thread.
            await Task.Delay(400);

            Unsubscribe();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }

        private void CancelWPS()
        {
            // Detaches and closes the page without sending the device any request.
            Unsubscribe();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }

        private void Unsubscribe()
        {
            Control.DeviceStatusModel.PropertyChanged -= DeviceStatus_PropertyChanged;
            Control.NetworkModel.PropertyChanged -= NetworkModel_PropertyChanged;
        }
    }
}
