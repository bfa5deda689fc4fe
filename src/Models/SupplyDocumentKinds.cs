/*
 * Lower-case string keys for the three supply document kinds.
 */
namespace BrireLor.Models;

public static class SupplyDocumentKinds
{
    public const string Specification = "specification";
    public const string Invoice = "invoice";
    public const string Upd = "upd";
}
