/*
 * Wraps a Dev and an update-available flag in a bindable object whose setters raise change
 * notifications, and defines a sort order for these wrappers. Ties fall through serial, then main
 * device of its box first, then configuration type with a missing type first, then device type,
 * information and ID.
 */
using System;
using MvvmHelpers;
using Eldelin;

namespace Valbedor.Models
{
    public class DeviceModel : BaseViewModel, IComparable<DeviceModel>
    {
        private Dev _dev;
        public Dev dev
        {
            get
            {
                return _dev;
            }
            set
            {
                _dev = value;
                OnPropertyChanged(nameof(dev));
            }
        }

        public bool _updateAvaliable;
        /// <summary>
        /// The setter raises the notification on every assignment, even when the new value equals
        /// the old one.
        /// </summary>
        public bool updateAvaliable
        {
            get
            {
                return _updateAvaliable;
            }
            set
            {
                _updateAvaliable = value;
                OnPropertyChanged(nameof(updateAvaliable));
            }
        }

        /// <summary>
        /// Each key is consulted only when all earlier keys tie, so ID settles order only for
        /// otherwise identical entries. Example: two entries with equal serials where only the
        /// first is the main device of its box return -1, so the main device sorts first.
        /// </summary>
        public int CompareTo(DeviceModel o)
        {
            if (this.dev.Serial != o.dev.Serial)
            {
                return this.dev.Serial.CompareTo(o.dev.Serial);
            }
            if (Dev.IsMainDeviceForBox(this.dev) && !Dev.IsMainDeviceForBox(o.dev))
            {
                return -1;
            }
            if (!Dev.IsMainDeviceForBox(this.dev) && Dev.IsMainDeviceForBox(o.dev))
            {
                return 1;
            }
            if (this.dev.ConfigurationType != o.dev.ConfigurationType)
            {
                // A missing configuration type sorts before any present one.
                if (this.dev.ConfigurationType == null && o.dev.ConfigurationType != null)
                {
                    return -1;
                }
                if (this.dev.ConfigurationType != null && o.dev.ConfigurationType == null)
                {
                    return 1;
                }
                // Reached only when both sides have a value, because the types differ and neither
                // one-sided null case matched.
                return this.dev.ConfigurationType.Value.CompareTo(o.dev.ConfigurationType.Value);
            }
            if (this.dev.DeviceType != o.dev.DeviceType)
            {
                return this.dev.DeviceType.CompareTo(o.dev.DeviceType);
            }
            if (this.dev.Information != o.dev.Information)
            {
                return this.dev.Information.CompareTo(o.dev.Information);
            }
            return this.dev.ID.CompareTo(o.dev.ID);
        }
    }
}
