/*
 * Manages Bluetooth LE controls for the app's view models: it scans for devices, connects to them
 * automatically or when the user picks one, restores earlier connections on resume, and tears them
 * down on disconnect or reset. Devices found during a scan reach DeviceDiscovered, which either
 * queues them for Connect or lists them through UpdateDiscovered. Connected clients are kept in
 * the shared DeviceConnections.BLE_connectedList and copied to the bound ControlList. Disconnect
 * saves the connected devices' IDs into BLE_SavedControlList, and ResumeConnections later feeds
 * them through ResumeQueue into Resume. Flags let only one connect loop and one resume loop drain
 * at a time, and Connect does not start while the resume loop is running.
 */
using ControlBLE;
using MvvmHelpers;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valbedor.Models;
using Plugin.BLE.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor.ViewModels
{
    /// <summary>
    /// The constructor replaces the shared DeviceConnections lists with new empty ones, so creating
    /// another instance drops whatever was collected before.
    /// </summary>
    public class BLE_ConnectionManager : GlobalViewModel
    {
        /// <summary>
        /// Holds IDevice objects waiting for Connect; DeviceDiscovered skips a device that is
        /// already queued.
        /// </summary>
        Queue ConnectQueue;
        /// <summary>
        /// True while Connect drains ConnectQueue; a second call returns early and leaves its
        /// devices to the running loop.
        /// </summary>
        bool InConnectQueue;
        /// <summary>
        /// Holds saved device IDs (Guid) waiting for Resume.
        /// </summary>
        Queue ResumeQueue;
        /// <summary>
        /// True while Resume drains ResumeQueue; Connect also returns early while it is set.
        /// </summary>
        bool InResumeQueue;
        /// <summary>
        /// Bound list of connected controls, refilled by ReplaceRange from the shared connected
        /// list, mostly inside BeginInvokeOnMainThread.
        /// </summary>
        public ObservableRangeCollection<Base> ControlList
        {
            get => _ControlList;
            set
            {
                _ControlList = value;
                OnPropertyChanged(nameof(ControlList));
            }
        }
        ObservableRangeCollection<Base> _ControlList;
        /// <summary>
        /// Bound list of devices found while auto-connect is off, refilled from
        /// DeviceConnections.BLE_discoveredList by UpdateDiscovered.
        /// </summary>
        public ObservableRangeCollection<IDevice> DiscoveredList
        {
            get => _DiscoveredList;
            set
            {
                _DiscoveredList = value;
                OnPropertyChanged(nameof(DiscoveredList));
            }
        }
        ObservableRangeCollection<IDevice> _DiscoveredList;
        public bool SetupRequired
        {
            get => _SetupRequired;
            set
            {
                _SetupRequired = value;
                OnPropertyChanged(nameof(SetupRequired));
            }
        }
        bool _SetupRequired;
        /// <summary>
        /// Cancels the delays and the scan in Scan and the wait in ResumeConnections; Disconnect
        /// cancels it and ResumeConnections replaces it with a new one.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        public BLE_ConnectionManager()
        {
            DeviceConnections.BLE_connectedList = new List<Base>();
            DeviceConnections.BLE_discoveredList = new List<IDevice>();
            ControlList = new ObservableRangeCollection<Base>();
            DiscoveredList = new ObservableRangeCollection<IDevice>();
            ConnectQueue = new Queue();
            ResumeQueue = new Queue();
            // On a ping timeout, the matching control is dropped from the lists.
            PingTimer.PingTimeOutEvent += ConnectionStatus_PingTimeOutEvent;
        }

        /// <summary>
        /// Runs one scan pass. On Android it first checks location permission and whether location
        /// works, then stops any running scan, attaches DeviceDiscovered, awaits StartScan and
        /// detaches the handler when the scan ends. Any exception, including a cancelled token
        /// during a delay, stops the scan and removes the handler.
        /// </summary>
        public async void Scan()
        {
            if (Device.RuntimePlatform == "Android")
            {
                var locationStatus = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();

                // A failed permission request is only logged, and the status stays as it was
                // checked.
                try
                {
                    if (locationStatus != PermissionStatus.Granted)
                        locationStatus = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

                // Without granted permission the location step is skipped, but the scan below
                // still runs.
                if (locationStatus == PermissionStatus.Granted)
                {
                    try
                    {
                        string version = DeviceInfo.VersionString;

                        // Only the major version is compared: "11.0.1" becomes "11", which is at
                        // least 10, so a location fix is requested; "9" has no dot and is used
                        // whole.
                        int pos = version.IndexOf('.');
                        if (pos > 0)
                            version = version.Substring(0, pos);

                        if (Convert.ToDouble(version) >= 10)
                        {
                            // The result is unused; the call throws FeatureNotEnabledException
                            // when location services are off, and that ends the scan below.
                            var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(3));
                            cts = new CancellationTokenSource();
                            await Geolocation.GetLocationAsync(request, cts.Token);
                        }
                    }
                    catch (FeatureNotEnabledException)
                    {
                        // The alert is shown once: BLELocationError stays set afterwards, and
                        // locationError stops an overlapping Scan from queuing a second alert
                        // during the 2.5-second wait.
                        if (SettingsViewModel.Instance.EnableBLEDiscovery && SettingsViewModel.Instance.BLELocationError == false && locationError == false)
                        {
                            locationError = true;
                            await Task.Delay(2500);
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Application.Current.MainPage.DisplayAlert("Location Disabled", "Valbedor Control requires Location to be turned on for " +
                                                                           "Bluetooth discovery. Turn on Location in the Control Center or Device Settings.", "OK");
                            });
                            SettingsViewModel.Instance.BLELocationError = true;
                            locationError = false;
                        }
                        // With location off, no scan is started; the indicator is cleared and Scan
                        // returns.
                        Discovery.StopScan();
                        if (ControlManagerViewModel.Instance != null)
                            ControlManagerViewModel.Instance.BLE_SetScanning(false);
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }

            try
            {              
                // If the token is cancelled, any of these delays throws and the catch below stops
                // the scan.
                Discovery.StopScan();
                await Task.Delay(500, _cancellationTokenSource.Token);

                if (ControlManagerViewModel.Instance != null)
                    ControlManagerViewModel.Instance.BLE_SetScanning(false);

                await Task.Delay(500, _cancellationTokenSource.Token);

                Console.WriteLine("START SCAN");
                // The handler is attached only for this pass and removed after StartScan completes
                // or throws.
                Discovery.DeviceFoundEvent += DeviceDiscovered;

                if (ControlManagerViewModel.Instance != null)
                    ControlManagerViewModel.Instance.BLE_SetScanning(true);

                await Task.Delay(500, _cancellationTokenSource.Token);
                // StartScan runs on a thread-pool thread, so DeviceDiscovered may run off the main
                // thread; list changes that reach the UI go through BeginInvokeOnMainThread.
                await Task.Run(async () => await Discovery.StartScan(_cancellationTokenSource.Token));

                await Task.Delay(500, _cancellationTokenSource.Token);

                if (ControlManagerViewModel.Instance != null)
                    ControlManagerViewModel.Instance.BLE_SetScanning(false);

                Discovery.DeviceFoundEvent -= DeviceDiscovered;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Discovery.StopScan();
                Discovery.DeviceFoundEvent -= DeviceDiscovered;
            }
        }

        /// <summary>
        /// Connect calls this on Android before connecting and calls Scan again afterwards.
        /// </summary>
        public void StopScan()
        {
            Discovery.StopScan();
            ControlManagerViewModel.Instance.BLE_SetScanning(false);
            Discovery.DeviceFoundEvent -= DeviceDiscovered;
        }

        /// <summary>
        /// With auto-connect on, a found device is queued and Connect is started; otherwise it is
        /// only listed for the user to pick.
        /// </summary>
        async void DeviceDiscovered(object sender, IDevice device)
        {
            Console.WriteLine("Found Device");
            if (SettingsViewModel.Instance.EnableBLEAutoConnect)
            {
                if (!ConnectQueue.Contains(device))
                    ConnectQueue.Enqueue(device);

                // During the 2.5-second pause on Android, more found devices can join the queue,
                // and the same loop drains them.
                if (Device.RuntimePlatform == "Android")
                    await Task.Delay(2500);

				Connect();
			}
			else
				UpdateDiscovered(device);
		}

		/// <summary>
		/// Drains ConnectQueue one device at a time. Each device not yet connected gets a new Base;
		/// on success it is added to the shared list, the list is sorted, and
		/// FetchConfigAndNavigate refreshes it on the main thread. On Android, scanning is stopped
		/// for the whole loop and started again when the loop ends.
		/// </summary>
		async void Connect()
        {			
			// Returns while either loop is active, so connect attempts do not run alongside a
			// resume.
			if (InConnectQueue) return;
            if (InResumeQueue) return;

            if (Device.RuntimePlatform == "Android")
                StopScan();

			while (ConnectQueue.Count > 0)
			{
				try
			    {
					// Set inside the loop, so an empty queue leaves the flag false and the method
					// only restarts the Android scan.
					InConnectQueue = true;
					IDevice device = (IDevice)ConnectQueue.Dequeue();
									
					// A device whose ID is already connected is dropped without a new attempt.
					if (DeviceConnections.BLE_connectedList.Any(n => n.currentDevice.Id == device.Id))
						continue;

					// Each attempt is awaited before the next device is dequeued, so connect
					// attempts do not overlap.
					await Task.Run(async () =>
                                         {
                                             Base client = new Base();
                                             if (await client.Connect(device))
                                             {
                                                 // Checked again after connecting, since the same
                                                 // device may have been added by another path while
                                                 // the attempt ran.
                                                 if (!DeviceConnections.BLE_connectedList.Any(n => n.currentDevice.Id == device.Id))
                                                 {
                                                     DeviceConnections.BLE_connectedList.Add(client);

                                                     // The list is re-sorted after each add, using Base's
                                                     // own ordering.
                                                     DeviceConnections.BLE_connectedList.Sort();

                                                     Device.BeginInvokeOnMainThread(()
                                                                                        => FetchConfigAndNavigate(client));

                                                     // On Android the next attempt waits 800 ms after a
                                                     // successful connection.
                                                     if (Device.RuntimePlatform == "Android")
                                                         await Task.Delay(800);
                                                 }
                                             }
                                         });
				}
				catch (Exception e)
				{
					// A failed attempt is logged and the loop moves on to the next device.
					Console.WriteLine(e);
				}
			}

			if (Device.RuntimePlatform == "Android")
                Scan();

			// Cleared only after the loop, so calls that returned early while it ran leave their
			// devices for this loop to handle.
			InConnectQueue = false;
		}
		
		/// <summary>
		/// Restores BLE connections: it does nothing if discovery is off or a TCP control was last
		/// used. If a last BLE control is recorded, it reconnects that control and hands it to each
		/// page view model that still exists. Otherwise it queues the saved device IDs for Resume
		/// and then starts a scan.
		/// </summary>
		public async void ResumeConnections()
        {
            if (!SettingsViewModel.Instance.EnableBLEDiscovery) return;
            
            // Replaces the token source that Disconnect cancelled, so later scans and delays are
            // not cancelled at once.
            _cancellationTokenSource = new CancellationTokenSource();

            if (DeviceConnections.TCP_LastControlIP != null) return;

            if (DeviceConnections.BLE_LastControl != null)
            {
                Base client = DeviceConnections.BLE_LastControl;
                // Still connected (a remote opened since the zone list appeared): nothing to restore.
                if (client.ConnectState == BleConnectState.Connected) return;
                // Reconnects by the stored device ID.
                if (await client.ConnectToKnown(DeviceConnections.BLE_LastControl.currentDevice.Id))
                {
                    try
                    {
                        if (ControlManagerViewModel.Instance.BLE_ControlViewModel != null)
                            ControlManagerViewModel.Instance.BLE_ControlViewModel.InitClient(client);

                        if (ControlManagerViewModel.Instance.BLE_ConfigurationViewModel != null)
                            ControlManagerViewModel.Instance.BLE_ConfigurationViewModel.Resume(client);

                        if (ControlManagerViewModel.Instance.BLE_BluetoothViewModel != null)
                            ControlManagerViewModel.Instance.BLE_BluetoothViewModel.Resume(client);

                        if (ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel != null)
                            ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel.Resume(client);

                        if (ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel != null)
                            ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel.Resume(client);

                        DeviceConnections.BLE_connectedList.Add(client);

                        Device.BeginInvokeOnMainThread(()
                            =>
                        {
                            if (SettingsViewModel.Instance.EnableBLEAutoConnect)
                                ControlList.ReplaceRange(DeviceConnections.BLE_connectedList);
                            ControlManagerViewModel.Instance.HideScanning();
						});
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                else
                {
                    // When the reconnect fails, navigation goes back to the root page.
                    if (DeviceConnections.BLE_LastControl != null)
                        Device.BeginInvokeOnMainThread(async ()
                            => await Application.Current.MainPage.Navigation.PopToRootAsync());
                }
            }
            else
            {
                // The IDs are moved into ResumeQueue without duplicates and the saved list is
                // emptied, so the same IDs are not resumed again.
                foreach (Guid device in DeviceConnections.BLE_SavedControlList)
                {
                    if (!ResumeQueue.Contains(device))
                        ResumeQueue.Enqueue(device);
                }
                DeviceConnections.BLE_SavedControlList.Clear();

                if (ResumeQueue.Count != 0) Resume();

                try
                {
                    // The scan starts after 4 seconds with auto-connect and after 1 second without
                    // it; a cancelled token throws here, which is logged and skips the scan.
                    if (SettingsViewModel.Instance.EnableBLEAutoConnect)
                        await Task.Delay(4000, _cancellationTokenSource.Token);
                    else
                        await Task.Delay(1000, _cancellationTokenSource.Token);

                    Scan();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Dequeues every saved ID and starts a reconnect for each on a thread-pool task that is
        /// not awaited, so the attempts run side by side. A connected client is added, sorted and
        /// refreshed on the main thread; a failed attempt refreshes the list and shows the scanning
        /// indicator.
        /// </summary>
        void Resume()
        {
            if (InResumeQueue) return;

            while (ResumeQueue.Count > 0)
            {
                try
                {
                    InResumeQueue = true;
                    Guid device = (Guid)ResumeQueue.Dequeue();

                    // An ID that is already connected only hides the indicator; a reconnect is
                    // still started, and its result is dropped by the checks below.
                    if (DeviceConnections.BLE_connectedList.Any(n
                        => n.currentDevice.Id == device))
                        ControlManagerViewModel.Instance.HideScanning();

                    Task.Run(async () =>
                    {
                        Base client = new Base();
                        bool connected = await client.ConnectToKnown(device);

                        // Checked here and again on the main thread, because another attempt may
                        // add the same device in between.
                        if (DeviceConnections.BLE_connectedList.Any(n
                           => n.currentDevice.Id == device))
                            return;

                        if (connected)
                        {
                            // The list is changed only on the main thread, so attempts finishing
                            // together do not add or sort it at the same time.
                            Device.BeginInvokeOnMainThread(()
                                =>
                            {
                                if (DeviceConnections.BLE_connectedList.Any(n
                                   => n.currentDevice.Id == device))
                                    return;

                                DeviceConnections.BLE_connectedList.Add(client);

                                DeviceConnections.BLE_connectedList.Sort();

                                FetchConfigAndResume(client);
                            });
                        }
                        else
                            Device.BeginInvokeOnMainThread(()
                                                               =>
                            {
                                // ToList passes ReplaceRange a copy rather than the shared list.
                                ControlList.ReplaceRange(DeviceConnections.BLE_connectedList.ToList());
                                ControlManagerViewModel.Instance.ShowScanning();
                            });

                        if (Device.RuntimePlatform == "Android")
                            await Task.Delay(600);
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            // Because the tasks are not awaited, the flag is cleared once all IDs are dequeued,
            // while connections may still be in progress.
            InResumeQueue = false;
            ResumeQueue.Clear();
        }

        /// <summary>
        /// Adds a device once, matched by the list's Contains, and republishes the whole list to
        /// DiscoveredList.
        /// </summary>
        public void UpdateDiscovered(IDevice device)
        {
            if (!DeviceConnections.BLE_discoveredList.Contains(device))
            {
                DeviceConnections.BLE_discoveredList.Add(device);
                // Copied here, on the thread that adds to it, not on the main thread while the scan goes on.
                var discovered = DeviceConnections.BLE_discoveredList.ToList();

				Device.BeginInvokeOnMainThread(()
					=> {
					DiscoveredList.ReplaceRange(discovered);
					ControlManagerViewModel.Instance.HideScanning();
				}
																	);
			}
		}

		/// <summary>
		/// Connects to a device the user picked: scanning stops, a new Base connects on a
		/// thread-pool task, and on success the client is added to the shared list and its wizard
		/// configuration is fetched. The client is returned even when Connect returned false; the
		/// result is null only when an exception was thrown.
		/// </summary>
		public async Task<Base> ConnectDiscovered(IDevice device)
        {
            Base client = new Base();
            
            StopScan();

            try
            {
                await Task.Run(async () => 
                    {
                        if (await client.Connect(device))
                        {
                            DeviceConnections.BLE_connectedList.Add(client);

                            // Fetched before returning: the caller picks wizard or remote by it.
                            await client.ConfigurationModel.Config_GetWizard();

                            if (Device.RuntimePlatform == "Android")
                                await Task.Delay(800);
                        }
                    });
            }
            catch (Exception)
            {
                client = null;
            }

            return client;
        }

        /// <summary>
        /// Disconnects every client and empties the shared lists, the bound lists and the saved
        /// IDs, so ResumeConnections later has no saved IDs to restore.
        /// </summary>
        public void ResetConnections()
        {
            StopScan();

            foreach (Base bluez in DeviceConnections.BLE_connectedList)
                bluez.Disconnect();

            DeviceConnections.BLE_discoveredList.Clear();
            DeviceConnections.BLE_connectedList.Clear();
            DeviceConnections.BLE_SavedControlList.Clear();

            Device.BeginInvokeOnMainThread(()
                => {
                    ControlList.Clear();
                    DiscoveredList.Clear();
                }
                                               );
        }

        /// <summary>
        /// Clears every BLE page view model; without auto-connect the connections are reset as
        /// well, and with it they are kept.
        /// </summary>
        public void ResetControls()
        {
            ControlManagerViewModel.Instance.BLE_ControlViewModel = null;
            ControlManagerViewModel.Instance.BLE_ConfigurationViewModel = null;
            ControlManagerViewModel.Instance.BLE_WizardViewModel = null;
            ControlManagerViewModel.Instance.BLE_BluetoothViewModel = null;
            ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel = null;
            ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel = null;

            if (!SettingsViewModel.Instance.EnableBLEAutoConnect)
                ResetConnections();
        }

        /// <summary>
        /// Unlike ResetConnections, this records each connected device's ID in a new
        /// BLE_SavedControlList before disconnecting it, so ResumeConnections can reconnect those
        /// devices; cancelling the token also ends a running scan or resume wait.
        /// </summary>
        public async Task Disconnect()
        {
            StopScan();

            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();

            DeviceConnections.BLE_SavedControlList = new List<Guid>();
            
            foreach (Base bluez in DeviceConnections.BLE_connectedList)
            {
                DeviceConnections.BLE_SavedControlList.Add(bluez.currentDevice.Id);
                bluez.Disconnect();
            }

            DeviceConnections.BLE_connectedList.Clear();
            ControlList.Clear();
            DeviceConnections.BLE_discoveredList.Clear();
            DiscoveredList.Clear();

            // When a last control is recorded, the control view model's own client is disconnected
            // too.
            if (DeviceConnections.BLE_LastControl != null)
                await ControlManagerViewModel.Instance.BLE_ControlViewModel.Control.Disconnect();
        }

        /// <summary>
        /// Matches by device name rather than ID, so every connected control with the timed-out
        /// device's name is queued for removal on the main thread.
        /// </summary>
        void ConnectionStatus_PingTimeOutEvent(object sender, Base e)
        {
            foreach (Base dev in DeviceConnections.BLE_connectedList)
            {
				if (dev.currentDevice.Name == e.currentDevice.Name)
				{
					Device.BeginInvokeOnMainThread(()
						=>
					{
						DeviceConnections.BLE_connectedList.Remove(dev);
						ControlList.ReplaceRange(DeviceConnections.BLE_connectedList);
					}
												  );
				}
			}

            // The scanning indicator is shown whether or not a match was found.
            Device.BeginInvokeOnMainThread(()
                => ControlManagerViewModel.Instance.ShowScanning()
                                               );
        }

        /// <summary>
        /// Runs on the main thread after Connect adds a client: it refreshes ControlList, hides the
        /// indicator, then fetches the wizard configuration; errors are only logged.
        /// </summary>
        async void FetchConfigAndNavigate(Base client)
        {
			try
			{
				ControlList.ReplaceRange(DeviceConnections.BLE_connectedList.ToList());
				ControlManagerViewModel.Instance.HideScanning();

				await client.ConfigurationModel.Config_GetWizard();
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
		}

        /// <summary>
        /// Unlike FetchConfigAndNavigate, this hides the indicator only after the configuration
        /// fetch succeeds.
        /// </summary>
        async void FetchConfigAndResume(Base client)
        {
			try
			{
				ControlList.ReplaceRange(DeviceConnections.BLE_connectedList.ToList());
				await client.ConfigurationModel.Config_GetWizard();
				ControlManagerViewModel.Instance.HideScanning();
			}
			catch (Exception e)
			{
				Console.WriteLine(e);
			}
        }

        /// <summary>
        /// Set during the wait before the location alert in Scan, so that overlapping calls do not
        /// show a second alert.
        /// </summary>
        private bool locationError;
        /// <summary>
        /// Token source for the location request in Scan; a new one is created for each request.
        /// </summary>
        CancellationTokenSource cts;
    }
}
