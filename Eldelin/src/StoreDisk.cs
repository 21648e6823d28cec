/*
 * Represents one disk inside a store, as reported by the store's text protocol, together with the
 * backed disks listed against it. Store.ev_line creates each StoreDisk and feeds it name:value
 * pairs through SetProperty. SetProperty updates the fields and raises the public change
 * delegates, though the disk-level events stay silent while the disk is first built. The Command_
 * methods go the other way: each formats a request line for Store.WriteLine and turns the store's
 * reply into error text for the caller, empty on success. BackedDisk is a plain record that
 * SetProperty adds to, updates in and removes from _backeddisks.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// Works on _store, _share, _webport, _disktype and the space setters inherited from Disk.
    /// </summary>
    public class StoreDisk : Disk
    {
        // callbacks to app, for changed info about a StoreDisk (s4)
        public DiskTypeChangedHandler DiskTypeChanged;
        /// <summary>
        /// These disk-level delegates and DiskTypeChanged fire only for updates (init false). The
        /// BackedDisk delegates below fire whether or not init is set.
        /// </summary>
        public StoreDiskChangedHandler LabelChanged;
        public StoreDiskChangedHandler HasDataChanged;
        public StoreDiskChangedHandler BadHealthMessageChanged;
        public StoreDiskChangedHandler LastBackupChanged;
        public BackedDiskChangedHandler BackedDiskAdded;
        public BackedDiskRemovedHandler BackedDiskRemoved;
        public BackedDiskChangedHandler BackedDiskSyncChanged;
        public BackedDiskChangedHandler BackedDiskLabelChanged;
        public BackedDiskChangedHandler BackedDiskSizeChanged;

        private int _disknumber;
        /// <summary>
        /// Ids of this disk; each '1_ids' property replaces the whole list.
        /// </summary>
        private List<Guid>      _diskids = new List<Guid>();
        private string          _label;
        private bool            _hasdata;
        /// <summary>
        /// Null while the store reports health as GOOD; otherwise holds the store's health text.
        /// </summary>
        private string          _badhealthmsg;
        /// <summary>
        /// Both this and _lastbackuplabel are null when the store reports no last backup.
        /// </summary>
        private DateTime?       _lastbackuptime;
        private string          _lastbackuplabel;
        /// <summary>
        /// Backed disks listed on this disk; emptied whenever the disk type becomes anything other
        /// than Backup.
        /// </summary>
        private List<BackedDisk> _backeddisks = new List<BackedDisk>();

        /// <summary>
        /// Starts with an empty share; the real share, web port and type arrive later through
        /// SetProperty.
        /// </summary>
        internal StoreDisk(Store store, int disknumber)
        {
            _store = store;
            _disknumber = disknumber;
            _share = "";
            // ServicePointManager groups connections by scheme, host and port, so a placeholder
            // file name is enough to reach the service point for the URL GetFileUrl builds. Its
            // limit on concurrent connections is then raised to 50.
            ServicePoint webservicepoint = ServicePointManager.FindServicePoint(new Uri(GetFileUrl("xxx")));
            webservicepoint.ConnectionLimit = 50;
        }

        /// <summary>
        /// Applies one name:value pair from the store. init is true for '!1_newdisk' lines and
        /// false for '!1_updatedisk' lines. Names not listed here are ignored. Bad values throw
        /// from Convert, array indexing or the explicit throws, and Store.ev_line logs the
        /// exception.
        /// </summary>
        internal void SetProperty(bool init, string n, string v) // s5
        {
            switch (n)
            {
                case "1_webport":
                    // Convert.ToUInt16 throws for text that is not a whole number from 0 to 65535.
                    _webport = Convert.ToUInt16(v);
                    break;
                case "1_type":
                    DiskType olddisktype = _disktype;
                    // Only these eight words are accepted; any other word throws before _disktype
                    // changes.
                    switch (v)
                    {
                        case "missing":
                            _disktype = DiskType.Missing;
                            break;
                        case "unconfigured":
                            _disktype = DiskType.Unconfigured;
                            break;
                        case "primary":
                            _disktype = DiskType.Primary;
                            break;
                        case "backup":
                            _disktype = DiskType.Backup;
                            break;
                        case "formatting":
                            _disktype = DiskType.Formatting;
                            break;
                        case "restoring":
                            _disktype = DiskType.Restoring;
                            break;
                        case "transferring":
                            _disktype = DiskType.Transferring;
                            break;
                        case "loading":
                            _disktype = DiskType.Loading;
                            break;
                        default:
                            throw new Exception("invalid disk type of: " + v);
                    }
                    // A disk that is no longer a backup loses all its backed disks, and each
                    // removal is reported with that entry's first id. Example: entries with ids
                    // [A,B] and [C] raise BackedDiskRemoved with A, then with C.
                    if (_disktype != DiskType.Backup)
                    {
                        while (_backeddisks.Count > 0)
                        {
                            Guid removedid = _backeddisks[0].DiskIds[0];
                            _backeddisks.RemoveAt(0);
                            if (BackedDiskRemoved != null)
                                BackedDiskRemoved(this, removedid);
                        }
                    }
                    // Carries both the old and the new type, and fires even when the two are
                    // equal.
                    if (!init && DiskTypeChanged != null)
                        DiskTypeChanged(this, olddisktype, _disktype);
                    break;
                case "1_size":
                    SetTotalSpace(Convert.ToInt32(v));
                    break;
                case "1_free":
                    SetFreeSpace(Convert.ToInt32(v));
                    break;
                case "1_share":
                    _share = v;
                    break;
                case "1_backeddisk_add":    // s5
                    // Value format is ids;size;label. Splitting into at most three parts keeps any
                    // ';' inside the label. Example: "<id1>,<id2>;500;Photos" gives a BackedDisk
                    // with two ids, Size 500 and Label "Photos".
                    String[] pp2 = v.Split(new char[] { ';' }, 3);
                    String[] ppp2 = pp2[0].Split(new char[] { ',' });
                    BackedDisk bd2 = new BackedDisk();
                    foreach (String p in ppp2)
                        bd2.DiskIds.Add(UID.DecodeGUID(p));
                    bd2.Size = Convert.ToInt32(pp2[1]);
                    bd2.Label = pp2[2];
                    _backeddisks.Add(bd2);
                    if (BackedDiskAdded != null)
                        BackedDiskAdded(this, bd2);
                    break;
                case "1_backeddisk_remove":    // s5
                    // Entries whose id list contains the decoded GUID are removed, and each
                    // removal is reported with that same GUID.
                    int i3 = 0;
                    Guid g3 = UID.DecodeGUID(v);
                    while (i3 < _backeddisks.Count)
                    {
                        if (_backeddisks[i3].HasId(g3))
                        {
                            _backeddisks.RemoveAt(i3);
                            if (BackedDiskRemoved != null)
                                BackedDiskRemoved(this, g3);
                        }
                        ++i3;
                    }
                    break;
                case "1_backeddisk_syncstatus":
                    // Value format is id,state[,seconds]. "syncing" clears LastSyncTime. "idle"
                    // sets it from Utils.DateTimeFromSecondsAgo when seconds are given and clears
                    // it when the third field is empty. Only the first backed disk holding the id
                    // is updated, and an unknown id changes nothing.
                    String[] pp3 = v.Split(new char[] { ',' });
                    Guid g4 = UID.DecodeGUID(pp3[0]);
                    foreach (BackedDisk bd3 in _backeddisks)
                        if (bd3.HasId(g4))
                        {
                            if (pp3[1] == "syncing")
                            {
                                bd3.LastSyncTime = null;
                                if (BackedDiskSyncChanged != null)
                                    BackedDiskSyncChanged(this, bd3);
                            }
                            else if (pp3[1] == "idle")
                            {
                                if (pp3[2] != "")
                                {
                                    int a = Convert.ToInt32(pp3[2]);
                                    bd3.LastSyncTime = Utils.DateTimeFromSecondsAgo(a);
                                }
                                else
                                {
                                    bd3.LastSyncTime = null;
                                }
                                if (BackedDiskSyncChanged != null)
                                    BackedDiskSyncChanged(this, bd3);
                            }
                            else
                                throw new Exception("invalid 1_backeddisk_syncstatus: " + v);
                            break;
                        }
                    break;
                case "1_backeddisk_size":
                    // Value format is id;size; only the first backed disk holding that id is
                    // changed.
                    String[] pp4 = v.Split(new char[] { ';' }, 2);
                    Guid g5 = UID.DecodeGUID(pp4[0]);
                    foreach (BackedDisk bd in _backeddisks)
                        if (bd.HasId(g5))
                        {
                            bd.Size = Convert.ToInt32(pp4[1]);
                            if (BackedDiskSizeChanged != null)
                                BackedDiskSizeChanged(this, bd);
                            break;
                        }
                    break;
                case "1_backeddisk_label":
                    // Value format is id;label, where the label is everything after the first ';'.
                    String[] pp = v.Split(new char[] { ';' }, 2);
                    Guid g = UID.DecodeGUID(pp[0]);
                    foreach (BackedDisk bd in _backeddisks)
                        if (bd.HasId(g))
                        {
                            bd.Label = pp[1];
                            if (BackedDiskLabelChanged != null)
                                BackedDiskLabelChanged(this, bd);
                            break;
                        }
                    break;
                case "1_ids":
                    // Cleared before parsing, so ids from earlier values are dropped.
                    _diskids.Clear();
                    foreach (String id in v.Split(new char[] { ',' }))
                        _diskids.Add(UID.DecodeGUID(id));
                    break;
                case "1_hasdata":    // s4
                    // Only the exact text "1" counts as true.
                    _hasdata = v == "1";
                    if (!init && HasDataChanged != null)
                        HasDataChanged(this);
                    break;
                case "1_label":    // s4
                    _label = v;
                    if (!init && LabelChanged != null)
                        LabelChanged(this);
                    break;
                case "1_health":    // s4
                    // GOOD clears the message, and any other text is kept as the message itself.
                    // The event fires in both branches.
                    if (v == "GOOD")
                    {
                        _badhealthmsg = null;
                        if (!init && BadHealthMessageChanged != null)
                            BadHealthMessageChanged(this);
                    }
                    else
                    {
                        _badhealthmsg = v;
                        if (!init && BadHealthMessageChanged != null)
                            BadHealthMessageChanged(this);
                    }
                    break;
                case "1_lastbackup":    // s4
                    // Value format is seconds;label, or blank for no backup. Example:
                    // "3600;Nightly" passes 3600 to Utils.DateTimeFromSecondsAgo and stores the
                    // label "Nightly".
                    if (v.Trim() == "")
                    {
                        _lastbackuptime = null;
                        _lastbackuplabel = null;
                    }
                    else
                    {
                        String[] pp1 = v.Split(new char[] { ';' }, 2);
                        int i = Convert.ToInt32(pp1[0]);

                        _lastbackuptime = Utils.DateTimeFromSecondsAgo(i);
                        _lastbackuplabel = pp1[1];
                    }

                    if (!init && LastBackupChanged != null)
                        LastBackupChanged(this);

                    break;
            }
        }

        /// <summary>
        /// Returns IPNP.Serial.Any for every store disk rather than a specific backup serial.
        /// </summary>
        public override IPNP.Serial BackupSerial
        {
            get
            {
                return IPNP.Serial.Any;
            }
        }

        /// <summary>
        /// Reads free space over HTTP from the URL GetFileUrl gives for an empty path, then stores
        /// it through the base Disk setter.
        /// </summary>
        public override void UpdateFreeSpace()
        {
            Int32 FreeSpace;

            HttpFile.GetFreeSpace(GetFileUrl(""), out FreeSpace);
            SetFreeSpace(FreeSpace);
        }

        public int DiskNumber
        {
            get
            {
                return _disknumber;
            }
        }

        /// <summary>
        /// Returns the internal list itself, so a caller that changes it changes this disk's ids.
        /// Command_AddBackedDisk reads these ids.
        /// </summary>
        public IList<Guid> DiskIds
        {
            get
            {
                return _diskids;
            }
        }

        /// <summary>
        /// Recomputed on each read from the string "&lt;serial&gt;|&lt;disknumber&gt;" passed
        /// through Utils.StringMD5 and UID.DecodeGUID. It depends only on the store serial and the
        /// disk number, not on connection state.
        /// </summary>
        public override Guid LocationId
        {
            get
            {
                return UID.DecodeGUID(Utils.StringMD5(Store.Serial.ToString() + "|" + DiskNumber.ToString()));
            }
        }

        public string Label
        {
            get
            {
                return _label;
            }
        }
        public bool HasData
        {
            get
            {
                return _hasdata;
            }
        }
        public string BadHealthMessage
        {
            get
            {
                return _badhealthmsg;
            }
        }
        public string LastBackupLabel
        {
            get
            {
                return _lastbackuplabel;
            }
        }
        public DateTime? LastBackupTime
        {
            get
            {
                return _lastbackuptime;
            }
        }

        /// <summary>
        /// Exposes the live list. Enumerating it while SetProperty adds or removes entries makes
        /// List's enumerator throw.
        /// </summary>
        public IEnumerable<BackedDisk> BackedDisks
        {
            get
            {
                return _backeddisks;
            }
        }

        /// <summary>
        /// Sends 'change_label disk:N|newlabel:L'. A reply of "ok" reaches cb as an empty string,
        /// and any other reply is passed on unchanged as error text.
        /// </summary>
        public void Command_SetLabel(string newlabel, CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("change_label disk:{0}|newlabel:{1}",_disknumber,newlabel), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        /// <summary>
        /// Sends a bare 'restore' with no disk number, so the request does not name this disk.
        /// Replies are handled as in Command_SetLabel.
        /// </summary>
        public void Command_Restore(CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("restore"), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        // ########################
        // commands
        // ########################
        public void Command_FormatPrimary(string newlabel, CommandResultHandler cb)
        {
            // Same reply handling as Command_SetLabel; the label is inserted into the line as
            // given.
            _store.WriteLine(String.Format("format_primary disk:{0}|newlabel:{1}",_disknumber,newlabel), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        public void Command_FormatBackup(string newlabel, CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("format_backup disk:{0}|newlabel:{1}", _disknumber, newlabel), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        /// <summary>
        /// Carries only this disk's number. Replies are mapped as in the other commands.
        /// </summary>
        public void Command_StartTransfer(CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("prepare_transfer disk:{0}", _disknumber), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        public void Command_CancelTransfer(CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("cancel_transfer disk:{0}", _disknumber), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        public void Command_CompleteTransfer(CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("complete_transfer disk:{0}", _disknumber), (string r) =>
            {
                if (r == "ok")
                    r = "";
                cb(r);
            });
        }

        /// <summary>
        /// destip is the destination disk's Store.IPAddress written as text. cancelid is sent in
        /// UID.EncodeGUID form, so Command_CancelTransferFile can name this transfer later.
        /// </summary>
        public void Command_TransferFile(string srcpath, Disk destdisk, string destpath, Guid cancelid, CommandResultHandler cb)
        {
            _store.WriteLine(String.Format("transfer_file disk:{0}|cancelid:{1}|srcpath:{2}|destpath:{3}|destip:{4}", _disknumber, UID.EncodeGUID(cancelid), srcpath, destpath, destdisk.Store.IPAddress),
                (string r) =>
                {
                    if (r == "ok")
                        r = "";
                    cb(r);
                });
        }

        public void Command_CancelTransferFile(Guid cancelid, CommandResultHandler cb)
        {
            // Uses the same GUID encoding as Command_TransferFile, so the cancelid given there
            // identifies that transfer.
            _store.WriteLine(String.Format("cancel_transfer_file disk:{0}|cancelid:{1}", _disknumber, UID.EncodeGUID(cancelid)),
                (string r) =>
                {
                    if (r == "ok")
                        r = "";
                    cb(r);
                });
        }

        /// <summary>
        /// Builds 'add_backup disk:N|backupsize:S|backuplabel:L' followed by each of the other
        /// disk's ids as a '|'-separated encoded GUID with no key. Example: this disk numbered 1,
        /// and a disk with SizeMegabytes 500, label Photos and two ids, give 'add_backup
        /// disk:1|backupsize:500|backuplabel:Photos|&lt;id1&gt;|&lt;id2&gt;'.
        /// </summary>
        public void Command_AddBackedDisk(StoreDisk disk, CommandResultHandler cb)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.AppendFormat("add_backup disk:{0}|backupsize:{1}|backuplabel:{2}", _disknumber, disk.SizeMegabytes, disk.Label);
            foreach (Guid gd in disk.DiskIds)
                sb.AppendFormat("|{0}", UID.EncodeGUID(gd) );

            _store.WriteLine(
                sb.ToString(),
                (string r) => {
                    if (r == "ok")
                        r = "";
                    cb(r);
                });
        }

        // storedisk delegates
        public delegate void DiskTypeChangedHandler(StoreDisk d, DiskType olddisktype, DiskType newdisktype);
        public delegate void StoreDiskChangedHandler(StoreDisk d);
        public delegate void BackedDiskChangedHandler(StoreDisk d, BackedDisk bd);
        public delegate void BackedDiskRemovedHandler(StoreDisk d, Guid g);
        /// <summary>
        /// err is empty when the store replied "ok"; otherwise it holds the store's reply text.
        /// </summary>
        public delegate void CommandResultHandler(string err);
    }

    /// <summary>
    /// One entry in a StoreDisk's backed-disk list, filled from '1_backeddisk_' properties. It can
    /// carry several ids, and HasId matches any of them.
    /// </summary>
    public class BackedDisk
    {
        public string Label;
        public int Size;
        /// <summary>
        /// Null while syncing, or when idle without a reported time.
        /// </summary>
        public DateTime? LastSyncTime;
        public List<Guid> DiskIds = new List<Guid>();

        public bool HasId(Guid g)
        {
            return DiskIds.Contains(g);
        }
    }
}
