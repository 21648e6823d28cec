/*
 * Holds values for a set of adjustable settings as bindable properties. Each setting is a group of
 * three: a Value string, a Raw integer and a Show flag, with a generic Menu group first. Every
 * setter stores its value and raises PropertyChanged, through BaseViewModel's OnPropertyChanged,
 * using a literal name. No setter compares the old and new values, so each assignment notifies
 * even when nothing changed.
 */
using MvvmHelpers;

namespace ControlTCP.Models
{
    /// <summary>
    /// Until they are set, the strings are null, the integers 0 and the flags false.
    /// </summary>
    public class MenuItem : BaseViewModel
    {
        /// <summary>
        /// Backing fields for the generic menu entry. Each is written only through its property, so
        /// bindings hear of every change.
        /// </summary>
        string _menuKey;
        string _menuValue;
        int _menuRaw;
        bool _menuShow;

        /// <summary>
        /// The string passed to OnPropertyChanged must equal the property name for bindings to
        /// update. Renaming a property means changing its literal too.
        /// </summary>
        public string MenuKey
        {
            get => _menuKey;
            set
            {
                _menuKey = value;
                OnPropertyChanged("MenuKey");
            }
        }
        public string MenuValue
        {
            get => _menuValue;
            set
            {
                _menuValue = value;
                OnPropertyChanged("MenuValue");
            }
        }
        /// <summary>
        /// Integer form of the setting, kept beside its text in MenuValue. Nothing here ties the
        /// two together, so a caller has to set both.
        /// </summary>
        public int MenuRaw
        {
            get => _menuRaw;
            set
            {
                _menuRaw = value;
                OnPropertyChanged("MenuRaw");
            }
        }
        /// <summary>
        /// Flag that a view can bind to; setting it does not touch the other two fields.
        /// </summary>
        public bool MenuShow
        {
            get => _menuShow;
            set
            {
                _menuShow = value;
                OnPropertyChanged("MenuShow");
            }
        }

        /// <summary>
        /// Treble group, with the same three fields as the menu group, each notifying under its own
        /// property name.
        /// </summary>
        string treble_Value;
        int treble_Raw;
        bool treble_Show;

        public string Treble_Value
        {
            get => treble_Value;
            set
            {
                treble_Value = value;
                OnPropertyChanged("Treble_Value");
            }
        }
        public int Treble_Raw
        {
            get => treble_Raw;
            set
            {
                treble_Raw = value;
                OnPropertyChanged("Treble_Raw");
            }
        }
        public bool Treble_Show
        {
            get => treble_Show;
            set
            {
                treble_Show = value;
                OnPropertyChanged("Treble_Show");
            }
        }

        /// <summary>
        /// Bass group. Here and below, the three properties notify independently, so updating both
        /// the text and the number raises two notifications.
        /// </summary>
        string bass_Value;
        int bass_Raw;
        bool bass_Show;

        public string Bass_Value
        {
            get => bass_Value;
            set
            {
                bass_Value = value;
                OnPropertyChanged("Bass_Value");
            }
        }
        public int Bass_Raw
        {
            get => bass_Raw;
            set
            {
                bass_Raw = value;
                OnPropertyChanged("Bass_Raw");
            }
        }
        public bool Bass_Show
        {
            get => bass_Show;
            set
            {
                bass_Show = value;
                OnPropertyChanged("Bass_Show");
            }
        }

        /// <summary>
        /// Balance group. The raw value is a plain int with no range check, so negative numbers are
        /// stored as given.
        /// </summary>
        string balance_Value;
        int balance_Raw;
        bool balance_Show;

        public string Balance_Value
        {
            get => balance_Value;
            set
            {
                balance_Value = value;
                OnPropertyChanged("Balance_Value");
            }
        }
        public int Balance_Raw
        {
            get => balance_Raw;
            set
            {
                balance_Raw = value;
                OnPropertyChanged("Balance_Raw");
            }
        }
        public bool Balance_Show
        {
            get => balance_Show;
            set
            {
                balance_Show = value;
                OnPropertyChanged("Balance_Show");
            }
        }

        /// <summary>
        /// Axis group, following the same Value, Raw and Show pattern.
        /// </summary>
        string axis_Value;
        int axis_Raw;
        bool axis_Show;

