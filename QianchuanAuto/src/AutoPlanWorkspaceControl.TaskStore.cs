/*
 * Keeps the auto-plan task journal and the rule template on disk and supplies the status and
 * identity helpers that decide which products are blocked. LoadTasks reads the journal, rejects
 * any malformed document as a whole, and reclassifies interrupted tasks using the dispatch marker
 * files, restoring the previous in-memory list on any failure. While taskJournalLoadError is set,
 * SaveTasks refuses to write, so a journal that could not be read is never overwritten.
 * WriteTaskJournal writes through a temporary file and keeps a backup. IsActiveAutoPlanTask
 * compares local task state with the account's synced plan inventory to decide whether a product
 * still counts as occupied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Loads the journal into tasks. On any exception it puts back the list held before the
        /// call and records taskJournalLoadError, which later blocks every save and new
        /// publication.
        /// </summary>
        private void LoadTasks()
        {
            // Snapshot taken before any change so the catch block can roll back to exactly this
            // list.
            List<AutoPlanTaskRecord> previousTasks = tasks.ToList();
            taskJournalLoadError = null;
            try
            {
                // A present committed dispatch marker is stronger than a pre-dispatch task record.
                string dispatchRoot = Path.Combine(dataRoot, "auto_plan_dispatch");
                if (!File.Exists(taskStorePath))
                {
                    // A missing journal is only accepted as a fresh start. If tasks are already in
                    // memory, or any committed .sent marker exists, the file is treated as lost
                    // and the load fails rather than starting empty.
                    if (previousTasks.Count > 0 || (Directory.Exists(dispatchRoot) && Directory.GetFiles(dispatchRoot, "*.sent").Length > 0)) throw new IOException("任务记录格式不完整。");
                    return;
                }
                // The same serializer reads the text twice: once untyped and once into the typed
                // document.
                JavaScriptSerializer strictSerializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                String strictJson = File.ReadAllText(taskStorePath, Encoding.UTF8);
                // The untyped read lets the check below confirm that a literal "Tasks" key exists,
                // which the typed result alone cannot distinguish from an absent field.
                Dictionary<String, Object> rawDocument = strictSerializer.DeserializeObject(strictJson) as Dictionary<String, Object>;
                AutoPlanTaskDocument document = strictSerializer.Deserialize<AutoPlanTaskDocument>(strictJson);
                // Schema versions 1 and 2 are both read; SaveTasks always writes version 2.
                if (rawDocument == null || !rawDocument.ContainsKey("Tasks") || document == null || (document.SchemaVersion != 1 && document.SchemaVersion != 2) || document.Tasks == null) throw new IOException("任务记录格式不完整。");
                // Any null entry or unstable ProductId rejects the whole file, not just that
                // entry.
                if (document.Tasks.Any(task => task == null || !AutoPlanPacketContract.IsStableId(task.ProductId))) throw new IOException("任务记录格式不完整。");
                // For grouped tasks the product list must pass group validation for its delivery
                // mode, and its first product must be the task's own ProductId. Otherwise the load
                // fails and the file stays untouched.
                if (document.Tasks.Any(task => task != null && task.Products != null && task.Products.Count > 0 && (!String.IsNullOrEmpty(AutoPlanPacketContract.ValidateProductGroup(AutoPlanTaskProducts.Ids(task), task.DeliveryMode)) || task.Products[0].ProductId != task.ProductId))) throw new IOException("合建记录的商品清单无效，已阻止覆盖原记录。");
                // The list is replaced only after every validation has passed.
                tasks.Clear();
                tasks.AddRange(document.Tasks);
                foreach (AutoPlanTaskRecord task in tasks)
                {
                    // A task counts as sent when its TaskId is 32 hex characters, a dash and three
                    // digits, and the matching .sent marker exists. Example: a task with that
                    // marker and no AdId is set to 处理中 here, then on the next step
                    // RecoverInterruptedTask sees DispatchAttempted and no AdId and ends it as
                    // 待人工确认 with CREATION_RESULT_UNKNOWN.
                    if (!task.DispatchAttempted && Regex.IsMatch(task.TaskId ?? String.Empty, "^[a-fA-F0-9]{32}-\\d{3}$") && File.Exists(Path.Combine(dispatchRoot, task.TaskId + ".sent")))
                    {
                        task.DispatchAttempted = true;
                        if (String.IsNullOrWhiteSpace(task.AdId))
                        {
                            task.CreationStatus = "处理中";
                            task.SubmissionStage = "dispatch_pending";
                        }
                    }
                    // Only tasks still in progress or waiting are reclassified; finished statuses
                    // are left as stored.
                    if (task.CreationStatus == "处理中" || task.CreationStatus == "等待执行") RecoverInterruptedTask(task);
                    // Preserve a committed plan ID and always require verification before pausing/creating.
                    if (task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED" && !String.IsNullOrWhiteSpace(task.AdId))
                    {
                        // Runs after recovery, so a task that recovery has just marked
                        // AUTO_PAUSE_NOT_CONFIRMED also gets the paired status and pause fields.
                        task.CreationStatus = "已创建，暂停待确认";
                        task.PauseStatus = "暂停待确认";
                    }
                    else if (task.ErrorCode == "PLAN_ALREADY_EXISTS") task.CreationStatus = "已跳过";
                }
                // Runs after every task has been reclassified, on the complete restored list.
                AutoPlanHistoryCorrection.Correct(tasks);
            }
            catch (Exception ex)
            {
                tasks.Clear();
                tasks.AddRange(previousTasks);
                // The message combines a fixed instruction with the underlying exception text;
                // SaveTasks throws it back whenever a save is attempted.
                taskJournalLoadError = "建计划记录读取失败，已保护原文件并阻止新建计划；请先恢复记录。" + ex.Message;
            }
        }

        /// <summary>
        /// Classifies operations interrupted before pause/publish confirmation. A known ad ID or an
        /// operation that may have reached the network cannot safely return to the sendable state.
        /// </summary>
        internal static void RecoverInterruptedTask(AutoPlanTaskRecord task)
        {
            // A known AdId means the plan exists remotely, so the task can only become
            // pause-pending and is never made sendable again.
            if (!String.IsNullOrWhiteSpace(task.AdId))
            {
                task.CreationStatus = "已创建，暂停待确认";
                task.PauseStatus = "暂停待确认";
                task.ErrorCode = "AUTO_PAUSE_NOT_CONFIRMED";
                task.ErrorReason = "上次操作中断，已保留计划ID；请刷新核验暂停状态，禁止重复创建。";
                return;
            }
            // Because && binds tighter than ||, this reads: not dispatched, and either the stage
            // is "preparing" or the status is 等待执行 with no stage. Only that case returns to 未发送.
            if (!task.DispatchAttempted && (task.SubmissionStage == "preparing" || task.CreationStatus == "等待执行" && String.IsNullOrWhiteSpace(task.SubmissionStage)))
            {
                task.CreationStatus = "未发送"; task.ErrorCode = "INTERRUPTED_BEFORE_DISPATCH";
                task.ErrorReason = "上次操作在发送前中断，本条尚未发送。"; return;
            }
            // Every remaining case, including any task with DispatchAttempted set, becomes an
            // unknown result that needs manual confirmation.
            task.CreationStatus = "待人工确认"; task.SubmissionStage = "result_unknown"; task.ErrorCode = "CREATION_RESULT_UNKNOWN";
            task.ErrorReason = "上次操作中断，无法确认创建结果；请先在千川核验同商品同名计划，禁止直接重复创建。";
        }

        /// <summary>
        /// Publication paths call this so that a failed checkpoint stops sending with an exception
        /// instead of returning silently.
        /// </summary>
        private void SaveTasksForPublication()
        {
            if (!SaveTasks()) throw new AutoPlanJournalException("建计划检查点保存失败，已阻止继续发送。请检查磁盘空间与目录权限。");
        }

        /// <summary>
        /// Writes the whole in-memory list as one schema-2 document. It returns false and shows the
        /// reason on the status label instead of throwing.
        /// </summary>
        private bool SaveTasks()
        {
            try
            {
                // Refuses to save while a load error is recorded, so an unreadable journal is not
                // replaced by the partial list in memory.
                if (!String.IsNullOrWhiteSpace(taskJournalLoadError)) throw new IOException(taskJournalLoadError);
                Directory.CreateDirectory(dataRoot);
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                AutoPlanTaskDocument document = new AutoPlanTaskDocument
                {
                    SchemaVersion = 2,
                    Tasks = tasks.ToList()
                };
                WriteTaskJournal(taskStorePath, serializer.Serialize(document));
                return true;
            }
            catch (Exception ex)
            {
                // The label may not exist yet, for example during early loading, so failure is
                // then reported only through the return value.
                if (taskActionStatusLabel != null)
                {
                    taskActionStatusLabel.Text = "本地任务保存失败：" + ex.Message;
                    taskActionStatusLabel.ForeColor = Color.FromArgb(190, 45, 45);
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the JSON as UTF-8 without a BOM to path plus ".tmp", flushes it through to the
        /// disk, and only then puts it in place. An existing journal is replaced with File.Replace,
        /// which keeps the previous content as ".bak". A first save simply moves the temporary file
        /// into place.
        /// </summary>
        internal static void WriteTaskJournal(string path, string json)
        {
            string tmp = path + ".tmp";
            byte[] jsonBytes = new UTF8Encoding(false).GetBytes(json);
            // Flush(true) also flushes the operating system buffers, so the temporary file is on
            // disk before the swap.
            using (FileStream outputStream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { outputStream.Write(jsonBytes, 0, jsonBytes.Length); outputStream.Flush(true); }
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak"); else File.Move(tmp, path);
        }

        /// <summary>
        /// Applies the saved batch-creation rules to the form controls. A missing or null template
        /// leaves the controls unchanged, and any exception is logged and ignored.
        /// </summary>
        private void LoadRuleTemplate()
        {
            try
            {
                if (!File.Exists(ruleTemplateStorePath)) return;
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                AutoPlanRuleTemplateDocument document = serializer.Deserialize<AutoPlanRuleTemplateDocument>(File.ReadAllText(ruleTemplateStorePath, Encoding.UTF8));
                if (document == null) return;
                // Scope and material rule are always reset to fixed values, whatever the template
                // holds.
                SelectComboValue(ruleScopeBox, "勾选商品");
                // Counts are clamped to at least 1 and at most the batch limits; for example, a
                // stored PlansPerProduct of 0 loads as 1.
                plansPerProductBox.Value = Math.Max(1, Math.Min(AutoPlanMultiBatch.MaxPlansPerProduct, document.PlansPerProduct));
                combinedPlanCount = Math.Max(1, Math.Min(AutoPlanMultiBatch.MaxPlansPerBatch, document.CombinedPlanCount));
                combineSelectedProducts = document.CombineSelectedProducts;
                // Combining products forces 全域投放. Any mode other than 全域投放 or 放量投放 falls back to
                // 放量投放.
                string savedMode = combineSelectedProducts ? "全域投放" : NormalizeAutoPlanDeliveryMode(document.DeliveryMode);
                SelectComboValue(deliveryModeBox, string.Equals(savedMode, "全域投放", StringComparison.Ordinal) || string.Equals(savedMode, "放量投放", StringComparison.Ordinal) ? savedMode : "放量投放");
                // Called before the budget is set, so the clamp below uses the Minimum and Maximum
                // left after this call.
                ApplyDailyBudgetForSelectedMode();
                dailyBudgetBox.Value = Math.Max(dailyBudgetBox.Minimum, Math.Min(dailyBudgetBox.Maximum, document.DailyBudget));
                roiTargetBox.Value = Math.Max(roiTargetBox.Minimum, Math.Min(roiTargetBox.Maximum, document.RoiTarget));
                SelectComboValue(deliveryTimeBox, document.DeliveryTime);
                SelectComboValue(materialRuleBox, "智能优选素材");
                // Auto-pause is switched on at every load, whatever the template stores.
                autoPauseAfterCreation = true;
                string namingRule = string.IsNullOrWhiteSpace(document.NamingRule) ? DefaultNameTemplate : document.NamingRule.Trim();
                // A custom naming rule is added to the list first, so that selecting it works even
                // if the combo is a DropDownList.
                if (namingRuleBox.FindStringExact(namingRule) < 0) namingRuleBox.Items.Add(namingRule);
                SelectComboValue(namingRuleBox, namingRule);
                SyncScope("勾选商品");
                UpdateProductDecisionsAndPreview();
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:21422 AutoPlanWorkspaceControl.LoadRuleTemplate");
            }
        }

        /// <summary>
        /// Saves the current rules as a schema-5 template and reports the result on the status
        /// label.
        /// </summary>
        private void SaveRuleTemplate()
        {
            try
            {
                Directory.CreateDirectory(dataRoot);
                AutoPlanRuleTemplateDocument document = new AutoPlanRuleTemplateDocument
                {
                    SchemaVersion = 5,
                    CombineSelectedProducts = combineSelectedProducts,
                    Scope = "勾选商品",
                    PlansPerProduct = PlansPerProduct,
                    CombinedPlanCount = combinedPlanCount,
                    DeliveryMode = NormalizeAutoPlanDeliveryMode(deliveryModeBox.Text),
                    DailyBudget = dailyBudgetBox.Value,
                    RoiTarget = roiTargetBox.Value,
                    DeliveryTime = deliveryTimeBox.Text,
                    MaterialRule = "智能优选素材",
                    NamingRule = string.IsNullOrWhiteSpace(namingRuleBox.Text) ? DefaultNameTemplate : namingRuleBox.Text.Trim(),
                    AutoPauseAfterCreation = autoPauseAfterCreation
                };
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
                string tmp = ruleTemplateStorePath + ".tmp";
                File.WriteAllText(tmp, serializer.Serialize(document), new UTF8Encoding(false));
                if (File.Exists(ruleTemplateStorePath))
                {
                    // No backup is kept here. If Replace throws, the temporary file is copied over
                    // the template and then deleted.
                    try { File.Replace(tmp, ruleTemplateStorePath, null); }
                    catch { File.Copy(tmp, ruleTemplateStorePath, true); File.Delete(tmp); }
                }
                else File.Move(tmp, ruleTemplateStorePath);
                taskActionStatusLabel.Text = "当前批量创建规则已保存为本地计划模板。";
                taskActionStatusLabel.ForeColor = AutoPlanSuccess;
            }
            catch (Exception ex)
            {
                taskActionStatusLabel.Text = "计划模板保存失败：" + ex.Message;
                taskActionStatusLabel.ForeColor = AutoPlanFailure;
            }
        }
        /// <summary>
        /// Selects an exact match. Otherwise it sets free text, which a DropDownList cannot take,
        /// so in that case the selection stays as it was.
        /// </summary>
        private static void SelectComboValue(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            int index = combo.FindStringExact(value);
            if (index >= 0) combo.SelectedIndex = index;
            else if (combo.DropDownStyle != ComboBoxStyle.DropDownList) combo.Text = value;
        }

        /// <summary>
        /// Flips the record grid's visibility and relayouts the page. When expanding it brings the
        /// grid to the front and focuses its first cell, if any rows exist.
        /// </summary>
        private void ToggleTaskQueue()
        {
            taskQueueExpanded = !taskQueueExpanded;
            if (taskQueueGrid != null) taskQueueGrid.Visible = taskQueueExpanded;
            if (taskQueueToggleButton != null) taskQueueToggleButton.Text = taskQueueExpanded ? "收起记录" : "查看记录";
            ApplyResponsivePageWidth();
            if (taskQueueExpanded && taskQueueGrid != null)
            {
                taskQueueGrid.BringToFront();
                taskQueueGrid.Focus();
                if (taskQueueGrid.Rows.Count > 0) taskQueueGrid.CurrentCell = taskQueueGrid.Rows[0].Cells[0];
            }
        }

        private void RefreshLoginState(AutoPlanAccountContext account)
        {
            // Does nothing until the label has been created.
            if (loginStateLabel == null) return;
            if (account == null)
            {
                SetLabelPresentation(loginStateLabel, "未选择千川账户", Color.FromArgb(225, 113, 15));
                return;
            }
            // When login is not ready, the account's own LoginStatus text is shown if it has any;
            // otherwise a generic "pending verification" text.
            string text = account.QianchuanLoginReady
                ? "千川登录正常"
                : (String.IsNullOrWhiteSpace(account.LoginStatus) ? "千川登录待验证" : account.LoginStatus);
            Color color = account.QianchuanLoginReady ? AppTheme.Success : Color.FromArgb(225, 113, 15);
            SetLabelPresentation(loginStateLabel, text, color);
        }

        /// <summary>
        /// Assigns text and color only when they differ, comparing colors by ARGB value, so
        /// unchanged refreshes do not repaint the label.
        /// </summary>
        private static void SetLabelPresentation(Label label, string text, Color color)
        {
            if (label == null) return;
            if (!String.Equals(label.Text, text, StringComparison.Ordinal)) label.Text = text;
            if (label.ForeColor.ToArgb() != color.ToArgb()) label.ForeColor = color;
        }

        private AutoPlanAccountContext CurrentAccount()
        {
            // Returns null when no provider is set, and every caller's null-account path then
            // applies.
            if (accountProvider != null) return accountProvider();
            return null;
        }

        /// <summary>
        /// Matching is checked in priority order: catalog scope (for platform product accounts),
        /// then shop ID, then session slot, then shop key. A level decides only when both sides
        /// have a value, and a null on either side never matches.
        /// </summary>
        private static bool ProductMatchesAccount(SharedProductRecord product, AutoPlanAccountContext account)
        {
            if (product == null || account == null) return false;
                    if (account.UseQianchuanProducts && product.QianchuanCatalogScope != account.CatalogScopeKey) return false;
            if (!string.IsNullOrWhiteSpace(account.ShopId) && !string.IsNullOrWhiteSpace(product.PlatformShopId))
                return string.Equals(account.ShopId, product.PlatformShopId, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(account.SessionSlot) && !string.IsNullOrWhiteSpace(product.SessionSlot)) return string.Equals(account.SessionSlot, product.SessionSlot, StringComparison.OrdinalIgnoreCase);
            return !string.IsNullOrWhiteSpace(account.ShopKey) && string.Equals(account.ShopKey, product.ShopKey, StringComparison.OrdinalIgnoreCase);
        }

        private static string AccountIdentity(AutoPlanAccountContext account)
        {
            if (account == null) return string.Empty;
            // Platform-product accounts are identified by catalog scope and others by shop key; a
            // null identity becomes an empty string.
            return account.UseQianchuanProducts ? account.CatalogScopeKey ?? string.Empty : account.ShopKey ?? string.Empty;
        }

        private static string ProductIdentity(SharedProductRecord product)
        {
            if (product == null) return string.Empty;
            // When ShopKey is blank, the key is rebuilt from shop ID, session slot and name, the
            // same way the task helpers below do, so product and task identities can be compared.
            string shopKey = string.IsNullOrWhiteSpace(product.ShopKey) ? SharedProductCatalog.BuildShopKey(product.PlatformShopId, product.SessionSlot, product.ShopName) : product.ShopKey;
            // Identity format is shop key, newline, product ID.
            return shopKey + "\n" + (product.Id ?? string.Empty);
        }

        private static IEnumerable<string> TaskIdentities(AutoPlanTaskRecord task)
        {
            if (task == null) return new string[0];
            string shopKey = string.IsNullOrWhiteSpace(task.ShopKey) ? SharedProductCatalog.BuildShopKey(task.PlatformShopId, task.SessionSlot, task.ShopName) : task.ShopKey;
            // Produces one identity per product in the task's product list, using the same shop
            // key for all of them.
            return AutoPlanTaskProducts.Ids(task).Select(id => shopKey + "\n" + id);
        }

        private static bool TaskMatchesIdentity(AutoPlanTaskRecord task, string identity)
        {
            // Comparison ignores case, so shop keys that differ only in case still match.
            return TaskIdentities(task).Contains(identity, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses only the task's primary ProductId, unlike TaskIdentities, which covers every
        /// grouped product.
        /// </summary>
        private static string TaskIdentity(AutoPlanTaskRecord task)
        {
            if (task == null) return string.Empty;
            string shopKey = string.IsNullOrWhiteSpace(task.ShopKey) ? SharedProductCatalog.BuildShopKey(task.PlatformShopId, task.SessionSlot, task.ShopName) : task.ShopKey;
            return shopKey + "\n" + (task.ProductId ?? string.Empty);
        }

        /// <summary>
        /// Occupancy from local state alone: pause-pending, in progress, created, published or
        /// awaiting manual confirmation.
        /// </summary>
        private static bool IsActiveAutoPlanTask(AutoPlanTaskRecord task)
        {
            if (task == null) return false;
            if (task.CreationStatus == "已创建，暂停待确认" || task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED") return true;
            if (task.CreationStatus == "处理中") return true;
            return string.Equals(task.CreationStatus, "创建成功", StringComparison.Ordinal)
                || string.Equals(task.CreationStatus, "发布成功", StringComparison.Ordinal)
                || string.Equals(task.CreationStatus, "待人工确认", StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the local check and then reconciles it with the account's synced inventory.
        /// </summary>
        private static bool IsActiveAutoPlanTask(AutoPlanTaskRecord task, AutoPlanAccountContext account)
        {
            if (!IsActiveAutoPlanTask(task)) return false;
            // A task recorded for a different advertiser never occupies this account's product.
            if (account != null && !string.IsNullOrWhiteSpace(account.AdvertiserId) &&
                !string.IsNullOrWhiteSpace(task.AdvertiserId) && !string.Equals(account.AdvertiserId, task.AdvertiserId, StringComparison.Ordinal)) return false;
            // Without any inventory snapshot the local record is trusted, so an unverified account
            // still blocks the product.
            if (account == null || (!account.ExistingPlanInventoryVerified && account.ExistingPlanInventorySyncedAt == default(DateTime))) return true;
            // An official plan for any of the task's products makes it active, whatever its local
            // status.
            if (account.ExistingPlanTypeByProductId != null && AutoPlanTaskProducts.Ids(task).Any(id => account.ExistingPlanTypeByProductId.ContainsKey(id))) return true;
            DateTime taskUpdatedAt = task.PublishedAt > task.CreatedAt ? task.PublishedAt : task.CreatedAt;
            // Once the plan ID is known, a later official snapshot is authoritative even if it has no rows.
            // This is why deleting the last Qianchuan plan immediately returns the product to the pending list.
            if (HasConfirmedAutoPlanCreation(task) && taskUpdatedAt != default(DateTime) &&
                account.ExistingPlanInventorySyncedAt != default(DateTime) && taskUpdatedAt.ToUniversalTime() > account.ExistingPlanInventorySyncedAt.ToUniversalTime()) return true;
            // Only a snapshot saved after this operation finished can cancel an unknown publish result.
            // An older, empty, or failed snapshot must not hide a locally unresolved attempt.
            if (!IsUnconfirmedAutoPlanTask(task)) return false;
            // Without a stable plan ID an unresolved attempt cannot be matched against the
            // snapshot, so it stays blocked.
            if (!AutoPlanPacketContract.IsStableId(task.AdId)) return true;
            DateTime baseTime = task.PublishedAt > task.CreatedAt ? task.PublishedAt : task.CreatedAt;
            if (baseTime == default(DateTime) || account.ExistingPlanInventorySyncedAt == default(DateTime)) return true;
            return account.ExistingPlanInventorySyncedAt.ToUniversalTime() - baseTime.ToUniversalTime() < TimeSpan.FromMinutes(2);
        }

        /// <summary>
        /// Creation counts as confirmed with a stable AdId and a success status, or, for a single
        /// product only, a pause-pending task whose submission stage reached "confirmed".
        /// </summary>
        internal static bool HasConfirmedAutoPlanCreation(AutoPlanTaskRecord task)
        {
            return task != null && AutoPlanPacketContract.IsStableId(task.AdId) &&
                (task.CreationStatus == "发布成功" || task.CreationStatus == "创建成功" ||
                 (task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED" && task.SubmissionStage == "confirmed" && AutoPlanTaskProducts.Ids(task).Count == 1));
        }

        private static bool IsUnconfirmedAutoPlanTask(AutoPlanTaskRecord task)
        {
            return task != null && (task.CreationStatus == "待人工确认" ||
                task.CreationStatus == "已创建，暂停待确认" || task.ErrorCode == "AUTO_PAUSE_NOT_CONFIRMED");
        }

        /// <summary>
        /// Self-check of the reconciliation rules. It throws InvalidOperationException naming the
        /// first expectation that fails and returns a fixed tag when all pass.
        /// </summary>
        internal static string RunDeletedPlanReconciliationSelfTests()
        {
            AutoPlanTaskRecord ambiguous = new AutoPlanTaskRecord { ProductId = "1000000000000000116", CreationStatus = "发布成功" };
            // An account with no verified inventory and no sync time must keep a published local
            // task active.
            if (!IsActiveAutoPlanTask(ambiguous, new AutoPlanAccountContext())) throw new InvalidOperationException("unverified local plan fallback mismatch");

            AutoPlanAccountContext verifiedEmpty = new AutoPlanAccountContext { ExistingPlanInventoryVerified = true };
            // A verified but empty inventory must release a published task that has no plan ID.
            if (IsActiveAutoPlanTask(ambiguous, verifiedEmpty)) throw new InvalidOperationException("deleted official plan was resurrected from local history");

            verifiedEmpty.ExistingPlanTypeByProductId[ambiguous.ProductId] = "放量投放";
            // The same task becomes active again once the inventory lists a plan for its product.
            if (!IsActiveAutoPlanTask(ambiguous, verifiedEmpty)) throw new InvalidOperationException("verified official plan occupancy mismatch");

            // An unresolved publish result remains blocked: empty snapshots must not release it
            // without a matching verified plan ID/product.
            ambiguous.CreationStatus = "待人工确认";
            verifiedEmpty.ExistingPlanTypeByProductId.Clear();
            // Switching to 待人工确认 with the inventory cleared must keep the product blocked.
            if (!IsActiveAutoPlanTask(ambiguous, verifiedEmpty)) throw new InvalidOperationException("uncertain publish result must remain blocked");
            return "auto-plan-deleted-plan-reconciliation";
        }

        /// <summary>
        /// Maps a status to pending, skipped, cancelled, success or failed, and returns an empty
        /// string for anything unrecognized. The checks run in order, so a status that appears in
        /// more than one list takes the first bucket that matches.
        /// </summary>
        private static string FinalAutoPlanResult(string status)
        {
            status = (status ?? string.Empty).Trim();
            if (status == "已创建，暂停待确认" || status == "待人工确认") return "pending";
            if (status == "已跳过") return "skipped";
            if (status == "已取消" || status == "未发送") return "cancelled";
            if (string.Equals(status, "创建成功", StringComparison.Ordinal) || string.Equals(status, "发布成功", StringComparison.Ordinal)) return "success";
            if (string.Equals(status, "执行失败", StringComparison.Ordinal) || string.Equals(status, "未建成", StringComparison.Ordinal) || string.Equals(status, "发布失败", StringComparison.Ordinal) || string.Equals(status, "待人工确认", StringComparison.Ordinal) || string.Equals(status, "已跳过", StringComparison.Ordinal) || string.Equals(status, "已取消", StringComparison.Ordinal)) return "failed";
            return string.Empty;
        }

        /// <summary>
        /// Trims the input and returns the four known modes unchanged; any other text is returned
        /// trimmed, not rejected.
        /// </summary>
        private static string NormalizeAutoPlanDeliveryMode(string mode)
        {
            mode = (mode ?? string.Empty).Trim();
            if (string.Equals(mode, "全域投放", StringComparison.Ordinal)) return "全域投放";
            if (string.Equals(mode, "放量投放", StringComparison.Ordinal)) return "放量投放";
            if (string.Equals(mode, "控成本投放", StringComparison.Ordinal)) return "控成本投放";
            if (string.Equals(mode, "乘方投放", StringComparison.Ordinal)) return "乘方投放";
            return mode;
        }

        private static string ShortAutoPlanDeliveryMode(string mode)
        {
            mode = NormalizeAutoPlanDeliveryMode(mode);
            // Drops the two-character suffix, for example 全域投放 becomes 全域; modes without it pass
            // through unchanged.
            return mode.EndsWith("投放", StringComparison.Ordinal) ? mode.Substring(0, mode.Length - 2) : mode;
        }

        /// <summary>
        /// Existing plan type takes precedence. After that, a pending local confirmation shows a
        /// dash, and "not created" appears only when a snapshot exists or the product can be
        /// created.
        /// </summary>
        private static string PlanStatusDisplay(AutoPlanProductView view)
        {
            if (view == null) return "不可创建";
            if (string.Equals(view.ExistingPlanType, "全域投放", StringComparison.Ordinal)) return "已有全域";
            if (string.Equals(view.ExistingPlanType, "放量投放", StringComparison.Ordinal)) return "已有放量";
            if (string.Equals(view.ExistingPlanType, "控成本投放", StringComparison.Ordinal)) return "已有控成本";
            if (string.Equals(view.ExistingPlanType, "乘方投放", StringComparison.Ordinal)) return "已有乘方";
            if (!string.IsNullOrWhiteSpace(view.ExistingPlanType)) return "已有计划";
            if (view.PendingLocalPlanConfirmation) return "—";
            if (view.HasPlanInventorySnapshot || view.CanCreate) return "未创建";
            // No verified account snapshot is not a safe "not created" state. Keep the field inert until
            // the current advertiser inventory has been synchronized.
            return "—";
        }

        /// <summary>
        /// Builds the thumbnail address for a product's first non-blank image path.
        /// </summary>
        private string BuildAutoPlanProductImageUrl(SharedProductRecord product)
        {
            // Local images inside the data folder are served through the virtual host; anything else
            // falls back to the remote product thumbnail.
            if (product == null) return string.Empty;
            if (product.Images == null || string.IsNullOrWhiteSpace(dataRoot)) return BuildRemoteProductThumbnail(product);
            string path = product.Images.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (string.IsNullOrWhiteSpace(path)) return BuildRemoteProductThumbnail(product);
            try
            {
                string root = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(path.Trim());
                // Appending the separator stops a sibling folder whose name only starts with the
                // data root from passing the prefix test.
                string prefix = root + Path.DirectorySeparatorChar;
                if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return BuildRemoteProductThumbnail(product);
                string relative = full.Substring(prefix.Length);
                // Each relative path segment is URL-escaped separately. For example, img\a b.jpg
                // under the data root becomes img/a%20b.jpg after the virtual host prefix.
                IEnumerable<string> parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
                return "https://auto-plan-data.dorberel.local/" + string.Join("/", parts);
            }
            catch { return BuildRemoteProductThumbnail(product); }
        }

        /// <summary>
        /// Treats 可投商品, "selling" in any case, or any text containing 出售 as on sale.
        /// </summary>
        private static bool IsSelling(string status)
        {
            status = (status ?? string.Empty).Trim();
            return status == "可投商品" || string.Equals(status, "selling", StringComparison.OrdinalIgnoreCase) || status.Contains("出售");
        }

        internal static bool IsWarehouseProductStatus(string status)
        {
            // Input is trimmed and lowercased, so English codes match in any case; the Chinese
            // labels are unaffected by lowercasing.
            switch ((status ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "warehouse": case "offline": case "off_sale": case "off_shelf": case "unlisted":
                case "仓库中": case "仓库中商品": case "未上架": case "已下架": case "下架": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Drops null entries, counts warehouse rows in hidden, and returns the remaining products
        /// in their original order.
        /// </summary>
        internal static List<SharedProductRecord> FilterWarehouseProducts(IEnumerable<SharedProductRecord> products, out int hidden)
        {
            List<SharedProductRecord> candidates = products.Where(product => product != null).ToList();
            hidden = candidates.Count(product => IsWarehouseProductStatus(product.Status));
            return candidates.Where(product => !IsWarehouseProductStatus(product.Status)).ToList();
        }

        internal static string AutoPlanProductStatusText(string status)
        {
            string normalized = (status ?? string.Empty).Trim();
            // Saleable products are valid. Remote warehouse rows are already excluded before they can
            // become cards; every other state remains a plain Chinese label.
            if (IsWarehouseProductStatus(normalized)) return "仓库中";
            // 可投商品 is kept as is instead of being relabelled as on sale.
            if (normalized == "可投商品") return normalized;
            if (IsSelling(normalized)) return "出售中";
            // Known English status codes are mapped to fixed labels, and an empty status shows as
            // awaiting confirmation.
            switch (normalized.ToLowerInvariant())
            {
                case "sold_out": case "soldout": return "已售罄";
                case "reviewing": case "pending_review": return "审核中";
                case "rejected": return "审核未通过";
                case "deleted": return "已删除";
                case "limited": case "restricted": return "限制投放";
                case "": return "状态待确认";
                default:
                    // A null merchandise-center status must never become "warehouse". If a future API
                    // attaches already-localized text, preserve that text rather than lying in the UI.
                    return normalized.Any(c => c >= '\u4e00' && c <= '\u9fff') ? normalized : "状态待确认";
            }
        }

        /// <summary>
        /// Two-line label with the trimmed name, then "ID" and the product ID; a null product gives
        /// an empty string.
        /// </summary>
        private static string ProductDisplayText(SharedProductRecord product)
        {
            if (product == null) return string.Empty;
            string name = (product.Name ?? string.Empty).Trim();
            return name + Environment.NewLine + "ID " + (product.Id ?? string.Empty);
        }
    }
}
