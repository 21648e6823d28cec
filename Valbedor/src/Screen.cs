/*
 * Holds the main page's width and height, read once during type initialization.
 */
using Xamarin.Forms;

namespace Valbedor
{
    public static class Screen
    {
        public static double ScreenWidth = Application.Current.MainPage.Width;
        public static double ScreenHeight = Application.Current.MainPage.Height;
    }
}
