/*
 * Keeps a JSON journal on disk with one record per scope string, holding the state (pending,
 * confirmed or rejected) of a title submission, so a title is not submitted twice after a crash or
 * an unclear result. EnsureAsync runs one caller at a time per journal path and scope. It checks
 * the remote title through a callback and clears an old pending record only after a wait and an
 * absence check. It then validates the title, marks it pending, submits it and confirms it. Every
 * journal read and write runs under one static lock and rewrites the whole file through a
 * temporary file. An unreadable journal stops the work with a non-retryable error instead of being
 * treated as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QianchuanAuto
{
    // 批次级标题初始化与持久化恢复。
    internal sealed class OneCutPlanTitleInitializer
    {
        /// <summary>
        /// One process-wide lock shared by all instances, even those with different paths; it
        /// guards each journal read-modify-write and the gate dictionary.
        /// </summary>
        private static readonly object JournalSync = new object();
        /// <summary>
        /// Keys are the journal path plus a newline plus the scope; this class adds entries and
        /// never removes them, so each key keeps its semaphore for the life of the process.
        /// </summary>
        private static readonly Dictionary<string, SemaphoreSlim> ScopeGates = new Dictionary<string, SemaphoreSlim>(StringComparer.Ordinal);
        /// <summary>
        /// Stays empty when no data root is given; reads then see an empty journal, while any write
        /// throws.
        /// </summary>
        private readonly string journalPath;

        public OneCutPlanTitleInitializer(string mainDataRoot)
        {
            journalPath = string.IsNullOrWhiteSpace(mainDataRoot)
                ? string.Empty
                : Path.Combine(Path.GetFullPath(mainDataRoot), "one_cut", "background", "v1", "plan-title-initializations.json");
        }

        private Dictionary<string, object> ReadJournalLocked()
        {
            // A missing file counts as an empty journal, so the first run starts with no records.
            if (string.IsNullOrWhiteSpace(journalPath) || !File.Exists(journalPath))
            {
                return new Dictionary<string, object>(StringComparer.Ordinal);
            }
            try
            {
                // A JSON object deserializes to a dictionary; a top-level array or scalar fails
                // the cast and gives null, which is rejected below.
                Dictionary<string, object> value = (new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue })
                    .DeserializeObject(File.ReadAllText(journalPath, Encoding.UTF8)) as Dictionary<string, object>;
                if (value == null)
                {
                    throw new InvalidDataException("标题初始化日志格式不正确。");
                }
                return value;
            }
            catch (Exception exception)
            {
                // Any read or parse failure, including the format error above, becomes
                // non-retryable, because an empty guess could allow a duplicate submission.
                throw new OneCutPlatformNonRetryableException("TITLE_INITIALIZATION_JOURNAL_UNREADABLE", "无法读取标题初始化记录，已停止新增标题以避免重复：" + exception.Message);
            }
        }

        private void WriteJournalLocked(Dictionary<string, object> journal)
        {
            if (string.IsNullOrWhiteSpace(journalPath))
            {
                throw new OneCutPlatformNonRetryableException("TITLE_INITIALIZATION_STORE_REQUIRED", "缺少标题初始化持久化目录，已停止新增标题。");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(journalPath));
            // The temporary name is unique and sits beside the journal, so CreateNew below fails
            // rather than overwrite another writer's file.
            string temporaryPath = journalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF8Encoding(false) writes no byte order mark.
                byte[] bytes = new UTF8Encoding(false).GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(journal));
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so the replaced
                    // journal is never half-written.
                    stream.Flush(true);
                }
                if (File.Exists(journalPath))
                {
                    // Swaps in the new content and keeps the previous journal as a .bak file; the
                    // last argument tells Replace to ignore metadata merge errors.
                    File.Replace(temporaryPath, journalPath, journalPath + ".bak", true);
                }
                else
                {
                    File.Move(temporaryPath, journalPath);
                }
            }
            finally
            {
                try
                {
                    // After a successful replace or move the temporary file is gone; it remains
                    // only if a step failed, and a cleanup error is logged so it does not hide the
                    // original exception.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception exception)
                {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutQianchuanGateway.cs:284 OneCutPlanTitleInitializer.WriteJournalLocked");
                }
            }
        }

        /// <summary>
        /// Returns true only for state "pending"; a missing scope gives false, and a record that is
        /// not an object or has a state outside the three known values throws.
        /// </summary>
        internal bool HasPending(string scope)
        {
            lock (JournalSync)
            {
                object value;
                if (!ReadJournalLocked().TryGetValue(scope, out value))
                {
                    return false;
                }
                Dictionary<string, object> record = value as Dictionary<string, object>;
                if (record == null || !record.TryGetValue("state", out value) || !new[] { "pending", "confirmed", "rejected" }.Contains(Convert.ToString(value, CultureInfo.InvariantCulture)))
                {
                    throw new OneCutPlatformNonRetryableException("TITLE_INITIALIZATION_JOURNAL_UNREADABLE", "标题初始化状态无法识别，已阻止重复提交。");
                }
                return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "pending", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Read-modify-write of one scope's record that copies the old fields, so keys such as
        /// accepted_at_utc survive later changes.
        /// </summary>
        private void SetState(string scope, string state, string title, bool accepted = false)
        {
            lock (JournalSync)
            {
                Dictionary<string, object> journal = ReadJournalLocked();
                // Confirming a scope with no record does nothing, so a title found remotely
                // without a local submission leaves no record.
                if (state == "confirmed" && !journal.ContainsKey(scope))
                {
                    return;
                }
                Dictionary<string, object> old = journal.ContainsKey(scope) ? journal[scope] as Dictionary<string, object> : null;
                Dictionary<string, object> record = old == null ? new Dictionary<string, object>() : new Dictionary<string, object>(old);
                // When a pending record is rejected, its last update time is kept as
                // previous_pending_at_utc.
                if (state == "rejected" && old != null && Convert.ToString(ValueOf(old, "state")) == "pending")
                {
                    record["previous_pending_at_utc"] = ValueOf(old, "updated_at_utc");
                }
                if (accepted)
                {
                    record["accepted_at_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                }
                record["state"] = state;
                // A null title keeps the stored title, or an empty string if there is none.
                record["title"] = title ?? (old != null && old.ContainsKey("title") ? old["title"] : string.Empty);
                // Refreshed on every change; PendingObservationElapsed measures its two-minute
                // wait from this value.
                record["updated_at_utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                journal[scope] = record;
                WriteJournalLocked(journal);
            }
        }

        private static object ValueOf(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// True only for a confirmed record whose accepted_at_utc is at most 30 seconds old and not
        /// in the future, e.g. accepted 20 seconds ago gives true and 31 seconds gives false.
        /// </summary>
        private bool HasRecentAcceptedTitle(string scope)
        {
            lock (JournalSync)
            {
                Dictionary<string, object> record = ValueOf(ReadJournalLocked(), scope) as Dictionary<string, object>;
                DateTime accepted;
                // Times are written with the "o" round-trip format, and RoundtripKind parsing
                // keeps them as UTC.
                return Convert.ToString(ValueOf(record, "state")) == "confirmed" &&
                    DateTime.TryParse(Convert.ToString(ValueOf(record, "accepted_at_utc")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out accepted) &&
                    DateTime.UtcNow >= accepted.ToUniversalTime() &&
                    DateTime.UtcNow - accepted.ToUniversalTime() < TimeSpan.FromSeconds(30);
            }
        }

        /// <summary>
        /// True once at least two minutes have passed since the record's last update, whatever its
        /// state; a missing record or unparsable time gives false.
        /// </summary>
        internal bool PendingObservationElapsed(string scope)
        {
            lock (JournalSync)
            {
                Dictionary<string, object> record = ValueOf(ReadJournalLocked(), scope) as Dictionary<string, object>;
                DateTime updated;
                return record != null &&
                    DateTime.TryParse(Convert.ToString(ValueOf(record, "updated_at_utc")), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out updated) &&
                    DateTime.UtcNow - updated.ToUniversalTime() >= TimeSpan.FromMinutes(2);
            }
        }

        /// <summary>
        /// Returns false with no callback or before the two-minute wait; otherwise returns the
        /// callback's absence answer, checking cancellation again after the await.
        /// </summary>
        internal async Task<bool> CanRecoverPendingAsync(
            string scope,
            Func<CancellationToken, Task<bool>> verifyAbsence,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (verifyAbsence == null || !PendingObservationElapsed(scope))
            {
                return false;
            }
            bool absent = await verifyAbsence(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return absent;
        }

        /// <summary>
        /// Batch pre-check that changes no records: it stops at the first pending scope that cannot
        /// be cleared, and checks each scope once under ordinal comparison.
        /// </summary>
        internal async Task EnsurePendingRecoveryReadyAsync(
            IEnumerable<string> scopes,
            Func<string, CancellationToken, Task<bool>> verifyAbsence,
            CancellationToken cancellationToken)
        {
            foreach (string scope in scopes.Distinct(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!HasPending(scope))
                {
                    continue;
                }
                if (verifyAbsence == null || !await CanRecoverPendingAsync(
                    scope,
                    token => verifyAbsence(scope, token),
                    cancellationToken).ConfigureAwait(false))
                {
                    throw new OneCutPlatformNonRetryableException(
                        "PLAN_TITLE_PENDING",
                        "历史标题提交尚未核实，暂未继续上传；已保留任务和原视频。");
                }
            }
        }

        /// <summary>
        /// Returns true only when this call submitted and confirmed a new title; false when the
        /// title already exists or was accepted moments ago.
        /// </summary>
        public async Task<bool> EnsureAsync(string scope, string mode, Func<CancellationToken, Task<bool>> readExistingTitle,
            Func<string> prepareTitle, Func<string, CancellationToken, Task> validateTitle,
            Func<string, CancellationToken, Task> submitTitle, CancellationToken cancellationToken,
            Func<CancellationToken, Task<bool>> authorizePendingRecovery = null,
            bool submissionSuccessIsFinal = false)
        {
            // The journal path is part of the key, so instances with different roots do not share
            // a gate for the same scope.
            string key = journalPath + "\n" + scope;
            SemaphoreSlim gate;
            lock (JournalSync)
            {
                if (!ScopeGates.TryGetValue(key, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    ScopeGates.Add(key, gate);
                }
            }
            // Waits up to 45 seconds; on timeout a session-starting exception is thrown, and
            // cancellation ends the wait with an OperationCanceledException.
            if (!await gate.WaitAsync(45000, cancellationToken).ConfigureAwait(false))
            {
                throw new OneCutPlatformSessionStartingException("正在等待同一商品完成标题初始化，将继续复用确认结果。", "PLAN_TITLE_BUSY", true, true);
            }
            try
            {
                // A title that already exists remotely wins; confirming the record is best effort
                // and a failure is only logged.
                if (await readExistingTitle(cancellationToken).ConfigureAwait(false))
                {
                    try { SetState(scope, "confirmed", null); } catch (Exception exception) { QianchuanDiagnostics.IgnoredExceptionLog.Write(exception, "OneCutQianchuanGateway.cs:378 OneCutPlanTitleInitializer.EnsureAsync"); }
                    return false;
                }
                // Only in final mode, where the remote list may lag: a confirmed acceptance from
                // the last 30 seconds stands in for the remote read.
                if (submissionSuccessIsFinal && HasRecentAcceptedTitle(scope))
                {
                    return false;
                }
                // A pending record means an earlier submission has an unknown result; it is marked
                // rejected, allowing a new submission, only when recovery is authorized, and
                // otherwise the call stops as uncertain.
                if (HasPending(scope))
                {
                    if (await CanRecoverPendingAsync(
                        scope,
                        authorizePendingRecovery,
                        cancellationToken).ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        SetState(scope, "rejected", null);
                    }
                    else
                    {
                        throw new OneCutPlatformUploadUncertainException("视频已保留；历史视频标题提交结果未确认，需要核对计划后继续未完成步骤。");
                    }
                }
                // In "existing" mode nothing is created, so reaching this point without a remote
                // title is an error.
                if (mode == "existing")
                {
                    throw new OneCutPlatformNonRetryableException("PLAN_TITLE_REQUIRED", "请先在标题管理中添加标题");
                }
                string title = prepareTitle();
                await validateTitle(title, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // Pending is written before submitting, so a crash during the submission leaves a
                // record that blocks a second submission.
                SetState(scope, "pending", title);
                // Exceptions showing the request was refused or never sent mark the record
                // rejected so a retry may submit again; any other exception leaves it pending
                // because the outcome is unknown.
                try { await submitTitle(title, cancellationToken).ConfigureAwait(false); }
                catch (OneCutPlatformNonRetryableException) { SetState(scope, "rejected", title); throw; }
                catch (OneCutPlatformSessionStartingException) { SetState(scope, "rejected", title); throw; }
                catch (OneCutPlatformRequestNotSentException) { SetState(scope, "rejected", title); throw; }
                catch (Exception exception)
                {
                    // Exceptions of other types can still carry the OneCutRequestNotSent flag in
                    // Data to get the same rejected handling.
                    if (object.Equals(exception.Data["OneCutRequestNotSent"], true)) { SetState(scope, "rejected", title); }
                    throw;
                }
                // Outside final mode the remote list must show the title; if it does not yet, the
                // record stays pending and the call throws as uncertain.
                if (!submissionSuccessIsFinal &&
                    !await readExistingTitle(cancellationToken).ConfigureAwait(false))
                {
                    throw new OneCutPlatformUploadUncertainException("千川已受理初始标题，但标题列表尚未确认；后续任务只查询结果，不重复创建。");
                }
                // The accepted flag stamps accepted_at_utc only in final mode, which enables the
                // 30-second shortcut above.
                SetState(scope, "confirmed", title, submissionSuccessIsFinal);
                return true;
            }
            finally
            {
                // Released in finally so a failed call does not block later callers for the same
                // scope.
                gate.Release();
            }
        }
    }
}
