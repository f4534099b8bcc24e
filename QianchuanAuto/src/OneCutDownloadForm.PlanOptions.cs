/*
 * Builds the plan list shown for the current background account and fills the delivery-type and
 * plan combo boxes from it. CurrentBackgroundPlanOptions merges plans read from the provider with
 * a per-account snapshot that is loaded from the store once per account scope.
 * RetainBackgroundPlanList replaces that snapshot in memory and saves it unless UI QA mode is on.
 * Both refresh methods read the merged list and restore a remembered selection from settings,
 * preferring a plan id saved for the same account over a plan name. UpdateLockedPlanVerification
 * counts successful refreshes in which the locked plan id is missing, and
 * LockedPlanHasRepeatedConfirmedAbsence reports when that count reaches two for the same account
 * and plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QianchuanAuto
{
internal sealed partial class OneCutDownloadForm : Form
{
    /// <summary>
    /// With no provider or no account this returns a new empty list. When the account is logged in
    /// and at least one type is synchronized, it builds a view per supported type, retains the view
    /// when it differs, and returns the retained list. Otherwise it returns the retained snapshot,
    /// or failing that the raw provider list.
    /// </summary>
    private IList<OneCutPlanOption> CurrentBackgroundPlanOptions()
    {
        if (backgroundPlanOptionsProvider == null) { return new List<OneCutPlanOption>(); }
        OneCutAccountOption account = CurrentBackgroundAccount();
        if (account == null) { return new List<OneCutPlanOption>(); }
        string accountScope = OneCutPlanListSnapshot.AccountScope(account);
        // HashSet.Add returns true only the first time a scope is seen, so the stored snapshot is
        // read from the store at most once per account scope for this form. Later calls use the
        // in-memory dictionaries.
        if (loadedBackgroundPlanListScopes.Add(accountScope))
        {
            OneCutPlanListSnapshot syncedSnapshot = store.LoadPlanListSnapshot(account);
            if (syncedSnapshot != null)
            {
                retainedBackgroundPlanLists[accountScope] = syncedSnapshot;
                synchronizedBackgroundPlanAccounts[accountScope] = syncedSnapshot.SyncedAt;
            }
        }
        OneCutPlanListSnapshot retainedSnapshot;
        // TryGetValue leaves retainedSnapshot null when nothing was stored or retained for this
        // scope.
        retainedBackgroundPlanLists.TryGetValue(accountScope, out retainedSnapshot);
        // Provider failures and null results become an empty list here, so runtimePlans is never
        // null.
        IList<OneCutPlanOption> runtimePlans = ReadBackgroundPlanOptions(account);
        // When the account carries per-type sync flags, any one ready type is enough. Otherwise
        // readiness comes from the last successful refresh recorded for this account id.
        bool syncReady = account.PlanSyncStateKnown
            ? account.VolumePlansReady || account.CostControlPlansReady || account.MultiplyPlansReady
            : CurrentBackgroundPlanSyncReady(account);
        if (account.LoginReady && syncReady)
        {
            DateTime runtimeSyncedAt = CurrentBackgroundPlanLastSyncedAt(account);
            List<OneCutPlanOption> view = new List<OneCutPlanOption>();
            foreach (string type in OneCutPlanDeliveryPolicy.SupportedTypes())
            {
                // Without per-type state every type counts as synchronized. Any type other than
                // the two named strings is checked against MultiplyPlansReady.
                bool typeSynchronized = !account.PlanSyncStateKnown
                    || (type == "放量投放" ? account.VolumePlansReady : type == "控成本投放" ? account.CostControlPlansReady : account.MultiplyPlansReady);
                // A type that is not synchronized takes its plans from the retained snapshot, so a
                // partial refresh does not drop that type's plans. With no snapshot, the runtime
                // list is still used.
                IList<OneCutPlanOption> source = typeSynchronized
                    ? runtimePlans
                    : (retainedSnapshot == null ? runtimePlans : retainedSnapshot.Plans);
                foreach (OneCutPlanOption plan in OneCutPlanDeliveryPolicy.Filter(source, type))
                {
                    // A plan found in the snapshot by id keeps the snapshot's name, and every
                    // other field comes from the current source. Example: runtime plan id 12 named
                    // "A" with snapshot id 12 named "B" gives a view entry named "B". Each entry
                    // is a new object.
                    OneCutPlanOption verified = retainedSnapshot == null ? null :
                        retainedSnapshot.Plans.FirstOrDefault(value => value.PlanId == plan.PlanId);
                    view.Add(new OneCutPlanOption
                    {
                        AccountId = plan.AccountId,
                        PlanId = plan.PlanId,
                        PlanName = verified == null ? plan.PlanName : verified.PlanName,
                        DeliveryType = plan.DeliveryType,
                        DeliveryStatus = plan.DeliveryStatus,
                        ConfigurationJson = plan.ConfigurationJson,
                        IsCachedSelection = plan.IsCachedSelection
                    });
                }
            }
            // The view is retained when there is no snapshot, when the runtime sync time is newer,
            // or when the plan ids differ. SequenceEqual compares order, so a reordering alone
            // also triggers a save.
            if (retainedSnapshot == null || runtimeSyncedAt > retainedSnapshot.SyncedAt ||
                !retainedSnapshot.Plans.Select(plan => plan.PlanId).SequenceEqual(view.Select(plan => plan.PlanId)))
            {
                // A missing runtime sync time is stamped with the current local time.
                RetainBackgroundPlanList(account, runtimeSyncedAt == default(DateTime) ? DateTime.Now : runtimeSyncedAt, view);
            }
            // This reads from the dictionary rather than returning view, so callers get the
            // filtered snapshot list, or the unchanged snapshot when nothing was retained.
            return retainedBackgroundPlanLists[accountScope].Plans;
        }
        // Without login or sync, the last retained list is preferred over the live one.
        if (retainedSnapshot != null) { return retainedSnapshot.Plans; }
        return runtimePlans;
    }

    /// <summary>
    /// Calls the provider with the account id. Any exception is swallowed and yields an empty list,
    /// which callers cannot tell apart from an account that has no plans.
    /// </summary>
    private IList<OneCutPlanOption> ReadBackgroundPlanOptions(OneCutAccountOption account)
    {
        if (backgroundPlanOptionsProvider == null || account == null)
        {
            return new List<OneCutPlanOption>();
        }
        try
        {
            return backgroundPlanOptionsProvider(account.AccountId) ?? new List<OneCutPlanOption>();
        }
        catch
        {
            return new List<OneCutPlanOption>();
        }
    }

    /// <summary>
    /// Entries are dropped when they are null, are cached placeholders, have no plan id, or carry a
    /// different non-empty account id (compared ignoring case). The remaining entries are copied
    /// with AccountId forced to this account and IsCachedSelection left false.
    /// </summary>
    private void RetainBackgroundPlanList(OneCutAccountOption account, DateTime syncedAt, IList<OneCutPlanOption> plans)
    {
        string accountScope = OneCutPlanListSnapshot.AccountScope(account);
        OneCutPlanListSnapshot snapshot = new OneCutPlanListSnapshot
        {
            AccountId = account.AccountId,
            AdvertiserId = account.AdvertiserId,
            SyncedAt = syncedAt,
            Plans = (plans ?? new List<OneCutPlanOption>())
                .Where(value => value != null && !value.IsCachedSelection && !string.IsNullOrWhiteSpace(value.PlanId) &&
                    (string.IsNullOrWhiteSpace(value.AccountId) || string.Equals(value.AccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)))
                .Select(value => new OneCutPlanOption
                {
                    AccountId = account.AccountId, PlanId = value.PlanId, PlanName = value.PlanName,
                    DeliveryType = value.DeliveryType, DeliveryStatus = value.DeliveryStatus,
                    ConfigurationJson = value.ConfigurationJson
                })
                .ToList()
        };
        // Memory is updated before the save, so if the save throws, the new snapshot is still used
        // for this session and the exception is only logged.
        retainedBackgroundPlanLists[accountScope] = snapshot;
        synchronizedBackgroundPlanAccounts[accountScope] = syncedAt;
        if (!Program.OneCutUiQaEnabled)
        {
            try { store.SavePlanListSnapshot(account, snapshot); }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(
                    ex,
                    "OneCutFeature.cs:7657 OneCutDownloadForm.RetainBackgroundPlanList",
                    null);
            }
        }
    }

    /// <summary>
    /// The chosen type is the type of the remembered plan id if that plan is listed, else a type
    /// inferred from the selected plan name, else the box text or the saved setting. If the choice
    /// is blank or absent from the types the plans carry, the first carried type is used, or the
    /// cost-control string when no plan has a type.
    /// </summary>
    private void RefreshDeliveryTypeOptions(bool preserveSelection)
    {
        if (deliveryTypeBox == null) { return; }
        IList<OneCutPlanOption> availablePlans = CurrentBackgroundPlanOptions();
        // preserveSelection takes the live box text; otherwise the saved settings value is used.
        string selectedDeliveryType = OneCutPlanDeliveryPolicy.Normalize(preserveSelection
            ? deliveryTypeBox.Text
            : settings.UploadDeliveryType);
        string selectedPlanName = preserveSelection ? CurrentUploadPlan() : settings.UploadPlan;
        string rememberedPlanId = StoredPlanIdForCurrentBackgroundAccount();
        OneCutPlanOption rememberedPlan = string.IsNullOrWhiteSpace(rememberedPlanId)
            ? null
            : availablePlans.FirstOrDefault(value => value != null &&
                string.Equals(value.PlanId ?? string.Empty, rememberedPlanId, StringComparison.Ordinal));
        string inferredType = rememberedPlan == null
            ? OneCutPlanDeliveryPolicy.InferFromPlanName(availablePlans, selectedPlanName)
            : OneCutPlanDeliveryPolicy.Normalize(rememberedPlan.DeliveryType);
        if (!string.IsNullOrWhiteSpace(inferredType)) { selectedDeliveryType = inferredType; }
        List<string> availableTypes = availablePlans
            .Select(value => OneCutPlanDeliveryPolicy.Normalize(value == null ? string.Empty : value.DeliveryType))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Example: if the plans carry only the volume type and the selection is the cost-control
        // type, the selection becomes the volume type. With no plans, availableTypes is empty and
        // a non-blank selection is kept.
        if (string.IsNullOrWhiteSpace(selectedDeliveryType) || (availableTypes.Count > 0
            && !availableTypes.Contains(selectedDeliveryType, StringComparer.OrdinalIgnoreCase)))
        {
            selectedDeliveryType = availableTypes.FirstOrDefault() ?? "控成本投放";
        }
        // The flag is raised only for the rebuild and cleared in finally, so it does not stay set
        // if populating throws.
        refreshingDeliveryTypeOptions = true;
        deliveryTypeBox.BeginUpdate();
        try
        {
            deliveryTypeBox.Items.Clear();
            foreach (string type in OneCutPlanDeliveryPolicy.SupportedTypes())
            {
                // The multiply type is left out whenever CanReadPlans is true for the current
                // account. All other supported types are always added.
                if (!OneCutOfficialCatalog.CanReadPlans(CurrentBackgroundAccount()) || type != "乘方投放") { deliveryTypeBox.Items.Add(type); }
            }
            // An item not in the list leaves SelectedIndex at -1, and the next line then falls
            // back to the first item.
            deliveryTypeBox.SelectedItem = selectedDeliveryType;
            if (deliveryTypeBox.SelectedIndex < 0 && deliveryTypeBox.Items.Count > 0) { deliveryTypeBox.SelectedIndex = 0; }
        }
        finally
        {
            deliveryTypeBox.EndUpdate();
            refreshingDeliveryTypeOptions = false;
        }
        deliveryTypeBox.AccessibleDescription = "投放方式：" + (string.IsNullOrWhiteSpace(deliveryTypeBox.Text) ? "未选择" : deliveryTypeBox.Text);
    }

    /// <summary>
    /// A remembered name and id are used only when settings have no saved account or the saved
    /// account matches the current one. With a background provider, the box holds plan objects of
    /// the current delivery type, deduplicated by trimmed id with the first kept. Otherwise it
    /// holds up to 200 distinct names from the shop-based provider.
    /// </summary>
    private void RefreshPlanOptions(bool preserveSelection)
    {
        if (planBox == null) { return; }
        OneCutAccountOption account = CurrentBackgroundAccount();
        bool hasSavedAccount = settings != null && !string.IsNullOrWhiteSpace(settings.UploadPlanAccountId);
        bool rememberedSelectionBelongsToAccount = !hasSavedAccount ||
            (account != null && string.Equals(settings.UploadPlanAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase));
        string previousName = rememberedSelectionBelongsToAccount
            ? (preserveSelection ? CurrentUploadPlan() : settings.UploadPlan)
            : string.Empty;
        string previousPlanId = rememberedSelectionBelongsToAccount
            ? StoredPlanIdForCurrentBackgroundAccount()
            : string.Empty;
        // The saved type is replaced below by the stored plan's own type when that id is listed. A
        // placeholder is then only created when the box shows the plan's real type.
        string previousDeliveryType = OneCutPlanDeliveryPolicy.Normalize(settings == null ? string.Empty : settings.UploadDeliveryType);
        List<OneCutPlanOption> backgroundOptions = new List<OneCutPlanOption>();
        List<string> options = new List<string>();
        try
        {
            if (backgroundPlanOptionsProvider != null)
            {
                IList<OneCutPlanOption> availablePlans = CurrentBackgroundPlanOptions();
                OneCutPlanOption storedPlan = availablePlans.FirstOrDefault(value => value != null &&
                    string.Equals(value.PlanId, previousPlanId, StringComparison.Ordinal));
                if (storedPlan != null)
                {
                    previousDeliveryType = OneCutPlanDeliveryPolicy.Normalize(storedPlan.DeliveryType);
                }
                // The filter uses whatever type the box shows at this moment, so the type box
                // needs to be refreshed before this list.
                backgroundOptions.AddRange(OneCutPlanDeliveryPolicy.Filter(availablePlans, CurrentUploadDeliveryType())
                    .Where(value => value != null && !string.IsNullOrWhiteSpace(value.PlanId) && !string.IsNullOrWhiteSpace(value.PlanName))
                    .GroupBy(value => value.PlanId.Trim(), StringComparer.Ordinal)
                    .Select(group => group.First()));
            }
            else if (planProvider != null && !string.IsNullOrWhiteSpace(CurrentUploadShop()))
            {
                options.AddRange((planProvider(CurrentUploadShop()) ?? Enumerable.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value)));
            }
        }
        catch (Exception ex)
        {
            // A failure while reading plans is logged, and the combo is still rebuilt from
            // whatever was collected before the failure.
            QianchuanDiagnostics.IgnoredExceptionLog.Write(
                ex,
                "OneCutFeature.cs:7754 OneCutDownloadForm.RefreshPlanOptions",
                null);
        }
        // In UI QA mode an empty result gets one placeholder name so the combo is not empty.
        if (Program.OneCutUiQaEnabled && backgroundOptions.Count == 0 && options.Count == 0) { options.Add("商品全域推广"); }
        // Distinct ignores case and keeps the first spelling. Take caps the list at 200 names.
        options = options.Distinct(StringComparer.OrdinalIgnoreCase).Take(200).ToList();
        refreshingPlanOptions = true;
        planBox.BeginUpdate();
        try
        {
            planBox.Items.Clear();
            if (backgroundPlanOptionsProvider != null)
            {
                foreach (OneCutPlanOption option in backgroundOptions) { planBox.Items.Add(option); }
                // Matching is by id first. A name is tried only when no id is remembered, so a
                // remembered id that is no longer listed never falls back to a same-named plan.
                OneCutPlanOption selectedBackgroundPlan = string.IsNullOrWhiteSpace(previousPlanId)
                    ? null
                    : backgroundOptions.FirstOrDefault(value => string.Equals(value.PlanId ?? string.Empty, previousPlanId, StringComparison.Ordinal));
                if (selectedBackgroundPlan == null && string.IsNullOrWhiteSpace(previousPlanId) && !string.IsNullOrWhiteSpace(previousName))
                {
                    selectedBackgroundPlan = backgroundOptions.FirstOrDefault(value => string.Equals(value.PlanName ?? string.Empty, previousName, StringComparison.OrdinalIgnoreCase));
                }
                if (selectedBackgroundPlan == null)
                {
                    // When the remembered plan is missing from the list, a placeholder marked
                    // IsCachedSelection keeps the selection visible. This needs a matching
                    // account, a known id and name, and a remembered type equal to the box's type.
                    // RetainBackgroundPlanList drops such placeholders, so they never reach a
                    // snapshot.
                    if (rememberedSelectionBelongsToAccount
                        && !string.IsNullOrWhiteSpace(previousDeliveryType)
                        && string.Equals(previousDeliveryType, CurrentUploadDeliveryType(), StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(previousPlanId)
                        && !string.IsNullOrWhiteSpace(previousName))
                    {
                        selectedBackgroundPlan = new OneCutPlanOption
                        {
                            AccountId = account == null ? string.Empty : account.AccountId,
                            PlanId = previousPlanId,
                            PlanName = previousName,
                            DeliveryType = previousDeliveryType,
                            IsCachedSelection = true
                        };
                        planBox.Items.Add(selectedBackgroundPlan);
                    }
                }
                // Without a match, the box is cleared so that no plan appears chosen.
                if (selectedBackgroundPlan != null) { planBox.SelectedItem = selectedBackgroundPlan; }
                else { planBox.SelectedIndex = -1; planBox.Text = string.Empty; }
            }
            else
            {
                foreach (string value in options) { planBox.Items.Add(value); }
                // The match ignores case, and First selects the list's own spelling of the name.
                if (!string.IsNullOrWhiteSpace(previousName) &&
                    options.Contains(previousName, StringComparer.OrdinalIgnoreCase))
                {
                    planBox.SelectedItem = options.First(value => string.Equals(value, previousName, StringComparison.OrdinalIgnoreCase));
                }
                else { planBox.SelectedIndex = -1; }
            }
        }
        finally
        {
            planBox.EndUpdate();
            refreshingPlanOptions = false;
        }
        // The count is the filtered list size and does not include a cached placeholder.
        planBox.AccessibleDescription = "可用计划 " + (backgroundPlanOptionsProvider != null ? backgroundOptions.Count : options.Count).ToString(CultureInfo.InvariantCulture) + "，当前 " + (string.IsNullOrWhiteSpace(CurrentUploadPlan()) ? "未选择" : CurrentUploadPlan());
        RefreshInputState();
    }

    private string CurrentUploadShop()
    {
        return shopBox == null ? string.Empty : (shopBox.Text ?? string.Empty).Trim();
    }

    private string CurrentUploadDeliveryType()
    {
        return deliveryTypeBox == null ? string.Empty : OneCutPlanDeliveryPolicy.Normalize(deliveryTypeBox.Text);
    }

    /// <summary>
    /// Prefers the selected plan object's trimmed name. Without one, it falls back to the box's
    /// free text, trimmed.
    /// </summary>
    private string CurrentUploadPlan()
    {
        OneCutPlanOption option = planBox == null ? null : planBox.SelectedItem as OneCutPlanOption;
        return option == null ? (planBox == null ? string.Empty : (planBox.Text ?? string.Empty).Trim()) : (option.PlanName ?? string.Empty).Trim();
    }

    /// <summary>
    /// Returns the saved plan id only when the saved plan account matches the current account id
    /// (ignoring case). Otherwise it returns empty, so an id from another account is never applied.
    /// </summary>
    private string StoredPlanIdForCurrentBackgroundAccount()
    {
        OneCutAccountOption account = CurrentBackgroundAccount();
        if (settings == null || account == null || string.IsNullOrWhiteSpace(account.AccountId) ||
            !string.Equals(settings.UploadPlanAccountId ?? string.Empty, account.AccountId, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        return (settings.UploadPlanId ?? string.Empty).Trim();
    }

    /// <summary>
    /// Resolves the plan to act on in this order: the selected object if it has an id, then the
    /// stored id found in the list with the current type, then the first plan with the box's name
    /// (ignoring case) and the current type. Returns null when none match.
    /// </summary>
    private OneCutPlanOption CurrentSelectedBackgroundPlan()
    {
        OneCutPlanOption selectedOption = planBox == null ? null : planBox.SelectedItem as OneCutPlanOption;
        if (selectedOption != null && !string.IsNullOrWhiteSpace(selectedOption.PlanId))
        {
            return selectedOption;
        }
        string storedPlanId = StoredPlanIdForCurrentBackgroundAccount();
        IList<OneCutPlanOption> availablePlans = CurrentBackgroundPlanOptions();
        if (!string.IsNullOrWhiteSpace(storedPlanId))
        {
            OneCutPlanOption planById = availablePlans.FirstOrDefault(value =>
                value != null
                && string.Equals(value.PlanId ?? string.Empty, storedPlanId, StringComparison.Ordinal)
                && OneCutPlanDeliveryPolicy.Matches(value, CurrentUploadDeliveryType()));
            if (planById != null)
            {
                return planById;
            }
        }
        string name = CurrentUploadPlan();
        return availablePlans.FirstOrDefault(value => value != null && string.Equals(value.PlanName ?? string.Empty, name, StringComparison.OrdinalIgnoreCase)
            && OneCutPlanDeliveryPolicy.Matches(value, CurrentUploadDeliveryType()));
    }

    /// <summary>
    /// Falls back to the stored id even when no plan resolved, so this can return an id while
    /// CurrentSelectedBackgroundPlan returns null.
    /// </summary>
    private string CurrentSelectedBackgroundPlanId()
    {
        OneCutPlanOption plan = CurrentSelectedBackgroundPlan();
        if (plan != null && !string.IsNullOrWhiteSpace(plan.PlanId))
        {
            return plan.PlanId.Trim();
        }
        return StoredPlanIdForCurrentBackgroundAccount();
    }

    /// <summary>
    /// Does nothing unless the account, the locked id and the current type's sync are all present.
    /// Presence resets the miss counter. Absence increments it, after first resetting if the
    /// account or plan differs from the tracked pair. Example: missing twice gives counts 1 then 2,
    /// and a later hit resets it to 0.
    /// </summary>
    private void UpdateLockedPlanVerification(OneCutAccountOption account)
    {
        string lockedPlanId = StoredPlanIdForCurrentBackgroundAccount();
        if (account == null || string.IsNullOrWhiteSpace(account.AccountId) ||
            string.IsNullOrWhiteSpace(lockedPlanId) || !CurrentBackgroundPlanSyncReady(account))
        {
            return;
        }
        bool samePlan = string.Equals(lockedPlanVerificationAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lockedPlanVerificationPlanId, lockedPlanId, StringComparison.Ordinal);
        // Checks the raw provider list, not the retained snapshot, so a plan kept only in the
        // snapshot still counts as missing.
        bool stillPresent = ReadBackgroundPlanOptions(account).Any(value =>
            value != null && string.Equals(value.PlanId ?? string.Empty, lockedPlanId, StringComparison.Ordinal)
            && OneCutPlanDeliveryPolicy.Matches(value, CurrentUploadDeliveryType()));
        if (stillPresent)
        {
            lockedPlanVerificationAccountId = account.AccountId;
            lockedPlanVerificationPlanId = lockedPlanId;
            lockedPlanMissingSuccessfulRefreshes = 0;
            return;
        }
        if (!samePlan)
        {
            lockedPlanVerificationAccountId = account.AccountId;
            lockedPlanVerificationPlanId = lockedPlanId;
            lockedPlanMissingSuccessfulRefreshes = 0;
        }
        // A new account or plan pair starts at 0 above, so its first miss counts as 1.
        lockedPlanMissingSuccessfulRefreshes++;
        backgroundPlanRefreshMessage = lockedPlanMissingSuccessfulRefreshes >= 2
            ? "已锁定计划连续两次未出现在千川已验证清单中；已暂停新自动上传，不会切换到其他计划。"
            : "已锁定计划未出现在本轮千川清单中；已保留选择，请核实后手动刷新。";
    }

    /// <summary>
    /// True only when the counter has reached two for the current account and current locked id. A
    /// change of either makes it false until new misses are counted.
    /// </summary>
    private bool LockedPlanHasRepeatedConfirmedAbsence()
    {
        OneCutAccountOption account = CurrentBackgroundAccount();
        string lockedPlanId = StoredPlanIdForCurrentBackgroundAccount();
        return account != null
            && !string.IsNullOrWhiteSpace(lockedPlanId)
            && lockedPlanMissingSuccessfulRefreshes >= 2
            && string.Equals(lockedPlanVerificationAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(lockedPlanVerificationPlanId, lockedPlanId, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null code or message becomes an empty string, and a null tone becomes "warning".
    /// </summary>
    private static OneCutUploadTargetUiState UploadTargetState(bool ready, bool accountReady, bool plansSynchronized, bool canSelectDeliveryType, bool canSelectPlan, string code, string message, string tone)
    {
        return new OneCutUploadTargetUiState
        {
            Ready = ready,
            AccountReady = accountReady,
            PlansSynchronized = plansSynchronized,
            CanSelectDeliveryType = canSelectDeliveryType,
            CanSelectPlan = canSelectPlan,
            Code = code ?? string.Empty,
            Message = message ?? string.Empty,
            Tone = tone ?? "warning"
        };
    }

    /// <summary>
    /// With per-type flags, this returns the flag for the box's current type, or any flag when the
    /// type is none of the three. Without them, the last successful refresh must belong to this
    /// account id and have a non-default time.
    /// </summary>
    private bool CurrentBackgroundPlanSyncReady(OneCutAccountOption account)
    {
        if (account == null) { return false; }
        if (account.PlanSyncStateKnown)
        {
            string currentType = CurrentUploadDeliveryType();
            if (string.Equals(currentType, "放量投放", StringComparison.OrdinalIgnoreCase))
            {
                return account.VolumePlansReady;
            }
            if (string.Equals(currentType, "控成本投放", StringComparison.OrdinalIgnoreCase))
            {
                return account.CostControlPlansReady;
            }
            if (string.Equals(currentType, "乘方投放", StringComparison.OrdinalIgnoreCase))
            {
                return account.MultiplyPlansReady;
            }
            return account.VolumePlansReady || account.CostControlPlansReady || account.MultiplyPlansReady;
        }
        if (!string.Equals(lastBackgroundPlanRefreshSucceededAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase)) { return false; }
        return lastBackgroundPlanRefreshSucceededAt != default(DateTime);
    }

    /// <summary>
    /// Prefers the account's own sync time when per-type state is known and the time is set. Next
    /// comes the last successful refresh time, if it was for this account. Otherwise the result is
    /// default(DateTime), which CurrentBackgroundPlanOptions replaces with the current time.
    /// </summary>
    private DateTime CurrentBackgroundPlanLastSyncedAt(OneCutAccountOption account)
    {
        if (account != null && account.PlanSyncStateKnown && account.PlanLastSyncedAt != default(DateTime))
        {
            return account.PlanLastSyncedAt;
        }
        return account == null || !string.Equals(lastBackgroundPlanRefreshSucceededAccountId, account.AccountId, StringComparison.OrdinalIgnoreCase) ? default(DateTime) : lastBackgroundPlanRefreshSucceededAt;
    }
}
}
