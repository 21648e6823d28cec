/*
 * Turns slider and button events into MenuItem values, keyed by the control's ClassId, and hands
 * them to commands on the ControlViewModel set as BindingContext. The shared menu field holds the
 * latest item. Value changes and button clicks replace it, and drag end sends it, so a drag
 * reports its final slider value.
 */
using System;
using Xamarin.Forms;
using Valbedor.Models;
using Valbedor.ViewModels;

namespace Valbedor.Views
{
    public partial class Menus : ContentPage
    {
        // holds the command parameter for a change event
        ControlTCP.Models.MenuItem menu = new ControlTCP.Models.MenuItem();

        public Menus()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Value changed event for a slider, generates and executes the appropriate command 
        /// </summary>
        private void OnSliderValueChanged(object sender, ValueChangedEventArgs args)
        {
            Slider slider = (Slider)sender;
            menu = new ControlTCP.Models.MenuItem();
            menu.MenuKey = slider.ClassId;
            // Convert.ToInt32 rounds a double to the nearest integer, with ties going to the even
            // one, so 2.5 becomes 2 and 3.5 becomes 4.
            menu.MenuRaw = Convert.ToInt32(args.NewValue);

            // The cast throws if BindingContext is another type.
            var _viewmodel = (ControlViewModel)BindingContext;
            if (_viewmodel.MSV_Command.CanExecute(menu)) { _viewmodel.MSV_Command.Execute(menu); }
        }
        
        /// <summary>
        /// DragCompleted event for a slider, generates and executes the appropriate command 
        /// </summary>
        private void SliderDragEnd(object sender, EventArgs e)
        {
            var _viewmodel = (ControlViewModel)BindingContext;
            // Sends the item stored by the most recent value change or click rather than building
            // a new one.
            if (_viewmodel.MSV_End_Command.CanExecute(menu)) { _viewmodel.MSV_End_Command.Execute(menu); }
        }

        private void SliderDragStart(object sender, EventArgs e)
        {
            var _viewmodel = (ControlViewModel)BindingContext;
            // Drag start carries no item, so its command receives null.
            if (_viewmodel.MSV_Start_Command.CanExecute(null)) { _viewmodel.MSV_Start_Command.Execute(null); }
        }

        private void MenuButton_Clicked(object sender, System.EventArgs e)
        {
            Button btn = (Button) sender;
            menu = new ControlTCP.Models.MenuItem();
            menu.MenuKey = btn.ClassId;
            // Convert.ToInt32 turns a null CommandParameter into 0 and parses a numeric string
            // such as "3".
            menu.MenuRaw = Convert.ToInt32(btn.CommandParameter);

            var _viewmodel = (ControlViewModel)BindingContext;
            if (_viewmodel.MSV_Button_Command.CanExecute(menu)) { _viewmodel.MSV_Button_Command.Execute(menu); }
        }

    }
}
