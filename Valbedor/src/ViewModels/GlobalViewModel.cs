/*
 * Holds the state for the top menu, the source list and the editor for custom app links, and
 * launches music apps by name. OpenApp picks a case by name. For a named service it asks the
 * platform dependency service whether the app is installed, then opens either the app's URI scheme
 * or a store page, depending on the platform. For the three custom slots it opens the URL stored
 * in Xamarin.Essentials Preferences or shows the editor when that URL is empty. ShowTopMenu and
 * ShowSourceList each hide the other panel before flipping their own.
 */
using System;
using MvvmHelpers;
using Xamarin.Forms;
using Xamarin.Essentials;
using Valbedor.Views;



namespace Valbedor.ViewModels
{
    public class GlobalViewModel : BaseViewModel
    {
        /// <summary>
        /// Filled by the installation checks in OpenApp and read only inside the same case that
        /// sets them.
        /// </summary>
        private bool RoonInstalled;
        private bool EldelinInstalled;
        private bool SonosInstalled;
        private bool TidalInstalled;
        /// <summary>
        /// Set at construction and refreshed each time the Spotify case runs, so bound views see
        /// the latest check.
        /// </summary>
        private bool spotifyInstalled;
        public bool SpotifyInstalled
        {
            get => spotifyInstalled;
            set => SetProperty(ref spotifyInstalled, value);
        }

        private string versionBuild;
        public string VersionBuild
        {
            get => versionBuild;
            set => SetProperty(ref versionBuild, value);
        }

        private bool topMenu_IsVisible;
        public bool TopMenu_IsVisible
        {
            get => topMenu_IsVisible;
            set => SetProperty(ref topMenu_IsVisible, value);
        }

        private bool sourceList_IsVisible;
        public bool SourceList_IsVisible
        {
            get => sourceList_IsVisible;
            set => SetProperty(ref sourceList_IsVisible, value);
        }

        /// <summary>
        /// The setter also raises changes for the three custom URLs, because their own setters do
        /// not notify. Showing the editor therefore makes bound views re-read the stored values.
        /// </summary>
        private bool editURL_IsVisible;
        public bool EditURL_IsVisible
        {
            get => editURL_IsVisible;
            set
            {
                SetProperty(ref editURL_IsVisible, value);
                OnPropertyChanged(nameof(appURL_1));
                OnPropertyChanged(nameof(appURL_2));
                OnPropertyChanged(nameof(appURL_3));
            }
        }

        /// <summary>
        /// The preference key is the property name, for example "appURLName_1", and the value is ""
        /// when nothing was stored. Renaming the property changes the key, and values saved under
        /// the old key are no longer read.
        /// </summary>
        public string appURLName_1
        {
            get => Preferences.Get(nameof(appURLName_1), "");
            set
            {
                Preferences.Set(nameof(appURLName_1), value);
                OnPropertyChanged(nameof(appURLName_1));
            }
        }
        /// <summary>
        /// Writes go straight to Preferences without a change notification; EditURL_IsVisible
        /// raises it instead.
        /// </summary>
        public string appURL_1
        {
            get => Preferences.Get(nameof(appURL_1), "");
            set => Preferences.Set(nameof(appURL_1), value);
        }

        public string appURLName_2
        {
            get => Preferences.Get(nameof(appURLName_2), "");
            set
            {
                Preferences.Set(nameof(appURLName_2), value);
                OnPropertyChanged(nameof(appURLName_2));
            }
        }
        /// <summary>
        /// Stored under the key "appURL_2", with the same empty default and no change notification
        /// as the first slot.
        /// </summary>
        public string appURL_2
        {
            get => Preferences.Get(nameof(appURL_2), "");
            set => Preferences.Set(nameof(appURL_2), value);
        }

        public string appURLName_3
        {
            get => Preferences.Get(nameof(appURLName_3), "");
            set
            {
                Preferences.Set(nameof(appURLName_3), value);
                OnPropertyChanged(nameof(appURLName_3));
            }
        }
        /// <summary>
        /// Stored under the key "appURL_3"; Custom_3 opens this value or shows the editor when it
        /// is empty.
        /// </summary>
        public string appURL_3
        {
            get => Preferences.Get(nameof(appURL_3), "");
            set => Preferences.Set(nameof(appURL_3), value);
        }
        



