/*
 * Extension that runs an async action on a control's UI thread and returns a task finishing when
 * that action, including its awaited part, completes or fails.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto.Native
{
    /// <summary>Runs work on a control's UI thread and lets the caller await it.</summary>
    internal static class ControlUiExtensions
    {
        internal static Task RunOnUiAsync(this Control control, Func<Task> action)
        {
            // Already on the UI thread, so the action's own task is returned directly.
            if (!control.InvokeRequired) return action();
            var completion = new TaskCompletionSource<bool>();
            control.BeginInvoke(new Action(async () =>
            {
                // Forwarding the exception keeps an async lambda failure from being lost and lets
                // the caller observe it.
                try { await action(); completion.TrySetResult(true); }
                catch (Exception error) { completion.TrySetException(error); }
            }));
            return completion.Task;
        }
    }
}
