/*
 * Keeps TCP control connections to zone devices on port 9014 and mirrors the set of connected
 * devices into a bindable list for the UI. Addresses reach Connect from three sources: discovered
 * devices through ConnectDevice, manual zones stored in the database through ManualConnect, and
 * addresses saved by Disconnect through ResumeConnection. ResumeConnections drives these three in
 * that order. Connected items live in the shared DeviceConnections.TCP_connectedList; Connect adds
 * to it and the ping-timeout handler removes from it, and each then refreshes ControlList on the
 * main thread. One cancellation source, renewed by ResumeConnections and cancelled by
 * CancelConncetion, governs pending delays and connect tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbedor.Models;
using Valbedor.ViewModels;
using MvvmHelpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using ControlTCP;
using ControlTCP.Models;

namespace Valbedor
{
    public class TCP_ConnectionManager : GlobalViewModel
    {
        public List<ControlItem> connectedList;

        ObservableRangeCollection<ControlItem> _ControlList;
        /// <summary>
        /// UI-bound copy of the connected list; its contents are replaced with ReplaceRange rather
        /// than edited item by item, and the setter notifies only when the whole collection is
        /// swapped.
        /// </summary>
        public ObservableRangeCollection<ControlItem> ControlList
        {
            get => _ControlList;
            set
            {
                _ControlList = value;
                OnPropertyChanged(nameof(ControlList));
            }
        }

        ObservableCollection<ZoneItem> _ManualZoneList;
        /// <summary>
        /// Filled from the database by RefreshManualZoneList; ConnectDevice skips any address in it
        /// so manual zones are connected only through ManualConnect.
        /// </summary>
        public ObservableCollection<ZoneItem> ManualZoneList
        {
            get => _ManualZoneList;
            set
            {
                _ManualZoneList = value;
                OnPropertyChanged(nameof(ManualZoneList));
            }
        }

        public TCP_ConnectionManager()
        {
            // Replaces the shared list, so creating an instance discards any items already held in
            // it.
            DeviceConnections.TCP_connectedList = new List<ControlItem>();
            ControlList = new ObservableRangeCollection<ControlItem>();
            ManualZoneList = new ObservableCollection<ZoneItem>();

            _cancellationTokenSource = new CancellationTokenSource();

            ConnectionStatus.PingTimeOutEvent += ConnectionStatus_PingTimeOutEvent;
        }

        /// <summary>
        /// Only main devices of the listed models pass; an ID41 also needs DisplayVersion of at
        /// least 1.1, parsed with the invariant culture, so "1.05" gives 1.05 and is skipped.
        /// </summary>
        public void ConnectDevice(Eldelin.Dev dev)
        {

            if (dev.IsMainDevice == false) return;

            if (!(dev.Model == "218" || dev.Model == "251" || dev.Model == "271" || dev.Model == "ID41" || dev.Model == "Ellipse")) return;
            if (dev.Model == "ID41" && Convert.ToDouble(dev.DisplayVersion, System.Globalization.CultureInfo.InvariantCulture) < 1.1) return;

            // Addresses already connected, waiting to be resumed, or entered manually are left to
            // their own path, so each address is attempted from one source.
            if (DeviceConnections.TCP_connectedList.Any(n => n.IPAddress == dev.IP.ToString())) return;
            if (DeviceConnections.TCP_SavedControlList.Any(n => n.IPAddress == dev.IP.ToString())) return;
            if (ManualZoneList.Any(n => n.IP == dev.IP.ToString())) return;

            var control = new ControlItem();
            control.Dev = dev;
            control.Client = new Base();
            control.IPAddress = control.Dev.IP.ToString();

            this.Connect(control);
        }

        public async Task ManualConnect()
        {
            // RefreshManualZoneList posts the new list to the main thread and ends with a 2 s
            // delay, which gives that assignment time to run before the loop below reads
            // ManualZoneList.
            await RefreshManualZoneList();

            foreach (var item in ManualZoneList)
            {
                if (!DeviceConnections.TCP_SavedControlList.Any(n => n.IPAddress == item.IP))
                    if (!DeviceConnections.TCP_connectedList.Any(n => n.IPAddress == item.IP))
                    {
                        var control = new ControlItem();
                        // Manual entries have no discovery record, so only the address is known.
                        control.Dev = null;
                        control.Client = new Base();
                        control.IPAddress = item.IP;

                        this.Connect(control);
                    }
            }
        }

        /// <summary>
        /// Reconnects a saved address; like manual entries it has no discovery record.
        /// </summary>
        void ResumeConnection(string ip)
        {
            if (DeviceConnections.TCP_connectedList.Any(n => n.IPAddress == ip)) return;

            var control = new ControlItem();
            control.Dev = null;
            control.Client = new Base();
            control.IPAddress = ip;

            this.Connect(control);

        }

        /// <summary>
        /// Fire-and-forget: callers never wait, and any exception, including cancellation of the
        /// token or the Android delay, ends up printed by the catch below.
        /// </summary>
        async void Connect(ControlItem control)
        {
            try
            {
                await Task.Run(async () =>
                {
                    if (DeviceConnections.TCP_connectedList.Any(n => n.IPAddress == control.IPAddress)) return;
                    if (control.Client.State != TCPState.Idle) return;

                    if (await control.Client.Connect(control.IPAddress, 9014))
                    {
                        control.Client.Listen();

                        await control.Client.FeedbackStatus.Query_ProductStatus(control.Client);
                        await control.Client.FeedbackStatus.Query_AudioStatus(control.Client);
                        // All three queries are awaited before the item is published, so
                        // ControlList shows a device only after its product, audio and source
                        // status were requested.
                        await control.Client.MSRLegendsStatus.Query_SourceList(control.Client);

                        // Another Connect for the same IP may have finished while this one was
                        // querying status; the later one disconnects its own client instead of
                        // adding a duplicate. Connects of other zones run at the same time, so the
                        // list is changed and copied under its lock and the main thread shows the copy.
                        List<ControlItem> connected;
                        lock (DeviceConnections.TCP_connectedList)
                        {
                            if (DeviceConnections.TCP_connectedList.Any(n => n.IPAddress == control.IPAddress))
                            {
                                control.Client.Disconnect();
                                return;
                            }
                            else
                                DeviceConnections.TCP_connectedList.Add(control);

                            // Uses ControlItem's own ordering, so the list order doesn't depend on
                            // which connection finished first.
                            DeviceConnections.TCP_connectedList.Sort();
                            connected = DeviceConnections.TCP_connectedList.ToList();
                        }
                        Device.BeginInvokeOnMainThread(() => ControlList.ReplaceRange(connected));

                        // On Android the scanning indicator is hidden 250 ms later; cancelling
                        // during this wait skips everything after it.
                        if (Device.RuntimePlatform == Device.Android)
                            await Task.Delay(250, this._cancellationTokenSource.Token);

                        ControlManagerViewModel.Instance.HideScanning();

                        // When the address is the one last controlled, the control view is given
                        // the new item so it works with the fresh client.
                        if(DeviceConnections.TCP_LastControlIP != null)
                            if (control.IPAddress == DeviceConnections.TCP_LastControlIP)
                                ControlManagerViewModel.Instance.TCP_ControlViewModel.InitClient(control);

                        // An ID41 stops here and never enables raw menus or queries menu status.
                        if (control.Client.FeedbackStatus.FeedbackModel.ID == "ID41")
                            return;

                        await control.Client.MenusStatus.EnableRawMenus(control.Client);

                        await control.Client.MenusStatus.Query_MenusStatus(control.Client);
                    }
                    else
                    {
                        // A failed connect to the last controlled address pops the current page,
                        // leaving the control screen for that device.
                        if (DeviceConnections.TCP_LastControlIP != null)
                            if (control.IPAddress == DeviceConnections.TCP_LastControlIP)
                                Device.BeginInvokeOnMainThread(async () => await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync());
                    }
                }, _cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async void ResumeConnections()
        {
            // A fresh source replaces one that CancelConncetion may have cancelled, otherwise the
            // delays below would throw at once.
            _cancellationTokenSource = new CancellationTokenSource();

            // The same networks discovery starts on (DiscoveryViewModel.Init).
            if (Connectivity.ConnectionProfiles.Any(p => p == ConnectionProfile.WiFi || p == ConnectionProfile.Ethernet || p == ConnectionProfile.Unknown))
            {
                try
                {
                    foreach (var item in DeviceConnections.TCP_SavedControlList)
                        if (SettingsViewModel.Instance.EnableTCPDiscovery == true)
                            this.ResumeConnection(item.IPAddress);

                    // Saved addresses are cleared right after being handed to ResumeConnection; a
                    // discovered device with the same address is then stopped by Connect's own
                    // checks on TCP_connectedList, including the one under its lock.
                    DeviceConnections.TCP_SavedControlList.Clear();

                    await Task.Delay(2000, _cancellationTokenSource.Token);

                    // Iterates a copy, so changes to DeviceList during the loop don't affect it.
                    foreach (var dev in NetworkDiscovery.Instance.DeviceList.ToList())
                        if (SettingsViewModel.Instance.EnableTCPDiscovery == true)
                            this.ConnectDevice(dev);

                    // Started without awaiting, so this method returns while manual zones connect
                    // on the thread pool.
                    Task.Run(() => ManualConnect(), _cancellationTokenSource.Token);
                }
                catch (Exception ex) { Console.WriteLine(ex); }
            }
            else //clean up list if the network connection is lost
            {
                // Dropping the saved addresses means a later resume won't reconnect them; the UI
                // returns to the root page and the list is emptied.
                DeviceConnections.TCP_SavedControlList.Clear();

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync();
                    ControlList.Clear();
                });
            }
        }



        public async Task RefreshManualZoneList()
        {
            var items = await App.Database.GetItemsAsync();

            // Assigning a new collection goes through the property setter, so bound views get the
            // change notification.
            Device.BeginInvokeOnMainThread(() =>
            { ManualZoneList = new ObservableCollection<ZoneItem>(items); });

            await Task.Delay(2000);
        }

        #region CancelConncetion
        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Cancels pending delays and keeps connect tasks that haven't started from running; the
        /// source stays cancelled until ResumeConnections creates a new one.
        /// </summary>
        public void CancelConncetion()
        {
            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();
        }
        #endregion

        #region Disconnect
        public void Disconnect()
        {
            // The connected items become the saved list, so the next ResumeConnections reconnects
            // the same addresses.
            DeviceConnections.TCP_SavedControlList = new List<ControlItem>(DeviceConnections.TCP_connectedList);

            foreach (var control in DeviceConnections.TCP_connectedList)
            {
                control.Client.Disconnect();
            }

            DeviceConnections.TCP_connectedList.Clear();
            this.ControlList.Clear();
        }
        #endregion

        /// <summary>
        /// Iterates a copy because the removal is posted to the main thread; there it runs under
        /// the list's lock, the same lock Connect holds while adding, and ControlList is rebuilt
        /// from the result.
        /// </summary>
        void ConnectionStatus_PingTimeOutEvent(object sender, Base client)
        {
            foreach (ControlItem dev in DeviceConnections.TCP_connectedList.ToList())
            {
                if (dev.Client == client)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lock (DeviceConnections.TCP_connectedList)
                        {
                            DeviceConnections.TCP_connectedList.Remove(dev);
                            ControlList.ReplaceRange(DeviceConnections.TCP_connectedList);
                        }
                    });
                }
            }

            // The scanning indicator is shown on every timeout, whether or not the client matched
            // a listed item.
            Device.BeginInvokeOnMainThread(() =>
            {
                ControlManagerViewModel.Instance.ShowScanning();
            });
        }
    }
}
