using Xamarin.Forms;

namespace Valbedor.Views
{
    /// <summary>
    /// Shown modally while a zone is being connected; the caller pops it when done.
    /// </summary>
    public class Connecting : ContentPage
    {
        public Connecting()
        {
            Title = "Connecting";
            SetDynamicResource(BackgroundColorProperty, "DimLayer");
            var label = new Label { Text = "Connecting", HorizontalOptions = LayoutOptions.Center };
            label.SetDynamicResource(Label.TextColorProperty, "Heading");
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Children = { new ActivityIndicator { IsRunning = true }, label }
            };
        }
    }
}
