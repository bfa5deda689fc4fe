/*
 * Data and display logic for CDEK deliveries of site orders. SiteCdekShipmentModel is the core: it
 * holds carrier, customer and accounting fields and derives every display string and two gates
 * from them. An invoice can be confirmed only before an accrual id exists, and a payment only
 * after one exists and before a payment id is set. The confirmation types carry the inputs for
 * those two steps. The city, point, preview, prepare, quote and linked-order types carry
 * pickup-point selection and tariff data, and the box types describe package sizes.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace BrireLor.Models
{
    public sealed class SiteCdekPolicyModel
    {
        /// <summary>
        /// Every policy value is nullable, so each can be left unset independently of the others.
        /// </summary>
        public bool? OverrideEnabled { get; set; }
        public bool? AutoShipmentEnabled { get; set; }
        public int? OverrideMinOrderRub { get; set; }
        public int? OverrideMaxWeightGrams { get; set; }
    }

    public sealed class SiteCdekShipmentModel
    {
        public long OrderId { get; set; }
        public string OrderNumber { get; set; } = "";
        public string OrderSource { get; set; } = "";
        public string PaymentStatus { get; set; } = "";
        public string Status { get; set; } = "";
        public string ExternalOrderId { get; set; } = "";
        public string? TrackingNumber { get; set; }
        public string? CarrierStatus { get; set; }
        public string State { get; set; } = "";
        public string Payer { get; set; } = "";
        public int CarrierCost { get; set; }
        public int CustomerCharge { get; set; }
        public string PointCode { get; set; } = "";
        public string PointAddress { get; set; } = "";
        /// <summary>
        /// Only the presence of AccountingAccrualId and AccountingPaymentId drives the gates and
        /// AccountingDisplay; the other Accounting fields are only shown.
        /// </summary>
        public decimal? AccountingActualCost { get; set; }
        public string? AccountingDocumentNumber { get; set; }
        public DateOnly? AccountingDocumentDate { get; set; }
        public long? AccountingCounterpartyId { get; set; }
        public long? AccountingAccrualId { get; set; }
        public long? AccountingPaymentId { get; set; }
        public DateOnly? AccountingPaidDate { get; set; }
        public DateTimeOffset? AccountingConfirmedAt { get; set; }
        /// <summary>
        /// True only for the exact, case-sensitive states "registered" or "delivered" while no
        /// accrual id exists; any other state, or an existing accrual id, gives false.
        /// </summary>
        public bool CanConfirmInvoice => (State == "registered" || State == "delivered") && !AccountingAccrualId.HasValue;
        /// <summary>
        /// True only once an accrual id exists and until a payment id is set. Because
        /// CanConfirmInvoice requires that no accrual id exists, the two gates are never true at
        /// the same time.
        /// </summary>
        public bool CanConfirmPayment => AccountingAccrualId.HasValue && !AccountingPaymentId.HasValue;
        public string? LastError { get; set; }
        public DateTimeOffset? LastCheckedAt { get; set; }
        public DateTimeOffset CreatedAt { get; set; }

        public string Header => $"{OrderNumber} · {OrderSource} · {State}";
        public string TrackingDisplay => string.IsNullOrWhiteSpace(TrackingNumber) ? "Трек-номер ещё не присвоен" : "Накладная СДЭК: " + TrackingNumber;
        /// <summary>
        /// Clamped at zero: a tariff of 450 with a customer charge of 300 gives 150, while a charge
        /// of 500 against a 450 tariff gives 0 instead of -50.
        /// </summary>
        public int ExpectedStoreSubsidy => Math.Max(0, CarrierCost - CustomerCharge);
        /// <summary>
        /// Only the exact value "store" selects the free-delivery text; any other payer, including
        /// an empty string, selects the text that states the customer's delivery charge. N0 prints
        /// whole numbers with group separators.
        /// </summary>
        public string PaymentDisplay => Payer == "store"
            ? $"Бесплатно покупателю · тариф СДЭК {CarrierCost:N0} ₽ · субсидия магазина {ExpectedStoreSubsidy:N0} ₽"
            : $"В стоимость заказа включено {CustomerCharge:N0} ₽ за доставку · тариф СДЭК {CarrierCost:N0} ₽ · субсидия {ExpectedStoreSubsidy:N0} ₽";
        /// <summary>
        /// The payment id is tested first, so any record that has one shows the paid line, even one
        /// with no accrual id. Otherwise an accrual id shows the actual cost awaiting payment, and
        /// with neither id the text asks for the CDEK act to be checked.
        /// </summary>
        public string AccountingDisplay => !AccountingPaymentId.HasValue
            ? AccountingAccrualId.HasValue
                ? $"Факт {AccountingActualCost:N2} ₽ по документу {AccountingDocumentNumber} · расход начислен, оплата ожидается"
                : "Тариф предварительный: расход не проведён. Сверьте акт СДЭК и подтвердите сумму ниже."
            : $"Расход {AccountingActualCost:N2} ₽ учтён и оплачен {AccountingPaidDate:dd.MM.yyyy} · бухгалтерия №{AccountingPaymentId}";
        /// <summary>
        /// A null CarrierStatus falls back to a fixed waiting word, while Status and PaymentStatus
        /// are shown as they are.
        /// </summary>
        public string StatusDisplay => $"Заказ: {Status} / {PaymentStatus} · СДЭК: {CarrierStatus ?? "ожидание"}";
        public string AddressDisplay => "ПВЗ " + PointCode + " · " + PointAddress;
        /// <summary>
        /// A whitespace-only LastError counts as no error, and ErrorDisplay is then an empty
        /// string.
        /// </summary>
        public bool HasError => !string.IsNullOrWhiteSpace(LastError);
        public string ErrorDisplay => HasError ? "Проверить: " + LastError : "";
        /// <summary>
        /// The check time is converted to the machine's local time zone and always formatted with
        /// ru-RU culture as day.month.year and 24-hour hours:minutes.
        /// </summary>
        public string CheckedDisplay => LastCheckedAt.HasValue ? "Проверен: " + LastCheckedAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU")) : "Статус ещё не проверялся";
    }

    public sealed class SiteCdekInvoiceConfirmation
    {
        public string DocumentNumber { get; set; } = "";
        public decimal Amount { get; set; }
        public DateOnly DocumentDate { get; set; }
        public long CounterpartyId { get; set; }
    }

    public sealed class SiteCdekPaymentConfirmation
    {
        public DateOnly PaymentDate { get; set; }
        public long AccountId { get; set; }
    }
    public sealed class CdekCityOption
    {
        public int Code { get; set; }
        public string Name { get; set; } = "";
        public string Region { get; set; } = "";
        /// <summary>
        /// Shows Name alone when Region is blank or whitespace, otherwise "Name, Region"; ToString
        /// returns the same text, so anything that renders the object through ToString shows this
        /// label.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Region) ? Name : Name + ", " + Region;
        public override string ToString() => Display;
    }

    public sealed class CdekPointOption
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>
        /// Here Name is the optional part: a blank Name leaves just Address, otherwise the result
        /// is "Name, Address".
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Name) ? Address : Name + ", " + Address;
        public override string ToString() => Display;
    }

    public sealed class TransportCdekPreviewModel
    {
        /// <summary>
        /// Preview input: priced product lines plus the chosen city code and pickup point code;
        /// Items starts empty.
        /// </summary>
        public List<TransportCdekPreviewLineModel> Items { get; set; } = new();
        public int CityCode { get; set; }
        public string PointCode { get; set; } = "";
    }

    public sealed class TransportCdekPreviewLineModel
    {
        public long ProductId { get; set; }
        public int Quantity { get; set; }
        public int UnitPrice { get; set; }
    }

    public sealed class TransportCdekPrepareModel
    {
        public long OrderId { get; set; }
        public int CityCode { get; set; }
        public string PointCode { get; set; } = "";
    }

    public sealed class TransportCdekQuoteModel
    {
        public int CityCode { get; set; }
        public string PickupCode { get; set; } = "";
        public string PickupAddress { get; set; } = "";
        public int TariffCode { get; set; }
        public string TariffName { get; set; } = "";
        public int DeliveryCost { get; set; }
        public int PackageWeightGrams { get; set; }
        /// <summary>
        /// The delivery period bounds are nullable, so a quote can come without one or both of
        /// them.
        /// </summary>
        public int? PeriodMin { get; set; }
        public int? PeriodMax { get; set; }
    }

    public sealed class TransportCdekLinkedOrderModel
    {
        public long OrderId { get; set; }
        public int CityCode { get; set; }
        public string ExternalOrderId { get; set; } = "";
        public string PointCode { get; set; } = "";
        public string PointAddress { get; set; } = "";
        public string State { get; set; } = "";
        public int CarrierCost { get; set; }
        public int CustomerCharge { get; set; }
        public string? TrackingNumber { get; set; }
        public string? CarrierStatus { get; set; }
    }

    public sealed class SiteCdekBoxModel
    {
        public long Id { get; set; }
        public decimal WidthCm { get; set; }
        public decimal HeightCm { get; set; }
        public decimal LengthCm { get; set; }
        public int WeightGrams { get; set; }
        public bool Active { get; set; }

        /// <summary>
        /// Each size uses invariant culture with "0.##", so the separator is always a dot and
        /// trailing zeros are dropped: 20.50, 10 and 30.25 give "20.5x10x30.25см".
        /// </summary>
        public string Name => WidthCm.ToString("0.##", CultureInfo.InvariantCulture) + "x" + HeightCm.ToString("0.##", CultureInfo.InvariantCulture) + "x" + LengthCm.ToString("0.##", CultureInfo.InvariantCulture) + "см";
        public string Status => Active ? "Активна" : "Отключена";
    }

    public sealed class SiteCdekBoxSaveModel
    {
        public decimal WidthCm { get; set; }
        public decimal HeightCm { get; set; }
        public decimal LengthCm { get; set; }
        public int WeightGrams { get; set; }
        /// <summary>
        /// Unlike SiteCdekBoxModel, where Active defaults to false, a box being saved is active
        /// unless it is switched off.
        /// </summary>
        public bool Active { get; set; } = true;
    }
}
