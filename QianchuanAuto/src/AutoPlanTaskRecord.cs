/*
 * Holds the records for auto-created plans, the shop and account context the page works in, and
 * the store-switcher options, all as plain settable properties. AutoPlanTaskDocument wraps a
 * schema version and the task list for storage. AutoPlanTaskProducts reads a task's products the
 * same way for both kinds of plan: the Products list when it has entries, otherwise a one-item
 * list built from ProductId and ProductNameSnapshot, so callers need not check which kind they
 * hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QianchuanAuto
{
    /// <summary>
    /// One plan to create, as kept in qianchuan_auto_plan_tasks_v1.json. A combined plan lists its
    /// products in Products (the first one is also ProductId); a single-product plan leaves it empty.
    /// </summary>
    internal sealed class AutoPlanTaskRecord
    {
        public string TaskId { get; set; }
        public string BatchId { get; set; }
        public int BatchSequence { get; set; }
        public string ShopKey { get; set; }
        public string PlatformShopId { get; set; }
        public string SessionSlot { get; set; }
        public string ShopName { get; set; }
        public string AdvertiserId { get; set; }
        public string ProductId { get; set; }
        public string ProductNameSnapshot { get; set; }
        public string ProductStatusSnapshot { get; set; }
        /// <summary>
        /// Null or empty for a single-product plan; AutoPlanTaskProducts.Members is how both forms
        /// are read.
        /// </summary>
        public List<AutoPlanTaskProduct> Products { get; set; }
        public List<string> SelectedMaterials { get; set; }
        public string DeliveryMode { get; set; }
        public decimal DailyBudget { get; set; }
        public decimal RoiTarget { get; set; }
        public string PlanName { get; set; }
        public string CreationStatus { get; set; }
        public string SubmissionStage { get; set; }
        public bool DispatchAttempted { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorReason { get; set; }
        public string AdId { get; set; }
        public bool AutoPauseAfterCreation { get; set; }
        public string PauseStatus { get; set; }
        public string PauseErrorReason { get; set; }
        public DateTime PauseManuallyReviewedAt { get; set; }
        public string BlockedByTaskId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime PublishedAt { get; set; }
        public DateTime RecoveryCheckedAt { get; set; }
    }

    internal sealed class AutoPlanTaskProduct
    {
        public string ProductId { get; set; }
        public string ProductName { get; set; }
    }

    /// <summary>The products of a task: its Products list, or its single ProductId.</summary>
    internal static class AutoPlanTaskProducts
    {
        /// <summary>
        /// A null task gives an empty list. A non-empty Products list wins over ProductId and has
        /// its null entries dropped, so a list holding only nulls yields nothing rather than
        /// falling back to ProductId. A blank ProductId with no Products also gives an empty list.
        /// Each call builds a new list, so callers may add or remove items without changing the
        /// task's own list.
        /// </summary>
        internal static List<AutoPlanTaskProduct> Members(AutoPlanTaskRecord task)
        {
            if (task == null) return new List<AutoPlanTaskProduct>();
            if (task.Products != null && task.Products.Count > 0) return task.Products.Where(p => p != null).ToList();
            if (string.IsNullOrWhiteSpace(task.ProductId)) return new List<AutoPlanTaskProduct>();
            return new List<AutoPlanTaskProduct> { new AutoPlanTaskProduct { ProductId = task.ProductId, ProductName = task.ProductNameSnapshot } };
        }

        /// <summary>
        /// Keeps the order of Members; a member with a null ProductId becomes an empty string
        /// rather than being skipped, so the count matches Members.
        /// </summary>
        internal static List<string> Ids(AutoPlanTaskRecord task)
        {
            return Members(task).Select(p => p.ProductId ?? string.Empty).ToList();
        }

        /// <summary>
        /// With zero or one member the task's ProductNameSnapshot is used as it stands, even for a
        /// one-entry Products list, and an empty string when there is no task or no snapshot. With
        /// more members the label is the count plus each name joined with 、, using the id when a
        /// name is blank: members named "x" and blank with id "42" give 合建2款：x、42.
        /// </summary>
        internal static string DisplayName(AutoPlanTaskRecord task)
        {
            List<AutoPlanTaskProduct> members = Members(task);
            if (members.Count <= 1) return task == null ? string.Empty : task.ProductNameSnapshot ?? string.Empty;
            return "合建" + members.Count + "款：" + string.Join("、", members.Select(p => string.IsNullOrWhiteSpace(p.ProductName) ? p.ProductId : p.ProductName));
        }
    }

    internal sealed class AutoPlanTaskDocument
    {
        public int SchemaVersion { get; set; }
        public List<AutoPlanTaskRecord> Tasks { get; set; }
    }

    /// <summary>The current shop and Qianchuan account as the host hands it to the auto-plan page.</summary>
    internal sealed class AutoPlanAccountContext
    {
        public string ShopKey { get; set; }
        public string ShopId { get; set; }
        public string ShopName { get; set; }
        public string SessionSlot { get; set; }
        public string AccountName { get; set; }
        public string AdvertiserId { get; set; }
        public string CatalogScopeKey { get; set; }
        public bool HasTrustedShopIdentity { get; set; }
        public bool QianchuanLoginReady { get; set; }
        public string LoginStatus { get; set; }
        public bool DouyinProductsReady { get; set; }
        public bool UseQianchuanProducts { get; set; }
        public bool ProductReadLoading { get; set; }
        public string ProductReadError { get; set; }
        public decimal TargetRoi { get; set; }
        public bool PlanStatusVerifying { get; set; }
        public bool ExistingPlanInventoryVerified { get; set; }
        public DateTime ExistingPlanInventorySyncedAt { get; set; }
        public string ExistingPlanInventoryLastError { get; set; }
        public int ExistingPlanInventoryLastProductCount { get; set; }
        /// <summary>Delivery type of the platform plan that already uses each product, by product id.</summary>
        public Dictionary<string, string> ExistingPlanTypeByProductId { get; set; }

        public AutoPlanAccountContext()
        {
            // Ordinal comparison, so a product id matches only by exact, case-sensitive text.
            ExistingPlanTypeByProductId = new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>One shop offered in the page's store switcher.</summary>
    internal sealed class AutoPlanStoreOption
    {
        public string ShopKey { get; set; }
        public string ShopName { get; set; }
        public string AccountName { get; set; }
        public string AdvertiserId { get; set; }
        public bool LoginReady { get; set; }
        public string LoginStatus { get; set; }
    }

    internal enum CatalogLoadState { Idle, Loading, Ready, Failed }
}
