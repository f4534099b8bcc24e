/*
 * Runs product synchronisation one at a time per shop, keeping each shop's running task, retry
 * time and status text in a state object created on first use. RunAsync gives concurrent callers
 * the task already in flight and holds back automatic runs after a failure. CompleteAsync then
 * records the outcome and frees the shop for the next run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed class AiProductSyncCoordinator
    {
        private readonly Dictionary<string, State> states = new Dictionary<string, State>(StringComparer.Ordinal);

        internal State ForShop(string shopId)
        {
            State state;
            if (!states.TryGetValue(shopId, out state)) states[shopId] = state = new State();
            return state;
        }

        /// <summary>
        /// A success time that was never set counts as stale; otherwise the threshold itself is
        /// stale, e.g. with 12 hours a success at 08:00 is stale from 20:00.
        /// </summary>
        internal static bool IsStale(DateTime lastSuccess, DateTime now, double hours)
            => lastSuccess == default(DateTime) || now - lastSuccess >= TimeSpan.FromHours(hours);

        /// <summary>
        /// Accepts autoRefreshHours as a number or numeric string; anything missing, unparsable,
        /// NaN or outside 1 to 720 falls back to 12, and parse errors are swallowed.
        /// </summary>
        internal static double ParseRefreshHours(string json)
        {
            try
            {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object value;
                double hours;
                if (values != null && values.TryGetValue("autoRefreshHours", out value)
                    && double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out hours)
                    && !double.IsNaN(hours) && hours >= 1
                    && hours <= 720) return hours;
            }
            catch { }
            return 12;
        }

        internal Task<bool> RunAsync(string shopId, bool automatic, DateTime now,
            Func<Task<bool>> operation)
        {
            var state = ForShop(shopId);
            // A caller arriving mid-run joins that run, even when automatic, without the retry
            // window being checked.
            if (state.Flight != null) return state.Flight;
            // After a failure, automatic runs report false until RetryAfter passes, while manual
            // runs ignore it.
            if (automatic && now < state.RetryAfter) return Task.FromResult(false);
            var completion = new TaskCompletionSource<bool>();
            state.Flight = completion.Task;
            state.Error = string.Empty;
            state.Message = "正在等待商品同步…";
            CompleteAsync(state, completion, operation);
            return completion.Task;
        }

        /// <summary>
        /// Fire-and-forget: exceptions from the operation are caught and the finally block resolves
        /// the completion.
        /// </summary>
        private async void CompleteAsync(State state, TaskCompletionSource<bool> completion,
            Func<Task<bool>> operation)
        {
            var success = false;
            try { success = await operation(); }
            catch { state.Error = "商品同步未完成，历史商品已保留。"; }
            finally
            {
                // Both a thrown exception and a false result block automatic retries for five
                // minutes, measured in UTC. A plain false result leaves Message as the cleared
                // Error text.
                state.RetryAfter = success ? default(DateTime) : DateTime.UtcNow.AddMinutes(5);
                state.Message = success ? "同步完成，图片将在后台补齐。" : state.Error;
                state.Flight = null;
                completion.TrySetResult(success);
            }
        }

        internal sealed class State
        {
            internal Task<bool> Flight;
            internal DateTime RetryAfter;
            internal string Message = string.Empty;
            internal string Error = string.Empty;
        }
    }
}
