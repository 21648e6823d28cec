/*
 * Plain pair of a success flag and an item string, with no change notification because it does not
 * derive from BaseViewModel.
 */
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class ConfigurationStoreResponse
    {
        public bool Successful { get; set; }
        public string Item { get; set; }
    }
}
