/*
 * Keeps the list of devices found through IPNP discovery broadcasts and raises events as they
 * appear and disappear. Init subscribes to IO.IncomingBroadcast. Each broadcast either refreshes a
 * known device (same serial, source id and device type) or creates a Dev subclass chosen by device
 * type, fills it from the query-response fields and adds it. Removal starts from each Dev's own
 * timer, which calls OnDeviceRemoved once pings stop. One lock guards the list; lookups read under
 * it, and enumeration works on a copy taken under it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Collections;

using Eldelin.IPNP;


namespace Eldelin
{
public class DeviceTracker : IEnumerable<Dev>
{
    /// <summary>
    /// Holder with an explicit static constructor, so the tracker is built on first access to
    /// Instance and not earlier.
    /// </summary>
    private class Singleton
    {
        static Singleton() {}
        internal static readonly DeviceTracker i = new DeviceTracker();
    }

    public static DeviceTracker Instance { get { return Singleton.i; } }
    
    public delegate void DeviceHandler(DeviceTracker dt, Dev d);


    public event DeviceHandler DeviceRemoved;
    public event DeviceHandler DeviceAdded;
    public event DeviceHandler DeviceFound;

    bool _inited = false;

    /// <summary>
    /// A second call returns early, so the broadcast handler is attached only once.
    /// </summary>
    public void Init()
    {
        if (_inited)
            return;
        IO.IncomingBroadcast += ev_IPNPBroadcast;
        _inited = true;
    }

    /// <summary>
    /// When false and Debug.OnlyConnectToLocalDevices is set, broadcasts from any serial other than
    /// Debug.Serial are ignored.
    /// </summary>
    public bool IsPromiscuous { set; get; }

    private List<Dev> _devs = new List<Dev>();
    private Object _lock = new Object();

    /// <summary>
    /// Handles one discovery broadcast, which needs both a discovery item and a query-response
    /// item; a broadcast missing either is dropped. Any exception, such as non-numeric version
    /// text, is written to the console and the broadcast is lost. If it happens before the add, the
    /// device is not added.
    /// </summary>
    void ev_IPNPBroadcast(IPAddress src_addr, Serial src_serial, Device src_devid, Items items)
    {
        try
        {
        Dev d = null;
        string s;
        Device dt;


        if (!IsPromiscuous && Debug.OnlyConnectToLocalDevices && src_serial != Debug.Serial)
            return;

        DiscoveryItem di = items.GetDiscoveryItem();
        
        if (di == null)
            return;

        QueryResponseItem qri = items.GetQueryResponseItem();

        if (qri == null)
            return;

        // The lock covers both the search for a known device and the add, so two broadcasts from
        // the same new device cannot both add it.
        lock (_lock)
        {
            dt = di.DeviceType;
            
            foreach (Dev dex in _devs)
            {
                // A box that hosts several devices yields several entries, one per serial, id and
                // type. For a known device only IP, Version, the Ping time and the Store disk mode
                // are refreshed, and Version here comes from the discovery item, not from
                // update_version.
                if (dex.Serial == src_serial && dex.ID == src_devid && dex.DeviceType == dt)
                {
                    // nas_mode values other than primary or backup leave DiskType and BackupSerial
                    // as they were.
                    if (dt == Devices.Store)
                    {
                        switch (qri.GetResponse("nas_mode"))
                        {
                            case "primary":
                                ((DevStore)dex).DiskType = DiskType.Primary;
                                break;
                            case "backup":
                                ((DevStore)dex).DiskType = DiskType.Backup;
                                ((DevStore)dex).BackupSerial = new Serial(qri.GetResponse("backup_serial"));
                                break;
                        }
                    }
                    dex.IP = src_addr;
                    dex.Version = Convert.ToInt32(di.Version.ToString());
                    dex.Ping();

                    // Returning here skips OnDeviceAdded, so DeviceAdded fires only for new
                    // entries.
                    return;
                }
            }

            // Picks the subclass and label from the device type. Bootloader types share their
            // model's label, and any unlisted type gets a plain Dev labelled with dt.ToString().
            // Broker, AudioEndpoint, Audio and ControlClient switch Username to administrator.
            if (dt == Devices.Broker)
            {
                d = new DevBroker(this);
                s = "Broker";
                d.Username = "administrator";
            }
            else if (dt == Devices.AudioEndpoint)
            {
                d = new DevRenderer(this);
                s = "AudioEndpoint";
                d.Username = "administrator";
            }
            else if (dt == Devices.AudioDevice)
            {
                d = new DevAudio(this);
                s = "Audio";
                d.Username = "administrator";
            }
            else if (dt == Devices.EnsembleAudioDevice)
            {
                d = new DevEnsembleAudio(this);
                s = "EnsembleAudio";
            }
            else if (dt == Devices.ControlClient)
            {
                d = new DevControlClient(this);
                s = "Control Client";
                d.Username = "administrator";
            }
            else if (dt == Devices.Worker)
            {
                d = new DevWorker(this);
                s = "Worker";
            }
            else if (dt == Devices.Control)
            {
                d = new DevControl(this);
                s = "Control Series";
            }
            else if (dt == Devices.Source)
            {
                // primary_source must be exactly "1"; a missing field or any other value makes the
                // device Secondary.
                d = new DevSource(this);
                s = "Source Series";
                ((DevSource)d).IsPrimary = qri.GetResponse("primary_source") == "1";
            }
            else if (dt == Devices.EnsembleStore)
            {
                d = new DevEnsemble(this);
                s = "Ensemble";
            }
            else if (dt == Devices.Store)
            {
                d = new DevStore(this);
                s = "Store";
                switch (qri.GetResponse("nas_mode"))
                {
                    case "primary":
                        ((DevStore)d).DiskType = DiskType.Primary;
                        break;
                    case "backup":
                        ((DevStore)d).DiskType = DiskType.Backup;
                        ((DevStore)d).BackupSerial = new Serial(qri.GetResponse("backup_serial"));
                        break;
                    default:
                        break;
                }
            }
            else if (dt == Devices.ID40)
            {
                d = new DevID40(this);
                s = "ID40";
            }
            else if (dt == Devices.ID40Bootloader)
            {
                d = new DevID40Bootloader(this);
                s = "ID40";
            }
            else if (dt == Devices.ID41)
            {
                d = new DevID41(this);
                s = "ID41";
            }
            else if (dt == Devices.ID41Bootloader)
            {
                d = new DevID41Bootloader(this);
                s = "ID41";
            }
            else if (dt == Devices.MS200)
            {
                d = new DevMS200(this);
                s = "MS200";
            }
            else if (dt == Devices.MS200Bootloader)
            {
                d = new DevMS200Bootloader(this);
                s = "MS200";
             }
            else if (dt == Devices.M218)
             {
                d = new DevM218(this);
                s = "M218";
            }
            else if (dt == Devices.M218Bootloader)
            {
                d = new DevM218Bootloader(this);
                s = "M218";
            }
            else if (dt == Devices.M251)
            {
                d = new DevM251(this);
                s = "M251";
            }
            else if (dt == Devices.M251Bootloader)
            {
                d = new DevM251Bootloader(this);
                s = "M251";
            }
            else if (dt == Devices.Solo)
            {
                d = new DevSolo(this);
                s = "Solo";
            }
            else if (dt == Devices.SoloBootloader)
            {
                d = new DevSoloBootloader(this);
                s = "Solo";
            }
            else if (dt == Devices.ControlPCGoer)
            {
                d = new Dev(this);
                s = "ControlPC Goer";
            }
            else if (dt == Devices.ControlMacGoer)
            {
                d = new Dev(this);
                s = "ControlMac Goer";
            }
            else
            {
                d = new Dev(this);
                s = dt.ToString();
            }



            // Version is first taken from the discovery item and may be replaced below by
            // update_version.
            d.Serial = src_serial;
            d.IP = src_addr;
            d.ID = src_devid;
            d.DeviceType = dt;
            d.DeviceTypeString = s;
            d.Version = Convert.ToInt32(di.Version.ToString());

            // The descriptive name overrides the subclass text. If the field is absent, null is
            // stored and Information falls back to _Information.
            d.Information = qri.GetResponse("descriptive_name");

            {
                string r;

                r = qri.GetResponse("display_version");
                if (r != null)
                    d.DisplayVersion = r;

                // If update_version is present but not numeric, TryParse sets ver to 0, so Version
                // becomes 0, not -1.
                r = qri.GetResponse("update_version");
                if (r != null)
                {
                    int ver = -1;
                    int.TryParse(r, out ver);

                    d.Version = ver;
                }

                // A missing or non-numeric system_version gives 0, which makes DisplayVersion use
                // the "1." form.
                r = qri.GetResponse("system_version");
                if (r != null)
                {
                    int sv = 0;
                    int.TryParse(r, out sv);
                    d.SystemVersion = sv;
                }
                else
                {
                    d.SystemVersion = 0;
                }

                r = qri.GetResponse("zone_name");
                if (r != null)
                    d.ZoneName = r;

                // Trimmed because IsOldGoer below compares Model exactly.
                r = qri.GetResponse("model");
                if (r != null)
                {
                    d.Model = r.Trim();
                }
                else 
                {
                    d.Model = "Unreported Model Name";
                }

                // Convert.ToUInt16 throws on text such as "abc" or "70000", the catch absorbs it,
                // and the device is not added.
                r = qri.GetResponse("tcp_port");
                if (r != null)
                    d.Port = Convert.ToUInt16(r);

                // A device without configuration_type gets GenericGoer if IsOldGoer matches and
                // null otherwise. This must come after Model and Version are set, because
                // IsOldGoer reads both.
                r = qri.GetResponse("configuration_type");
                if (r == null)
                {
                    if (Dev.IsOldGoer(d))
                    {
                        d.ConfigurationType = ConfigurationType.GenericGoer;    
                    }
                    else
                    {
                        d.ConfigurationType = null;
                    }
                }
                else
                {
                    d.ConfigurationType = UID.DecodeGUID(r);
                }
            }


            
            _devs.Add(d);
        }

        // Raised after the lock is released, so handlers run without holding it.
        OnDeviceAdded(d);
        }
        catch (Exception exc)
        {
            Console.WriteLine(exc.ToString());
        }
    }

    void OnDeviceFound(Dev dev)
    {
        if (DeviceFound != null)
            DeviceFound(this, dev);
    }
    void OnDeviceAdded(Dev dev)
    {
        if (DeviceAdded != null)
            DeviceAdded(this, dev);
    }

    /// <summary>
    /// Called from a Dev's timer. Subscribers are notified before the device leaves the list, so
    /// during DeviceRemoved the indexers and enumeration still include it.
    /// </summary>
    internal void OnDeviceRemoved(Dev dev)
    {
        if (DeviceRemoved != null)
            DeviceRemoved(this, dev);

        lock (_lock)
        {
            _devs.Remove(dev);
        }
    }
    
    /// <summary>
    /// Empties the list without raising DeviceRemoved. Each Dev's timer keeps running and later
    /// raises DeviceRemoved for that device.
    /// </summary>
    public void ClearDevices()
    {
        _devs.Clear();
    }

    /// <summary>
    /// Returns the first device with that serial in insertion order, or null when there is none. A
    /// box with several devices has several matches.
    /// </summary>
    public Dev this[Serial serial]
    {
        get
        {
            lock (_lock)
            {
                foreach (Dev dev in _devs)
                {
                    if (dev.Serial == serial)
                        return dev;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Returns the first device whose source id matches, or null.
    /// </summary>
    public Dev this[Device id]
    {
        get
        {
            lock (_lock)
            {
                foreach (Dev dev in _devs)
                {
                    if (dev.ID == id)
                        return dev;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Iterates a copy taken under the lock, so adds and removals during the loop do not affect it.
    /// </summary>
    IEnumerator<Dev> IEnumerable<Dev>.GetEnumerator()
    {
        lock (_lock)
        {
            return (new List<Dev>(_devs)).GetEnumerator();
        }
    }

    public IEnumerator GetEnumerator()
    {
        lock (_lock)
        {
            return (new List<Dev>(_devs)).GetEnumerator();
        }
    }
}
}
