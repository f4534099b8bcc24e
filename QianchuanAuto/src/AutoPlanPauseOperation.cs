/*
 * Pauses one advertising plan by posting a batch operation request and then reading the plan back
 * until its delivery status shows it paused. RunBoundedAsync drives the flow: BuildRequest shapes
 * the single write, Acknowledged reads that write's response, and IsPaused judges each readback.
 * Readbacks happen no matter how the write went, and the result is confirmed only when a readback
 * matches both the plan and the product ids. Senders, readers and delays are injected so
 * RunSelfTests can replay fixed scenarios without network or real waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    internal static class AutoPlanPauseOperation
    {
        internal const string Path = "/ad/api/pmc/v1/batch_update_operation";

        /// <summary>
        /// Ids rejected by IsStableId throw here, so RunBoundedAsync fails before any write is
        /// counted or sent.
        /// </summary>
        internal static Dictionary<string, object> BuildRequest(string planId)
        {
            if (!AutoPlanPacketContract.IsStableId(planId))
                throw new InvalidOperationException("缺少有效计划ID，无法执行暂停。");
            // The request carries exactly one object entry of type 1 for this plan, with operation
            // type 2 and the batch flag set.
            return new Dictionary<string, object>
            {
                { "objects", new object[] { new Dictionary<string, object> { { "type", 1 }, { "objectID", planId } } } },
                { "optType", 2 },
                { "isBatch", true }
            };
        }

        /// <summary>
        /// Returns true only when the response has a 2xx status, status_code 0, and a results entry
        /// for this exact plan whose flag is boolean true. On every other path, error explains why.
        /// </summary>
        internal static bool Acknowledged(
            AutoPlanPacketResponse response, string planId, out string error)
        {
            // The default message is preset so that every false return carries text, including
            // when results are missing or no entry names this plan.
            error = "暂停操作未返回该计划的成功结果。";
            if (response == null || response.HttpStatus < 200 || response.HttpStatus >= 300)
            {
                if (response != null && !string.IsNullOrWhiteSpace(response.Error))
                    error = response.Error;
                return false;
            }
            var body = AutoPlanPacketContract.ParseDictionary(response.Body);
            // A missing status_code defaults to -1, so a body without it counts as a refusal
            // rather than a success.
            if (AutoPlanPacketContract.IntegerValue(
                AutoPlanPacketContract.Value(body, "status_code"), -1) != 0)
            {
                error = AutoPlanPacketContract.FirstNonEmpty(
                    AutoPlanPacketContract.TextValue(AutoPlanPacketContract.Value(body, "message")), error);
                return false;
            }
            var data = AutoPlanPacketContract.DictionaryValue(body, "data");
            foreach (var item in AutoPlanPacketContract.ArrayValue(
                AutoPlanPacketContract.Value(data, "results")))
            {
                var result = item as Dictionary<string, object>;
                var target = AutoPlanPacketContract.DictionaryValue(result, "object");
                // Entries for other plans are skipped, so a success flag belonging to another id
                // is never accepted. The response is matched on "objectId", while the request
                // sends "objectID".
                if (AutoPlanPacketContract.TextValue(
                    AutoPlanPacketContract.Value(target, "objectId")) != planId) continue;
                // The first matching entry decides the outcome. A flag that is missing or not a
                // bool counts as failure.
                if (AutoPlanPacketContract.Value(result, "flag") is bool
                    && (bool)AutoPlanPacketContract.Value(result, "flag"))
                {
                    error = string.Empty;
                    return true;
                }
                error = AutoPlanPacketContract.FirstNonEmpty(
                    AutoPlanPacketContract.TextValue(AutoPlanPacketContract.Value(
                        AutoPlanPacketContract.DictionaryValue(result, "error"), "errorMessage")), error);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Null is treated as empty. Surrounding whitespace is trimmed before comparing against the
        /// two accepted status texts.
        /// </summary>
        internal static bool IsPaused(string value)
        {
            return (value ?? string.Empty).Trim() == "已暂停"
                || (value ?? string.Empty).Trim() == "暂停";
        }

        // Mutation first, one confirmation read and then up to four read-only
        // polls cover normal propagation.  Unknown write outcome still reads.
        internal static async Task<AutoPlanPauseResult> RunAsync(
            string planId, string productId,
            Func<Dictionary<string, object>, Task<AutoPlanPacketResponse>> send,
            Func<Task<AutoPlanPacketExistingPlan>> read,
            Func<int, Task> delay)
        {
            // Adapter for callers without cancellation support.
            return await RunBoundedAsync(planId, productId, send, _ => read(),
                (ms, token) => delay(ms), null);
        }

        /// <summary>
        /// Readback alone decides Confirmed. A failed or unknown write still leads to readbacks,
        /// and its error survives only when no readback confirms the pause.
        /// </summary>
        internal static async Task<AutoPlanPauseResult> RunBoundedAsync(
            string planId, string productId,
            Func<Dictionary<string, object>, Task<AutoPlanPacketResponse>> send,
            Func<CancellationToken, Task<AutoPlanPacketExistingPlan>> read,
            Func<int, CancellationToken, Task> delay,
            Action<string, int, AutoPlanPacketResponse, Exception> observe = null)
        {
            var request = BuildRequest(planId);
            var result = new AutoPlanPauseResult();
            result.Writes++;
            AutoPlanPacketResponse mutation = null;
            try
            {
                mutation = await send(request);
                // The boolean return is ignored. Only the error text is kept, and it is cleared
                // later if a readback confirms the pause.
                Acknowledged(mutation, planId, out result.Error);
                ObservePause(observe, "pause-submit", 1, mutation, null);
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                ObservePause(observe, "pause-submit", 1, null, ex);
            }
            // The 45-second deadline bounds only the readback phase. The write above is awaited
            // without it.
            using (var bounded = new CancellationTokenSource(45000))
            {
                // The loop makes at most five reads. It stops early on confirmation, on the
                // deadline, or on any OperationCanceledException.
                for (int attempt = 0; attempt < 5 && !bounded.IsCancellationRequested; attempt++)
                {
                    AutoPlanPacketExistingPlan details = null;
                    try
                    {
                        // Waits come before attempts 1 to 4, so reads happen at about 0, 1, 4, 11
                        // and 23 seconds of accumulated delay. Attempt 0 reads immediately.
                        int[] waits = { 0, 1000, 3000, 7000, 12000 };
                        if (attempt > 0)
                            await delay(waits[attempt], bounded.Token);
                        // This explicit check stops a read after the deadline even if the injected
                        // delay ignores the token, as the RunAsync adapter's delay does.
                        bounded.Token.ThrowIfCancellationRequested();
                        result.Reads++;
                        details = await read(bounded.Token);
                        // A read that finishes after the deadline throws here, and the break in
                        // the handler means its details are never used.
                        bounded.Token.ThrowIfCancellationRequested();
                        ObservePause(observe,
                            details != null && details.PlanId == planId && details.ProductId == productId
                                && IsPaused(details.DeliveryStatus)
                                ? "pause-readback-confirmed"
                                : "pause-readback-not-confirmed",
                            attempt + 1,
                            null,
                            null);
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Cancellation ends the polling for good. Any other exception below
                        // records its message and lets the loop try the next attempt.
                        result.Error = "暂停核实已到时限，等待后续刷新确认。";
                        ObservePause(observe, "pause-readback-deadline", attempt + 1, null, ex);
                        break;
                    }
                    catch (Exception ex)
                    {
                        result.Error = ex.Message;
                        ObservePause(observe, "pause-readback-error", attempt + 1, null, ex);
                    }
                    // A readback that matches both ids is kept in result.Plan even when it is not
                    // paused yet, so the caller sees the latest matching snapshot.
                    if (details != null && details.PlanId == planId && details.ProductId == productId)
                    {
                        result.Plan = details;
                        if (IsPaused(details.DeliveryStatus))
                        {
                            result.Confirmed = true;
                            result.Error = string.Empty;
                            return result;
                        }
                    }
                }
            }
            // The recorded error from the write, a read, or the deadline is passed first, with the
            // generic not-yet-confirmed message second.
            result.Error = AutoPlanPacketContract.FirstNonEmpty(
                result.Error, "暂停已请求，但平台尚未确认已暂停。请在千川后台检查该计划。");
            return result;
        }

        /// <summary>
        /// Observer exceptions are caught and passed to BrowserStability.Log, so diagnostics cannot
        /// interrupt the pause flow.
        /// </summary>
        private static void ObservePause(
            Action<string, int, AutoPlanPacketResponse, Exception> observe,
            string phase, int attempt, AutoPlanPacketResponse response, Exception error)
        {
            if (observe == null) return;
            try { observe(phase, attempt, response, error); }
            catch (Exception observerError) { BrowserStability.Log("pause-diagnostic", observerError); }
        }

        internal static string RunSelfTests()
        {
            // This checks that the built request carries optType 2, a type-1 object, and the exact
            // plan id.
            var request = BuildRequest("1875960669197543");
            var obj = (Dictionary<string, object>)((object[])request["objects"])[0];
            if ((int)request["optType"] != 2 || (int)obj["type"] != 1
                || (string)obj["objectID"] != "1875960669197543")
                throw new InvalidOperationException("pause request contract mismatch");
            string[] scenarios = { "immediate", "delayed", "unknown-write", "failed",
                "wrong-plan", "wrong-product", "missing-results" };
            for (int index = 0; index < scenarios.Length; index++)
            {
                var scenario = scenarios[index];
                var sequence = new List<string>();
                // These one-element arrays let the lambdas update counters that are checked after
                // the run.
                int[] queryCount = { 0 };
                int[] waits = { 0 };
                var result = RunAsync("1875960669197543", "3839935096291459355",
                    _ =>
                    {
                        sequence.Add("pause");
                        // "unknown-write" returns HTTP status 0, so Acknowledged fails, yet
                        // readback is still expected to confirm the pause.
                        return Task.FromResult(new AutoPlanPacketResponse
                        {
                            HttpStatus = scenario == "unknown-write" ? 0 : 200,
                            Body = scenario == "failed"
                                ? "{\"status_code\":1,\"message\":\"fixture refusal\"}"
                                : scenario == "missing-results"
                                    ? "{\"status_code\":0,\"data\":{}}"
                                    : "{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"1875960669197543\"},\"flag\":true}]}}"
                        });
                    },
                    () =>
                    {
                        sequence.Add("read");
                        queryCount[0]++;
                        return Task.FromResult(new AutoPlanPacketExistingPlan
                        {
                            PlanId = scenario == "wrong-plan" ? "111111111111" : "1875960669197543",
                            ProductId = scenario == "wrong-product" ? "222222222222" : "3839935096291459355",
                            DeliveryStatus = (scenario == "failed" || scenario == "missing-results"
                                || (scenario == "delayed" && queryCount[0] < 3))
                                ? "投放中" : "已暂停"
                        });
                    },
                    ms => { waits[0] += ms; return Task.FromResult(0); }).GetAwaiter().GetResult();
                bool expected = scenario == "immediate" || scenario == "delayed"
                    || scenario == "unknown-write";
                // Every scenario must write once before reading and count reads exactly. Total
                // waits may not exceed 23000, which is the sum of all four delays when five reads
                // happen.
                if (sequence[0] != "pause" || result.Confirmed != expected
                    || result.Reads != queryCount[0] || result.Writes != 1
                    || result.Reads > 5 || waits[0] > 23000)
                    throw new InvalidOperationException("pause pipeline mismatch: " + scenario);
                if (scenario == "immediate" && (result.Writes != 1 || queryCount[0] != 1 || waits[0] != 0))
                    throw new InvalidOperationException("immediate pause performed unnecessary work");
            }
            string error;
            // A success flag for a different plan id must not be acknowledged.
            if (Acknowledged(new AutoPlanPacketResponse
            {
                HttpStatus = 200,
                Body = "{\"status_code\":0,\"data\":{\"results\":[{\"object\":{\"objectId\":\"999999999999\"},\"flag\":true}]}}"
            }, "1875960669197543", out error))
                throw new InvalidOperationException("another plan's pause was accepted");
            // The returned text lists the behaviours these checks covered.
            return "pause-write-before-read/one-write-one-read/unknown-write/exact-id-and-product/bounded-retry/missing-result";
        }
    }
}
