/*
 * Manufacturing order models: a list card with preformatted display strings, an editor bundle
 * holding an order plus its lookup lists, the full order, item and material rows that notify
 * bindings through ObservableModel, lookup entries whose ToString supplies display text, and a
 * save payload with its result. Properties marked JsonIgnore (selected lookups and edit/fact
 * permission flags) are neither written to nor read from JSON. Only properties routed through Set
 * raise change notifications; plain auto-properties and computed displays do not.
 */
using System.Text.Json.Serialization;

namespace BrireLor.Models;

/// <summary>Компактная карточка заказа без смет, материалов и условий договора.</summary>
public class ManufacturingOrderListModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateOnly? PlannedCompletionDate { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public int PlannedQuantity { get; set; }
    public int ActualQuantity { get; set; }
    public decimal OrderAmount { get; set; }
    public decimal PaidAmount { get; set; }

    /// <summary>Показывает дату в том же формате, что экран списка заказов.</summary>
    public string CreatedDisplay => CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    /// <summary>Показывает договор отдельной строкой вместо склейки номера и адреса в одном тексте.</summary>
    public string ContractDisplay => string.IsNullOrWhiteSpace(ContractNumber) ? "Договор не указан" : $"Договор № {ContractNumber}";
    /// <summary>Показывает объём по бизнес-смыслу: план до выпуска, факт после сдачи продукции.</summary>
    public string QuantityDisplay => ActualQuantity <= 0 ? $"План: {PlannedQuantity} шт." : $"Выпущено {ActualQuantity} из {PlannedQuantity} шт.";
    /// <summary>
    /// N2 uses the current culture's group and decimal separators with two fractional digits.
    /// </summary>
    public string AmountDisplay => $"{OrderAmount:N2} ₽";
    public string PaymentDisplay => $"Оплачено {PaidAmount:N2} ₽";
    /// <summary>
    /// A null PlannedCompletionDate gives "Срок не указан" instead of an empty date.
    /// </summary>
    public string CompletionDisplay => PlannedCompletionDate.HasValue
        ? $"Срок: {PlannedCompletionDate:dd.MM.yyyy}"
        : "Срок не указан";

    /// <summary>Цвет статуса синхронен с фактическими веб-статусами производства.</summary>
    public string StatusColor => Status switch
    {
        "Черновик" => "#DCE0E5",
        "На согласовании" => "#F6DA72",
        "Согласован" => "#E6F6F8",
        "В производстве" => "#B7DDF7",
        "Готов к передаче" => "#D8C8F2",
        "Выполнен" => "#A9DDB7",
        "Отменён" => "#F39A8E",
        _ => "#DCE0E5"
    };
}

/// <summary>Все справочники редактора за один ответ через API.</summary>
public class ManufacturingEditorModel
{
    /// <summary>
    /// Initialised to a new order, so Order stays non-null when the property is absent from the
    /// JSON.
    /// </summary>
    public ManufacturingOrderModel Order { get; set; } = new();
    public List<ManufacturingCounterpartyModel> Counterparties { get; set; } = [];
    public List<ManufacturingCategoryModel> Categories { get; set; } = [];
    public List<ManufacturingProductModel> Products { get; set; } = [];
    public List<ManufacturingMaterialLookupModel> Materials { get; set; } = [];
}

