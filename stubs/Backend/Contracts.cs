// Part of the backend stand-in: counterparties and their contracts, which the contracts, orders (transport
// companies), accounting, reconciliation and work-task areas share. The contracts area maps its endpoints here:
// the contract register (documents, signed copies, status), commission reconciliations and contract
// manufacturing orders.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Counterparty> Counterparties { get; set; } = [];
        public List<Contract> Contracts { get; set; } = [];
        public List<CommissionReconciliation> CommissionReconciliations { get; set; } = [];
        public List<ManufacturingOrder> ManufacturingOrders { get; set; } = [];
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    /// <summary>An amount as the app's users read it: "2 970,00 ₽".</summary>
    private static string Rub(decimal amount) => amount.ToString("N2", CultureInfo.GetCultureInfo("ru-RU")) + " ₽";

    /// <summary>The printable documents of a contract type: the contract itself first, then its annexes.</summary>
    private static readonly Dictionary<string, (string Code, string Title)[]> ContractDocuments = new()
    {
        ["Комиссия"] = [("contract", "Договор комиссии"), ("transfer-act", "Акт приёма-передачи товара на комиссию"), ("return-act", "Акт возврата товара")],
        ["Поставка"] = [("contract", "Договор поставки"), ("specification", "Спецификация к договору поставки")],
        ["Контрактное производство"] = [("contract", "Договор контрактного производства"), ("technical-assignment", "Форма технического задания")],
        ["Услуги/подряд"] = [("contract", "Договор оказания услуг")]
    };

    private static readonly Dictionary<string, string> ManufacturingDocuments = new()
    {
        ["specification"] = "Спецификация", ["technical-assignment"] = "Техническое задание", ["acceptance-act"] = "Акт приёма-передачи продукции"
    };

    private sealed record StatusBody(long ContractId, string? Action, string? Reason, bool FinalReconciliationConfirmed,
        bool DifferenceSaleConfirmed, bool CommissionerReportConfirmed, bool StockReconciliationActConfirmed,
        bool ReturnActConfirmed, bool GoodsReturnedConfirmed);
    private sealed record TransportBody(bool IsTransportCompany);
    private sealed record PreviewBody(string? Mode, long ContractId);
    private sealed record ReconciliationLineBody(long ProductId, int? ActualQuantity, decimal PrincipalUnitPrice, decimal ActualUnitPrice);
    private sealed record SaveReconciliationBody(string? Mode, long? Id, long? Version, long ContractId, string? UserName, List<ReconciliationLineBody>? Items);
    private sealed record CompleteReconciliationBody(string? Mode, long Id, long Version, string? UserName);

    private static IResult Succeeded(string message, long? id = null) => Results.Json(new { success = true, message, id }, Json);

    /// <summary>No search, or one of the texts contains it (ignoring case).</summary>
    private static bool Matches(string? search, params string?[] texts) =>
        string.IsNullOrWhiteSpace(search) || texts.Any(t => t?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    private static Counterparty PartyOf(Data data, long counterpartyId) => data.Counterparties.Find(p => p.Id == counterpartyId) ?? new Counterparty();

    private static string ProductName(Data data, long productId) => data.Products.Find(p => p.Id == productId)?.Name ?? $"товар {productId}";

    private static async Task<byte[]?> FileOf(IFormCollection form)
    {
        if (form.Files.FirstOrDefault() is not { Length: > 0 } file) return null;
        using var bytes = new MemoryStream();
        await file.CopyToAsync(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// A document of the contract (its code: «contract» or an annex) with the counterparty's requisites; the register's
    /// «Неподписанный PDF» and the contract form's answer. The city is printed as typed («г. Ефремов»).
    /// </summary>
    private static IResult ContractDocument(Data data, Contract contract, string? documentCode)
    {
        var title = ContractDocuments.GetValueOrDefault(contract.Type, []).FirstOrDefault(d => d.Code == documentCode).Title;
        if (title is null) return Fail(404, "Документ договора не найден.");
        var party = PartyOf(data, contract.CounterpartyId);
        return Results.File(Pdf(title, [
            $"№ {contract.Number} от {contract.Date}, {contract.City}",
            party.Name, $"ИНН {party.Inn} · ОГРН {party.Ogrn} · КПП {party.Kpp}",
            $"Адрес: {string.Join(", ", new[] { party.PostalCode, party.Region, party.City, party.Street, party.Building, party.Office }.Where(s => !string.IsNullOrWhiteSpace(s)))}",
            $"Телефон: {party.Phone}  Email: {party.Email}",
            $"Банк: {party.BankName}, р/с {party.BankAccount}, БИК {party.Bik}, к/с {party.CorrespondentAccount}",
            $"Подписант: {party.SignatoryPosition} {party.Signatory}, действует на основании {party.Docum}",
            contract.WarehouseId is { } w ? $"Склад: {data.Warehouses.Find(x => x.Id == w)?.Name}" : ""]),
            "application/pdf", ContractFileName(title, contract));
    }

    /// <summary>A file name of a contract's document: a name carries no path separator, so «1/2026» becomes «1-2026».</summary>
    private static string ContractFileName(string title, Contract contract) => $"{title} {contract.Number?.Replace('/', '-').Replace('\\', '-')}.pdf";

    public void MapContracts(WebApplication app)
    {
        app.MapGet("contracts/reading", (HttpContext http, string? mode, string? contractType, string? contractStatus, string? search) =>
            Run(http, "CT", TabLevel.Read, mode, (data, _) => Results.Json(data.Contracts
                .Where(c => (contractType is null || c.Type == contractType) && (contractStatus is null || c.Status == contractStatus))
                .Select(c => (Contract: c, Party: PartyOf(data, c.CounterpartyId)))
                .Where(x => Matches(search, x.Party.Name, x.Party.Inn, x.Contract.Number))
                .OrderByDescending(x => x.Contract.Id)
                .Select(x => new
                {
                    id = x.Contract.Id, counterpartyId = x.Party.Id, contractNumber = x.Contract.Number, contractDate = x.Contract.Date,
                    contractType = x.Contract.Type, contractStatus = x.Contract.Status, contractCity = x.Contract.City,
                    counterpartyName = x.Party.Name, counterpartyType = x.Party.Type, inn = x.Party.Inn, kpp = x.Party.Kpp,
                    warehouseName = data.Warehouses.Find(w => w.Id == x.Contract.WarehouseId)?.Name,
                    terminationReason = x.Contract.TerminationReason, terminationDate = x.Contract.TerminationDate,
                    isTransportCompany = x.Party.IsTransportCompany, hasSignedContract = x.Contract.SignedCopy is not null,
                    canActivate = x.Contract.Status == "На подписании", canTerminate = x.Contract.Status == "Действует",
                    documents = ContractDocuments.GetValueOrDefault(x.Contract.Type, [])
                        .Select((d, i) => new { code = d.Code, title = d.Title, isMainDocument = i == 0 })
                }), Json)));
        app.MapGet("contracts/download", (HttpContext http, string? mode, long id, string? documentCode) => Run(http, "CT", TabLevel.Read, mode, (data, _) =>
            data.Contracts.Find(c => c.Id == id) is { } contract ? ContractDocument(data, contract, documentCode) : Fail(404, "Договор не найден.")));
        app.MapPost("contracts/uploadsigned", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = await FileOf(form);
            return Run(http, "CT", TabLevel.Edit, form["mode"], (data, _) =>
            {
                if (!long.TryParse(form["contractId"], out var id) || data.Contracts.Find(c => c.Id == id) is not { } contract) return Fail(404, "Договор не найден.");
                if (file is null) return Fail(400, "Файл договора не получен.");
                contract.SignedCopy = file;
                return Succeeded("Подписанный договор загружен.");
            });
        });
        app.MapGet("contracts/downloadsigned", (HttpContext http, string? mode, long id) => Run(http, "CT", TabLevel.Read, mode, (data, _) =>
            data.Contracts.Find(c => c.Id == id) is { SignedCopy: { } copy } contract
                ? Results.File(copy, "application/pdf", ContractFileName("Подписанный договор", contract))
                : Fail(404, "Подписанный PDF ещё не загружен.")));
        app.MapPost("contracts/updatestatus", (HttpContext http, string? mode, StatusBody body) => Run(http, "CT", TabLevel.Edit, mode, (data, _) =>
        {
            if (data.Contracts.Find(c => c.Id == body.ContractId) is not { } contract) return Fail(404, "Договор не найден.");
            if (body.Action == "activate" && contract.Status == "На подписании")
            {
                contract.Status = "Действует";
                return Succeeded($"Договор № {contract.Number} действует.");
            }
            if (body.Action != "terminate" || contract.Status != "Действует")
                return Fail(409, $"Действие недоступно для договора в статусе «{contract.Status}».");
            if (string.IsNullOrWhiteSpace(body.Reason)) return Fail(400, "Причина расторжения обязательна.");
            if (contract.Type == "Комиссия")
            {
                if (!(body.FinalReconciliationConfirmed && body.DifferenceSaleConfirmed && body.CommissionerReportConfirmed
                    && body.StockReconciliationActConfirmed && body.ReturnActConfirmed && body.GoodsReturnedConfirmed))
                    return Fail(400, "Подтвердите все шаги закрытия договора комиссии.");
                if (data.Stock.Any(s => s.WarehouseId == contract.WarehouseId && s.Quantity != 0))
                    return Fail(409, "На комиссионном складе остался товар. Верните его на основной склад, затем расторгните договор.");
            }
            (contract.Status, contract.TerminationReason, contract.TerminationDate) = ("Расторгнут", body.Reason.Trim(), Today);
            return Succeeded($"Договор № {contract.Number} расторгнут.");
        }));
        app.MapPut("administrirovanie/counterparties/{id:long}/transport-company", (HttpContext http, long id, string? mode, TransportBody body) =>
            Run(http, "CT", TabLevel.Edit, mode, (data, _) =>
            {
                if (data.Counterparties.Find(p => p.Id == id) is not { } party) return Fail(404, "Контрагент не найден.");
                party.IsTransportCompany = body.IsTransportCompany;
                return Results.NoContent();
            }));
        MapCommissionReconciliations(app);
        MapManufacturing(app);
    }

    // ---- commission reconciliation: the stock a commission agent holds on the contract's warehouse ----

    private static IEnumerable<Contract> CommissionContracts(Data data) =>
        data.Contracts.Where(c => c.Type == "Комиссия" && c.Status == "Действует" && c.WarehouseId is not null);

    /// <summary>From the day after the last completed reconciliation of the contract (none: from the start) to today.</summary>
    private static DateOnly? PeriodStart(Data data, long contractId) =>
        data.CommissionReconciliations.Where(r => r.ContractId == contractId && r.Status == "completed").MaxBy(r => r.Id)?.PeriodTo?.AddDays(1);

    private static int BookOf(Data data, Contract contract, long productId) =>
        data.Stock.Find(s => s.WarehouseId == contract.WarehouseId && s.ProductId == productId)?.Quantity ?? 0;

    private static object ReconciliationDetail(Data data, CommissionReconciliation r)
    {
        var contract = data.Contracts.Find(c => c.Id == r.ContractId) ?? new Contract();
        // Shipments of the period to (transferred) or from (returned) the commission warehouse.
        int Moved(long productId, bool to) => data.Shipments
            .Where(s => (to ? s.ToWarehouseId : s.FromWarehouseId) == contract.WarehouseId && InRange(s.Date, r.PeriodFrom, r.PeriodTo))
            .SelectMany(s => s.Lines).Where(l => l.ProductId == productId).Sum(l => l.Quantity);
        return new
        {
            id = r.Id, version = r.Version, number = r.Number, status = r.Status, contractId = contract.Id,
            warehouseId = contract.WarehouseId ?? 0, counterpartyName = PartyOf(data, contract.CounterpartyId).Name,
            contractNumber = contract.Number, warehouseName = data.Warehouses.Find(w => w.Id == contract.WarehouseId)?.Name,
            periodFrom = r.PeriodFrom, periodTo = r.PeriodTo, reconciliationDate = r.ReconciliationDate, paymentDueDate = r.PaymentDueDate,
            canEdit = r.Status == "draft", hasSignedReport = r.Signed.ContainsKey("report"), hasSignedStockAct = r.Signed.ContainsKey("stock-act"),
            items = r.Lines.Select(l => new
            {
                productId = l.ProductId, productName = ProductName(data, l.ProductId), article = data.Products.Find(p => p.Id == l.ProductId)?.Articul,
                bookQuantity = l.BookQuantity, transferredQuantity = Moved(l.ProductId, true), returnedQuantity = Moved(l.ProductId, false),
                actualQuantity = l.ActualQuantity, principalUnitPrice = l.PrincipalUnitPrice, actualUnitPrice = l.ActualUnitPrice
            })
        };
    }

    private void MapCommissionReconciliations(WebApplication app)
    {
        app.MapGet("commission-reconciliations/contracts", (HttpContext http, string? mode) => Run(http, "CR", TabLevel.Read, mode, (data, _) =>
            Results.Json(CommissionContracts(data).Select(c => new
            {
                contractId = c.Id, warehouseId = c.WarehouseId, counterpartyName = PartyOf(data, c.CounterpartyId).Name, contractNumber = c.Number,
                warehouseName = data.Warehouses.Find(w => w.Id == c.WarehouseId)?.Name, suggestedPeriodFrom = PeriodStart(data, c.Id), suggestedPeriodTo = Today
            }), Json)));
        app.MapGet("commission-reconciliations/reading", (HttpContext http, string? mode, string? search, string? status, long? contractId, DateOnly? dateFrom, DateOnly? dateTo) =>
            Run(http, "CR", TabLevel.Read, mode, (data, _) => Results.Json(data.CommissionReconciliations
                .Select(r => (R: r, Contract: data.Contracts.Find(c => c.Id == r.ContractId) ?? new Contract()))
                .Select(x => (x.R, x.Contract, Party: PartyOf(data, x.Contract.CounterpartyId)))
                .Where(x => (string.IsNullOrWhiteSpace(status) || x.R.Status == status) && (contractId is null || x.R.ContractId == contractId)
                    && (dateFrom is null || x.R.ReconciliationDate >= dateFrom) && (dateTo is null || x.R.ReconciliationDate <= dateTo)
                    && Matches(search, x.R.Number, x.Party.Name, x.Contract.Number))
                .OrderByDescending(x => x.R.Id)
                .Select(x => new
                {
                    id = x.R.Id, number = x.R.Number, status = x.R.Status, periodFrom = x.R.PeriodFrom, periodTo = x.R.PeriodTo,
                    counterpartyName = x.Party.Name, contractNumber = x.Contract.Number, principalAmount = x.R.PrincipalAmount,
                    retailAmount = x.R.RetailAmount, soldQuantity = x.R.Lines.Sum(l => l.Sold), saleNumber = x.R.SaleNumber,
                    hasSignedReport = x.R.Signed.ContainsKey("report"), hasSignedStockAct = x.R.Signed.ContainsKey("stock-act")
                }), Json)));
        app.MapGet("commission-reconciliations/detail", (HttpContext http, string? mode, long id) => Run(http, "CR", TabLevel.Read, mode, (data, _) =>
            data.CommissionReconciliations.Find(r => r.Id == id) is { } r ? Results.Json(ReconciliationDetail(data, r), Json) : Fail(404, "Сверка не найдена.")));
        app.MapPost("commission-reconciliations/preview", (HttpContext http, PreviewBody body) => Run(http, "CR", TabLevel.Read, body.Mode, (data, _) =>
        {
            if (CommissionContracts(data).FirstOrDefault(c => c.Id == body.ContractId) is not { } contract)
                return Fail(404, "Действующий договор комиссии со складом не найден.");
            var preview = new CommissionReconciliation
            {
                Status = "draft", ContractId = contract.Id, PeriodFrom = PeriodStart(data, contract.Id), PeriodTo = Today,
                ReconciliationDate = Today, PaymentDueDate = Today.AddDays(CommissionPaymentDays),
                Lines = data.Stock.Where(s => s.WarehouseId == contract.WarehouseId && s.Quantity > 0).OrderBy(s => s.ProductId).Select(s => new CommissionLine
                {
                    ProductId = s.ProductId, BookQuantity = s.Quantity,
                    PrincipalUnitPrice = data.Products.Find(p => p.Id == s.ProductId)?.Wholesale ?? 0,
                    ActualUnitPrice = data.Products.Find(p => p.Id == s.ProductId)?.Retail ?? 0
                }).ToList()
            };
            return Results.Json(ReconciliationDetail(data, preview), Json);
        }));
        app.MapPost("commission-reconciliations/save", (HttpContext http, SaveReconciliationBody body) => Run(http, "CR", TabLevel.Edit, body.Mode, (data, session) =>
        {
            var r = body.Id is null ? null : data.CommissionReconciliations.Find(x => x.Id == body.Id);
            if (body.Id is not null && r is null) return Fail(404, "Сверка не найдена.");
            if (r is not null && r.Status != "draft") return Fail(409, "Сверка уже завершена.");
            if (r is not null && r.Version != body.Version) return Fail(409, "Сверку уже изменили. Откройте её заново.");
            if (CommissionContracts(data).FirstOrDefault(c => c.Id == (r?.ContractId ?? body.ContractId)) is not { } contract)
                return Fail(400, "Выберите действующий договор комиссии со складом.");
            var lines = (body.Items ?? []).Select(i => new CommissionLine
            {
                ProductId = i.ProductId, BookQuantity = BookOf(data, contract, i.ProductId), ActualQuantity = i.ActualQuantity,
                PrincipalUnitPrice = i.PrincipalUnitPrice, ActualUnitPrice = i.ActualUnitPrice
            }).ToList();
            if (lines.FirstOrDefault(l => l.ActualQuantity > l.BookQuantity) is { } tooHigh)
                return Fail(400, $"Фактический остаток товара «{ProductName(data, tooHigh.ProductId)}» больше учётного ({tooHigh.BookQuantity} шт.).");
            if (r is null)
            {
                var id = NextId(data.CommissionReconciliations, x => x.Id);
                data.CommissionReconciliations.Add(r = new CommissionReconciliation
                {
                    Id = id, Number = $"СК-{id:D4}", ContractId = contract.Id, PeriodFrom = PeriodStart(data, contract.Id), PeriodTo = Today,
                    ReconciliationDate = Today, PaymentDueDate = Today.AddDays(CommissionPaymentDays)
                });
            }
            (r.Lines, r.UserName) = (lines, string.IsNullOrWhiteSpace(body.UserName) ? session.User.Name : body.UserName);
            r.Version++;
            return Succeeded($"Черновик {r.Number} сохранён.", r.Id);
        }));
        app.MapPost("commission-reconciliations/complete", (HttpContext http, CompleteReconciliationBody body) => Run(http, "CR", TabLevel.Edit, body.Mode, (data, _) =>
        {
            if (data.CommissionReconciliations.Find(x => x.Id == body.Id) is not { } r) return Fail(404, "Сверка не найдена.");
            if (r.Status != "draft") return Fail(409, "Сверка уже завершена.");
            if (r.Version != body.Version) return Fail(409, "Сверку уже изменили. Откройте её заново.");
            if (r.Lines.FirstOrDefault(l => l.ActualQuantity is null) is { } missing)
                return Fail(400, $"Укажите фактический остаток товара «{ProductName(data, missing.ProductId)}».");
            var contract = data.Contracts.Find(c => c.Id == r.ContractId)!;
            foreach (var line in r.Lines) line.BookQuantity = BookOf(data, contract, line.ProductId);
            if (r.Lines.FirstOrDefault(l => l.ActualQuantity > l.BookQuantity) is { } tooHigh)
                return Fail(409, $"Учётный остаток товара «{ProductName(data, tooHigh.ProductId)}» изменился ({tooHigh.BookQuantity} шт.). Сохраните сверку заново.");
            // Sold = book − actual: the warehouse keeps the actual stock, the sold goods become the sale and the agent's debt.
            var sold = r.Lines.Where(l => l.Sold > 0).ToList();
            if (sold.Count > 0 && PostOperation(data, new AccountingOperation
                {
                    Type = "receivable", Source = "sale", Amount = r.PrincipalAmount, Date = Today, DueDate = r.PaymentDueDate,
                    CategoryId = data.AccountingCategories.Find(c => c.Name == "Продажи")?.Id, CounterpartyId = contract.CounterpartyId,
                    ContractNumber = contract.Number, Description = $"Сверка {r.Number}: продажа № {r.Number}-П"
                }) is { } refused)
                return Fail(400, refused);
            foreach (var line in r.Lines) StockOf(data, line.ProductId, contract.WarehouseId!.Value).Quantity = line.ActualQuantity!.Value;
            r.Status = "completed";
            r.SaleNumber = sold.Count > 0 ? $"{r.Number}-П" : null;
            if (r.SaleNumber is not null)
                data.Sales.Add(new Sale
                {
                    Nomber = r.SaleNumber, Date = Today, Summa = (int)r.RetailAmount, PaymentType = "Безнал", WarehouseId = contract.WarehouseId!.Value,
                    Lines = [.. sold.Select(l => new SaleLine(l.ProductId, (int)l.ActualUnitPrice, l.Sold))]
                });
            if (r.SaleNumber is not null) PostCostOfGoods(data, data.Sales[^1]);
            r.Version++;
            return Succeeded(r.SaleNumber is null
                ? "Сверка завершена. Продаж за период нет."
                : $"Сверка завершена. Продажа № {r.SaleNumber} на {Rub(r.RetailAmount)}; задолженность {Rub(r.PrincipalAmount)} к оплате до {r.PaymentDueDate:dd.MM.yyyy}.");
        }));
        app.MapGet("commission-reconciliations/document", (HttpContext http, string? mode, long id, string? documentType) => Run(http, "CR", TabLevel.Read, mode, (data, _) =>
        {
            if (data.CommissionReconciliations.Find(x => x.Id == id) is not { } r) return Fail(404, "Сверка не найдена.");
            if (r.Status != "completed") return Fail(409, "Итоговые документы формируются только после завершения сверки.");
            var contract = data.Contracts.Find(c => c.Id == r.ContractId)!;
            var head = $"№ {r.Number} от {r.ReconciliationDate:dd.MM.yyyy} по договору комиссии № {contract.Number}, {PartyOf(data, contract.CounterpartyId).Name}";
            return documentType switch
            {
                "report" => Results.File(Pdf("Отчёт комиссионера", [head, .. r.Lines.Where(l => l.Sold > 0)
                    .Select(l => $"{ProductName(data, l.ProductId)}: продано {l.Sold} шт. по {Rub(l.ActualUnitPrice)}, комитенту {Rub(l.Sold * l.PrincipalUnitPrice)}"),
                    $"Реализация {Rub(r.RetailAmount)}, комитенту {Rub(r.PrincipalAmount)} до {r.PaymentDueDate:dd.MM.yyyy}"]), "application/pdf", $"Отчёт комиссионера {r.Number}.pdf"),
                "stock-act" => Results.File(Pdf("Акт сверки остатков", [head, .. r.Lines
                    .Select(l => $"{ProductName(data, l.ProductId)}: по учёту {l.BookQuantity} шт., фактически {l.ActualQuantity} шт.")]), "application/pdf", $"Акт сверки остатков {r.Number}.pdf"),
                _ => Fail(400, "Неизвестный вид документа.")
            };
        }));
        app.MapPost("commission-reconciliations/upload-signed", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = await FileOf(form);
            return Run(http, "CR", TabLevel.Edit, form["Mode"], (data, _) =>
            {
                if (!long.TryParse(form["ReconciliationId"], out var id) || data.CommissionReconciliations.Find(x => x.Id == id) is not { } r) return Fail(404, "Сверка не найдена.");
                if (r.Status != "completed") return Fail(409, "Подписанные документы загружаются после завершения сверки.");
                if (form["DocumentType"].ToString() is not ("report" or "stock-act") || file is null) return Fail(400, "Файл или вид документа не получен.");
                r.Signed[form["DocumentType"].ToString()] = file;
                return Succeeded("Подписанный документ загружен.");
            });
        });
        app.MapGet("commission-reconciliations/download-signed", (HttpContext http, string? mode, long id, string? documentType) => Run(http, "CR", TabLevel.Read, mode, (data, _) =>
            data.CommissionReconciliations.Find(x => x.Id == id) is { } r && r.Signed.TryGetValue(documentType ?? "", out var copy)
                ? Results.File(copy, "application/pdf", $"Подписанный документ {r.Number}.pdf")
                : Fail(404, "Подписанный документ не загружен.")));
    }

    /// <summary>Days the commission agent has to pay the principal after a reconciliation.</summary>
    private const int CommissionPaymentDays = 14;

    // ---- contract manufacturing ----

    private static IEnumerable<(Counterparty Party, Contract Contract)> ManufacturingCustomers(Data data) =>
        data.Contracts.Where(c => c.Type == "Контрактное производство" && c.Status == "Действует")
            .Select(c => (PartyOf(data, c.CounterpartyId), c)).Where(x => x.Item1.Id > 0);

    /// <summary>The counterparty's contract manufacturing contract, the active one first.</summary>
    private static Contract? ManufacturingContract(Data data, long counterpartyId) =>
        data.Contracts.Where(c => c.CounterpartyId == counterpartyId && c.Type == "Контрактное производство").MaxBy(c => c.Status == "Действует");

    private static JsonNode? Take(JsonObject body, string key)
    {
        body.TryGetPropertyValue(key, out var value);
        body.Remove(key);
        return value;
    }

    private void MapManufacturing(WebApplication app)
    {
        app.MapGet("manufacturing/reading", (HttpContext http, string? mode, string? search, string? status, long? counterpartyId, DateOnly? dateFrom, DateOnly? dateTo) =>
            Run(http, "MF", TabLevel.Read, mode, (data, _) => Results.Json(data.ManufacturingOrders
                .Select(o => (Order: o, Party: PartyOf(data, o.CounterpartyId), Contract: ManufacturingContract(data, o.CounterpartyId)?.Number))
                .Where(x => (string.IsNullOrWhiteSpace(status) || x.Order.Status == status) && (counterpartyId is null || x.Order.CounterpartyId == counterpartyId)
                    && (dateFrom is null || DateOnly.FromDateTime(x.Order.CreatedAt.LocalDateTime) >= dateFrom)
                    && (dateTo is null || DateOnly.FromDateTime(x.Order.CreatedAt.LocalDateTime) <= dateTo)
                    && Matches(search, x.Order.Number, x.Party.Name, x.Contract))
                .OrderByDescending(x => x.Order.Id)
                .Select(x => new
                {
                    id = x.Order.Id, number = x.Order.Number, createdAt = x.Order.CreatedAt, status = x.Order.Status,
                    plannedCompletionDate = x.Order.PlannedCompletionDate, counterpartyName = x.Party.Name, contractNumber = x.Contract,
                    plannedQuantity = x.Order.Items.Sum(i => i.PlannedQuantity), actualQuantity = x.Order.Items.Sum(i => i.ActualQuantity),
                    orderAmount = x.Order.OrderAmount, paidAmount = x.Order.PaidAmount
                }), Json)));
        app.MapGet("manufacturing/editor", (HttpContext http, string? mode, long id) => Run(http, "MF", TabLevel.Read, mode, (data, _) =>
        {
            var order = id == 0 ? new ManufacturingOrder() : data.ManufacturingOrders.Find(o => o.Id == id);
            if (order is null) return Fail(404, "Заказ не найден.");
            return Results.Json(new
            {
                order,
                counterparties = ManufacturingCustomers(data).Select(x => x.Party).Append(PartyOf(data, order.CounterpartyId)).Where(p => p.Id > 0).DistinctBy(p => p.Id)
                    .Select(p => (Party: p, Contract: ManufacturingContract(data, p.Id)))
                    .Select(x => new { id = x.Party.Id, name = x.Party.Name, inn = x.Party.Inn, contractNumber = x.Contract?.Number, contractDate = x.Contract?.Date }),
                categories = data.Categories.Select(c => new { id = c.Id, name = c.Name }),
                products = data.Products.Select(p => new { id = p.Id, categoryId = p.CategoryId, name = p.Name, article = p.Articul }),
                materials = data.Materials.Select(m => new { id = m.Id, name = m.Name, category = m.Category, unitName = m.Metrica, stock = m.Stock, unitCost = m.UnitCost })
            }, Json);
        }));
        app.MapPost("manufacturing/save", (HttpContext http, JsonObject body) =>
        {
            var (mode, id, action) = ((string?)Take(body, "mode"), (long?)Take(body, "id"), (string?)Take(body, "action") ?? "save");
            var (purchaseLine, purchaseQuantity, purchaseCost) = ((long?)Take(body, "purchaseMaterialId"), (decimal?)Take(body, "purchaseQuantity") ?? 0, (decimal?)Take(body, "purchaseTotalCost") ?? 0);
            var input = body.Deserialize<ManufacturingOrder>(Json)!;
            return Run(http, "MF", TabLevel.Edit, mode, (data, _) => SaveManufacturing(data, id, action, input, purchaseLine, purchaseQuantity, purchaseCost));
        });
        app.MapGet("manufacturing/document", (HttpContext http, string? mode, long id, string? kind, bool signed) => Run(http, "MF", TabLevel.Read, mode, (data, _) =>
        {
            if (data.ManufacturingOrders.Find(o => o.Id == id) is not { } order) return Fail(404, "Заказ не найден.");
            if (!ManufacturingDocuments.TryGetValue(kind ?? "", out var title)) return Fail(400, "Неизвестный вид документа.");
            if (signed) return order.Signed.TryGetValue(kind!, out var copy) ? Results.File(copy, "application/pdf", $"{title} {order.Number} (подписанный).pdf") : Fail(404, "Подписанный PDF не загружен.");
            if (kind == "acceptance-act" && !order.ProductionPosted) return Fail(409, "Акт формируется после регистрации выпуска.");
            return Results.File(Pdf(title, [
                $"к заказу № {order.Number} · {PartyOf(data, order.CounterpartyId).Name} · договор № {ManufacturingContract(data, order.CounterpartyId)?.Number}",
                .. order.Items.Select(i => $"{i.Name} {i.Article}: план {i.PlannedQuantity} шт., выпущено {i.ActualQuantity} шт."),
                $"Срок: {order.PlannedCompletionDate:dd.MM.yyyy} · сумма заказа {Rub(order.OrderAmount)}"]), "application/pdf", $"{title} {order.Number}.pdf");
        }));
        app.MapPost("manufacturing/document", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = await FileOf(form);
            return Run(http, "MF", TabLevel.Edit, form["Mode"], (data, _) =>
            {
                if (!long.TryParse(form["OrderId"], out var id) || data.ManufacturingOrders.Find(o => o.Id == id) is not { } order) return Fail(404, "Заказ не найден.");
                var kind = form["Kind"].ToString();
                if (!ManufacturingDocuments.ContainsKey(kind) || file is null) return Fail(400, "Файл или вид документа не получен.");
                if (kind == "acceptance-act" && !order.ProductionPosted) return Fail(409, "Акт загружается после регистрации выпуска.");
                order.Signed[kind] = file;
                return Succeeded("Подписанный документ загружен.");
            });
        });
    }

    private static readonly Dictionary<string, string> ActionFrom = new()
    {
        ["submit"] = "Черновик", ["approve"] = "На согласовании", ["start"] = "Согласован", ["post-production"] = "В производстве", ["complete"] = "Готов к передаче"
    };

    /// <summary>
    /// Saves the form (the plan only while the order is a draft or awaiting approval, afterwards the facts, payment
    /// and the rest of the form), then takes the workflow step: approve reserves stock materials, post-production
    /// writes off the actual materials and receives the products, complete ships them as a sale, cancel returns the reserve,
    /// purchase adds a bought material to the stock and posts its cost.
    /// </summary>
    private static IResult SaveManufacturing(Data data, long? id, string action, ManufacturingOrder input, long? purchaseLine, decimal purchaseQuantity, decimal purchaseCost)
    {
        var order = id is null ? null : data.ManufacturingOrders.Find(o => o.Id == id);
        if (id is not null && order is null) return Fail(404, "Заказ не найден.");
        var status = order?.Status ?? "Черновик";
        if (status is "Выполнен" or "Отменён") return Fail(409, $"Заказ в статусе «{status}» не изменяется.");
        if (ActionFrom.TryGetValue(action, out var from) ? from != status : action is not ("save" or "cancel" or "purchase"))
            return Fail(409, $"Шаг недоступен для заказа в статусе «{status}».");
        var plan = status is "Черновик" or "На согласовании";
        if (plan)
        {
            if (ManufacturingCustomers(data).All(x => x.Party.Id != input.CounterpartyId))
                return Fail(400, "Выберите контрагента с действующим договором контрактного производства.");
            if (input.Items.Count == 0 || input.Items.Any(i => i.ProductId is null && string.IsNullOrWhiteSpace(i.Name)))
                return Fail(400, "Выберите товар или укажите название новой продукции в каждой позиции.");
            if (input.Materials.Count == 0 || input.Materials.Any(m => string.IsNullOrWhiteSpace(m.Name)))
                return Fail(400, "Укажите наименование каждого материала.");
        }
        var saved = (order?.Materials ?? []).ToDictionary(m => m.Id);
        var materials = plan ? input.Materials : order!.Materials;
        if (action == "approve" && input.Materials.FirstOrDefault(m => Reservable(m) && (data.Materials.Find(s => s.Id == m.SkladItemId)?.Stock ?? 0) < m.PlannedQuantity) is { } shortage)
            return Fail(409, $"Недостаточно материала «{shortage.Name}» на складе для резерва.");
        if (action == "post-production" && input.Items.All(i => i.ActualQuantity <= 0)) return Fail(400, "Укажите фактический выпуск продукции.");
        if (action == "cancel" && string.IsNullOrWhiteSpace(input.CancellationReason)) return Fail(400, "Укажите причину отмены.");
        if (action == "complete" && ClosedFor(data, Today) is { } closed) return Fail(400, closed);
        var bought = action == "purchase" ? materials.Find(m => m.Id == purchaseLine && m.Id > 0) : null;
        if (action == "purchase" && (bought is null || bought.Source != "Закупка под заказ" || purchaseQuantity <= 0 || purchaseCost <= 0))
            return Fail(400, "Закупка регистрируется для сохранённой строки «Закупка под заказ» с количеством и стоимостью больше нуля.");
        // A purchase is paid from the bank (else another money account): an expense of «Закупки» in accounting.
        AccountingOperation? expense = null;
        if (bought is not null)
        {
            if (OwnAccount(data, "bank") is not { } account) return Fail(400, NoPurchaseAccount);
            expense = new AccountingOperation
            {
                Type = "expense", Source = "purchase", Amount = purchaseCost, Date = Today, AccountId = account.Id,
                CategoryId = data.AccountingCategories.Find(c => c.Inventory)?.Id,
                Description = $"Закупка под заказ {order?.Number}: {bought.Name}, {purchaseQuantity:0.###} {bought.UnitName}"
            };
            if (PostOperation(data, expense) is { } refused) return Fail(400, refused);
        }

        if (order is null)
        {
            var newId = NextId(data.ManufacturingOrders, o => o.Id);
            data.ManufacturingOrders.Add(order = new ManufacturingOrder { Id = newId, Number = $"КП-{newId:D4}", CreatedAt = DateTimeOffset.Now });
        }
        var actuals = input.Items.Where(i => i.Id > 0).ToDictionary(i => i.Id, i => i.ActualQuantity);
        var actualMaterials = input.Materials.Where(m => m.Id > 0).ToDictionary(m => m.Id, m => m.ActualQuantity);
        (order.Form, order.PaidAmount) = (input.Form, input.PaidAmount);
        if (plan)
        {
            (order.CounterpartyId, order.PlannedCompletionDate, order.Items, order.Materials) = (input.CounterpartyId, input.PlannedCompletionDate, input.Items, input.Materials);
            (order.LaborHours, order.LaborRate, order.PackagingCost, order.ExternalServicesCost, order.OtherCost, order.OverheadPercent, order.ProfitPercent) =
                (input.LaborHours, input.LaborRate, input.PackagingCost, input.ExternalServicesCost, input.OtherCost, input.OverheadPercent, input.ProfitPercent);
            foreach (var item in order.Items.Where(i => i.Id <= 0)) item.Id = NextId(data.ManufacturingOrders.SelectMany(o => o.Items), i => i.Id);
            foreach (var line in order.Materials)
            {
                // What the server did to a line (reserve, purchases) stays as it is.
                if (line.Id > 0 && saved.TryGetValue(line.Id, out var old))
                    (line.ReservedQuantity, line.PurchasedQuantity, line.PurchaseCost, line.ExpenseId) = (old.ReservedQuantity, old.PurchasedQuantity, old.PurchaseCost, old.ExpenseId);
                else (line.Id, line.ReservedQuantity, line.PurchasedQuantity, line.PurchaseCost) = (NextId(data.ManufacturingOrders.SelectMany(o => o.Materials), m => m.Id), 0, 0, 0);
            }
            order.MaterialCost = Math.Round(order.Materials.Where(m => m.Source != "Заказчик").Sum(m => m.PlannedQuantity * m.UnitCost), 2);
            order.ProductionCost = Math.Round((order.MaterialCost + order.LaborHours * order.LaborRate + order.PackagingCost + order.ExternalServicesCost + order.OtherCost)
                * (1 + order.OverheadPercent / 100), 2);
            order.OrderAmount = Math.Round(order.ProductionCost * (1 + order.ProfitPercent / 100), 2);
            var planned = order.Items.Sum(i => i.PlannedQuantity);
            foreach (var item in order.Items) item.UnitPrice = planned > 0 ? Math.Round(order.OrderAmount / planned, 2) : 0;
        }
        else
        {
            foreach (var item in order.Items) item.ActualQuantity = actuals.GetValueOrDefault(item.Id, item.ActualQuantity);
            foreach (var line in order.Materials) line.ActualQuantity = actualMaterials.GetValueOrDefault(line.Id, line.ActualQuantity);
        }

        var warehouse = data.Warehouses.FirstOrDefault(w => w.Activ)?.Id ?? 0;
        switch (action)
        {
            case "submit": order.Status = "На согласовании"; break;
            case "approve":
                foreach (var line in order.Materials.Where(Reservable))
                {
                    data.Materials.Find(s => s.Id == line.SkladItemId)!.Stock -= line.PlannedQuantity;
                    line.ReservedQuantity = line.PlannedQuantity;
                }
                CheckPurchases(data);
                order.Status = "Согласован";
                break;
            case "start": order.Status = "В производстве"; break;
            case "post-production":
                foreach (var line in order.Materials.Where(Reservable))
                    if (data.Materials.Find(s => s.Id == line.SkladItemId) is { } stock) (stock.Stock, line.ReservedQuantity) = (stock.Stock + line.ReservedQuantity - line.ActualQuantity, 0);
                foreach (var item in order.Items.Where(i => i.ActualQuantity > 0))
                {
                    if (item.ProductId is null)
                    {
                        var product = new Product { Id = NextId(data.Products, p => p.Id), CategoryId = item.CategoryId, Name = item.Name, Articul = item.Article ?? "", ShowCatalog = false };
                        data.Products.Add(product);
                        item.ProductId = product.Id;
                    }
                    StockOf(data, item.ProductId.Value, warehouse).Quantity += item.ActualQuantity;
                }
                CheckPurchases(data);
                (order.ProductionPosted, order.Status) = (true, "Готов к передаче");
                break;
            case "complete":
                var shipped = order.Items.Where(i => i.ProductId is not null && i.ActualQuantity > 0).ToList();
                foreach (var item in shipped) StockOf(data, item.ProductId!.Value, warehouse).Quantity -= item.ActualQuantity;
                data.Sales.Add(new Sale
                {
                    Nomber = $"{order.Number}-П", Date = Today, Summa = (int)Math.Round(order.OrderAmount), WarehouseId = warehouse,
                    PaymentType = order.Form.GetValueOrDefault("paymentType").ToString() == "Наличные" ? "Наличные" : "Безнал",
                    Lines = SaleLines(shipped, (int)Math.Round(order.OrderAmount))
                });
                (order.SaleCreated, order.ActualCompletionDate, order.Status) = (true, Today, "Выполнен");
                PostCostOfGoods(data, data.Sales[^1]);
                break;
            case "cancel":
                foreach (var line in order.Materials.Where(m => m.ReservedQuantity > 0))
                    if (data.Materials.Find(s => s.Id == line.SkladItemId) is { } stock) (stock.Stock, line.ReservedQuantity) = (stock.Stock + line.ReservedQuantity, 0);
                (order.CancellationReason, order.Status) = (input.CancellationReason!.Trim(), "Отменён");
                break;
            case "purchase":
                if (data.Materials.Find(s => s.Id == bought!.SkladItemId) is { } known) known.Stock += purchaseQuantity;
                else
                {
                    var material = new Material { Id = NextId(data.Materials, m => m.Id), Name = bought.Name, Category = bought.Category, Metrica = bought.UnitName, Stock = purchaseQuantity, UnitCost = Math.Round(purchaseCost / purchaseQuantity, 4) };
                    data.Materials.Add(material);
                    (bought.SkladItemId, bought.UnitCost) = (material.Id, material.UnitCost);
                }
                (bought.PurchasedQuantity, bought.PurchaseCost, bought.ExpenseId) = (bought.PurchasedQuantity + purchaseQuantity, bought.PurchaseCost + purchaseCost, expense!.Id);
                break;
        }
        var message = action switch
        {
            "save" => $"Заказ {order.Number} сохранён.", "submit" => $"Заказ {order.Number} отправлен на согласование.",
            "approve" => "Заказ согласован, материалы зарезервированы.", "start" => "Производство запущено.",
            "post-production" => "Выпуск зарегистрирован: материалы списаны, продукция принята на склад.",
            "complete" => $"Заказ выполнен, продажа на {Rub(order.OrderAmount)} зарегистрирована.", "cancel" => "Заказ отменён, резерв возвращён на склад.",
            _ => $"Закупка внесена: материал добавлен на склад, в бухгалтерии списано {Rub(purchaseCost)} ({expense!.Number})."
        };
        return Results.Json(new { success = true, message, orderId = order.Id, orderNumber = order.Number }, Json);
    }

    private static bool Reservable(ManufacturingMaterial line) => line.SkladItemId is not null && line.Source != "Заказчик";

    /// <summary>
    /// The sale lines of the goods made, at whole rubles a piece, that add up to the total: the total over the pieces,
    /// the first (total mod pieces) pieces a ruble dearer (a product's line splits in two where the price changes).
    /// </summary>
    private static List<SaleLine> SaleLines(List<ManufacturingItem> made, int total)
    {
        var pieces = made.Sum(i => i.ActualQuantity);
        var (price, dearer) = pieces > 0 ? (total / pieces, total % pieces) : (0, 0);
        var lines = new List<SaleLine>();
        foreach (var item in made)
        {
            var up = Math.Min(dearer, item.ActualQuantity);
            dearer -= up;
            if (up > 0) lines.Add(new SaleLine(item.ProductId!.Value, price + 1, up));
            if (item.ActualQuantity > up) lines.Add(new SaleLine(item.ProductId!.Value, price, item.ActualQuantity - up));
        }
        return lines;
    }


    /// <summary>A document with its title over the lines.</summary>
    public static byte[] Pdf(string title, IEnumerable<string> lines) => Pdf([title, "", .. lines]);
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
    /// <summary>The signed copy uploaded from the contract register.</summary>
    public byte[]? SignedCopy { get; set; }
}

