/*
 * Defines the order data shapes that a UI binds to. There are list rows with ready-made display
 * strings and status colors, and a details shape that extends the list row with order lines and a
 * money breakdown. It also has lookup items for warehouses, counterparties and products, an
 * editable draft line, and the save request and operation result. Display members are computed
 * from the stored fields on every read. Only OrderDraftItemModel raises PropertyChanged: its
 * setters normalize input and then announce the totals that depend on it. Money amounts are whole
 * integers throughout.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace BrireLor.Models
{
    /// <summary>
    /// Flat order row. Its display, color and Has members are recomputed on each read, and the
    /// class implements no change notification, so nothing signals a binding when a stored field
    /// changes.
    /// </summary>
    public class OrderListItemModel
    {
        public long Id { get; set; }

        public string OrderNumber { get; set; } = string.Empty;

        public string ExternalOrderId { get; set; }

        public string OrderType { get; set; } = string.Empty;

        public string OrderSource { get; set; } = string.Empty;

        public string ClientName { get; set; } = string.Empty;

        public string Phone { get; set; }

        public string Email { get; set; }

        public long WarehouseId { get; set; }

        public string WarehouseName { get; set; } = string.Empty;

        public long? CounterpartyId { get; set; }

        public string ContractNumber { get; set; }

        public DateTimeOffset CreatedAt { get; set; }

        public DateTimeOffset? ReservationExpiresAt { get; set; }

        public int ItemsCount { get; set; }

        public int TotalAmount { get; set; }

        public int PaidAmount { get; set; }

        public string PaymentType { get; set; } = string.Empty;

        public string PaymentStatus { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string StockState { get; set; } = string.Empty;

        public DateOnly? PlannedDeliveryDate { get; set; }

        public string DeliveryType { get; set; } = string.Empty;

        public string Comment { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Converts the stored offset to the device's local time and formats it with the fixed
        /// ru-RU culture. The result therefore does not follow the current culture, unlike the N0
        /// amounts below.
        /// </summary>
        public string CreatedAtDisplay => CreatedAt.ToLocalTime().ToString(
            "dd.MM.yyyy HH:mm",
            CultureInfo.GetCultureInfo("ru-RU"));

        /// <summary>
        /// N0 adds group separators and no decimals using the current culture; TotalAmount is
        /// already whole, so nothing is rounded.
        /// </summary>
        public string TotalAmountDisplay => $"{TotalAmount:N0} ₽";

        public string PaidAmountDisplay => $"Оплачено {PaidAmount:N0} ₽";

        public string ItemsDisplay => $"{ItemsCount} шт.";

        /// <summary>
        /// An ExternalOrderId that is null, empty or whitespace counts as missing, leaving the
        /// source alone with no separator.
        /// </summary>
        public string SourceDisplay =>
            string.IsNullOrWhiteSpace(ExternalOrderId)
                ? OrderSource
                : $"{OrderSource} · {ExternalOrderId}";

        public string ContractDisplay =>
            string.IsNullOrWhiteSpace(ContractNumber)
                ? OrderType
                : $"{OrderType} · договор № {ContractNumber}";

        public string ClientDisplay =>
            string.IsNullOrWhiteSpace(ClientName)
                ? "Клиент не указан"
                : ClientName;

        public string PhoneDisplay =>
            string.IsNullOrWhiteSpace(Phone)
                ? "Контакт не указан"
                : Phone;

        public string PaymentDisplay => $"{PaymentStatus} · {PaymentType}";

        /// <summary>
        /// A planned date takes priority; without one, the delivery type text is shown in its
        /// place.
        /// </summary>
        public string PlannedDateDisplay =>
            PlannedDeliveryDate.HasValue
                ? $"До {PlannedDeliveryDate:dd.MM.yyyy}"
                : DeliveryType;

        public bool HasComment => !string.IsNullOrWhiteSpace(Comment);

        /// <summary>
        /// True only when all three conditions hold: the source and delivery type equal these exact
        /// strings, and the comment starts with the prefix under ordinal, case-sensitive
        /// comparison. A null comment yields false.
        /// </summary>
        public bool HasCdekPaymentInfo =>
            OrderSource == "Сайт" &&
            DeliveryType == "Транспортная компания" &&
            (Comment?.StartsWith("СДЭК · ЗА СЧЁТ ", StringComparison.Ordinal) ?? false);

        /// <summary>
        /// Takes the first line of Comment. Split with a count of 2 breaks only at the first '\n',
        /// so a comment with no newline is returned whole.
        /// </summary>
        public string CdekPaymentInfo => HasCdekPaymentInfo
            ? Comment.Split('\n', 2)[0]
            : string.Empty;

        /// <summary>
        /// With the payment header present, returns everything after the first newline, trimmed.
        /// For example, header + '\n' + ' leave at door ' gives 'leave at door', and a header alone
        /// gives an empty string. Without the header the whole comment is returned, with null
        /// mapped to empty.
        /// </summary>
        public string OtherComment => HasCdekPaymentInfo
            ? Comment.Contains('\n') ? Comment[(Comment.IndexOf('\n') + 1)..].Trim() : string.Empty
            : Comment ?? string.Empty;

        public bool HasOtherComment => !string.IsNullOrWhiteSpace(OtherComment);

        public bool HasReservationTimer => ReservationExpiresAt.HasValue;

        /// <summary>
        /// Shows only the local hour and minute, so an expiry on another day reads the same as one
        /// today.
        /// </summary>
        public string ReservationDisplay => ReservationExpiresAt is null
            ? string.Empty
            : $"Резерв до {ReservationExpiresAt.Value.ToLocalTime():HH:mm}";

        public string ActionText => IsReadOnly ? "Просмотреть" : "Открыть";

        /// <summary>
        /// Matches the exact status strings to hex colors; any other status, including an empty
        /// one, gets the last value.
        /// </summary>
        public string StatusBackgroundColor => Status switch
        {
            "Создан" => "#F6DA72",
            "В сборке" => "#E6F6F8",
            "В доставке" => "#B7DDF7",
            "Выполнен" => "#A9DDB7",
            "Отменён" => "#F39A8E",
            _ => "#DCE0E5"
        };

        public string PaymentBackgroundColor => PaymentStatus switch
        {
            "Оплачено" => "#A9DDB7",
            "Частично оплачено" => "#F6DA72",
            "Возвращено" => "#E6F6F8",
            _ => "#F3D4D0"
        };
    }

    /// <summary>
    /// Extends the list row, so the same display and color members serve the details view. The
    /// money parts sit beside the inherited TotalAmount, and no code here ties them together.
    /// </summary>
    public class OrderDetailsModel : OrderListItemModel
    {
        public List<OrderLineModel> Items { get; set; } = [];

        public string DeliveryAddress { get; set; }

        public int Subtotal { get; set; }

        public short DiscountPercent { get; set; }

        public int DiscountAmount { get; set; }

        public int BonusDiscount { get; set; }

        public int DeliveryCost { get; set; }

        public string CancellationReason { get; set; }
    }

    /// <summary>
    /// Stored order line. IsIndividualPrice here is a plain stored flag, unlike the computed one on
    /// OrderDraftItemModel, and UnitName defaults to the piece unit.
    /// </summary>
    public class OrderLineModel
    {
        public long Id { get; set; }

        public int Position { get; set; }

        public long ProductId { get; set; }

        public string Articul { get; set; }

        public string ProductName { get; set; } = string.Empty;

        public string Specification { get; set; }

        public int Quantity { get; set; }

        public string UnitName { get; set; } = "шт.";

        public int UnitPrice { get; set; }

        public bool IsIndividualPrice { get; set; }

        public int AvailableStock { get; set; }

        public int CatalogPrice { get; set; }
    }

    public class OrderWarehouseModel
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Any control or string conversion that falls back on ToString shows the warehouse name.
        /// </summary>
        public override string ToString() => Name;
    }

    public class OrderCounterpartyModel
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Inn { get; set; }

        public string ContractNumber { get; set; }

        public string ContractDate { get; set; }

        public string Phone { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// Appends the contract number only when it is not blank; ToString reuses this text.
        /// </summary>
        public string Display =>
            string.IsNullOrWhiteSpace(ContractNumber)
                ? Name
                : $"{Name} · № {ContractNumber}";

        public override string ToString() => Display;
    }

    public class OrderProductModel
    {
        public long Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Articul { get; set; }

        public string Barcode { get; set; }

        public string OzonBarcode { get; set; }

        public string PhotoUrl { get; set; }

        public int AvailableStock { get; set; }

        public int RetailPrice { get; set; }

        public int WholesalePrice { get; set; }

        public string ArticulDisplay =>
            string.IsNullOrWhiteSpace(Articul)
                ? "Без артикула"
                : $"Арт. {Articul}";

        public string StockDisplay => $"Доступно: {AvailableStock}";

        public string RetailPriceDisplay => $"{RetailPrice:N0} ₽";
    }

    /// <summary>
    /// Editable draft line. Setters normalize the value and return early when the normalized value
    /// equals the stored one; otherwise they raise PropertyChanged for every dependent total. The
    /// plain auto-properties raise nothing.
    /// </summary>
    public class OrderDraftItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at 1, matching the lower bound that the Quantity setter enforces.
        /// </summary>
        private int _quantity = 1;
        private int _unitPrice;
        private string _specification;

        public long ProductId { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Articul { get; set; }

        public string UnitName { get; set; } = "шт.";

        public int AvailableStock { get; set; }

        public int CatalogPrice { get; set; }

        public int Quantity
        {
            get => _quantity;
            set
            {
                // At least 1 even when stock is zero or negative, so Math.Clamp never receives a
                // max below its min, which would throw.
                var maximum = Math.Max(AvailableStock, 1);
                // For example, with AvailableStock 5, an assignment of 8 becomes 5 and 0 becomes
                // 1; with AvailableStock 0, every value becomes 1. The bound is read at assignment
                // time, so a later change to AvailableStock leaves the stored quantity untouched.
                var normalized = Math.Clamp(value, 1, maximum);

                // The check uses the normalized value, so an out-of-range assignment that clamps
                // to the current quantity raises nothing.
                if (_quantity == normalized)
                {
                    return;
                }

                _quantity = normalized;
                NotifyTotals();
            }
        }

        public int UnitPrice
        {
            get => _unitPrice;
            set
            {
                // Negative prices become 0.
                var normalized = Math.Max(0, value);

                if (_unitPrice == normalized)
                {
                    return;
                }

                _unitPrice = normalized;
                NotifyTotals();
                // IsIndividualPrice is derived from UnitPrice, so it is raised here. CatalogPrice
                // has no notifying setter, so changing it raises nothing.
                OnPropertyChanged(nameof(IsIndividualPrice));
            }
        }

        public string Specification
        {
            get => _specification;
            set
            {
                if (_specification == value)
                {
                    return;
                }

                _specification = value;
                OnPropertyChanged(nameof(Specification));
            }
        }

        /// <summary>
        /// Widened to long before multiplying so the product cannot overflow int; for example,
        /// 100000 × 30000 = 3,000,000,000, which exceeds int.MaxValue.
        /// </summary>
        public long LineTotal => (long)Quantity * UnitPrice;

        public string LineTotalDisplay => $"{LineTotal:N0} ₽";

        /// <summary>
        /// Any difference from the catalog price, higher or lower, counts as individual.
        /// </summary>
        public bool IsIndividualPrice => UnitPrice != CatalogPrice;

        public string MetaDisplay =>
            string.IsNullOrWhiteSpace(Articul)
                ? $"Доступно: {AvailableStock}"
                : $"Арт. {Articul} · доступно: {AvailableStock}";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises both Quantity and UnitPrice whichever one changed, plus the two total properties
        /// derived from them.
        /// </summary>
        private void NotifyTotals()
        {
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(LineTotal));
            OnPropertyChanged(nameof(LineTotalDisplay));
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Save payload whose defaults apply when a caller sets nothing. The default Status is the same
    /// string that StatusBackgroundColor maps first.
    /// </summary>
    public class SaveOrderRequestModel
    {
        public long? Id { get; set; }

        public string Mode { get; set; } = string.Empty;

        public string OrderType { get; set; } = "Частный";

        public long? SiteCustomerId { get; set; }

        public int RedeemPoints { get; set; }

        public long WarehouseId { get; set; }

        public long? CounterpartyId { get; set; }

        public string ClientName { get; set; } = string.Empty;

        public string Phone { get; set; }

        public string Email { get; set; }

        public string DeliveryType { get; set; } = "Самовывоз";

        public string DeliveryAddress { get; set; }

        public string PaymentType { get; set; } = "Не указан";

        public string Status { get; set; } = "Создан";

        public DateOnly? PlannedDeliveryDate { get; set; }

        public short DiscountPercent { get; set; }

        public int DeliveryCost { get; set; }

        public int PaidAmount { get; set; }

        public string Comment { get; set; }

        public string CancellationReason { get; set; }

        public List<SaveOrderLineRequestModel> Items { get; set; } = [];
    }

    public class SaveOrderLineRequestModel
    {
        public long ProductId { get; set; }

        public int Quantity { get; set; }

        public string UnitName { get; set; } = "шт.";

        public int UnitPrice { get; set; }

        public string Specification { get; set; }
    }

    /// <summary>
    /// Only Success and Message always hold a value; the order fields are nullable, so a result can
    /// carry no id, number or expiry.
    /// </summary>
    public class OrderOperationResultModel
    {
        public bool Success { get; set; }

        public long? OrderId { get; set; }

        public string OrderNumber { get; set; }

        public DateTimeOffset? ReservationExpiresAt { get; set; }

        public string Message { get; set; } = string.Empty;
    }
}
