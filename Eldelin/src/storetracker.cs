/*
 * Tracks storage devices announced by network broadcasts, keyed by serial, in either an online or
 * an offline dictionary guarded by one lock. Init subscribes the broadcast handler once. Each
 * broadcast is filtered and parsed, and then it pings or reconnects a known store or creates a new
 * one in the offline set. The store's callbacks move it between the two sets and raise store and
 * disk events outside the lock; the plain disk events cover primary disks only. Indexers, status
 * checks and the disk collections read these sets under the same lock.
 */
using System;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eldelin.IPNP; 

namespace Eldelin { 
public class StoreTracker { 

    /// <summary>
    /// The nested class's static field is built on first access, giving one shared tracker.
    /// </summary>
    public static StoreTracker Instance { get { return Singleton.i; }} 
    
    private bool _localstoresonly;
    private bool _inited;
    
        /// <summary>
        /// Defaults to accepting stores from any serial, not only the local one.
        /// </summary>
        public void Init() {
            Init(false,true);
        }
        
	/// <summary>
	/// The guard makes repeat calls do nothing, so the broadcast handler is never subscribed twice;
	/// later calls cannot change the local-only setting either.
	/// </summary>
	public void Init(bool localstoresonly, bool allstores) { if(_inited) return;
        IO.IncomingBroadcast += ev_IPNPBroadcast;
        _inited = true;
		_localstoresonly = localstoresonly; }
    
