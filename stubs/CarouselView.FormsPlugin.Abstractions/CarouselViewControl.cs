// Stand-in for CarouselView.FormsPlugin (not served): shows the item of ItemsSource at Position.
using System.Collections;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions
{
    public class CarouselViewControl : ContentView
    {
        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselViewControl), 0, propertyChanged: (b, o, n) => ((CarouselViewControl)b).Show());

        IList itemsSource;

        public IList ItemsSource
        {
            get => itemsSource;
            set { itemsSource = value; Show(); }
        }

        public int Position
        {
            get => (int)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        /// <summary>
        /// Both values are only stored here. The plugin's control uses them to draw indicator dots
        /// and to allow swiping.
        /// </summary>
        public bool ShowIndicators { get; set; }
        public bool IsSwipeEnabled { get; set; } = true;

        void Show()
        {
            Content = itemsSource != null && Position >= 0 && Position < itemsSource.Count ? itemsSource[Position] as View : null;
        }
    }
}
