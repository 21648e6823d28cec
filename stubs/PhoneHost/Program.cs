// The phone host: starts the app on the stand-in phone and reads the user's commands from
// standard input, printing the screen after each.
// Settings (environment): PHONE_PLATFORM iOS|Android, PHONE_IDIOM Phone|Tablet, PHONE_THEME
// Dark|Light, PHONE_DATA (the app's data folder), PHONE_DISPLAY WxH pixels, PHONE_IPNP_ADDRESS.
using System;
using Xamarin.Forms;

namespace PhoneHost
{
    static class Program
    {
        static void Main()
        {
            var platform = Environment.GetEnvironmentVariable("PHONE_PLATFORM") ?? Device.iOS;
            var idiom = Enum.TryParse(Environment.GetEnvironmentVariable("PHONE_IDIOM"), true, out TargetIdiom i) ? i : TargetIdiom.Phone;
            var phone = Phone.Start(new PhonePlatform(platform, idiom));
            Console.WriteLine(Phone.Help);
            Console.WriteLine(phone.Screen());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Console.WriteLine(phone.Do(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }
    }
}