	/// <summary>
	/// Runs once per broadcast and returns early, ignoring the message, when the device is not a
	/// store, the serial filters reject it, or it sends no query response.
	/// </summary>
	private void ev_IPNPBroadcast(IPAddress src_addr, Serial src_serial, 
                                  Device src_devid, Items items) {
        
        String model, share;

        UInt16 tcp_port = 0;
        int staging_system_version=0;
        int live_system_version=0;
        int system_version=0;
        Nullable<int> storage_found;  bool storage_notfound = false;
        String str;
        
        DiscoveryItem discovery_item = items.GetDiscoveryItem();
        if (discovery_item == null) return;
        if (!(discovery_item.DeviceType == Devices.Store)) return;
        
        // These serial filters are skipped only when running with a development serial and the
        // prodstore property exists.
        if (!(Debug.IsDevSerialNumber && new EldelinProperty("", "prodstore").Exists))
        {
        	// A real-serial host accepts only 12-character serials and a development host rejects
        	// them; local-only mode accepts just the host's own serial.
        	if (Debug.IsRealSerialNumber && src_serial.ToString().Length != 12) return;
				if (Debug.IsDevSerialNumber && src_serial.ToString().Length == 12) return;
        	if (_localstoresonly && (src_serial != Debug.Serial)) return;
				if (Debug.OnlyConnectToLocalDevices && (src_serial != Debug.Serial)) return;
        }
        
        QueryResponseItem query_resp_item = items.GetQueryResponseItem();
        if (query_resp_item == null) return;
        
        model = query_resp_item.GetResponse("model");
        share = query_resp_item.GetResponse("share");
        // A missing tcp_port yields 0, since Convert.ToUInt16 maps a null string to zero.
        tcp_port = Convert.ToUInt16(query_resp_item.GetResponse("tcp_port"));
        
        str = query_resp_item.GetResponse("staging_system_version");
        if (str != null) staging_system_version = Int32.Parse(str);
        str = query_resp_item.GetResponse("live_system_version");
        if (str != null) live_system_version = Int32.Parse(str);
        str = query_resp_item.GetResponse("system_version");
        if (str != null) system_version = Int32.Parse(str);
        str = query_resp_item.GetResponse("storage");
        // A missing storage key sets storage_notfound and leaves storage_found null; unparsable
        // text becomes 0 because TryParse outputs 0 on failure, so "abc" gives 0.
        if (str == null) { storage_notfound = true; storage_found = null; }
        else { Int32 tmp; Int32.TryParse(str, out tmp); storage_found = tmp; }
        
        // For these two models a storage count of 0 drops the broadcast; continuing the example,
        // "abc" from a StoreQNAP is ignored, while a missing key is not.
        if (String.Compare(model, "StoreQNAP", true) == 0 || String.Compare(model, "MC600", true) == 0)
        {
        	if (storage_found != null && storage_found.Value == 0)
        	{
        		return;
        	}
        }

        UInt16 web_port = 0; 
        Serial backup_serial = Serial.Any;
        DiskType disktype = DiskType.Primary;
        
        // An absent or malformed web_port leaves 0 instead of aborting the handler.
        try { web_port = Convert.ToUInt16(query_resp_item.GetResponse("web_port")); } catch {}

        str = query_resp_item.GetResponse("backup_serial");
        if (str != null) backup_serial = new Serial(str);
                
        Store store;
        
        string nas_mode = query_resp_item.GetResponse("nas_mode"); 
        // Any nas_mode other than these two, including none, keeps the Primary default.
        switch (nas_mode) {
        	case "primary":
        		disktype = DiskType.Primary;
        		break;
        	case "backup":
        		disktype = DiskType.Backup;
        		break;
        	}
        
        store = null;
        // The online set is checked first; a serial sits in only one set, because the callbacks
        // move stores between them.
        lock (_locker) {
         if(__online_stores.ContainsKey(src_serial)) store = __online_stores[src_serial];
         else if(__offline_stores.ContainsKey(src_serial)) { store = __offline_stores[src_serial]; }
        }
 
        if (store != null) {
        	// For a live store only the first disk with the reported share is checked: changed
        	// versions are stored and NewUpdateVersionsFound fires, and the loop ends after that
        	// disk either way before the store is pinged.
        	if(store.IsConnected || store.IsConnecting)  {
				foreach(Disk d in store._disks) {
				 if(d.Share != share) continue;
				 if(d.StagingSystemVersion != staging_system_version || 
				    d.LiveSystemVersion != live_system_version) {
				 	d.StagingSystemVersion = staging_system_version; 
				 	d.LiveSystemVersion = live_system_version; 
				 	if(NewUpdateVersionsFound == null) break; 
				 	else NewUpdateVersionsFound.Invoke(d); 
				}
				break; }
			
        		store.Ping();
        		return;
        	}
            // Enabled is true only when the broadcast carried no storage key.
            store.Enabled = storage_notfound;
            // A known but disconnected store reuses its object and gets the tracker's callbacks
            // again, so it returns to the online set through ev_FoundStore.
            store.Reconnect(src_devid, src_addr, tcp_port, web_port, share, 
                            model, storage_found, disktype, backup_serial, src_serial,
                                            ev_FoundStore, ev_LostStore, ev_FailedFind,
                                            staging_system_version, live_system_version, system_version);
            return;
        }
        
        // New stores start in the offline set and move online only when the store later calls
        // ev_FoundStore.
        store = new Store(src_devid, src_addr, tcp_port, web_port, share, model, storage_found, disktype, 
                          backup_serial, src_serial, ev_FoundStore, ev_LostStore, ev_FailedFind,
                          staging_system_version, live_system_version, system_version);
                          
        store.Enabled = storage_notfound;
         lock (_locker) {
            __offline_stores[store.Serial] = store;
        }
    }

    public delegate void StoreHandler(Store store); 
    public event StoreHandler FoundStore;  public event StoreHandler LostStore;

    public delegate void DiskHandler(Disk disk); 
    public delegate void LostDiskHandler(Disk disk, bool deleted);
    /// <summary>
    /// FoundDisk and LostDisk fire only for primary disks; the All variants fire for every disk
    /// when its store arrives or is lost.
    /// </summary>
    public event DiskHandler FoundDisk;  public event LostDiskHandler LostDisk;    
    public event DiskHandler FoundDiskAll;  public event LostDiskHandler LostDiskAll;
    public event DiskHandler NewUpdateVersionsFound;

    /// <summary>
    /// Removes a store that could not be found from the offline set, so the next broadcast from
    /// that serial creates a fresh Store.
    /// </summary>
    private void ev_FailedFind(Store s) {
        lock (_locker) {
            if(__offline_stores.ContainsKey(s.Serial)) 
            	__offline_stores.Remove(s.Serial);
        }
    }
    