/// <summary>
/// A reconciliation of the stock a commission agent holds (warehouse of a «Комиссия» contract): draft → completed.
/// Completing it sets the warehouse stock to the actual counts; the sold difference is the sale (SaleNumber, retail
/// amount) and the debt to the principal (principal amount, due at PaymentDueDate).
/// </summary>
public sealed class CommissionReconciliation
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public long Version { get; set; }
    public string Status { get; set; } = "draft";
    public long ContractId { get; set; }
    public DateOnly? PeriodFrom { get; set; }
    public DateOnly? PeriodTo { get; set; }
    public DateOnly ReconciliationDate { get; set; }
    public DateOnly PaymentDueDate { get; set; }
    public string? UserName { get; set; }
    public string? SaleNumber { get; set; }
    public List<CommissionLine> Lines { get; set; } = [];
    /// <summary>Signed copies by document type: report, stock-act.</summary>
    public Dictionary<string, byte[]> Signed { get; set; } = [];
    public decimal RetailAmount => Lines.Sum(l => l.Sold * l.ActualUnitPrice);
    public decimal PrincipalAmount => Lines.Sum(l => l.Sold * l.PrincipalUnitPrice);
}

public sealed class CommissionLine
{
    public long ProductId { get; set; }
    public int BookQuantity { get; set; }
    public int? ActualQuantity { get; set; }
    public decimal PrincipalUnitPrice { get; set; }
    public decimal ActualUnitPrice { get; set; }
    public int Sold => ActualQuantity is int actual ? Math.Max(0, BookQuantity - actual) : 0;
}

