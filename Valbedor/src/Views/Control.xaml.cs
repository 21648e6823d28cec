/*
 * Shows a control page whose carousel holds a volume view and, unless the client's feedback model
 * ID is "Ellipse", a transport view as well. OnAppearing takes the view model from the
 * BindingContext, fills the carousel and goes back to the first item, and the swipe handlers move
 * between its two positions. OnSizeAllocated handles tablet layout. On Android it refills the
 * carousel and rebuilds grid_Control's rows, columns and children for each orientation. On other
 * platforms it only rescales progressRing.
 */
using Valbedor.ViewModels;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Valbedor.Views
{
	public partial class Control : ContentPage
	{
		/// <summary>
		/// Last size the tablet layout was applied for; both start at 0, so the first real
		/// allocation counts as a change.
		/// </summary>
		double width;
        double height;

        /// <summary>
        /// Assigned in OnAppearing and read again by the Android branch of OnSizeAllocated.
        /// </summary>
        ControlViewModel vm;

		public Control()
		{
			InitializeComponent();
            // Placeholder with the volume view only; OnAppearing replaces this list with one
            // chosen by the feedback model.
            carouselControls.ItemsSource = new List<ContentView>{new ControlVolume()};
        }

        protected override void OnAppearing()
        {
            // vm is the page's BindingContext, taken here; it must be set before appearing, or the
            // cast or the ID lookup fails.
            vm = (ControlViewModel)BindingContext;
            // "Ellipse" gets only the volume view, so indicators are hidden because there is
            // nothing to page to.
            if (vm.Control.Client.FeedbackStatus.FeedbackModel.ID == "Ellipse")
            {
                carouselControls.ShowIndicators = false;
                carouselControls.ItemsSource = new List<ContentView> { new ControlVolume() };
            }
            else
            {
                carouselControls.ShowIndicators = true;
                carouselControls.ItemsSource = new List<ContentView>{new ControlVolume(), new ControlTransport()};    
            }
            
            // Returns to the volume view each time the page shows, matching the reset in
            // OnDisappearing.
            carouselControls.Position = 0;
        }
        protected override void OnDisappearing()
        {
            carouselControls.Position = 0;
        }

        void OnSwiped_Left(object sender, SwipedEventArgs e)
        {
            // Index 1 is the transport view, the second item in the non-Ellipse list.
            carouselControls.Position = 1;
        }
        void OnSwiped_Right(object sender, SwipedEventArgs e)
        {
            carouselControls.Position = 0;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Android refills the carousel on every allocation, with the same choice as
            // OnAppearing, before any size check.
            if (Device.RuntimePlatform == "Android")
            {
                if (vm.Control.Client.FeedbackStatus.FeedbackModel.ID == "Ellipse")
                {
                    carouselControls.ItemsSource = new List<ContentView> { new ControlVolume() };
                }
                else
                {
                    carouselControls.ItemsSource = new List<ContentView> { new ControlVolume(), new ControlTransport() };
                }


                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    // Rebuilding only when the size changed avoids repeating the layout on
                    // allocations that keep the same dimensions.
                    if (this.width != width || this.height != height)
                    {
                        this.width = width;
                        this.height = height;

                        if (width > height)
                        {
                            // Only landscape tablets whose main display height, in pixels, is 800
                            // or less get this layout; larger landscape displays keep the grid as
                            // it was.
                            if (DeviceDisplay.MainDisplayInfo.Height < 801)
                            {
                                grid_Control.ColumnDefinitions.Clear();
                                grid_Control.RowDefinitions.Clear();
                                grid_Control.Children.Clear();

                                // Five rows: 1*, 1*, 2*, 60 units and 0.1*; with star total 4.1
                                // the third row gets about 2/4.1 of the space left after the
                                // 60-unit row.
                                grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                                grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                                grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
                                grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
                                grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.1, GridUnitType.Star) });

                                grid_Control.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                                grid_Control.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                                // Arguments are left, right, top, bottom with exclusive ends: the
                                // ring fills column 0, rows 1 to 3, and the input overlaps its
                                // 60-unit bottom row.
                                grid_Control.Children.Add(progressRing, 0, 1, 1, 4);
                                grid_Control.Children.Add(grid_Input, 0, 1, 3, 4);
                                // The carousel sits alone in the right column, in the 2* row.
                                grid_Control.Children.Add(carouselControls, 1, 2, 2, 3);
                                
                                progressRing.Scale = 1.25;

                                grid_Input.Margin = new Thickness(0, 0, 0, 0);
                                grid_Input.VerticalOptions = LayoutOptions.Start;
                            }
                        }
                        else
                        {
                            // Portrait uses one implicit column and four rows: 90 units, 4*, 80
                            // units and 2*.
                            grid_Control.ColumnDefinitions.Clear();
                            grid_Control.RowDefinitions.Clear();
                            grid_Control.Children.Clear();

                            grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(90, GridUnitType.Absolute) });
                            grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(4, GridUnitType.Star) });
                            grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(80, GridUnitType.Absolute) });
                            grid_Control.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });

                            // The ring spans all four rows, so the input in row 2 and the carousel
                            // in row 3 are laid over it.
                            grid_Control.Children.Add(progressRing, 0, 1, 0, 4);
                            grid_Control.Children.Add(grid_Input, 0, 2);
                            grid_Control.Children.Add(carouselControls, 0, 3);

                            progressRing.Scale = 0.9;

                            grid_Input.Margin = new Thickness(0, 0, 0, 0);
                        }
                    }
                }

            }
            else
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    if (this.width != width || this.height != height)
                    {
                        this.width = width;
                        this.height = height;

                        // Other platforms keep the XAML layout and only shrink the ring to 0.87 in
                        // portrait.
                        if (width > height)
                        {
                            progressRing.Scale = 1;
                            
                        }
                        else
                        {
                            progressRing.Scale = 0.87;
                        }
                    }
                }
            }
        }
    }
}
