/*
 * Keeps two access flags, for purchases and for orders, in app preferences. Each setter saves its
 * flag and then calls ApplyTags; Sync and SyncFromPreferences call only ApplyTags.
 */
namespace BrireLor.Services;

public static class PurchasePushRegistrationService
{
    private const string PurchasesAccessPreference = "PurchasesAccess";
    private const string OrdersAccessPreference = "OrdersAccess";
    private const string ModeTag = "candele_mode";
    private const string PurchasesAccessTag = "purchases_access";
    private const string OrdersAccessTag = "orders_access";

    /// <summary>
    /// Same as SetPurchasesAccess; the orders flag is not touched.
    /// </summary>
    public static void SetAccess(bool hasAccess) => SetPurchasesAccess(hasAccess);
    public static void SetPurchasesAccess(bool hasAccess)
    {
        Preferences.Default.Set(PurchasesAccessPreference, hasAccess);
        ApplyTags();
    }

    public static void SetOrdersAccess(bool hasAccess)
    {
        Preferences.Default.Set(OrdersAccessPreference, hasAccess);
        ApplyTags();
    }

    public static void Sync() => ApplyTags();
    public static void SyncFromPreferences() => Sync();

    /// <summary>
    /// Sets both flags to false but does not call ApplyTags.
    /// </summary>
    public static void ClearAccess()
    {
        Preferences.Default.Set(PurchasesAccessPreference, false);
        Preferences.Default.Set(OrdersAccessPreference, false);
    }

    private static void ApplyTags()
    {
    }

    /// <summary>
    /// "TEST" or "Work" become lowercase "test" or "work"; any other value, such as "prod", gives
    /// "none".
    /// </summary>
    private static string NormalizeMode(string mode)
        => mode.Equals("test", StringComparison.OrdinalIgnoreCase) ? "test"
            : mode.Equals("work", StringComparison.OrdinalIgnoreCase) ? "work"
            : "none";
}
