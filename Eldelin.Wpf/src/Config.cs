/*
 * Holds the objects that Lua code fills in to describe actions and configuration entries.
 * ActionItem and ConfigItem raise a change event from every setter, even when the new value equals
 * the old one, and ConfigControl uses those events to refresh its bindings. A ConfigItem also
 * carries its widget and two Lua functions. A control reports user edits through ChangedValue,
 * which passes the value on to setvalue. DeviceModel pairs a device with an update flag and orders
 * devices by serial.
 */
using System;

using LuaInterface;

namespace Eldelin
{
    public class ActionItem
    {
        public event EventHandler DisplayNameChanged;

        private string _displayname;
        public string displayname {
            get {
                return _displayname;
            }
            set {
                _displayname = value;
                if (DisplayNameChanged != null)
                    DisplayNameChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler HelpChanged;

        private string _help;
        public string help {
            get {
                return _help;
            }
            set {
                _help = value;
                if (HelpChanged != null)
                    HelpChanged(this, EventArgs.Empty);
            }
        }

        public LuaFunction execute_handler {
            get;
            set;
        }
    }

    public class ConfigItem
    {
        private string _id;

        public ConfigItem(string id)
        {
            _id = id;
        }

        public ConfigObject parent { get;set; }

        public string id {
            get { return _id;}
        }

        public event EventHandler InvalidChanged;

        // note: displayname is optional
        public event EventHandler DisplayNameChanged;

        private string _displayname;
        public string displayname {
            get { return _displayname;}
            set {
                _displayname = value;
                if (DisplayNameChanged != null)
                    DisplayNameChanged (this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;

        /// <summary>
        /// Starts as false, so a new item shows as collapsed in ConfigControl until visible is set
        /// to true.
        /// </summary>
        private bool _visible;
        public bool visible {
            get { return _visible;}
            set {
                _visible = value;
                if (VisibleChanged != null)
                    VisibleChanged (this, EventArgs.Empty);
            }
        }

        public event EventHandler HelpChanged;

        private string _help;
        public string help {
            get { return _help;}
            set {
                _help = value;
                if (HelpChanged != null)
                    HelpChanged (this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Null means the item is valid. Any non-null text, even an empty string, makes
        /// ConfigControl.IsInvalid true and is shown as the message.
        /// </summary>
        private string _invalid;
        public string invalid {
            get {
                return _invalid;
            }
            set {
                _invalid = value;
                if (InvalidChanged != null)
                    InvalidChanged(this, EventArgs.Empty);
            }
        }

        public IConfigControl widget { get;set; }

        public LuaFunction setvalue { get;set; }

        public LuaFunction getvalue { get;set; }

        /// <summary>
        /// Does nothing when no setvalue function is assigned. An exception from the Lua call is
        /// printed to the console and not rethrown, so the control setter that called this still
        /// completes.
        /// </summary>
        public void ChangedValue(object val) {
            if (setvalue != null) {
                try {
                    setvalue.Call(val);
                }
                catch (Exception e) {
                    Console.WriteLine ("err :" + e.ToString());
                }
            }
        }
    }

    // config item that is just a container for config items
    public class ConfigObject
    {
        private string _id;

        public ConfigObject(string id)
        {
            _id = id;
        }

        public ConfigObject parent { get;set; }

        public string id {
            get { return _id;}
        }

        // note: displayname is optional
        public string displayname { get;set; }
    }

    public class DataGroup
    {
        private Guid _id;

        public DataGroup(Guid id)
        {
            _id = id;
        }

        /// <summary>
        /// Returns the Guid in its default hyphenated string form.
        /// </summary>
        public string id {
            get { return _id.ToString();}
        }

        public void add(object o)
        {
        }

        public void remove(object o)
        {
        }
    }

    public class DeviceModel : IComparable<DeviceModel>
    {
        public Dev dev { get; set; }
        public Boolean updateAvaliable { get; set; }

        /// <summary>
        /// Compares the serial strings ordinally, character by character, so "10" sorts before "9"
        /// because '1' is lower than '9'.
        /// </summary>
        public int CompareTo(DeviceModel other)
        {
            return String.Compare(dev.Serial.ToString(), other.dev.Serial.ToString(), StringComparison.Ordinal);
        }

    }
}
