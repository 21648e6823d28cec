using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Tests
{
    /// <summary>
    /// The least of Xamarin.Forms' platform that the models need outside a phone: main-thread work
    /// runs on the calling thread and timers run on the thread pool.
    /// </summary>
    public class TestPlatform : IPlatformServices
    {
        static readonly Lazy<bool> installed = new Lazy<bool>(() => { Device.PlatformServices = new TestPlatform(); return true; });

        public static void Init() => _ = installed.Value;

        /// <summary>
        /// The test classes run side by side and block pool threads while they wait (ControlTCP's
        /// connect waits 2 s on one): enough threads stand ready that no socket's completion waits
        /// for the pool to grow.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ReadyThreads() => ThreadPool.SetMinThreads(64, 64);

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => Device.iOS;
        public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
        public void BeginInvokeOnMainThread(Action action) => action();
        public Ticker CreateTicker() => throw new NotSupportedException();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => input.GetHashCode().ToString();
        public string GetMD5Hash(string input) => GetHash(input);
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) { }
        public void QuitApplication() { }
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!callback())
                    timer.Dispose();
            }, null, interval, interval);
        }
    }
}
