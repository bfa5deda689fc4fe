// Part of the backend stand-in: orders (заказы) with their lines, which the orders area edits and the sales
// (manual returns), site (B2B drafts) and notification parts read. The orders area maps its endpoints here.
namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Order> Orders { get; set; } = [];
    }
}

/// <summary>
/// An order. Amounts are whole rubles. OrderSource: Приложение, Сайт, Ozon; Status: Создан → В сборке → В доставке →
/// Выполнен, or Отменён.
/// </summary>
public sealed partial class Order
{
    public long Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string OrderType { get; set; } = "Частный";
    public string OrderSource { get; set; } = "Приложение";
    public string ClientName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public long WarehouseId { get; set; }
    public long? CounterpartyId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "Создан";
    public string PaymentType { get; set; } = "Не указан";
    public string PaymentStatus { get; set; } = "Не оплачено";
    public int PaidAmount { get; set; }
    public short DiscountPercent { get; set; }
    public int DeliveryCost { get; set; }
    public string DeliveryType { get; set; } = "Самовывоз";
    public string? DeliveryAddress { get; set; }
    public string? Comment { get; set; }
    public List<OrderLine> Lines { get; set; } = [];
}

public sealed partial class OrderLine
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public int UnitPrice { get; set; }
}