/// <summary>
/// A contract manufacturing order: Черновик → На согласовании → Согласован → В производстве → Готов к передаче →
/// Выполнен, or Отменён. The fields the server works with are properties; the rest of the form (specification and
/// assignment numbers and dates, terms, delivery, payment, comment) is kept as the client sent it (Form).
/// </summary>
public sealed class ManufacturingOrder
{
    public long Id { get; set; }
    public string Number { get; set; } = string.Empty;
    public long CounterpartyId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string Status { get; set; } = "Черновик";
    public DateOnly? PlannedCompletionDate { get; set; }
    public DateOnly? ActualCompletionDate { get; set; }
    public decimal LaborHours { get; set; }
    public decimal LaborRate { get; set; }
    public decimal PackagingCost { get; set; }
    public decimal ExternalServicesCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal OverheadPercent { get; set; }
    public decimal ProfitPercent { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal MaterialCost { get; set; }
    public decimal ProductionCost { get; set; }
    public decimal OrderAmount { get; set; }
    public string? CancellationReason { get; set; }
    public bool ProductionPosted { get; set; }
    public bool SaleCreated { get; set; }
    public List<ManufacturingItem> Items { get; set; } = [];
    public List<ManufacturingMaterial> Materials { get; set; } = [];
    /// <summary>Signed copies by kind: specification, technical-assignment, acceptance-act.</summary>
    [JsonIgnore] public Dictionary<string, byte[]> Signed { get; } = [];
    public bool HasSignedSpecification => Signed.ContainsKey("specification");
    public bool HasSignedTechnicalAssignment => Signed.ContainsKey("technical-assignment");
    public bool HasSignedAcceptanceAct => Signed.ContainsKey("acceptance-act");
    [JsonExtensionData] public Dictionary<string, JsonElement> Form { get; set; } = [];
}

/// <summary>A product line: a catalog product (ProductId) or a new one described by Name and Article.</summary>
public sealed class ManufacturingItem
{
    public long Id { get; set; }
    public long? ProductId { get; set; }
    public long CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Article { get; set; }
    public int PlannedQuantity { get; set; }
    public int ActualQuantity { get; set; }
    public decimal UnitPrice { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Form { get; set; } = [];
}

/// <summary>A material line: from our stock (SkladItemId), the customer's («Заказчик») or bought for the order.</summary>
public sealed class ManufacturingMaterial
{
    public long Id { get; set; }
    public long? SkladItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public string Source { get; set; } = "Исполнитель";
    public decimal PlannedQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public decimal ActualQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal PurchasedQuantity { get; set; }
    public decimal PurchaseCost { get; set; }
    public long? ExpenseId { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Form { get; set; } = [];
}
