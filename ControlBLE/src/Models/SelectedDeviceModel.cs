/*
 * Holds the currently chosen product, device name and a fetching flag in one process-wide
 * instance, so any code reading Instance sees the same values and gets the same change
 * notifications.
 */
using Plugin.BLE.Abstractions.Contracts;
using MvvmHelpers;

namespace ControlBLE.Models
{
    public class SelectedDeviceModel: BaseViewModel
    {
        /// <summary>
        /// The private constructor keeps Instance as the only object.
        /// </summary>
        private SelectedDeviceModel() { }
        private static readonly SelectedDeviceModel instance = new SelectedDeviceModel();
        public static SelectedDeviceModel Instance { get { return instance; } }

        string selectedProduct;
        public string SelectedProduct { get { return selectedProduct; } set { SetProperty(ref selectedProduct, value); } }

        string selectedDeviceName;
        public string SelectedDeviceName { get { return selectedDeviceName; } set { SetProperty(ref selectedDeviceName, value); } }

        bool isFetching;
        public bool IsFetching { get { return isFetching; } set { SetProperty(ref isFetching, value); } }

    }
}
