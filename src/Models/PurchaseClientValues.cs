/*
 * String values for purchase states, plus an upper-case bank value.
 */
namespace BrireLor.Models;

public static class PurchaseClientValues
{
    public const string Needed = "needed";

    public const string Ordered = "ordered";

    public const string Received = "received";

    public const string Bank = "BANK";
}
