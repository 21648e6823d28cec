/*
 * Drives a wizard step where the user picks a system configuration from one of two pickers, each
 * with its own list of choices. On each pick the handler hides that picker's panels and the shared
 * prompt, shows the one panel for the chosen index, and for most choices plays its animation. It
 * also records the number later passed on, and enables Next only when a real choice is selected.
 * Clicking Next hands that number to the view model's navigation command, so a choice must be made
 * before Next does anything useful.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Valbedor.ViewModels.ControlBLE;

namespace Valbedor.Views.BLE
{
    public partial class Wizard_Connections : ContentPage
    {
        /// <summary>
        /// Passed to the next step. It is 0 for the DSP and non-Valbedor choices and 1 for other
        /// Valbedor products. It keeps its last value if the prompt is re-selected, but Next is
        /// then disabled.
        /// </summary>
        int type;
        /// <summary>
        /// Index 0 of each list is the prompt. The other positions must stay in step with the index
        /// checks in the matching handler.
        /// </summary>
        List<String> configuration_210 = new List<string>() { "Select Your System Configuration", "Direct To Valbedor DSP Loudspeakers", "To Other Valbedor Products", "To A Non-Valbedor Equipment" };
        List<String> configuration_B12 = new List<string>() { "Select Your System Configuration", "Direct To Valbedor DSP Loudspeakers", "To Other Valbedor Products" };

        public Wizard_Connections()
        {
            InitializeComponent();
            
            picker_210.ItemsSource = configuration_210;
            picker_210.SelectedIndex = 0;
            // The handler is attached after the initial SelectedIndex assignment, so setting up
            // the prompt does not go through the handler.
            picker_210.SelectedIndexChanged += Picker_210_SelectedIndexChanged;

            picker_B12.ItemsSource = configuration_B12;
            picker_B12.SelectedIndex = 0;
            picker_B12.SelectedIndexChanged += Picker_B12_SelectedIndexChanged;
        }

        void Picker_210_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Hiding everything first means only the panel for the new index is left visible. An
            // index outside 0–3, such as -1, leaves all four hidden.
            SelectSystem.IsVisible = false;
            ValbedorDSP.IsVisible = false;
            ValbedorController.IsVisible = false;
            ValbedorCoax.IsVisible = false;

            if (picker_210.SelectedIndex == 0)
            {
                SelectSystem.IsVisible = true;
            }
            else if (picker_210.SelectedIndex == 1)
            {
                ValbedorDSP.IsVisible = true;
                Animation_ValbedorDSP.Play();
                type = 0;
            }
            else if (picker_210.SelectedIndex == 2)
            {
                ValbedorController.IsVisible = true;
                Animation_ValbedorController.Play();
                type = 1;
            }
            else if (picker_210.SelectedIndex == 3)
            {
                ValbedorCoax.IsVisible = true;
                Animation_ValbedorCoax.Play();
                type = 0;
            }

            // Example: picking "To A Non-Valbedor Equipment" (index 3) shows ValbedorCoax, sets
            // type to 0 and enables Next. Returning to the prompt disables Next again.
            if (picker_210.SelectedIndex == 0)
            {
                button_Next.IsEnabled = false;
            }
            else
            {
                button_Next.IsEnabled = true;
            }
        }

        void Picker_B12_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same pattern as the 210 picker, with two choices and no animations.
            SelectSystem.IsVisible = false;
            ValbedorDSP_B12.IsVisible = false;
            ValbedorController_B12.IsVisible = false;

            if (picker_B12.SelectedIndex == 0)
            {
                SelectSystem.IsVisible = true;
            }
            else if (picker_B12.SelectedIndex == 1)
            {
                ValbedorDSP_B12.IsVisible = true;
                type = 0;
            }
            else if (picker_B12.SelectedIndex == 2)
            {
                ValbedorController_B12.IsVisible = true;
                type = 1;
            }

            if (picker_B12.SelectedIndex == 0)
            {
                button_Next.IsEnabled = false;
            }
            else
            {
                button_Next.IsEnabled = true;
            }
        }

        void Clicked_Next(System.Object sender, EventArgs args)
        {
            // Assumes the page's BindingContext has been set to a WizardViewModel.
            var _bindingContext = (WizardViewModel)BindingContext;

            if (_bindingContext.Navigate_DeviceNameCommand.CanExecute(null))
            {
                // The command receives the type from the last real selection.
                _bindingContext.Navigate_DeviceNameCommand.Execute(type);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        void Handle_OnFinish(object sender, EventArgs e)
        {
        }
    }
}
