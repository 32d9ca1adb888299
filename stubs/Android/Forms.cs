// Stand-in for Xamarin.Forms' Android platform: FormsAppCompatActivity, Forms.Init (platform services on the
// phone's main loop, system resources, page alerts/action sheets/prompts on the text screen).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::Android.App;
using global::Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        /// <summary>
        /// Only sets Application.Current in this stub; Xamarin.Forms also builds the native views
        /// for the app there.
        /// </summary>
        protected void LoadApplication(Application application) { Application.Current = application; }

        internal void Create() { OnCreate(new Bundle()); }
    }

    internal sealed class PhoneServices : IPlatformServices
    {
        sealed class LoopTicker : Ticker
        {
            bool on;

            protected override void EnableTimer()
            {
                on = true;
                Phone.Loop.StartTimer(TimeSpan.FromMilliseconds(16), () => { if (on) SendSignals(); return on; });
            }

            protected override void DisableTimer() { on = false; }
        }

        public bool IsInvokeRequired => Thread.CurrentThread != Phone.Loop.Thread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Fixed to Light, unlike Android, where it follows the system's dark mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) { Phone.Loop.Post(action); }
        public void StartTimer(TimeSpan interval, Func<bool> callback) { Phone.Loop.StartTimer(interval, callback); }
        public Ticker CreateTicker() { return new LoopTicker(); }
        public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }
        public string GetHash(string input) { return GetMD5Hash(input); }
        public string GetMD5Hash(string input) { return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant(); }
        public Color GetNamedColor(string name) { return Color.Default; }
        /// <summary>
        /// Prints the address instead of opening it in another app as Android does.
        /// </summary>
        public void OpenUriAction(Uri uri) { Screen.Print("[open] " + uri); }
        public void QuitApplication() { Phone.Kill(); }
        /// <summary>
        /// Every view measures as zero here, while Xamarin.Forms measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) { return new SizeRequest(Size.Zero); }

        // Nothing is fetched on the text phone.
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) { return Task.FromResult<Stream>(null); }
        public IIsolatedStorageFile GetUserStoreForApplication() { return new Storage(); }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Body:
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }
    }

    /// <summary>The app's isolated storage: a folder in the app data folder (Xamarin.Forms keeps its image cache there).</summary>
    internal sealed class Storage : IIsolatedStorageFile
    {
        static string Full(string path) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IsolatedStorage", path); }

        public Task CreateDirectoryAsync(string path) { return Task.FromResult(Directory.CreateDirectory(Full(path))); }
        public Task<bool> GetDirectoryExistsAsync(string path) { return Task.FromResult(Directory.Exists(Full(path))); }
        public Task<bool> GetFileExistsAsync(string path) { return Task.FromResult(File.Exists(Full(path))); }
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) { return Task.FromResult<DateTimeOffset>(File.GetLastWriteTimeUtc(Full(path))); }
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) { return OpenFileAsync(path, mode, access, FileShare.Read); }
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) { return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share)); }
    }

    internal sealed class PhoneResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
    }
}

namespace Xamarin.Forms
{
    using Xamarin.Forms.Platform.Android;

    public static class Forms
    {
        static readonly object alerts = new object();

        /// <summary>
        /// Ignores the activity and bundle, which Xamarin.Forms uses as the Android context.
        /// </summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            Device.PlatformServices = new PhoneServices();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, PhoneResources>();
            MessagingCenter.Unsubscribe<Page, AlertArguments>(alerts, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(alerts, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(alerts, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(alerts, Page.AlertSignalName, async (page, a) =>
            {
                string answer = (await Screen.Ask($"[alert] {a.Title}: {a.Message} ({string.Join("/", new[] { a.Accept, a.Cancel }.Where(b => b != null))})"))?.Trim();
                a.SetResult(answer != null && (Is(answer, a.Accept) || (!Is(answer, a.Cancel) && (Is(answer, "yes") || Is(answer, "y") || Is(answer, "ok")))));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(alerts, Page.ActionSheetSignalName, async (page, a) =>
            {
                var options = new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Where(b => b != null).ToList();
                string answer = (await Screen.Ask($"[choose] {a.Title}: " + string.Join("  ", options.Select((b, i) => $"{i + 1}) {b}"))
                    + (a.Cancel != null ? "  (cancel: " + a.Cancel + ")" : "")))?.Trim();
                a.SetResult(options.FirstOrDefault(b => Is(answer, b))
                    ?? (int.TryParse(answer, out int n) && n >= 1 && n <= options.Count ? options[n - 1] : answer == "back" ? null : a.Cancel));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(alerts, Page.PromptSignalName, async (page, a) =>
            {
                string answer = await Screen.Ask($"[prompt] {a.Title}: {a.Message}" + (string.IsNullOrEmpty(a.Placeholder) ? "" : $" ({a.Placeholder})"));
                // An empty answer gives null, the cancel result, whereas Xamarin.Forms gives an
                // empty string when OK is pressed with no text.
                a.SetResult(string.IsNullOrEmpty(answer) ? null : answer);
            });
        }

        static bool Is(string answer, string button) { return button != null && string.Equals(answer, button.Trim(), StringComparison.OrdinalIgnoreCase); }
    }
}