        public string Axis_Value
        {
            get => axis_Value;
            set
            {
                axis_Value = value;
                OnPropertyChanged("Axis_Value");
            }
        }
        public int Axis_Raw
        {
            get => axis_Raw;
            set
            {
                axis_Raw = value;
                OnPropertyChanged("Axis_Raw");
            }
        }
        public bool Axis_Show
        {
            get => axis_Show;
            set
            {
                axis_Show = value;
                OnPropertyChanged("Axis_Show");
            }
        }

        /// <summary>
        /// Phase group; Phase_Raw is an int and holds whole numbers only.
        /// </summary>
        string phase_Value;
        int phase_Raw;
        bool phase_Show;

        public string Phase_Value
        {
            get => phase_Value;
            set
            {
                phase_Value = value;
                OnPropertyChanged("Phase_Value");
            }
        }
        public int Phase_Raw
        {
            get => phase_Raw;
            set
            {
                phase_Raw = value;
                OnPropertyChanged("Phase_Raw");
            }
        }
        public bool Phase_Show
        {
            get => phase_Show;
            set
            {
                phase_Show = value;
                OnPropertyChanged("Phase_Show");
            }
        }

        /// <summary>
        /// EBA group. The property names and their notification strings both use the upper-case
        /// EBA_ prefix, so bindings must use that spelling.
        /// </summary>
        string eba_Value;
        int eba_Raw;
        bool eba_Show;

        public string EBA_Value
        {
            get => eba_Value;
            set
            {
                eba_Value = value;
                OnPropertyChanged("EBA_Value");
            }
        }
        public int EBA_Raw
        {
            get => eba_Raw;
            set
            {
                eba_Raw = value;
                OnPropertyChanged("EBA_Raw");
            }
        }
        public bool EBA_Show
        {
            get => eba_Show;
            set
            {
                eba_Show = value;
                OnPropertyChanged("EBA_Show");
            }
        }

        /// <summary>
        /// Position group, following the same pattern.
        /// </summary>
        string position_Value;
        int position_Raw;
        bool position_Show;

        public string Position_Value
        {
            get => position_Value;
            set
            {
                position_Value = value;
                OnPropertyChanged("Position_Value");
            }
        }
        public int Position_Raw
        {
            get => position_Raw;
            set
            {
                position_Raw = value;
                OnPropertyChanged("Position_Raw");
            }
        }
        public bool Position_Show
        {
            get => position_Show;
            set
            {
                position_Show = value;
                OnPropertyChanged("Position_Show");
            }
        }

        /// <summary>
        /// EBC group, spelled with the upper-case prefix in both property names and notification
        /// strings.
        /// </summary>
        string ebc_Value;
        int ebc_Raw;
        bool ebc_Show;
        
        public string EBC_Value
        {
            get => ebc_Value;
            set
            {
                ebc_Value = value;
                OnPropertyChanged("EBC_Value");
            } 
        }
        public int EBC_Raw
        {
            get => ebc_Raw;
            set
            {
                ebc_Raw = value;
                OnPropertyChanged("EBC_Raw");
            }
        }
        public bool EBC_Show
        {
            get => ebc_Show;
            set
            {
                ebc_Show = value;
                OnPropertyChanged("EBC_Show");
            }
        }

        /// <summary>
        /// SubMode group. No enum limits the raw value; any int is accepted.
        /// </summary>
        string subMode_Value;
        int subMode_Raw;
        bool subMode_Show;

        public string SubMode_Value
        {
            get => subMode_Value;
            set
            {
                subMode_Value = value;
                OnPropertyChanged("SubMode_Value");
            }
        }
        public int SubMode_Raw
        {
            get => subMode_Raw;
            set
            {
                subMode_Raw = value;
                OnPropertyChanged("SubMode_Raw");
            }
        }
        public bool SubMode_Show
        {
            get => subMode_Show;
            set
            {
                subMode_Show = value;
                OnPropertyChanged("SubMode_Show");
            }
        }

        /// <summary>
        /// SubFilter group, with the same unchecked int raw value.
        /// </summary>
        string subFilter_Value;
        int subFilter_Raw;
        bool subFilter_Show;

        public string SubFilter_Value
        {
            get => subFilter_Value;
            set
            {
                subFilter_Value = value;
                OnPropertyChanged("SubFilter_Value");
            }
        }
        public int SubFilter_Raw
        {
            get => subFilter_Raw;
            set
            {
                subFilter_Raw = value;
                OnPropertyChanged("SubFilter_Raw");
            }
        }
        public bool SubFilter_Show
        {
            get => subFilter_Show;
            set
            {
                subFilter_Show = value;
                OnPropertyChanged("SubFilter_Show");
            }
        }

