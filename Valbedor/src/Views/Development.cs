/*
 * Builds the debug page in code rather than XAML: a Clear button above a list of log entries.
 * Every binding is given by path, so each resolves against whatever BindingContext the page
 * inherits.
 */
using Xamarin.Forms;

namespace Valbedor.Views
{
    /// <summary>
    /// Debug tab: the zone's sent and received messages (ControlViewModel.DebugLog) and a button
    /// that clears them. Binds to the tab page's ControlViewModel.
    /// </summary>
    public class Development : ContentPage
    {
        public Development()
        {
            SetDynamicResource(BackgroundColorProperty, "backgroundColour");
            var list = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    cell.SetBinding(TextCell.TextProperty, "Command");
                    // The detail joins SendReceive and DateTimeNow with a space, with the time on
                    // a 24-hour clock to the millisecond; a DateTimeNow of 2:05:09.042 pm shows as
                    // 14:05:09.042.
                    cell.SetBinding(TextCell.DetailProperty, new MultiBinding
                    {
                        Bindings = { new Binding("SendReceive"), new Binding("DateTimeNow") },
                        StringFormat = "{0} {1:HH:mm:ss.fff}"
                    });
                    return cell;
                })
            };
            list.SetBinding(ListView.ItemsSourceProperty, "DebugLog");
            var clear = new Button { Text = "Clear" };
            clear.SetBinding(Button.CommandProperty, "ClearDebug_Command");
            // The button is added first so it sits above the list.
            Content = new StackLayout { Children = { clear, list } };
        }
    }
}
