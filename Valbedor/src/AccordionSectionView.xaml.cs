/*
 * Shows a collapsible section made of a header, whose colors and text come from bindable
 * properties, and a body that holds the view given as BodyData. The first header tap moves
 * BodyData into BodyContentData, measures its height into h, and collapses the body to a height of
 * 1 with zero opacity. On each tap the code checks whether the body height is 1. If it is, it
 * animates the height up to h, fades the content in and raises the static TappedEvent with the
 * section's ID; otherwise it animates back down to 1 and fades out. The header icon turns to 90
 * degrees when opening and back to 0 when closing.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccordionSectionView : ContentView
    {

        /// <summary>
        /// Target angle for HeaderIcon: 90 after an expanding tap, 0 after a collapsing one.
        /// </summary>
        int Rotate;
        double ExpandHeightRequest;
        double InitHeigthRequest;
        double BodyContentDataOpacity;
        bool Expandable;
        /// <summary>
        /// Copied from ID by UpdateID; while it is null, expanding raises no TappedEvent.
        /// </summary>
        string AccordionID;

        /// <summary>
        /// Natural height of the body content, measured once in Add; expanding animates the body
        /// from 1 to this value and collapsing from this value back to 1.
        /// </summary>
        double h;
        /// <summary>
        /// Becomes true after the first tap's call to Add, so the content is inserted and measured
        /// only once per instance.
        /// </summary>
        bool added = false;

        #region Bindable Properties

        public string ID
        {
            get => (string)GetValue(IDProperty);
            set => SetValue(IDProperty, value);
        }
        /// <summary>
        /// Like the properties below, its change callback casts the bindable back to this view and
        /// copies the new value into a field or named XAML element; the callback runs only when the
        /// value changes.
        /// </summary>
        public static BindableProperty IDProperty =
            BindableProperty.Create("ID", typeof(string), typeof(AccordionSectionView), null, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateID((string)newVal));
        public void UpdateID(string text)
        {
            AccordionID = text;
        }


        public Color HeaderBackgroundColor
        {
            get => (Color)GetValue(HeaderBackgroundColorProperty);
            set => SetValue(HeaderBackgroundColorProperty, value);
        }
        /// <summary>
        /// Header.BackgroundColor follows this property only once it is set, since the change
        /// callback does not run for the default Gray.
        /// </summary>
        public static BindableProperty HeaderBackgroundColorProperty =
            BindableProperty.Create("HeaderBackgroundColor", typeof(Color), typeof(AccordionSectionView), Color.Gray, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateHeaderBackgroundColor());
        public void UpdateHeaderBackgroundColor()
        {
            Header.BackgroundColor = HeaderBackgroundColor;
        }


        public string HeaderText
        {
            get => (string)GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }
        public static BindableProperty HeaderTextProperty =
            BindableProperty.Create("HeaderText", typeof(string), typeof(AccordionSectionView), null, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateHeaderText((string)newVal));
        public void UpdateHeaderText(string text)
        {
            HeaderLabel.Text = text;
        }


        public Color HeaderTextColor
        {
            get => (Color)GetValue(HeaderTextColorProperty);
            set => SetValue(HeaderTextColorProperty, value);
        }
        public static BindableProperty HeaderTextColorProperty =
            BindableProperty.Create("HeaderTextColor", typeof(Color), typeof(AccordionSectionView), Color.Black, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateHeaderTextColor());
        public void UpdateHeaderTextColor()
        {
            HeaderLabel.TextColor = HeaderTextColor;
        }

        public Color BodyBackgroundColor
        {
            get => (Color)GetValue(BodyBackgroundColorProperty);
            set => SetValue(BodyBackgroundColorProperty, value);
        }
        public static BindableProperty BodyBackgroundColorProperty =
            BindableProperty.Create("BodyBackgroundColor", typeof(Color), typeof(AccordionSectionView), Color.Gray, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateBodyBackgroundColor());
        public void UpdateBodyBackgroundColor()
        {
            Body.BackgroundColor = BodyBackgroundColor;
        }


        public ContentView BodyData
        {
            get => (ContentView)GetValue(BodyDataProperty);
            set => SetValue(BodyDataProperty, value);
        }
        public static BindableProperty BodyDataProperty =
            BindableProperty.Create("BodyData", typeof(ContentView), typeof(AccordionSectionView), null, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateBodyData());
        public void UpdateBodyData()
        {
        }


        public double ExpandHeight
        {
            get => (double)GetValue(ExpandHeightProperty);
            set => SetValue(ExpandHeightProperty, value);
        }
        /// <summary>
        /// The value is stored in ExpandHeightRequest, while the expand animation in Header_Tapped
        /// uses the measured h.
        /// </summary>
        public static BindableProperty ExpandHeightProperty =
            BindableProperty.Create("ExpandHeight", typeof(double), typeof(AccordionSectionView), 0.0, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateExpandHeight((double)newVal));
        public void UpdateExpandHeight(double num)
        {
            ExpandHeightRequest = num;
        }
        /// <summary>
        /// Add sets Body.HeightRequest to 1 on the first tap, replacing the height set here.
        /// </summary>
        public void UpdateInitHeight(double num)
        {
            Body.HeightRequest = num;
            InitHeigthRequest = num;
        }


        public void UpdateCanExpand(bool value)
        {
            Expandable = value;
        }


        public string ConfigItems
        {
            get => (string)GetValue(ConfigItemsProperty);
            set => SetValue(ConfigItemsProperty, value);
        }
        public static BindableProperty ConfigItemsProperty =
            BindableProperty.Create("ConfigItems", typeof(string), typeof(AccordionSectionView), null, propertyChanged: (bindable, oldVal, newVal) => ((AccordionSectionView)bindable).UpdateConfigParameters((string)newVal));
        public void UpdateConfigParameters(string text)
        {
            ConfigParameters.Text = text;
        }


        #endregion

        #region Public Methods
        public AccordionSectionView()
        {
            InitializeComponent();
        }

        void Add()
        {
            try
            {
                // BodyData enters the content container on the first tap rather than when the
                // property changes.
                BodyContentData.Children.Add(BodyData);

                // BodyData has not been laid out yet, so it is measured at the body's width with no
                // limit on its height.
                SizeRequest size = BodyContentData.Measure(Body.Width, double.PositiveInfinity);
                h = size.Request.Height;

                // A height of 1 rather than 0 marks the collapsed state; Header_Tapped tests for
                // exactly 1 to choose between expanding and collapsing.
                Body.HeightRequest = 1;
                BodyContentData.Opacity = 0;
            }
            catch (Exception)
            {

            }
            // Set outside the try, so even if a step above throws, Add does not run again.
            added = true;
        }
        void Header_Tapped(object sender, EventArgs e)
        {
            if (!added)
            {
                Add();
            }

            var animation = new Animation();

            // The test is exact, so a tap during an expand, while the height is between 1 and h,
            // takes the collapse branch, which starts again from h.
            if (Body.HeightRequest == 1)
            {
                if (AccordionID != null)
                {
                    RaiseTappedEvent(AccordionID);
                }

                animation.Add(0, 1, new Animation((d) => Body.HeightRequest = d, 1, h, Easing.CubicInOut));
                // Example with h = 200: the height grows from 1 to 200 over the whole 500 ms,
                // while the opacity starts rising only at 0.4, after 200 ms, and reaches 1 at 500
                // ms.
                animation.Add(0.4, 1, new Animation((d) => BodyContentData.Opacity = d, 0, 1, Easing.CubicInOut));
                Rotate = 90;
            }
            else
            {
                animation.Add(0, 1, new Animation((d) => Body.HeightRequest = d, h, 1, Easing.CubicInOut));
                // On collapse the content fades out in the first 40 percent, 200 ms, while the
                // height keeps shrinking to 1 until 500 ms.
                animation.Add(0, 0.4, new Animation((d) => BodyContentData.Opacity = d, 1, 0, Easing.CubicInOut));
                Rotate = 0;
            }

            // Steps every 10 ms for 500 ms, owned by this view under the name Animation.
            animation.Commit(this, "Animation", 10, 500);

            // Turns over 300 ms, so the icon settles before the 500 ms height animation ends.
            HeaderIcon.RotateTo(Rotate, 300);
        }


        #endregion
        #region Event

        /// <summary>
        /// Static, so handlers receive expands from every section instance; the sender and the
        /// argument are both the ID string.
        /// </summary>
        public static event EventHandler<string> TappedEvent;

        public static void RaiseTappedEvent(string value)
        {
            TappedEvent?.Invoke(value, value);
        }

        #endregion

        /// <summary>
        /// Derives from this view and adds only an empty constructor, so each instance gets the
        /// same XAML content through the base constructor.
        /// </summary>
        internal class TapGestureRecognizer : AccordionSectionView
        {
            public TapGestureRecognizer()
            {
            }
        }
    }
}
