using System;

using Xamarin.Forms;

namespace Valbedor
{
    public static class GlobalUtils
    {
        /// <summary>
        /// Will uppercase first character
        /// </summary>
        /// <param name="s">Insert String to Uppercase first character</param>
        public static string UppercaseFirst(string s)
        {
            // Check for empty string.  
            if (string.IsNullOrEmpty(s))
            {
                // Null input also returns an empty string, so callers never receive null back.
                return string.Empty;
            }
            // Return char and concat substring.  
            return char.ToUpper(s[0]) + s.Substring(1);
        }
        /// <summary>
        /// Display Store response error
        /// </summary>
        public static void StoreError()
        {
            // Alerts must run on the main thread, so this is safe to call from BLE or network
            // callbacks.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Store Error", "Store response return an error", "OK");
            });
        }
        /// <summary>
        /// Display command response error
        /// </summary>
        public static void CommandError()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Command Error", "Command response return an error", "OK");
            });
        }
    }
}
