/*
 * Entry edits on this modal page are kept only when confirmed: Entry_Focused remembers the focused
 * entry and its text and hooks its Completed and Unfocused events, and Entry_Unfocused restores
 * the old text unless Completed fired, then unhooks both. Exit clears the binding context and pops
 * the modal.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StaticIP : ContentPage
    {
        /// <summary>
        /// Only the most recently focused entry is tracked, and oldValue and isCompleted refer to
        /// it.
        /// </summary>
        Entry entry;
        bool isCompleted;
        string oldValue = "";

        public StaticIP()
        {
            InitializeComponent();          
        }

        protected override void OnAppearing()
        {

        }

        protected override void OnDisappearing()
        {

        }

        async void Exit(object sender, EventArgs e)
        {          
            BindingContext = null;

            await Application.Current.MainPage.Navigation.PopModalAsync(); 
        }           

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);           
        }

        void Entry_Focused(object sender, FocusEventArgs e)
        {
            entry = (Entry)sender;
            oldValue = entry.Text;
            isCompleted = false;

            // Handlers are added on each focus and removed in Entry_Unfocused, so one focus
            // session holds one subscription of each.
            entry.Completed += Entry_Completed;
            entry.Unfocused += Entry_Unfocused;

        }
        void Entry_Completed(object sender, EventArgs e)
        {
            isCompleted = true;
        }

        async void Entry_Unfocused(object sender, FocusEventArgs e)
        {
            // The short wait lets a Completed event that follows focus loss set isCompleted before
            // the check.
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