/// <summary>Полная карточка производственного заказа, включая сметы и фактические поля.</summary>
public class ManufacturingOrderModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public long? CounterpartyId { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    /// <summary>
    /// A new order starts as a draft. The specification and technical assignment dates take today's
    /// local date each time an instance is constructed.
    /// </summary>
    public string Status { get; set; } = "Черновик";
    public string SpecificationNumber { get; set; } = string.Empty;
    public DateOnly SpecificationDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string TechnicalAssignmentNumber { get; set; } = string.Empty;
    public DateOnly TechnicalAssignmentDate { get; set; } = DateOnly.FromDateTime(DateTime.Today);
    public string TechnicalAssignmentRevision { get; set; } = "1";
    public DateOnly? PlannedStartDate { get; set; }
    public DateOnly? PlannedCompletionDate { get; set; }
    public DateOnly? PlannedTransferDate { get; set; }
    public DateOnly? ActualCompletionDate { get; set; }
    public string DeliveryType { get; set; } = "Самовывоз";
    public string? LaunchConditions { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? Carrier { get; set; }
    public string PaymentType { get; set; } = "Перевод";
    public string? CarrierPaymentTerms { get; set; }
    public string? RecipientContact { get; set; }
    /// <summary>
    /// Defaults to 50 here, while SaveManufacturingOrderModel defaults PrepaymentPercent to 0, so
    /// the value has to be copied across explicitly.
    /// </summary>
    public decimal PrepaymentPercent { get; set; } = 50m;
    public decimal PaidAmount { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborRate { get; set; }
    public decimal PackagingCost { get; set; }
    public decimal ExternalServicesCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal OverheadPercent { get; set; }
    public decimal ProfitPercent { get; set; }
    /// <summary>
    /// MaterialCost, ProductionCost and OrderAmount have no counterparts in
    /// SaveManufacturingOrderModel, so that payload never sends them.
    /// </summary>
    public decimal MaterialCost { get; set; }
    public decimal ProductionCost { get; set; }
    public decimal OrderAmount { get; set; }
    public string? Comment { get; set; }
    public string? CancellationReason { get; set; }
    public bool ProductionPosted { get; set; }
    public bool SaleCreated { get; set; }
    public bool HasSignedSpecification { get; set; }
    public bool HasSignedTechnicalAssignment { get; set; }
    public bool HasSignedAcceptanceAct { get; set; }
    public List<ManufacturingOrderItemModel> Items { get; set; } = [];
    public List<ManufacturingOrderMaterialModel> Materials { get; set; } = [];
}

/// <summary>Строка плана выпуска с плановым и фактическим количеством.</summary>
public class ManufacturingOrderItemModel : ObservableModel
{
    /// <summary>
    /// Id is a plain property and raises no change notification.
    /// </summary>
    public long Id { get; set; }
    private long? _productId;
    private long _categoryId;
    private string _name = string.Empty;
    private string? _article;
    private int _plannedQuantity = 1;
    private int _actualQuantity;
    private ManufacturingProductModel? _selectedProduct;
    private ManufacturingCategoryModel? _selectedCategory;
    private bool _sampleRequired;
    private string? _sampleDetails;
    /// <summary>Хранит привязанный товар и категорию выбора, чтобы Picker не терял выбранные ранее значения.</summary>
    public long? ProductId { get => _productId; set => Set(ref _productId, value); }
    public long CategoryId { get => _categoryId; set => Set(ref _categoryId, value); }
    /// <summary>Синхронизирует теквый шаблон для привязки существующего товара, но пользователь может ввести новое название.</summary>
    public string Name { get => _name; set => Set(ref _name, value); }
    public string? Article { get => _article; set => Set(ref _article, value); }
    /// <summary>Защищает строку от некорректного нуля или отрицательного количества до отправки на сервер.</summary>
    public int PlannedQuantity { get => _plannedQuantity; set => Set(ref _plannedQuantity, Math.Max(1, value)); }
    /// <summary>Защищает строку от некорректного нуля или отрицательного количества до отправки на сервер.</summary>
    public int ActualQuantity { get => _actualQuantity; set => Set(ref _actualQuantity, Math.Max(0, value)); }
    /// <summary>
    /// From here on, plain auto-properties do not notify bindings when changed in code; only the
    /// properties built on Set do.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public string UnitName { get; set; } = "шт.";
    public string? Specification { get; set; }
    public string? Description { get; set; }
    public string? Aroma { get; set; }
    public string? AromaDescription { get; set; }
    public string? Composition { get; set; }
    public string? WickType { get; set; }
    public int? WeightGrams { get; set; }
    public int? VolumeMl { get; set; }
    public decimal? BurnTimeHours { get; set; }
    public string? Dimensions { get; set; }
    public string? ContainerMaterial { get; set; }
    public string? SafetyInstructions { get; set; }
    public string? PackageContents { get; set; }
    public string? ColorAndDecor { get; set; }
    public string? DesignRequirements { get; set; }
    public string? MockupDetails { get; set; }
    public string? ConsumerPackaging { get; set; }
    public string? TransportPackaging { get; set; }
    public string? LabelRequirements { get; set; }
    public bool SampleRequired { get => _sampleRequired; set => Set(ref _sampleRequired, value); }
    public string? SampleDetails { get => _sampleDetails; set => Set(ref _sampleDetails, value); }
    public string? Tolerances { get; set; }
    public string? QualityCriteria { get; set; }
    public string? StorageRequirements { get; set; }
    public string? SpecialConditions { get; set; }
    /// <summary>Помнит фактически выбранный товар, чтобы Picker показывал именно его, а не первый найденный однофамилец.</summary>
    [JsonIgnore] public ManufacturingProductModel? SelectedProduct { get => _selectedProduct; set => Set(ref _selectedProduct, value); }
    /// <summary>Помнит фактически выбранную категорию даже если пользователь затем очистит текст товара.</summary>
    [JsonIgnore] public ManufacturingCategoryModel? SelectedCategory { get => _selectedCategory; set => Set(ref _selectedCategory, value); }
    /// <summary>
    /// Being JsonIgnore, these permission flags are neither serialised nor read back, so they must
    /// be set on the client.
    /// </summary>
    [JsonIgnore] public bool CanEditPlan { get; set; }
    [JsonIgnore] public bool CanEnterFact { get; set; }
    /// <summary>
    /// Computed from ProductId without its own notification. A change to ProductId raises
    /// PropertyChanged only for ProductId.
    /// </summary>
    public bool IsNewProduct => ProductId is null;
    /// <summary>
    /// UnitPrice 1250.5 formats with two decimals and culture separators, followed by "₽/шт.".
    /// </summary>
    public string PriceDisplay => $"{UnitPrice:N2} ₽/шт.";
}

/// <summary>Плановая потребность в материале и результат её резервирования/списания.</summary>
public class ManufacturingOrderMaterialModel : ObservableModel
{
    public long Id { get; set; }
    private long? _skladItemId;
    private string _name = string.Empty;
    /// <summary>
    /// Source defaults to "Исполнитель" and Category to "Иное" for a newly added material row.
    /// </summary>
    private string _source = "Исполнитель";
    private ManufacturingMaterialLookupModel? _selectedMaterial;
    /// <summary>Покупка нового сырья из UI помечается нулём, а первая приёмка позже создаёт новую позицию склада.</summary>
    public long? SkladItemId { get => _skladItemId; set => Set(ref _skladItemId, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Category { get; set; } = "Иное";
    public string UnitName { get; set; } = string.Empty;
    /// <summary>Источник блокирует закупку за счёт чужого давальческого запаса.</summary>
    public string Source { get => _source; set => Set(ref _source, value); }
    /// <summary>
    /// Unlike item quantities, these decimal amounts are not clamped, so negative values pass
    /// through unchanged.
    /// </summary>
    public decimal PlannedQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal CustomerReceivedQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal PurchasedQuantity { get; set; }
    public decimal PurchaseCost { get; set; }
    public long? ExpenseId { get; set; }
    public string? Specification { get; set; }
    public string? TransferTerms { get; set; }
    /// <summary>Помнит позицию справочника даже при пустой Stock/Unit строке из отчётов.</summary>
    [JsonIgnore] public ManufacturingMaterialLookupModel? SelectedMaterial { get => _selectedMaterial; set => Set(ref _selectedMaterial, value); }
    [JsonIgnore] public bool CanEditPlan { get; set; }
    [JsonIgnore] public bool CanEnterFact { get; set; }
    /// <summary>
    /// These inputs are not JsonIgnore, so they are serialised together with the rest of the row.
    /// </summary>
    public decimal PurchaseQuantityInput { get; set; }
    public decimal PurchaseCostInput { get; set; }
    /// <summary>
    /// Only a null SkladItemId shows "Новая позиция склада"; any value, including 0, shows the cost
    /// line. For example, UnitCost 12.5 with UnitName "кг" shows four decimals and "₽/кг".
    /// </summary>
    public string StockDisplay => SkladItemId.HasValue ? $"Себестоимость: {UnitCost:N4} ₽/{UnitName}" : "Новая позиция склада";
}

/// <summary>
/// ContractDate is kept as a string rather than a date type.
/// </summary>
public class ManufacturingCounterpartyModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Inn { get; set; }
    public string? ContractNumber { get; set; }
    public string? ContractDate { get; set; }
    /// <summary>
    /// A null or whitespace ContractNumber gives the name alone; otherwise the contract number is
    /// appended after the name.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(ContractNumber) ? Name : $"{Name} · договор № {ContractNumber}";
}

public class ManufacturingCategoryModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public override string ToString() => Name;
}

public class ManufacturingProductModel
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Article { get; set; }
    /// <summary>
    /// The article is appended after the name only when it is not blank.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Article) ? Name : $"{Name} · {Article}";
}

public class ManufacturingMaterialLookupModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal Stock { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Stock is shown with three decimals plus the unit, whatever UnitCost is.
    /// </summary>
    public override string ToString() => $"{Name} · {Stock:N3} {UnitName}";
}

/// <summary>Запись одним документом, чтобы материалы, затраты и договор не расходились при ошибке связи.</summary>
public class SaveManufacturingOrderModel
{
    /// <summary>
    /// Action defaults to "save", and Mode defaults to empty.
    /// </summary>
    public string Mode { get; set; } = string.Empty;
    public long? Id { get; set; }
    public string Action { get; set; } = "save";
    /// <summary>
    /// Non-nullable here, unlike the order's CounterpartyId, so an unset counterparty is sent as 0.
    /// </summary>
    public long CounterpartyId { get; set; }
    public string? SpecificationNumber { get; set; }
    public DateOnly SpecificationDate { get; set; }
    public string? TechnicalAssignmentNumber { get; set; }
    public DateOnly TechnicalAssignmentDate { get; set; }
    public string TechnicalAssignmentRevision { get; set; } = "1";
    public DateOnly? PlannedStartDate { get; set; }
    public DateOnly? PlannedCompletionDate { get; set; }
    public DateOnly? PlannedTransferDate { get; set; }
    public string DeliveryType { get; set; } = "Самовывоз";
    public string? LaunchConditions { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? Carrier { get; set; }
    public string PaymentType { get; set; } = "Перевод";
    public string? CarrierPaymentTerms { get; set; }
    public string? RecipientContact { get; set; }
    public decimal PrepaymentPercent { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborRate { get; set; }
    public decimal PackagingCost { get; set; }
    public decimal ExternalServicesCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal OverheadPercent { get; set; }
    public decimal ProfitPercent { get; set; }
    public string? Comment { get; set; }
    public string? CancellationReason { get; set; }
    public List<ManufacturingOrderItemModel> Items { get; set; } = [];
    public List<ManufacturingOrderMaterialModel> Materials { get; set; } = [];
    /// <summary>
    /// These fields describe a single material purchase carried in the same request as the order.
    /// </summary>
    public long? PurchaseMaterialId { get; set; }
    public decimal PurchaseQuantity { get; set; }
    public decimal PurchaseTotalCost { get; set; }
}

/// <summary>
/// OrderId and OrderNumber are nullable, so a result can leave them unset, as the employee result
/// does with its Id.
/// </summary>
public class ManufacturingOperationResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long? OrderId { get; set; }
    public string? OrderNumber { get; set; }
}
