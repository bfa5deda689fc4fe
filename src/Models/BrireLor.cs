/*
 * Carries the supply-order document form: a read model of one order, a request model for
 * generating a document, and the VAT choices for the picker. The metadata holds the order's
 * numbers, three required document dates, two optional dates, delivery details and default
 * transport and payment texts. CanGenerateUpd and UpdUnavailableReason report whether the Upd
 * option is open. The request names its document through DocumentKind and its VAT choice through
 * VatMode, each a plain string.
 */
using System;

namespace BrireLor.Models;

public sealed class SupplyOrderDocumentMetadataModel
{
    public long OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string OrderStatus { get; set; } = string.Empty;
    public string CounterpartyName { get; set; } = string.Empty;
    public string ContractNumber { get; set; } = string.Empty;
    public string SpecificationNumber { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public string UpdNumber { get; set; } = string.Empty;
    public DateOnly SpecificationDate { get; set; }
    public DateOnly InvoiceDate { get; set; }
    public DateOnly UpdDate { get; set; }
    /// <summary>
    /// ShipmentDate and PlannedDeliveryDate are nullable, unlike the three document dates, so only
    /// these two can be absent. The others fall back to default(DateOnly), the minimum value, when
    /// not set.
    /// </summary>
    public DateOnly? ShipmentDate { get; set; }
    public DateOnly? PlannedDeliveryDate { get; set; }
    public string DeliveryType { get; set; } = string.Empty;
    public string? DeliveryAddress { get; set; }
    public string? RecipientContact { get; set; }
    public string DefaultTransportReference { get; set; } = string.Empty;
    public string DefaultPaymentPurpose { get; set; } = string.Empty;
    /// <summary>
    /// CanGenerateUpd and UpdUnavailableReason are separate properties; nothing here clears the
    /// reason when generation is allowed.
    /// </summary>
    public bool CanGenerateUpd { get; set; }
    public string? UpdUnavailableReason { get; set; }
}

public sealed class GenerateSupplyOrderDocumentModel
{
    public string DocumentKind { get; set; } = string.Empty;
    public DateOnly DocumentDate { get; set; }
    public DateOnly SpecificationDate { get; set; }
    public DateOnly? ShipmentDate { get; set; }
    public string? PaymentTerms { get; set; }
    public string? DeliveryTerms { get; set; }
    public string? TransferMethod { get; set; }
    public string? Carrier { get; set; }
    public string? TransferAddress { get; set; }
    public string? RecipientContact { get; set; }
    public string? ProductionTerms { get; set; }
    public string? SpecialTerms { get; set; }
    public DateOnly? PaymentDueDate { get; set; }
    public string? PaymentPurpose { get; set; }
    public string? PaymentDocumentReference { get; set; }
    public string? TransportReference { get; set; }
    public string? ShipmentNotes { get; set; }
    public string? AcceptanceNotes { get; set; }
    public string? SellerTransferPosition { get; set; }
    public string? SellerTransferName { get; set; }
    /// <summary>
    /// The flag and the two responsible fields are independent; nothing here copies the transfer
    /// person into them, so whoever builds or reads the request must apply the flag.
    /// </summary>
    public bool SellerResponsibleSameAsTransfer { get; set; }
    public string? SellerResponsiblePosition { get; set; }
    public string? SellerResponsibleName { get; set; }
    public string? BuyerReceiverPosition { get; set; }
    public string? BuyerReceiverName { get; set; }
    public DateOnly? AcceptanceDate { get; set; }
    /// <summary>
    /// Same pattern for the buyer side: the flag does not fill BuyerResponsiblePosition or
    /// BuyerResponsibleName.
    /// </summary>
    public bool BuyerResponsibleSameAsReceiver { get; set; }
    public string? BuyerResponsiblePosition { get; set; }
    public string? BuyerResponsibleName { get; set; }
    /// <summary>
    /// Empty by default, so a request built without a VAT pick sends a string rather than null.
    /// </summary>
    public string VatMode { get; set; } = string.Empty;
    public string TaxDescription { get; set; } = string.Empty;
}

/// <summary>
/// One VAT choice of the supply-document form; the picker shows its name, the request carries its code.
/// </summary>
public sealed class SupplyVatChoiceModel
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Pickers that render items through ToString show Name; without this override they would show
    /// the type name.
    /// </summary>
    public override string ToString() => Name;
}
