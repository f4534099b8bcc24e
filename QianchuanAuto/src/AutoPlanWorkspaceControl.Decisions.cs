/*
 * Drives the auto-plan workspace's product list and publish checks: it filters and pages the
 * products, keeps the scope controls in step, decides for each product whether a plan may be
 * created, and builds the preview and the end-of-batch summary. EnsureProductDecisionsMatchAccount
 * recomputes each view's Decision, CanCreate, plan-state fields and Selected flag from local task
 * records and the account snapshot. UpdatePreview, SelectedProductsForPublication and
 * MatchesWebPublishSelection read those results, so decisions need refreshing before they are
 * used. Selection is held both on each view and in selectedByIdentity, and a product counts for
 * publication only when both say selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace QianchuanAuto
{
    internal sealed partial class AutoPlanWorkspaceControl : UserControl
    {
        /// <summary>
        /// Returns productViews itself when the query is blank. Otherwise it keeps views whose name
        /// contains the trimmed query (culture-aware, case-insensitive) or whose Id contains it
        /// (ordinal, case-insensitive); a null name or Id is treated as empty. The result is a lazy
        /// query and is re-evaluated on each enumeration.
        /// </summary>
        private IEnumerable<AutoPlanProductView> FilteredProductViews()
        {
            // While the placeholder is showing, the box holds placeholder text, so the query is
            // forced empty rather than read from the box.
            string query = searchPlaceholderActive || searchBox == null ? "" : (searchBox.Text ?? "").Trim();
            return string.IsNullOrWhiteSpace(query)
                ? productViews
                : productViews.Where(view =>
                    (view.Product.Name ?? "").IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0
                    || (view.Product.Id ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Resets to page one because the old page number may lie past the end of the newly
        /// filtered list.
        /// </summary>
        private void ApplyProductFilter()
        {
            productCurrentPage = 1;
            RenderProducts();
        }

        /// <summary>
        /// Rebuilds the pager from scratch for filteredCount items: a previous arrow, pages 1 to 3,
        /// then either page 4 (exactly four pages) or an ellipsis and the last page (more than four
        /// pages), then a next arrow. For example, with seven pages the buttons are ‹ 1 2 3 … 7 ›;
        /// a middle page such as 5 gets no numbered button and is reached with the arrows.
        /// </summary>
        private void RefreshProductPagination(int filteredCount)
        {
            if (productPagination == null)
            {
                return;
            }

            // Never below one, so an empty list still shows page one: 0 items gives Ceiling(0) =
            // 0, which is raised to 1.
            int totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)ProductPageSize));
            // Clamps the current page into 1..totalPages so a shrinking filter cannot leave it
            // beyond the last page.
            productCurrentPage = Math.Max(1, Math.Min(productCurrentPage, totalPages));
            List<Control> controls = new List<Control>();
            productPagination.SuspendLayout();
            try
            {
                // The children are copied first because Controls.Clear only detaches them. Each
                // old button is then disposed so its window handle is released.
                Control[] oldControls = productPagination.Controls.Cast<Control>().ToArray();
                productPagination.Controls.Clear();
                foreach (Control oldControl in oldControls)
                {
                    oldControl.Dispose();
                }
                // Disabled on page one. Its handler decrements the page and re-renders, so this
                // method runs again with the new page.
                controls.Add(CreateProductPageButton("‹", productCurrentPage > 1, false,
                    () => { productCurrentPage--; RenderProducts(); }));
                List<int> visiblePages = new List<int>();
                for (int page = 1; page <= Math.Min(3, totalPages); page++)
                {
                    visiblePages.Add(page);
                }
                if (totalPages > 4)
                {
                    visiblePages.Add(totalPages);
                }
                else if (totalPages == 4)
                {
                    visiblePages.Add(4);
                }
                foreach (int pageNumber in visiblePages.Distinct())
                {
                    // An ellipsis appears only before the last page, and only when pages 4..last-1
                    // are hidden.
                    if (totalPages > 4 && pageNumber == totalPages)
                    {
                        controls.Add(CreateProductPageText("…"));
                    }
                    // Each click handler captures its own page number through targetPage.
                    int targetPage = pageNumber;
                    controls.Add(CreateProductPageButton(
                        targetPage.ToString(System.Globalization.CultureInfo.InvariantCulture), true,
                        targetPage == productCurrentPage, () => { productCurrentPage = targetPage; RenderProducts(); }));
                }
                controls.Add(CreateProductPageButton("›", productCurrentPage < totalPages, false,
                    () => { productCurrentPage++; RenderProducts(); }));
                // The list is built in visual order (‹, pages, ›) but added last-first. The
                // resulting on-screen order depends on how productPagination lays out its
                // children.
                for (int i = controls.Count - 1; i >= 0; i--)
                {
                    productPagination.Controls.Add(controls[i]);
                }
            }
            finally
            {
                // Resumed in finally so layout is not left suspended if building a control throws.
                productPagination.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Builds the non-clickable ellipsis, with the same 48-pixel height and 12-pixel right
        /// margin as the page buttons.
        /// </summary>
        private static Control CreateProductPageText(string text)
        {
            return new Label
            {
                Text = text,
                Width = 56,
                Height = 48,
                Margin = new Padding(0, 0, 12, 0),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = AppTheme.Font(8.8f, FontStyle.Regular),
                ForeColor = AutoPlanMutedText
            };
        }

        /// <summary>
        /// Builds a fixed 48×48 pager button on top of CreateButton. The selected page gets weight
        /// 700 and primary text and border colours. The arrow glyphs get 13pt instead of 8.8pt. A
        /// null action leaves the button with no click handler.
        /// </summary>
        private static RoundedButton CreateProductPageButton(string text, bool enabled, bool selected, Action action)
        {
            RoundedButton button = CreateButton(text, false);
            button.Dock = DockStyle.None;
            button.Size = new Size(48, 48);
            button.Margin = new Padding(0, 0, 12, 0);
            button.Radius = 7;
            button.Enabled = enabled;
            bool arrowGlyph = string.Equals(text, "‹", StringComparison.Ordinal) ||
                string.Equals(text, "›", StringComparison.Ordinal);
            button.Font = AppTheme.WeightedFont(arrowGlyph ? 13f : 8.8f,
                selected ? 700 : 500);
            button.BackColor = AppTheme.Panel;
            button.ForeColor = selected ? AutoPlanPrimary : AutoPlanBodyText;
            button.BorderColor = selected ? AutoPlanPrimary : AutoPlanInputLine;
            button.HoverBackColor = Color.FromArgb(247, 250, 255);
            if (action != null)
            {
                button.Click += (sender, args) => action();
            }
            return button;
        }

        /// <summary>
        /// A blank scope is ignored. Otherwise the scope is pushed into both scope combo boxes and
        /// the scope buttons, then applied to the products.
        /// </summary>
        private void SyncScope(string scope)
        {
            if (string.IsNullOrWhiteSpace(scope))
            {
                return;
            }

            // syncingScopeControls is true only while the controls are being set, and finally
            // clears it even if one setter throws. ApplyScopeSelection runs after it is cleared.
            syncingScopeControls = true;
            try
            {
                tableScopeBox.SelectedItem = scope;
                ruleScopeBox.SelectedItem = scope;
                foreach (KeyValuePair<string, RoundedButton> pair in scopeButtonsByName)
                {
                    // Only the button whose key equals scope exactly gets the active style; if no
                    // key matches, every button gets the inactive style.
                    ApplyScopeButtonStyle(pair.Value, string.Equals(pair.Key, scope, StringComparison.Ordinal));
                }
            }
            finally
            {
                syncingScopeControls = false;
            }

            ApplyScopeSelection(scope);
        }

        /// <summary>
        /// Recomputes every view's Selected flag for the given scope, records it in
        /// selectedByIdentity, then re-renders and refreshes the preview. An unrecognised scope
        /// leaves each flag unchanged but still writes it back.
        /// </summary>
        private void ApplyScopeSelection(string scope)
        {
            // The current product is the grid's current row by default. A view whose Identity
            // matches webCurrentProductIdentity (case-insensitive) takes priority when one is
            // found.
            AutoPlanProductView currentViewBox = null;
            if (productGrid != null && productGrid.CurrentRow != null)
            {
                currentViewBox = productGrid.CurrentRow.Tag as AutoPlanProductView;
            }
            if (!string.IsNullOrWhiteSpace(webCurrentProductIdentity))
            {
                AutoPlanProductView preferred = productViews.FirstOrDefault(view =>
                    view != null && string.Equals(view.Identity, webCurrentProductIdentity, StringComparison.OrdinalIgnoreCase));
                if (preferred != null)
                {
                    currentViewBox = preferred;
                }
            }

            foreach (AutoPlanProductView view in productViews)
            {
                if (scope == "当前商品")
                {
                    // Only the single current view is selected, and only if it can be created;
                    // when no current view exists, nothing is selected.
                    view.Selected = view.CanCreate && currentViewBox != null &&
                        object.ReferenceEquals(view, currentViewBox);
                }
                else if (scope == "符合条件商品")
                {
                    view.Selected = view.CanCreate;
                }
                else if (scope == "全部出售中")
                {
                    view.Selected = view.CanCreate && IsSelling(view.Product.Status);
                }
                else if (scope == "勾选商品")
                {
                    bool recorded;
                    // In separate-plan mode, ineligible views are forced off. Otherwise the
                    // recorded choice is restored, and a view with no record becomes unselected.
                    // In combined mode, ineligible products keep their recorded choice.
                    view.Selected = (!combineSelectedProducts && !view.CanCreate) ||
                        !selectedByIdentity.TryGetValue(view.Identity ?? string.Empty, out recorded)
                        ? false
                        : recorded;
                }

                // Views with a null Identity share the empty-string key, so their records
                // overwrite one another.
                selectedByIdentity[view.Identity ?? string.Empty] = view.Selected;
            }

            RenderProducts();
            UpdatePreview();
        }

        /// <summary>
        /// Falls back to the checked-products scope when the rule scope box is missing or blank.
        /// </summary>
        private string CurrentScope()
        {
            return ruleScopeBox == null || string.IsNullOrWhiteSpace(ruleScopeBox.Text)
                ? "勾选商品"
                : ruleScopeBox.Text;
        }

        /// <summary>
        /// Recomputes decisions for the current account, writes the total, eligible and skipped
        /// counts, refreshes the preview, and re-renders the grid only when it already holds rows.
        /// </summary>
        private void UpdateProductDecisionsAndPreview()
        {
            AutoPlanAccountContext account = CurrentAccount();
            EnsureProductDecisionsMatchAccount(account);
            productTotalValue.Text = productViews.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            eligibleValue.Text = productViews.Count(view => view.CanCreate).ToString(System.Globalization.CultureInfo.InvariantCulture);
            skippedValue.Text = productViews.Count(view => !view.CanCreate).ToString(System.Globalization.CultureInfo.InvariantCulture);
            UpdatePreview();
            if (productGrid != null && productGrid.Rows.Count > 0)
            {
                RenderProducts();
            }
        }

        /// <summary>
        /// For each non-null view, derives the local plan count, existing plan type, pending flags,
        /// decision, eligibility and display text from active local tasks and the account snapshot.
        /// It also edits publishStatusByIdentity and selectedByIdentity. It returns true when any
        /// view's decision, eligibility or selection changed.
        /// </summary>
        private bool EnsureProductDecisionsMatchAccount(AutoPlanAccountContext account)
        {
            bool changed = false;
            foreach (AutoPlanProductView view in productViews.Where(item => item != null))
            {
                // Sorted newest first by the later of PublishedAt and CreatedAt, so FirstOrDefault
                // below picks the most recent confirmed creation.
                List<AutoPlanTaskRecord> localAttempts = tasks.Where(task =>
                    IsActiveAutoPlanTask(task, account) &&
                    TaskMatchesIdentity(task, view.Identity))
                    .OrderByDescending(task => task.PublishedAt > task.CreatedAt ? task.PublishedAt : task.CreatedAt)
                    .ToList();
                view.CreatedLocalPlanCount = localAttempts.Count;
                view.ExistingPlanType = ResolvePlatformExistingPlanType(account, view.Product);
                AutoPlanTaskRecord confirmedLocal = localAttempts.FirstOrDefault(HasConfirmedAutoPlanCreation);
                if (confirmedLocal != null)
                {
                    // The platform type wins only when it is non-blank and the inventory sync time
                    // is at or after the creation time, compared in UTC. For example, a creation
                    // at 10:05 with a sync at 10:00 keeps the local delivery mode; a sync at 10:10
                    // that reports a type keeps the platform value.
                    bool platformSnapshotRefreshed = !string.IsNullOrWhiteSpace(view.ExistingPlanType) &&
                        account != null &&
                        account.ExistingPlanInventorySyncedAt.ToUniversalTime() >=
                        (confirmedLocal.PublishedAt > confirmedLocal.CreatedAt
                            ? confirmedLocal.PublishedAt
                            : confirmedLocal.CreatedAt).ToUniversalTime();
                    if (!platformSnapshotRefreshed)
                    {
                        // A confirmed local creation stands in for the platform
                        // plan type until a newer platform snapshot is available.
                        view.ExistingPlanType = NormalizeAutoPlanDeliveryMode(confirmedLocal.DeliveryMode);
                    }
                }
                view.PendingLocalPlanConfirmation = localAttempts.Any(AutoPlanMultiBatch.NeedsReview);
                // A sync time equal to default(DateTime) means the inventory has never been
                // synced.
                view.HasPlanInventorySnapshot = account != null && account.ExistingPlanInventorySyncedAt != default(DateTime);
                // Verification is pending while any plan-status refresh runs, while a manual
                // refresh is queued for this account, or while the account's inventory is
                // unverified. A null account can only become pending through the first two.
                view.PendingPlanInventoryVerification = planStatusRefreshing ||
                    manualRefreshQueue.Contains(AccountIdentity(account), "refreshPlanStatuses") ||
                    (account != null && !account.ExistingPlanInventoryVerified);
                // A local success marker is cleared only when the inventory is verified, the
                // platform reports no plan type, and no active local attempt exists.
                if (account != null && account.ExistingPlanInventoryVerified &&
                    string.IsNullOrWhiteSpace(view.ExistingPlanType) &&
                    localAttempts.Count == 0)
                {
                    string localStatus;
                    if (publishStatusByIdentity.TryGetValue(view.Identity, out localStatus) &&
                        (localStatus == "发布成功" || localStatus == "已创建，暂停待确认" || localStatus == "待人工确认"))
                    {
                        // The verified platform inventory is now authoritative.
                        // Remove the temporary local-success marker so stale UI
                        // state cannot override an empty platform plan list.
                        publishStatusByIdentity.Remove(view.Identity);
                    }
                }
                // While verification is pending, DetermineDecision is skipped. The text says a
                // refresh is under way if one is running, queued or the account reports
                // PlanStatusVerifying, and asks for a retry otherwise.
                string decision = view.PendingPlanInventoryVerification
                    ? (planStatusRefreshing || manualRefreshQueue.Contains(AccountIdentity(account), "refreshPlanStatuses") || (account != null && account.PlanStatusVerifying)
                        ? "正在刷新计划状态"
                        : "计划状态读取失败，请刷新重试")
                    : DetermineDecision(view, account);
                // Only the exact create decision makes a view eligible; every other message blocks
                // creation.
                bool eligible = string.Equals(decision, "可创建", StringComparison.Ordinal);
                if (!string.Equals(view.Decision, decision, StringComparison.Ordinal) ||
                    view.CanCreate != eligible)
                {
                    changed = true;
                }
                view.Decision = decision;
                view.CanCreate = eligible;
                // Keep existing-plan state separate from create-eligibility.
                // A created or in-progress local plan makes this product
                // unavailable for automatic creation, but it is not "no plan".
                view.ExistingPlanDisplay = string.IsNullOrWhiteSpace(view.ExistingPlanType) &&
                    !view.PendingLocalPlanConfirmation && !view.PendingPlanInventoryVerification
                    ? "未创建"
                    : PlanStatusDisplay(view);
                // In separate-plan mode a blocked product cannot stay selected. Combined mode
                // leaves the selection alone.
                if (!eligible && !combineSelectedProducts)
                {
                    if (view.Selected)
                    {
                        changed = true;
                    }
                    view.Selected = false;
                }
                selectedByIdentity[view.Identity ?? string.Empty] = view.Selected;
            }
            return changed;
        }

        /// <summary>
        /// Returns the first blocking reason in a fixed order: shop/account mismatch, unfinished
        /// product sync, login, fallback product on a catalogue account, platform or shop
        /// eligibility and stock, pending local confirmation; only then create. For example, zero
        /// stock together with a pending confirmation reports the stock message.
        /// </summary>
        private string DetermineDecision(AutoPlanProductView view, AutoPlanAccountContext account)
        {
            if (view == null || view.Product == null || !ProductMatchesAccount(view.Product, account))
            {
                return "店铺或账户不匹配";
            }
            if (productSyncPreview)
            {
                return "商品同步尚未完成";
            }
            // Past this check, account is non-null, because LoginBlockingDecision returns a
            // non-empty message for null.
            string loginDecision = LoginBlockingDecision(account);
            if (!string.IsNullOrWhiteSpace(loginDecision))
            {
                return loginDecision;
            }
            if (account.UseQianchuanProducts && view.Product.AutoPlanDouyinFallback)
            {
                return "可投资格待核实，请刷新计划状态";
            }
            if (!string.IsNullOrEmpty(view.Product.QianchuanCatalogScope) &&
                !view.Product.AutoPlanDouyinFallback)
            {
                // Products from the ad platform's catalogue are judged by the
                // platform's delivery eligibility rather than the shop status.
                if (!view.Product.QianchuanCanDeliver)
                {
                    return "千川限制投放";
                }
                // For catalogue products, stock blocks only when it is known, so unknown stock
                // never reports a shortage.
                if (view.Product.QianchuanStockKnown && view.Product.Stock <= 0)
                {
                    return "库存不足";
                }
            }
            else
            {
                if (!IsSelling(view.Product.Status))
                {
                    return "商品未出售";
                }
                // Shop products are blocked whenever stock is zero or negative.
                if (view.Product.Stock <= 0)
                {
                    return "库存不足";
                }
            }
            if (view.PendingLocalPlanConfirmation || view.PendingPlanInventoryVerification)
            {
                return "计划读取未完成，请刷新计划状态或查看发布记录";
            }
            return "可创建";
        }

        /// <summary>
        /// An empty string means login does not block. A ready login blocks only until the shop
        /// identity is trusted. Otherwise status text containing an expiry or re-login keyword asks
        /// for a new login, and this is checked before the trusted-identity fallback. A trusted
        /// identity without a ready login waits for account confirmation; anything else asks the
        /// user to log in.
        /// </summary>
        private static string LoginBlockingDecision(AutoPlanAccountContext account)
        {
            if (account == null)
            {
                return "请先登录千川";
            }

            if (account.QianchuanLoginReady)
            {
                return account.HasTrustedShopIdentity
                    ? string.Empty
                    : "正在确认店铺身份";
            }

            string status = (account.LoginStatus ?? string.Empty).Trim();
            if (status.Contains("失效") ||
                status.Contains("过期") ||
                status.Contains("重新登录"))
            {
                return "请重新登录千川";
            }

            return account.HasTrustedShopIdentity
                ? "千川账户待确认"
                : "请先登录千川";
        }

        /// <summary>
        /// True only for the two log-in prompts, not for the identity-confirmation or
        /// account-pending messages.
        /// </summary>
        private static bool IsLoginPromptDecision(string decision)
        {
            return string.Equals(decision, "请先登录千川", StringComparison.Ordinal) ||
                string.Equals(decision, "请重新登录千川", StringComparison.Ordinal);
        }

        /// <summary>
        /// Runs four fixed cases through LoginBlockingDecision, throws InvalidOperationException at
        /// the first mismatch, and returns a fixed tag when all pass. The third case's status holds
        /// both an expiry and a re-login keyword.
        /// </summary>
        internal static string RunLoginDecisionConsistencySelfTests()
        {
            if (!string.IsNullOrEmpty(LoginBlockingDecision(new AutoPlanAccountContext
            {
                QianchuanLoginReady = true,
                HasTrustedShopIdentity = true,
                LoginStatus = "千川登录正常"
            })))
            {
                throw new InvalidOperationException("ready account emitted a login prompt");
            }

            if (!string.Equals(LoginBlockingDecision(new AutoPlanAccountContext
            {
                QianchuanLoginReady = true,
                HasTrustedShopIdentity = false
            }), "正在确认店铺身份", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("ready account identity confirmation mismatch");
            }

            if (!string.Equals(LoginBlockingDecision(new AutoPlanAccountContext
            {
                QianchuanLoginReady = false,
                HasTrustedShopIdentity = true,
                LoginStatus = "登录失效 / 请重新登录"
            }), "请重新登录千川", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("expired account relogin prompt mismatch");
            }

            if (!string.Equals(LoginBlockingDecision(null),
                "请先登录千川", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("missing account login prompt mismatch");
            }

            return "auto-plan-login-decision-consistency";
        }

        /// <summary>
        /// In combined mode the plan count is combinedPlanCount only when 2 to 30 products are
        /// selected and all are eligible, and 0 otherwise. In separate mode it is eligible ×
        /// PlansPerProduct. For example, 4 selected with PlansPerProduct 2 gives 8 plans, and a
        /// daily budget of 300 shows a total of ¥2,400.
        /// </summary>
        private void UpdatePreview()
        {
            if (previewSelectedValue == null)
            {
                return;
            }

            List<AutoPlanProductView> selected = SelectedProductsForPublication();
            int eligibleCount = selected.Count(view => view.CanCreate);
            int planCount = combineSelectedProducts
                ? selected.Count >= 2 &&
                  selected.Count <= 30 &&
                  eligibleCount == selected.Count
                    ? combinedPlanCount
                    : 0
                : eligibleCount * PlansPerProduct;
            // A missing budget box counts as a budget of 0, so both budget figures show ¥0.
            decimal daily = dailyBudgetBox == null ? 0M : dailyBudgetBox.Value;
            previewSelectedValue.Text = selected.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "个";
            previewPlanValue.Text = planCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "个";
            // In separate mode the selection holds only eligible views, so this count can be
            // non-zero only in combined mode.
            previewSkippedValue.Text = selected.Count(view => !view.CanCreate).ToString(System.Globalization.CultureInfo.InvariantCulture) + "个";
            previewBudgetValue.Text = "¥" + daily.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            previewTotalBudgetValue.Text = "¥" + (planCount * daily).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            previewInitialStateValue.Text = autoPauseAfterCreation ? "已暂停（待素材）" : "创建后立即投放";
            string mode = deliveryModeBox == null || string.IsNullOrWhiteSpace(deliveryModeBox.Text)
                ? "放量投放" : deliveryModeBox.Text;
            generateTasksButton.Text = publishing
                ? "正在发布，请勿重复操作…"
                : planCount > 0
                    ? "发布 " + planCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                      " 个" + ShortAutoPlanDeliveryMode(mode) + "计划"
                    : "发布计划";
            // Enabled only when no publish is running, no confirmation is open, batch writes are
            // on, and the plan count is between 1 and MaxPlansPerBatch.
            generateTasksButton.Enabled = !publishing && !publicationConfirmationOpen &&
                BatchWritesEnabled && planCount > 0 &&
                planCount <= AutoPlanMultiBatch.MaxPlansPerBatch;
            UpdateSelectionFooter();
        }

        /// <summary>
        /// Returns quietly when the page or the named footer label is missing. The counts cover
        /// every view, not just publishable ones.
        /// </summary>
        private void UpdateSelectionFooter()
        {
            if (page == null)
            {
                return;
            }
            System.Windows.Forms.Label footer = FindControlByName(page, "AutoPlanSelectionFooter") as System.Windows.Forms.Label;
            if (footer == null)
            {
                return;
            }
            footer.Text = "已选择 " + productViews.Count(view => view.Selected)
                .ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " / " + productViews.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 个商品";
            System.Windows.Forms.LinkLabel link = footer as System.Windows.Forms.LinkLabel;
            if (link != null)
            {
                string selectedText = productViews.Count(view => view.Selected)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The link starts at index 4, just after the three-character prefix and its space,
                // and spans the digits of the count; for example, 12 selected gives LinkArea(4,
                // 2).
                link.LinkArea = new System.Windows.Forms.LinkArea(4, selectedText.Length);
            }
        }

        /// <summary>
        /// A view qualifies only when its Selected flag is set and its selectedByIdentity record is
        /// true. In separate-plan mode it must also be creatable. A missing or false record
        /// excludes it.
        /// </summary>
        private List<AutoPlanProductView> SelectedProductsForPublication()
        {
            return productViews.Where(view =>
                view != null &&
                (combineSelectedProducts || view.CanCreate) &&
                view.Selected &&
                selectedByIdentity.TryGetValue(view.Identity ?? string.Empty, out bool selected) &&
                selected).ToList();
        }

        /// <summary>
        /// Decisions are recomputed first so the comparison uses the current account. The payload
        /// must then match the combine mode, carry a non-blank shop key equal to the account
        /// identity (case-insensitive), and list a non-empty identity set equal to the publishable
        /// selection. Duplicate identities in the payload collapse, but any missing or extra one
        /// causes a rejection.
        /// </summary>
        private bool MatchesWebPublishSelection(Dictionary<string, object> payload)
        {
            EnsureProductDecisionsMatchAccount(CurrentAccount());
            string shopKey = WebPayloadText(payload, "shopKey");
            HashSet<string> identities = new HashSet<string>(
                WebPayloadStrings(payload, "identities"), StringComparer.OrdinalIgnoreCase);
            List<AutoPlanProductView> selected = SelectedProductsForPublication();
            return WebPayloadBool(payload, "combineSelectedProducts") == combineSelectedProducts &&
                !string.IsNullOrWhiteSpace(shopKey) &&
                string.Equals(shopKey, AccountIdentity(CurrentAccount()), StringComparison.OrdinalIgnoreCase) &&
                identities.Count > 0 &&
                identities.SetEquals(selected.Select(view => view.Identity));
        }

        /// <summary>
        /// Turns a raw skip reason into operator text. A blank reason gets a generic prompt, and
        /// the exact existing-plan code maps to its own phrase. Otherwise, code labels with their
        /// values are removed, then identifier-like ASCII tokens and numbers of four or more
        /// digits, then empty brackets, then edge punctuation. For example, "商品已下架 (code:
        /// ITEM_OFFLINE)" becomes "商品已下架".
        /// </summary>
        internal static string AutoPlanSkipReasonText(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return "未记录跳过原因，请查看记录核实";
            }

            string readable = reason.Trim();
            if (string.Equals(readable, "PLAN_ALREADY_EXISTS", StringComparison.OrdinalIgnoreCase))
            {
                // The platform's internal "single product already has a plan"
                // code belongs in diagnostics, never in the operator-facing
                // publish summary.  Phrase it as the user's actionable state.
                return "已有计划";
            }

            // Remove internal key/value diagnostics such as:
            // QIANCHUAN_LIST_SIGNATURE_MISSING_DURING_PUBLICATION 错误码: PLAN_ALREADY_EXISTS
            // while preserving a human-readable skip explanation.
            readable = Regex.Replace(readable,
                @"(?:错误码|内部码|状态码|代码|error\s*code|code)\s*[:：=]?\s*[A-Za-z0-9_-]+",
                "", RegexOptions.IgnoreCase);
            // This pass also removes ordinary English words, so a purely English reason ends at
            // the fallback text below.
            readable = Regex.Replace(readable, @"[A-Za-z_][A-Za-z0-9_.:/=-]*|\d{4,}", "");
            readable = Regex.Replace(readable, @"[（(\[【]\s*[）)\]】]", "");
            readable = readable.Trim(' ', '\r', '\n', '\t', ':', '：', ';', '；', ',', '，', '。', '-',
                '(', ')', '（', '）');
            // U+4E00 to U+9FFF is the CJK Unified Ideographs block; a result without any such
            // character is replaced.
            if (!Regex.IsMatch(readable, @"[\u4e00-\u9fff]"))
            {
                return "未提供可识别的跳过原因，请查看诊断记录核实";
            }
            return readable;
        }

        /// <summary>
        /// Counts batch rows by CreationStatus and builds one sentence with its parts in a fixed
        /// order, or a no-results sentence for an empty batch. A paused-awaiting-confirmation row
        /// with a stable AdId counts both as created and as pending pause review. Statuses not
        /// listed here are not counted anywhere.
        /// </summary>
        internal static string BuildCompletedPublishSummary(IList<AutoPlanTaskRecord> batch,
            out bool warning)
        {
            List<AutoPlanTaskRecord> created = batch.Where(item => item != null &&
                (item.CreationStatus == "发布成功" || item.CreationStatus == "创建成功" ||
                    (item.CreationStatus == "已创建，暂停待确认" && AutoPlanPacketContract.IsStableId(item.AdId)))).ToList();
            // Paused plans are counted only among rows already counted as created.
            int paused = created.Count(item => item.PauseStatus == "暂停成功");
            // Keep every uncertain state separate so manual review and
            // unsubmitted rows are not reported as plain creation failures.
            int reviewCount = batch.Count(item => item != null && string.Equals(
                item.CreationStatus, "待人工确认", StringComparison.Ordinal));
            int failed = batch.Count(item => item != null &&
                (item.CreationStatus == "发布失败" || item.CreationStatus == "未建成" ||
                    item.CreationStatus == "执行失败"));
            int cancelled = batch.Count(item => item != null &&
                (item.CreationStatus == "已取消" || item.CreationStatus == "未发送"));
            int skipped = batch.Count(item => item != null && item.CreationStatus == "已跳过");
            int pauseManualReview = batch.Count(item => item != null &&
                item.CreationStatus == "已创建，暂停待确认");
            // Any failure, review, cancelled or pause-pending row sets warning; created, paused
            // and skipped rows alone do not.
            warning = failed > 0 || reviewCount > 0 || cancelled > 0 || pauseManualReview > 0;
            List<string> parts = new List<string>();
            if (created.Count > 0)
            {
                parts.Add("已建好 " + created.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划");
            }
            if (paused > 0)
            {
                parts.Add("已确认暂停 " + paused.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划");
            }
            if (failed > 0)
            {
                parts.Add(failed.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划没建成，请查看记录中的原因");
            }
            if (reviewCount > 0)
            {
                parts.Add(reviewCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划结果待确认，请先到千川核实，不要重复创建");
            }
            if (pauseManualReview > 0)
            {
                parts.Add(pauseManualReview.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划已建好，但暂停待确认，请先到千川核实");
            }
            if (cancelled > 0)
            {
                parts.Add(cancelled.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个计划还没提交");
            }
            if (skipped > 0)
            {
                // Show skip reasons in readable form, grouped by reason.
                var reasons = batch.Where(item => item != null && item.CreationStatus == "已跳过")
                    .Select(item => AutoPlanSkipReasonText(item.ErrorReason))
                    .GroupBy(text => text, StringComparer.Ordinal);
                // GroupBy keeps groups in order of first appearance. For example, two rows with
                // the existing-plan code give the part "已有计划：2 个".
                IEnumerable<string> reasonParts = reasons.Select(group => group.Key + "：" +
                    group.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) + " 个");
                parts.Add("跳过 " + skipped.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    " 个（" + String.Join("；", reasonParts) + "）");
            }
            return "本批发布完成：" + (parts.Count == 0 ? "暂无处理结果" : String.Join("；", parts)) + "。";
        }

        /// <summary>
        /// Shows the batch summary in success or warning colour, but a pending journal load error
        /// replaces it and the failure colour is used.
        /// </summary>
        private void UpdateCompletedPublishSummary(IList<AutoPlanTaskRecord> batch)
        {
            bool warning;
            taskActionStatusLabel.Text = BuildCompletedPublishSummary(batch, out warning);
            taskActionStatusLabel.ForeColor = warning ? AutoPlanWarning : AutoPlanSuccess;
            if (!string.IsNullOrWhiteSpace(taskJournalLoadError))
            {
                taskActionStatusLabel.Text = taskJournalLoadError;
                taskActionStatusLabel.ForeColor = AutoPlanFailure;
            }
        }
    }
}
