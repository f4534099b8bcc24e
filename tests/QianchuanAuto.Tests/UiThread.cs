using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QianchuanAuto.Tests
{
    /// <summary>
    /// Runs the tests' windows on one STA thread with a message loop, as the program runs its windows
    /// on its one UI thread; the thread starts on first use and lives as long as the test host. Await
    /// continuations go back to the test's window. Mono's X11 driver and libgdiplus do not stand
    /// window threads that come and go: with one thread per test the test host's heap was corrupted.
    /// Only a body that timed out leaves its thread behind; the tests after it get a new one.
    /// </summary>
    internal static class UiThread
    {
        private static readonly object Sync = new object();
        private static Control pump;
        private static SynchronizationContext pumpContext;

        internal static void Run(Func<Form, Task> body, int width = 900, int height = 700, int seconds = 90)
        {
            Execute(async () =>
            {
                using (var form = new Form { ShowInTaskbar = false, Width = width, Height = height })
                {
                    form.Show();
                    Install(form);
                    try { await body(form); }
                    finally { form.Close(); }
                }
            }, seconds);
        }

        /// <summary>Runs body on the window thread; rethrows its failure.</summary>
        internal static void Start(Action body, int seconds = 300)
        {
            Execute(() => { body(); return Task.FromResult(0); }, seconds);
        }

        /// <summary>
        /// Closes the main window when disposed, as the program's window closes when it ends, so its
        /// FormClosed clean-up runs (the one-cut queue, the shop browser): Dispose alone skips it,
        /// and a queue left running writes the same files as the next test's.
        /// </summary>
        internal static IDisposable Closing(QianchuanAuto.MainForm form) { return new Closer(form); }

        private sealed class Closer : IDisposable
        {
            private readonly QianchuanAuto.MainForm form;
            internal Closer(QianchuanAuto.MainForm window) { form = window; }
            public void Dispose() { if (!form.IsDisposed) form.CloseForSoftwareUpdate(); }
        }

        /// <summary>Sends this thread's continuations to the window's message loop.</summary>
        internal static void Install(Control window)
        {
            IntPtr handle = window.Handle;
            SynchronizationContext.SetSynchronizationContext(new FormContext(window));
        }

        private static void Execute(Func<Task> work, int seconds)
        {
            var done = new TaskCompletionSource<bool>();
            Control window = Pump();
            window.BeginInvoke((Action)(() =>
            {
                // Each test starts from the thread's own context, whatever the last one installed.
                SynchronizationContext.SetSynchronizationContext(pumpContext);
                Task running;
                try { running = work(); }
                catch (Exception ex) { done.TrySetException(ex); return; }
                running.ContinueWith(task =>
                {
                    if (task.IsFaulted) done.TrySetException(task.Exception.InnerException);
                    else done.TrySetResult(true);
                }, TaskScheduler.Default);
            }));
            // A body still stuck after the time limit fails its test; the thread stays stuck with it
            // and the next test starts a new one.
            if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(seconds)))
            {
                lock (Sync) if (pump == window) pump = null;
                Assert.True(false, "UI body timed out");
            }
            // What the window left is finalized now, while nothing draws: Mono's libgdiplus corrupts
            // its heap when the finalizer frees fonts and images while another thread draws.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (done.Task.IsFaulted) ExceptionDispatchInfo.Capture(done.Task.Exception.InnerException).Throw();
        }

        private static Control Pump()
        {
            lock (Sync)
            {
                if (pump != null) return pump;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    var control = new Control();
                    Install(control);
                    pumpContext = SynchronizationContext.Current;
                    pump = control;
                    ready.Set();
                    Application.Run();
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
                return pump;
            }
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
