/*
 * Declares four metric kinds: store, product, eligible and skipped.
 */
namespace QianchuanAuto
{
    internal enum AutoPlanMetricKind
    {
        Store,
        Product,
        Eligible,
        Skipped
    }
}
