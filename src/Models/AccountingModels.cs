/*
 * Data shapes of the accounting section: lookup lists, period figures, operations with their
 * postings and documents, settlements, reports, and the request bodies sent to create or change
 * records. Display properties format amounts through AccountingFormat.Money, so every sum shows
 * the same way, and ToString overrides give the text that pickers and plain lists show.
 */
namespace BrireLor.Models;

public static class AccountingFormat
{
    /// <summary>Whole amounts show no kopecks: 0 gives "0 ₽", 1500.5 gives "1 500,5 ₽" in ru-RU.</summary>
    public static string Money(decimal value) => $"{value:#,0.##} ₽";
}

/// <summary>Code sent to the server and the name shown in a picker.</summary>
public sealed record AccountingChoiceModel(string Value, string Name)
{
    /// <summary>
    /// Pickers show Name through this override, while Value is the code that is sent.
    /// </summary>
    public override string ToString() => Name;
}

public static class AccountingClientValues
{
    /// <summary>Operation types entered by hand; income comes first, the form's default.</summary>
    public static readonly IReadOnlyList<AccountingChoiceModel> ManualOperationTypes =
    [
        new("income", "Поступление"),
        new("expense", "Списание"),
        new("transfer", "Перемещение"),
        new("receivable", "Начисление нам"),
        new("payable", "Начисление к оплате"),
        new("owner_contribution", "Вложение владельца"),
        new("owner_withdrawal", "Вывод средств"),
        new("opening_balance", "Начальный остаток")
    ];
}

public class AccountingAccountModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>bank, cash or marketplace for money accounts.</summary>
    public string Subtype { get; set; } = string.Empty;
    public bool IsMoney { get; set; }
    public bool IsSystem { get; set; }
    public bool IsArchive { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// Known subtypes get a Russian name; any other code shows as "Системный счёт" for a system
    /// account, or else the raw code, e.g. "deposit" stays "deposit".
    /// </summary>
    public string SubtypeName => Subtype switch
    {
        "bank" => "Банковский счёт",
        "cash" => "Касса / наличные",
        "marketplace" => "Счёт маркетплейса",
        _ => IsSystem ? "Системный счёт" : Subtype
    };
    /// <summary>
    /// Formatted like every amount here: 2500 gives "2 500 ₽" in ru-RU.
    /// </summary>
    public string BalanceText => AccountingFormat.Money(Balance);
    public override string ToString() => Name;
}

public class AccountingCounterpartyModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public string Kind { get; set; } = string.Empty;
    public bool IsArchive { get; set; }

    /// <summary>
    /// The contract is added only when present: Name "X" with contract "12" gives "X · договор №
    /// 12", and with none just "X".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(ContractNumber) ? Name : $"{Name} · договор № {ContractNumber}";
    public override string ToString() => DisplayName;
}

public class AccountingCategoryModel
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>"income" or "expense".</summary>
    public string Direction { get; set; } = string.Empty;
    public override string ToString() => Name;
}

public class AccountingMetadataModel
{
    /// <summary>
    /// All three start as empty lists, not null.
    /// </summary>
    public List<AccountingAccountModel> Accounts { get; set; } = [];
    public List<AccountingCounterpartyModel> Counterparties { get; set; } = [];
    public List<AccountingCategoryModel> Categories { get; set; } = [];
}