    /// <summary>
    /// Moves the store to the online set under the lock, then raises FoundStore and the per-disk
    /// events outside it, so handlers never run while the lock is held.
    /// </summary>
    private void ev_FoundStore(Store s) {
        Debug.WriteTrace(string.Format("Found Store {0}", s.IPAddress));
        lock (_locker) {
         if(__offline_stores.ContainsKey(s.Serial)) __offline_stores.Remove(s.Serial);
            __online_stores[s.Serial] = s; }
        if(FoundStore != null) FoundStore(s);
        foreach(Disk d in s._disks) ev_FoundDisk(s, d);
    }
    /// <summary>
    /// Mirrors ev_FoundStore, but the store is kept in the offline set rather than forgotten, so a
    /// later broadcast can reconnect the same object.
    /// </summary>
    private void ev_LostStore(Store s) {
        Debug.WriteTrace(string.Format("Lost Store {0}", s.IPAddress));
        lock (_locker) { __online_stores.Remove(s.Serial);
         __offline_stores[s.Serial] = s; }
        if(LostStore != null) LostStore(s);
        foreach(Disk d in s._disks) ev_LostDisk(s, d);
    }


    /// <summary>
    /// Subscribes to type changes of each store disk, so a disk switching to or from primary can
    /// raise FoundDisk or LostDisk later.
    /// </summary>
    private void ev_FoundDisk(Store s, Disk d) {
        if(d is StoreDisk) {  
            Debug.WriteTrace(string.Format("Found Disk {0}/Disk{1}", s.IPAddress, ((StoreDisk)d).DiskNumber));
            ((StoreDisk)d).DiskTypeChanged += new StoreDisk.DiskTypeChangedHandler(ev_disktypechanged);
        } else Debug.WriteTrace(string.Format("Found FixedDisk {0}", s.IPAddress));
        if(FoundDisk != null && d.DiskType == DiskType.Primary) FoundDisk(d);
        if(FoundDiskAll != null) FoundDiskAll(d);
    }
    private void ev_LostDisk(Store s, Disk d) {
        if(d is StoreDisk) {
            Debug.WriteTrace(string.Format("Lost Disk {0}/Disk{1}", s.IPAddress, ((StoreDisk)d).DiskNumber));
            ((StoreDisk)d).DiskTypeChanged -= new StoreDisk.DiskTypeChangedHandler(ev_disktypechanged);
        } else Debug.WriteTrace(string.Format("Lost FixedDisk {0}", s.IPAddress));
        if(LostDisk != null && d.DiskType == DiskType.Primary) LostDisk(d, false);
        if(LostDiskAll != null) LostDiskAll(d, false);
    }
    
    /// <summary>
    /// Primary to other raises LostDisk with true, and other to primary raises FoundDisk; a change
    /// between two non-primary types raises nothing, and the All events are never raised here.
    /// </summary>
    private void ev_disktypechanged(StoreDisk d, DiskType olddisktype, DiskType newdisktype) {
        if(olddisktype == DiskType.Primary) {
            if(newdisktype != DiskType.Primary && LostDisk != null) LostDisk(d, true); 
        } else if(newdisktype == DiskType.Primary && FoundDisk != null) FoundDisk(d);
    }
    
