/*
 * Holds an About page's title and a command that opens a fixed web address in the browser through
 * Device.OpenUri.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;
using MvvmHelpers;

namespace Valbedor.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        public AboutViewModel()
        {
            Title = "About";
            OpenWebCommand = new Command(() => Device.OpenUri(new Uri("https://xamarin.com/platform")));
        }

        public ICommand OpenWebCommand { get; }
    }
}
