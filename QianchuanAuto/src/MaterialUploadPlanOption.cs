/*
 * Plan entry for material upload, with its product IDs and read error.
 */
namespace QianchuanAuto
{
    internal sealed class MaterialUploadPlanOption
    {
        internal string Value, PlanId, Name;
        internal string[] ProductIds = new string[0];
        internal string ProductReadError = string.Empty;
    }
}
