/*
 * String keys naming the orders and purchases notification sections.
 */
namespace BrireLor.Models;

public static class ApplicationNotificationSections
{
    public const string Orders = "orders";
    public const string Purchases = "purchases";
}
