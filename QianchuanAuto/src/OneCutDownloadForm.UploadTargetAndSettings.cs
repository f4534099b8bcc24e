/*
 * Decides whether automatic upload may start for the selected shop and plan, and stores the
 * upload, download, performance, video and title settings that come from the embedded web page or
 * from a native dialog. CurrentUploadTargetUiState is the central check. It runs the shop,
 * account, plan-sync, delivery-type and plan-lock conditions in a fixed order and returns the
 * first state that fails; UploadTargetIsReady and EnsureUploadTarget both use that result. There
 * are two target paths. The background path is used when both the account and plan option
 * providers are set. The delegate path instead looks up an advertiser ID, a session slot and a
 * plan ID for each shop. The four SaveWeb methods change the shared settings object, write it
 * through store unless UI QA mode is on, pass it to backgroundCoordinator when one exists, and end
 * with RefreshInputState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace QianchuanAuto
{
    internal sealed partial class OneCutDownloadForm : Form
    {
        /// <summary>
        /// Builds the UI state from a chain of early returns, so only the first failing condition
        /// is ever reported. The order is: shop, then QA mode, then either the background path
        /// (account, sync, delivery type, plan list, locked plan) or the delegate path (plan name,
        /// advertiser ID, session slot, plan ID). Each call reads fresh provider data.
        /// </summary>
        private OneCutUploadTargetUiState CurrentUploadTargetUiState()
        {
            string shop = CurrentUploadShop();
            string delivery = CurrentUploadDeliveryType();
            string savedPlanName = CurrentUploadPlan();
            string selectedPlanId = CurrentSelectedBackgroundPlanId();
            // The shop check comes before the QA shortcut, so even QA mode needs a shop.
            if (string.IsNullOrWhiteSpace(shop)) return UploadTargetState(false, false, false, false, false, "shop_required", "请选择已登录并完成千川绑定的店铺", "warning");
            if (Program.OneCutUiQaEnabled)
            {
                // In QA mode no provider is called. The state is ready exactly when a saved plan
                // name exists.
                bool ready = !string.IsNullOrWhiteSpace(savedPlanName);
                return UploadTargetState(ready, true, true, true, true, ready ? "ready" : "plan_required", ready ? "店铺和计划已就绪，可以开始自动上传" : "请选择目标千川计划", ready ? "success" : "warning");
            }
            // The background path needs both providers. If only one of them is set, the code falls
            // through to the delegate path below.
            bool background = backgroundAccountOptionsProvider != null && backgroundPlanOptionsProvider != null;
            if (background)
            {
                var account = CurrentBackgroundAccount();
                if (account == null) return UploadTargetState(false, false, false, false, false, "shop_unavailable", "当前店铺已经不可用，请重新选择已登录店铺", "error");
                if (account.LoginOffline) return UploadTargetState(false, false, false, false, false, "account_offline", (account.AccountName ?? "当前账户") + "已掉线，请前往“千川账户”重新登录。", "error");
                // The advertiser ID must be 6 to 32 digits and nothing else. For example,
                // "1234567" passes, while "12345" or "12a456" fails. A null ID is tested as an
                // empty string, so it fails too. Only here does the fourth argument come from
                // CanReadPlans instead of a constant.
                if (!account.LoginReady || !Regex.IsMatch(account.AdvertiserId ?? string.Empty, "^\\d{6,32}$")) return UploadTargetState(false, false, false, OneCutOfficialCatalog.CanReadPlans(account), false, "account_unavailable", string.IsNullOrWhiteSpace(account.LoginState) ? "当前店铺的千川登录或绑定尚未就绪" : account.LoginState, "error");
                bool syncReady = CurrentBackgroundPlanSyncReady(account);
                // Upload is blocked only while a refresh is running and this account is not yet
                // sync-ready. If the account is already sync-ready, a running refresh does not
                // block. The fifth argument reports whether cached plans with both an ID and a
                // name exist for the chosen delivery type.
                if (refreshingBackgroundPlans && !syncReady)
                {
                    bool hasCachedWhileSyncing = OneCutPlanDeliveryPolicy.Filter(CurrentBackgroundPlanOptions(), delivery).Any(value => value != null && !string.IsNullOrWhiteSpace(value.PlanId) && !string.IsNullOrWhiteSpace(value.PlanName));
                    return UploadTargetState(false, true, false, true, hasCachedWhileSyncing, "plans_syncing", hasCachedWhileSyncing ? "正在从千川同步最新计划；可先选择已缓存计划，完成同步前不能开始上传。" : "正在从千川同步最新计划，请稍候…", "info");
                }
                if (!syncReady)
                {
                    // Uses the form-level refresh message when the last timeout belongs to this
                    // account's scope or the account has no sync text of its own. Otherwise the
                    // account's PlanSyncState is shown.
                    string planMessage = backgroundPlanRefreshTimedOutScope == OneCutPlanListSnapshot.AccountScope(account) || string.IsNullOrWhiteSpace(account.PlanSyncState) ? backgroundPlanRefreshMessage : account.PlanSyncState;
                    // The sync state is not ready here, so a blank message, or one that still
                    // contains the already-synced marker text, is replaced with the prompt to
                    // refresh plans.
                    if (string.IsNullOrWhiteSpace(planMessage) || planMessage.IndexOf("已同步", StringComparison.OrdinalIgnoreCase) >= 0) planMessage = "计划尚未同步，请点击“刷新计划”";
                    bool hasCachedWhenUnsynced = OneCutPlanDeliveryPolicy.Filter(CurrentBackgroundPlanOptions(), delivery).Any(value => value != null && !string.IsNullOrWhiteSpace(value.PlanId) && !string.IsNullOrWhiteSpace(value.PlanName));
                    return UploadTargetState(false, true, false, true, hasCachedWhenUnsynced, "plans_not_synchronized", hasCachedWhenUnsynced ? planMessage + "；已保留上次计划供选择，校验通过后才能开始自动上传。" : planMessage, "warning");
                }
                // The delivery type is only required once plans are sync-ready, so missing sync is
                // reported before a missing delivery type.
                if (string.IsNullOrWhiteSpace(delivery)) return UploadTargetState(false, true, true, true, false, "delivery_type_required", "请选择投放方式", "warning");
                // The verified list keeps plans with a PlanId even if their PlanName is blank.
                // This differs from the cached-plan checks above, which need both an ID and a
                // name.
                var plans = OneCutPlanDeliveryPolicy.Filter(ReadBackgroundPlanOptions(account), delivery).Where(value => value != null && !string.IsNullOrWhiteSpace(value.PlanId)).ToList();
                if (plans.Count == 0)
                {
                    bool invalidOptionsDisplayed = false;
                    bool validOptionsDisplayed = true;
                    bool validSelectionResolved = true;
                    bool uploadEnabled = false;
                    string state = "no_available_plans";
                    string message;
                    // If plans are unreadable, or the unfiltered list is non-empty, the
                    // delivery-type filter removed every plan, so the user is told to switch type
                    // or refresh. Otherwise the list was empty from the start, and the account's
                    // own sync text is shown, or a default if that text is null.
                    if (!OneCutOfficialCatalog.CanReadPlans(account) || ReadBackgroundPlanOptions(account).Count != 0) message = "该投放方式下没有可用计划，请切换投放方式或刷新计划";
                    else message = account.PlanSyncState ?? "暂无可用于API自动上传的计划";
                    return UploadTargetState(invalidOptionsDisplayed, validOptionsDisplayed, validSelectionResolved, true, uploadEnabled, state, message, "warning");
                }
                // The resolver receives only the verified, delivery-filtered list plus the
                // selected ID, the saved name and the delivery type. A null result means the
                // locked plan did not match, and no other plan is chosen in its place.
                var resolvedBackgroundPlan = OneCutPlanLockPolicy.ResolveVerifiedPlan(plans, selectedPlanId, savedPlanName, delivery);
                if (resolvedBackgroundPlan == null)
                {
                    // A locked selection that fails verification gets an info-toned message.
                    // LockedPlanHasRepeatedConfirmedAbsence chooses between the repeated-absence
                    // text and the single-failure text. With no selection at all, plan_required is
                    // returned as a warning.
                    bool hasExplicitSelection = !string.IsNullOrWhiteSpace(selectedPlanId) || !string.IsNullOrWhiteSpace(savedPlanName);
                    return UploadTargetState(false, true, true, true, true, hasExplicitSelection ? "locked_plan_not_verified" : "plan_required", hasExplicitSelection ? (LockedPlanHasRepeatedConfirmedAbsence() ? "已锁定的计划连续两次未出现在千川已验证清单中；新自动上传已暂停。请在千川确认计划状态后刷新，或重新选择计划。软件不会切换到其他计划。" : "已锁定的计划暂未通过当前千川校验；已暂停新自动上传。请核实后手动刷新，软件不会切换到其他计划。") : "请选择目标千川计划", hasExplicitSelection ? "info" : "warning");
                }
                return UploadTargetState(true, true, true, true, true, "ready", "店铺和计划已就绪，可以开始下载并自动上传", "success");
            }
            // Delegate path. The last flag is true only when planBox exists and has at least one
            // item.
            if (string.IsNullOrWhiteSpace(savedPlanName)) return UploadTargetState(false, true, true, true, planBox != null && planBox.Items.Count > 0, "plan_required", "请选择目标千川计划", "warning");
            try
            {
                // A missing provider yields an empty string, and the checks below then reject it.
                // An exception thrown by any provider is caught and turned into the
                // target_check_failed state.
                var advertiserId = advertiserIdProvider == null ? string.Empty : advertiserIdProvider(shop);
                var sessionSlot = sessionSlotProvider == null ? string.Empty : sessionSlotProvider(shop);
                var planId = planIdProvider == null ? string.Empty : planIdProvider(shop, savedPlanName);
                if (!Regex.IsMatch(advertiserId ?? string.Empty, "^\\d{6,32}$")) return UploadTargetState(false, false, true, false, false, "advertiser_unavailable", "当前店铺尚未取得有效的千川广告主 ID", "error");
                if (string.IsNullOrWhiteSpace(sessionSlot)) return UploadTargetState(false, false, true, false, false, "session_unavailable", "当前店铺的千川登录会话不可用，请先重新登录", "error");
                // An empty plan ID for a saved name is reported as plan_stale, not plan_required.
                if (string.IsNullOrWhiteSpace(planId)) return UploadTargetState(false, true, true, true, planBox != null && planBox.Items.Count > 0, "plan_stale", "原计划已失效，请刷新并重新选择计划", "error");
                return UploadTargetState(true, true, true, true, true, "ready", "店铺和计划已就绪，可以开始下载并自动上传", "success");
            }
            catch { return UploadTargetState(false, false, false, false, false, "target_check_failed", "店铺与计划状态检查失败，请刷新后重试", "error"); }
        }

        /// <summary>
        /// Runs the full state check on every call. No result is cached.
        /// </summary>
        private bool UploadTargetIsReady() { return CurrentUploadTargetUiState().Ready; }

        /// <summary>
        /// Gate that runs before upload starts. Any failure shows a modal notice and returns false.
        /// After the shared state check it runs the path-specific checks again, each with its own
        /// message.
        /// </summary>
        private bool EnsureUploadTarget()
        {
            var state = CurrentUploadTargetUiState();
            if (!state.Ready)
            {
                InlineWorkspaceFeedback.Notice(this, state.Message, "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            OneCutAccountOption background;
            OneCutPlanOption plan;
            // The choice of path here depends on backgroundCoordinator, not on the providers. With
            // showMessage true, a successful resolve also writes the plan identity into settings.
            if (backgroundCoordinator != null) return TryResolveBackgroundTarget(out background, out plan, true);
            if (string.IsNullOrWhiteSpace(CurrentUploadShop()))
            {
                InlineWorkspaceFeedback.Notice(this, "请选择已登录并完成正式绑定的店铺。", "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(CurrentUploadPlan()))
            {
                InlineWorkspaceFeedback.Notice(this, "请选择目标千川计划。", "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // QA mode returns before any provider is called.
            if (Program.OneCutUiQaEnabled) return true;
            // The providers are queried again instead of reusing the state check. Failures are
            // reported in the order advertiser ID, session slot, plan ID.
            string advertiserId = advertiserIdProvider == null ? string.Empty : advertiserIdProvider(CurrentUploadShop());
            string sessionSlot = sessionSlotProvider == null ? string.Empty : sessionSlotProvider(CurrentUploadShop());
            string planId = planIdProvider == null ? string.Empty : planIdProvider(CurrentUploadShop(), CurrentUploadPlan());
            if (!Regex.IsMatch(advertiserId ?? string.Empty, "^\\d{6,32}$"))
            {
                InlineWorkspaceFeedback.Notice(this, "当前店铺没有可用的千川广告主 ID，请先在“千川账户”完成正式绑定。", "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(sessionSlot))
            {
                InlineWorkspaceFeedback.Notice(this, "当前店铺没有可用的会话槽位。", "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (string.IsNullOrWhiteSpace(planId))
            {
                InlineWorkspaceFeedback.Notice(this, "未取得唯一的计划稳定 ID。请刷新计划；若存在同名计划，请先在千川中区分名称。", "无法开始自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the background account for the current shop. An explicit entry in
        /// backgroundAccountKeys wins, matched exactly by AccountId. If that ID is not in the list,
        /// the result is null, with no fallback. Any exception also returns null, which callers
        /// treat as an unavailable shop.
        /// </summary>
        private OneCutAccountOption CurrentBackgroundAccount()
        {
            if (backgroundAccountOptionsProvider == null) return null;
            try
            {
                string shop = CurrentUploadShop();
                var accounts = backgroundAccountOptionsProvider() ?? new List<OneCutAccountOption>();
                string key;
                if (backgroundAccountKeys.TryGetValue(shop, out key))
                    return accounts.FirstOrDefault(value => value != null && value.AccountId == key);
                // Only shops with no key mapping go through ResolveBackgroundAccount.
                return ResolveBackgroundAccount(shop, accounts);
            }
            catch { return null; }
        }

        /// <summary>
        /// Repeats the account login and advertiser checks, then resolves the locked plan against
        /// the provider's full list for that account. On success it writes the plan name, account
        /// ID and plan ID into settings in memory only. store is not called here.
        /// </summary>
        private bool TryResolveBackgroundTarget(out OneCutAccountOption account, out OneCutPlanOption plan, bool showMessage)
        {
            account = CurrentBackgroundAccount(); plan = null;
            if (account == null)
            {
                if (showMessage) InlineWorkspaceFeedback.Notice(this, "请选择已登录并完成正式绑定的店铺。", "无法转入后台", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!account.LoginReady || !Regex.IsMatch(account.AdvertiserId ?? string.Empty, "^\\d{6,32}$"))
            {
                if (showMessage) InlineWorkspaceFeedback.Notice(this, string.IsNullOrWhiteSpace(account.LoginState) ? "当前店铺的千川登录或绑定状态不可用，请先重新登录。" : account.LoginState, "无法转入后台", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            try
            {
                string selectedPlanId = CurrentSelectedBackgroundPlanId();
                // A missing provider or a null result becomes an empty list. The resolver then
                // yields null, and the failure notice below is shown.
                var plans = backgroundPlanOptionsProvider == null ? new List<OneCutPlanOption>() : (backgroundPlanOptionsProvider(account.AccountId) ?? new List<OneCutPlanOption>());
                plan = OneCutPlanLockPolicy.ResolveVerifiedPlan(plans, selectedPlanId, CurrentUploadPlan(), CurrentUploadDeliveryType());
            }
            catch { plan = null; }
            // A resolved plan with a blank PlanId counts as unresolved, so Trim below never runs
            // on null.
            if (plan == null || string.IsNullOrWhiteSpace(plan.PlanId))
            {
                if (showMessage) InlineWorkspaceFeedback.Notice(this, "已锁定计划尚未通过当前千川清单校验；软件不会改投其他计划。请核实后点击“刷新计划”。", "暂缓自动上传", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // A null PlanName keeps the current combo text. The ID is trimmed, so " 123 " is
            // stored as "123".
            settings.UploadPlan = plan.PlanName ?? CurrentUploadPlan();
            settings.UploadPlanAccountId = account.AccountId ?? string.Empty;
            settings.UploadPlanId = plan.PlanId.Trim();
            return true;
        }

        /// <summary>
        /// Copies the combo selections into settings and saves them. The stored plan ID and account
        /// ID change only under the rules below.
        /// </summary>
        private void SaveUploadSettings()
        {
            if (settings == null) return;
            settings.UploadShop = CurrentUploadShop();
            settings.UploadDeliveryType = CurrentUploadDeliveryType();
            settings.UploadPlan = CurrentUploadPlan();
            var selectedAccount = CurrentBackgroundAccount();
            var selectedPlan = CurrentSelectedBackgroundPlan();
            // Only a live (not cached) selection with a PlanId overwrites the stored IDs. A cached
            // or missing selection keeps the earlier IDs, unless the plan name is blank, in which
            // case both IDs are cleared. For example, picking a cached plan during a sync saves
            // its name but leaves the previous ID in place.
            if (selectedAccount != null && selectedPlan != null && !selectedPlan.IsCachedSelection && !string.IsNullOrWhiteSpace(selectedPlan.PlanId))
            {
                settings.UploadPlanAccountId = selectedAccount.AccountId ?? string.Empty;
                settings.UploadPlanId = selectedPlan.PlanId.Trim();
                settings.UploadPlan = selectedPlan.PlanName ?? settings.UploadPlan;
            }
            else if (string.IsNullOrWhiteSpace(settings.UploadPlan))
            {
                settings.UploadPlanAccountId = string.Empty;
                settings.UploadPlanId = string.Empty;
            }
            // The auto-upload flag is derived from the current selection, not from any user
            // toggle.
            settings.AutoUploadEnabled = HasSelectedUploadPlan();
            // QA mode returns before both the store write and RefreshInputState.
            if (Program.OneCutUiQaEnabled) return;
            // A save failure is logged and swallowed, and RefreshInputState still runs afterwards.
            try { store.SaveSettings(settings); }
            catch (Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutFeature.cs:8276 OneCutDownloadForm.SaveUploadSettings", null); }
            RefreshInputState();
        }

        /// <summary>
        /// Applies a settings message from the web page. Missing keys keep the current values, and
        /// the whole merged object is written once near the end.
        /// </summary>
        private void SaveWebDownloadSettings(Dictionary<string, object> payload)
        {
            if (settings == null) throw new InvalidOperationException("下载设置尚未加载完成，请稍后重试。");
            // Title keys go first through SaveWebPlanTitleSettings, which saves its own copy. The
            // later save then writes the merged settings again.
            if (payload.ContainsKey("planTitleMode") || payload.ContainsKey("planTitleManualText")) SaveWebPlanTitleSettings(payload);
            // The current value is passed along with the bounds. The input count uses 100 as its
            // lower bound and LegacySessionRetryDelayMilliseconds as its upper bound.
            settings.MaxInputCount = WebMessageInteger(payload, "maxInputCount", settings.MaxInputCount, 100, LegacySessionRetryDelayMilliseconds);
            settings.MaxRetries = WebMessageInteger(payload, "maxRetries", settings.MaxRetries, 0, 3);
            // A mode from the payload takes priority. Without one, the stored mode is normalized
            // again.
            var mode = payload != null && payload.ContainsKey("performanceMode")
                ? OneCutPerformanceModePolicy.Normalize(WebMessageText(payload, "performanceMode"))
                : OneCutPerformanceModePolicy.Normalize(settings.PerformanceMode);
            settings.MaxConcurrency = WebMessageInteger(payload, "maxConcurrency", settings.MaxConcurrency, 1, 10);
            // CustomDownloadConcurrency follows MaxConcurrency in every mode, not just custom.
            settings.CustomDownloadConcurrency = settings.MaxConcurrency;
            // Per-account upload concurrency is read from the payload only in custom mode. It is
            // stamped with policy version 3 and mirrored into the custom field, as the dialog also
            // does.
            if (string.Equals(mode, "custom", StringComparison.Ordinal))
            {
                settings.UploadConcurrencyPerAccount = WebMessageInteger(payload, "uploadConcurrencyPerAccount", OneCutConcurrencyPolicy.NormalizeUploadConcurrency(settings.UploadConcurrencyPerAccount), 1, 10);
                settings.UploadConcurrencyPolicyVersion = 3;
                settings.CustomUploadConcurrencyPerAccount = settings.UploadConcurrencyPerAccount;
            }
            // The mode is assigned before MigrateAndNormalize so that normalization sees the final
            // mode together with every value set above.
            settings.PerformanceMode = mode;
            OneCutPerformanceModePolicy.MigrateAndNormalize(settings);
            // Auto-upload is recomputed from the plan selection, and the web switch is set to
            // match.
            settings.AutoUploadEnabled = HasSelectedUploadPlan();
            settings.CleanupLocalAfterSuccess = WebMessageBool(payload, "cleanupLocalAfterSuccess", settings.CleanupLocalAfterSuccess);
            SetAutoUploadSwitchFromWeb(settings.AutoUploadEnabled);
            if (!Program.OneCutUiQaEnabled) store.SaveSettings(settings);
            // forcePublicFetch goes into ControlConsoleOptions, not into settings, and only when
            // the key is present. Its fallback is the current console value.
            if (payload.ContainsKey("forcePublicFetch")) ControlConsoleOptions.SetOneCutForcePublicFetch(WebMessageBool(payload, "forcePublicFetch", ControlConsoleOptions.Current.OneCutForcePublicFetch));
            if (backgroundCoordinator != null) backgroundCoordinator.UpdateSettings(settings);
            RefreshInputState();
        }

        private void SaveWebPerformanceMode(Dictionary<string, object> payload)
        {
            // Changes only the performance mode, then lets MigrateAndNormalize align the dependent
            // fields before saving.
            if (settings == null) throw new InvalidOperationException("智能模式尚未加载完成，请稍后重试。");
            settings.PerformanceMode = OneCutPerformanceModePolicy.Normalize(WebMessageText(payload, "value"));
            OneCutPerformanceModePolicy.MigrateAndNormalize(settings);
            if (!Program.OneCutUiQaEnabled) store.SaveSettings(settings);
            if (backgroundCoordinator != null) backgroundCoordinator.UpdateSettings(settings);
            RefreshInputState();
        }

        private void SaveWebVideoAdaptation(Dictionary<string, object> payload)
        {
            if (settings == null) throw new InvalidOperationException("视频尺寸适配设置尚未加载完成，请稍后重试。");
            // The adaptation mode is always set to crop-9-16, whatever the payload says. Only the
            // enabled flag is read from the payload.
            settings.VideoAdaptationMode = "crop-9-16";
            settings.VideoAdaptationEnabled = WebMessageBool(payload, "enabled", settings.VideoAdaptationEnabled);
            OneCutVideoAdaptationPolicy.MigrateAndNormalize(settings);
            if (!Program.OneCutUiQaEnabled) store.SaveSettings(settings);
            if (backgroundCoordinator != null) backgroundCoordinator.UpdateSettings(settings);
            RefreshInputState();
        }

        private void SaveWebPlanTitleSettings(Dictionary<string, object> payload)
        {
            if (settings == null) throw new InvalidOperationException("标题设置尚未加载完成，请稍后重试。");
            // Serializing and then deserializing settings produces an independent copy. The raised
            // length and recursion limits let a large settings object make the round trip.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            var next = serializer.Deserialize<OneCutSettings>(serializer.Serialize(settings));
            if (payload != null && payload.ContainsKey("planTitleMode")) next.PlanTitleMode = WebMessageText(payload, "planTitleMode");
            if (payload != null && payload.ContainsKey("planTitleManualText")) next.PlanTitleManualText = WebMessageText(payload, "planTitleManualText");
            // Normalization and saving happen on the copy. Only after the save succeeds are the
            // two title fields copied into the live settings, so a failed save leaves the live
            // titles and the coordinator untouched.
            OneCutPlanTitleSettingsPolicy.Normalize(next);
            if (!Program.OneCutUiQaEnabled) store.SaveSettings(next);
            settings.PlanTitleMode = next.PlanTitleMode;
            settings.PlanTitleManualText = next.PlanTitleManualText;
            if (backgroundCoordinator != null) backgroundCoordinator.UpdateSettings(settings);
            RefreshInputState();
        }

        /// <summary>
        /// Modal dialog for queue and title settings. It edits a copy and replaces settings only
        /// after the store accepts that copy.
        /// </summary>
        private void ShowOneCutQueueSettings()
        {
            using (var dialog = new Form())
            {
                dialog.Text = "一刀不剪 · 下载与后台队列设置";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(680, 530);
                dialog.BackColor = AppTheme.Panel;
                // Auto-scaling is off, so the pixel sizes below are used exactly as given.
                dialog.AutoScaleMode = AutoScaleMode.None;
                AppTheme.ApplyForm(dialog);
                // Rows: 0 is the title, 1 to 4 are the numeric fields, 5 is the title mode, 6 is
                // the multiline manual title at 66 px, 7 is the cleanup checkbox, 8 is the note
                // that fills the remaining height, and 9 holds the buttons.
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26, 22, 26, 20), ColumnCount = 2, RowCount = 10, BackColor = AppTheme.Panel };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210f)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
                var title = NewLabel("后台队列参数", 13f, FontStyle.Bold, Color.FromArgb(10, 28, 58));
                layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 2);
                // Setting NumericUpDown.Value outside Minimum..Maximum throws
                // ArgumentOutOfRangeException. So the stored MaxInputCount must lie between 100
                // and 5000, MaxConcurrency between 1 and 10, and MaxRetries between 0 and 3. Only
                // upload concurrency is normalized before it is assigned.
                var inputLimit = new NumericUpDown { Minimum = 100, Maximum = 5000, Increment = 100, Value = settings.MaxInputCount, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
                var downloadConcurrency = new NumericUpDown { Minimum = 1, Maximum = 10, Value = settings.MaxConcurrency, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
                var uploadConcurrency = new NumericUpDown { Minimum = 1, Maximum = 10, Value = OneCutConcurrencyPolicy.NormalizeUploadConcurrency(settings.UploadConcurrencyPerAccount), Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
                var retryCount = new NumericUpDown { Minimum = 0, Maximum = 3, Value = settings.MaxRetries, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
                layout.Controls.Add(NewLabel("单批素材链接上限", 9f, FontStyle.Bold, AppTheme.Text), 0, 1); layout.Controls.Add(inputLimit, 1, 1);
                layout.Controls.Add(NewLabel("同时下载（建议 3–5）", 9f, FontStyle.Bold, AppTheme.Text), 0, 2); layout.Controls.Add(downloadConcurrency, 1, 2);
                layout.Controls.Add(NewLabel("同账号同时上传（建议 2，稳定优先）", 9f, FontStyle.Bold, AppTheme.Text), 0, 3); layout.Controls.Add(uploadConcurrency, 1, 3);
                layout.Controls.Add(NewLabel("失败自动重试次数", 9f, FontStyle.Bold, AppTheme.Text), 0, 4); layout.Controls.Add(retryCount, 1, 4);
                var titleMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 6) };
                titleMode.Items.AddRange(new object[] { "仅复用已有标题（默认）", "无标题时补充手动标题", "无标题时使用本批首条原标题" });
                var normalizedMode = OneCutPlanTitleSettingsPolicy.NormalizeMode(settings.PlanTitleMode);
                // Maps the normalized mode to an index: "manual" gives 1, "original" gives 2, and
                // anything else gives 0.
                titleMode.SelectedIndex = normalizedMode == "manual" ? 1 : (normalizedMode == "original" ? 2 : 0);
                var manualTitle = new TextBox { Multiline = true, Dock = DockStyle.Fill, Text = settings.PlanTitleManualText ?? string.Empty, Margin = new Padding(0, 6, 0, 6), Enabled = normalizedMode == "manual" };
                // The manual title box is editable only while the manual mode (index 1) is
                // selected.
                titleMode.SelectedIndexChanged += (_, __) => { manualTitle.Enabled = titleMode.SelectedIndex == 1; };
                layout.Controls.Add(NewLabel("计划没有标题时", 9f, FontStyle.Bold, AppTheme.Text), 0, 5); layout.Controls.Add(titleMode, 1, 5);
                layout.Controls.Add(NewLabel("手动标题（仅缺标题时使用）", 9f, FontStyle.Bold, AppTheme.Text), 0, 6); layout.Controls.Add(manualTitle, 1, 6);
                var cleanup = new CheckBox { Text = "确认素材 ID 并绑定计划后，删除本地临时文件", Checked = settings.CleanupLocalAfterSuccess, Dock = DockStyle.Fill, ForeColor = AppTheme.Text, BackColor = AppTheme.Panel, Font = AppTheme.Font(8.8f, FontStyle.Regular) };
                layout.Controls.Add(cleanup, 0, 7); layout.SetColumnSpan(cleanup, 2);
                var note = NewLabel("已有可用标题时始终直接复用；只有没有标题时才按上方方式补充一条。设置仅影响之后提交的新批次。", 8.2f, FontStyle.Regular, AppTheme.Muted);
                layout.Controls.Add(note, 0, 8); layout.SetColumnSpan(note, 2);
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = AppTheme.Panel, Margin = Padding.Empty };
                // Setting DialogResult on cancel closes the dialog with Cancel, and no save runs.
                var save = NewButton("保存设置", true); save.Size = new Size(112, 38); var cancel = NewButton("取消", false); cancel.Size = new Size(88, 38); cancel.DialogResult = DialogResult.Cancel;
                // Copies settings, fills in the edited fields, then saves. Unlike the web methods,
                // this save runs even in QA mode. On any exception a notice is shown, the dialog
                // stays open, and settings keep their old values.
                save.Click += (s, e) =>
                {
                    try
                    {
                        var serializer = new JavaScriptSerializer();
                        var next = serializer.Deserialize<OneCutSettings>(serializer.Serialize(settings));
                        next.MaxInputCount = (int)inputLimit.Value;
                        next.MaxConcurrency = (int)downloadConcurrency.Value;
                        next.MaxRetries = (int)retryCount.Value;
                        next.UploadConcurrencyPerAccount = (int)uploadConcurrency.Value;
                        next.UploadConcurrencyPolicyVersion = 3;
                        // Turns the index back into a mode. For example, index 2 is saved as
                        // "original", and index 0 as "existing".
                        next.PlanTitleMode = titleMode.SelectedIndex == 1 ? "manual" : (titleMode.SelectedIndex == 2 ? "original" : "existing");
                        next.PlanTitleManualText = manualTitle.Text;
                        next.CleanupLocalAfterSuccess = cleanup.Checked;
                        store.SaveSettings(next);
                        settings = next;
                        if (backgroundCoordinator != null) backgroundCoordinator.UpdateSettings(settings);
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                    catch (Exception error) { InlineWorkspaceFeedback.Notice(dialog, error.Message, "设置保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                actions.Controls.Add(save); actions.Controls.Add(cancel);
                layout.Controls.Add(actions, 0, 9); layout.SetColumnSpan(actions, 2);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = save; dialog.CancelButton = cancel;
                // The owning form becomes the dialog's parent. Input state is refreshed only after
                // a successful save.
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK) RefreshInputState();
            }
        }
    }
}
