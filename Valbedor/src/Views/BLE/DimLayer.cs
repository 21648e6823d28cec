using Xamarin.Forms;

namespace Valbedor.Views.BLE
{
    /// <summary>
    /// Dims the page behind a spinner and a title while a long action runs; the page fades it in
    /// and out with DimTriggerAction.
    /// </summary>
    public class DimLayer : ContentView
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(DimLayer), default(string));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public DimLayer()
        {
            SetDynamicResource(BackgroundColorProperty, "DimLayer");
            var title = new Label { HorizontalOptions = LayoutOptions.Center };
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
            title.SetDynamicResource(Label.TextColorProperty, "Heading");
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children = { new ActivityIndicator { IsRunning = true }, title }
            };
        }
    }
}
