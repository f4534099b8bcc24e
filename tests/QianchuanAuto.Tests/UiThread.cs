using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// Runs a test's window on its own STA thread with a message loop, as the main window's thread.
    /// Await continuations go back to that window: Mono's own WinForms context posts through one
    /// control made on the first UI thread of the process, which an earlier test may have ended.
    /// </summary>
    internal static class UiThread
    {
        internal static void Run(Func<Form, Task> body, int width = 900, int height = 700, int seconds = 90)
        {
            Exception error = null;
            Start(() =>
            {
                using (var form = new Form { ShowInTaskbar = false, Width = width, Height = height })
                {
                    form.Load += async (sender, args) =>
                    {
                        Install(form);
                        try { await body(form); }
                        catch (Exception ex) { error = ex; }
                        finally { form.Close(); }
                    };
                    Application.Run(form);
                }
            }, seconds);
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs body on a new STA thread whose windows keep their own context; rethrows its failure.</summary>
        internal static void Start(Action body, int seconds = 600)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                WindowsFormsSynchronizationContext.AutoInstall = false;
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally { WindowsFormsSynchronizationContext.AutoInstall = true; }
            });
            // A body still stuck after the time limit must not keep the test host from exiting.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(seconds)), "UI body timed out");
            // What the window left is finalized now, while nothing draws: Mono's libgdiplus corrupts
            // its heap when the finalizer frees fonts and images while another thread draws.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Sends this thread's continuations to the window's message loop.</summary>
        internal static void Install(Control window)
        {
            IntPtr handle = window.Handle;
            SynchronizationContext.SetSynchronizationContext(new FormContext(window));
        }

        private sealed class FormContext : SynchronizationContext
        {
            private readonly Control window;
            internal FormContext(Control owner) { window = owner; }
            public override void Post(SendOrPostCallback callback, object state) { window.BeginInvoke(callback, state); }
            public override void Send(SendOrPostCallback callback, object state) { window.Invoke(callback, state); }
        }
    }
}
