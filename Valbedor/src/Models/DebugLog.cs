/*
 * Holds one debug log entry: a command string, a send/receive string and a timestamp, each of
 * which raises a property-change notification when set so that bound views can refresh.
 */
using System;
using MvvmHelpers;

namespace Valbedor.Models
{
    public class DebugLog : BaseViewModel
    {
        private string command;
        private string sendReceive;

        /// <summary>
        /// This backing field is public, so assigning it directly skips the change notification
        /// that the DateTimeNow setter raises.
        /// </summary>
        public DateTime dateTimeNow;

        public string Command
        {
            get { return command; }
            // The setter notifies on every assignment, even when the new value equals the old one.
            set
            {
                command = value;
                OnPropertyChanged(nameof(Command));
            }
        }

        public string SendReceive
        {
            get { return sendReceive; }
            set
            {
                sendReceive = value;
                OnPropertyChanged(nameof(SendReceive));
            }
        }

        public DateTime DateTimeNow
        {
            get { return dateTimeNow; }
            set
            {
                dateTimeNow = value;
                OnPropertyChanged(nameof(DateTimeNow));
            }
        }
    }
}
