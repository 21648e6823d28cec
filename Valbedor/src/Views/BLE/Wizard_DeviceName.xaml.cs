/*
 * Restores a name entry's text to its value from when it gained focus, unless the user completed
 * the edit before focus left.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
namespace Valbedor.Views.BLE
{
    public partial class Wizard_DeviceName : ContentPage
    {
        Entry entry;

        bool isCompleted;

        string oldValue = "";

        public Wizard_DeviceName()
        {
            InitializeComponent();
        }

        void Entry_Focused(object sender, FocusEventArgs e) {
            entry = (Entry)sender;

            oldValue = entry.Text;

            isCompleted = false;

            // Handlers are added on each focus and removed in Entry_Unfocused, so they never stack
            // up.
            entry.Completed += Entry_Completed;

            entry.Unfocused += Entry_Unfocused;

        }

        void Entry_Completed(object sender, EventArgs e) {
            isCompleted = true;
        }

        async void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            // The short wait lets a Completed event that arrives alongside the unfocus set the
            // flag before it is checked.
            await Task.Delay(100);

            if (!isCompleted)
            {
                entry.Text = oldValue;
            }

            entry.Completed -= Entry_Completed;

            entry.Unfocused -= Entry_Unfocused;
        }
   
    }
}
