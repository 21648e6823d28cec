/*
 * Holds app settings shared through the static Instance: the theme choice and the BLE and TCP
 * switches, most of them stored in Xamarin.Essentials Preferences so they persist across launches.
 * SetTheme_Command stores the chosen theme string, and SetTheme resolves it to one of two resource
 * dictionaries. The chosen dictionary is swapped into the application's merged dictionaries, and
 * DarkTheme is updated to match. Changing either BLE switch also resets the BLE connections of
 * ControlManagerViewModel.Instance.
 */
using MvvmHelpers;
using Valbedor.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor
{
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Created during type initialization; the public constructor still allows other instances,
        /// and each reads the same Preferences keys.
        /// </summary>
        private static SettingsViewModel instance = new SettingsViewModel();

        public static SettingsViewModel Instance { get { return instance; } }


        #region < Properties >
        #region COMMANDS

        public ICommand SetTheme_Command { get; set; }

        #endregion

        public string ThemeSetting
        {
            // Returns Device when nothing has been stored yet.
            get => Preferences.Get("ThemeSetting", "Device");
            set
            {
                Preferences.Set("ThemeSetting", value);
                OnPropertyChanged();
            }
            
        }

        /// <summary>
        /// Kept in memory only and not persisted; it records which dictionary was last applied.
        /// </summary>
        bool darkTheme = new bool();
        public bool DarkTheme
        {
            get => darkTheme;
            set => SetProperty(ref darkTheme, value);
        }

        //BLE page
        public bool EnableBLEDiscovery
        {
            get => Preferences.Get("EnableBLEDiscovery", true);
            set
            {
                Preferences.Set("EnableBLEDiscovery",value);
                OnPropertyChanged();
                // The value is stored before the reset, so the preference already holds the new
                // value when connections are reset.
                ControlManagerViewModel.Instance.BLE_ResetConnections();
            }
        }

        public bool EnableBLEAutoConnect
        {
            get => Preferences.Get("EnableBLEAutoConnect", true);
            set
            {
                Preferences.Set("EnableBLEAutoConnect",value);
                OnPropertyChanged();
                ControlManagerViewModel.Instance.BLE_ResetConnections();
            }
        }

        public bool BLELocationError
        {
            get => Preferences.Get("BLELocationError", false);
            // Stored without raising PropertyChanged, so bound views are not told when it changes.
            set
            {
                Preferences.Set("BLELocationError", value);
            }
        }

        //TCP page
        public bool EnableTCPDiscovery
        {
            get => Preferences.Get("EnableTCPDiscovery", true);
            set
            {
                Preferences.Set("EnableTCPDiscovery",value);
                OnPropertyChanged();
            }
        }


        #endregion
        #region Constructor
        public SettingsViewModel()
        {
            SetTheme_Command = new Command<string>(SwitchTheme);
        }
        #endregion
        #region Methods

        public void SetTheme()
        {
            // Device follows the OS theme: AppTheme Dark gives the dark dictionary and every other
            // AppTheme gives light. Any stored value other than Device or Dark also gives light.
            if(ThemeSetting == "Device")
            {
                switch (AppInfo.RequestedTheme)
                {
                    case AppTheme.Dark:
                        SetDarkTheme();
                        break;

                    case AppTheme.Light:
                        SetLightTheme();
                        break;
                    case AppTheme.Unspecified:
                        SetLightTheme();
                        break;
                    default:
                        SetLightTheme();
                        break;
                }
            }
            else if (ThemeSetting == "Dark")
            {
                SetDarkTheme();
            }
            else
            {
                SetLightTheme();
            }
        }

        void SwitchTheme(String value)
        {
            // The command parameter is persisted first and then applied, so the choice survives
            // restarts.
            ThemeSetting = value;
            SetTheme();
        }

        public void SetDarkTheme()
        {
           ICollection<ResourceDictionary> mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                                     
            if (mergedDictionaries != null)
            {
                // Clearing removes every merged dictionary, not just a previous theme, before the
                // new one is added. When the collection is null nothing changes, DarkTheme
                // included.
                mergedDictionaries.Clear();
                            
                mergedDictionaries.Add(new DarkTheme());
                DarkTheme = true;
            }            
        }

        public void SetLightTheme()
        {
            ICollection<ResourceDictionary> mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            
            if (mergedDictionaries != null)
            {
                // Same replacement as SetDarkTheme, with the light dictionary and DarkTheme set to
                // false.
                mergedDictionaries.Clear();
                
                mergedDictionaries.Add(new WhiteTheme());
                DarkTheme = false;
            }            
        }
        #endregion
    }
}
