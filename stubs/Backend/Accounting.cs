// Part of the backend stand-in: accounting (accounting/*) and purchases (purchases/*). The ledger is double
// entry: every operation stores its postings (debit account, credit account, amount), and balances, debts,
// the overview and the reports are computed from them. Debts are settled oldest first; a reversal is a new
// operation with the opposite postings; a closed period refuses operations dated inside it. Purchases work
// on the shared materials: a material at or below its minimum gets a "needed" purchase, and receiving one
// adds to its stock and posts the payment.
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        /// <summary>System accounts (seeded, with a Code) and the money accounts the settings page adds.</summary>
        public List<AccountingAccount> AccountingAccounts { get; set; } = [];
        public List<AccountingCategory> AccountingCategories { get; set; } = [];
        public List<AccountingOperation> AccountingOperations { get; set; } = [];
        public List<AccountingDocument> AccountingDocuments { get; set; } = [];
        public List<ClosedPeriod> ClosedPeriods { get; set; } = [];
        public List<MaterialPurchase> Purchases { get; set; } = [];
    }

    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    private static readonly Dictionary<string, string> OperationTypeNames = new()
    {
        ["income"] = "Поступление", ["expense"] = "Списание", ["transfer"] = "Перемещение",
        ["receivable"] = "Начисление нам", ["payable"] = "Начисление к оплате", ["payment_received"] = "Получена оплата",
        ["payment_made"] = "Произведена оплата", ["owner_contribution"] = "Вложение владельца",
        ["owner_withdrawal"] = "Вывод средств", ["opening_balance"] = "Начальный остаток", ["sale"] = "Продажа",
        ["reversal"] = "Отмена операции"
    };

    /// <summary>The source codes of AccountingPage's filter.</summary>
    private static readonly Dictionary<string, string> OperationSourceNames = new()
    {
        ["manual"] = "Вручную", ["sale"] = "Продажи", ["purchase"] = "Закупки", ["cdek"] = "СДЭК", ["ozon"] = "Ozon"
    };

    private static string Money(decimal value) => value.ToString("#,0.##", Ru) + " ₽";

    private static string Day(DateOnly date) => date.ToString("dd.MM.yyyy", Ru);

    /// <summary>An error the client shows as it comes (EnsureAccountingSuccessAsync reads plain text).</summary>
    private static IResult Refuse(int status, string message) => Results.Text(message, "text/plain; charset=utf-8", Encoding.UTF8, status);

    private static long SystemAccount(Data data, string code) => data.AccountingAccounts.First(a => a.Code == code).Id;

    private static AccountingAccount? MoneyAccount(Data data, long? id) => data.AccountingAccounts.Find(a => a.Id == id && a.IsMoney);

    /// <summary>The closed period a date falls in, as the refusal message; null when the date is open.</summary>
    private static string? ClosedFor(Data data, DateOnly date) => data.ClosedPeriods.Find(p => p.DateFrom <= date && date <= p.DateTo) is { } p
        ? $"Период {Day(p.DateFrom)} – {Day(p.DateTo)} закрыт: операции за {Day(date)} не принимаются." : null;

    /// <summary>
    /// Posts an operation (Type and Source codes as AccountingPage names them): checks the closed periods,
    /// gives it its number and (unless it has them) its postings and stores it. Returns the refusal message, or null when posted.
    /// Areas that post to the ledger (sales, reconciliations, purchases for manufacturing, CDEK invoices and payments,
    /// completed work tasks) call this too.
    /// </summary>
    public static string? PostOperation(Data data, AccountingOperation operation)
    {
        if (ClosedFor(data, operation.Date) is { } closed) return closed;
        operation.Id = NextId(data.AccountingOperations, o => o.Id);
        operation.Number = $"ОП-{operation.Id:D5}";
        data.AccountingOperations.Add(operation);
        if (operation.Postings.Count > 0) return null;
        var category = data.AccountingCategories.Find(c => c.Id == operation.CategoryId);
        long Sys(string code) => SystemAccount(data, code);
        var costs = Sys(category?.Inventory == true ? "inventory" : "expense");
        var money = operation.AccountId ?? 0;
        var (debit, credit) = operation.Type switch
        {
            "income" or "sale" => (money, Sys("income")),
            "expense" => (costs, money),
            "transfer" => (operation.DestinationAccountId ?? 0, money),
            "receivable" => (Sys("receivable"), Sys("income")),
            "payable" => (costs, Sys("payable")),
            "payment_received" => (money, Sys("receivable")),
            "payment_made" => (Sys("payable"), money),
            "owner_contribution" => (money, Sys("owner")),
            "owner_withdrawal" => (Sys("owner"), money),
            "opening_balance" => (money, Sys("opening")),
            _ => throw new ArgumentException("Неизвестный вид операции: " + operation.Type)
        };
        operation.Postings = [new AccountingPosting(debit, credit, operation.Amount)];
        return null;
    }

    /// <summary>A money account of the business (not a system or archived one), one of the subtype first.</summary>
    public static AccountingAccount? OwnAccount(Data data, string subtype) => data.AccountingAccounts
        .Where(a => a.IsMoney && !a.IsSystem && !a.IsArchive).OrderBy(a => a.Subtype != subtype).ThenBy(a => a.Id).FirstOrDefault();

    /// <summary>
    /// Posts a sale's money (less the bonus points it redeemed) to the cash desk for «Наличные», else to the bank, as
    /// income of «Продажи»; nothing while the business keeps no money account. Returns the refusal message, or null.
    /// </summary>
    public static string? PostSale(Data data, Sale sale) => OwnAccount(data, sale.PaymentType == "Наличные" ? "cash" : "bank") is { } account
        ? PostOperation(data, new AccountingOperation
        {
            Type = "sale", Source = "sale", Amount = sale.Summa - sale.RedeemedPoints, Date = sale.Date, AccountId = account.Id,
            CategoryId = data.AccountingCategories.Find(c => c.Name == "Продажи")?.Id, Description = $"Продажа № {sale.Nomber}"
        })
        : null;

    /// <summary>
    /// Writes a sale's goods off at their cost (the products' prime cost × quantity) from «Запасы» to «Себестоимость»;
    /// nothing for goods without a cost. Callers check the closed periods for the sale's date first.
    /// </summary>
    public static void PostCostOfGoods(Data data, Sale sale)
    {
        var cost = sale.Lines.Sum(l => (data.Products.Find(p => p.Id == l.ProductId)?.Prime ?? 0) * l.Quantity);
        if (cost > 0)
            PostOperation(data, new AccountingOperation
            {
                Type = "expense", Source = "sale", Amount = cost, Date = sale.Date, Description = $"Себестоимость продажи № {sale.Nomber}",
                Postings = [new AccountingPosting(SystemAccount(data, "cogs"), SystemAccount(data, "inventory"), cost)]
            });
    }

    private static decimal Balance(Data data, AccountingAccount account, DateOnly? until = null) => account.OpeningBalance +
        data.AccountingOperations.Where(o => until is null || o.Date <= until).SelectMany(o => o.Postings)
            .Sum(p => (p.Debit == account.Id ? p.Amount : 0) - (p.Credit == account.Id ? p.Amount : 0));

    /// <summary>Debit minus credit of an operation on the accounts chosen.</summary>
    private static decimal Net(AccountingOperation operation, Func<long, bool> on) =>
        operation.Postings.Sum(p => (on(p.Debit) ? p.Amount : 0) - (on(p.Credit) ? p.Amount : 0));

    /// <summary>
    /// Inflow and outflow of the chosen accounts. A reversal counts against the side of the operation it
    /// reverses (a reversed receipt lowers the inflow rather than adding an outflow).
    /// </summary>
    private static (decimal In, decimal Out) Flow(Data data, IEnumerable<AccountingOperation> operations, Func<long, bool> on)
    {
        decimal inflow = 0, outflow = 0;
        foreach (var operation in operations)
        {
            var net = Net(operation, on);
            var original = operation.ReversalOf is { } id ? Net(data.AccountingOperations.First(o => o.Id == id), on) : net;
            if (original > 0) inflow += net;
            else if (original < 0) outflow -= net;
        }
        return (inflow, outflow);
    }

    /// <summary>The type that decides an operation's place: a reversal's is that of the operation it reverses.</summary>
    private static string KindOf(Data data, AccountingOperation operation) => operation.ReversalOf is { } id
        ? data.AccountingOperations.First(o => o.Id == id).Type : operation.Type;

    private sealed record Settlement(long CounterpartyId, string? ContractNumber, decimal Receivable, decimal Payable,
        decimal OverdueReceivable, decimal OverduePayable, int OverdueCount);

    /// <summary>
    /// Debts with one counterparty under one contract: payments settle the accruals oldest first, and what
    /// a payment leaves over is an advance (an advance received is a debt of ours, one paid is theirs).
    /// </summary>
    private static Settlement SettlementOf(Data data, long counterpartyId, string? contract, DateOnly until)
    {
        var live = data.AccountingOperations.Where(o => o.CounterpartyId == counterpartyId && o.ContractNumber == contract
            && o.ReversalOf is null && o.ReversedBy is null && o.Date <= until).ToList();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var late = 0;
        (decimal Open, decimal Overdue, decimal Advance) Side(string accrual, string payment)
        {
            var paid = live.Where(o => o.Type == payment).Sum(o => o.Amount);
            decimal open = 0, overdue = 0;
            foreach (var debt in live.Where(o => o.Type == accrual).OrderBy(o => o.Date).ThenBy(o => o.Id))
            {
                var rest = debt.Amount - Math.Min(paid, debt.Amount);
                paid -= debt.Amount - rest;
                open += rest;
                if (debt.DueDate is not { } due || due >= today || rest == 0) continue;
                overdue += rest;
                late++;
            }
            return (open, overdue, paid);
        }
        var ours = Side("receivable", "payment_received");
        var theirs = Side("payable", "payment_made");
        return new(counterpartyId, contract, ours.Open + theirs.Advance, theirs.Open + ours.Advance, ours.Overdue, theirs.Overdue, late);
    }

    private static List<Settlement> Settlements(Data data, DateOnly until) => data.AccountingOperations
        .Where(o => o.CounterpartyId is not null && o.Type is "receivable" or "payable" or "payment_received" or "payment_made")
        .Select(o => (Id: o.CounterpartyId!.Value, o.ContractNumber)).Distinct()
        .Select(k => SettlementOf(data, k.Id, k.ContractNumber, until)).ToList();

    private static string CounterpartyName(Data data, long? id) => data.Counterparties.Find(c => c.Id == id)?.Name ?? "";

    private static object SettlementJson(Data data, Settlement s) => new
    {
        counterpartyId = s.CounterpartyId,
        counterpartyName = CounterpartyName(data, s.CounterpartyId),
        contractNumber = s.ContractNumber,
        status = s.OverdueReceivable + s.OverduePayable > 0 ? "Есть просрочка" : s.Receivable + s.Payable > 0 ? "Расчёты открыты" : "Расчёты закрыты",
        receivable = s.Receivable,
        payable = s.Payable,
        overdueReceivable = s.OverdueReceivable,
        overduePayable = s.OverduePayable
    };

    private static object AccountJson(Data data, AccountingAccount a) => new
    {
        id = a.Id, name = a.Name, subtype = a.Subtype, isMoney = a.IsMoney, isSystem = a.IsSystem, isArchive = a.IsArchive,
        openingBalance = a.OpeningBalance, balance = Balance(data, a)
    };

    private static object OperationJson(AccountingOperation o) => new
    {
        id = o.Id, number = o.Number, typeName = OperationTypeNames.GetValueOrDefault(o.Type, o.Type), amount = o.Amount,
        date = o.Date, description = o.Description
    };

    private sealed record OperationBody(string? Mode, string? Type, decimal Amount, DateOnly Date, long? AccountId,
        long? DestinationAccountId, long? CategoryId, long? CounterpartyId, string? ContractNumber, DateOnly? DueDate,
        string? Description, string? CreatedBy);
    private sealed record PaymentBody(string? Mode, string? Direction, decimal Amount, DateOnly Date, long AccountId,
        long CounterpartyId, string? ContractNumber, string? Description, string? CreatedBy);
    private sealed record ReverseBody(string? Mode, string? Reason, string? UserName);
    private sealed record AccountBody(string? Mode, long? Id, string? Name, string? Subtype, decimal OpeningBalance, bool Active);
    private sealed record CloseBody(string? Mode, DateOnly DateFrom, DateOnly DateTo, string? UserName, string? Comment);

    private static IResult Done(string message, string? number = null) => Results.Json(new { success = true, message, number }, Json);

    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    public void MapAccounting(WebApplication app)
    {
        app.MapGet("accounting/metadata", (HttpContext http, string? mode) => Run(http, "AC", TabLevel.Read, mode, (data, _) =>
            Results.Json(new
            {
                accounts = data.AccountingAccounts.Select(a => AccountJson(data, a)),
                // One row per contract (a counterparty without contracts gets one row without a number).
                counterparties = data.Counterparties.SelectMany(c => data.Contracts.Where(k => k.CounterpartyId == c.Id).DefaultIfEmpty().Select(k => new
                {
                    id = c.Id, name = c.Name, contractNumber = k?.Number,
                    kind = c.IsTransportCompany ? "Транспортная компания" : k?.Type ?? c.Type ?? "", isArchive = k?.Status == "Расторгнут"
                })),
                categories = data.AccountingCategories.Select(c => new { id = c.Id, name = c.Name, direction = c.Direction })
            }, Json)));

        app.MapGet("accounting/overview", (HttpContext http, string? mode, DateOnly dateFrom, DateOnly dateTo) =>
            Run(http, "AC", TabLevel.Read, mode, (data, _) => Results.Json(Overview(data, dateFrom, dateTo), Json)));

        app.MapGet("accounting/operations", (HttpContext http, string? mode, int? page, int? pageSize, DateOnly? dateFrom, DateOnly? dateTo,
            string? search, string? type, string? sourceType, long? counterpartyId) => Run(http, "AC", TabLevel.Read, mode, (data, _) =>
        {
            var found = data.AccountingOperations.Where(o => (dateFrom is null || o.Date >= dateFrom) && (dateTo is null || o.Date <= dateTo)
                    && (type is null || o.Type == type) && (sourceType is null || o.Source == sourceType)
                    && (counterpartyId is null || o.CounterpartyId == counterpartyId)
                    && (search is null || new[] { o.Number, o.Description, CounterpartyName(data, o.CounterpartyId) }
                        .Any(t => t?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)))
                .OrderByDescending(o => o.Date).ThenByDescending(o => o.Id).ToList();
            var size = Math.Max(1, pageSize ?? 80);
            return Results.Json(new { items = found.Skip((Math.Max(1, page ?? 1) - 1) * size).Take(size).Select(OperationJson), total = found.Count }, Json);
        }));

        app.MapGet("accounting/operations/{id:long}", (HttpContext http, long id, string? mode) => Run(http, "AC", TabLevel.Read, mode, (data, _) =>
        {
            var o = data.AccountingOperations.Find(x => x.Id == id);
            if (o is null) return Refuse(404, "Операция не найдена.");
            var original = o.ReversalOf is { } of ? data.AccountingOperations.First(x => x.Id == of) : o;
            var entries = o.Postings.SelectMany(p => new (long Account, decimal Debit, decimal Credit)[] { (p.Debit, p.Amount, 0m), (p.Credit, 0m, p.Amount) });
            return Results.Json(new
            {
                id = o.Id, number = o.Number, typeName = OperationTypeNames.GetValueOrDefault(o.Type, o.Type), amount = o.Amount, date = o.Date,
                description = o.Description,
                statusName = o.ReversedBy is { } by ? $"Отменена ({data.AccountingOperations.First(x => x.Id == by).Number})" : "Проведена",
                counterpartyName = o.CounterpartyId is null ? null : CounterpartyName(data, o.CounterpartyId),
                contractNumber = o.ContractNumber,
                sourceDisplay = OperationSourceNames.GetValueOrDefault(o.Source, o.Source),
                categoryName = data.AccountingCategories.Find(c => c.Id == original.CategoryId)?.Name,
                canReverse = o.ReversedBy is null && o.ReversalOf is null && ClosedFor(data, o.Date) is null,
                documents = data.AccountingDocuments.Where(d => d.OperationId == o.Id)
                    .Select(d => new { id = d.Id, fileName = d.FileName, kind = d.Kind, isSigned = d.IsSigned }),
                entries = entries.Select(e => new
                {
                    accountName = data.AccountingAccounts.Find(a => a.Id == e.Account)?.Name ?? "", debit = e.Debit, credit = e.Credit
                })
            }, Json);
        }));

        app.MapPost("accounting/operations", (HttpContext http, OperationBody body) => Run(http, "AC", TabLevel.Edit, body.Mode, (data, session) =>
        {
            // Only the fields of the type count; what the form kept from another type is dropped.
            var type = body.Type ?? "";
            bool debt = type is "receivable" or "payable", transfer = type == "transfer";
            bool categorized = debt || type is "income" or "expense";
            if (type is not ("income" or "expense" or "transfer" or "owner_contribution" or "owner_withdrawal" or "opening_balance") && !debt)
                return Fail(400, "Неизвестный вид операции.");
            if (body.Amount <= 0) return Fail(400, "Укажите сумму больше нуля.");
            var account = debt ? null : MoneyAccount(data, body.AccountId);
            if (!debt && account is null) return Fail(400, "Выберите счёт или кассу.");
            var destination = transfer ? MoneyAccount(data, body.DestinationAccountId) : null;
            if (transfer && (destination is null || destination == account)) return Fail(400, "Выберите другой счёт назначения.");
            var direction = type is "expense" or "payable" ? "expense" : "income";
            var category = categorized ? data.AccountingCategories.Find(c => c.Id == body.CategoryId && c.Direction == direction) : null;
            if (categorized && category is null) return Fail(400, "Выберите статью операции.");
            if (debt && !data.Counterparties.Exists(c => c.Id == body.CounterpartyId)) return Fail(400, "Выберите контрагента.");
            if (debt && body.DueDate < body.Date) return Fail(400, "Срок оплаты не может быть раньше даты начисления.");
            var operation = new AccountingOperation
            {
                Type = type, Amount = body.Amount, Date = body.Date, AccountId = account?.Id, DestinationAccountId = destination?.Id,
                CategoryId = category?.Id, CounterpartyId = debt ? body.CounterpartyId : null,
                ContractNumber = debt ? Blank(body.ContractNumber) : null, DueDate = debt ? body.DueDate : null,
                Description = Blank(body.Description), CreatedBy = Blank(body.CreatedBy) ?? session.User.Name
            };
            return PostOperation(data, operation) is { } refused ? Fail(400, refused) : Done("Операция проведена.", operation.Number);
        }));

        app.MapPost("accounting/payments", (HttpContext http, PaymentBody body) => Run(http, "AC", TabLevel.Edit, body.Mode, (data, session) =>
        {
            var received = body.Direction == "payment_received";
            if (!received && body.Direction != "payment_made") return Fail(400, "Неизвестное направление оплаты.");
            if (body.Amount <= 0) return Fail(400, "Укажите сумму оплаты больше нуля.");
            if (MoneyAccount(data, body.AccountId) is null) return Fail(400, "Выберите счёт или кассу.");
            if (!data.Counterparties.Exists(c => c.Id == body.CounterpartyId)) return Fail(404, "Контрагент не найден.");
            var contract = Blank(body.ContractNumber);
            var before = SettlementOf(data, body.CounterpartyId, contract, DateOnly.MaxValue);
            var debt = received ? before.Receivable : before.Payable;
            var operation = new AccountingOperation
            {
                Type = body.Direction!, Amount = body.Amount, Date = body.Date, AccountId = body.AccountId, CounterpartyId = body.CounterpartyId,
                ContractNumber = contract, Description = Blank(body.Description), CreatedBy = Blank(body.CreatedBy) ?? session.User.Name
            };
            if (PostOperation(data, operation) is { } refused) return Fail(400, refused);
            var settled = Math.Min(debt, body.Amount);
            return Done($"Оплата {operation.Number} проведена: погашено долгов на {Money(settled)}"
                + (body.Amount > settled ? $", аванс {Money(body.Amount - settled)}." : "."), operation.Number);
        }));

        app.MapPost("accounting/operations/{id:long}/reverse", (HttpContext http, long id, ReverseBody body) => Run(http, "AC", TabLevel.Edit, body.Mode, (data, session) =>
        {
            var original = data.AccountingOperations.Find(o => o.Id == id);
            if (original is null) return Fail(404, "Операция не найдена.");
            if (original.ReversedBy is not null || original.ReversalOf is not null) return Fail(400, "Эту операцию отменить нельзя.");
            if (Blank(body.Reason) is not { } reason) return Fail(400, "Укажите причину отмены.");
            if (ClosedFor(data, original.Date) is { } closed) return Fail(400, closed);
            var reversal = new AccountingOperation
            {
                Type = "reversal", Source = original.Source, Amount = original.Amount, Date = DateOnly.FromDateTime(DateTime.Today),
                CounterpartyId = original.CounterpartyId, ContractNumber = original.ContractNumber, ReversalOf = original.Id,
                Description = $"Отмена {original.Number}: {reason}", CreatedBy = Blank(body.UserName) ?? session.User.Name,
                Postings = [.. original.Postings.Select(p => new AccountingPosting(p.Credit, p.Debit, p.Amount))]
            };
            if (PostOperation(data, reversal) is { } refused) return Fail(400, refused);
            original.ReversedBy = reversal.Id;
            return Done($"Операция {original.Number} отменена операцией {reversal.Number}.", reversal.Number);
        }));

        app.MapGet("accounting/settlements", (HttpContext http, string? mode, bool overdueOnly, string? search) => Run(http, "AC", TabLevel.Read, mode, (data, _) =>
            Results.Json(Settlements(data, DateOnly.MaxValue)
                .Where(s => !overdueOnly || s.OverdueReceivable + s.OverduePayable > 0)
                .Where(s => search is null || CounterpartyName(data, s.CounterpartyId).Contains(search, StringComparison.OrdinalIgnoreCase)
                    || s.ContractNumber?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                .OrderBy(s => CounterpartyName(data, s.CounterpartyId)).ThenBy(s => s.ContractNumber)
                .Select(s => SettlementJson(data, s)), Json)));

        app.MapGet("accounting/settlements/{counterpartyId:long}", (HttpContext http, long counterpartyId, string? mode, string? contractNumber) =>
            Run(http, "AC", TabLevel.Read, mode, (data, _) =>
            {
                if (!data.Counterparties.Exists(c => c.Id == counterpartyId)) return Refuse(404, "Контрагент не найден.");
                var contract = Blank(contractNumber);
                return Results.Json(new
                {
                    summary = SettlementJson(data, SettlementOf(data, counterpartyId, contract, DateOnly.MaxValue)),
                    operations = data.AccountingOperations.Where(o => o.CounterpartyId == counterpartyId && o.ContractNumber == contract)
                        .OrderByDescending(o => o.Date).ThenByDescending(o => o.Id).Select(OperationJson)
                }, Json);
            }));

        app.MapGet("accounting/reports", (HttpContext http, string? mode, string? type, DateOnly dateFrom, DateOnly dateTo) =>
            Run(http, "AC", TabLevel.Read, mode, (data, _) => Report(data, type, dateFrom, dateTo) is { } report
                ? Results.Json(report, Json) : Fail(400, "Неизвестный отчёт.")));

        app.MapGet("accounting/reports/export", (HttpContext http, string? mode, string? type, string? format, DateOnly dateFrom, DateOnly dateTo) =>
            Run(http, "AC", TabLevel.Read, mode, (data, _) =>
            {
                if (Report(data, type, dateFrom, dateTo) is not { } report) return Refuse(400, "Неизвестный отчёт.");
                var lines = report.Rows.Select(r => new[] { r.Label, r.Secondary ?? "", Money(r.Incoming), Money(r.Outgoing), Money(r.Balance) })
                    .Prepend(["Статья", "Пояснение", "Приход", "Расход", "Итог"])
                    .Append(["Итого", "", Money(report.Income), Money(report.Expense), Money(report.Balance)]).ToList();
                return format switch
                {
                    "pdf" => Results.File(Pdf([report.Title, "", .. lines.Select(l => string.Join("  |  ", l))]), "application/pdf", report.Title + ".pdf"),
                    "xlsx" => Results.File(Xlsx(lines), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", report.Title + ".xlsx"),
                    _ => Refuse(400, "Неизвестный формат: " + format)
                };
            }));

        app.MapPost("accounting/documents", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = form.Files["File"];
            using var bytes = new MemoryStream();
            if (file is not null) await file.CopyToAsync(bytes);
            return Run(http, "AC", TabLevel.Edit, form["Mode"], (data, _) =>
            {
                if (!long.TryParse(form["TransactionId"], out var id) || !data.AccountingOperations.Exists(o => o.Id == id))
                    return Refuse(404, "Операция не найдена.");
                if (file is null || bytes.Length == 0) return Refuse(400, "Файл не выбран.");
                var signed = string.Equals(form["IsSigned"], "True", StringComparison.OrdinalIgnoreCase);
                if (signed && !file.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    return Refuse(400, "Подписанный документ загружается только в PDF.");
                var document = new AccountingDocument
                {
                    Id = NextId(data.AccountingDocuments, d => d.Id), OperationId = id, FileName = file.FileName,
                    Kind = Blank(form["Kind"]) ?? "Другое", IsSigned = signed, ContentType = file.ContentType, Content = bytes.ToArray()
                };
                data.AccountingDocuments.Add(document);
                return Results.Json(new { id = document.Id, fileName = document.FileName, kind = document.Kind, isSigned = signed }, Json);
            });
        });

        app.MapGet("accounting/documents/{id:long}", (HttpContext http, long id, string? mode) => Run(http, "AC", TabLevel.Read, mode, (data, _) =>
            data.AccountingDocuments.Find(d => d.Id == id) is { } d
                ? Results.File(d.Content, d.ContentType ?? "application/octet-stream", d.FileName) : Refuse(404, "Документ не найден.")));

        app.MapDelete("accounting/documents/{id:long}", (HttpContext http, long id, string? mode) => Run(http, "AC", TabLevel.Edit, mode, (data, _) =>
            data.AccountingDocuments.RemoveAll(d => d.Id == id) > 0 ? Results.NoContent() : Refuse(404, "Документ не найден.")));

        app.MapPost("accounting/accounts", (HttpContext http, AccountBody body) => Run(http, "AC", TabLevel.Edit, body.Mode, (data, _) =>
        {
            if (Blank(body.Name) is not { } name) return Refuse(400, "Укажите название счёта.");
            if (body.Subtype is not ("bank" or "cash" or "marketplace")) return Refuse(400, "Неизвестный вид счёта.");
            if (body.OpeningBalance < 0) return Refuse(400, "Начальный остаток не может быть меньше нуля.");
            var account = body.Id is null ? null : data.AccountingAccounts.Find(a => a.Id == body.Id);
            if (body.Id is not null && account is null) return Refuse(404, "Счёт не найден.");
            if (account?.IsSystem == true) return Refuse(400, "Системные счета не редактируются.");
            if (account is null)
            {
                account = new AccountingAccount { Id = NextId(data.AccountingAccounts, a => a.Id), IsMoney = true };
                data.AccountingAccounts.Add(account);
            }
            (account.Name, account.Subtype, account.OpeningBalance, account.IsArchive) = (name, body.Subtype, body.OpeningBalance, !body.Active);
            return Results.Json(AccountJson(data, account), Json);
        }));

        app.MapPost("accounting/periods/close", (HttpContext http, CloseBody body) => Run(http, "AC", TabLevel.Edit, body.Mode, (data, session) =>
        {
            if (body.DateFrom > body.DateTo) return Fail(400, "Начало периода не может быть позже окончания.");
            data.ClosedPeriods.Add(new ClosedPeriod(body.DateFrom, body.DateTo, Blank(body.UserName) ?? session.User.Name, Blank(body.Comment), DateTimeOffset.UtcNow));
            return Done($"Период {Day(body.DateFrom)} – {Day(body.DateTo)} закрыт.");
        }));

        MapPurchases(app);
    }

    private static object Overview(Data data, DateOnly from, DateOnly to)
    {
        var accounts = data.AccountingAccounts;
        bool Is(long id, string code) => accounts.Find(a => a.Id == id)?.Code == code;
        var money = accounts.Where(a => a.IsMoney).Select(a => a.Id).ToHashSet();
        var ozon = accounts.Where(a => a.Code == "ozon").Select(a => a.Id).ToHashSet();
        var inPeriod = data.AccountingOperations.Where(o => o.Date >= from && o.Date <= to).ToList();
        var sofar = data.AccountingOperations.Where(o => o.Date <= to).ToList();
        decimal Sum(IEnumerable<AccountingOperation> ops, string code, int sign) => sign * ops.Sum(o => Net(o, id => Is(id, code)));
        List<AccountingOperation> OfKind(IEnumerable<AccountingOperation> ops, params string[] kinds) => [.. ops.Where(o => kinds.Contains(KindOf(data, o)))];
        // Money of the business's own activity: owner operations, transfers and opening balances apart.
        var activity = inPeriod.Where(o => KindOf(data, o) is not ("owner_contribution" or "owner_withdrawal" or "transfer" or "opening_balance")).ToList();
        var (cashIn, cashOut) = Flow(data, activity, money.Contains);
        var (_, ozonWithheld) = Flow(data, activity, ozon.Contains);
        var invested = Flow(data, OfKind(inPeriod, "owner_contribution"), money.Contains).In;
        var withdrawn = Flow(data, OfKind(inPeriod, "owner_withdrawal"), money.Contains).Out;
        var (purchased, consumed) = Flow(data, inPeriod, id => Is(id, "inventory"));
        decimal income = Sum(inPeriod, "income", -1), operating = Sum(inPeriod, "expense", 1), cogs = Sum(inPeriod, "cogs", 1);
        var ownerInvested = Flow(data, OfKind(sofar, "owner_contribution"), money.Contains).In;
        var profitSoFar = Sum(sofar, "income", -1) - Sum(sofar, "expense", 1) - Sum(sofar, "cogs", 1);
        var ozonOps = inPeriod.Where(o => o.Source == "ozon").ToList();
        decimal ozonSales = Sum(ozonOps, "income", -1), ozonCharges = Sum(ozonOps, "expense", 1), ozonCogs = Sum(ozonOps, "cogs", 1);
        var settlements = Settlements(data, DateOnly.MaxValue);
        return new
        {
            availableMoney = accounts.Where(a => a.IsMoney && a.Code != "ozon").Sum(a => Balance(data, a)),
            ozonPendingBalance = accounts.Where(a => a.Code == "ozon").Sum(a => Balance(data, a)),
            receivable = settlements.Sum(s => s.Receivable),
            payable = settlements.Sum(s => s.Payable),
            income, expense = operating + cogs, profit = income - operating - cogs,
            cashIn, cashOut, paidWithRealMoney = cashOut - ozonWithheld,
            inventoryPurchased = purchased, inventoryConsumed = consumed,
            inventoryBalance = accounts.Where(a => a.Code == "inventory").Sum(a => Balance(data, a, to)),
            costOfGoods = cogs, operatingExpenses = operating,
            periodOwnerInvested = invested, periodOwnerWithdrawn = withdrawn,
            cashBalanceChange = cashIn + invested - withdrawn - cashOut,
            ownerInvested, ownerWithdrawn = Flow(data, OfKind(sofar, "owner_withdrawal"), money.Contains).Out,
            cumulativeProfit = profitSoFar,
            remainingToPayback = Math.Max(0, ownerInvested - profitSoFar),
            paybackPercentage = ownerInvested > 0 ? Math.Round(profitSoFar / ownerInvested * 100, 1) : 0,
            accountingDataFrom = data.AccountingOperations.Count == 0 ? (DateOnly?)null : data.AccountingOperations.Min(o => o.Date),
            ozonProfit = ozonSales - ozonCharges - ozonCogs, ozonGrossSales = ozonSales, ozonServiceCharges = ozonCharges,
            ozonCostOfGoods = ozonCogs, ozonMoneyWithheld = ozonWithheld,
            overduePayments = settlements.Sum(s => s.OverdueCount),
            operationsWithoutDocuments = inPeriod.Count(o => o.ReversalOf is null && o.ReversedBy is null
                && !data.AccountingDocuments.Exists(d => d.OperationId == o.Id)),
            moneyAccounts = accounts.Where(a => a.IsMoney && !a.IsArchive).Select(a => AccountJson(data, a)),
            dailyCashFlow = Enumerable.Range(0, to.DayNumber - from.DayNumber + 1).Select(from.AddDays).Select(day =>
            {
                var (incoming, outgoing) = Flow(data, inPeriod.Where(o => o.Date == day && KindOf(data, o) != "opening_balance"), money.Contains);
                return new { date = day, incoming, outgoing };
            })
        };
    }

    private sealed record ReportRow(string Label, string? Secondary, decimal Incoming, decimal Outgoing, decimal Balance);
    private sealed record ReportData(string Title, decimal Income, decimal Expense, decimal Balance, List<ReportRow> Rows);

    private static ReportData? Report(Data data, string? type, DateOnly from, DateOnly to)
    {
        var ops = data.AccountingOperations.Where(o => o.Date >= from && o.Date <= to).ToList();
        bool Is(long id, params string[] codes) => codes.Contains(data.AccountingAccounts.Find(a => a.Id == id)?.Code);
        decimal Income(IEnumerable<AccountingOperation> x) => -x.Sum(o => Net(o, id => Is(id, "income")));
        decimal Expense(IEnumerable<AccountingOperation> x) => x.Sum(o => Net(o, id => Is(id, "expense", "cogs")));
        ReportData Of(string title, IEnumerable<ReportRow> rows)
        {
            var list = rows.Where(r => r.Incoming != 0 || r.Outgoing != 0 || r.Balance != 0).ToList();
            return new(title, list.Sum(r => r.Incoming), list.Sum(r => r.Outgoing), list.Sum(r => r.Incoming) - list.Sum(r => r.Outgoing), list);
        }
        var period = $" за {Day(from)} – {Day(to)}";
        switch (type)
        {
            case "profit-loss":
                // A reversal counts under the article of the operation it reverses.
                var byCategory = ops.GroupBy(o => o.ReversalOf is { } id ? data.AccountingOperations.First(x => x.Id == id).CategoryId : o.CategoryId);
                return Of("Доходы, расходы и прибыль" + period, byCategory.Select(g =>
                {
                    var category = data.AccountingCategories.Find(c => c.Id == g.Key);
                    decimal inc = Income(g), exp = Expense(g);
                    return new ReportRow(category?.Name ?? "Без статьи", category?.Direction == "income" ? "Доход" : "Расход", inc, exp, inc - exp);
                }));
            case "cash-flow":
                return Of("Движение денег" + period, data.AccountingAccounts.Where(a => a.IsMoney).Select(a =>
                {
                    var (inflow, outflow) = (ops.Sum(o => o.Postings.Where(p => p.Debit == a.Id).Sum(p => p.Amount)),
                        ops.Sum(o => o.Postings.Where(p => p.Credit == a.Id).Sum(p => p.Amount)));
                    return new ReportRow(a.Name, "Остаток на конец: " + Money(Balance(data, a, to)), inflow, outflow, inflow - outflow);
                }));
            case "settlements":
                return Of("Взаиморасчёты на " + Day(to), Settlements(data, to).Select(s => new ReportRow(CounterpartyName(data, s.CounterpartyId),
                    s.ContractNumber is null ? "Без договора" : "Договор № " + s.ContractNumber, s.Receivable, s.Payable, s.Receivable - s.Payable)));
            case "sources":
                return Of("Результат по направлениям" + period, OperationSourceNames.Select(source =>
                {
                    var of = ops.Where(o => o.Source == source.Key).ToList();
                    decimal inc = Income(of), exp = Expense(of);
                    return new ReportRow(source.Value, null, inc, exp, inc - exp);
                }));
            default:
                return null;
        }
    }


    /// <summary>A one-sheet workbook of text cells (the smallest SpreadsheetML package).</summary>
    private static byte[] Xlsx(IEnumerable<string[]> rows)
    {
        const string Ns = "http://schemas.openxmlformats.org/";
        var sheet = string.Concat(rows.Select(r => "<row>" + string.Concat(r.Select(v => $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(v)}</t></is></c>")) + "</row>"));
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = $"<Types xmlns=\"{Ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"{Ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{Ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{Ns}spreadsheetml/2006/main\" xmlns:r=\"{Ns}officeDocument/2006/relationships\"><sheets><sheet name=\"Отчёт\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"{Ns}package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{Ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{Ns}spreadsheetml/2006/main\"><sheetData>{sheet}</sheetData></worksheet>"
        };
        using var file = new MemoryStream();
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                    writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        return file.ToArray();
    }
}

public sealed partial class Store
{
    private sealed record PurchaseChangeBody(string? Mode, string? Action, int? Quantity, int? Cost, int Version);
    private sealed record PurchaseSettingsBody(string? Mode, decimal MinimumStock, bool PurchaseEnabled);

    private const string NoPurchaseAccount = "Добавьте банковский счёт или кассу в настройках бухгалтерии: с него оплачивается закупка.";

    private static MaterialPurchase? OpenPurchase(Data data, long materialId) =>
        data.Purchases.Find(p => p.MaterialId == materialId && p.Status is "needed" or "ordered");

    private static bool Matches(Material material, string? search) => search is null
        || material.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || material.Category.Contains(search, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives each purchase-enabled material at or below its minimum, with no open purchase, a "needed" purchase
    /// and records a "purchases" notification. The purchase endpoints run it first; areas that lower material
    /// stock (warehouse, production) call it after.
    /// </summary>
    public static void CheckPurchases(Data data)
    {
        foreach (var material in data.Materials.Where(m => m.PurchaseEnabled && m.Stock <= m.MinimumStock && OpenPurchase(data, m.Id) is null).ToList())
        {
            data.Purchases.Add(new MaterialPurchase { Id = NextId(data.Purchases, p => p.Id), MaterialId = material.Id });
            Notify(data, "purchases", "Нужно купить",
                $"«{material.Name}»: остаток {material.Stock.ToString("0.###", Ru)} {material.Metrica}, минимум {material.MinimumStock.ToString("0.###", Ru)}.");
        }
    }

    private void MapPurchases(WebApplication app)
    {
        app.MapGet("purchases/reading", (HttpContext http, string? mode, string? status, string? search) => Run(http, "PU", TabLevel.Read, mode, (data, _) =>
        {
            CheckPurchases(data);
            return Results.Json(data.Purchases
                .Where(p => status is null || (status == "active" ? p.Status is "needed" or "ordered" : p.Status == status))
                .Select(p => (Purchase: p, Material: data.Materials.Find(m => m.Id == p.MaterialId)))
                .Where(x => x.Material is not null && Matches(x.Material, search))
                .OrderByDescending(x => x.Purchase.CreatedAt).ThenByDescending(x => x.Purchase.Id)
                .Select(x => new
                {
                    id = x.Purchase.Id, materialId = x.Material!.Id, materialName = x.Material.Name, category = x.Material.Category,
                    unit = x.Material.Metrica, stock = x.Material.Stock, minimumStock = x.Material.MinimumStock, status = x.Purchase.Status,
                    orderedQuantity = x.Purchase.OrderedQuantity, orderedCost = x.Purchase.OrderedCost, createdAt = x.Purchase.CreatedAt,
                    orderedAt = x.Purchase.OrderedAt, version = x.Purchase.Version
                }), Json);
        }));

        app.MapGet("purchases/materials", (HttpContext http, string? mode, string? search) => Run(http, "PU", TabLevel.Read, mode, (data, _) =>
        {
            CheckPurchases(data);
            return Results.Json(data.Materials.Where(m => Matches(m, search)).OrderBy(m => m.Category).ThenBy(m => m.Name).Select(m => new
            {
                id = m.Id, name = m.Name, category = m.Category, unit = m.Metrica, stock = m.Stock, minimumStock = m.MinimumStock,
                purchaseEnabled = m.PurchaseEnabled, hasOpenPurchase = OpenPurchase(data, m.Id) is not null
            }), Json);
        }));

        app.MapPost("purchases/{id:long}/change", (HttpContext http, long id, PurchaseChangeBody body) => Run(http, "PU", TabLevel.Edit, body.Mode, (data, session) =>
        {
            var purchase = data.Purchases.Find(p => p.Id == id);
            var material = data.Materials.Find(m => m.Id == purchase?.MaterialId);
            if (purchase is null || material is null) return Fail(404, "Закупка не найдена.");
            if (purchase.Version != body.Version) return Fail(409, "Закупку уже изменили. Обновите список.");
            string message;
            switch (body.Action)
            {
                case "order" when purchase.Status is "needed" or "ordered":
                    if (body.Quantity is not > 0 || body.Cost is not > 0) return Fail(400, "Количество и стоимость должны быть больше нуля.");
                    (purchase.Status, purchase.OrderedQuantity, purchase.OrderedCost, purchase.OrderedAt) = ("ordered", body.Quantity, body.Cost, DateTimeOffset.UtcNow);
                    message = $"Заказ «{material.Name}» сохранён.";
                    break;
                case "not_required" when purchase.Status is "needed" or "ordered":
                    (purchase.Status, material.PurchaseEnabled) = ("not_required", false);
                    message = $"«{material.Name}» больше не закупается.";
                    break;
                case "receive" when purchase.Status == "ordered":
                    // Paid from the first bank account, else the first other money account of the business.
                    if (OwnAccount(data, "bank") is not { } account) return Fail(400, NoPurchaseAccount);
                    var payment = new AccountingOperation
                    {
                        Type = "expense", Source = "purchase", Amount = purchase.OrderedCost ?? 0, Date = DateOnly.FromDateTime(DateTime.Today),
                        AccountId = account.Id, CategoryId = data.AccountingCategories.Find(c => c.Inventory)?.Id, CreatedBy = session.User.Name,
                        Description = $"Закупка: {material.Name}, {purchase.OrderedQuantity} {material.Metrica}"
                    };
                    if (PostOperation(data, payment) is { } refused) return Fail(400, refused);
                    // The unit cost becomes the average over what is in stock, as sklad/replenish does.
                    material.UnitCost = (material.Stock * material.UnitCost + payment.Amount) / (material.Stock + purchase.OrderedQuantity!.Value);
                    material.Stock += purchase.OrderedQuantity ?? 0;
                    (purchase.Status, purchase.ReceivedAt, purchase.OperationId) = ("received", DateTimeOffset.UtcNow, payment.Id);
                    message = $"На склад добавлено {purchase.OrderedQuantity} {material.Metrica}, в бухгалтерии списано {Money(payment.Amount)} ({payment.Number}, {account.Name}).";
                    break;
                case "return_to_needed" when purchase.Status == "ordered":
                    (purchase.Status, purchase.OrderedQuantity, purchase.OrderedCost, purchase.OrderedAt) = ("needed", null, null, null);
                    message = "Заказ отменён, расходник снова в списке «Нужно купить».";
                    break;
                default:
                    return Fail(400, "Это действие недоступно для закупки в её статусе.");
            }
            purchase.Version++;
            CheckPurchases(data);
            return Results.Json(new { success = true, message }, Json);
        }));

        app.MapPost("purchases/materials/{id:long}/settings", (HttpContext http, long id, PurchaseSettingsBody body) => Run(http, "PU", TabLevel.Edit, body.Mode, (data, _) =>
        {
            var material = data.Materials.Find(m => m.Id == id);
            if (material is null) return Fail(404, "Расходник не найден.");
            if (body.MinimumStock < 0) return Fail(400, "Минимальный остаток не может быть меньше нуля.");
            (material.MinimumStock, material.PurchaseEnabled) = (body.MinimumStock, body.PurchaseEnabled);
            var open = OpenPurchase(data, id);
            if (!body.PurchaseEnabled && open is not null) (open.Status, open.Version) = ("cancelled", open.Version + 1);
            CheckPurchases(data);
            var added = open is null && OpenPurchase(data, id) is not null;
            return Results.Json(new { success = true, message = "Настройки сохранены." + (added ? " Расходник добавлен в закупки." : "") }, Json);
        }));
    }
}

/// <summary>Purchase settings of a material.</summary>
public sealed partial class Material
{
    /// <summary>At or below this stock a purchase is needed.</summary>
    public decimal MinimumStock { get; set; }
    /// <summary>False after «Больше не закупать»: no purchases, and the warehouse hides it at zero stock.</summary>
    public bool PurchaseEnabled { get; set; } = true;
}

/// <summary>A purchase of a material: needed → ordered (quantity, whole-ruble cost) → received; or not_required, cancelled.</summary>
public sealed class MaterialPurchase
{
    public long Id { get; set; }
    public long MaterialId { get; set; }
    public string Status { get; set; } = "needed";
    public int? OrderedQuantity { get; set; }
    public int? OrderedCost { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? OrderedAt { get; set; }
    public DateTimeOffset? ReceivedAt { get; set; }
    public int Version { get; set; } = 1;
    public long? OperationId { get; set; }
}

/// <summary>An account of the ledger: a seeded system account (Code: receivable, payable, income, expense, cogs,
/// inventory, owner, opening, ozon) or a money account (bank, cash, marketplace) with its opening balance.</summary>
public sealed class AccountingAccount
{
    public long Id { get; set; }
    public string? Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subtype { get; set; } = string.Empty;
    public bool IsMoney { get; set; }
    public bool IsSystem { get; set; }
    public bool IsArchive { get; set; }
    public decimal OpeningBalance { get; set; }
}

/// <summary>An article of income or expense; an Inventory article buys stock (an asset, not an expense).</summary>
public sealed class AccountingCategory
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public bool Inventory { get; set; }
}

/// <summary>An operation with its postings. Source: manual, sale, purchase, cdek, ozon.</summary>
public sealed class AccountingOperation
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Source { get; set; } = "manual";
    public decimal Amount { get; set; }
    public DateOnly Date { get; set; }
    public long? AccountId { get; set; }
    public long? DestinationAccountId { get; set; }
    public long? CategoryId { get; set; }
    public long? CounterpartyId { get; set; }
    public string? ContractNumber { get; set; }
    public DateOnly? DueDate { get; set; }
    public string? Description { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public long? ReversalOf { get; set; }
    public long? ReversedBy { get; set; }
    public List<AccountingPosting> Postings { get; set; } = [];
}

public sealed record AccountingPosting(long Debit, long Credit, decimal Amount);

public sealed class AccountingDocument
{
    public long Id { get; set; }
    public long OperationId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public bool IsSigned { get; set; }
    public string? ContentType { get; set; }
    public byte[] Content { get; set; } = [];
}

public sealed record ClosedPeriod(DateOnly DateFrom, DateOnly DateTo, string UserName, string? Comment, DateTimeOffset ClosedAt);