/// <summary>Figures of the overview for a period; the server computes them, the page shows them as they come.</summary>
public class AccountingOverviewModel
{
    public decimal AvailableMoney { get; set; }
    public decimal OzonPendingBalance { get; set; }
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
    public decimal Income { get; set; }
    public decimal Expense { get; set; }
    public decimal Profit { get; set; }
    public decimal CashIn { get; set; }
    public decimal CashOut { get; set; }
    public decimal PaidWithRealMoney { get; set; }
    public decimal InventoryPurchased { get; set; }
    public decimal InventoryConsumed { get; set; }
    public decimal InventoryBalance { get; set; }
    public decimal CostOfGoods { get; set; }
    public decimal OperatingExpenses { get; set; }
    public decimal PeriodOwnerInvested { get; set; }
    public decimal PeriodOwnerWithdrawn { get; set; }
    public decimal CashBalanceChange { get; set; }
    public decimal OwnerInvested { get; set; }
    public decimal OwnerWithdrawn { get; set; }
    /// <summary>
    /// Running total kept apart from the period's Profit, which covers only the requested period.
    /// </summary>
    public decimal CumulativeProfit { get; set; }
    public decimal RemainingToPayback { get; set; }
    /// <summary>Percent, not a fraction: 35 means 35 %.</summary>
    public decimal PaybackPercentage { get; set; }
    public DateOnly? AccountingDataFrom { get; set; }
    public decimal OzonProfit { get; set; }
    public decimal OzonGrossSales { get; set; }
    public decimal OzonPointsAccrued { get; set; }
    public decimal OzonCashRevenue { get; set; }
    public decimal OzonOtherIncome { get; set; }
    public decimal OzonServiceCharges { get; set; }
    public decimal OzonPointsUsed { get; set; }
    public decimal OzonMoneyWithheld { get; set; }
    public decimal OzonCostOfGoods { get; set; }
    public bool IsOzonTransitionPeriod { get; set; }
    public string? OzonTransitionNote { get; set; }
    public int OverduePayments { get; set; }
    public int OperationsWithoutDocuments { get; set; }
    /// <summary>
    /// Start as empty lists, so a period with no accounts or no movements gives empty lists.
    /// </summary>
    public List<AccountingAccountModel> MoneyAccounts { get; set; } = [];
    public List<AccountingDailyPointModel> DailyCashFlow { get; set; } = [];
}

public class AccountingDailyPointModel
{
    public DateOnly Date { get; set; }
    public decimal Incoming { get; set; }
    public decimal Outgoing { get; set; }
}

public class AccountingPagedResultModel<T>
{
    /// <summary>
    /// The rows of the current page only; Total counts every match.
    /// </summary>
    public List<T> Items { get; set; } = [];
    /// <summary>All matches, not only the page returned.</summary>
    public int Total { get; set; }
}

/// <summary>Operation row. TypeName comes from the server, which also names derived operations (sales, reversals).</summary>
public class AccountingOperationModel
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Negative amounts keep their sign, e.g. -300 gives "-300 ₽".
    /// </summary>
    public string AmountText => AccountingFormat.Money(Amount);
    /// <summary>
    /// Fixed day.month.year pattern with two-digit day and month and a four-digit year, whatever
    /// the culture.
    /// </summary>
    public string DateText => Date.ToString("dd.MM.yyyy");
}

public class AccountingOperationDetailsModel : AccountingOperationModel
{
    public string StatusName { get; set; } = string.Empty;
    public string? CounterpartyName { get; set; }
    public string? ContractNumber { get; set; }
    public string SourceDisplay { get; set; } = string.Empty;
    public string? CategoryName { get; set; }
    public bool CanReverse { get; set; }
    public List<AccountingDocumentModel> Documents { get; set; } = [];
    public List<AccountingEntryModel> Entries { get; set; } = [];

    /// <summary>
    /// A dash when there is no counterparty; the contract is added only when both names are
    /// present.
    /// </summary>
    public string CounterpartyDisplay => string.IsNullOrWhiteSpace(CounterpartyName)
        ? "—"
        : string.IsNullOrWhiteSpace(ContractNumber) ? CounterpartyName : $"{CounterpartyName} · договор № {ContractNumber}";
}

/// <summary>Posting line of an operation.</summary>
public class AccountingEntryModel
{
    public string AccountName { get; set; } = string.Empty;
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }

    /// <summary>
    /// One line per posting, e.g. debit 1500 and credit 0 on account "Касса" gives "Касса: дебет 1
    /// 500 ₽ · кредит 0 ₽".
    /// </summary>
    public override string ToString() =>
        $"{AccountName}: дебет {AccountingFormat.Money(Debit)} · кредит {AccountingFormat.Money(Credit)}";
}

public class AccountingDocumentModel
{
    public long Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>Счёт, Чек, Акт, Накладная or Другое.</summary>
    public string Kind { get; set; } = string.Empty;
    public bool IsSigned { get; set; }

    /// <summary>
    /// The suffix is added only for signed files: Kind "Акт", file "a.pdf", signed, gives "Акт:
    /// a.pdf (подписан)".
    /// </summary>
    public override string ToString() => $"{Kind}: {FileName}{(IsSigned ? " (подписан)" : string.Empty)}";
}

