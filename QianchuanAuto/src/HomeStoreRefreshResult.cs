/*
 * Tallies per-shop outcomes of a store refresh and turns them into one user-facing message. A
 * result made with a stop message always returns that message and never counts as all succeeded.
 * Otherwise callers add successes, failures and skips one at a time, and each failure or skip may
 * carry a reason. Reasons are counted per distinct text and listed after the totals.
 */
using System.Collections.Generic;
using System.Globalization;

namespace QianchuanAuto
{
    internal sealed class HomeStoreRefreshResult
    {
        private readonly string stoppedMessage;
        private readonly Dictionary<string, int> reasons = new Dictionary<string, int>();

        internal int Succeeded { get; private set; }
        internal int Failed { get; private set; }
        internal int Skipped { get; private set; }

        internal HomeStoreRefreshResult() { }

        internal HomeStoreRefreshResult(string message)
        {
            stoppedMessage = message;
        }

        internal void AddSuccess()
        {
            Succeeded++;
        }

        internal void AddFailure(string reason)
        {
            Failed++;
            AddReason(reason);
        }

        internal void AddSkipped(string reason)
        {
            Skipped++;
            AddReason(reason);
        }

        private void AddReason(string reason)
        {
            // Blank reasons still count in the totals but are not listed. Repeated reasons
            // accumulate, so two skips with the same reason give a count of 2.
            if (string.IsNullOrWhiteSpace(reason)) return;
            int current;
            reasons.TryGetValue(reason, out current);
            reasons[reason] = current + 1;
        }

        internal bool AllSucceeded
        {
            // A result with zero successes never counts as all succeeded, even with no failures or
            // skips.
            get { return stoppedMessage == null && Succeeded > 0 && Failed == 0 && Skipped == 0; }
        }

        internal string Message
        {
            get
            {
                if (stoppedMessage != null) return stoppedMessage;
                if (AllSucceeded) return "已同步" + Succeeded.ToString(CultureInfo.InvariantCulture) + "家店铺数据。";
                // Nothing recorded at all means there was no shop to refresh, which gets its own
                // guidance message.
                if (Succeeded + Failed + Skipped == 0) return "暂无可同步的店铺，请先登录店铺并选择千川账户。";
                string message = "本次同步：成功" + Succeeded.ToString(CultureInfo.InvariantCulture) +
                                 "家，失败或未完成" + Failed.ToString(CultureInfo.InvariantCulture) +
                                 "家，跳过" + Skipped.ToString(CultureInfo.InvariantCulture) + "家。";
                // Each reason is appended as its count followed by the reason text, in the
                // dictionary's enumeration order.
                foreach (KeyValuePair<string, int> reason in reasons)
                {
                    message += reason.Value.ToString(CultureInfo.InvariantCulture) + "家" + reason.Key + "。";
                }
                // One specific reason key adds an instruction to pick an account from the shop row
                // and retry.
                if (reasons.ContainsKey("待选择千川账户")) message += "请点击店铺行的“选择千川账户”后重试。";
                return message;
            }
        }
    }
}
