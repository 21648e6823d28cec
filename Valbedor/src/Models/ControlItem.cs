/*
 * A bindable entry for one controlled device. It pairs a Dev, a TCP control client and an IP
 * address with a flag that toggles a source-list display. Items order themselves by the client's
 * zone name.
 */
using System;
using ControlTCP;
using MvvmHelpers;
using Eldelin;

namespace Valbedor.Models
{
    public class ControlItem : ObservableObject, IComparable<ControlItem>
    {
        bool _ShowSourceList = false;
        public bool ShowSourceList
        {
            get { return _ShowSourceList; }
            set
            {
                _ShowSourceList = value;
                OnPropertyChanged("ShowSourceList");
            }
        }

        private Dev _Dev;
        public Dev Dev
        {
            get
            {
                return _Dev;
            }
            set
            {
                // MvvmHelpers' SetProperty raises the notification only when the value actually
                // changes, unlike the other setters here, which announce every assignment.
                SetProperty(ref _Dev, value);
            }
        }


        private Base _Client;
        public Base Client
        {
            get
            {
                return _Client;
            }
            set
            {
                _Client = value;
                OnPropertyChanged(nameof(Client));
            }
        }

        private string _IPAddress;
        public string IPAddress
        {
            get
            {
                return _IPAddress;
            }
            set
            {
                _IPAddress = value;
                OnPropertyChanged(nameof(IPAddress));
            }
        }

        public int CompareTo(ControlItem other)
        {
            // Ordinal comparison is case-sensitive by character code, so "Zone B" sorts before
            // "zone a" because 'Z' is 90 and 'z' is 122. Client must be set on both items, or the
            // property chain throws.
            return String.Compare(Client.FeedbackStatus.FeedbackModel.ZoneName, other.Client.FeedbackStatus.FeedbackModel.ZoneName, StringComparison.Ordinal);
        }
    }
}
