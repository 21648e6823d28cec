/*
 * Menu selections swap the detail pane: a new page of the chosen item's target type is built
 * inside a navigation page, unless that title is already showing, when the menu just closes.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using System;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RootMasterDetailPage : MasterDetailPage
    {
        /// <summary>
        /// Title of the item shown last; null at start, so the first pick always navigates.
        /// </summary>
        string currentPage;       

        public RootMasterDetailPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            InitializeComponent();
            masterPage.ListView.ItemSelected += ListView_ItemSelected;
        }

        void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MasterPageItem;
            if (item == null) return;
            if (currentPage == item.Title)
            {
                IsPresented = false;
            } else
            {
                currentPage = item.Title;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    Detail = new NavigationPage((Page)Activator.CreateInstance(item.TargetType));
                    await Task.Delay(300);
                    IsPresented = false;
                });
            }
            // Clearing the selection lets the same item be chosen again; the resulting null
            // selection event stops at the null check.
            masterPage.ListView.SelectedItem = null;
        }
    }
}
