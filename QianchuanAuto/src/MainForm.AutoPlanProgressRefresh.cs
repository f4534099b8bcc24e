/*
 * Tracks plan-status reads on an account session, corrects stored plan task records against a
 * verified plan inventory, and writes sanitized diagnostic lines for those reads. A reservation
 * raises the session's reader count, marks the session as needing verification and can attach a
 * wait budget. Disposing it undoes the count and cancels and disposes that budget. The correction
 * code changes only fields of task records and reports whether it changed anything. Diagnostics
 * append one JSON object per line to a file in the given folder, and that file is trimmed to its
 * latest 128 lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace QianchuanAuto
{
    // 登记一次计划状态读取；释放时撤销登记，并取消、释放本次登记的等待预算。
    sealed class AutoPlanStatusReservation : IDisposable
    {
        /// <summary>
        /// The session is set to null on the first Dispose, so any later Dispose returns at once
        /// and does not lower the reader count twice.
        /// </summary>
        AccountSession shop; readonly Action changed;
        internal readonly AutoPlanStatusWaitBudget Budget;
        internal AutoPlanStatusReservation(AccountSession session, Action notify) : this(session, notify, null) { }
        /// <summary>
        /// A non-null budget replaces whatever budget the session held before. The notify callback
        /// runs even when the session is null.
        /// </summary>
        internal AutoPlanStatusReservation(AccountSession session, Action notify, AutoPlanStatusWaitBudget budget)
        {
            shop=session;changed=notify;Budget=budget;
            if(shop!=null&&budget!=null)shop.AutoPlanStatusBudget=budget;
            if(shop!=null){shop.AutoPlanStatusReaders++;shop.AutoPlanStatusNeedsVerification=true;}
            if(changed!=null)changed();
        }
        public void Dispose()
        {
            // When the reservation was made with a null session, Dispose returns here, so the
            // budget is neither cancelled nor disposed by this call.
            if(shop==null)return;
            shop.AutoPlanStatusReaders--;
            // The session's budget is cleared only when it is still this reservation's budget, so
            // a budget attached later by another reservation stays in place.
            if(Budget!=null){Budget.Cancel();if(ReferenceEquals(shop.AutoPlanStatusBudget,Budget))shop.AutoPlanStatusBudget=null;Budget.Dispose();}
            shop=null;
            if(changed!=null)changed();
        }
    }

    // 仅在刷新读取与严格解析成功后修正任务记录，永不触发创建或暂停。
    static class AutoPlanHistoryCorrection
    {
        /// <summary>
        /// The advertiser ID must always match. When both shop IDs are set, they decide the match.
        /// Otherwise a task matches only if it has no shop ID and carries the same non-blank
        /// session slot. A task with a shop ID checked against a blank shopId never matches.
        /// </summary>
        internal static bool SameIdentity(AutoPlanTaskRecord task,string shopId,string advertiserId,string sessionSlot)
        {
            if(task==null||string.IsNullOrWhiteSpace(advertiserId)||task.AdvertiserId!=advertiserId)return false;
            if(!string.IsNullOrWhiteSpace(task.PlatformShopId)&&!string.IsNullOrWhiteSpace(shopId))return task.PlatformShopId==shopId;
            return string.IsNullOrWhiteSpace(task.PlatformShopId)&&!string.IsNullOrWhiteSpace(sessionSlot)&&task.SessionSlot==sessionSlot;
        }
        static bool ReconcileAbsent(AutoPlanTaskRecord task,AutoPlanPacketInventory inventory)
        {
            // The outcome time is the later of publish and creation. The inventory read must have
            // started at least two minutes after it, compared in UTC. For example, publishing at
            // 10:00 and a read started at 10:01:30 gives 90 seconds, so nothing is changed.
            DateTime outcome=task.PublishedAt>task.CreatedAt?task.PublishedAt:task.CreatedAt;
            if(!inventory.Verified||!string.IsNullOrEmpty(inventory.Error)||task.CreatedAt==DateTime.MinValue||inventory.CompleteReadStartedAt==DateTime.MinValue||
               inventory.CompleteReadStartedAt.ToUniversalTime()-outcome.ToUniversalTime()<TimeSpan.FromMinutes(2))return false;
            // 已有平台 ID 时只按 ID 查找；没有 ID 时按名称查找，名称为空则不做判断。
            if(AutoPlanPacketContract.IsStableId(task.AdId)?inventory.ByPlanId.Values.Any(p=>p.PlanId==task.AdId):
               string.IsNullOrWhiteSpace(task.PlanName)||inventory.ByPlanId.Values.Any(p=>p.PlanName==task.PlanName))return false;
            // 已归类为未建成（PLAN_NOT_FOUND_AFTER_CREATION）的记录不再重复改写。
            if(task.ErrorCode=="PLAN_NOT_FOUND_AFTER_CREATION")return false;
            // Returning true tells Reconcile's caller that the record was rewritten.
            task.CreationStatus="未建成";task.SubmissionStage="not_found";task.PauseStatus="无需暂停";task.PauseManuallyReviewedAt=DateTime.MinValue;
            task.ErrorCode="PLAN_NOT_FOUND_AFTER_CREATION";
            task.ErrorReason="创建后重新完整读取千川计划列表，未找到此计划，按未建成处理（也可能已在平台删除）。原记录和发送标识保留，不自动重新创建。";
            task.PauseErrorReason=string.Empty;task.RecoveryCheckedAt=DateTime.UtcNow;return true;
        }
        /// <summary>
        /// Returns true only when the task record was modified. Both failed checks and no-op
        /// matches return false.
        /// </summary>
        internal static bool Reconcile(AutoPlanTaskRecord task,IList<AutoPlanTaskRecord> tasks,AutoPlanPacketInventory inventory,
            string shopId,string advertiserId,string sessionSlot)
        {
            if(task==null||inventory==null)return false;
            if(!inventory.Verified||!SameIdentity(task,shopId,advertiserId,sessionSlot))return false;
            // 只处理创建或暂停结果尚待确认的记录。
            if(task.CreationStatus!="待人工确认"&&task.CreationStatus!="已创建，暂停待确认"&&task.ErrorCode!="AUTO_PAUSE_NOT_CONFIRMED"&&
               task.ErrorCode!="PRODUCT_ASSOCIATION_NOT_CONFIRMED"&&task.ErrorCode!="PLAN_NOT_FOUND_AFTER_CREATION")return false;
            // The first product ID is later used to build the inventory key, so a task with no
            // products cannot be looked up.
            List<string> ids=AutoPlanTaskProducts.Ids(task);if(ids.Count==0)return false;
            // 兼容旧的“全域投放”写法，按“控成本投放”比较投放方式。
            Func<string,string> mode=value=>value=="全域投放"?"控成本投放":value;
            string id=task.AdId;
            // Without a stable platform ID, the plan is found by name. The name must be unique
            // among this account's tasks. The inventory plan must match on name, delivery mode and
            // product group, and must hold exactly as many distinct products as the task, for
            // example two plan rows with p1 and p2 for a task with [p1, p2].
            if(!AutoPlanPacketContract.IsStableId(id))
            {
                if(task.SubmissionStage!="result_unknown"&&task.SubmissionStage!="dispatch_pending"&&task.SubmissionStage!="not_found")return false;
                if(string.IsNullOrWhiteSpace(task.PlanName)||tasks==null||tasks.Count(item=>SameIdentity(item,shopId,advertiserId,sessionSlot)&&
                    item.PlanName==task.PlanName)!=1)return false;
                List<string> matches=inventory.ByPlanId.Values.Where(item=>item.PlanName==task.PlanName&&
                    mode(item.DeliveryType)==mode(task.DeliveryMode)&&
                    AutoPlanPacketContract.GroupMatchesPlan(inventory,ids,item.PlanId)&&
                    inventory.ByPlanId.Values.Where(member=>member.PlanId==item.PlanId).Select(member=>member.ProductId).
                        Distinct(StringComparer.Ordinal).Count()==ids.Distinct(StringComparer.Ordinal).Count()).
                    Select(item=>item.PlanId).Distinct(StringComparer.Ordinal).ToList();
                // Several candidate plans are treated as ambiguous and change nothing. Only zero
                // candidates leads on to the absent check.
                if(matches.Count!=1)return matches.Count==0&&ReconcileAbsent(task,inventory);
                id=matches[0];
            }
            AutoPlanPacketExistingPlan entry;
            // Inventory entries are keyed by plan ID, a newline and product ID, so this looks up
            // the plan's row for the task's first product.
            if(!inventory.ByPlanId.TryGetValue(id+"\n"+ids[0],out entry)||mode(entry.DeliveryType)!=mode(task.DeliveryMode)||
               !AutoPlanPacketContract.GroupMatchesPlan(inventory,ids,id))
                return ReconcileAbsent(task,inventory);
            bool paused=AutoPlanPauseOperation.IsPaused(entry.DeliveryStatus);
            bool pauseUnconfirmed=task.AutoPauseAfterCreation&&!paused;
            // An unconfirmed pause clears any manual-review time. That forces a write below even
            // when every other field already matches.
            bool clearedRetry=pauseUnconfirmed&&task.PauseManuallyReviewedAt!=DateTime.MinValue;
            if(clearedRetry)task.PauseManuallyReviewedAt=DateTime.MinValue;
            // For example, with auto-pause requested and the plan not paused, this gives
            // "已创建，暂停待确认", pause "暂停待确认" and code AUTO_PAUSE_NOT_CONFIRMED. With no pause
            // requested, it gives "发布成功" and "未请求暂停".
            string status=pauseUnconfirmed?"已创建，暂停待确认":"发布成功";
            string pause=task.AutoPauseAfterCreation?(paused?"暂停成功":"暂停待确认"):"未请求暂停";
            string code=pauseUnconfirmed?"AUTO_PAUSE_NOT_CONFIRMED":string.Empty;
            string reason=pauseUnconfirmed?"本次刷新已确认计划创建；暂停尚未确认，请到千川后台检查。请勿重复创建。":
                task.AutoPauseAfterCreation?"本次刷新已确认计划创建及暂停成功。":"本次刷新已通过官方计划列表确认创建成功。";
            // Skipping identical results leaves RecoveryCheckedAt untouched when nothing changes.
            if(task.AdId==id&&task.CreationStatus==status&&task.PauseStatus==pause&&
               task.SubmissionStage=="confirmed"&&task.ErrorCode==code&&task.ErrorReason==reason&&!clearedRetry)return false;
            task.AdId=id;task.SubmissionStage="confirmed";task.CreationStatus=status;task.PauseStatus=pause;task.ErrorCode=code;
            task.PauseErrorReason=pauseUnconfirmed?"本次读取尚未确认已暂停。":string.Empty;
            task.ErrorReason=reason;task.RecoveryCheckedAt=DateTime.UtcNow;return true;
        }
        /// <summary>
        /// The first record must have non-blank shop and advertiser IDs. ShopKey and SessionSlot
        /// must be exactly equal, blanks included.
        /// </summary>
        static bool SameAccount(AutoPlanTaskRecord a,AutoPlanTaskRecord b)
        {
            return !string.IsNullOrWhiteSpace(a.PlatformShopId)&&a.PlatformShopId==b.PlatformShopId&&
                   !string.IsNullOrWhiteSpace(a.AdvertiserId)&&a.AdvertiserId==b.AdvertiserId&&a.ShopKey==b.ShopKey&&a.SessionSlot==b.SessionSlot;
        }
        static bool PauseConfirmed(AutoPlanTaskRecord task)
        {
            return !string.IsNullOrWhiteSpace(task.AdId)&&task.CreationStatus=="发布成功"&&task.PauseStatus=="暂停成功";
        }

        /// <summary>
        /// Returns true if any record in the list was changed. Null entries are skipped.
        /// </summary>
        internal static bool Correct(IList<AutoPlanTaskRecord> tasks)
        {
            bool changed=false;
            // 没有平台 ID 的记录不可能有平台暂停结果，等待中的暂停状态统一修正为未执行。
            foreach(AutoPlanTaskRecord task in tasks.Where(t=>t!=null))
            {
                if(string.IsNullOrWhiteSpace(task.AdId)&&(task.PauseStatus=="等待暂停"||task.PauseStatus=="暂停待确认"||
                    task.PauseStatus=="暂停中"))
                {
                    task.PauseStatus=task.AutoPauseAfterCreation?"未执行":"未请求暂停";
                    changed=true;
                }
                // This targets records stopped in the queue before sending, with no platform ID,
                // and whose reason mentions a pause.
                if(task.ErrorCode=="QUEUE_STOPPED"&&string.IsNullOrWhiteSpace(task.AdId)&&(task.CreationStatus=="已取消"||task.CreationStatus=="未发送")&&
                    (task.ErrorReason??"").Contains("暂停")&&(string.IsNullOrEmpty(task.SubmissionStage)||task.SubmissionStage=="preparing"))
                {
                    AutoPlanTaskRecord owner=null;
                    // An explicit BlockedByTaskId link is used when present. Otherwise the owner
                    // must be the single same-account record created at most 2 seconds earlier and
                    // published at most 10 seconds earlier. For example, 12:00:04 against 12:00:05
                    // is a 1-second gap and qualifies.
                    if(!string.IsNullOrWhiteSpace(task.BlockedByTaskId))
                        owner=tasks.FirstOrDefault(t=>t!=null&&t.TaskId==task.BlockedByTaskId&&SameAccount(task,t));
                    else if(task.CreatedAt!=DateTime.MinValue&&task.PublishedAt!=DateTime.MinValue)
                    {
                        // 旧任务没有前序链接时，只在恰好一条时间相近的同账号记录符合条件时绑定。
                        List<AutoPlanTaskRecord> candidates=tasks.Where(t=>t!=null&&!ReferenceEquals(t,task)&&SameAccount(task,t)&&
                            t.CreatedAt!=DateTime.MinValue&&t.CreatedAt<=task.CreatedAt&&(task.CreatedAt-t.CreatedAt).TotalSeconds<=2&&
                            t.PublishedAt!=DateTime.MinValue&&t.PublishedAt<=task.PublishedAt&&(task.PublishedAt-t.PublishedAt).TotalSeconds<=10&&
                            (PauseConfirmed(t)||t.ErrorCode=="AUTO_PAUSE_NOT_CONFIRMED"||t.ErrorCode=="PRODUCT_ASSOCIATION_NOT_CONFIRMED")).ToList();
                        if(candidates.Count==1)owner=candidates[0];
                    }
                    // A candidate picked only for an unconfirmed-pause code leads to no change
                    // here. The record is rewritten only when the owner's pause is confirmed.
                    if(owner!=null&&PauseConfirmed(owner))
                    {
                        task.BlockedByTaskId=owner.TaskId;
                        task.ErrorReason="可重新发布：前一条计划已确认暂停，本条未发送；请重新选择商品并确认发布。";changed=true;
                    }
                }
            }
            return changed;
        }
    }

    // 刷新诊断只保留小范围、无载荷字段；不会记录请求内容或凭证。
    static class AutoPlanReadDiagnostics
    {
        static readonly object sync=new object();
        /// <summary>
        /// Any text matching a credential-like pattern is replaced completely. Other text has its
        /// URLs masked and line breaks flattened, then is cut to 500 characters.
        /// </summary>
        internal static string Safe(string message)
        {
            string text=message??"";
            if(Regex.IsMatch(text,@"(?i)(cookie|token|authorization|csrf|password|secret|qc-key|qc-auth|verifyFp|a_bogus)[""']?\s*[=:]|\bBearer\s+\S+|\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\."))
                return "含凭证的错误详情已隐藏";
            text=Regex.Replace(text,@"https?://\S+","[链接已隐藏]").Replace("\r"," ").Replace("\n"," ");
            return text.Length<=500?text:text.Substring(0,500);
        }
        /// <summary>
        /// Any failure, including a missing assembly version or an I/O error, is logged and
        /// swallowed, so a diagnostic call never throws to its caller.
        /// </summary>
        internal static void Record(string root,AccountSession shop,string operation,string status,string reason,object viewport,object waiting=null)
        {
            try
            {
                string version=FileVersionInfo.GetVersionInfo(typeof(MainForm).Assembly.Location).FileVersion;
                JavaScriptSerializer serializer=new JavaScriptSerializer();
                string line=serializer.Serialize(new{at=DateTime.UtcNow.ToString("o"),operation=operation,status=status,reason=Safe(reason),
                    version=version,profile=shop==null?"":ShopBrowserHost.ProfileNameFor(shop.PersistentSessionId),viewport=viewport,wait=waiting});
                // The lock serializes the read-trim-write cycle only among threads of this
                // process.
                lock(sync){Directory.CreateDirectory(root);string path=Path.Combine(root,"auto_plan_read_diagnostics.jsonl");
                string[] old=File.Exists(path)?File.ReadAllLines(path):new string[0];
                // 只保留最近 128 行。
                List<string> lines=old.Skip(Math.Max(0,old.Length-127)).ToList();
                lines.Add(line);File.WriteAllLines(path,lines.ToArray(),new UTF8Encoding(false));}
            }
            catch(Exception x){ BrowserStability.Log("auto-plan-diagnostic",x); }
        }
    }
}
