/*
 * Tracks boot and reboot state from device notifications. BOT and RDY set and clear IsBooting, and
 * BYE sets IsRebooting, then disconnects through the shared Base object.
 */
using System;
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class DeviceStatusModel :BaseViewModel
    {
        private bool isBooting;

        public bool IsBooting
        {
            get => isBooting;
            set => SetProperty(ref isBooting, value);
        }

        private bool isRebooting;
        private Base command;

        public bool IsRebooting
        {
            get => isRebooting;
            // Unlike SetProperty, this setter raises PropertyChanged on every assignment, even
            // when the value is unchanged.
            set
            {
                isRebooting = value;
                OnPropertyChanged(nameof(IsRebooting));
            }
        }

        public DeviceStatusModel(Base command)
        {
            this.command = command;
        }

        public void handelBOT_Notification()
        {
            IsBooting = true;
        }

        public void handelRDY_Notification()
        {
            IsBooting = false;
        }

        /// <summary>
        /// Because this is async void, callers cannot await the disconnect; IsRebooting is already
        /// set before it begins.
        /// </summary>
        public async void handelBYE_Notification()
        {
            IsRebooting = true;
            await command.Disconnect();
        }
    }
}
