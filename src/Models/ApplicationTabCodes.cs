/*
 * Defines short two-letter string codes, one for each application tab, as constants so tabs can be
 * referred to by a compact key.
 */
namespace BrireLor.Models
{
    /// <summary>
    /// All sixteen codes are distinct, so each code names exactly one tab, and any new code must
    /// stay unique.
    /// </summary>
    public static class ApplicationTabCodes
    {
        public const string Catalog = "PR";
        public const string MaterialsStock = "MR";
        public const string ProductStock = "PS";
        public const string Composition = "CP";
        public const string Sales = "SA";
        public const string Shipments = "SH";
        public const string Orders = "OR";
        public const string Contracts = "CT";
        public const string Manufacturing = "MF";
        public const string CommissionReconciliation = "CR";
        public const string Accounting = "AC";
        public const string Purchases = "PU";
        public const string WorkServiceTasks = "WT";
        public const string Employees = "EM";
        public const string SiteManagement = "SI";
        public const string Administration = "AD";
    }
}
