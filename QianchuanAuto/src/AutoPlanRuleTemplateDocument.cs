/*
 * Defines plain data shapes for two documents, each carrying a schema version. The first is a rule
 * template holding plan counts, budget, ROI target, delivery settings and rule strings. The second
 * is a material index that lists job directories and, for each job, its material files. The index
 * records pair paths with UTC tick timestamps and a request length, so they can be compared with
 * the file system later. Each list property starts empty in its constructor.
 */
using System;
using System.Collections.Generic;

namespace QianchuanAuto
{
    internal sealed class AutoPlanRuleTemplateDocument
    {
        public int SchemaVersion { get; set; }
        public string Scope { get; set; }
        public int PlansPerProduct { get; set; }
        public int CombinedPlanCount { get; set; }
        public bool CombineSelectedProducts { get; set; }
        public string DeliveryMode { get; set; }
        /// <summary>
        /// Decimal keeps budget and ROI values exact in base ten, avoiding binary floating-point
        /// rounding.
        /// </summary>
        public decimal DailyBudget { get; set; }
        public decimal RoiTarget { get; set; }
        public string DeliveryTime { get; set; }
        public string MaterialRule { get; set; }
        public string NamingRule { get; set; }
        /// <summary>
        /// This is nullable, so a value that was never set stays distinct from an explicit false.
        /// </summary>
        public bool? AutoPauseAfterCreation { get; set; }
    }

    internal sealed class AutoPlanMaterialIndexDocument
    {
        public int SchemaVersion { get; set; }
        public string MaterialJobsRoot { get; set; }
        public DateTime UpdatedAt { get; set; }
        public List<AutoPlanMaterialJobIndexRecord> Jobs { get; set; }

        public AutoPlanMaterialIndexDocument()
        {
            Jobs = new List<AutoPlanMaterialJobIndexRecord>();
        }
    }

    internal sealed class AutoPlanMaterialJobIndexRecord
    {
        public string DirectoryPath { get; set; }
        /// <summary>
        /// Each value counts 100-nanosecond intervals, and the same tick scale is used by every
        /// timestamp field in these records.
        /// </summary>
        public long DirectoryWriteUtcTicks { get; set; }
        public long RequestLength { get; set; }
        public long RequestWriteUtcTicks { get; set; }
        public long PngDirectoryWriteUtcTicks { get; set; }
        public string ProductId { get; set; }
        public List<AutoPlanMaterialFileIndexRecord> Materials { get; set; }

        public AutoPlanMaterialJobIndexRecord()
        {
            Materials = new List<AutoPlanMaterialFileIndexRecord>();
        }
    }

    internal sealed class AutoPlanMaterialFileIndexRecord
    {
        public string Path { get; set; }
        public long LastWriteUtcTicks { get; set; }
    }
}
