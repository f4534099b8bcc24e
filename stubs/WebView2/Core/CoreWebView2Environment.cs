// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): renders nothing and reaches no network.
// The environment starts no browser process; it keeps the user data folder and its profiles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private const string Version = "120.0.2210.91";
        // Profiles are kept per user data folder for the life of the process, as a browser keeps
        // them on disk, so a later environment on the same folder sees the same cookies.
        private static readonly Dictionary<string, CoreWebView2Profile> profiles = new Dictionary<string, CoreWebView2Profile>(StringComparer.OrdinalIgnoreCase);

        private CoreWebView2Environment(string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            UserDataFolder = userDataFolder;
            Options = options ?? new CoreWebView2EnvironmentOptions();
        }

        public string UserDataFolder { get; }
        internal CoreWebView2EnvironmentOptions Options { get; }

        // No browser process ever starts, so none exits and none is listed.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;
#pragma warning restore CS0067

        public IReadOnlyList<CoreWebView2ProcessInfo> GetProcessInfos()
        {
            return new CoreWebView2ProcessInfo[0];
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions)
        {
            // Returns this fixed version whatever folder and options are passed, whereas the SDK
            // reports the version of the installed runtime and throws when none is found.
            return Version;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // With no folder given, the SDK puts the user data folder beside the executable and
            // names it after the executable with .WebView2. This stub uses one shared folder under
            // the temp path instead.
            string folder = string.IsNullOrEmpty(userDataFolder)
                ? Path.Combine(Path.GetTempPath(), "WebView2StandIn")
                : Path.GetFullPath(userDataFolder);
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder, options));
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions()
        {
            return new CoreWebView2ControllerOptions();
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            // All arguments are ignored and an empty response comes back, unlike the SDK, which
            // builds the response from the content, status code, reason phrase and headers.
            return new CoreWebView2WebResourceResponse();
        }

        internal static void RemoveProfile(CoreWebView2Profile profile)
        {
            lock (profiles)
            {
                foreach (string key in profiles.Where(p => p.Value == profile).Select(p => p.Key).ToList()) profiles.Remove(key);
            }
        }

        internal CoreWebView2Profile GetProfile(CoreWebView2ControllerOptions options)
        {
            string name = options == null || string.IsNullOrEmpty(options.ProfileName) ? "Default" : options.ProfileName;
            bool inPrivate = options != null && options.IsInPrivateModeEnabled;
            string key = UserDataFolder + "|" + (inPrivate ? "private:" : "") + name;
            lock (profiles)
            {
                CoreWebView2Profile profile;
                // An InPrivate profile stays in this table after its WebViews close, so its
                // cookies outlive them. The browser discards InPrivate data once its last WebView
                // closes.
                if (!profiles.TryGetValue(key, out profile))
                {
                    profile = new CoreWebView2Profile(name, inPrivate, Path.Combine(UserDataFolder, "EBWebView", name));
                    profiles.Add(key, profile);
                }
                // The browser runs with the options of the environment that opened it last.
                profile.ExtensionsEnabled = Options.AreBrowserExtensionsEnabled;
                return profile;
            }
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        // No browser process is started to take the arguments.
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }

        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }

        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2Profile
    {
        private readonly List<CoreWebView2BrowserExtension> extensions = new List<CoreWebView2BrowserExtension>();

        internal CoreWebView2Profile(string name, bool inPrivate, string path)
        {
            ProfileName = name;
            IsInPrivateModeEnabled = inPrivate;
            ProfilePath = path;
        }

        public string ProfileName { get; }
        public bool IsInPrivateModeEnabled { get; }
        public string ProfilePath { get; }
        public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
        public bool AreWebViewScriptApisEnabledForServiceWorkers { get; set; }
        internal bool ExtensionsEnabled { get; set; }

        public void Delete()
        {
            CookieManager.DeleteAllCookies();
            lock (extensions) extensions.Clear();
            CoreWebView2Environment.RemoveProfile(this);
        }

        public Task<IReadOnlyList<CoreWebView2BrowserExtension>> GetBrowserExtensionsAsync()
        {
            lock (extensions) return Task.FromResult<IReadOnlyList<CoreWebView2BrowserExtension>>(extensions.ToArray());
        }

        // Loads an unpacked extension: its name comes from manifest.json and its id, as in
        // Chromium, from a hash of the folder path. Nothing of it runs here.
        public Task<CoreWebView2BrowserExtension> AddBrowserExtensionAsync(string extensionFolderPath)
        {
            if (!ExtensionsEnabled) throw new InvalidOperationException("Browser extensions are not enabled for this environment.");
            string folder = Path.GetFullPath(extensionFolderPath);
            var manifest = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(folder, "manifest.json"))) as Dictionary<string, object>;
            object name;
            if (manifest == null || !manifest.TryGetValue("name", out name) || !(name is string)) throw new InvalidDataException("The extension manifest has no name.");
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(folder));
            string id = new string(hash.Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 15)) }).ToArray());
            var extension = new CoreWebView2BrowserExtension(this, id, (string)name);
            lock (extensions)
            {
                extensions.RemoveAll(e => e.Id == id);
                extensions.Add(extension);
            }
            return Task.FromResult(extension);
        }

        internal void Remove(CoreWebView2BrowserExtension extension)
        {
            lock (extensions) extensions.Remove(extension);
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // Cookies are the only browsing data this stand-in keeps; site and profile data hold them.
            const CoreWebView2BrowsingDataKinds withCookies = CoreWebView2BrowsingDataKinds.AllSite | CoreWebView2BrowsingDataKinds.AllProfile;
            if ((dataKinds & withCookies) != 0) CookieManager.DeleteAllCookies();
            return Task.CompletedTask;
        }
    }

    public class CoreWebView2Settings
    {
        internal CoreWebView2Settings() { }

        public bool IsScriptEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2BrowserExtension
    {
        private readonly CoreWebView2Profile profile;

        internal CoreWebView2BrowserExtension(CoreWebView2Profile profile, string id, string name)
        {
            this.profile = profile;
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsEnabled { get; private set; } = true;

        public Task EnableAsync(bool IsEnabled)
        {
            this.IsEnabled = IsEnabled;
            return Task.CompletedTask;
        }

        public Task RemoveAsync()
        {
            profile.Remove(this);
            return Task.CompletedTask;
        }
    }
}
