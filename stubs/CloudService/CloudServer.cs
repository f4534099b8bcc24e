// Stand-in for the maker's cloud service (sign-in, AI, ad, update, licence and membership
// endpoints) on this machine's loopback. It is not the real service: each Routes.*.cs file adds
// the endpoints one part of the program calls, answering from what is sent; licence, membership,
// activation and device-retention endpoints always refuse.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudService
{
    internal sealed class CloudRequest
    {
        internal string Method;
        internal string Path;
        internal Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal NameValueHeaders Headers;
        internal byte[] Body = new byte[0];
        internal string Text { get { return Encoding.UTF8.GetString(Body); } }
        internal Dictionary<string, object> Json
        {
            get
            {
                try { return new JavaScriptSerializer().DeserializeObject(Text) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
                catch (ArgumentException) { return new Dictionary<string, object>(); }
            }
        }
    }

    internal sealed class NameValueHeaders
    {
        private readonly System.Collections.Specialized.NameValueCollection values;
        internal NameValueHeaders(System.Collections.Specialized.NameValueCollection values) { this.values = values; }
        internal string this[string name] { get { return values[name]; } }
    }

    internal sealed class CloudResponse
    {
        internal int Status = 200;
        internal string ContentType = "application/json; charset=utf-8";
        internal byte[] Body = new byte[0];

        internal static CloudResponse Json(object value, int status = 200)
        {
            return new CloudResponse { Status = status, Body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value)) };
        }

        internal static CloudResponse Bytes(byte[] body, string contentType)
        {
            return new CloudResponse { Body = body, ContentType = contentType };
        }
    }

    /// <summary>Routes are added by the static methods named Register* of this partial class.</summary>
    internal static partial class Routes
    {
    }

    internal sealed class CloudServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Func<CloudRequest, CloudResponse>> routes =
            new Dictionary<string, Func<CloudRequest, CloudResponse>>(StringComparer.OrdinalIgnoreCase);
        internal string BaseUrl { get; private set; }

        internal CloudServer(int port)
        {
            foreach (MethodInfo register in typeof(Routes).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (register.Name.StartsWith("Register", StringComparison.Ordinal)) register.Invoke(null, new object[] { routes });
            }
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
        }

        internal void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "cloud-stand-in" }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            CloudResponse response;
            try
            {
                var request = new CloudRequest { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Headers = new NameValueHeaders(context.Request.Headers) };
                foreach (string key in context.Request.QueryString.AllKeys)
                {
                    if (key != null) request.Query[key] = context.Request.QueryString[key];
                }
                using (var buffer = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(buffer);
                    request.Body = buffer.ToArray();
                }
                Func<CloudRequest, CloudResponse> handler;
                string route = request.Method + " " + request.Path;
                // A key ending in "*" serves every path that starts with the rest of it.
                if (!routes.TryGetValue(route, out handler))
                    handler = routes.Where(entry => entry.Key.EndsWith("*", StringComparison.Ordinal) && route.StartsWith(entry.Key.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Value).FirstOrDefault();
                response = handler != null
                    ? handler(request)
                    : CloudResponse.Json(new { success = false, code = "NOT_FOUND", message = "no such endpoint" }, 404);
            }
            catch (Exception error)
            {
                response = CloudResponse.Json(new { success = false, code = "SERVER_ERROR", message = error.Message }, 500);
            }
            try
            {
                context.Response.StatusCode = response.Status;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = response.Body.Length;
                context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var server = new CloudServer(port))
            {
                server.Start();
                Console.WriteLine("cloud stand-in listening on " + server.BaseUrl);
                new ManualResetEvent(false).WaitOne();
            }
            return 0;
        }
    }
}
