/*
 * Turns a WebView2 NavigationCompleted event into a task that NavigateAlliancePageAsync can await
 * for one navigation.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        private sealed class AllianceNavigationWaiter
        {
            public TaskCompletionSource<bool> ready;
            public AllianceNavigationWaiter()
            {
            }

            /// <summary>
            /// Success completes the task with true, and a load error faults it. Cancellation
            /// leaves it pending. TrySet calls let repeated events pass without throwing.
            /// </summary>
            public void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (e.IsSuccess)
                {
                    ready.TrySetResult(true);
                }
                else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    ready.TrySetException(new InvalidOperationException("精选联盟登录页面加载失败，请检查网络后重试。"));
                }
            }
        }
    }
}
