/*
 * Defines the client models for work and service tasks: codes with Russian labels, picker entries,
 * a list card, the full details form, save and status-change requests, and an operation result.
 * WorkServiceTaskClientValues maps type and status codes to labels, and the list card's text
 * properties call it for display. The details model extends the list card, while
 * SaveWorkServiceTaskModel repeats most editable fields as a separate class. Details, save and
 * status models each carry a Version number.
 */
using System;
using System.Collections.Generic;

namespace BrireLor.Models;

public static class WorkServiceTaskClientValues
{
    public const string Work = "work";
    public const string Service = "service";
    public const string Mixed = "mixed";
    public const string Draft = "draft";
    public const string Agreed = "agreed";
    public const string InProgress = "in_progress";
    public const string Acceptance = "acceptance";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Unknown codes pass through unchanged and null becomes an empty string, so a new server code
    /// shows as raw text instead of failing. Matching is case-sensitive: "Work" does not match
    /// "work" and comes back as "Work".
    /// </summary>
    public static string TypeText(string? value) => value switch
    {
        Work => "Работы",
        Service => "Услуги",
        Mixed => "Работы и услуги",
        _ => value ?? string.Empty,
    };

    /// <summary>
    /// Same fallback as TypeText; codes must match exactly, such as in_progress with its
    /// underscore.
    /// </summary>
    public static string StatusText(string? value) => value switch
    {
        Draft => "Черновик",
        Agreed => "Согласовано",
        InProgress => "В работе",
        Acceptance => "На приёмке",
        Completed => "Завершено",
        Cancelled => "Отменено",
        _ => value ?? string.Empty,
    };
}

public class WorkServiceContractChoiceModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string CounterpartyName { get; set; } = string.Empty;
    public string? CounterpartyType { get; set; }
    /// <summary>
    /// ContractDate is kept as a string rather than DateOnly, so no date parsing happens in this
    /// model.
    /// </summary>
    public string? ContractDate { get; set; }
    public string? ContractCity { get; set; }

    /// <summary>
    /// Number 12 with CounterpartyName Alpha gives "№ 12 · Alpha".
    /// </summary>
    public string Display => $"№ {Number} · {CounterpartyName}";
}

/// <summary>
/// Employee entry for the responsible picker; Display is the text the server builds.
/// </summary>
public class EmployeeChoiceModel
{
    public long Id { get; set; }
    public string Display { get; set; } = string.Empty;
}

/// <summary>
/// Task card for the list; the details model adds the rest of the form on top of it.
/// </summary>
public class WorkServiceTaskListModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// New cards default to the service type, the same default SaveWorkServiceTaskModel uses.
    /// </summary>
    public string ObligationType { get; set; } = WorkServiceTaskClientValues.Service;
    public string Status { get; set; } = string.Empty;
    public DateOnly DueDate { get; set; }
    public decimal TotalAmount { get; set; }
    public string ContractNumber { get; set; } = string.Empty;
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ResponsibleEmployeeName { get; set; }

    public string StatusText => WorkServiceTaskClientValues.StatusText(Status);
    public string TypeText => WorkServiceTaskClientValues.TypeText(ObligationType);
    public string ContractText => $"Договор № {ContractNumber} · {CounterpartyName}";
    /// <summary>
    /// Renders DueDate as two-digit day, two-digit month and four-digit year joined by dots.
    /// </summary>
    public string DueText => $"Срок: {DueDate:dd.MM.yyyy}";
    /// <summary>
    /// N2 follows the current culture's separators; 1234.5 shows as "1,234.50 ₽" under an English
    /// or invariant culture.
    /// </summary>
    public string AmountText => $"{TotalAmount:N2} ₽";
}

public class WorkServiceTaskMetadataModel
{
    /// <summary>
    /// Both lists start empty rather than null, so pickers can bind to them before data arrives.
    /// </summary>
    public List<WorkServiceContractChoiceModel> Contracts { get; set; } = new();
    public List<EmployeeChoiceModel> Employees { get; set; } = new();
}

