/*
 * Models for commission reconciliation: a contract choice that starts a reconciliation, list rows,
 * a detail with editable product lines, and the request and result bodies sent to and from the
 * server. CommissionReconciliationItemModel is the only type here that raises change
 * notifications. When any price or actual quantity changes, it re-announces every derived amount,
 * so bindings and page totals follow the input. Display properties on the list, detail and choice
 * models turn raw status codes, nullable periods and signature flags into text and colours through
 * CommissionReconciliationText. That keeps the list and the editor worded the same. The save and
 * complete requests carry Id and Version next to the user inputs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor.Models;

/// <summary>Active commission contract with its warehouse and the period suggested for the next reconciliation.</summary>
public class CommissionContractChoiceModel
{
    public long ContractId { get; set; }
    public long WarehouseId { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public string? WarehouseName { get; set; }
    public DateOnly? SuggestedPeriodFrom { get; set; }
    public DateOnly? SuggestedPeriodTo { get; set; }

    /// <summary>A choice with only CounterpartyName set (the "all contracts" entry) shows just that name.</summary>
    public string Display => string.IsNullOrWhiteSpace(ContractNumber) ? CounterpartyName : $"{CounterpartyName} · договор № {ContractNumber}";
    /// <summary>
    /// Only the non-null parts are joined with " · ", so with no warehouse and no dates the result
    /// is an empty string. With only SuggestedPeriodTo set, the period part reads "с начала учёта
    /// по" followed by that date.
    /// </summary>
    public string SecondaryDisplay => string.Join(" · ", new[]
    {
        string.IsNullOrWhiteSpace(WarehouseName) ? null : $"Склад: {WarehouseName}",
        SuggestedPeriodFrom.HasValue || SuggestedPeriodTo.HasValue
            ? "Период: " + CommissionReconciliationText.Period(SuggestedPeriodFrom, SuggestedPeriodTo)
            : null
    }.Where(x => x is not null));
}

/// <summary>
/// Being a record, two choices with the same Value and Title compare equal.
/// </summary>
public sealed record CommissionReconciliationFilterChoice(string Value, string Title);

public class CommissionReconciliationListItemModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public decimal PrincipalAmount { get; set; }
    public decimal RetailAmount { get; set; }
    public int SoldQuantity { get; set; }
    public string? SaleNumber { get; set; }
    public bool HasSignedReport { get; set; }
    public bool HasSignedStockAct { get; set; }

    public string PeriodDisplay => CommissionReconciliationText.Period(PeriodFrom, PeriodTo);
    public string StatusDisplay => CommissionReconciliationText.Status(Status);
    public Color StatusBackground => CommissionReconciliationText.StatusBackground(Status);
    public string ContractDisplay => string.IsNullOrWhiteSpace(ContractNumber) ? "Договор не указан" : $"Договор № {ContractNumber}";
    /// <summary>
    /// N2 formats with the current culture, so the group and decimal separators depend on the
    /// device. 1234.5 gives two decimals, as in 1,234.50 under an English culture.
    /// </summary>
    public string PrincipalAmountDisplay => $"{PrincipalAmount:N2} ₽";
    public string RetailAmountDisplay => $"{RetailAmount:N2} ₽";
    public string SalesDisplay => $"Продано: {SoldQuantity} шт.";
    /// <summary>
    /// With no sale number, the wording depends on status. A completed reconciliation without a
    /// sale says none was created. Any other status says the sale will be created on completion.
    /// </summary>
    public string SaleNumberDisplay => string.IsNullOrWhiteSpace(SaleNumber)
        ? (Status == CommissionReconciliationClientValues.CompletedStatus ? "Продажа не создана" : "Продажа будет создана при завершении")
        : $"Продажа № {SaleNumber}";
    public string DocumentsDisplay => CommissionReconciliationText.SignedDocuments(HasSignedReport, HasSignedStockAct);
}

public class CommissionReconciliationDetailModel
{
    public long Id { get; set; }
    public long Version { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long ContractId { get; set; }
    public long WarehouseId { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public string? WarehouseName { get; set; }
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }
    public DateOnly ReconciliationDate { get; set; }
    public DateOnly? PaymentDueDate { get; set; }
    public bool CanEdit { get; set; }
    public bool HasSignedReport { get; set; }
    public bool HasSignedStockAct { get; set; }
    public List<CommissionReconciliationItemModel> Items { get; set; } = [];

    public string StatusDisplay => CommissionReconciliationText.Status(Status);
    public Color StatusBackground => CommissionReconciliationText.StatusBackground(Status);
    public string PeriodDisplay => CommissionReconciliationText.Period(PeriodFrom, PeriodTo);
    /// <summary>
    /// The date is formatted day.month.year; a missing date gets the fixed text instead of an empty
    /// string.
    /// </summary>
    public string PaymentDueDisplay => PaymentDueDate.HasValue ? $"Оплата до {PaymentDueDate:dd.MM.yyyy}" : "Срок оплаты не указан";
}

/// <summary>
/// Product line of a reconciliation. Sold = book − actual; amounts follow every change of the
/// actual quantity or prices.
/// </summary>
public class CommissionReconciliationItemModel : INotifyPropertyChanged
{
    /// <summary>
    /// Every name Recalculate announces. A new computed property that depends on the inputs must be
    /// added here, or bound views keep showing its old value.
    /// </summary>
    private static readonly string[] CalculatedProperties =
    [
        nameof(SoldQuantity), nameof(RetailAmount), nameof(PrincipalAmount), nameof(CommissionAmount),
        nameof(ActualIsTooHigh), nameof(IsBelowMinimum), nameof(PriceWarning), nameof(ResultDisplay),
        nameof(ResultColor), nameof(RetailAmountDisplay), nameof(PrincipalAmountDisplay), nameof(CommissionAmountDisplay)
    ];

    /// <summary>
    /// A null actual quantity means the user has not entered a stock count yet. It is treated as
    /// zero sold, not as zero remaining.
    /// </summary>
    private int? _actualQuantity;
    private decimal _actualUnitPrice;
    private decimal _principalUnitPrice;
    private bool _canEdit;

    public long ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? Article { get; set; }
    public int BookQuantity { get; set; }
    public int TransferredQuantity { get; set; }
    public int ReturnedQuantity { get; set; }

    /// <summary>
    /// The three inputs go through SetInput, so one edit raises the input's own name and then every
    /// name in CalculatedProperties.
    /// </summary>
    public int? ActualQuantity { get => _actualQuantity; set => SetInput(ref _actualQuantity, value); }
    public decimal ActualUnitPrice { get => _actualUnitPrice; set => SetInput(ref _actualUnitPrice, value); }
    public decimal PrincipalUnitPrice { get => _principalUnitPrice; set => SetInput(ref _principalUnitPrice, value); }
    public bool CanEdit
    {
        get => _canEdit;
        // CanEdit does not affect any amount, so it raises only its own name and skips
        // Recalculate.
        set { if (_canEdit == value) return; _canEdit = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The lifted comparison is false when ActualQuantity is null, so an empty count is never
    /// reported as too high.
    /// </summary>
    public bool ActualIsTooHigh => ActualQuantity > BookQuantity;
    /// <summary>
    /// Book 10 and actual 7 gives 3 sold. Actual 12 gives Math.Max(0, -2) = 0 sold, with
    /// ActualIsTooHigh true. A null actual gives 0.
    /// </summary>
    public int SoldQuantity => ActualQuantity is int actual ? Math.Max(0, BookQuantity - actual) : 0;
    /// <summary>
    /// Three sold at 500 gives a retail amount of 1500. With a principal price of 400,
    /// PrincipalAmount is 1200 and CommissionAmount is 300. CommissionAmount turns negative when
    /// the actual price is below the principal price.
    /// </summary>
    public decimal RetailAmount => SoldQuantity * ActualUnitPrice;
    public decimal PrincipalAmount => SoldQuantity * PrincipalUnitPrice;
    public decimal CommissionAmount => RetailAmount - PrincipalAmount;
    /// <summary>
    /// Compares prices only, so the warning can be true even when nothing was sold.
    /// </summary>
    public bool IsBelowMinimum => ActualUnitPrice < PrincipalUnitPrice;

    public string ArticleDisplay => string.IsNullOrWhiteSpace(Article) ? "Без артикула" : $"Арт. {Article}";
    public string BookDisplay => $"По учёту: {BookQuantity} шт.";
    public string MovementDisplay => $"За период: передано {TransferredQuantity} шт., возвращено {ReturnedQuantity} шт.";
    public string PriceWarning => "Фактическая цена ниже минимальной цены Комитента.";
    /// <summary>
    /// The checks run in order: missing count, then count above book, then nothing sold, then sold.
    /// Book 5 and actual 8 gives "Факт больше учёта на 3 шт.".
    /// </summary>
    public string ResultDisplay =>
        ActualQuantity is null ? "Укажите фактический остаток"
        : ActualIsTooHigh ? $"Факт больше учёта на {ActualQuantity - BookQuantity} шт."
        : SoldQuantity == 0 ? "Продаж нет"
        : $"Продано {SoldQuantity} шт.";
    /// <summary>
    /// Uses the same precedence as ResultDisplay. A null count has zero sold, so it falls to the
    /// last, neutral colour.
    /// </summary>
    public Color ResultColor => Color.FromArgb(ActualIsTooHigh ? "#B35B52" : SoldQuantity > 0 ? "#3C7A57" : "#796E68");
    public string RetailAmountDisplay => $"Реализация: {RetailAmount:N2} ₽";
    public string PrincipalAmountDisplay => $"Комитенту: {PrincipalAmount:N2} ₽";
    public string CommissionAmountDisplay => $"Комиссия: {CommissionAmount:N2} ₽";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Announces every computed value, so bindings and the page totals read them again.</summary>
    public void Recalculate()
    {
        // Public because BookQuantity is a plain property without notification. After changing it
        // directly, calling this method refreshes every derived value.
        foreach (var name in CalculatedProperties) OnPropertyChanged(name);
    }

    /// <summary>
    /// The equality check stops a binding that writes back an unchanged value from triggering a
    /// second round of notifications. CallerMemberName supplies the calling property's name.
    /// </summary>
    private void SetInput<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(propertyName);
        Recalculate();
    }

    /// <summary>
    /// With no subscribers, the null-conditional call does nothing.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public class CommissionReconciliationPreviewRequestModel
{
    public string Mode { get; set; } = string.Empty;
    public long ContractId { get; set; }
}

public class SaveCommissionReconciliationRequestModel
{
    public string Mode { get; set; } = string.Empty;
    /// <summary>
    /// Both are nullable here, while the complete request requires plain values for Id and Version.
    /// </summary>
    public long? Id { get; set; }
    public long? Version { get; set; }
    public long ContractId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public List<SaveCommissionReconciliationItemModel> Items { get; set; } = [];
}

public class SaveCommissionReconciliationItemModel
{
    public long ProductId { get; set; }
    /// <summary>
    /// Stays nullable so an uncounted line keeps its empty state on the way to the server.
    /// </summary>
    public int? ActualQuantity { get; set; }
    public decimal PrincipalUnitPrice { get; set; }
    public decimal ActualUnitPrice { get; set; }
}

public class CompleteCommissionReconciliationRequestModel
{
    public string Mode { get; set; } = string.Empty;
    public long Id { get; set; }
    public long Version { get; set; }
    public string UserName { get; set; } = string.Empty;
}

public class CommissionReconciliationOperationResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long? Id { get; set; }
}

/// <summary>Texts shared by the reconciliation list and the editor.</summary>
internal static class CommissionReconciliationText
{
    /// <summary>
    /// The case labels must be constants of CommissionReconciliationClientValues. Any status they
    /// do not match is shown as the raw code.
    /// </summary>
    public static string Status(string status) => status switch
    {
        CommissionReconciliationClientValues.DraftStatus => "Черновик",
        CommissionReconciliationClientValues.CompletedStatus => "Завершена",
        _ => status
    };

    /// <summary>
    /// Draft and completed have their own backgrounds; any other status, including an empty string,
    /// gets the fallback colour.
    /// </summary>
    public static Color StatusBackground(string status) => Color.FromArgb(status switch
    {
        CommissionReconciliationClientValues.DraftStatus => "#F6DA72",
        CommissionReconciliationClientValues.CompletedStatus => "#A9DDB7",
        _ => "#DCE0E5"
    });

    /// <summary>
    /// Each missing end gets its own words, so with both null the text reads "с начала учёта по
    /// сегодня".
    /// </summary>
    public static string Period(DateOnly? from, DateOnly? to) =>
        $"{(from.HasValue ? $"с {from:dd.MM.yyyy}" : "с начала учёта")} по {(to.HasValue ? $"{to:dd.MM.yyyy}" : "сегодня")}";

    /// <summary>
    /// The tuple pattern covers the three combinations with at least one signature; the discard
    /// case is therefore (false, false).
    /// </summary>
    public static string SignedDocuments(bool report, bool stockAct) => (report, stockAct) switch
    {
        (true, true) => "Подписаны отчёт комиссионера и акт сверки",
        (true, false) => "Подписан отчёт комиссионера",
        (false, true) => "Подписан акт сверки остатков",
        _ => "Подписанных документов нет"
    };
}