        /// <summary>
        /// VersionBuild joins the two AppInfo strings, for example "2.1.0" and "45" give "2.1.0
        /// Build: 45". A platform implementation of IDependencyIsAppInstalled has to be registered
        /// before this runs, because its result is used directly.
        /// </summary>
        public GlobalViewModel()
        {
            VersionBuild = $"{AppInfo.VersionString} Build: {AppInfo.BuildString}";

            SpotifyInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsSpotifyAppInstalled();
        }


        /// <summary>
        /// async void, so any exception that escapes a case is raised on the synchronization
        /// context. Most cases catch their own errors; Eldelin has no try block.
        /// </summary>
        public async void OpenApp(string appName)
        {
            // A name that matches no case skips the switch and goes straight to the iOS menu
            // toggle at the end.
            switch (appName)
            {
                #region Roon
                case "Roon":
                    try
                    {
                        RoonInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsRoonAppInstalled();

                        // On iOS the app's URI scheme is opened directly; the inner catch turns a
                        // failed launch into an alert instead of a log entry.
                        if (Device.RuntimePlatform == "iOS")
                        {
                            try
                            {
                                await Launcher.OpenAsync(new Uri("roon://"));
                            }
                            catch (Exception ex)
                            {
                                var x = ex;
                                await Application.Current.MainPage.DisplayAlert("Failed to open Roon", "", "OK");
                            }
                        }


                        // On Android, an installed app is opened through the platform service;
                        // otherwise a store link is opened.
                        if (Device.RuntimePlatform == "Android")
                        {
                            if (RoonInstalled)
                            {
                                DependencyService.Get<IDependencyIsAppInstalled>().OpenRoon();
                            }
                            else
                            {
                                await Launcher.OpenAsync(new Uri("market://details?id=com.spotify.music"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    break;
                #endregion

                #region Spotify
                case "Spotify":
                    try
                    {
                        SpotifyInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsSpotifyAppInstalled();
                        
                        if (Device.RuntimePlatform == "iOS")
                        {
                            try
                            {
                                await Launcher.OpenAsync(new Uri("spotify://"));
                            }
                            catch (Exception ex)
                            {
                                var x = ex;
                                await Application.Current.MainPage.DisplayAlert("Failed to open Spotify", "", "OK");
                            }
                        }


                        // On Android the app is opened through its own scheme when installed, and
                        // a store page otherwise. Any exception on this path is swallowed by the
                        // empty catch.
                        if (Device.RuntimePlatform == "Android")
                        {
                            if (SpotifyInstalled)
                            {
                                await Launcher.OpenAsync(new Uri("spotify:open"));
                            }
                            else
                            {
                                await Launcher.OpenAsync(new Uri("market://details?id=com.spotify.music"));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;
                #endregion

                #region Eldelin
                // Only an iOS branch exists, so on Android this case does nothing.
                case "Eldelin":
                    EldelinInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsEldelinAppInstalled();


                    if (Device.RuntimePlatform == "iOS")
                    {
                        if (EldelinInstalled)
                        {
                            await Launcher.OpenAsync(new Uri("eldelin://"));
                        }
                        else
                        {
                            await Launcher.OpenAsync(new Uri("https://apps.apple.com/app/eldelin/id348003289"));
                        }
                    }
                    break;
                #endregion

                #region Sonos
                case "Sonos":
                    try
                    {
                        // Both platforms choose between the Sonos scheme and a store page;
                        // failures are only written to the console.
                        SonosInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsSonosAppInstalled();


                        if (Device.RuntimePlatform == "iOS")
                        {
                            if (SonosInstalled)
                            {
                                await Launcher.OpenAsync(new Uri("sonos://"));
                            }
                            else
                            {
                                await Launcher.OpenAsync(new Uri("https://apps.apple.com/app/sonos-controller/id293523031"));
                            }
                        }


                        if (Device.RuntimePlatform == "Android")
                        {
                            if (SonosInstalled)
                            {
                                await Launcher.OpenAsync(new Uri("sonos:open"));
                            }
                            else
                            {
                                await Launcher.OpenAsync(new Uri("market://details?id=com.sonos.acr"));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    break;
                #endregion

                #region Tidal
                case "Tidal":
                    try
                    {
                        // Same pattern as Spotify: an alert for a failed scheme launch on iOS, and
                        // a choice between app and store on Android.
                        TidalInstalled = DependencyService.Get<IDependencyIsAppInstalled>().IsTidalAppInstalled();


                        if (Device.RuntimePlatform == "iOS")
                        {
                            try
                            {
                                await Launcher.OpenAsync(new Uri("tidal://"));
                            }
                            catch (Exception ex)
                            {
                                var x = ex;
                                await Application.Current.MainPage.DisplayAlert("Failed to open TIDAL", "", "OK");
                            }
                        }


                        if (Device.RuntimePlatform == "Android")
                        {
                            if (TidalInstalled)
                            {
                                await Launcher.OpenAsync(new Uri("tidal:open"));
                            }
                            else
                            {
                                await Launcher.OpenAsync(new Uri("market://details?id=com.aspiro.tidal"));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    break;
                #endregion

                #region Custom_1
                case "Custom_1":
                    try
                    {
                        // An empty slot opens the editor flag instead of launching. A stored value
                        // that is not an absolute URI, such as "myapp" with no scheme, makes the
                        // Uri constructor throw, and the catch shows an alert.
                        if (String.IsNullOrEmpty(this.appURL_1))
                        {
                            EditURL_IsVisible = true;
                        }
                        else
                        {
                            await Launcher.OpenAsync(new Uri(this.appURL_1));
                        }
                    }
                    catch (Exception)
                    {
                        await Application.Current.MainPage.DisplayAlert("Invalid App Switching URL", "", "OK");
                    }
                    break;
                #endregion

                #region Custom_2
                case "Custom_2":
                    try
                    {
                        // Same handling as the first slot, reading the "appURL_2" preference.
                        if (String.IsNullOrEmpty(this.appURL_2))
                        {
                            EditURL_IsVisible = true;
                        }
                        else
                        {
                            await Launcher.OpenAsync(new Uri(this.appURL_2));
                        }
                    }
                    catch (Exception)
                    {
                        await Application.Current.MainPage.DisplayAlert("Invalid App Switching URL", "", "OK");
                    }
                    break;
                #endregion

                #region Custom_3
                case "Custom_3":
                    try
                    { 
                        // Same handling as the first slot, reading the "appURL_3" preference.
                        if (String.IsNullOrEmpty(this.appURL_3))
                        {
                            EditURL_IsVisible = true;
                        }
                        else
                        {
                            await Launcher.OpenAsync(new Uri(this.appURL_3));
                        }
                        
                    }
                    catch (Exception)
                    {
                        await Application.Current.MainPage.DisplayAlert("Invalid App Switching URL", "", "OK");
                    }
                    break;
                    #endregion
            }

            // Runs after every case, including unknown names. Because ShowTopMenu toggles, an open
            // menu closes and a closed one opens.
            if (Device.RuntimePlatform == "iOS")
            {
                ShowTopMenu();
            }

        }

        #region Menu Controls
        /// <summary>
        /// Hiding the source list first means that, after either toggle method, at most one of the
        /// two panels is visible.
        /// </summary>
        public void ShowTopMenu()
        {
            SourceList_IsVisible = false;
            TopMenu_IsVisible = !TopMenu_IsVisible;
        }

        public void ShowSourceList()
        {
            TopMenu_IsVisible = false;
            SourceList_IsVisible = !SourceList_IsVisible;
        }

        /// <summary>
        /// Setting the flag first refreshes the URL bindings. The editor page then shares this
        /// instance as its binding context, and the push is posted to the main thread.
        /// </summary>
        public void ShowEditURL()
        {
            EditURL_IsVisible = true;
            Page newPage = new EditAppUrl();
            newPage.BindingContext = this;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await App.Current.MainPage.Navigation.PushAsync(newPage);
            });
        }
        #endregion
    }
}
