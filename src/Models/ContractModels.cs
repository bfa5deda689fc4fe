/*
 * Models for the contract register. The contract card turns the server's raw status, counterparty,
 * document and termination values into captions and colours. It also derives from the card's
 * document list whether templates can be generated and whether annexes exist. A status change
 * request carries the contract id, the action, an optional reason and six confirmation flags.
 */
namespace BrireLor.Models;

/// <summary>
/// Contract card of the register. The server sends the raw values and the allowed actions; the
/// texts and colours are computed here.
/// </summary>
public class ContractListItemModel
{
    public long Id { get; set; }
    public long CounterpartyId { get; set; }
    public string? ContractNumber { get; set; }
    public string? ContractDate { get; set; }
    public string ContractType { get; set; } = string.Empty;
    public string ContractStatus { get; set; } = string.Empty;
    public string? ContractCity { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? CounterpartyType { get; set; }
    public string? Inn { get; set; }
    public string? Kpp { get; set; }
    public string? WarehouseName { get; set; }
    public string? TerminationReason { get; set; }
    public DateOnly? TerminationDate { get; set; }
    public bool IsTransportCompany { get; set; }
    public bool HasSignedContract { get; set; }
    public bool CanActivate { get; set; }
    public bool CanTerminate { get; set; }
    public List<ContractDocumentModel> Documents { get; set; } = [];

    /// <summary>
    /// Exact, case-sensitive comparison with the same status literal that StatusBackgroundColor
    /// matches.
    /// </summary>
    public bool IsTerminated => ContractStatus == "Расторгнут";
    /// <summary>Our templates are not generated for transport companies.</summary>
    public bool CanGenerateOwnDocuments => !IsTransportCompany && Documents.Any(x => x.IsMainDocument);
    /// <summary>
    /// True when any document is not flagged main. With an empty Documents list, both this and
    /// CanGenerateOwnDocuments are false.
    /// </summary>
    public bool HasAdditionalDocuments => Documents.Any(x => !x.IsMainDocument);

    public string ContractNumberDisplay => string.IsNullOrWhiteSpace(ContractNumber) ? "Договор без номера" : $"Договор № {ContractNumber}";
    public string ContractTypeDisplay => string.IsNullOrWhiteSpace(ContractType) ? "Вид не указан" : ContractType;
    public string ContractStatusDisplay => string.IsNullOrWhiteSpace(ContractStatus) ? "Статус не указан" : ContractStatus;
    public string CounterpartyNameDisplay => string.IsNullOrWhiteSpace(CounterpartyName) ? "Контрагент не указан" : CounterpartyName;
    /// <summary>
    /// Blank parts are dropped, including a blank CounterpartyType. Type "ООО", ИНН 123, no КПП and
    /// the transport flag give "ООО · ИНН 123 · Транспортная компания".
    /// </summary>
    public string CounterpartyDetails => string.Join(" · ", new[]
    {
        CounterpartyType,
        string.IsNullOrWhiteSpace(Inn) ? null : $"ИНН {Inn}",
        string.IsNullOrWhiteSpace(Kpp) ? null : $"КПП {Kpp}",
        IsTransportCompany ? "Транспортная компания" : null
    }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string ContractDateDisplay => string.IsNullOrWhiteSpace(ContractDate) ? "—" : ContractDate;
    public string ContractCityDisplay => string.IsNullOrWhiteSpace(ContractCity) ? "—" : ContractCity;
    public string WarehouseDisplay => string.IsNullOrWhiteSpace(WarehouseName) ? "Склад не привязан" : WarehouseName;
    /// <summary>
    /// Built whatever the current status is. With neither date nor reason, it reads "Расторгнут.".
    /// With a reason, a colon and the reason replace the final period.
    /// </summary>
    public string TerminationDisplay =>
        $"Расторгнут{(TerminationDate.HasValue ? $" {TerminationDate:dd.MM.yyyy}" : string.Empty)}" +
        (string.IsNullOrWhiteSpace(TerminationReason) ? "." : $": {TerminationReason}");
    public string SignedContractStatusText => HasSignedContract ? "Подписанный экземпляр загружен" : "Подписанный экземпляр не загружен";
    public string TransportToggleText => IsTransportCompany ? "Убрать признак «Транспортная компания»" : "Отметить как транспортную компанию";

    /// <summary>
    /// Keyed on exact Russian status strings; any other or empty status gets the fallback colour.
    /// </summary>
    public Color StatusBackgroundColor => Color.FromArgb(ContractStatus switch
    {
        "На подписании" => "#F6DA72",
        "Действует" => "#A9DDB7",
        "Расторгнут" => "#F39A8E",
        _ => "#DCE0E5"
    });
    public Color SignedContractStatusColor => Color.FromArgb(HasSignedContract ? "#D9EFDF" : "#FBE4A1");
}

/// <summary>One printable document of a contract: the contract itself or an annex.</summary>
public class ContractDocumentModel
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsMainDocument { get; set; }
}

public class ContractOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Action "activate" or "terminate". The six confirmations are required only to terminate a
/// commission contract.
/// </summary>
public class ContractStatusUpdateModel
{
    public long ContractId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Reason { get; set; }
    /// <summary>
    /// All six flags default to false, so a request that does not set them sends no confirmations.
    /// </summary>
    public bool FinalReconciliationConfirmed { get; set; }
    public bool DifferenceSaleConfirmed { get; set; }
    public bool CommissionerReportConfirmed { get; set; }
    public bool StockReconciliationActConfirmed { get; set; }
    public bool ReturnActConfirmed { get; set; }
    public bool GoodsReturnedConfirmed { get; set; }
}
