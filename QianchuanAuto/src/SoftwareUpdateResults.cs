/*
 * Finds the most recently completed update job for this install, and returns a notice unless that
 * job finished cleanly or was already acknowledged. Read scans the Jobs folder and accepts a job
 * only when its folder, plan and result files pass name, reparse-point, size and consistency
 * checks. Among the accepted jobs, the one with the latest CompletedAtUtc wins. Acknowledge stores
 * that job's id and result-file hash in visible-result-seen.json, and later Read calls compare
 * against it so the same result is not shown twice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using ElleLix;
namespace QianchuanAuto
{
    internal sealed class SoftwareUpdateResultNotice
    {
        /// <summary>
        /// ResultHash is the SHA-256 of the result file. Together with JobId it identifies exactly
        /// which result was acknowledged.
        /// </summary>
        internal string TargetVersion, Message, JobId, ResultHash;
    }
    internal static class SoftwareUpdateResults
    {
        static string Text(
            Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) &&
                value is string ? (string)value : string.Empty;
        }
        /// <summary>
        /// A missing key or a non-bool value reads as false.
        /// </summary>
        static bool Bool(
            Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) &&
                value is bool && (bool)value;
        }
        /// <summary>
        /// Produces 64 uppercase hex characters with the dashes removed, so "0A-1B" becomes "0A1B".
        /// </summary>
        static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(
                    sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Trailing separators are removed so that "C:\App\" and "C:\App" compare equal.
        /// </summary>
        static string Canonical(string path)
        {
            return Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        }

        internal static SoftwareUpdateResultNotice Read(
            string updatesRoot, string installDirectory,
            string currentVersion)
        {
            var jobs = Path.Combine(updatesRoot, "Jobs");
            if (!Directory.Exists(jobs)) return null;
            // The 16 MiB length limit matches the size cap applied to result files below.
            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength = 16777216,
                RecursionLimit = 64
            };
            Seen seen = null;
            // If the seen record is missing, unreadable or malformed, seen stays null and the
            // notice is simply shown again.
            try
            {
                var seenPath = Path.Combine(
                    updatesRoot, "visible-result-seen.json");
                if (File.Exists(seenPath))
                    seen = serializer.Deserialize<Seen>(
                        File.ReadAllText(seenPath));
            }
            catch { }
            SoftwareUpdateResultNotice latest = null;
            DateTimeOffset latestCompletedAt = DateTimeOffset.MinValue;
            bool latestSucceeded = false;
            foreach (var directory in Directory.EnumerateDirectories(jobs))
            {
                // Only names of exactly 32 lowercase hex characters qualify, so uppercase names
                // are skipped.
                if (!Regex.IsMatch(Path.GetFileName(directory),
                    "^[a-f0-9]{32}$")) continue;
                var planPath = Path.Combine(
                    directory, "apply-plan.json");
                var resultPath = Path.Combine(
                    directory, "apply-result.json");
                try
                {
                    // Skips folders and files that are reparse points, plans larger than 1 MiB and
                    // results larger than 16 MiB.
                    if ((File.GetAttributes(directory) &
                            FileAttributes.ReparsePoint) != 0 ||
                        !File.Exists(planPath) ||
                        !File.Exists(resultPath) ||
                        (File.GetAttributes(planPath) &
                            FileAttributes.ReparsePoint) != 0 ||
                        (File.GetAttributes(resultPath) &
                            FileAttributes.ReparsePoint) != 0 ||
                        new FileInfo(planPath).Length > 1048576L ||
                        new FileInfo(resultPath).Length > 16777216L)
                        continue;
                    var plan = serializer.Deserialize<DorberelUpdateApplyPlan>(
                        File.ReadAllText(planPath));
                    // The plan must name this folder as its job and point at this install
                    // directory and this result file. Paths are compared case-insensitively after
                    // canonicalizing.
                    if (plan == null ||
                        plan.JobId != Path.GetFileName(directory) ||
                        !string.Equals(Canonical(plan.InstallDirectory),
                            Canonical(installDirectory),
                            StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(Canonical(plan.ResultFile),
                            Canonical(resultPath),
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    var data = serializer.DeserializeObject(
                        File.ReadAllText(resultPath))
                        as Dictionary<string, object>;
                    object success;
                    DateTimeOffset completedAt;
                    // The parsed versions are not compared. An unparseable currentVersion
                    // therefore skips every job. Because the test is "<", a later-enumerated job
                    // with an equal completion time replaces the earlier one.
                    if (data == null ||
                        !data.TryGetValue("Success", out success) ||
                        !(success is bool) ||
                        Text(data, "Version") != plan.TargetVersion ||
                        !DorberelAutoUpdateClient.TryParseVersion(
                            plan.TargetVersion,
                            out var target) ||
                        !DorberelAutoUpdateClient.TryParseVersion(
                            currentVersion, out var current) ||
                        !DateTimeOffset.TryParse(
                            Text(data, "CompletedAtUtc"),
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal,
                            out completedAt) ||
                        completedAt < latestCompletedAt)
                        continue;
                    latestCompletedAt = completedAt;
                    // Only the latest job's outcome counts. A success that still needs a reboot is
                    // treated as unfinished, so its message is shown.
                    latestSucceeded = (bool)success &&
                        !Bool(data, "PendingReboot");
                    // A pending reboot selects the reboot message even when Success is true.
                    // Otherwise the message combines the failure reason with a rolled-back or
                    // keep-data remark.
                    latest = new SoftwareUpdateResultNotice
                    {
                        TargetVersion = plan.TargetVersion,
                        JobId = plan.JobId,
                        ResultHash = Hash(resultPath),
                        Message = Bool(data, "PendingReboot")
                            ? "上次更新需要重启电脑才能完成，请先保存工作，再按原提示重启电脑。"
                            : "上次更新未完成。" + Reason(Text(data, "FailureCode")) +
                            (Bool(data, "RolledBack")
                            ? " 更新器记录已回退原程序。" : " 请先保留当前程序与资料。")
                    };
                }
                catch { }
            }
            // "&&" binds tighter than "||", so the result is null when nothing was found, when the
            // latest job succeeded, or when it matches the seen record. If a result file is
            // rewritten, its hash changes and the notice appears again.
            return latest == null || latestSucceeded || seen != null &&
                seen.JobId == latest.JobId &&
                seen.ResultHash == latest.ResultHash ? null : latest;
        }
        /// <summary>
        /// Several codes share one message, and an unknown or empty code falls to the default text.
        /// </summary>
        internal static string Reason(string code)
        {
            switch (code)
            {
                case "NETWORK": return "网络连接失败，请检查网络后重试。";
                case "INTEGRITY_CHECK_FAILED":
                case "HASH_MISMATCH": return "文件校验失败，请重新下载。";
                case "SPACE_INSUFFICIENT": return "磁盘空间不足，请释放空间后重试。";
                case "ACCESS_DENIED":
                case "ELEVATION_REQUIRED": return "没有写入权限，请检查目录权限或使用完整安装包修复。";
                case "RETRY_LIMIT": return "重试次数已用完，请使用本品牌、本版本完整安装包。";
                case "LAUNCH_FAILED": return "更新器启动失败，请重试或使用完整安装包。";
                case "ELEVATION_CANCELLED":
                    return "管理员授权已取消，可重新尝试更新。";
                case "FILE_IN_USE":
                    return "程序文件正在使用，请完成任务并正常退出相关窗口后重试。";
                default: return "记录没有提供可确认的详细原因，请重试，或使用本品牌完整安装包。";
            }
        }
        /// <summary>
        /// A null notice is ignored. The record is overwritten each time, so only the last
        /// acknowledged job is suppressed.
        /// </summary>
        internal static void Acknowledge(
            string updatesRoot, SoftwareUpdateResultNotice notice)
        {
            if (notice == null) return;
            Directory.CreateDirectory(updatesRoot);
            var path = Path.Combine(
                updatesRoot, "visible-result-seen.json");
            UpdateRecovery.DurableJson(path, new Seen
            {
                JobId = notice.JobId,
                ResultHash = notice.ResultHash
            });
        }
        sealed class Seen
        {
            public string JobId, ResultHash;
        }
    }
}
