/*
 * Holds the bindable state shared by discovery, configuration and update screens: the device list,
 * the selected device's details, capability flags, update progress and status flags. Each setter
 * stores its value and raises OnPropertyChanged with the property's own name, unconditionally, so
 * bound UI refreshes on every assignment. The class has no logic tying properties together, so
 * callers must keep related values consistent themselves.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using MvvmHelpers;
using Eldelin;
using Xamarin.Forms;
using Valbedor.Models;

namespace Valbedor.ViewModels
{
	public class DiscoveryBase : BaseViewModel
	{
        /// <summary>
        /// Initialises nothing, so every collection and list property stays null until a caller
        /// assigns it.
        /// </summary>
        public DiscoveryBase()
        {
        }

        /// <summary>
        /// Starts true, so a bound view shows the searching state from construction until a caller
        /// clears it.
        /// </summary>
        private bool _isSearching = true;
        public bool IsSearching
        {
            get { return _isSearching; }
            set
            {
                _isSearching = value;
                OnPropertyChanged(nameof(IsSearching));
            }
        }

        /// <summary>
        /// Also starts true, independently of IsSearching; clearing one does not affect the other.
        /// </summary>
        private bool isGetting = true;
        public bool IsGetting
        {
            get { return isGetting; }
            set
            {
                isGetting = value;
                OnPropertyChanged(nameof(IsGetting));
            }
        }

        /// <summary>
        /// Assigning a new collection notifies bindings of the swap, while item changes inside the
        /// collection are reported by the collection itself.
        /// </summary>
        private ObservableRangeCollection<DeviceModel> _DeviceList;
		public ObservableRangeCollection<DeviceModel> DeviceList
        {
            get
            {
                return _DeviceList;
            }
            set
            {
                _DeviceList = value;
                OnPropertyChanged(nameof(DeviceList));
            }
        }

        private ConfigItems _configItem;
        public ConfigItems configItem
        {
            get
            {
                return _configItem;
            }
            set
            {
                _configItem = value;
                OnPropertyChanged(nameof(configItem));
            }
        }

        /// <summary>
        /// Only replacing the whole collection raises this notification; adding or removing items
        /// is reported through the collection's own change events.
        /// </summary>
        private ObservableCollection<Dev> _deviceSettings;
        public ObservableCollection<Dev> DeviceSettings
        {
            get
            {
                return _deviceSettings;
            }
            set
            {
                _deviceSettings = value;
                OnPropertyChanged(nameof(DeviceSettings));
            }
        }

        private ObservableCollection<ConfigItems> _vals;
        public ObservableCollection<ConfigItems> Vals
        {
            get
            {
                return _vals;
            }
            set
            {
                _vals = value;
                OnPropertyChanged(nameof(Vals));
            }
        }

        /// <summary>
        /// List&lt;T&gt; raises no change events, so adding items to this list in place does not
        /// refresh bindings; assigning a new list does.
        /// </summary>
        private List<string> sysProdAddress;
        public List<string> SysProdAddress
        {
            get
            {
                return sysProdAddress;
            }
            set
            {
                sysProdAddress = value;
                OnPropertyChanged(nameof(SysProdAddress));
            }
        }

        /// <summary>
        /// Like SysProdAddress, in-place edits to this list are not announced to bindings.
        /// </summary>
        private List<string> sourceNumber;
        public List<string> SourceNumber
        {
            get
            {
                return sourceNumber;
            }
            set
            {
                sourceNumber = value;
                OnPropertyChanged(nameof(SourceNumber));
            }
        }

        private bool showConfig;
        public bool ShowConfig
        {
            get
            {
                return showConfig;
            }
            set
            {
                showConfig = value;
                OnPropertyChanged(nameof(ShowConfig));
            }
        }

        /// <summary>
        /// The capability flags below are stored independently, and none is derived from another
        /// here.
        /// </summary>
        private bool hasProperties;
        public bool HasProperties
        {
            get
            {
                return hasProperties;
            }
            set
            {
                hasProperties = value;
                OnPropertyChanged(nameof(HasProperties));
            }
        }

        private bool hasAudioOptions;
        public bool HasAudioOptions
        {
            get
            {
                return hasAudioOptions;
            }
            set
            {
                hasAudioOptions = value;
                OnPropertyChanged(nameof(HasAudioOptions));
            }
        }

        private bool hasNetworkOptions;
        public bool HasNetworkOptions
        {
            get
            {
                return hasNetworkOptions;
            }
            set
            {
                hasNetworkOptions = value;
                OnPropertyChanged(nameof(HasNetworkOptions));
            }
        }

        private bool hasWebConfig;
        public bool HasWebConfig
        {
            get
            {
                return hasWebConfig;
            }
            set
            {
                hasWebConfig = value;
                OnPropertyChanged(nameof(HasWebConfig));
            }
        }

        private bool hasAction;
        public bool HasAction
        {
            get
            {
                return hasAction;
            }
            set
            {
                hasAction = value;
                OnPropertyChanged(nameof(HasAction));
            }
        }

        /// <summary>
        /// Not computed from the Has* flags above, so whoever sets those must also set this one to
        /// keep them in agreement.
        /// </summary>
        private bool nothingToConfigure;
        public bool NothingToConfigure
        {
            get
            {
                return nothingToConfigure;
            }
            set
            {
                nothingToConfigure = value;
                OnPropertyChanged(nameof(NothingToConfigure));
            }
        }

        /// <summary>
        /// Plain string describing the selected device, distinct from the DeviceModel wrapper type;
        /// within this class the name refers to this property.
        /// </summary>
        private string deviceModel;
        public string DeviceModel
        {
            get
            {
                return deviceModel;
            }
            set
            {
                deviceModel = value;
                OnPropertyChanged(nameof(DeviceModel));
            }
        }

        private string deviceSerial;
        public string DeviceSerial
        {
            get
            {
                return deviceSerial;
            }
            set
            {
                deviceSerial = value;
                OnPropertyChanged(nameof(DeviceSerial));
            }
        }

        private string deviceIP;
        public string DeviceIP
        {
            get
            {
                return deviceIP;
            }
            set
            {
                deviceIP = value;
                OnPropertyChanged(nameof(DeviceIP));
            }
        }

        /// <summary>
        /// IsRebooting, IsUpdating, IsComplete and IsError are separate booleans that this class
        /// does not make mutually exclusive, so several can be true at once.
        /// </summary>
        private bool isRebooting;
        public bool IsRebooting
        {
            get
            {
                return isRebooting;
            }
            set
            {
                isRebooting = value;
                OnPropertyChanged(nameof(IsRebooting));
            }
        }

        private bool isUpdating;
        public bool IsUpdating
        {
            get
            {
                return isUpdating;
            }
            set
            {
                isUpdating = value;
                OnPropertyChanged(nameof(IsUpdating));
            }
        }

        private bool isComplete;
        public bool IsComplete
        {
            get
            {
                return isComplete;
            }
            set
            {
                isComplete = value;
                OnPropertyChanged(nameof(IsComplete));
            }
        }

        private bool isError;
        public bool IsError
        {
            get
            {
                return isError;
            }
            set
            {
                isError = value;
                OnPropertyChanged(nameof(IsError));
            }
        }

        /// <summary>
        /// Text shown for update progress; this class does not derive it from UpdateProgress, so
        /// both must be set together to stay in step.
        /// </summary>
        private string updatePercentage;
        public string UpdatePercentage
        {
            get
            {
                return updatePercentage;
            }
            set
            {
                updatePercentage = value;
                OnPropertyChanged(nameof(UpdatePercentage));
            }
        }

        /// <summary>
        /// Numeric progress, kept separately from the UpdatePercentage text.
        /// </summary>
        private double updateProgress;
        public double UpdateProgress
        {
            get
            {
                return updateProgress;
            }
            set
            {
                updateProgress = value;
                OnPropertyChanged(nameof(UpdateProgress));
            }
        }

        private bool hasBack;
        public bool HasBack
		{
            get
            {
                return hasBack;
            }
            set
            {
                hasBack = value;
                OnPropertyChanged(nameof(HasBack));
            }
        }

        /// <summary>
        /// Raises a notification only when the reference is replaced, not when members of the
        /// existing object change.
        /// </summary>
        private UpdateConfig _updateConfig;
        public UpdateConfig updateConfig
        {
            get
            {
                return _updateConfig;
            }
            set
            {
                _updateConfig = value;
                OnPropertyChanged(nameof(updateConfig));
            }
        }

        /// <summary>
        /// Reassigning even the same version string still raises a notification.
        /// </summary>
        private string _Version;
        public string Version
        {
            get
            {
                return _Version;
            }
            set
            {
                _Version = value;
                OnPropertyChanged(nameof(Version));
            }
        }

    }
}