/// <summary>
/// Debts with one counterparty under one contract. CounterpartyName and Status have setters
/// because the settlement row binds them two-way.
/// </summary>
public class AccountingSettlementModel
{
    public long CounterpartyId { get; set; }
    public string CounterpartyName { get; set; } = string.Empty;
    public string? ContractNumber { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
    public decimal OverdueReceivable { get; set; }
    public decimal OverduePayable { get; set; }

    /// <summary>
    /// Uses the net of the two sums, not the overdue ones: receivable 1000 and payable 300 give
    /// "Нам должны 700 ₽", 200 and 500 give "Мы должны 300 ₽", and equal sums read as closed.
    /// </summary>
    public string MainAmountText => (Receivable - Payable) switch
    {
        > 0 => "Нам должны " + AccountingFormat.Money(Receivable - Payable),
        < 0 => "Мы должны " + AccountingFormat.Money(Payable - Receivable),
        _ => "Расчёты закрыты"
    };
    /// <summary>
    /// A missing or blank contract number reads "Без договора".
    /// </summary>
    public string ContractDisplay => string.IsNullOrWhiteSpace(ContractNumber) ? "Без договора" : $"Договор № {ContractNumber}";
    public string ReceivableText => AccountingFormat.Money(Receivable);
    public string PayableText => AccountingFormat.Money(Payable);
}

public class AccountingSettlementDetailsModel
{
    /// <summary>
    /// Starts as an empty summary, so the page has an object before data arrives.
    /// </summary>
    public AccountingSettlementModel Summary { get; set; } = new();
    public List<AccountingOperationModel> Operations { get; set; } = [];
}

public class AccountingReportModel
{
    public string Title { get; set; } = string.Empty;
    public decimal Income { get; set; }
    public decimal Expense { get; set; }
    /// <summary>
    /// Its own field next to Income and Expense; nothing here derives it from them.
    /// </summary>
    public decimal Balance { get; set; }
    public List<AccountingReportRowModel> Rows { get; set; } = [];
}

public class AccountingReportRowModel
{
    public string Label { get; set; } = string.Empty;
    public string? Secondary { get; set; }
    public decimal Incoming { get; set; }
    public decimal Outgoing { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// Each column is formatted on its own; a row's Balance is taken as given, not computed from
    /// Incoming and Outgoing.
    /// </summary>
    public string IncomingText => AccountingFormat.Money(Incoming);
    public string OutgoingText => AccountingFormat.Money(Outgoing);
    public string BalanceText => AccountingFormat.Money(Balance);
}

public class AccountingApiResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Nullable: the result may carry no number.
    /// </summary>
    public string? Number { get; set; }
}

public class AccountingSyncResultModel
{
}

public class CreateAccountingOperationModel
{
    public string Mode { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// Both account ids are nullable, so an operation may name one account, two, or none.
    /// </summary>
    public long? AccountId { get; set; }
    public long? DestinationAccountId { get; set; }
    public long? CategoryId { get; set; }
    public long? CounterpartyId { get; set; }
    public string? ContractNumber { get; set; }
    /// <summary>
    /// Optional; null means no due date is sent.
    /// </summary>
    public DateOnly? DueDate { get; set; }
    public string? Description { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
}

/// <summary>Direction "payment_received" or "payment_made".</summary>
public class CreateAccountingPaymentModel
{
    public string Mode { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// Unlike in operations, both ids are required here, and an unset id stays 0.
    /// </summary>
    public long AccountId { get; set; }
    public long CounterpartyId { get; set; }
    public string? ContractNumber { get; set; }
    public string? Description { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
}

public class SaveAccountingAccountModel
{
    public string Mode { get; set; } = string.Empty;
    public long? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subtype { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
    /// <summary>
    /// A plain flag with no default, so an account saved without setting it is sent as inactive.
    /// </summary>
    public bool Active { get; set; }
}

public class CloseAccountingPeriodModel
{
    public string Mode { get; set; } = string.Empty;
    /// <summary>
    /// The period is given by its two end dates.
    /// </summary>
    public DateOnly DateFrom { get; set; }
    public DateOnly DateTo { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? Comment { get; set; }
}
