/*
 * Shows a control page whose bindings and commands all point at the shared
 * ControlManagerViewModel.Instance, with discovered devices rendered by DeviceTemplate items that
 * receive this page. Each time the page appears it asks the view model to resume the last
 * connection. On tablets only, it resizes the side margins of two grids when the orientation
 * changes. Slider drag start, value change and drag end events become view model commands in that
 * order, split into a Wifi set and a BLE set, each given the slider's BindingContext item.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Valbedor.ViewModels;
using Xamarin.Essentials;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlManager : ContentPage
    {
        /// <summary>
        /// Last allocated size, used to ignore repeated OnSizeAllocated calls with the same
        /// dimensions; starting at 0 lets the first real allocation through.
        /// </summary>
        double width = 0;
        double height = 0;

        /// <summary>
        /// The page holds the singleton rather than its own instance, so state in the view model is
        /// shared with any other user of Instance.
        /// </summary>
        ControlManagerViewModel vm = ControlManagerViewModel.Instance;
        public ControlManager()
        {
            InitializeComponent();
            
            BindingContext = vm;
            BindableLayout.SetItemTemplate(discoveredList, new DataTemplate(new DeviceTemplate(this).LoadDataTemplate));

            // Shifts the top menu up by the full display height so it starts out of view above the
            // page; Essentials reports this height in pixels.
            topMenu.TranslationY = -DeviceDisplay.MainDisplayInfo.Height;
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, not just the first, so returning to this page triggers the
            // resume again.
            vm.OnAppear_ResumeLastConnection();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Phones keep whatever column layout the XAML defines.
            if (Device.Idiom != TargetIdiom.Tablet)
                return;

            // Rebuilding column definitions forces a new layout pass, so it is skipped unless the
            // size actually differs from the cached one.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                // A square size falls to the portrait branch. The star weights add up to 100, so
                // at 1024x768 the middle column gets 70% of the width, and at 768x1024 it gets
                // 84%.
                if (width > height) // Landscape
                {
                    // For Wifi
                    grid_ControlManager.ColumnDefinitions.Clear();
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70, GridUnitType.Star) });
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });

                    grid_ControlManagerScanning.ColumnDefinitions.Clear();
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70, GridUnitType.Star) });
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15, GridUnitType.Star) });
                }
                else // Portrait
                {
                    // For Wifi
                    grid_ControlManager.ColumnDefinitions.Clear();
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84, GridUnitType.Star) });
                    grid_ControlManager.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });

                    grid_ControlManagerScanning.ColumnDefinitions.Clear();
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84, GridUnitType.Star) });
                    grid_ControlManagerScanning.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8, GridUnitType.Star) });
                }
            }
        }
        #region Wifi
        /// <summary>
        /// Runs on every value step during a drag, between SliderDragStart and SliderDragEnd.
        /// </summary>
        void OnSliderValueChanged(object sender, ValueChangedEventArgs args)
        {
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            // 0 indicates Wifi
            if (slider.ClassId == "0")
            {
                int val = Convert.ToInt32(args.NewValue);
                object temp = slider.BindingContext;
                // The command gets the slider's bound item, not the new value; if CanExecute
                // refuses, the step is dropped silently.
                if (vm.SVN_Progress_Command.CanExecute(temp))
                {
                    vm.SVN_Progress_Command.Execute(temp);

                }
            }

        }

        /// <summary>
        /// Unlike the value handler, this checks no ClassId, so it acts for any slider it is
        /// attached to.
        /// </summary>
        void SliderDragEnd(object sender, System.EventArgs e)
        {
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            object thisSpeaker = slider.BindingContext;

            if (vm.SVN_End_Command.CanExecute(thisSpeaker))
            {
                vm.SVN_End_Command.Execute(thisSpeaker);

            }

        }

        void SliderDragStart(object sender, System.EventArgs e)
        {
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            object thisSpeaker = slider.BindingContext;

            if (vm.SVN_Start_Command.CanExecute(thisSpeaker))
            {
                vm.SVN_Start_Command.Execute(thisSpeaker);
            }

        }

        #endregion

        #region BLE
        /// <summary>
        /// BLE counterpart of OnSliderValueChanged, reacting only to sliders whose ClassId is "1"
        /// and sending their bound item to BLE_SVN_Progress_Command.
        /// </summary>
        void BLE_ValueChanged(object sender, ValueChangedEventArgs args)
        {
            int val = Convert.ToInt32(args.NewValue);
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            // 1 indicates BLE
            if (slider.ClassId == "1")
            {
             if (vm.BLE_SVN_Progress_Command.CanExecute(slider.BindingContext))
                {
                    vm.BLE_SVN_Progress_Command.Execute(slider.BindingContext);

                }
            }
        }

        /// <summary>
        /// Ends a BLE drag started in BLE_SliderDragStart, again without a ClassId check.
        /// </summary>
        void BLE_SliderDragEnd(object sender, System.EventArgs e)
        {
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            object thisSpeaker = slider.BindingContext;

            if (vm.BLE_SVN_End_Command.CanExecute(thisSpeaker))
            {
                vm.BLE_SVN_End_Command.Execute(thisSpeaker);

            }

        }

        void BLE_SliderDragStart(object sender, System.EventArgs e)
        {
            Xamarin.Forms.Slider slider = (Xamarin.Forms.Slider)sender;
            object thisSpeaker = slider.BindingContext;

            if (vm.BLE_SVN_Start_Command.CanExecute(thisSpeaker))
            {
                vm.BLE_SVN_Start_Command.Execute(thisSpeaker);
            }

        }

        #endregion
    }
}
