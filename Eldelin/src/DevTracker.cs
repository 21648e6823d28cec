/*
 * Models each discovered network device as a Dev that holds its identity, address, versions and
 * configuration type, with small subclasses for each device kind. A Dev keeps itself alive through
 * a repeating two-second timer that checks the time of the last Ping. Once nine seconds pass
 * without a Ping, the Dev tells its DeviceTracker to drop it. IsOldGoer and IsMainDeviceForBox
 * classify a device from its model, version and configuration GUID, and CompareTo uses that result
 * to sort devices by serial with the main device of a box first. Subclasses change only the
 * Information text, through the _Information override.
 */
using System;
using System.Net;

using Eldelin.IPNP;

namespace Eldelin
{
public class Dev : IComparable<Dev>, IComparable
{
    public object Tag;

    /// <summary>
    /// Explicit override for IsMainDevice. While it is null, the getter recomputes the answer from
    /// IsMainDeviceForBox on every read.
    /// </summary>
    Nullable<bool> _ismaindev = null;

    /// <summary>
    /// True when a device's firmware is below a per-model version threshold. Model strings are
    /// compared exactly and case-sensitively, so a Model with stray spaces or a null Model matches
    /// none of the first four checks. Example: Model "Store" with Version 1045 returns true, and
    /// with 1046 returns false.
    /// </summary>
    public static bool IsOldGoer(Dev dev)
    {
        // its only possible to track down device with older firmware, for all other
        // all device can be simply checked with configuration type
        if (dev.Model == "Store" && dev.Version < 1046)
            return true;
        else if (dev.Model == "TwinStore" && dev.Version < 1126)
            return true;
        else if (dev.Model == "MD600" && dev.Version < 1126)
            return true;
        else if (dev.Model == "QuadStore" && dev.Version < 1126)
            return true;
        else if (dev.ID == Devices.EnsembleStore && dev.Version < 1050) 
            return true;
        else if (dev.ID == Devices.Source && dev.Version < 1063)
            return true;
        else if (dev.ID == Devices.Control && dev.Version < 1056)
            return true;
        return false;
    }

