// Stand-in for the phone and for Xamarin.Forms' platform: a main thread with its own work loop
// (dispatch, timers, animation ticks, awaits), named sizes, system resources, the screen, and the
// platform services the app asks DependencyService for (no other app is installed).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valbedor;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public class PhonePlatform : IPlatformServices
    {
        readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        readonly Thread mainThread;

        /// <summary>Screen size in device-independent units.</summary>
        public Size Screen { get; }

        /// <summary>
        /// Installs the platform: runtimePlatform "iOS" or "Android", idiom Phone or Tablet. The
        /// display (PHONE_DISPLAY, pixels) defaults to a phone's or a tablet's.
        /// </summary>
        public PhonePlatform(string runtimePlatform, TargetIdiom idiom)
        {
            RuntimePlatform = runtimePlatform;
            double scale = idiom == TargetIdiom.Tablet ? 2 : 3;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PHONE_DISPLAY")))
                Environment.SetEnvironmentVariable("PHONE_DISPLAY", idiom == TargetIdiom.Tablet ? "1536x2048" : "1080x1920");
            var pixels = Environment.GetEnvironmentVariable("PHONE_DISPLAY").Split('x');
            Screen = new Size(double.Parse(pixels[0]) / scale, double.Parse(pixels[1]) / scale);

            mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mainThread.Start();

            Device.PlatformServices = this;
            Device.SetIdiom(idiom);
            Device.Info = new ScreenInfo(Screen, scale);
            // Loaded before DependencyService first looks, as Forms.Init does: the XAML loader's
            // services (style dictionaries without code).
            GC.KeepAlive(typeof(Xamarin.Forms.Xaml.Extensions).Assembly);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDependencyIsAppInstalled, NoAppsInstalled>();
        }

        /// <summary>The last exception the main loop caught, if any.</summary>
        public Exception LastError { get; set; }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext(this));
            foreach (var action in work.GetConsumingEnumerable())
            {
                // An exception from queued work is kept in LastError and printed, and the loop
                // goes on with the next action, whereas an unhandled exception on a real app's
                // main thread ends the app.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    LastError = e;
                    Console.WriteLine("error: " + e);
                }
            }
        }

        public void Post(Action action) => work.Add(action);

        /// <summary>Runs func on the main thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (!IsInvokeRequired)
                return func();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Action action) => Invoke(() => { action(); return true; });

        class MainContext : SynchronizationContext
        {
            readonly PhonePlatform platform;
            public MainContext(PhonePlatform platform) { this.platform = platform; }
            public override void Post(SendOrPostCallback d, object state) => platform.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => platform.Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;
        public string RuntimePlatform { get; }

        public OSAppTheme RequestedTheme =>
            Enum.TryParse(Environment.GetEnvironmentVariable("PHONE_THEME"), true, out OSAppTheme theme) ? theme : OSAppTheme.Unspecified;

        public void BeginInvokeOnMainThread(Action action) => Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => new MainTicker(this);

        class MainTicker : Ticker
        {
            readonly PhonePlatform platform;
            Timer timer;
            public MainTicker(PhonePlatform platform) { this.platform = platform; }
            protected override void EnableTimer() =>
                timer = new Timer(_ => platform.Post(() => SendSignals()), null, 0, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small:
                case NamedSize.Caption: return 12;
                case NamedSize.Medium:
                case NamedSize.Body: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Subtitle: return 20;
                case NamedSize.Header:
                case NamedSize.Title: return 28;
                default: return 14;
            }
        }

        /// <summary>A view's own size: its text at 7 by 20 units a character, else 40 by 40.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            // Sizes are guessed from text length here, not measured by a native view as on a real
            // platform: "Hello" on a Label asks 5 × 7 + 16 = 51 by 20, capped at widthConstraint.
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? (view as Entry)?.Text;
            var size = text != null ? new Size(Math.Min(text.Length * 7 + 16, widthConstraint), 20 + (view is Label ? 0 : 24)) : new Size(40, 40);
            return new SizeRequest(size);
        }

        /// <summary>
        /// Always Color.Default in this stub, while the iOS and Android platforms give a color for
        /// the system color names they know.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Throws, where a real platform fetches the URI's content over the network.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            throw new NotSupportedException("The phone stand-in fetches nothing.");

        public IIsolatedStorageFile GetUserStoreForApplication() =>
            throw new NotSupportedException("The phone stand-in has no isolated storage.");

        /// <summary>
        /// Only prints the URI, where a real platform hands it to the system to open.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"Device.OpenUri: would open {uri}");
        public void QuitApplication() { }

        class ScreenInfo : DeviceInfo
        {
            public ScreenInfo(Size screen, double scale)
            {
                ScaledScreenSize = screen;
                ScalingFactor = scale;
                PixelScreenSize = new Size(screen.Width * scale, screen.Height * scale);
            }
            public override Size PixelScreenSize { get; }
            public override Size ScaledScreenSize { get; }
            public override double ScalingFactor { get; }
        }
    }

    /// <summary>The phone's own text styles (Device.Styles) as an empty dictionary.</summary>
    public class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty in this stub, whereas a real platform fills it with the Device.Styles entries such
        /// as BodyStyle and TitleStyle, so those keys find nothing here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>No other app is installed on the stand-in phone.</summary>
    public class NoAppsInstalled : IDependencyIsAppInstalled
    {
        public bool IsEldelinAppInstalled() => false;
        public bool IsSonosAppInstalled() => false;
        public bool IsSpotifyAppInstalled() => false;
        public bool IsRoonAppInstalled() => false;
        public bool IsTidalAppInstalled() => false;
        public void OpenSonos() => Console.WriteLine("would open Sonos");
        public void OpenRoon() => Console.WriteLine("would open Roon");
        public void OpenTidal() => Console.WriteLine("would open TIDAL");
    }
}
