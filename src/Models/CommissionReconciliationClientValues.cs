/*
 * String values for commission reconciliation, covering two statuses and two document kinds.
 */
namespace BrireLor.Models;

public static class CommissionReconciliationClientValues
{
    public const string DraftStatus = "draft";
    public const string CompletedStatus = "completed";

    public const string ReportDocument = "report";
    public const string StockActDocument = "stock-act";
}
