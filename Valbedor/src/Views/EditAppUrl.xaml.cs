/*
 * Xamarin.Forms page code-behind that takes its GlobalViewModel from the binding context when
 * shown, and hides the URL editor flag when the page closes.
 */
using Valbedor.ViewModels;
using MvvmHelpers;
using MvvmHelpers.Commands;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Valbedor.Views
{
[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAppUrl : ContentPage
    {
        GlobalViewModel vm;


        public EditAppUrl()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            vm = (GlobalViewModel)BindingContext;

        }

        protected override void OnDisappearing()
        {
            // Relies on OnAppearing having set vm first.
            vm.EditURL_IsVisible = false;
        }

    }
}
