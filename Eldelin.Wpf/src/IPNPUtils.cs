/*
 * Exposes IPNP messaging to Lua code. Each method builds IPNP.Device and IPNP.Serial values from
 * strings, turns Lua tables into string arrays or item objects, and hands them to IPNP.Utils or an
 * IPNP.Transaction. Every reply delegate posts its work to the Dispatcher of the UI element given
 * at construction, so Lua tables are created and the Lua callback runs on that element's thread.
 * Reply tables are made by NewTable under the global name "____argtable" and read straight back,
 * so that global always points at the table created last.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using LuaInterface;

namespace Eldelin {
    public class IPNPUtils
    {
        private UIElement _c;
        private Lua       _lua;

        public IPNPUtils(UIElement ui, Lua lua)
        {
            _lua = lua;
            _c   = ui;
        }

        /// <summary>
        /// Flattens args into alternating key and value strings in the order the table enumerates
        /// them, so {mode=1} gives ["mode", "1"]. No reply callback is registered.
        /// </summary>
        public void send_command_no_ack(string mydeviceid, string serial, string device, string command, LuaTable args) {
            IPNP.Device src_devid = new IPNP.Device(mydeviceid);
            IPNP.Serial serial_   = new IPNP.Serial(serial);
            IPNP.Device devid_    = new IPNP.Device(device);

            List<string> cmdargs = new List<string>();

            foreach (object key in args.Keys) {
                cmdargs.Add (key.ToString());
                cmdargs.Add (args[key].ToString());
            }

            IPNP.Utils.SendCommandNoAck( src_devid, serial_, devid_, command, cmdargs.ToArray() );
        }

        public void send_command_ack(string mydeviceid, string serial, string device, string command, LuaTable args, LuaFunction cb) {

            IPNP.Device my_devid  = new IPNP.Device(mydeviceid);
            IPNP.Serial serial_   = new IPNP.Serial(serial);
            IPNP.Device devid_    = new IPNP.Device(device);

            List<string> cmdargs = new List<string>();

            foreach (object key in args.Keys) {
                cmdargs.Add (key.ToString());
                cmdargs.Add (args[key].ToString());
            }

            // The callback's third argument is nil when the reply has no command response item.
            // Otherwise it is a table of the response's key and value strings.
            IPNP.Utils.SendCommandAck
                (my_devid, serial_, devid_, command, cmdargs.ToArray(),
                 delegate (IPNP.Serial src_serial, IPNP.Device src_devid, IPNP.Items items)
                 {
                     IPNP.CommandResponseItem cri = items.GetCommandResponseItem();
                     if( cri == null ) {
                         _c.Dispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart) delegate() {
                                cb.Call( src_serial.ToString(), src_devid.ToString(), null );
                          }
                          );
                     }
                     else {
                         // The table is built and the Lua function is invoked through the
                         // dispatcher so both run on the thread that owns _c.
                         _c.Dispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart) delegate() {
                         _lua.NewTable("____argtable");
                         LuaTable table = (LuaTable) (_lua["____argtable"]);
                         foreach( KeyValuePair<string,string> pair in cri.Responses ) {
                             table[pair.Key] = pair.Value;
                         } 
                                cb.Call( src_serial.ToString(), src_devid.ToString(), table );
                          }
                          );
                     }
            });
        }

        public void send_query(string mydeviceid, string serial, string device, LuaTable vars, LuaFunction cb) {
            IPNP.Device my_devid  = new IPNP.Device(mydeviceid);
            IPNP.Serial serial_   = new IPNP.Serial(serial);
            IPNP.Device devid_    = new IPNP.Device(device);

            // Only the table's values are sent, as variable names, and the keys are ignored. Both
            // {"a","b"} and {x="a",y="b"} give ["a","b"] in enumeration order.
            List<string> qvars = new List<string>();
            foreach (object v in vars.Values) {
                qvars.Add (v.ToString());
            }

            IPNP.Utils.SendQuery
                (my_devid, serial_, devid_, qvars.ToArray(),
                 delegate (IPNP.Serial src_serial, IPNP.Device src_devid, IPNP.Items items)
                 {
                     // The reply has the same shape as in send_command_ack: nil without a query
                     // response item, otherwise a table mapping keys to values.
                     IPNP.QueryResponseItem qri = items.GetQueryResponseItem();
                     if( qri == null ) {
                         _c.Dispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart) delegate() {
                                cb.Call( src_serial.ToString(), src_devid.ToString(), null );
                         }
                         );
                     }
                     else {
	                     _c.Dispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart) delegate() {
                         _lua.NewTable("____argtable");
                         LuaTable table = (LuaTable) (_lua["____argtable"]);
                         foreach( KeyValuePair<string,string> pair in qri.Responses ) {
                             table[pair.Key] = pair.Value;
                         }
                                cb.Call( src_serial.ToString(), src_devid.ToString(), table );
	                     }
                         );
                     }
                 }
            );
        }

        public void send_transaction(string mydeviceid, string serial, string device, LuaTable ipnp_items, LuaFunction cb) {
            IPNP.Device my_devid  = new IPNP.Device(mydeviceid);
            IPNP.Serial serial_   = new IPNP.Serial(serial);
            IPNP.Device devid_    = new IPNP.Device(device);

            IPNP.Items items = new IPNP.Items();
            // Each value must be an IPNP.IItem. Any other value makes the foreach cast throw
            // InvalidCastException before the transaction is built.
            foreach (IPNP.IItem item in ipnp_items.Values)
                items.Add (item);

            var sender =
                new IPNP.Transaction
                (my_devid, serial_, devid_, items,
                 delegate (IPNP.Serial src_serial, IPNP.Device src_devid, IPNP.Items ritems)
                 {
                     // The result is a 1-based Lua array with one subtable per reply item, in
                     // reply order. Item types not matched below leave an empty subtable.
                     // The tables are built and the Lua function is invoked on the thread that owns _c.
                     _c.Dispatcher.BeginInvoke( DispatcherPriority.Normal, (ThreadStart) delegate() {
                     _lua.NewTable("____argtable");
                     LuaTable table = (LuaTable) (_lua["____argtable"]);
                     int idx = 0;
                     foreach (IPNP.IItem ritem in ritems) {
                         idx++;
                         // Reuses the same global name for each subtable, so the outer table stays
                         // reachable only through the local table, and each subtable through its
                         // numbered slot.
                         _lua.NewTable("____argtable");
                         LuaTable t2 = (LuaTable) (_lua["____argtable"]);
                         table[idx] = t2;

                         if (ritem is IPNP.CommandResponseItem) {
                             var rslt = (IPNP.CommandResponseItem) ritem;
                             foreach (KeyValuePair<string,string> pair in rslt.Responses)
                                 t2[pair.Key] = pair.Value;
                         }
                         else if( ritem is IPNP.QueryResponseItem) { 
                             var rslt = (IPNP.QueryResponseItem) ritem;
                             foreach (KeyValuePair<string,string> pair in rslt.Responses)
                                 t2[pair.Key] = pair.Value;
                         }
                         else if( ritem is IPNP.DiscoveryItem ) {
                             var ditem = (IPNP.DiscoveryItem) ritem;
                             t2["device_id"]   = ditem.DeviceID.ToString();
                             t2["device_type"] = ditem.DeviceType.ToString();
                             t2["version"]     = ditem.Version.ToString();
                         }
                     }
                            cb.Call( src_serial.ToString(), src_devid.ToString(), table );
                     }
                     );
                 }
                );

            // The reply delegate was registered in the constructor above, before Send is called.
            sender.Send ();
        }

        /// <summary>
        /// Turns each key and value into a string parameter, so {port=80} sets parameter "port" to
        /// "80".
        /// </summary>
        public IPNP.CommandItem new_command_item(string name, LuaTable args) {
            IPNP.CommandItem item = new IPNP.CommandItem(name);
            foreach (object key in args.Keys) {
                item.SetParam(key.ToString(), args[key].ToString());
            }
            return item;
        }

        /// <summary>
        /// As in send_query, only the values are used, as variable names, and the keys are ignored.
        /// </summary>
        public IPNP.QueryItem new_query_item(string name, LuaTable args) {
            List<String> qvars = new List<string>();
            foreach (object v in args.Values) {
                qvars.Add (v.ToString());
            }
            return new IPNP.QueryItem( qvars );
        }

        /// <summary>
        /// String forms of IPNP identifiers, so scripts can pass them back as the device arguments.
        /// application returns the same value as goer.
        /// </summary>
        public string goer
        {
            get { return IPNP.Devices.Goer.ToString();}
        }

        public string any
        {
            get { return IPNP.Device.Any.ToString();}
        }

        public string application
        {
            get { return IPNP.Devices.Goer.ToString();}
        }
    }
}
