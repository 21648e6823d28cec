/*
 * Provides the bindable models behind configuration widgets. ConfigControl listens to the four
 * change events of its ConfigItem and turns them into PropertyChanged notifications for
 * Visibility, DisplayName, Help, IsInvalid and InvalidString, which all read straight from the
 * item. Each subclass holds an edited Value. Setting it raises PropertyChanged("Value") and, when
 * an item is attached, calls ConfigItem.ChangedValue so that the Lua setvalue function sees the
 * edit. A value set while ConfigItem is null is only kept locally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;

namespace Eldelin {
    // Base class for showing config items
    public interface IConfigControl {
        ConfigItem ConfigItem {
            get; set;
        }
    }

    public class ConfigControl : IConfigControl, INotifyPropertyChanged {

        private ConfigItem _item;

        /// <summary>
        /// Detaches the handlers from the previous item before attaching them to the new one, so a
        /// replaced item no longer reaches this control. The -= works because a new delegate for
        /// the same method and target compares equal. All four notifications are then raised so
        /// that bindings reread every property, even when the item is set to null.
        /// </summary>
        public ConfigItem ConfigItem {
            get { return _item; }
            set {
                if( _item != null ) {
                    _item.VisibleChanged      -= new EventHandler(ev_visiblechanged);
                    _item.DisplayNameChanged  -= new EventHandler(ev_displaynamechanged);
                    _item.InvalidChanged      -= new EventHandler(ev_invalidchanged);
                    _item.HelpChanged         -= new EventHandler(ev_helpchanged);
                }
                _item = value;
                if( _item != null )
                {
                    _item.VisibleChanged      += new EventHandler(ev_visiblechanged);
                    _item.DisplayNameChanged  += new EventHandler(ev_displaynamechanged);
                    _item.InvalidChanged      += new EventHandler(ev_invalidchanged);
                    _item.HelpChanged         += new EventHandler(ev_helpchanged);
                }
                ev_visiblechanged(this, EventArgs.Empty);
                ev_displaynamechanged(this, EventArgs.Empty);
                ev_invalidchanged(this, EventArgs.Empty);
                ev_helpchanged(this, EventArgs.Empty);
            }
        }

        private void ev_helpchanged(object sender, EventArgs ea) {
            RaisePropertyChanged ("Help");
        }

        private void ev_visiblechanged(object sender, EventArgs ea) {
            RaisePropertyChanged ("Visibility");
        }

        private void ev_displaynamechanged(object sender, EventArgs ea) {
            RaisePropertyChanged ("DisplayName");
        }

        /// <summary>
        /// One event drives two properties because both come from ConfigItem.invalid.
        /// </summary>
        private void ev_invalidchanged(object sender, EventArgs ea) {
            RaisePropertyChanged ("InvalidString");
            RaisePropertyChanged ("IsInvalid");
        }

        public Visibility Visibility {
            get {
                if( ConfigItem == null )
                    return Visibility.Collapsed;

                if( ConfigItem.visible == false )
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The two placeholders tell a missing item apart from an item whose displayname was never
        /// set.
        /// </summary>
        public string DisplayName {
            get {
                if( ConfigItem == null )
                    return "<null item>";

                if( ConfigItem.displayname == null)
                    return "<not set>";

                return ConfigItem.displayname;
            }
        }

        public string Help {
            get {
                if( ConfigItem == null )
                    return "<null item>";

                if( ConfigItem.help == null)
                    return "<not set>";

                return ConfigItem.help;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that subclasses can announce their own Value property.
        /// </summary>
        public void RaisePropertyChanged (string propertyName) 
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsInvalid {
            get {
                if (ConfigItem == null) {
                    return false;
                }
                if (ConfigItem.invalid == null) {
                    return false;
                }
                return true;
            }
        }

        public string InvalidString {
            get {
                if (ConfigItem == null) {
                    return "";
                }
                if (ConfigItem.invalid == null) {
                    return "";
                }
                return ConfigItem.invalid;
            }
        }
    }

    public class ConfigCheckBox : ConfigControl
    {
        private bool _val;

        public bool Value {
            get { return _val;}
            set
            {
                // Skipping equal values keeps a binding write-back from calling Lua again. Because
                // _val starts as false, setting false on a new box does nothing.
                if( _val == value)
                    return;

                _val = value;
                RaisePropertyChanged ("Value");
                if( ConfigItem != null )
                    ConfigItem.ChangedValue(_val);
            }
        }
    }

    // when configured with an IP address
    public class ConfigIPBox : ConfigControl
    {
        /// <summary>
        /// The text shown before any value is set. It is not sent to the item until the value
        /// changes.
        /// </summary>
        private string _val = "0.0.0.0";

        public string Value {
            get { return _val;}
            set
            {
                if( _val == value)
                    return;

                _val = value;
                RaisePropertyChanged ("Value");
                if( ConfigItem != null )
                    ConfigItem.ChangedValue(_val);
            }
        }
    }

    // when configured with a 32bit integer
    public class ConfigIntBox : ConfigControl
    {
        private int _val;
        private int? _minval;
        private int? _maxval;

        /// <summary>
        /// Takes object so bindings can pass text directly. Null or blank text becomes Minimum, or
        /// 0 when Minimum is unset. Doubles truncate toward zero: 3.9 gives 3, -3.9 gives -3. Any
        /// type other than int, long, double or string fails the string cast.
        /// </summary>
        public object Value {
            get { return _val;}
            set {
                int newInt;

                if (value == null)  {
                    newInt = Minimum.GetValueOrDefault();
                }
                else if (value is int) {
                    newInt = (int)value;
                }
                else if (value is long) {
                    newInt = (int)((long) value);
                }
                else if (value is double) {
                    newInt = (int)((double) value);
                }
                else {
                    // Trims the text before int.TryParse, so " 42 " becomes 42. A failed parse
                    // throws before _val changes, so the old value stays.
                    string s = ((string) value).Trim();
                    if( s == "") {
                        newInt = Minimum.GetValueOrDefault();
                    }
                    else if( int.TryParse(s, out newInt) == false ) {
                        throw new Exception ("could not parse '" + s[0] + "' as an integer " + (int) s[0]);
                    }
                }

                // Compares after conversion, so "5" or 5.7 arriving when the value is already 5
                // raises nothing and does not call Lua.
                if (_val == newInt)
                    return;

                _val = newInt;
                RaisePropertyChanged ("Value");
                if( ConfigItem != null )
                    ConfigItem.ChangedValue(_val);
                }
        }

        public int? Minimum { 
            get{ return _minval; } 
            set { _minval = value; } 
        }

        public int? Maximum { 
            get{ return _maxval; } 
            set { _maxval = value; } 
        }
    }
}
