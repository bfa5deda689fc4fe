// Part of the backend stand-in: counterparties and their contracts, which the contracts, orders (transport
// companies), accounting, reconciliation and work-task areas share. The contracts area maps its endpoints here.
namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Counterparty> Counterparties { get; set; } = [];
        public List<Contract> Contracts { get; set; } = [];
    }
}

/// <summary>A counterparty (контрагент) with its requisites as the «Создание договора» form sends them.</summary>
public sealed partial class Counterparty
{
    public long Id { get; set; }
    public string? Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Inn { get; set; }
    public string? Ogrn { get; set; }
    public string? Kpp { get; set; }
    public bool IsNpd { get; set; }
    public bool IsTransportCompany { get; set; }
    public string? PostalCode { get; set; }
    public string? Region { get; set; }
    public string? City { get; set; }
    public string? Street { get; set; }
    public string? Building { get; set; }
    public string? Office { get; set; }
    public string? PostalAddress { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Signatory { get; set; }
    public string? SignatoryPosition { get; set; }
    public string? Docum { get; set; }
    public string? BankName { get; set; }
    public string? BankAccount { get; set; }
    public string? Bik { get; set; }
    public string? CorrespondentAccount { get; set; }
    public string? Comment { get; set; }
}

/// <summary>A contract with a counterparty; a commission contract has its own warehouse (WarehouseId).</summary>
public sealed partial class Contract
{
    public long Id { get; set; }
    public long CounterpartyId { get; set; }
    public string? Number { get; set; }
    public string? Date { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Status { get; set; } = "Черновик";
    public string? City { get; set; }
    public long? WarehouseId { get; set; }
    public string? TerminationReason { get; set; }
    public DateOnly? TerminationDate { get; set; }
}
