// Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core): renders nothing and reaches no network.
// Cookies live in memory, one store per profile, for as long as the process runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Cookie
    {
        private DateTime expires = DateTime.MinValue;

        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain ?? "";
            Path = string.IsNullOrEmpty(path) ? "/" : path;
        }

        public string Name { get; }
        public string Value { get; set; }
        public string Domain { get; }
        public string Path { get; }
        public DateTime Expires { get { return expires; } set { expires = value; } }
        public bool IsHttpOnly { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; } = CoreWebView2CookieSameSiteKind.Lax;
        public bool IsSecure { get; set; }
        public bool IsSession { get { return expires == DateTime.MinValue; } }

        internal CoreWebView2Cookie Copy()
        {
            return new CoreWebView2Cookie(Name, Value, Domain, Path) { expires = expires, IsHttpOnly = IsHttpOnly, SameSite = SameSite, IsSecure = IsSecure };
        }

        internal bool SameKey(CoreWebView2Cookie other)
        {
            return Name == other.Name && string.Equals(Domain, other.Domain, StringComparison.OrdinalIgnoreCase) && Path == other.Path;
        }

        internal bool Matches(Uri uri)
        {
            string domain = Domain.TrimStart('.');
            string host = uri.Host;
            bool hostMatches = string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
            string path = uri.AbsolutePath;
            bool pathMatches = Path == "/" || path == Path || path.StartsWith(Path.TrimEnd('/') + "/", StringComparison.Ordinal);
            return hostMatches && pathMatches && (!IsSecure || uri.Scheme == Uri.UriSchemeHttps);
        }
    }

    public class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> cookies = new List<CoreWebView2Cookie>();

        internal CoreWebView2CookieManager() { }

        public CoreWebView2Cookie CreateCookie(string name, string value, string Domain, string Path)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("A cookie needs a name.", nameof(name));
            return new CoreWebView2Cookie(name, value ?? "", Domain, Path);
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            if (cookie == null) throw new ArgumentNullException(nameof(cookie));
            lock (cookies)
            {
                cookies.RemoveAll(c => c.SameKey(cookie));
                cookies.Add(cookie.Copy());
            }
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            Uri parsed = null;
            if (!string.IsNullOrEmpty(uri) && !Uri.TryCreate(uri, UriKind.Absolute, out parsed))
            {
                throw new ArgumentException("The uri is not absolute.", nameof(uri));
            }
            lock (cookies)
            {
                DateTime now = DateTime.Now;
                cookies.RemoveAll(c => !c.IsSession && c.Expires <= now);
                return Task.FromResult(cookies.Where(c => parsed == null || c.Matches(parsed)).Select(c => c.Copy()).ToList());
            }
        }

        public void DeleteCookie(CoreWebView2Cookie cookie)
        {
            if (cookie == null) throw new ArgumentNullException(nameof(cookie));
            lock (cookies) cookies.RemoveAll(c => c.SameKey(cookie));
        }

        public void DeleteAllCookies()
        {
            lock (cookies) cookies.Clear();
        }
    }
}
