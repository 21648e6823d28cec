// Stand-in for Xamarin.Essentials (its build for this platform only throws): the members the app
// calls, answered from this machine. The phone's own state (theme, display, location) comes from
// environment variables the phone host sets: PHONE_THEME (Dark/Light), PHONE_DISPLAY (WxH pixels),
// PHONE_LOCATION ("lat,lon"; unset = Location turned off), PHONE_DATA (the app's data folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("PHONE_DATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbedor");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    /// <summary>Preferences kept as key=value lines in a file in the app's data folder.</summary>
    public static class Preferences
    {
        static readonly object gate = new object();
        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.txt");

        static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        values[line.Substring(0, eq)] = Uri.UnescapeDataString(line.Substring(eq + 1));
                }
            return values;
        }

        static string Read(string key)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) ? value : null;
        }

        static void Write(string key, string value)
        {
            lock (gate)
            {
                var values = Load();
                values[key] = value;
                // A null value is stored as an empty string, so a later Get returns "" rather than
                // the default; the library's Set removes the key when given null.
                File.WriteAllLines(FilePath, values.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            }
        }

        public static string Get(string key, string defaultValue) => Read(key) ?? defaultValue;
        public static bool Get(string key, bool defaultValue) => bool.TryParse(Read(key), out var b) ? b : defaultValue;
        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, bool value) => Write(key, value.ToString());
    }

    public enum AppTheme { Unspecified, Light, Dark }

    /// <summary>The running program's version stands for the app package's.</summary>
    public static class AppInfo
    {
        static Version Version => (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version ?? new Version(1, 0);
        public static string VersionString => $"{Version.Major}.{Version.Minor}.{Math.Max(Version.Build, 0)}";
        public static string BuildString => Math.Max(Version.Revision, 0).ToString();

        public static AppTheme RequestedTheme =>
            Enum.TryParse(Environment.GetEnvironmentVariable("PHONE_THEME"), true, out AppTheme theme) ? theme : AppTheme.Unspecified;
    }

    public static class DeviceInfo
    {
        public static string VersionString => Environment.OSVersion.Version.ToString();
    }

    public struct DisplayInfo
    {
        public DisplayInfo(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var size = (Environment.GetEnvironmentVariable("PHONE_DISPLAY") ?? "1080x1920").Split('x');
                return new DisplayInfo(double.Parse(size[0]), double.Parse(size[1]));
            }
        }
    }

    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }
    public enum ConnectionProfile { Unknown, Bluetooth, Cellular, Ethernet, WiFi }

    /// <summary>This machine's network interfaces that are up, loopback left out.</summary>
    public static class Connectivity
    {
        static IEnumerable<NetworkInterface> Up => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        /// <summary>
        /// Any interface that is up counts as Internet, and none as Local, with no reachability
        /// check; the library reports None when there is no connection.
        /// </summary>
        public static NetworkAccess NetworkAccess => Up.Any() ? NetworkAccess.Internet : NetworkAccess.Local;

        public static IEnumerable<ConnectionProfile> ConnectionProfiles => Up.Select(n =>
            n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionProfile.WiFi :
            n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ? ConnectionProfile.Ethernet :
            ConnectionProfile.Unknown).Distinct().ToList();
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    /// <summary>Permissions the user granted when asked; the host's user always says yes.</summary>
    public static class Permissions
    {
        static readonly HashSet<Type> granted = new HashSet<Type>();

        public abstract class BasePermission { }
        public class LocationWhenInUse : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            lock (granted)
                return Task.FromResult(granted.Contains(typeof(TPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            lock (granted)
                granted.Add(typeof(TPermission));
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { DesiredAccuracy = accuracy; Timeout = timeout; }
        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            // The request's accuracy and timeout and the cancellation token are ignored, and no
            // location permission is checked, whereas the library fails when that permission is
            // not granted.
            var where = Environment.GetEnvironmentVariable("PHONE_LOCATION");
            if (string.IsNullOrEmpty(where))
                throw new FeatureNotEnabledException("Location services are not enabled on device.");
            var parts = where.Split(',');
            return Task.FromResult(new Location(double.Parse(parts[0]), double.Parse(parts[1])));
        }
    }

    /// <summary>Opening an app or a page: this machine has neither, so it says what it would open.</summary>
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine($"Launcher: would open {uri}");
            return Task.CompletedTask;
        }
    }
}
