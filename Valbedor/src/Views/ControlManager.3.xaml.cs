/*
 * Builds in code the card view for one discovered Bluetooth device on the ControlManager page.
 * LoadDataTemplate puts a themed background image and a two-row grid into a rounded Frame; the
 * grid holds a product icon, the device name, a product description and a "more" button. The icon
 * and the description come from DataTriggers that pass the bound item's Name through a converter,
 * which is looked up in the page's resources first and then in the application's. The button sends
 * the bound item to a command on the page's own binding context.
 */
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using System;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views
{
    public partial class ControlManager : ContentPage
    {
        /// <summary>
        /// Builds one device card each time LoadDataTemplate is called; its object return type fits
        /// the Func&lt;object&gt; that a Xamarin.Forms DataTemplate accepts.
        /// </summary>
        private sealed class DeviceTemplate
        {
            /// <summary>
            /// Used both for resource lookup and as the binding source of the card's command;
            /// FindResource tolerates it being null.
            /// </summary>
            private readonly ControlManager page;

            public DeviceTemplate(ControlManager page)
            {
                this.page = page;
            }

            internal object LoadDataTemplate()
            {
                // If the key is in neither dictionary, or holds something other than an
                // IValueConverter, this is null and the product triggers compare the raw Name with
                // the IDs.
                var productIdConverter = FindResource("BLENameToProductIDConverter") as IValueConverter;

                var card = new Frame
                {
                    Padding = new Thickness(0),
                    CornerRadius = 6f,
                    HasShadow = false,
                    IsClippedToBounds = true
                };
                // A dynamic resource, so the border colour follows theme dictionary changes at
                // runtime.
                card.SetDynamicResource(Frame.BorderColorProperty, "ValbedorBlack-11");

                var outerGrid = new Grid { RowSpacing = 0 };
                // The outer grid has a single 68-unit row, and both the background and the content
                // grid sit in it, so the content draws over the image.
                outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(68) });

                var background = new Image
                {
                    Source = "ControlManager_Background.png",
                    Aspect = Aspect.Fill
                };
                Grid.SetRow(background, 0);
                Grid.SetRowSpan(background, 7);
                // While DarkTheme on the settings instance matches "True", the setter swaps in the
                // dark image; when it stops matching, Source goes back to the light png.
                var darkThemeTrigger = new DataTrigger(typeof(Image))
                {
                    Binding = new Binding("DarkTheme", source: SettingsViewModel.Instance),
                    Value = "True"
                };
                darkThemeTrigger.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("ControlManager_Background_Dark.png") });
                background.Triggers.Add(darkThemeTrigger);
                outerGrid.Children.Add(background);

                var contentGrid = new Grid { RowSpacing = 0 };
                Grid.SetRow(contentGrid, 0);
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // The 68-unit first column holds the icon; the star column holds the labels and
                // the button.
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(68) });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var productIcon = new Image
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 42d,
                    WidthRequest = 42d,
                    Margin = new OnIdiom<Thickness>
                    {
                        Phone = new Thickness(12, 18, 0, 12),
                        Tablet = new Thickness(26, 18, 0, 12)
                    }
                };
                Grid.SetRow(productIcon, 0);
                Grid.SetRowSpan(productIcon, 2);
                Grid.SetColumn(productIcon, 0);
                // There is no default Source, so a converted name that matches none of the three
                // IDs leaves the icon empty; B12 and BTR share one image.
                productIcon.Triggers.Add(CreateProductTrigger(typeof(Image), productIdConverter, "210", Image.SourceProperty, ImageSource.FromFile("Icon_210.png")));
                productIcon.Triggers.Add(CreateProductTrigger(typeof(Image), productIdConverter, "B12", Image.SourceProperty, ImageSource.FromFile("Icon_BTR.png")));
                productIcon.Triggers.Add(CreateProductTrigger(typeof(Image), productIdConverter, "BTR", Image.SourceProperty, ImageSource.FromFile("Icon_BTR.png")));
                contentGrid.Children.Add(productIcon);

                var nameLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.End,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                    Margin = new OnIdiom<Thickness>
                    {
                        Phone = new Thickness(0, 0, 0, -4),
                        Tablet = new Thickness(8, 0, 0, -4)
                    }
                };
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 1);
                // Text colours are dynamic resources, like the border, so they change with the
                // theme.
                nameLabel.SetDynamicResource(Label.TextColorProperty, "ValbedorBlack-95");
                nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                contentGrid.Children.Add(nameLabel);

                // "210 Streamer" is the fallback text; it is replaced only when the converted name
                // is B12 or BTR.
                var productLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                    Text = "210 Streamer",
                    Margin = new OnIdiom<Thickness>
                    {
                        Phone = new Thickness(0, 3, 0, 0),
                        Tablet = new Thickness(8, 3, 0, 0)
                    }
                };
                Grid.SetRow(productLabel, 1);
                Grid.SetColumn(productLabel, 1);
                productLabel.SetDynamicResource(Label.TextColorProperty, "ValbedorBlack-30");
                productLabel.Triggers.Add(CreateProductTrigger(typeof(Label), productIdConverter, "B12", Label.TextProperty, "Bluetooth Streamer"));
                productLabel.Triggers.Add(CreateProductTrigger(typeof(Label), productIdConverter, "BTR", Label.TextProperty, "Bluetooth Streamer"));
                contentGrid.Children.Add(productLabel);

                var moreButton = new Button
                {
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    ImageSource = "More.png",
                    WidthRequest = 48d,
                    Margin = new OnIdiom<Thickness>
                    {
                        Phone = new Thickness(0, 0, 0, 0),
                        Tablet = new Thickness(0, 0, 8, 0)
                    }
                };
                Grid.SetRow(moreButton, 0);
                Grid.SetRowSpan(moreButton, 2);
                Grid.SetColumn(moreButton, 1);
                // The card's own context is the device item, so the path goes through the page's
                // BindingContext to reach the command on the page's view model.
                moreButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.BLE_Discovered_Ctrl_Command", source: page));
                // "." passes the whole bound device item to the command, not only its name.
                moreButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                contentGrid.Children.Add(moreButton);

                outerGrid.Children.Add(contentGrid);
                card.Content = outerGrid;
                return card;
            }

            /// <summary>
            /// The trigger fires when Name, after the converter, equals productId; its single
            /// setter applies value to property only while that holds.
            /// </summary>
            private static DataTrigger CreateProductTrigger(Type targetType, IValueConverter converter, string productId, BindableProperty property, object value)
            {
                var trigger = new DataTrigger(targetType)
                {
                    Binding = new Binding("Name", converter: converter),
                    Value = productId
                };
                trigger.Setters.Add(new Setter { Property = property, Value = value });
                return trigger;
            }

            /// <summary>
            /// Page resources are checked before application resources, so a page entry overrides
            /// an app-wide one with the same key; null is returned when neither has it.
            /// </summary>
            private object FindResource(string key)
            {
                object value;
                if (page != null && page.Resources != null && page.Resources.TryGetValue(key, out value))
                    return value;
                if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                return null;
            }
        }
    }
}
