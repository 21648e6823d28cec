/*
 * A WPF window that discovers devices on the network, lists them, attaches a Lua configuration
 * script to each one, and offers firmware updates per device model. The constructor wires
 * application self-update events, reads the program version, loads script sources keyed by GUID,
 * registers Lua helper globals and parses per-model firmware update configs. Once the window has
 * loaded, tracker add/remove events are marshalled to the UI thread and handled by FoundDev and
 * LostDev, which keep the list and the per-device Script objects in step. Selecting a device
 * passes a fresh window sequence number into Script.LoadUI. Script callbacks compare that number
 * with the window's own counter, so results from an abandoned load are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Diagnostics;

using System.ComponentModel;

using LuaInterface;
using Eldelin.IPNP;

namespace Eldelin
{
	/// <summary>
	/// A device that has been discovered can have a Script assigned to it, based first on device_type and falling back to the device model.
    /// The Script is first executed with itself as a global variable "ELDELIN", so that the script can call back to notify the configuration ui has been populated.
    /// This global variable is important; that's where script defined handlers are stored.
	/// </summary>
	public partial class EditDevice : Window
	{
		/// <summary>
		/// One interpreter shared by every Script instance. The helper globals registered in the
		/// constructor live here, and each script's code runs in this same state.
		/// </summary>
		private Lua _lua = new Lua();
		/// <summary>
		/// Holds the Script currently attached to each device ID. AssignScript overwrites the entry
		/// and LostDev removes it. The apply and discard handlers index this map with _dev.ID.
		/// </summary>
		private Dictionary<Eldelin.IPNP.Device, Script> _activescripts = new Dictionary<Eldelin.IPNP.Device, Script>();
		/// <summary>
		/// Script source text keyed by the GUID decoded from each file name. It is filled once in
		/// the constructor. AssignScript looks up the configuration-type GUID first, then the
		/// device-type GUID.
		/// </summary>
		private Dictionary<Guid, string> _scriptcode = new Dictionary<Guid, string>();
		/// <summary>
		/// The device whose configuration panel is open, or null when none is open. ev_statuscancel
		/// uses whether it is null to decide whether to recreate the device's script.
		/// </summary>
		private Dev _dev;
		private string startdir;
		private Eldelin.Version _version;
		/// <summary>
		/// Progress dialog for the application self-update. The download events use it, and it is
		/// null until the user accepts an update.
		/// </summary>
		private ProgressDialog _updateprogress;
		/// <summary>
		/// Set when the progress dialog closes, however it closes. After that, the progress,
		/// completed and failed handlers return immediately.
		/// </summary>
		private bool _canceledupdate;

        /// <summary>
        /// True only when a file named autoupdate.txt exists beside the executable; its contents
        /// are never read. In FoundDev it chooses auto_update over flagging the list entry.
        /// </summary>
        private bool autoUpdate;


        /// <summary>
        /// One firmware folder per model, each at startdir/firmware/&lt;model&gt;. They are
        /// assigned in SetupFirmwareDirectorys and passed to the updater's directory scan.
        /// </summary>
        private string _218dir, _251dir, _271dir, _MS200dir, _MS600dir, _ID40dir, _ID41dir;

        /// <summary>
        /// Scratch flag for the device currently being added in FoundDev. It is reset for each
        /// device and copied into that device's DeviceModel.
        /// </summary>
        private bool showUpdate;
        /// <summary>
        /// Reused buffer for LostDev. Matches are collected first and removed afterwards, because
        /// removing from Items while enumerating it would throw.
        /// </summary>
        private List<DeviceModel> lostDevice = new List<DeviceModel>();

        // 218
        private  UpdateConfig _218update;
        // 251
        private UpdateConfig _251update;
        // 271 
        private UpdateConfig _271update;
        // MS200 
        private UpdateConfig _MS200update;
        // MS600
        private UpdateConfig _MS600update;
        // Input40
        private UpdateConfig _ID40update;
        // Input41
        private UpdateConfig _ID41update;
        
        /// <summary>
        /// Config for the device currently being updated. The Progress handler divides by its
        /// UpdateFileSize, and the update panel shows its MatchVersionBelow.
        /// </summary>
        private UpdateConfig _updateConfig;
        
        /// <summary>
        /// Target of the pending firmware update. It is set by ev_device_update or auto_update and
        /// read by ev_update_start to pick the serial and the firmware folder.
        /// </summary>
        private IPNP.Serial _deviceUpdateSerial;
        private String _deviceUpdateModel;
        
        /// <summary>
        /// A new updater is created for each update start, so handlers attached to an earlier one
        /// stay on that earlier object.
        /// </summary>
        private IFTPUpdater iFTPUpdater;



		/// <summary>
		/// All updater event handlers are attached before ScanOnce is called. The Lua globals are
		/// registered before any Script can run. InitializeComponent runs before dim and Title are
		/// touched.
		/// </summary>
		public EditDevice()
		{
			Debug.DoesntNeedSerialNumber = true;

			// The updater reports whole percentages, and the dialog takes a fraction; for example,
			// 45 becomes 0.45.
			Eldelin.AppWebUpdater.Updater.Instance.DownloadProgressChanged += delegate(int progressPercentage)
			{
				if (_canceledupdate) { return; }

				if (_updateprogress != null)
				{
					_updateprogress.UpdateProgress(progressPercentage / 100.0);
				}
			};


			Eldelin.AppWebUpdater.Updater.Instance.UpdateAvailable += delegate(Eldelin.AppWebUpdater.Update update)
			{
				// The progress dialog is created only when the user answers Yes, so while no
				// update has been accepted, _updateprogress stays null.
				if (System.Windows.MessageBox.Show(
										"An update to NorlaLin is available. After the update is downloaded, the software will install and automatically start the new version.\n\n" +
										"Would you like to download it now?",
										"Update Available",
										MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					_updateprogress = new ProgressDialog();
					_updateprogress.Owner = this;
					_updateprogress.UpdateStatus("Downloading...");
					_updateprogress.UpdateProgress(0);
					// Closing the dialog by any route marks the update as cancelled, so later
					// download events leave the UI alone.
					_updateprogress.Closed += delegate(object unused1, EventArgs unused2) { _canceledupdate = true; };
					Eldelin.AppWebUpdater.Updater.Instance.DownloadUpdate(update);
					// ShowDialog is modal. The download is started first so that the dialog can
					// track it while it is open.
					_updateprogress.ShowDialog();
				}
			};


			Eldelin.AppWebUpdater.Updater.Instance.DownloadCompleted += delegate(Eldelin.AppWebUpdater.Update update)
			{
				if (_canceledupdate) { return; }
				// Status and progress are changed but Finish is not called, because the existing
				// comment notes that the app is replaced during install.
				_updateprogress.UpdateStatus("Download Complete. Installing...");
				_updateprogress.UpdateProgress(null);
				Eldelin.AppWebUpdater.Updater.Instance.InstallUpdate(update);
				// don't call _updateprogress.Finish() - things will close when we replace the current app
			};

			// On failure the dialog is finished and the field cleared. The progress handler's null
			// check then ignores any further progress events.
			Eldelin.AppWebUpdater.Updater.Instance.DownloadFailed += delegate(Exception error)
			{
				if (_canceledupdate) { return; }
				System.Windows.MessageBox.Show("The update failed to download. Try again by restarting the application.",
					"Download Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
				_updateprogress.Finish();
				_updateprogress = null;
			};


			// Directory of the running executable. The VERSION file, the autoupdate marker, the
			// scripts and the firmware folders are all resolved against it.
			startdir = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
			// If the VERSION file is missing, unreadable or fails to deserialize, the catch falls
			// back to version (1, "1").
			try
			{
				using (StreamReader sr = new StreamReader(System.IO.Path.Combine(startdir, "VERSION")))
				{
                    _version = Eldelin.Version.Deserialize(sr.ReadToEnd());
				}
			}
			catch
			{
				_version = new Eldelin.Version(1, "1");
			}


            
            if( File.Exists(System.IO.Path.Combine(startdir, "autoupdate.txt"))){
                autoUpdate=true;
            }else{
                autoUpdate = false;
            }


			// Sends the current version to the updater, whose UpdateAvailable event drives the
			// prompt above.
			Eldelin.AppWebUpdater.Updater.Instance.ScanOnce("", "ValbedorEldelinConfigure", "", _version);  


			// Candidate script folders are tried in order. The first one that exists is used, and
			// the break below skips the rest even if they also hold scripts.
			string[] scriptdirs = new string[] {
				System.IO.Path.Combine(startdir, "scripts"),
				System.IO.Path.Combine(startdir, @"..\scripts"),
				System.IO.Path.Combine(startdir, @"..\..\scripts"),
			};
			foreach (string d in scriptdirs)
			{
				if (System.IO.Directory.Exists(d))
				{
					// Every file is considered, whatever its extension. A name that UID.DecodeGUID
					// rejects is logged and skipped.
					foreach (var f in System.IO.Directory.GetFiles(d, "*.*"))
					{
						var fn = System.IO.Path.GetFileName(f);
						Guid guid;
						try
						{
							guid = UID.DecodeGUID(fn);
						}
						catch
						{
							Console.WriteLine("script {0} has invalid name", f);
							continue;
						}
						// If two files decode to the same GUID, the later one read replaces the
						// earlier text.
						_scriptcode[guid] = new System.IO.StreamReader(f).ReadToEnd();
					}
					break;
				}
			}
			// Device discovery is started from the Loaded event, after the window's controls
			// exist.
			this.Loaded += new RoutedEventHandler(ev_loaded);
			// These globals are visible to every script. IPNPUtils and TimerUtils also receive
			// this window.
			_lua["ip"] = new IPUtils();
			_lua["ipnp"] = new IPNPUtils(this, _lua);
			_lua["timer"] = new TimerUtils(this);
			_lua["buffer"] = new BufferUtils();
			_lua["widget"] = new WidgetUtils();
			_lua["debug"] = new DebugUtils();

			InitializeComponent();

            SetupFirmwareDirectorys();

            Title += " - v" + _version.DisplayValue;
            // The dimming overlay starts hidden; ShowStatus and ShowDevice make it visible later.
            dim.Visibility = Visibility.Hidden;
		}

        /// <summary>
        /// For each model, *.update.txt files are parsed only if the folder also holds update.mfu.
        /// Each successful parse overwrites the model's field, so with several files the last one
        /// parsed wins. A file that fails to parse is silently skipped, leaving the field null or
        /// at the earlier value.
        /// </summary>
        private void SetupFirmwareDirectorys()
        {
            _218dir = System.IO.Path.Combine(startdir, "firmware/218");
            _251dir = System.IO.Path.Combine(startdir, "firmware/251");
            _271dir = System.IO.Path.Combine(startdir, "firmware/271");

            _MS200dir = System.IO.Path.Combine(startdir, "firmware/MS200");
            _MS600dir = System.IO.Path.Combine(startdir, "firmware/MS600");

            _ID40dir = System.IO.Path.Combine(startdir, "firmware/ID40");
            _ID41dir = System.IO.Path.Combine(startdir, "firmware/ID41");

            // 218
            if (System.IO.File.Exists(System.IO.Path.Combine(_218dir, "update.mfu")))
            {
                // Every file matching *.update.txt is parsed. Directory.GetFiles does not
                // guarantee an order, so the winning file among several is not fixed.
                foreach (var f in System.IO.Directory.GetFiles(_218dir, "*.update.txt"))
                {
                    // Any parse error, including a line without a colon or a missing update file,
                    // is swallowed here.
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _218update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // 251
            if (System.IO.File.Exists(System.IO.Path.Combine(_251dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_251dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _251update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }


            // 271
            if (System.IO.File.Exists(System.IO.Path.Combine(_271dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_271dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _271update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // MS200
            if (System.IO.File.Exists(System.IO.Path.Combine(_MS200dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_MS200dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _MS200update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // MS600
            if (System.IO.File.Exists(System.IO.Path.Combine(_MS600dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_MS600dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _MS600update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }


            // ID40
            if (System.IO.File.Exists(System.IO.Path.Combine(_ID40dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_ID40dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _ID40update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // ID41
            if (System.IO.File.Exists(System.IO.Path.Combine(_ID41dir, "update.mfu")))
            {
                foreach (var f in System.IO.Directory.GetFiles(_ID41dir, "*.update.txt"))
                {
                    try
                    {
                        using (TextReader sr = new StreamReader(System.IO.File.OpenRead(f)))
                        {
                            _ID41update = AddUpdateConfigFromTextReader(sr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

        }

		
		/// <summary>
		/// Adds this process's own device ID before IO.Init, then starts the tracker.
		/// </summary>
		private void ev_loaded(Object sender, RoutedEventArgs unused)
		{
            IO.AddDeviceID(MyDeviceID);
            IO.Init();


            DeviceTracker.Instance.Init();
			// Tracker events are not assumed to arrive on the UI thread. BeginInvoke queues
			// FoundDev and LostDev on the dispatcher, because both of them touch devicelist.
			DeviceTracker.Instance.DeviceAdded += delegate(DeviceTracker dt, Dev dev)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (D)delegate() { FoundDev(dev); });
			};
			DeviceTracker.Instance.DeviceRemoved += delegate(DeviceTracker dt, Dev dev)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (D)delegate() { LostDev(dev); });
			};
		}

		/// <summary>
		/// Each action button is bound to an ActionItem, and clicking it runs that item's Lua
		/// handler.
		/// </summary>
		private void ev_run_action(object sender, RoutedEventArgs e)
		{
			var actionitem = (sender as Button).DataContext as ActionItem;
			if (actionitem != null)
			{
				actionitem.execute_handler.Call();
			}
		}
		/// <summary>
		/// Opens the selected device's configuration. The selection is then cleared so that
		/// choosing the same device again raises SelectionChanged once more.
		/// </summary>
		private void ev_device_selected(object sender, SelectionChangedEventArgs e)
		{
			var selection = devicelist.SelectedItem as DeviceModel;
			if (selection != null)
			{
				_dev = selection.dev;
				// Pre-increment makes the script's sequence match the window's new value; for
				// example, the window goes from 0 to 1 and LoadUI receives 1.
				_activescripts[_dev.ID].LoadUI(++_seq);
				devicelist.SelectedItem = null;
			}
		}


        /// <summary>
        /// Start the update process for a device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ev_device_update(Object sender, RoutedEventArgs e)
        {
            // Fills the update panel for the device whose button was clicked. For a model outside
            // the seven cases, _updateConfig stays the fresh empty config and the serial keeps its
            // earlier value.
            var selection = (sender as Button).DataContext as DeviceModel;
            if (selection != null)
            {
                // For a known model this empty config is replaced by the model's field, which is
                // null when no config was loaded.
                _updateConfig = new UpdateConfig();
                _deviceUpdateModel = selection.dev.Model;
                
                switch (selection.dev.Model)
                {
                    // 218 device
                    case "218": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _218update;
                        break;
                    // 251 device
                    case "251": _deviceUpdateSerial = selection.dev.Serial;
                         _updateConfig = _251update;
                        break;
                    // 271 device
                    case "271": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _271update;
                        break;
                    // MS200 Device
                    case "MS200": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _MS200update;
                        break;
                    // MS600 Device
                    case "MS600": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _MS600update;
                        break;
                    // ID40 Device
                    case "ID40": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _ID40update;
                        break;
                    // ID41 Device
                    case "ID41": _deviceUpdateSerial = selection.dev.Serial;
                        _updateConfig = _ID41update;
                        break;

                }


                update_Device.Content = selection.dev.Model;
                update_SerialIP.Content = selection.dev.Serial.ToString() + " : " + selection.dev.IP.ToString() ;
                update_Build.Content = _updateConfig.MatchVersionBelow.ToString();
                // Five panels act as states: available, rebooting, updating, complete and error.
                // Exactly one of them is shown at a time.
                update_Avaliable.Visibility = Visibility.Visible;
                update_Rebooting.Visibility = Visibility.Hidden;
                update_Updating.Visibility = Visibility.Hidden;
                update_Complete.Visibility = Visibility.Hidden;
                update_Error.Visibility = Visibility.Hidden;


           
                update.Visibility = Visibility.Visible;


              

            }

        }
        /// <summary>
        /// User confirms update and begins first instance of updating.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ev_update_start(Object sender, RoutedEventArgs e)
        {
            
            // Configures an updater restricted to the chosen serial and scans the model's firmware
            // folder. There is no explicit start call here; the panel moves to Rebooting and then
            // follows the updater's events.
            iFTPUpdater = new IFTPUpdater();
            iFTPUpdater.RequireSerialMatch = true;
            iFTPUpdater.UpdateSerial = _deviceUpdateSerial;

            switch (_deviceUpdateModel)
            {
                // 218
                case "218": iFTPUpdater.ScanDirForUpdateConfig(_218dir);
                    break;

                // 251
                case "251": iFTPUpdater.ScanDirForUpdateConfig(_251dir);
                    break;

                // 271
                case "271": iFTPUpdater.ScanDirForUpdateConfig(_271dir);
                    break;

                // MS200
                case "MS200": iFTPUpdater.ScanDirForUpdateConfig(_MS200dir);
                    break;

                // MS600
                case "MS600": iFTPUpdater.ScanDirForUpdateConfig(_MS600dir);
                    break;

                // ID40
                case "ID40": iFTPUpdater.ScanDirForUpdateConfig(_ID40dir);
                    break;

                // ID41
                case "ID41": iFTPUpdater.ScanDirForUpdateConfig(_ID41dir);
                    break;

            }

            // These subscriptions drive the status panels from the updater's events.
            iFTPUpdater.Progress += IFTPUpdater_Progress;
            iFTPUpdater.Finished += IFTPUpdater_Finished;
            iFTPUpdater.Error += IFTPUpdater_Error;

            update_Avaliable.Visibility = Visibility.Hidden;
            update_Rebooting.Visibility = Visibility.Visible;
            update_Updating.Visibility = Visibility.Hidden;
            update_Complete.Visibility = Visibility.Hidden;
            update_Error.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the error panel. Dispatcher.Invoke is used because the updater's events are
        /// handled as if they may arrive off the UI thread.
        /// </summary>
        void IFTPUpdater_Error(object sender, EventArgs e)
        {


            this.Dispatcher.Invoke(delegate
            {
                update_Avaliable.Visibility = Visibility.Hidden;
                update_Rebooting.Visibility = Visibility.Hidden;
                update_Updating.Visibility = Visibility.Hidden;
                update_Complete.Visibility = Visibility.Hidden;
                update_Error.Visibility = Visibility.Visible;

            });
        }

        /// <summary>
        /// The event argument is the number of bytes sent, and the fraction is that divided by
        /// UpdateFileSize. For example, 262144 sent of 1048576 gives 0.25, shown as "25%". The
        /// bar's Value gets the fraction, not the percentage.
        /// </summary>
        void IFTPUpdater_Progress(object sender, long e)
        {
            this.Dispatcher.Invoke(delegate
            {
                update_Avaliable.Visibility = Visibility.Hidden;
                update_Rebooting.Visibility = Visibility.Hidden;
                update_Updating.Visibility = Visibility.Visible;
              
                update_Complete.Visibility = Visibility.Hidden;
                update_Error.Visibility = Visibility.Hidden;
            });

            // Converting to double avoids integer division. A size of zero gives Infinity or NaN
            // rather than an exception.
            double _totalSize = Convert.ToDouble(_updateConfig.UpdateFileSize);
            double _bytesSent = Convert.ToDouble(e);
            double _progress = _bytesSent / _totalSize;
            double _percentage = _progress * 100;

            Console.WriteLine("Transfer Progress " + _progress.ToString());
            Console.WriteLine("Transfer Progress " + _percentage.ToString("0") + "%");
            Console.WriteLine("File Size" + _updateConfig.UpdateFileSize.ToString());
           
            this.Dispatcher.Invoke(delegate
            {
                update_Percentage.Content = _percentage.ToString("0") + "%";
                update_Progress.Value = _progress;
            });
              
         
           

        }

        /// <summary>
        /// Detaches the progress and finished handlers so this updater no longer updates the
        /// panels, then shows the complete state.
        /// </summary>
        void IFTPUpdater_Finished(object sender, EventArgs e)
        {
            iFTPUpdater.Progress -= IFTPUpdater_Progress;
            iFTPUpdater.Finished -= IFTPUpdater_Finished;

            this.Dispatcher.Invoke(delegate
            {
                update_Avaliable.Visibility = Visibility.Hidden;
                update_Rebooting.Visibility = Visibility.Hidden;
                update_Updating.Visibility = Visibility.Hidden;
                update_Complete.Visibility = Visibility.Visible;
                update_Error.Visibility = Visibility.Hidden;
            });
        }
        /// <summary>
        /// Cancel the update.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ev_update_cancel(Object sender, RoutedEventArgs e)
        {
            // Only hides the panel. This method does nothing to any updater that is already
            // running.
            update.Visibility = Visibility.Hidden;
        }





        /// <summary>
        /// Prepares the same serial-restricted updater as ev_update_start without any UI. No
        /// Progress, Finished or Error handlers are attached, so the status panels do not change.
        /// </summary>
        private void auto_update(Dev dev)
        {
            _updateConfig = new UpdateConfig();
            _deviceUpdateSerial = dev.Serial;

            _deviceUpdateModel = dev.Model;

            iFTPUpdater = new IFTPUpdater();
            iFTPUpdater.RequireSerialMatch = true;
            iFTPUpdater.UpdateSerial = dev.Serial;

            switch (dev.Model)
            {
                // 218
                case "218": _updateConfig = _218update;
                            iFTPUpdater.ScanDirForUpdateConfig(_218dir);
                     break;

                // 251
                case "251": _updateConfig = _251update;
                            iFTPUpdater.ScanDirForUpdateConfig(_251dir);
                     break;

                // 271
                case "271": _updateConfig = _271update;
                            iFTPUpdater.ScanDirForUpdateConfig(_271dir);
                     break;

                // MS200
                case "MS200": _updateConfig = _MS200update;
                            iFTPUpdater.ScanDirForUpdateConfig(_MS200dir);
                    break;

                // MS600
                case "MS600": _updateConfig = _MS600update;
                            iFTPUpdater.ScanDirForUpdateConfig(_MS600dir);
                    break;

                // ID40
                case "ID40": _updateConfig = _ID40update;
                            iFTPUpdater.ScanDirForUpdateConfig(_ID40dir);
                    break;

                // ID41
                case "ID41": _updateConfig = _ID41update;
                            iFTPUpdater.ScanDirForUpdateConfig(_ID41dir);
                    break;

            }

        }
        private void FoundDev(Dev dev)
		{
			// We don't ever want to display ourselves in the device list
			if (devicelist.Items.Contains(dev)) { return; }
			// AssignScript runs before this check, so a device whose script sets is_hidden_device
			// still gets a Script in _activescripts but no list entry.
			if (AssignScript(dev).is_hidden_device) { return; }

            showUpdate = false;

            // An update is offered only when a config was loaded for the model and the device
            // build is strictly below MatchVersionBelow. For example, with a threshold of 120,
            // build 118 qualifies and build 120 does not. Other models leave showUpdate false.
            switch (dev.Model)
            {

               

                // 218
                case "218": if (_218update != null)
                                if (dev.Version < _218update.MatchVersionBelow)
                                {
                                     if (!autoUpdate)
                                     {
                                         showUpdate = true;
                                     }
                                     else
                                     {
                                         auto_update(dev);
                                     }
                                }
                    break;

                // 251
                case "251": if (_251update != null)
                            if (dev.Version < _251update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;

                // 271
                case "271": if (_271update != null)
                            if (dev.Version < _271update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;

                // MS200
                case "MS200": if (_MS200update != null)
                            if (dev.Version < _MS200update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;

                // MS600
                case "MS600": if (_MS600update != null)
                            if (dev.Version < _MS600update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;

                // ID40
                case "ID40": if (_ID40update != null)
                            if (dev.Version < _ID40update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;

                // ID41
                case "ID41": if (_ID41update != null)
                            if (dev.Version < _ID41update.MatchVersionBelow)
                            {
                                if (!autoUpdate)
                                {
                                    showUpdate = true;
                                }
                                else
                                {
                                    auto_update(dev);
                                }
                            }
                    break;
            }
           
         	 

			// The new entry records whether an update is offered. Sorting is then rebuilt on the
			// "dev" property so that list order follows Dev's ordering.
			devicelist.Items.Add(new DeviceModel {dev = dev,updateAvaliable=showUpdate});
			devicelist.Items.SortDescriptions.Clear();
			devicelist.Items.SortDescriptions.Add(new SortDescription("dev", ListSortDirection.Ascending));
         
		}

		/// <summary>
		/// Picks the script source by configuration-type GUID, then by device-type GUID, and
		/// otherwise uses none. Every branch stores the new Script under dev.ID, replacing any
		/// earlier entry without disposing it, so callers that recreate a script dispose the old
		/// one first. The Script constructor runs the Lua code immediately.
		/// </summary>
		private Script AssignScript(Dev dev)
		{
			Console.WriteLine("found: model={0}", dev.Model);
			Console.WriteLine("       devicetype={0}", dev.DeviceTypeString);

            Console.WriteLine("System Version={0},", dev.DisplayVersion);
            Console.WriteLine("Device Build={0}", dev.Version);


			if (dev.ConfigurationType != null)
			{
				Console.WriteLine("       config={0}", dev.ConfigurationType.Value);
			}
			else
			{
				Console.WriteLine("       config=null");
			}
			Script script;
            // Find and apply the according lua script to the devices configuration.
			if (dev.ConfigurationType != null && _scriptcode.ContainsKey(dev.ConfigurationType.Value))
			{
				script = new Script(_lua, dev, this, _scriptcode[dev.ConfigurationType.Value]);
				_activescripts[dev.ID] = script;
			}
			else if (_scriptcode.ContainsKey(dev.DeviceType.ToGuid()))
			{
				script = new Script(_lua, dev, this, _scriptcode[dev.DeviceType.ToGuid()]);
				_activescripts[dev.ID] = script;
			}
			else
			{
				// Passing null code marks the Script as having no script, so its LoadUI completes
				// at once.
				script = new Script(_lua, dev, this, null);
				_activescripts[dev.ID] = script;
			}
			return script;
		}
		/// <summary>
		/// Finds list entries whose Dev is the same as the lost one, using ==. Each match's script
		/// is disposed, which runs its removed_handler, and its map entry is removed. If the lost
		/// device's panel is open, the panel is closed.
		/// </summary>
		private void LostDev(Dev dev)
		{
			Console.WriteLine("lost {0}/{1}", dev.Model, dev.DeviceTypeString);
            lostDevice.Clear();
			foreach (DeviceModel i in devicelist.Items)
			{
				if (i.dev == dev)
				{
					lostDevice.Add(i);
				}
			}
			foreach (var i in lostDevice)
			{
				devicelist.Items.Remove(i);
				if (_activescripts.ContainsKey(i.dev.ID))
				{
					_activescripts[i.dev.ID].Dispose();
					_activescripts.Remove(i.dev.ID);
				}
				if (_dev != null && i.dev.ID == _dev.ID)
				{
					_dev = null;
                    // _dev is cleared first so that ev_statuscancel sees no device. That stops it
                    // from disposing and recreating the script that was just removed.
                    ev_statuscancel(null, null);       
				}
			}
		}
		/// <summary>
		/// Starts the validate-then-save sequence in the script. The result returns later through
		/// save_ok or save_error.
		/// </summary>
		private void ev_applychanges(object sender, RoutedEventArgs e)
		{
			_activescripts[_dev.ID].SaveConfig();
		}
		/// <summary>
		/// Runs the Lua discard handler, then clears _dev before closing so that the script is not
		/// recreated. Calling ev_statuscancel also bumps _seq, which makes pending callbacks stale.
		/// </summary>
		private void ev_discardchanges(object sender, RoutedEventArgs e)
		{
			_activescripts[_dev.ID].DiscardConfig();
			_dev = null;
			ev_statuscancel(null, null);
		}
		/// <summary>
		/// Reached through finished_populating. When the script produced no config items and no
		/// actions, a "Nothing To Configure" status is shown instead of the panel.
		/// </summary>
		public void ShowDevice()
		{
			if (configlist.Items.Count == 0 &&
				actionslist.Items.Count == 0)
			{
				ShowStatus("Nothing To Configure", false, "OK");
				return;
			}
			else
			{
				HideStatus();
			}
			dim.Visibility = Visibility.Visible;
			status.Visibility = Visibility.Hidden;
			config.Visibility = Visibility.Visible;
		}
		public void HideStatus()
		{
			status.Visibility = Visibility.Hidden;
		}
		/// <summary>
		/// Shows the status overlay and hides the config panel. The progress indicator is collapsed
		/// rather than hidden, so it takes no space when false.
		/// </summary>
		public void ShowStatus(string msg, bool progress, string button)
		{
			dim.Visibility = Visibility.Visible;
			status.Visibility = Visibility.Visible;
			statusprogress.Visibility = (progress ? Visibility.Visible : Visibility.Collapsed);
			statustext.Text = msg;
			statuscancel.Content = button;
			config.Visibility = Visibility.Hidden;
		}
		/// <summary>
		/// Serves as the status button handler and is also called internally. Bumping _seq makes
		/// any in-flight callback from the current load stale. If a device was open, its script is
		/// disposed and rebuilt, dropping unsaved script-side state. Pressing OK after a successful
		/// save also arrives here with _dev set, so the script is rebuilt then too.
		/// </summary>
		private void ev_statuscancel(object sender, RoutedEventArgs e)
		{
			var dev = _dev;
			_dev = null;
			_seq++;
			dim.Visibility = Visibility.Hidden;
			if (dev != null)
			{
				// something went wrong or they somehow cancelled, recreate and discard any changes.
				_activescripts[dev.ID].Dispose();
				AssignScript(dev);	// recreate the device
			}
		}
		#region lua interface back to c#
		/// <summary>
		/// One Script exists per discovered device. While the Lua code runs, it stores its handlers
		/// on this object through the ELDELIN global. The lower-case members are the API that Lua
		/// calls, and the members under "interface to C#" are what the window calls.
		/// </summary>
		public class Script : INotifyPropertyChanged, IDisposable
		{
			Dev _d;
			Lua _lua;
			EditDevice _win;
			bool _disposed;
			bool _noscript;
			/// <summary>
			/// Runs removed_handler at most once; _disposed also makes later Lua callbacks return
			/// without doing anything.
			/// </summary>
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
			private void Dispose(bool disposing)
			{
				if (!_disposed)
				{
					if (removed_handler != null)
					{
						removed_handler.Call();
					}
					_disposed = true;
				}
			}
			/// <summary>
			/// The finalizer takes the same path, so removed_handler still runs if the object is
			/// collected before Dispose has been called.
			/// </summary>
			~Script()
			{
				Dispose(false);
			}
			/// <summary>
			/// Config items and actions are kept in creation order, which is the order LoadUI adds
			/// them to the lists.
			/// </summary>
			List<ConfigItem> _items = new List<ConfigItem>();
			List<ActionItem> _actions = new List<ActionItem>();
			Dictionary<string, ConfigObject> _objs = new Dictionary<string, ConfigObject>();

			Dictionary<Guid, DataGroup> _datagroups = new Dictionary<Guid, DataGroup>();

			/// <summary>
			/// Starts at -1. The window counter starts at 0 and only increases, so no callback
			/// matches until LoadUI has assigned a sequence.
			/// </summary>
			long _seq = -1;

			/// <summary>
			/// A null source marks the Script as having no script. Otherwise the code runs once,
			/// here, with ELDELIN bound to this object.
			/// </summary>
			internal Script(Lua lua, Dev d, EditDevice win, string scriptcode)
			{
				_lua = lua;
				_d = d;
				_win = win;
				if (scriptcode != null)
				{
					// The script stores its handlers by assigning to ELDELIN while it runs. The
					// global is cleared afterwards, so code run later cannot reach this Script
					// through it.
					_lua["ELDELIN"] = this;
					_lua.DoString(scriptcode);
					_lua["ELDELIN"] = null;
				}
				else
				{
					_noscript = true;
				}
			}
			#region interface back to lua
			/// <summary>
			/// Gives the script this process's own randomly generated device ID.
			/// </summary>
			public string my_id
			{
				get { return EditDevice.MyDeviceID.ToString(); }
			}
			public string serial_number
			{
				get { return _d.Serial.ToString(); }
			}
			public string device_id
			{
				get { return _d.ID.ToString(); }
			}
			public string device_type
			{
				get { return _d.DeviceType.ToString(); }
			}
            /// <summary>
            /// True for every model except "Ensemble", using an exact, case-sensitive comparison.
            /// </summary>
            public Boolean IsNotEnsemble()
            {
                Boolean isNotEnsemble = false;
                if(_d.Model != "Ensemble")
                {
                    isNotEnsemble = true;
                }
                return isNotEnsemble;
            }

            /// <summary>
            /// True only when the model is exactly "MD600".
            /// </summary>
            public Boolean IsMD600()
            {
                Boolean isMD600 = false;
                if (_d.Model == "MD600")
                {
                    isMD600 = true;
                }
                return isMD600;
            }
			/// <summary>
			/// LoadUI calls this without a null check whenever a script was supplied, so scripts
			/// are expected to assign it.
			/// </summary>
			public LuaFunction load_handler
			{
				get;
				set;
			}
			public LuaFunction save_config_handler
			{
				get;
				set;
			}
			public LuaFunction discard_config_handler
			{
				get;
				set;
			}
			public LuaFunction is_valid_handler
			{
				get;
				set;
			}
			public LuaFunction removed_handler
			{
				get;
				set;
			}
			/// <summary>
			/// Write-only properties forward to the Dev. For example, setting device_name replaces
			/// the Dev's DeviceTypeString.
			/// </summary>
			public bool is_main_device
			{
				set
				{
					_d.IsMainDevice = value;
				}
			}

			/// <summary>
			/// FoundDev reads this right after the constructor has run, so only a value set during
			/// the script's first run hides the device.
			/// </summary>
			public bool is_hidden_device
			{
				get;
				set;
			}

			public string device_name
			{
				set
				{
					_d.DeviceTypeString = value;
				}
			}
			/// <summary>
			/// Returns the same object for a repeated id and creates one on first request.
			/// </summary>
			public ConfigObject get_config_object(string id)
			{
				ConfigObject o;
				if (_objs.TryGetValue(id, out o))
				{
					return o;
				}
				o = new ConfigObject(id);
				_objs[id] = o;
				return o;
			}
			/// <summary>
			/// Linear search by id. The first request for an id appends a new item, so the order of
			/// first requests sets the display order.
			/// </summary>
			public ConfigItem get_config_item(string id)
			{
				foreach (var i in _items)
				{
					if (i.id == id) { return i; }
				}
				ConfigItem ci = new ConfigItem(id);
				_items.Add(ci);
				return ci;
			}
			/// <summary>
			/// Every call creates and records a new action; repeated calls are never merged.
			/// </summary>
			public ActionItem get_action_item()
			{
				var r = new ActionItem();
				_actions.Add(r);
				return r;
			}

			/// <summary>
			/// The string must decode through UID.DecodeGUID; otherwise the exception goes back to
			/// the Lua caller. Groups are memoized per decoded GUID.
			/// </summary>
			public DataGroup get_data_group(string guid)
			{
				Guid gg = UID.DecodeGUID(guid);
				DataGroup d;
				if (_datagroups.TryGetValue(gg, out d))
				{
					return d;
				}
				d = new DataGroup(gg);
				_datagroups[gg] = d;
				return d;
			}

			public delegate void InvalidHandlerCB(string err);
			/// <summary>
			/// The guard drops results from disposed scripts and from loads that are no longer
			/// current. For example, after LoadUI(3), a cancel moves the window to 4, and a late
			/// save_ok is then ignored.
			/// </summary>
			public void save_ok()
			{
				if (_disposed || _seq != _win._seq) { return; }
				_win.ShowStatus("Saved settings", false, "OK");
				_win.devicelist.Items.Refresh();
			}
			/// <summary>
			/// Used as the validation callback. An empty string means validation passed, and the
			/// save handler runs; any other text is shown as the save error.
			/// </summary>
			public void save_error(string s)
			{
				if (_disposed || _seq != _win._seq) { return; }
                if (s == "")
                {
                    save_config_handler.Call();
                }
                else {
					_win.ShowStatus("Error Saving Configuration\n" + s, false, "OK");
				}
			}
			#endregion
			#region interface to C#
			/// <summary>
			/// Registers save_error as the Lua global "____tempfunc" on every call and passes it to
			/// is_valid_handler. The script reports validity through that function.
			/// </summary>
			public void SaveConfig()
			{
				_win.ShowStatus("Saving...", true, "Cancel");
				var md = GetType().GetMethod("save_error");
				// Expose save_error to the Lua script as the validation callback.
                _lua.RegisterFunction("____tempfunc", this, md);

				is_valid_handler.Call(_lua["____tempfunc"]);

			}
			/// <summary>
			/// No sequence guard applies here; the Lua discard handler runs and the device list is
			/// refreshed.
			/// </summary>
			public void DiscardConfig()
			{
                discard_config_handler.Call();
				_win.devicelist.Items.Refresh();
			}
			public void failed_populating(string err)
			{
				if (_disposed || _seq != _win._seq) { return; }
				_win.ShowStatus(err, false, "OK");
			}
			public void finished_populating()
			{
				if (_disposed || _seq != _win._seq) { return; }
				_win.ShowDevice();
			}
			/// <summary>
			/// Records the load's sequence number and rebuilds both lists from this Script's items,
			/// setting each widget's ConfigItem before it is added. A script-less device finishes
			/// at once, and because its lists are empty the window shows "Nothing To Configure".
			/// Otherwise "Loading..." is shown until the script calls finished_populating or
			/// failed_populating.
			/// </summary>
			public void LoadUI(long seq)
			{
				_seq = seq;
				_win.configlist.Items.Clear();
				foreach (var i in _items)
				{
					i.widget.ConfigItem = i;
					_win.configlist.Items.Add(i.widget);
				}
				_win.actionslist.Items.Clear();
				foreach (var a in _actions)
				{
					_win.actionslist.Items.Add(a);
				}
				_win.config.DataContext = this;
				if (_noscript)
				{
					finished_populating();
					return;
				}
				_win.ShowStatus("Loading...", true, "Cancel");
				load_handler.Call();
			}

			public Dev Device
			{
				get { return _d; }
			}

			public event PropertyChangedEventHandler PropertyChanged;
			/// <summary>
			/// Public, so Lua code holding this object can raise change notifications for bindings
			/// on the config panel.
			/// </summary>
			public void RaisePropertyChanged(string propertyName)
			{
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
			}
			#endregion
		}
		#endregion
		/// <summary>
		/// A new random ID is generated each time the process starts. It is static, so every window
		/// and Script share it.
		/// </summary>
		public static Eldelin.IPNP.Device MyDeviceID = new Eldelin.IPNP.Device(Guid.NewGuid());
		/// <summary>
		/// Window-wide load counter, incremented on each selection and each cancel; Script
		/// callbacks compare against it.
		/// </summary>
		long _seq = 0;
		/// <summary>
		/// Parameterless delegate type that the anonymous methods are cast to, so they can be
		/// passed to Dispatcher.BeginInvoke.
		/// </summary>
		private delegate void D();



        /// <summary>
        /// Parses "key: value" lines. Blank lines and lines starting with # are skipped, and
        /// unknown keys are ignored. If a key repeats, the later value wins. Fields that are never
        /// mentioned keep their defaults.
        /// </summary>
        public UpdateConfig AddUpdateConfigFromTextReader(TextReader sr)
        {
                UpdateConfig _update = new UpdateConfig();
             
            
                string line;

                while ((line = sr.ReadLine()) != null)
                {
                    if (!line.Trim().StartsWith("#") && !(line.Trim() == ""))
                    {
                        // Splitting at the first colon only lets values contain colons; for
                        // example, "updatefilename: C:\fw\a.mfu" keeps the path whole. A line with
                        // no colon yields one element, so reading tmp[1] throws
                        // IndexOutOfRangeException.
                        var tmp = line.Split(new char[] { ':' }, 2);
                        tmp[0] = tmp[0].Trim().ToLower();
                        tmp[1] = tmp[1].Trim();
                        switch (tmp[0])
                        {
                            case "action":
                                // Only "reboot" and "update" are accepted, compared
                                // case-sensitively; any other value throws FormatException.
                                switch (tmp[1])
                                {
                                    case "reboot":
                                        _update.Action = tmp[1];
                                        break;
                                    case "update":
                                        _update.Action = tmp[1];
                                        break;
                                    default:
                                        throw new FormatException("unknown action: " + tmp[1]);
                                }
                                break;
                            case "serial":
                                _update.MatchSerial = new Eldelin.IPNP.Serial(tmp[1]);
                                break;
                            case "device":
                                _update.MatchDevice = new Eldelin.IPNP.Device(tmp[1]);
                                break;
                            case "devicetype":
                                _update.MatchDeviceType = new Eldelin.IPNP.Device(tmp[1]);
                                break;
                            case "version":
                                // Convert.ToInt32 throws on non-numeric text. The value becomes
                                // the exclusive threshold that FoundDev compares device builds
                                // against.
                                _update.MatchVersionBelow = Convert.ToInt32(tmp[1]);
                                break;
                            case "onlyupdateonce":
                                // Only the exact text "1" enables this; "true" or "yes" leave it
                                // false.
                                _update.OnlyUpdateOnce = tmp[1] == "1";
                                break;
                            case "updatereason":
                                _update.UpdateReason = tmp[1];
                                break;
                            // A relative path is resolved against the process's current directory,
                            // not the config file's folder. A missing file throws, wrapped with
                            // the file name. Only the name and size are stored now; the stream
                            // delegate opens the file anew on each call.
                            case "updatefilename":
                                var fn = tmp[1];
                                try
                                {
                                    var fileinfo = new FileInfo(fn);
                                    if (!fileinfo.Exists) { throw new Exception("updatefilename [" + fn + "] doesn't exist"); }
                                    _update.UpdateFileName = fileinfo.Name;
                                    _update.UpdateFileSize = fileinfo.Length;
                                    _update.UpdateFileStream = delegate()
                                    {
                                        return System.IO.File.OpenRead(fn);
                                    };
                                }
                                catch (Exception e)
                                {
                                    throw new Exception("failed to load update file[" + fn + "]", e);
                                }
                                break;
                        }
                    }
                }

                return _update;
        }
    }
    
}
