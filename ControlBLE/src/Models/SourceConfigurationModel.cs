/*
 * Holds the settings of twelve numbered source slots and moves them between a device and bound UI
 * controls as text commands. Config_GetSourceConfig awaits a "?CGS" query through the injected
 * Base object. It splits each reply line with StringParser, turns the text fields into list
 * indexes with Converters and assigns the per-slot properties. StoreSourceConfig reads those same
 * properties, turns the indexes back into text and sends twelve "#CSS" commands in slot order.
 * StoreApplicationConfig sends fixed "#CSS" presets for two slots and assigns no properties, and
 * the product string given to a read and a later store must be the same because it decides which
 * input conversion gives each SRC_n_Input index its meaning.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MvvmHelpers;

namespace ControlBLE.Models
{
    /// <summary>
    /// View-model state for the twelve source slots. Each slot n has five bound properties: SRC_n
    /// (slot number text), SRC_n_Input, SRC_n_CType and SRC_n_Addr (indexes into the picker lists
    /// below), and SRC_n_Legend (free text). The setters raise change notification on every
    /// assignment, even when the value is the same.
    /// </summary>
    public class SourceConfigurationModel : BaseViewModel
    {
        /// <summary>
        /// Fixed slot labels shown in the list. Number matches the slot index used by the "?CGS"
        /// reply and the "#CSS" command.
        /// </summary>
        List<SourceItemModel> sourceItem = new List<SourceItemModel>()
        {
            new SourceItemModel(){Number = "0",Source = "CD" },
            new SourceItemModel(){Number = "1",Source = "Radio" },
            new SourceItemModel(){Number = "2",Source = "Net" },
            new SourceItemModel(){Number = "3",Source = "TV" },
            new SourceItemModel(){Number = "4",Source = "Tape" },
            new SourceItemModel(){Number = "5",Source = "Sat" },
            new SourceItemModel(){Number = "6",Source = "Disc" },
            new SourceItemModel(){Number = "7",Source = "Cable" },
            new SourceItemModel(){Number = "8",Source = "DVD" },
            new SourceItemModel(){Number = "9",Source = "PVR" },
            new SourceItemModel(){Number = "10",Source = "USB" },
            new SourceItemModel(){Number = "11",Source = "Game" }
        };

        /// <summary>
        /// Input choices for products other than "B12" and "BTR". SRC_n_Input holds an index into
        /// this list for those products.
        /// </summary>
        List<String> sourceInput = new List<string>() { "Internal", "Bluetooth", "SpeakerLink", "Other", "Last Valid" };

        /// <summary>
        /// Shorter input list used for "B12" and "BTR". The same index means a different input here
        /// than in SourceInput, so the list must match the product used for read and store.
        /// </summary>
        List<String> sourceInput_B12 = new List<string>() {"Bluetooth", "Other", "Last Valid" };
        /// <summary>
        /// Comms-type choices. SRC_n_CType is an index into this list, 0 to 8.
        /// </summary>
        List<String> commsType = new List<string>() { "NC", "1C", "2C", "3C", "4C", "5C", "6C", "7C", "8C" };
        /// <summary>
        /// Address choices. SRC_n_Addr is an index into this list, 0 to 7.
        /// </summary>
        List<String> address = new List<string>() { "1A", "2A", "3A", "4A", "5A", "6A", "7A", "8A" };

        /// <summary>
        /// Not filled by any method in this class; it is only set through the property.
        /// </summary>
        ObservableCollection<SourcesModel> sourceConfiguration;

        /// <summary>
        /// The getter returns the field itself, not a copy, so anything a caller adds to or removes
        /// from the returned list is seen by every later reader, including bound controls.
        /// </summary>
        public List<SourceItemModel> SourceItem => sourceItem;

        /// <summary>
        /// A picker bound to this list stores its selected position in SRC_n_Input. Index 1 shows
        /// "Bluetooth" here but "Other" in SourceInput_B12, so the view has to bind the list that
        /// matches the product used for read and store.
        /// </summary>
        public List<string> SourceInput => sourceInput;

        /// <summary>
        /// Only indexes 0 to 2 have an entry here. An index of 3 or 4, which is valid in
        /// SourceInput, has nothing to show in this list.
        /// </summary>
        public List<string> SourceInput_B12 => sourceInput_B12;

        /// <summary>
        /// Index 0 shows "NC" and index 4 shows "4C", the same text that StoreApplicationConfig
        /// writes as literal codes in its presets.
        /// </summary>
        public List<string> CommsType => commsType;

        /// <summary>
        /// Index 0 shows "1A", the address text that every StoreApplicationConfig preset writes.
        /// </summary>
        public List<string> Address => address;

        /// <summary>
        /// SetProperty raises change notification only when the new reference differs from the old
        /// one.
        /// </summary>
        public ObservableCollection<SourcesModel> SourceConfiguration
        {
            // The field has no initializer, so this returns null until a caller assigns the
            // property.
            get => sourceConfiguration;
            // Only replacing the whole collection goes through this setter. Items added to or
            // removed from an existing collection are reported by the ObservableCollection itself,
            // not by a change on this property.
            set => SetProperty(ref sourceConfiguration, value);
        }

        /// <summary>
        /// Starts false, and no method in this class assigns ShowSourceList, so it changes only
        /// when outside code sets it.
        /// </summary>
        bool _ShowSourceList;
        /// <summary>
        /// This setter raises change notification on every set, unlike SourceConfiguration.
        /// </summary>
        public bool ShowSourceList
        {
            get { return _ShowSourceList; }
            set
            {
                // The field is written before the event is raised, so a handler that reads
                // ShowSourceList while handling the event gets the new value. Every per-slot
                // setter below keeps this same order.
                _ShowSourceList = value;
                OnPropertyChanged("ShowSourceList");
            }
        }

        /// <summary>
        /// Null until a "?CGS" line whose first field is "0" is read or the view assigns it.
        /// StoreSourceConfig places this text straight after "#CSS"; string.Format writes a null
        /// argument as an empty string, so a null here gives a command with no slot number.
        /// </summary>
        string src_0;
        public string SRC_0
        {
            get { return src_0; }
            set
            {
                src_0 = value;
                // The property name is passed as a literal string, so it has to match the property
                // exactly or bindings to SRC_0 get no update. The same holds for every per-slot
                // setter in this class.
                OnPropertyChanged("SRC_0");
            }
        }

        /// <summary>
        /// Same pattern as slot 0. It is filled only by a reply line whose first field is exactly
        /// "1".
        /// </summary>
        string src_1;
        public string SRC_1
        {
            get { return src_1; }
            set
            {
                src_1 = value;
                OnPropertyChanged("SRC_1");
            }
        }

        /// <summary>
        /// Slot 2 is one of the two slots that StoreApplicationConfig overwrites on the device.
        /// That method does not assign this property, so the view keeps the old value until the
        /// next read.
        /// </summary>
        string src_2;
        public string SRC_2
        {
            get { return src_2; }
            set
            {
                src_2 = value;
                OnPropertyChanged("SRC_2");
            }
        }

        /// <summary>
        /// Slot 3, shown as "TV" by SourceItem. It is filled only by a reply line that starts with
        /// "3".
        /// </summary>
        string src_3;
        public string SRC_3
        {
            get { return src_3; }
            set
            {
                src_3 = value;
                OnPropertyChanged("SRC_3");
            }
        }

        /// <summary>
        /// The SourceItem label for slot 4 is display text only. No command built in this class
        /// includes it.
        /// </summary>
        string src_4;
        public string SRC_4
        {
            get { return src_4; }
            set
            {
                src_4 = value;
                OnPropertyChanged("SRC_4");
            }
        }

        string src_5;
        public string SRC_5
        {
            get { return src_5; }
            set
            {
                src_5 = value;
                OnPropertyChanged("SRC_5");
            }
        }

        /// <summary>
        /// Slot 6 is the other slot written by the StoreApplicationConfig presets, and like slot 2
        /// it keeps its old value after a preset until Config_GetSourceConfig runs again.
        /// </summary>
        string src_6;
        public string SRC_6
        {
            get { return src_6; }
            set
            {
                src_6 = value;
                OnPropertyChanged("SRC_6");
            }
        }

        /// <summary>
        /// Commands are built and sent in slot order, so the text held here goes out in the eighth
        /// "#CSS" command, after slots 0 to 6.
        /// </summary>
        string src_7;
        public string SRC_7
        {
            get { return src_7; }
            set
            {
                src_7 = value;
                OnPropertyChanged("SRC_7");
            }
        }

        string src_8;
        public string SRC_8
        {
            get { return src_8; }
            set
            {
                src_8 = value;
                OnPropertyChanged("SRC_8");
            }
        }

        string src_9;
        public string SRC_9
        {
            get { return src_9; }
            set
            {
                src_9 = value;
                OnPropertyChanged("SRC_9");
            }
        }

        /// <summary>
        /// Filled by case "10". A first field of "10" never reaches case "1", because the switch
        /// compares the whole string.
        /// </summary>
        string src_10;
        public string SRC_10
        {
            get { return src_10; }
            set
            {
                src_10 = value;
                OnPropertyChanged("SRC_10");
            }
        }

        /// <summary>
        /// Highest slot. StoreSourceConfig sends it last, as the twelfth command.
        /// </summary>
        string src_11;
        public string SRC_11
        {
            get { return src_11; }
            set
            {
                src_11 = value;
                OnPropertyChanged("SRC_11");
            }
        }

        /// <summary>
        /// Defaults to 0, the first entry of whichever input list the picker shows, until a read or
        /// the view assigns a value.
        /// </summary>
        int src_0_Input;
        /// <summary>
        /// The same number names different inputs depending on product. For example, 1 is
        /// "Bluetooth" in SourceInput and "Other" in SourceInput_B12.
        /// </summary>
        public int SRC_0_Input
        {
            get { return src_0_Input; }
            set
            {
                // Any int is stored as given. The range is not checked against the input list in
                // use before it is handed to a converter on store.
                src_0_Input = value;
                OnPropertyChanged("SRC_0_Input");
            }
        }

        /// <summary>
        /// Filled through StringToInt_SourceInput_B12 when the product is "B12" or "BTR", and
        /// through StringToInt_SourceInput for any other product string.
        /// </summary>
        int src_1_Input;
        public int SRC_1_Input
        {
            get { return src_1_Input; }
            set
            {
                src_1_Input = value;
                OnPropertyChanged("SRC_1_Input");
            }
        }

        int src_2_Input;
        public int SRC_2_Input
        {
            get { return src_2_Input; }
            set
            {
                src_2_Input = value;
                OnPropertyChanged("SRC_2_Input");
            }
        }

        int src_3_Input;
        public int SRC_3_Input
        {
            get { return src_3_Input; }
            set
            {
                src_3_Input = value;
                OnPropertyChanged("SRC_3_Input");
            }
        }

        int src_4_Input;
        public int SRC_4_Input
        {
            get { return src_4_Input; }
            set
            {
                src_4_Input = value;
                OnPropertyChanged("SRC_4_Input");
            }
        }

        int src_5_Input;
        public int SRC_5_Input
        {
            get { return src_5_Input; }
            set
            {
                src_5_Input = value;
                OnPropertyChanged("SRC_5_Input");
            }
        }

        int src_6_Input;
        public int SRC_6_Input
        {
            get { return src_6_Input; }
            set
            {
                src_6_Input = value;
                OnPropertyChanged("SRC_6_Input");
            }
        }

        int src_7_Input;
        public int SRC_7_Input
        {
            get { return src_7_Input; }
            set
            {
                src_7_Input = value;
                OnPropertyChanged("SRC_7_Input");
            }
        }

        int src_8_Input;
        public int SRC_8_Input
        {
            get { return src_8_Input; }
            set
            {
                src_8_Input = value;
                OnPropertyChanged("SRC_8_Input");
            }
        }

        int src_9_Input;
        public int SRC_9_Input
        {
            get { return src_9_Input; }
            set
            {
                src_9_Input = value;
                OnPropertyChanged("SRC_9_Input");
            }
        }

        int src_10_Input;
        public int SRC_10_Input
        {
            get { return src_10_Input; }
            set
            {
                src_10_Input = value;
                OnPropertyChanged("SRC_10_Input");
            }
        }

        /// <summary>
        /// On store, this index is also passed as the second argument of IntToString_CommsType, so
        /// the comms-type text sent for slot 11 is built from both this value and SRC_11_CType.
        /// </summary>
        int src_11_Input;
        public int SRC_11_Input
        {
            get { return src_11_Input; }
            set
            {
                src_11_Input = value;
                OnPropertyChanged("SRC_11_Input");
            }
        }

        /// <summary>
        /// Null until read or set. string.Format writes null as an empty string, so
        /// StoreSourceConfig then sends "" as this slot's legend field.
        /// </summary>
        string src_0_Legend;
        /// <summary>
        /// Holds the third field of the reply line exactly as SmartSplit returned it. No length or
        /// character check is made here or on store.
        /// </summary>
        public string SRC_0_Legend
        {
            get { return src_0_Legend; }
            set
            {
                src_0_Legend = value;
                OnPropertyChanged("SRC_0_Legend");
            }
        }

        string src_1_Legend;
        public string SRC_1_Legend
        {
            get { return src_1_Legend; }
            set
            {
                src_1_Legend = value;
                OnPropertyChanged("SRC_1_Legend");
            }
        }

        /// <summary>
        /// Both StoreApplicationConfig presets write "Net" as the slot 2 legend on the device, the
        /// same text SourceItem shows for number 2. This property is not updated when they do.
        /// </summary>
        string src_2_Legend;
        public string SRC_2_Legend
        {
            get { return src_2_Legend; }
            set
            {
                src_2_Legend = value;
                OnPropertyChanged("SRC_2_Legend");
            }
        }

        string src_3_Legend;
        public string SRC_3_Legend
        {
            get { return src_3_Legend; }
            set
            {
                src_3_Legend = value;
                OnPropertyChanged("SRC_3_Legend");
            }
        }

        string src_4_Legend;
        public string SRC_4_Legend
        {
            get { return src_4_Legend; }
            set
            {
                src_4_Legend = value;
                OnPropertyChanged("SRC_4_Legend");
            }
        }

        string src_5_Legend;
        public string SRC_5_Legend
        {
            get { return src_5_Legend; }
            set
            {
                src_5_Legend = value;
                OnPropertyChanged("SRC_5_Legend");
            }
        }

        /// <summary>
        /// Both presets write "Disc" as the slot 6 legend on the device, matching SourceItem's
        /// label for number 6. The property itself is left as it was.
        /// </summary>
        string src_6_Legend;
        public string SRC_6_Legend
        {
            get { return src_6_Legend; }
            set
            {
                src_6_Legend = value;
                OnPropertyChanged("SRC_6_Legend");
            }
        }

        string src_7_Legend;
        public string SRC_7_Legend
        {
            get { return src_7_Legend; }
            set
            {
                src_7_Legend = value;
                OnPropertyChanged("SRC_7_Legend");
            }
        }

        string src_8_Legend;
        public string SRC_8_Legend
        {
            get { return src_8_Legend; }
            set
            {
                src_8_Legend = value;
                OnPropertyChanged("SRC_8_Legend");
            }
        }

        string src_9_Legend;
        public string SRC_9_Legend
        {
            get { return src_9_Legend; }
            set
            {
                src_9_Legend = value;
                OnPropertyChanged("SRC_9_Legend");
            }
        }

        string src_10_Legend;
        public string SRC_10_Legend
        {
            get { return src_10_Legend; }
            set
            {
                src_10_Legend = value;
                OnPropertyChanged("SRC_10_Legend");
            }
        }

        string src_11_Legend;
        public string SRC_11_Legend
        {
            get { return src_11_Legend; }
            set
            {
                src_11_Legend = value;
                OnPropertyChanged("SRC_11_Legend");
            }
        }

        /// <summary>
        /// Defaults to 0, which CommsType shows as "NC".
        /// </summary>
        int src_0_CType;
        public int SRC_0_CType
        {
            get { return src_0_CType; }
            set
            {
                // Stored as given. StoreSourceConfig turns it back into text with
                // IntToString_CommsType, together with the same slot's input index.
                src_0_CType = value;
                OnPropertyChanged("SRC_0_CType");
            }
        }

        int src_1_CType;
        public int SRC_1_CType
        {
            get { return src_1_CType; }
            set
            {
                src_1_CType = value;
                OnPropertyChanged("SRC_1_CType");
            }
        }

        int src_2_CType;
        public int SRC_2_CType
        {
            get { return src_2_CType; }
            set
            {
                src_2_CType = value;
                OnPropertyChanged("SRC_2_CType");
            }
        }

        int src_3_CType;
        public int SRC_3_CType
        {
            get { return src_3_CType; }
            set
            {
                src_3_CType = value;
                OnPropertyChanged("SRC_3_CType");
            }
        }

        int src_4_CType;
        public int SRC_4_CType
        {
            get { return src_4_CType; }
            set
            {
                src_4_CType = value;
                OnPropertyChanged("SRC_4_CType");
            }
        }

        int src_5_CType;
        public int SRC_5_CType
        {
            get { return src_5_CType; }
            set
            {
                src_5_CType = value;
                OnPropertyChanged("SRC_5_CType");
            }
        }

        int src_6_CType;
        public int SRC_6_CType
        {
            get { return src_6_CType; }
            set
            {
                src_6_CType = value;
                OnPropertyChanged("SRC_6_CType");
            }
        }

        int src_7_CType;
        public int SRC_7_CType
        {
            get { return src_7_CType; }
            set
            {
                src_7_CType = value;
                OnPropertyChanged("SRC_7_CType");
            }
        }

        int src_8_CType;
        public int SRC_8_CType
        {
            get { return src_8_CType; }
            set
            {
                src_8_CType = value;
                OnPropertyChanged("SRC_8_CType");
            }
        }

        int src_9_CType;
        public int SRC_9_CType
        {
            get { return src_9_CType; }
            set
            {
                src_9_CType = value;
                OnPropertyChanged("SRC_9_CType");
            }
        }

        int src_10_CType;
        public int SRC_10_CType
        {
            get { return src_10_CType; }
            set
            {
                src_10_CType = value;
                OnPropertyChanged("SRC_10_CType");
            }
        }

        int src_11_CType;
        public int SRC_11_CType
        {
            get { return src_11_CType; }
            set
            {
                src_11_CType = value;
                OnPropertyChanged("SRC_11_CType");
            }
        }

        /// <summary>
        /// Defaults to 0, which Address shows as "1A".
        /// </summary>
        int src_0_Addr;
        public int SRC_0_Addr
        {
            get { return src_0_Addr; }
            set
            {
                // Values outside 0 to 7 have no entry in Address but are stored unchanged and
                // passed to IntToString_Addr on store.
                src_0_Addr = value;
                OnPropertyChanged("SRC_0_Addr");
            }
        }

        /// <summary>
        /// Reads and writes the same way as the other address properties. Only the getter is
        /// written as a block instead of a single line.
        /// </summary>
        int src_1_Addr;
        public int SRC_1_Addr
        {
            get
            {
                return src_1_Addr;
            }
            set
            {
                src_1_Addr = value;
                OnPropertyChanged("SRC_1_Addr");
            }
        }

        int src_2_Addr;
        public int SRC_2_Addr
        {
            get { return src_2_Addr; }
            set
            {
                src_2_Addr = value;
                OnPropertyChanged("SRC_2_Addr");
            }
        }

        int src_3_Addr;
        public int SRC_3_Addr
        {
            get { return src_3_Addr; }
            set
            {
                src_3_Addr = value;
                OnPropertyChanged("SRC_3_Addr");
            }
        }

        int src_4_Addr;
        public int SRC_4_Addr
        {
            get { return src_4_Addr; }
            set
            {
                src_4_Addr = value;
                OnPropertyChanged("SRC_4_Addr");
            }
        }

        int src_5_Addr;
        public int SRC_5_Addr
        {
            get { return src_5_Addr; }
            set
            {
                src_5_Addr = value;
                OnPropertyChanged("SRC_5_Addr");
            }
        }

        int src_6_Addr;
        public int SRC_6_Addr
        {
            get { return src_6_Addr; }
            set
            {
                src_6_Addr = value;
                OnPropertyChanged("SRC_6_Addr");
            }
        }

        int src_7_Addr;
        public int SRC_7_Addr
        {
            get { return src_7_Addr; }
            set
            {
                src_7_Addr = value;
                OnPropertyChanged("SRC_7_Addr");
            }
        }

        int src_8_Addr;
        public int SRC_8_Addr
        {
            get { return src_8_Addr; }
            set
            {
                src_8_Addr = value;
                OnPropertyChanged("SRC_8_Addr");
            }
        }

        int src_9_Addr;
        public int SRC_9_Addr
        {
            get { return src_9_Addr; }
            set
            {
                src_9_Addr = value;
                OnPropertyChanged("SRC_9_Addr");
            }
        }

        int src_10_Addr;
        public int SRC_10_Addr
        {
            get { return src_10_Addr; }
            set
            {
                src_10_Addr = value;
                OnPropertyChanged("SRC_10_Addr");
            }
        }

        int src_11_Addr;
        public int SRC_11_Addr
        {
            get { return src_11_Addr; }
            set
            {
                src_11_Addr = value;
                OnPropertyChanged("SRC_11_Addr");
            }
        }

        /// <summary>
        /// Assigned once in the constructor and used by every read and store. The argument is not
        /// null-checked, so a null Base makes the first GetData or SendCommand call throw
        /// NullReferenceException.
        /// </summary>
        Base command;
        /// <summary>
        /// One parser instance, shared by every read made through this object.
        /// </summary>
        StringParser stringParser;

        /// <summary>
        /// The command object does all device I/O through GetData and SendCommand. StringParser is
        /// created here so every read uses the same splitter.
        /// </summary>
        public SourceConfigurationModel(Base command)
        {
            // Only the reference is kept here; no device traffic happens until one of the async
            // methods is awaited.
            this.command = command;
            stringParser = new StringParser();
        }

        /// <summary>
        /// Reads all source slots with "?CGS" and copies each reply line into the matching SRC_n
        /// properties. Every line is split into five fields: slot number, input, legend, comms type
        /// and address. Parms[1] through parms[4] are indexed directly, so a line with fewer than
        /// five fields throws. A null reply leaves every property as it was.
        /// </summary>
        public async Task Config_GetSourceConfig(string product)
        {
            // The whole reply is awaited before any property changes, so nothing is updated while
            // the query is in flight. Each element of the result is treated as one reply line.
            var result = await command.GetData("?CGS");
            // An empty result also changes nothing, because the loop below has no lines to run.
            if (result == null)
                return;

            // Lines are handled in the order GetData returns them, and each matched line updates
            // its slot at once, before the next line is split.
            foreach (var item in result)
            {
                // SmartSplit is expected to keep a quoted legend with spaces as a single field,
                // because fields are read by position.
                var parms = stringParser.SmartSplit(item);

                // An empty split ends the whole method, not just this line, so any slots on later
                // lines keep their old values.
                if (parms.Length == 0)
                    return;

                // Lines are matched by their slot number text, "0" through "11". Any other first
                // field is ignored, and the properties of slots that do not appear are left
                // unchanged. If a number appears twice, the later line wins.
                switch (parms[0])
                {
                    // The match is exact and case-sensitive, so a field such as " 0" or "00"
                    // reaches no case and the line is skipped.
                    case "0":
                        // Every branch of the product test below assigns it, so it is always set
                        // before SRC_0_Input reads it.
                        int num0;
                        // "B12" and "BTR" both decode the input through the shorter B12 list. Any
                        // other product uses the full list, so the same text can give a different
                        // index depending on product.
                        if (product == "B12")
                        {
                            // String == is an ordinal, case-sensitive comparison, so a product of
                            // "b12" or "B12 " takes the full-list branch instead.
                            num0 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            // The "BTR" branch makes exactly the same call as the "B12" branch.
                            num0 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            // Example: with product "X", the input field goes through
                            // StringToInt_SourceInput. The same text read with product "B12" goes
                            // through the B12 converter and can give another index.
                            num0 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                            
                        // Comms type and address are converted to indexes for the pickers backed
                        // by CommsType and Address.
                        var commsType0 = Converters.StringToInt_CommsType(parms[3]);
                        // Only fields 0 to 4 are read, so any fields after the fifth on a line are
                        // ignored.
                        var address0 = Converters.StringToInt_Addr(parms[4]);

                        // SRC_n keeps the raw slot number so StoreSourceConfig can send it back
                        // unchanged.
                        SRC_0 = parms[0];
                        // Each of these five assignments raises its own change notification, so a
                        // bound view gets five updates for every matched line.
                        SRC_0_Input = num0;
                        // The legend is stored as received, with no conversion.
                        SRC_0_Legend = parms[2];
                        SRC_0_CType = commsType0;
                        SRC_0_Addr = address0;
                        // This break ends only the current line. The loop goes on to the next
                        // reply line.
                        break;

                    // Same steps as slot 0, applied to the slot 1 properties. Each slot has its
                    // own copy of this code, so a change to the parsing has to be repeated in all
                    // twelve cases.
                    case "1":
                        int num1;
                        if (product == "B12")
                        {
                            num1 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num1 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num1 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        // All three conversions run before any slot 1 property is assigned. If one
                        // of them throws, slot 1 keeps its old values, while slots matched on
                        // earlier lines keep the values just read.
                        var commsType1 = Converters.StringToInt_CommsType(parms[3]);
                        var address1 = Converters.StringToInt_Addr(parms[4]);

                        SRC_1 = parms[0];
                        SRC_1_Input = num1;
                        SRC_1_Legend = parms[2];
                        SRC_1_CType = commsType1;
                        SRC_1_Addr = address1;
                        break;

                    // After a StoreApplicationConfig preset, reading again through this case is
                    // how the slot 2 properties pick up the device's new values.
                    case "2":
                        int num2;
                        if (product == "B12")
                        {
                            num2 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num2 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num2 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType2 = Converters.StringToInt_CommsType(parms[3]);
                        var address2 = Converters.StringToInt_Addr(parms[4]);

                        SRC_2 = parms[0];
                        SRC_2_Input = num2;
                        SRC_2_Legend = parms[2];
                        SRC_2_CType = commsType2;
                        SRC_2_Addr = address2;
                        break;

                    // Slot 3 follows the slot 0 steps exactly; only the target properties change.
                    case "3":
                        int num3;
                        if (product == "B12")
                        {
                            num3 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num3 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num3 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType3 = Converters.StringToInt_CommsType(parms[3]);
                        var address3 = Converters.StringToInt_Addr(parms[4]);

                        SRC_3 = parms[0];
                        SRC_3_Input = num3;
                        SRC_3_Legend = parms[2];
                        SRC_3_CType = commsType3;
                        SRC_3_Addr = address3;
                        break;

                    case "4":
                        int num4;
                        if (product == "B12")
                        {
                            num4 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num4 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num4 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType4 = Converters.StringToInt_CommsType(parms[3]);
                        var address4 = Converters.StringToInt_Addr(parms[4]);

                        SRC_4 = parms[0];
                        SRC_4_Input = num4;
                        SRC_4_Legend = parms[2];
                        SRC_4_CType = commsType4;
                        SRC_4_Addr = address4;
                        break;

                    case "5":
                        int num5;
                        if (product == "B12")
                        {
                            num5 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num5 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num5 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType5 = Converters.StringToInt_CommsType(parms[3]);
                        var address5 = Converters.StringToInt_Addr(parms[4]);

                        SRC_5 = parms[0];
                        SRC_5_Input = num5;
                        SRC_5_Legend = parms[2];
                        SRC_5_CType = commsType5;
                        SRC_5_Addr = address5;
                        break;

                    // Like slot 2, this is the way slot 6 properties catch up with a preset
                    // written by StoreApplicationConfig.
                    case "6":
                        int num6;
                        if (product == "B12")
                        {
                            num6 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num6 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num6 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType6 = Converters.StringToInt_CommsType(parms[3]);
                        var address6 = Converters.StringToInt_Addr(parms[4]);

                        SRC_6 = parms[0];
                        SRC_6_Input = num6;
                        SRC_6_Legend = parms[2];
                        SRC_6_CType = commsType6;
                        SRC_6_Addr = address6;
                        break;

                    case "7":
                        int num7;
                        if (product == "B12")
                        {
                            num7 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num7 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num7 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType7 = Converters.StringToInt_CommsType(parms[3]);
                        var address7 = Converters.StringToInt_Addr(parms[4]);

                        SRC_7 = parms[0];
                        SRC_7_Input = num7;
                        SRC_7_Legend = parms[2];
                        SRC_7_CType = commsType7;
                        SRC_7_Addr = address7;
                        break;

                    case "8":
                        int num8;
                        if (product == "B12")
                        {
                            num8 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num8 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num8 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType8 = Converters.StringToInt_CommsType(parms[3]);
                        var address8 = Converters.StringToInt_Addr(parms[4]);

                        SRC_8 = parms[0];
                        SRC_8_Input = num8;
                        SRC_8_Legend = parms[2];
                        SRC_8_CType = commsType8;
                        SRC_8_Addr = address8;
                        break;

                    case "9":
                        int num9;
                        if (product == "B12")
                        {
                            num9 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num9 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num9 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType9 = Converters.StringToInt_CommsType(parms[3]);
                        var address9 = Converters.StringToInt_Addr(parms[4]);

                        SRC_9 = parms[0];
                        SRC_9_Input = num9;
                        SRC_9_Legend = parms[2];
                        SRC_9_CType = commsType9;
                        SRC_9_Addr = address9;
                        break;

                    // Worked case: a line starting "10" compares unequal to "1" and lands here, so
                    // slot 10 and slot 1 never overwrite each other.
                    case "10":
                        int num10;
                        if (product == "B12")
                        {
                            num10 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num10 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num10 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType10 = Converters.StringToInt_CommsType(parms[3]);
                        var address10 = Converters.StringToInt_Addr(parms[4]);

                        SRC_10 = parms[0];
                        SRC_10_Input = num10;
                        SRC_10_Legend = parms[2];
                        SRC_10_CType = commsType10;
                        SRC_10_Addr = address10;
                        break;

                    // Last case. A first field of "12" or higher matches nothing, and that line is
                    // passed over without error.
                    case "11":
                        int num11;
                        if (product == "B12")
                        {
                            num11 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else if (product == "BTR")
                        {
                            num11 = Converters.StringToInt_SourceInput_B12(parms[1]);
                        }
                        else
                        {
                            num11 = Converters.StringToInt_SourceInput(parms[1]);
                        }
                        var commsType11 = Converters.StringToInt_CommsType(parms[3]);
                        var address11 = Converters.StringToInt_Addr(parms[4]);

                        SRC_11 = parms[0];
                        SRC_11_Input = num11;
                        SRC_11_Legend = parms[2];
                        SRC_11_CType = commsType11;
                        SRC_11_Addr = address11;
                        break;
                }
            };

        }

        /// <summary>
        /// Builds one "#CSS" command per slot, from slot 0 to slot 11, out of the current property
        /// values and sends them all. The input list used depends on the product: "B12" and "BTR"
        /// use the B12 list, and any other string uses the full list. Product must match the value
        /// passed to Config_GetSourceConfig, or indexes read with one list are written back through
        /// the other.
        /// </summary>
        public async Task<bool> StoreSourceConfig(string product)
        {
            // Replaced by commands.Count > 0 before the first send, so this starting value is
            // never returned.
            bool result_value = false;
            // Exactly one of the three branches below fills it, and each adds twelve commands in
            // slot order.
            List<string> commands = new List<string>();

            // The same exact, case-sensitive test as on the read side, so "b12" also falls to the
            // full-list branch here.
            if (product == "B12")
            {
                // Format: slot number unquoted, then input, legend, comms type and address, each
                // in double quotes. The legend is inserted as it stands, so a legend that contains
                // a double quote ends up inside the quoted field unchanged. IntToString_CommsType
                // also takes the slot's input index as its second argument.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_0, Converters.IntToString_SourceInput_B12(SRC_0_Input), SRC_0_Legend, Converters.IntToString_CommsType(SRC_0_CType, SRC_0_Input), Converters.IntToString_Addr(SRC_0_Addr)));
                // Worked example: with SRC_1 "1", SRC_1_Legend "Radio" and converted input, comms
                // and address texts I, C and A, this line adds #CSS 1 "I" "Radio" "C" "A".
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_1, Converters.IntToString_SourceInput_B12(SRC_1_Input), SRC_1_Legend, Converters.IntToString_CommsType(SRC_1_CType, SRC_1_Input), Converters.IntToString_Addr(SRC_1_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_2, Converters.IntToString_SourceInput_B12(SRC_2_Input), SRC_2_Legend, Converters.IntToString_CommsType(SRC_2_CType, SRC_2_Input), Converters.IntToString_Addr(SRC_2_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_3, Converters.IntToString_SourceInput_B12(SRC_3_Input), SRC_3_Legend, Converters.IntToString_CommsType(SRC_3_CType, SRC_3_Input), Converters.IntToString_Addr(SRC_3_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_4, Converters.IntToString_SourceInput_B12(SRC_4_Input), SRC_4_Legend, Converters.IntToString_CommsType(SRC_4_CType, SRC_4_Input), Converters.IntToString_Addr(SRC_4_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_5, Converters.IntToString_SourceInput_B12(SRC_5_Input), SRC_5_Legend, Converters.IntToString_CommsType(SRC_5_CType, SRC_5_Input), Converters.IntToString_Addr(SRC_5_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_6, Converters.IntToString_SourceInput_B12(SRC_6_Input), SRC_6_Legend, Converters.IntToString_CommsType(SRC_6_CType, SRC_6_Input), Converters.IntToString_Addr(SRC_6_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_7, Converters.IntToString_SourceInput_B12(SRC_7_Input), SRC_7_Legend, Converters.IntToString_CommsType(SRC_7_CType, SRC_7_Input), Converters.IntToString_Addr(SRC_7_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_8, Converters.IntToString_SourceInput_B12(SRC_8_Input), SRC_8_Legend, Converters.IntToString_CommsType(SRC_8_CType, SRC_8_Input), Converters.IntToString_Addr(SRC_8_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_9, Converters.IntToString_SourceInput_B12(SRC_9_Input), SRC_9_Legend, Converters.IntToString_CommsType(SRC_9_CType, SRC_9_Input), Converters.IntToString_Addr(SRC_9_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_10, Converters.IntToString_SourceInput_B12(SRC_10_Input), SRC_10_Legend, Converters.IntToString_CommsType(SRC_10_CType, SRC_10_Input), Converters.IntToString_Addr(SRC_10_Addr)));
                // Slot 11 is added last, so it is the final command sent.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_11, Converters.IntToString_SourceInput_B12(SRC_11_Input), SRC_11_Legend, Converters.IntToString_CommsType(SRC_11_CType, SRC_11_Input), Converters.IntToString_Addr(SRC_11_Addr)));
            }
            else if (product == "BTR")
            {
                // Same text as the "B12" branch. Keep them in step, or BTR devices will be written
                // differently from how they are read.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_0, Converters.IntToString_SourceInput_B12(SRC_0_Input), SRC_0_Legend, Converters.IntToString_CommsType(SRC_0_CType, SRC_0_Input), Converters.IntToString_Addr(SRC_0_Addr)));
                // Only the product test differs from the "B12" branch. Each line here builds the
                // same text as the matching slot line above it.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_1, Converters.IntToString_SourceInput_B12(SRC_1_Input), SRC_1_Legend, Converters.IntToString_CommsType(SRC_1_CType, SRC_1_Input), Converters.IntToString_Addr(SRC_1_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_2, Converters.IntToString_SourceInput_B12(SRC_2_Input), SRC_2_Legend, Converters.IntToString_CommsType(SRC_2_CType, SRC_2_Input), Converters.IntToString_Addr(SRC_2_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_3, Converters.IntToString_SourceInput_B12(SRC_3_Input), SRC_3_Legend, Converters.IntToString_CommsType(SRC_3_CType, SRC_3_Input), Converters.IntToString_Addr(SRC_3_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_4, Converters.IntToString_SourceInput_B12(SRC_4_Input), SRC_4_Legend, Converters.IntToString_CommsType(SRC_4_CType, SRC_4_Input), Converters.IntToString_Addr(SRC_4_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_5, Converters.IntToString_SourceInput_B12(SRC_5_Input), SRC_5_Legend, Converters.IntToString_CommsType(SRC_5_CType, SRC_5_Input), Converters.IntToString_Addr(SRC_5_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_6, Converters.IntToString_SourceInput_B12(SRC_6_Input), SRC_6_Legend, Converters.IntToString_CommsType(SRC_6_CType, SRC_6_Input), Converters.IntToString_Addr(SRC_6_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_7, Converters.IntToString_SourceInput_B12(SRC_7_Input), SRC_7_Legend, Converters.IntToString_CommsType(SRC_7_CType, SRC_7_Input), Converters.IntToString_Addr(SRC_7_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_8, Converters.IntToString_SourceInput_B12(SRC_8_Input), SRC_8_Legend, Converters.IntToString_CommsType(SRC_8_CType, SRC_8_Input), Converters.IntToString_Addr(SRC_8_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_9, Converters.IntToString_SourceInput_B12(SRC_9_Input), SRC_9_Legend, Converters.IntToString_CommsType(SRC_9_CType, SRC_9_Input), Converters.IntToString_Addr(SRC_9_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_10, Converters.IntToString_SourceInput_B12(SRC_10_Input), SRC_10_Legend, Converters.IntToString_CommsType(SRC_10_CType, SRC_10_Input), Converters.IntToString_Addr(SRC_10_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_11, Converters.IntToString_SourceInput_B12(SRC_11_Input), SRC_11_Legend, Converters.IntToString_CommsType(SRC_11_CType, SRC_11_Input), Converters.IntToString_Addr(SRC_11_Addr)));
            }
            else
            {
                // Uses the full input list, so the Input index must be one read with
                // StringToInt_SourceInput.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_0, Converters.IntToString_SourceInput(SRC_0_Input), SRC_0_Legend, Converters.IntToString_CommsType(SRC_0_CType, SRC_0_Input), Converters.IntToString_Addr(SRC_0_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_1, Converters.IntToString_SourceInput(SRC_1_Input), SRC_1_Legend, Converters.IntToString_CommsType(SRC_1_CType, SRC_1_Input), Converters.IntToString_Addr(SRC_1_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_2, Converters.IntToString_SourceInput(SRC_2_Input), SRC_2_Legend, Converters.IntToString_CommsType(SRC_2_CType, SRC_2_Input), Converters.IntToString_Addr(SRC_2_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_3, Converters.IntToString_SourceInput(SRC_3_Input), SRC_3_Legend, Converters.IntToString_CommsType(SRC_3_CType, SRC_3_Input), Converters.IntToString_Addr(SRC_3_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_4, Converters.IntToString_SourceInput(SRC_4_Input), SRC_4_Legend, Converters.IntToString_CommsType(SRC_4_CType, SRC_4_Input), Converters.IntToString_Addr(SRC_4_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_5, Converters.IntToString_SourceInput(SRC_5_Input), SRC_5_Legend, Converters.IntToString_CommsType(SRC_5_CType, SRC_5_Input), Converters.IntToString_Addr(SRC_5_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_6, Converters.IntToString_SourceInput(SRC_6_Input), SRC_6_Legend, Converters.IntToString_CommsType(SRC_6_CType, SRC_6_Input), Converters.IntToString_Addr(SRC_6_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_7, Converters.IntToString_SourceInput(SRC_7_Input), SRC_7_Legend, Converters.IntToString_CommsType(SRC_7_CType, SRC_7_Input), Converters.IntToString_Addr(SRC_7_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_8, Converters.IntToString_SourceInput(SRC_8_Input), SRC_8_Legend, Converters.IntToString_CommsType(SRC_8_CType, SRC_8_Input), Converters.IntToString_Addr(SRC_8_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_9, Converters.IntToString_SourceInput(SRC_9_Input), SRC_9_Legend, Converters.IntToString_CommsType(SRC_9_CType, SRC_9_Input), Converters.IntToString_Addr(SRC_9_Addr)));
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_10, Converters.IntToString_SourceInput(SRC_10_Input), SRC_10_Legend, Converters.IntToString_CommsType(SRC_10_CType, SRC_10_Input), Converters.IntToString_Addr(SRC_10_Addr)));
                // With this line all three branches end at twelve entries, so the send loop below
                // always has work to do.
                commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", this.SRC_11, Converters.IntToString_SourceInput(SRC_11_Input), SRC_11_Legend, Converters.IntToString_CommsType(SRC_11_CType, SRC_11_Input), Converters.IntToString_Addr(SRC_11_Addr)));
            }

            // Commands go out one at a time, each awaited before the next, so the device receives
            // slots 0 to 11 in order. The value returned is true only if every command succeeded.
            result_value = commands.Count > 0;
            // The await sits on the left of &&, so SendCommand runs for every command even after
            // one has failed, and a failure only turns the returned value false. For example,
            // sends that return true, false, true leave result_value false, yet all three commands
            // went out. An exception from SendCommand leaves the loop, and the later slots are not
            // sent.
            foreach(var cmd in commands)
            {
                // Each send's bool is combined with the earlier ones, so a single failed slot
                // makes the result false.
                result_value = await command.SendCommand(cmd) && result_value;
            }

            // With an empty command list this stays false. In this method the list always holds
            // twelve entries.
            return result_value;
        }

        /// <summary>
        /// Applies one of two fixed layouts to slots 2 and 6 only; the other ten slots are left as
        /// they are on the device. Type 0 puts "BT" on slot 2 with comms "4C" and "OT" on slot 6
        /// with "NC". Type 1 swaps them. Both use address "1A".
        /// </summary>
        public async Task<bool> StoreApplicationConfig(string product, int type)
        {
            // Replaced by commands.Count > 0 before any send.
            bool result_value = false;
            // Ends up with two commands for a known product and type, and none otherwise.
            List<string> commands = new List<string>();

            // Exact, case-sensitive compare, as in the other methods.
            if(product == "B12")
            {
                // Any type other than 0 or 1 adds no command, which leads to the false return
                // below.
                if (type == 0)
                {
                    // These literal codes ("BT", "OT", "4C", "NC", "1A") are written straight into
                    // the command, not run through Converters, so they must already be in the
                    // device's wire form.
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "2", "BT", "Net", "4C", "1A"));
                    // Type 0 sends #CSS 2 "BT" "Net" "4C" "1A" and then #CSS 6 "OT" "Disc" "NC"
                    // "1A". The slot 2 command is added first, so it is sent first.
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "6", "OT", "Disc", "NC", "1A"));
                }
                else if (type == 1)
                {                
                    // The legends stay "Net" on slot 2 and "Disc" on slot 6 in both types. Only
                    // the input and comms-type codes trade places.
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "2", "OT", "Net", "NC", "1A"));
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "6", "BT", "Disc", "4C", "1A"));
                }
            }
            else if (product == "BTR")
            {
                // The "BTR" presets are the same as the "B12" ones. A change to one branch needs
                // the same change in the other.
                if (type == 0)
                {
                    // The same text as the B12 type 0 preset, sent in the same order.
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "2", "BT", "Net", "4C", "1A"));
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "6", "OT", "Disc", "NC", "1A"));
                }
                else if (type == 1)
                {
                    // The same text as the B12 type 1 preset.
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "2", "OT", "Net", "NC", "1A"));
                    commands.Add(string.Format("#CSS {0} \"{1}\" \"{2}\" \"{3}\" \"{4}\"", "6", "BT", "Disc", "4C", "1A"));
                }
            }

            // When product is neither "B12" nor "BTR", or type is not 0 or 1, the list is empty.
            // Nothing is sent and the method returns false.
            result_value = commands.Count > 0;
            // As in StoreSourceConfig, the second preset is still sent when the first fails,
            // because the await runs before the && checks result_value.
            foreach (var cmd in commands)
            {
                // A single failed preset command makes the result false.
                result_value = await command.SendCommand(cmd) && result_value;
            }

            // True only when two commands were built and both sends returned true. SRC_2 and SRC_6
            // are not changed, so a later StoreSourceConfig sends their old values back over the
            // preset unless Config_GetSourceConfig runs first.
            return result_value;
        }
    }
}
