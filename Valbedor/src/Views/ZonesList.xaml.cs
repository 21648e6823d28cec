/*
 * Code-behind for a page where the user picks a device, types a zone name and IP, and saves or
 * deletes zones through the view model read from the binding context. The picker's first entry is
 * a placeholder: while it is selected the name and IP entries are disabled and the form is dimmed,
 * and any other choice enables and brightens it. The view model is read in OnAppearing, so save
 * and delete reach no command until it has been found. Saving builds a ZoneItem from the three
 * inputs, resets the form and hides the top menu.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Valbedor.ViewModels;
using Valbedor.Models;

namespace Valbedor.Views
{
    public partial class ZonesList : ContentPage
    {
        /// <summary>
        /// Null until OnAppearing runs, or when the binding context is not a
        /// ControlManagerViewModel.
        /// </summary>
        ControlManagerViewModel vm;

        //The list is created in code so that "Select a Device" is shown as the first item.
        List<string> deviceList = new List<string> { "Select a Device", "218", "251", "271", "808", "818", "861", "Ultra DAC", "Ellipse" };

        public ZonesList()
        {
            InitializeComponent();
            devicePicker.ItemsSource = deviceList;
            // The handler is attached afterwards, so this selection does not fire it and the
            // dimmed state is set by hand below.
            devicePicker.SelectedIndex = 0;

            //Event handler for when the user changes the selection.
            devicePicker.SelectedIndexChanged += DevicePicker_SelectedIndexChanged;

            zoneNameLabel.Opacity = 0.3;
            zoneIPLabel.Opacity = 0.3;
            zoneName.Opacity = 0.6;
            zoneIP.Opacity = 0.6;
            saveButton.Opacity = 0.3;

            zoneName.IsEnabled = false;
            zoneIP.IsEnabled = false;
        }

        private void DevicePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 is the placeholder, for example; index 2 ("251") takes the else branch and
            // enables the entries.
            if (devicePicker.SelectedIndex == 0)
            {
                zoneNameLabel.Opacity = 0.3;
                zoneIPLabel.Opacity = 0.3;
                zoneName.Opacity = 0.6;
                zoneIP.Opacity = 0.6;
                saveButton.Opacity = 0.3;

                zoneName.IsEnabled = false;
                zoneIP.IsEnabled = false;
            }
            else
            {
                zoneNameLabel.Opacity = 1;
                zoneIPLabel.Opacity = 1;
                zoneName.Opacity = 1;
                zoneIP.Opacity = 1;
                saveButton.Opacity = 1;

                zoneName.IsEnabled = true;
                zoneIP.IsEnabled = true;
            }
        }

        protected override void OnAppearing()
        {
            vm = BindingContext as ControlManagerViewModel;
        }

        async void OnSaveClicked(object sender, EventArgs e)
        {
            ZoneItem newZone = new ZoneItem();

            // SelectedItem is one of the deviceList strings.
            newZone.Device = devicePicker.SelectedItem.ToString();
            newZone.Name = zoneName.Text;
            newZone.IP = zoneIP.Text;

            if(vm != null && vm.SaveToZoneListCommand.CanExecute(null))
            {
                vm.SaveToZoneListCommand.Execute(newZone);
            }

            // When the index was not already 0, this fires DevicePicker_SelectedIndexChanged,
            // which dims and disables the form again.
            devicePicker.SelectedIndex = 0;
            zoneName.Text = "";
            zoneIP.Text = "";

            // Runs even when the command could not execute, so the fields are reset and the menu
            // is hidden (when a view model is present) regardless of whether the zone was saved.
            if (vm != null)
            {
                vm.TopMenu_IsVisible = false;
            }
        }

        async void OnCancelClicked(object sender, EventArgs e)
        {
            zoneName.Text = "";
            zoneIP.Text = "";

            // Hides the menu just as a save does, but stores nothing.
            vm.TopMenu_IsVisible = false;
        }

        public async void OnDelete(object sender, EventArgs e)
        {
            // The context-menu item's CommandParameter is passed unchanged to the delete command.
            var mi = ((MenuItem)sender);
            // DisplayAlert returns true only when OK is chosen.
            if (await DisplayAlert("Remove Zone", "", "OK", "Cancel"))
            {
                if (vm != null && vm.DeleteFromZoneListCommand.CanExecute(null))
                {
                    vm.DeleteFromZoneListCommand.Execute(mi.CommandParameter);
                }
            }
        }
    }
}