    /// <summary>
    /// A device is main for its box if it is an old-firmware device or its ConfigurationType equals
    /// one of the listed GUIDs. A null ConfigurationType equals none of them, so a newer device
    /// that reported no type returns false.
    /// </summary>
    public static bool IsMainDeviceForBox(Dev dev)
    {
        if (IsOldGoer(dev))
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ControlFifteenGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.TouchPC)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ThirdPartyNASGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ControlTenGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.EnsembleGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.GenericGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.SourceGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.StoreGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ID40)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.Solo)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.M251)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ControlPCGoer)
        {
            return true;
        }
        else if (dev.ConfigurationType == IPNP.ConfigurationType.ControlMacGoer)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the value assigned through the setter when there is one, otherwise falls back to
    /// IsMainDeviceForBox. Assigning null restores the computed behaviour.
    /// </summary>
    public bool IsMainDevice
    {
        get
        {
            Nullable<bool> ismain = this._ismaindev;

            if (ismain == null)
            {
                return IsMainDeviceForBox(this);
            }
            return (bool)ismain;
        }
        set
        {
            this._ismaindev = value;
        }
    }

    /// <summary>
    /// A non-Dev argument throws InvalidCastException at the cast.
    /// </summary>
    public int CompareTo(Object o)
    {
        return CompareTo((Dev)o);
    }

    /// <summary>
    /// Orders by Serial first, so the devices of one box sort together. Within a box the main
    /// device comes first, then devices without a ConfigurationType before those with one, then by
    /// GUID, DeviceType, Information and finally ID. This uses IsMainDeviceForBox, not
    /// IsMainDevice, so a value set on IsMainDevice does not change the ordering.
    /// </summary>
    public int CompareTo(Dev o)
    {
        if (this.Serial != o.Serial)
            return this.Serial.CompareTo(o.Serial);
        if (IsMainDeviceForBox(this) && !IsMainDeviceForBox(o))
            return -1;
        if (!IsMainDeviceForBox(this) && IsMainDeviceForBox(o))
            return 1;        
        if (ConfigurationType != o.ConfigurationType)
        {
            // The enclosing inequality already rules out both being null, so the last branch
            // always has two values.
            if (ConfigurationType == null && o.ConfigurationType != null)
                return -1;
            else if (ConfigurationType != null && o.ConfigurationType == null)
                return 1;
            else
                return ConfigurationType.Value.CompareTo(o.ConfigurationType.Value);
        }
        if (this.DeviceType != o.DeviceType)
            return this.DeviceType.CompareTo(o.DeviceType);
        if (this.Information != o.Information)
            return this.Information.CompareTo(o.Information);
        return this.ID.CompareTo(o.ID);
    }

    private Serial _serial;
    public Serial Serial { get { return _serial; } set { _serial = value; } }
    
    
    /// <summary>
    /// Device id of the broadcast source. It is kept apart from DeviceType, and DeviceTracker
    /// matches known entries on serial, ID and DeviceType together.
    /// </summary>
    public Device ID;
    /// <summary>
    /// Display label chosen by DeviceTracker from the device type; it starts empty.
    /// </summary>
    private string _devicetypestring = "";
    public string DeviceTypeString { get { return _devicetypestring; } set { _devicetypestring = value; } }
    public Device DeviceType;
    private IPAddress _ip;
    public IPAddress IP { get { return _ip; } set { _ip = value; } }
    
    private string _zonename;
    private string _model;
    private int _version;
    private int _sysversion;
    private string _displayversion;
    private string _info;

    /// <summary>
    /// Stays 0 unless the device reported a tcp_port.
    /// </summary>
    public ushort Port;
    /// <summary>
    /// Null when no configuration type was reported and the device is not an old-firmware device.
    /// </summary>
    public Nullable<Guid> ConfigurationType;


    public int Version { get { return this._version; } set { this._version = value; } }
    public int SystemVersion { get { return this._sysversion; } set { this._sysversion = value; } }
    public string DisplayVersion
    {
        // A string set explicitly wins. Otherwise the text is built from the numbers:
        // SystemVersion 0 with Version 1050 gives "1.1050", while SystemVersion 7 gives "2.7"
        // whatever Version is.
        get 
        {
            if (this._displayversion != null)
                return this._displayversion;
            else if (this.SystemVersion == 0) {
                return "1." + Version.ToString();
            }
            else
                return "2." + this.SystemVersion.ToString();
        }
        set
        {
            this._displayversion = value;
        }
    }
    public string Model { get { return this._model; } set { this._model = value; } }
    public string ZoneName { get { return _zonename; } set { _zonename = value; } }


    /// <summary>
    /// Login name for the device. DeviceTracker changes it to "administrator" for some device types
    /// and leaves "root" for the rest.
    /// </summary>
    public string Username = "root";

    /// <summary>
    /// A value assigned here replaces the subclass text entirely, and only a null value falls back
    /// to the trimmed _Information. Setting it does not raise InformationChanged.
    /// </summary>
    public string Information 
    { 
        get 
        {         
            if(_info != null)
                return _info;
            return _Information.Trim();
        } 
        set
        {
            this._info = value;
        }
    }

    /// <summary>
    /// Hook for subclass descriptions. The base returns an empty string, so a bootloader subclass
    /// produces " (bootloader)" and the Trim in Information removes the leading space.
    /// </summary>
    protected virtual string _Information
    {
        get
        {
            return "";
        }
    }

    public event EventHandler InformationChanged;
    /// <summary>
    /// Raises InformationChanged. In this code only DevSource calls it, when IsPrimary is set.
    /// </summary>
    protected void OnInformationChanged() 
    {
        if (InformationChanged != null)
            InformationChanged(this, EventArgs.Empty);
    }

    protected DeviceTracker _devtracker;
    SocketManager.TimerHandle _timer;
    /// <summary>
    /// Time of the latest Ping, or of construction; AddPinger reads it.
    /// </summary>
    DateTime _pingtime;

    /// <summary>
    /// Creating a Dev starts its liveness check at once, so the tracker passed in must be ready to
    /// receive OnDeviceRemoved.
    /// </summary>
    public Dev(DeviceTracker devtracker)
    {
        _devtracker = devtracker;
        _pingtime = DateTime.Now;
        AddPinger();
    }

    /// <summary>
    /// Re-arms itself every 2000 ms through SocketManager and measures the time since the last Ping
    /// on each tick. Example: a device built and pinged at 0 s is checked at roughly 0, 2, 4, 6 and
    /// 8 s, and each of these re-arms the timer. The check near 10 s sees at least 9000 ms, removes
    /// the device and schedules no further timer.
    /// </summary>
    void AddPinger()
    {
        double msec = (DateTime.Now - _pingtime).TotalMilliseconds;
        if (msec >= 9000)
        {
            _devtracker.OnDeviceRemoved(this);
        }
        else
        {
            _timer = SocketManager.Instance.AddTimer(2000, () => { AddPinger(); });
        }        
    }

    /// <summary>
    /// DeviceTracker calls this for each repeated broadcast from a known device, and the fresh time
    /// keeps AddPinger from removing it.
    /// </summary>
    public void Ping()
    {
        _pingtime = DateTime.Now;
    }

}

