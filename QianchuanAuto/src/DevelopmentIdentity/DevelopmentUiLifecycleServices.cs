/*
 * Declares gate states plus two interfaces. The first is a session store that loads and saves a
 * DevelopmentSession and tracks, per user id, whether binding is deferred. The second is a
 * transport that sends a request by method and path with a body, an access token and a
 * cancellation token, and returns a dictionary.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto.DevelopmentIdentity
{
    internal enum DevelopmentGateState
    {
        SignedOut,
        Checking,
        BindingRequired,
        DeviceConfirmationRequired,
        Ready,
        Failed
    }

    internal interface IDevelopmentSessionStore
    {
        DevelopmentSession Load();
        void Save(DevelopmentSession session);
        bool IsBindingDeferred(string userId);
        void DeferBinding(string userId);
    }

    internal interface IDevelopmentTransport
    {
        Task<Dictionary<string, object>> SendAsync(
            string method,
            string path,
            Dictionary<string, object> body,
            string accessToken,
            CancellationToken cancellation);
    }
}