    /// <summary>
    /// All reads and writes of both dictionaries go through _locker, including those from the disk
    /// collection classes.
    /// </summary>
    internal Dictionary<Serial,Store> __online_stores = new Dictionary<Serial, Store>();
    internal Dictionary<Serial,Store> __offline_stores = new Dictionary<Serial, Store>();
    internal Object _locker = new Object();

/// <summary>
/// Looks up by serial, online set first, and returns null when neither set holds it.
/// </summary>
public Store this[Eldelin.IPNP.Serial idx] { get { lock (_locker) {
                                                    if(__online_stores.ContainsKey(idx)) return __online_stores[idx];
                                                    if(__offline_stores.ContainsKey(idx)) return __offline_stores[idx];
                                                    return null;
                                                    }}}

/// <summary>
/// Scans both sets linearly by device id, online first; null when absent.
/// </summary>
public Store this[Eldelin.IPNP.Device idx] 
{
    get { lock(_locker) { 
            foreach(Store s in __online_stores.Values) if(s.Id == idx) return s;
            foreach(Store s in __offline_stores.Values) if(s.Id == idx) return s;
            return null;
        }}
}

/// <summary>
/// Each access builds a new lightweight view, and disks are read only when it is iterated.
/// </summary>
public PrimaryDisks PrimaryDisks { get { return new PrimaryDisks(this); }}
public BackupDisks BackupDisks { get { return new BackupDisks(this); }}
public AllDisks AllDisks { get { return new AllDisks(this); }}

/// <summary>
/// True only if some online store has a primary disk with this location id.
/// </summary>
public Boolean IsLocationOnline(Guid guid) { lock(_locker) { 
    foreach(Store s in __online_stores.Values) foreach(Disk d in s._disks) 
      if(d.DiskType == DiskType.Primary) if(d.LocationId == guid) return true;
    return false;                            
}}

/// <summary>
/// Compares each online store's id converted to a Guid; offline stores never count.
/// </summary>
public Boolean IsStoreOnline(Guid guid) { lock(_locker) { 
    foreach(Store s in __online_stores.Values) 
      if(s.Id.ToGuid() == guid) return true;
    return false;                            
}}


private class Singleton { internal static readonly StoreTracker i = new StoreTracker(); } }

/// <summary>
/// Enumerates the disks of every store, online ones first, then offline.
/// </summary>
public class AllDisks : IEnumerable<Disk> { 
    
    private StoreTracker _st;
    internal AllDisks(StoreTracker st) { _st = st; }

    IEnumerator IEnumerable.GetEnumerator() {
    
     // Because this is an iterator, the lock is taken on the first MoveNext and covers only
     // copying the store list; the disks are then read without the lock.
     Store[] stores; lock (_st._locker) { 
        // Sizing the array and both copies happen under one lock, so the counts match the values
        // copied.
        stores = new Store[_st.__online_stores.Count + _st.__offline_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
        _st.__offline_stores.Values.CopyTo(stores, _st.__online_stores.Count);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) yield return d;
    }
    
    IEnumerator<Disk> IEnumerable<Disk>.GetEnumerator() {
    
     Store[] stores; lock (_st._locker) { 
        stores = new Store[_st.__online_stores.Count + _st.__offline_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
        _st.__offline_stores.Values.CopyTo(stores, _st.__online_stores.Count);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) yield return d;
    }
}

/// <summary>
/// Only online stores are included, so the disks of offline stores are skipped even when they are
/// primary.
/// </summary>
public class PrimaryDisks : IEnumerable<Disk> { 
    
    private StoreTracker _st;
    internal PrimaryDisks(StoreTracker st) { _st = st; }

    IEnumerator IEnumerable.GetEnumerator() {
    
     Store[] stores; lock (_st._locker) { 
        stores = new Store[_st.__online_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) if(d.DiskType == DiskType.Primary) yield return d;
    }
    
    IEnumerator<Disk> IEnumerable<Disk>.GetEnumerator() {
    
     Store[] stores; lock (_st._locker) { 
        stores = new Store[_st.__online_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) if(d.DiskType == DiskType.Primary) yield return d;
    }
}

/// <summary>
/// Uses the same snapshot pattern as PrimaryDisks, yielding the backup disks of online stores.
/// </summary>
public class BackupDisks : IEnumerable<Disk> { 
    
    private StoreTracker _st;
    internal BackupDisks(StoreTracker st) { _st = st; }

    IEnumerator IEnumerable.GetEnumerator() {
    
     Store[] stores; lock (_st._locker) { 
        stores = new Store[_st.__online_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) if(d.DiskType == DiskType.Backup) yield return d;
    }
    
    IEnumerator<Disk> IEnumerable<Disk>.GetEnumerator() {
    
     Store[] stores; lock (_st._locker) { 
        stores = new Store[_st.__online_stores.Count];
        _st.__online_stores.Values.CopyTo(stores, 0);
    }
    foreach(Store s in stores) foreach(Disk d in s._disks) if(d.DiskType == DiskType.Backup) yield return d;
    }
}

}