public class DevMS200 : Dev
{
    public DevMS200(DeviceTracker dt) : base(dt)
    {}
}

/// <summary>
/// Each bootloader variant appends " (bootloader)" to the description. This is the only thing that
/// sets it apart from the running firmware of the same model, which gets the same DeviceTypeString
/// in DeviceTracker.
/// </summary>
public class DevMS200Bootloader : Dev
{
    public DevMS200Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevM218 : Dev
{
    public DevM218(DeviceTracker dt) : base(dt)
    {}
}

public class DevM218Bootloader : Dev
{
    public DevM218Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevM251 : Dev
{
    public DevM251(DeviceTracker dt) : base(dt)
    {}
}

public class DevM251Bootloader : Dev
{
    public DevM251Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevM271 : Dev
{
    public DevM271(DeviceTracker dt) : base(dt)
    {}
}

public class DevM271Bootloader : Dev
{
    public DevM271Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevSolo : Dev
{
    public DevSolo(DeviceTracker dt) : base(dt) {}
}

public class DevSoloBootloader : Dev
{
    public DevSoloBootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevID40 : Dev
{
    public DevID40(DeviceTracker dt) : base(dt) { }
}

public class DevID40Bootloader : Dev
{
    public DevID40Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}
public class DevID41 : Dev
{
    public DevID41(DeviceTracker dt) : base(dt) {}
}

public class DevID41Bootloader : Dev
{
    public DevID41Bootloader(DeviceTracker dt)
        : base(dt)
    { }

    protected override string _Information
    {
        get
        {
            return base._Information + " (bootloader)";
        }
    }
}

public class DevWorker : Dev
{
    public DevWorker(DeviceTracker dt) : base(dt) {}
}

public class DevControl : Dev
{
    public DevControl(DeviceTracker dt) : base(dt) {}
}

public class DevSource : Dev
{
    /// <summary>
    /// Writing this field directly skips the InformationChanged event that the property raises.
    /// </summary>
    public bool _isprimary;
    /// <summary>
    /// The setter raises InformationChanged on every set, even if the value is unchanged, because
    /// the Primary/Secondary suffix in _Information depends on it.
    /// </summary>
    public bool IsPrimary
    {
        get
        {
            return this._isprimary;
        }
        set
        {
             this._isprimary = value;
             this.OnInformationChanged();
        }
    }
    public DevSource(DeviceTracker dt) : base(dt) { }
    protected override string _Information
    {
        get
        {
            return base._Information + " " + (IsPrimary ? "Primary" : "Secondary");
        }
    }
}

public class DevStore : Dev
{
    public DevStore(DeviceTracker dt) : base(dt) {}
    public Serial BackupSerial;
    public DiskType DiskType;
    /// <summary>
    /// Gives " Primary", or for a backup disk " Backup to " followed by BackupSerial. DeviceTracker
    /// sets BackupSerial only when nas_mode is backup.
    /// </summary>
    protected override string _Information
    {
        get
        {
            return base._Information + " " + DiskType.ToString() + (DiskType == DiskType.Backup ? " to " + this.BackupSerial.ToString() : "");
        }
    }
}


public class DevEnsemble : Dev
{
    public DevEnsemble(DeviceTracker dt) : base(dt) {}
}

public class DevRenderer : Dev
{
    public DevRenderer(DeviceTracker dt) : base(dt) { }

}
public class DevAudio : Dev
{
    public DevAudio(DeviceTracker dt) : base(dt) {}
}

public class DevEnsembleAudio : Dev
{
    public DevEnsembleAudio(DeviceTracker dt) : base(dt) { }

}

public class DevBroker : Dev
{
    public DevBroker(DeviceTracker dt) : base(dt) {}
}

public class DevControlClient : Dev
{
    public DevControlClient(DeviceTracker dt) : base(dt) {}
}

}
