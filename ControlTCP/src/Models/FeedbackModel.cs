/*
 * Bindable model of the device state shown in the UI, written by the status classes as messages
 * arrive. Every setter stores its value and raises PropertyChanged. ID, Product, ProductShort,
 * SerialNumber, VersionNumber and ZoneName use SetProperty, which raises only when the new value
 * differs. The other properties raise on every assignment, so bound views refresh even when the
 * same value is written again.
 */
using MvvmHelpers;

namespace ControlTCP.Models
{
    /// <summary>
    /// No property derives from another; for example, setting Volume leaves VolumeMute,
    /// VolumeProgress and LegendVolume unchanged.
    /// </summary>
    public class FeedbackModel : BaseViewModel
    {
        
        private string _controlIP;
        private string _id;
        private string _product;
        private string _productShort;
        private string _serialNumber;
        private string _versionNumber;
        private string _zoneName;
        private bool _standby;
        private string _source;
        private string _legendVolume;
        private string _input;
        private bool _mute;
        private string _legend;
        private string _volume;
        private string _volumeMute;
        private double _volumeProgress;
        private string _format;
        private string _sampleRate;
        private string _error;
        private string _audio;
        private bool _mqa;
        private bool _mqaM;
        private string _menu;
        private int _tmpPeriod;
        private double _lblOpacity;
        private bool _tmpDisplay;
        private bool _notifyDisplay;

        public string ControlIP
        {
            get { return _controlIP; }
            set
            {
                _controlIP = value;
                OnPropertyChanged(nameof(ControlIP));
            }
        }
        

        public string ID
        {


            get { return _id; }
            // SetProperty compares with the stored value; assigning "A" twice raises
            // PropertyChanged once.
            set { SetProperty(ref _id, value); }
        }
        public string Product
        {
            get { return _product; }
            set { SetProperty(ref _product, value); }
        }
        public string ProductShort
        {
            get { return _productShort; }
            set { SetProperty(ref _productShort, value); }
        }
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { SetProperty(ref _serialNumber, value); }
        }
        public string VersionNumber
        {
            get { return _versionNumber; }
            set { SetProperty(ref _versionNumber, value); }
        }
        public string ZoneName
        {
            get { return _zoneName; }
            set { SetProperty(ref _zoneName, value); }
        }
        /// <summary>
        /// Raised even when the value is unchanged, unlike the SetProperty-backed identification
        /// fields.
        /// </summary>
        public bool Standby
        {
            get { return _standby; }
            set
            {
                _standby = value;
                OnPropertyChanged(nameof(Standby));
            }
        }
        public string Source
        {
            get { return _source; }
            set
            {
                _source = value;
                OnPropertyChanged(nameof(Source));
            }
        }
        public string Legend
        {
            get { return _legend; }
            set
            {
                _legend = value;
                OnPropertyChanged(nameof(Legend));
            }
        }
        /// <summary>
        /// Base.SendAction_SVN writes the raw command text here before sending, so the view shows
        /// the requested level before any device reply.
        /// </summary>
        public string Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                OnPropertyChanged(nameof(Volume));
            }
        }
        public string VolumeMute
        {
            get { return _volumeMute; }
            set
            {
                _volumeMute = value;
                OnPropertyChanged(nameof(VolumeMute));
            }
        }
        /// <summary>
        /// A double, unlike the string Volume, so it can drive numeric bindings directly.
        /// </summary>
        public double VolumeProgress
        {
            get { return _volumeProgress; }
            set
            {
                _volumeProgress = value;
                OnPropertyChanged(nameof(VolumeProgress));
            }
        }
        public string LegendVolume
        {
            get { return _legendVolume; }
            set
            {
                _legendVolume = value;
                OnPropertyChanged(nameof(LegendVolume));
            }
        }
        public string Input
        {
            get { return _input; }
            set
            {
                _input = value;
                OnPropertyChanged(nameof(Input));
            }
        }
        public bool Mute
        {
            get { return _mute; }
            set
            {
                _mute = value;
                OnPropertyChanged(nameof(Mute));
            }
        }
        /// <summary>
        /// The lower-case name is also the notified property name, so bindings must use
        /// "lblOpacity" exactly.
        /// </summary>
        public double lblOpacity
        {
            get { return _lblOpacity; }
            set
            {
                _lblOpacity = value;
                OnPropertyChanged(nameof(lblOpacity));
            }
        }
        /// <summary>
        /// Like every bool here, it defaults to false until a handler sets it.
        /// </summary>
        public bool TmpDisplay
        {
            get { return _tmpDisplay; }
            set
            {
                _tmpDisplay = value;
                OnPropertyChanged(nameof(TmpDisplay));
            }
        }

        public bool NotifyDisplay
        {
            get { return _notifyDisplay; }
            set
            {
                _notifyDisplay = value;
                OnPropertyChanged(nameof(NotifyDisplay));
            }
        }
        
        public string Format
        {
            get { return _format; }
            set
            {
                _format = value;
                OnPropertyChanged(nameof(Format));
            }
        }
        public string SampleRate
        {
            get { return _sampleRate; }
            set
            {
                _sampleRate = value;
                OnPropertyChanged(nameof(SampleRate));
            }
        }
        public string Error
        {
            get { return _error; }
            set
            {
                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        public string Audio
        {
            get { return _audio; }
            set
            {
                _audio = value;
                OnPropertyChanged(nameof(Audio));
            }
        }
        /// <summary>
        /// MQA and MQAM are separate flags; setting one does not change the other.
        /// </summary>
        public bool MQA
        {
            get { return _mqa; }
            set
            {
                _mqa = value;
                OnPropertyChanged(nameof(MQA));
            }
        }
        public bool MQAM
        {
            get { return _mqaM; }
            set
            {
                _mqaM = value;
                OnPropertyChanged(nameof(MQAM));
            }
        }
        public string Menu
        {
            get { return _menu; }
            set
            {
                _menu = value;
                OnPropertyChanged(nameof(Menu));
            }
        }        
    }
}