        /// <summary>
        /// Loudness group, following the same pattern.
        /// </summary>
        string loudness_Value;
        int loudness_Raw;
        bool loudness_Show;

        public string Loudness_Value
        {
            get => loudness_Value;
            set
            {
                loudness_Value = value;
                OnPropertyChanged("Loudness_Value");
            }
        }
        public int Loudness_Raw
        {
            get => loudness_Raw;
            set
            {
                loudness_Raw = value;
                OnPropertyChanged("Loudness_Raw");
            }
        }
        public bool Loudness_Show
        {
            get => loudness_Show;
            set
            {
                loudness_Show = value;
                OnPropertyChanged("Loudness_Show");
            }
        }

        /// <summary>
        /// SubGain group, following the same pattern.
        /// </summary>
        string subGain_Value;
        int subGain_Raw;
        bool subGain_Show;

        public string SubGain_Value
        {
            get => subGain_Value;
            set
            {
                subGain_Value = value;
                OnPropertyChanged("SubGain_Value");
            }
        }
        public int SubGain_Raw
        {
            get => subGain_Raw;
            set
            {
                subGain_Raw = value;
                OnPropertyChanged("SubGain_Raw");
            }
        }
        public bool SubGain_Show
        {
            get => subGain_Show;
            set
            {
                subGain_Show = value;
                OnPropertyChanged("SubGain_Show");
            }
        }

        /// <summary>
        /// Crossover group, following the same pattern.
        /// </summary>
        string crossover_Value;
        int crossover_Raw;
        bool crossover_Show;

        public string Crossover_Value
        {
            get => crossover_Value;
            set
            {
                crossover_Value = value;
                OnPropertyChanged("Crossover_Value");
            }
        }
        public int Crossover_Raw
        {
            get => crossover_Raw;
            set
            {
                crossover_Raw = value;
                OnPropertyChanged("Crossover_Raw");
            }
        }
        public bool Crossover_Show
        {
            get => crossover_Show;
            set
            {
                crossover_Show = value;
                OnPropertyChanged("Crossover_Show");
            }
        }

        /// <summary>
        /// Sensitivity group, following the same pattern.
        /// </summary>
        string sensitivity_Value;
        int sensitivity_Raw;
        bool sensitivity_Show;

        public string Sensitivity_Value
        {
            get => sensitivity_Value;
            set
            {
                sensitivity_Value = value;
                OnPropertyChanged("Sensitivity_Value");
            }
        }
        public int Sensitivity_Raw
        {
            get => sensitivity_Raw;
            set
            {
                sensitivity_Raw = value;
                OnPropertyChanged("Sensitivity_Raw");
            }
        }
        public bool Sensitivity_Show
        {
            get => sensitivity_Show;
            set
            {
                sensitivity_Show = value;
                OnPropertyChanged("Sensitivity_Show");
            }
        }

        /// <summary>
        /// InputGain group, following the same pattern.
        /// </summary>
        string inputGain_Value;
        int inputGain_Raw;
        bool inputGain_Show;

        public string InputGain_Value
        {
            get => inputGain_Value;
            set
            {
                inputGain_Value = value;
                OnPropertyChanged("InputGain_Value");
            }
        }
        public int InputGain_Raw
        {
            get => inputGain_Raw;
            set
            {
                inputGain_Raw = value;
                OnPropertyChanged("InputGain_Raw");
            }
        }
        public bool InputGain_Show
        {
            get => inputGain_Show;
            set
            {
                inputGain_Show = value;
                OnPropertyChanged("InputGain_Show");
            }
        }

        /// <summary>
        /// Lipsync group, the last one. A new setting would repeat the three fields and three
        /// notifying properties in this same form.
        /// </summary>
        string lipsync_Value;
        int lipsync_Raw;
        bool lipsync_Show;

        public string Lipsync_Value
        {
            get => lipsync_Value;
            set
            {
                lipsync_Value = value;
                OnPropertyChanged("Lipsync_Value");
            }
        }
        public int Lipsync_Raw
        {
            get => lipsync_Raw;
            set
            {
                lipsync_Raw = value;
                OnPropertyChanged("Lipsync_Raw");
            }
        }
        public bool Lipsync_Show
        {
            get => lipsync_Show;
            set
            {
                lipsync_Show = value;
                OnPropertyChanged("Lipsync_Show");
            }
        }
    }
}
