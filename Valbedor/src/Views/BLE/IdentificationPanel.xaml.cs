using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IdentificationPanel : ContentView
    {
        #region Fields

        private Entry entry;
        private bool isCompleted; // keep track of whether the user has done a keyboard action to complete the entry, or otherwise
        private string oldValue = "";

        #endregion

        public IdentificationPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Allow the Entry element to keep track of what was the state of the entry when it was clicked
        /// </summary>
        private void Entry_Focused(object sender, FocusEventArgs e)
        {
            entry = (Entry)sender;
            oldValue = entry.Text;
            isCompleted = false;
            // Handlers are attached per focus and removed on unfocus, so each edit session
            // subscribes exactly once; attaching them in XAML would leave them live between
            // sessions.
            entry.Completed += Entry_Completed;
            entry.Unfocused += Entry_Unfocused;
        }

        /// <summary>
        /// If we've done a keyboard action to complete the entry, set the flag 'isCompleted'
        /// </summary>
        private void Entry_Completed(object sender, EventArgs e)
        {
            isCompleted = true;
        }

        /// <summary>
        /// If we didn't do a keyboard action to complete the entry, revert the entry to its previous value.
        /// This can occur if we didn't select an item in the on-screen keyboard, but simply clicked away from it.
        /// </summary>
        private async void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            // The pause lets a Completed raised around the same moment as Unfocused set
            // isCompleted before it is read, so a confirmed edit is not reverted.
            await Task.Delay(100);
            if (!isCompleted)
            {
                // Restores the text captured on focus; through the TwoWay binding this also resets
                // the bound device name.
                entry.Text = oldValue;
            }
            entry.Completed -= Entry_Completed;
            entry.Unfocused -= Entry_Unfocused;
        }
    }
}