public class WorkServiceTaskDetailsModel : WorkServiceTaskListModel
{
    public long ContractId { get; set; }
    public long? ResponsibleEmployeeId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? Purpose { get; set; }
    public string? WorkResults { get; set; }
    public string? ServicesDescription { get; set; }
    public string? TechnicalRequirements { get; set; }
    public string? QualityCriteria { get; set; }
    public string? SourceFiles { get; set; }
    public string? ReportingRequirements { get; set; }
    public string? PerformanceIndicators { get; set; }
    public string? Stages { get; set; }
    public DateOnly StartDate { get; set; }
    public string? StartConditions { get; set; }
    public decimal WorkAmount { get; set; }
    public decimal ServiceAmount { get; set; }
    public string? TaxTerms { get; set; }
    /// <summary>
    /// PaymentType defaults to postpayment and InspectionDays to 5, the same defaults as in
    /// SaveWorkServiceTaskModel.
    /// </summary>
    public string PaymentType { get; set; } = "postpayment";
    public string PaymentTerms { get; set; } = string.Empty;
    public string TransferMethod { get; set; } = string.Empty;
    public DateOnly? PaymentDueDate { get; set; }
    public string? ReimbursableExpenses { get; set; }
    public string? AcceptanceCriteria { get; set; }
    public int InspectionDays { get; set; } = 5;
    public string? CorrectionProcedure { get; set; }
    public string? ConfirmationDocuments { get; set; }
    public string? IntellectualPropertyTerms { get; set; }
    public string? SourceFormats { get; set; }
    public string? PreexistingComponents { get; set; }
    public string? ThirdPartyMaterials { get; set; }
    public string? PortfolioPermission { get; set; }
    public string? CustomerMaterials { get; set; }
    public string? DigitalAccess { get; set; }
    public string? ReturnProcedure { get; set; }
    public string? InformationSecurity { get; set; }
    public string? Subcontractors { get; set; }
    public string? AdvertisingTerms { get; set; }
    public decimal? AdvertisingReward { get; set; }
    public decimal? AdvertisingBudget { get; set; }
    public string? AdvertisingBudgetControl { get; set; }
    public string? PersonalDataTerms { get; set; }
    public string? Licenses { get; set; }
    public string? SpecialConditions { get; set; }
    public DateOnly? ActualCompletedDate { get; set; }
    public string? CompletionSummary { get; set; }
    public string? AcceptanceNotes { get; set; }
    public long? PayableTransactionId { get; set; }
    /// <summary>
    /// Set once a signed PDF of the task or of the act has been uploaded.
    /// </summary>
    public bool HasSignedTask { get; set; }
    public bool HasSignedAct { get; set; }
    public long Version { get; set; }
}

/// <summary>
/// Save request; it lacks Number, Status, ContractNumber, CounterpartyName,
/// ResponsibleEmployeeName, ActualCompletedDate, PayableTransactionId and the signed flags, so none
/// of these can be set through it.
/// </summary>
public class SaveWorkServiceTaskModel
{
    public long Id { get; set; }
    public long ContractId { get; set; }
    public long? ResponsibleEmployeeId { get; set; }
    public string ObligationType { get; set; } = WorkServiceTaskClientValues.Service;
    public string Title { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string? Purpose { get; set; }
    public string? WorkResults { get; set; }
    public string? ServicesDescription { get; set; }
    public string? TechnicalRequirements { get; set; }
    public string? QualityCriteria { get; set; }
    public string? SourceFiles { get; set; }
    public string? ReportingRequirements { get; set; }
    public string? PerformanceIndicators { get; set; }
    public string? Stages { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly DueDate { get; set; }
    public string? StartConditions { get; set; }
    /// <summary>
    /// TotalAmount, WorkAmount and ServiceAmount are independent fields; nothing here checks that
    /// the parts add up to the total.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal WorkAmount { get; set; }
    public decimal ServiceAmount { get; set; }
    public string? TaxTerms { get; set; }
    public string PaymentType { get; set; } = "postpayment";
    public string PaymentTerms { get; set; } = string.Empty;
    public string TransferMethod { get; set; } = string.Empty;
    /// <summary>
    /// PaymentDueDate is optional, while StartDate and DueDate are required DateOnly values that
    /// fall back to the minimum date if never set.
    /// </summary>
    public DateOnly? PaymentDueDate { get; set; }
    public string? ReimbursableExpenses { get; set; }
    public string? AcceptanceCriteria { get; set; }
    public int InspectionDays { get; set; } = 5;
    public string? CorrectionProcedure { get; set; }
    public string? ConfirmationDocuments { get; set; }
    public string? IntellectualPropertyTerms { get; set; }
    public string? SourceFormats { get; set; }
    public string? PreexistingComponents { get; set; }
    public string? ThirdPartyMaterials { get; set; }
    public string? PortfolioPermission { get; set; }
    public string? CustomerMaterials { get; set; }
    public string? DigitalAccess { get; set; }
    public string? ReturnProcedure { get; set; }
    public string? InformationSecurity { get; set; }
    public string? Subcontractors { get; set; }
    public string? AdvertisingTerms { get; set; }
    public decimal? AdvertisingReward { get; set; }
    public decimal? AdvertisingBudget { get; set; }
    public string? AdvertisingBudgetControl { get; set; }
    public string? PersonalDataTerms { get; set; }
    public string? Licenses { get; set; }
    public string? SpecialConditions { get; set; }
    public string? CompletionSummary { get; set; }
    public string? AcceptanceNotes { get; set; }
    public long Version { get; set; }
}

public class WorkServiceTaskStatusModel
{
    /// <summary>
    /// Action is a plain string with no matching constants in WorkServiceTaskClientValues; Comment
    /// may be null.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public long Version { get; set; }
}

public class WorkServiceTaskOperationResultModel
{
    /// <summary>
    /// Id and Number are nullable, so a result can report success or failure without naming a task.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public long? Id { get; set; }
    public string? Number { get; set; }
}
