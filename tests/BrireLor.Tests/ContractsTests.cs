/*
 * Tests the contract register, the contract creation form, commission reconciliation and contract
 * manufacturing through the running app. Each test seeds the work-mode store directly and checks
 * both what the pages show and what the store holds afterwards. The constructor runs after
 * AppTest's reset, so every test starts from the same three counterparties, three contracts and a
 * commission warehouse with stock. Generated files are read back from the host's opened-file log,
 * with PDF text mapped back to Cyrillic for searching. Manufacturing line fields are reached
 * through the visual tree by the Label caption before them.
 */
using System.Text;
using BrireLor.Backend;
using BrireLor.Host;
using Xunit;

namespace BrireLor.Tests;

/// <summary>
/// Contracts (register, «Создание договора»), commission reconciliation and contract manufacturing. The
/// counterparties and contracts are put into the store as the contract form would leave them.
/// </summary>
public class ContractsTests : AppTest
{
    /// <summary>
    /// Address of a material line's source picker: its caption followed by its three choices, used
    /// when picking Закупка под заказ.
    /// </summary>
    private const string SourcePicker = "Исполнитель (Источник) {Исполнитель | Заказчик | Закупка под заказ}";

    private static Store.Data Work => Store.For("work")!;

    /// <summary>
    /// Runs after AppTest's constructor has reset the store, so this seed is fresh for each test.
    /// Warehouse 3 belongs to the commission contract К-1 and holds 10 of product 1 and 4 of
    /// product 2. The three contracts are one commission, one manufacturing and one supply
    /// contract, and the supply one is still being signed.
    /// </summary>
    public ContractsTests()
    {
        lock (Store.Gate)
        {
            Work.Warehouses.Add(new Warehouse { Id = 3, Name = "Комиссия: ИП Петрова" });
            Work.Stock.AddRange([new StockRow { Id = 10, ProductId = 1, WarehouseId = 3, Quantity = 10 }, new StockRow { Id = 11, ProductId = 2, WarehouseId = 3, Quantity = 4 }]);
            Work.Counterparties.AddRange([
                new Counterparty { Id = 11, Type = "ИП", Name = "ИП Петрова Анна", Inn = "780100000001" },
                new Counterparty { Id = 12, Type = "ООО", Name = "ООО «Ароматы»", Inn = "7802000002" },
                new Counterparty { Id = 13, Type = "ООО", Name = "ООО «Поставщик»", Inn = "7803000003" }]);
            Work.Contracts.AddRange([
                new Contract { Id = 1, CounterpartyId = 11, Number = "К-1", Date = "01.12.2026", Type = "Комиссия", Status = "Действует", City = "Санкт-Петербург", WarehouseId = 3 },
                new Contract { Id = 2, CounterpartyId = 12, Number = "КП-1", Date = "02.12.2026", Type = "Контрактное производство", Status = "Действует", City = "Москва" },
                new Contract { Id = 3, CounterpartyId = 13, Number = "П-1", Date = "03.12.2026", Type = "Поставка", Status = "На подписании", City = "Москва" }]);
        }
    }

    private static Contract ContractOf(long id) => Work.Contracts.Single(c => c.Id == id);

    /// <summary>
    /// Paths of the files the host opened, in the order they were opened, taken from its "opened
    /// file: " log lines.
    /// </summary>
    private List<string> Opened() => [.. Ui.Host.Printed.Where(p => p.StartsWith("opened file: ")).Select(p => p["opened file: ".Length..])];

    /// <summary>The PDF's bytes as text, its Windows-1251 letters read back as Cyrillic.</summary>
    private static string PdfText(string path) => string.Concat(File.ReadAllBytes(path).Select(b => b >= 0xC0 ? (char)(0x410 + b - 0xC0) : (char)b));

    /// <summary>
    /// Writes a small file starting with a PDF header into a new temporary folder on each call, so
    /// repeated calls never collide on the same name.
    /// </summary>
    private static string SignedPdf()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("brirelor-signed-").FullName, "подписан.pdf");
        File.WriteAllText(path, "%PDF-1.4 signed");
        return path;
    }

    // ---- contract register ----

    [Fact]
    public void ListsSearchesAndFiltersTheContracts()
    {
        // Searching by INN 7802000002 leaves only КП-1. After the reset, the status filter keeps
        // the one contract being signed, П-1, and shows the applied filter.
        Open("Договоры");
        Assert.Contains("ContractsCountLabel: 3 договора", Ui.Show());
        Ui.Set("SearchEntry", "7802000002");
        Ui.Tap("SearchEntry");
        Assert.Contains("ContractsCountLabel: 1 договор", Ui.Show());
        Assert.Contains("Договор № КП-1", Ui.Show());
        Ui.Tap("Сбросить");
        Ui.Tap("ToggleFiltersButton");
        Ui.Pick("ContractStatusPicker", "На подписании");
        var shown = Ui.Show();
        Assert.Contains("ContractsCountLabel: 1 договор", shown);
        Assert.Contains("Договор № П-1", shown);
        Assert.Contains("AppliedFiltersLabel: На подписании", shown);
    }

    [Fact]
    public void OpensTheUnsignedContractAndAnAnnex()
    {
        Open("Договоры");
        // Row 2 is К-1. Its unsigned PDF and the return act annex open as two files named after
        // the document and the contract number, and the counterparty's INN appears in the
        // contract's text.
        Ui.Tap("ContractsCollection#2/Неподписанный PDF");
        Ui.Tap("ContractsCollection#2/Приложения");
        Ui.Answer("Акт возврата товара");
        var files = Opened();
        Assert.Equal(["Договор комиссии К-1.pdf", "Акт возврата товара К-1.pdf"], files.Select(Path.GetFileName));
        Assert.StartsWith("%PDF-1.4", PdfText(files[0]));
        Assert.Contains("780100000001", PdfText(files[0]));
    }

    [Fact]
    public void UploadsAndDownloadsTheSignedContract()
    {
        Open("Договоры");
        // The host's picker returns the queued file, whose bytes must land unchanged in
        // SignedCopy. The download then opens a file with the same content.
        Ui.Host.FilesToPick.Enqueue(SignedPdf());
        Ui.Tap("ContractsCollection#2/Загрузить подписанный");
        Expect("Подписанный договор загружен.");
        Assert.Equal("%PDF-1.4 signed", Encoding.ASCII.GetString(ContractOf(1).SignedCopy!));
        Assert.Contains("Подписанный экземпляр загружен", Ui.Show());
        Ui.Tap("ContractsCollection#2/Скачать подписанный");
        Assert.Equal("%PDF-1.4 signed", File.ReadAllText(Opened().Single()));
    }

    [Fact]
    public void MarksASignedContractActive()
    {
        Open("Договоры");
        // Row 0 is П-1, still being signed. Confirming makes it active, and its card, the part
        // before "#1", then offers termination.
        Ui.Tap("ContractsCollection#0/Договор подписан");
        Expect("Отметить Договор № П-1 действующим?", "Да");
        Expect("Договор № П-1 действует.");
        Assert.Equal("Действует", ContractOf(3).Status);
        var card = Ui.Show().Split("#1")[0];
        Assert.Contains("Label: Действует", card);
        Assert.Contains("[Расторгнуть]", card);
    }

    [Fact]
    public void TerminatesAContractWithItsReason()
    {
        Open("Договоры");
        Ui.Tap("ContractsCollection#1/Расторгнуть");
        // A reason made only of spaces is refused and the status stays. A real reason then needs
        // confirmation and is stored with the new status, and the card shows it with today's date.
        Ui.Answer("   ");
        Expect("Причина расторжения обязательна.");
        Assert.Equal("Действует", ContractOf(2).Status);

        Ui.Tap("ContractsCollection#1/Расторгнуть");
        Ui.Answer("Заказчик закрыл производство");
        Expect("Расторгнуть Договор № КП-1?", "Расторгнуть");
        Expect("Договор № КП-1 расторгнут.");
        Assert.Equal(("Расторгнут", "Заказчик закрыл производство"), (ContractOf(2).Status, ContractOf(2).TerminationReason));
        Assert.Contains("Расторгнут " + DateTime.Today.ToString("dd.MM.yyyy") + ": Заказчик закрыл производство", Ui.Show());
    }

    [Fact]
    public void ACommissionContractEndsOnlyWithAnEmptyCommissionWarehouse()
    {
        Open("Договоры");
        // The commission contract first asks to confirm the goods' return, then refuses while
        // warehouse 3 still holds stock. Once those rows are zeroed, the same steps end the
        // contract.
        Ui.Tap("ContractsCollection#2/Расторгнуть");
        Ui.Answer("Конец сезона");
        Expect("фактический возврат товаров", "Подтверждаю");
        Expect("На комиссионном складе остался товар.");
        Assert.Equal("Действует", ContractOf(1).Status);

        lock (Store.Gate) Work.Stock.Where(s => s.WarehouseId == 3).ToList().ForEach(s => s.Quantity = 0);
        Ui.Tap("ContractsCollection#2/Расторгнуть");
        Ui.Answer("Конец сезона");
        Ui.Answer("Подтверждаю");
        Expect("Договор № К-1 расторгнут.");
        Assert.Equal("Расторгнут", ContractOf(1).Status);
    }

    [Fact]
    public void MarksTheCounterpartyAsATransportCompany()
    {
        Open("Договоры");
        // Confirming the mark sets the flag and shows it on the card, and the button turns into
        // one that removes the mark. The first card then has no unsigned-PDF button.
        Ui.Tap("ContractsCollection#0/Отметить как транспортную компанию");
        Ui.Answer("Да");
        Assert.True(Work.Counterparties.Single(p => p.Id == 13).IsTransportCompany);
        var shown = Ui.Show();
        Assert.Contains("ООО · ИНН 7803000003 · Транспортная компания", shown);
        Assert.Contains("[Убрать признак «Транспортная компания»]", shown);
        Assert.DoesNotContain("[Неподписанный PDF]", shown.Split("#1")[0]);
    }

    // ---- «Создание договора» ----

    [Theory]
    [InlineData(null, "", null, "Выберите тип контрагента.")]
    [InlineData("ООО", "", null, "Введите наименование или ФИО контрагента.")]
    [InlineData("ООО", "ООО «Ромашка»", null, "Выберите вид договора.")]
    [InlineData("Физическое лицо", "Иванов Иван", "Комиссия", "Для договора комиссии выберите ИП или ООО.")]
    public void TheContractFormChecksWhatItNeeds(string? type, string name, string? contractType, string message)
    {
        // Each row leaves out one thing the form needs, and a pick is skipped when its value is
        // null. The last row pairs a private person with a commission contract, which is refused.
        Open("Создание договора");
        if (type is not null) Ui.Pick("TypePicker", type);
        Ui.Set("NameEntry", name);
        if (contractType is not null) Ui.Pick("ContractTypePicker", contractType);
        Ui.Tap("Сохранить");
        Expect(message, "OK");
    }

    [Fact]
    public void SavesTheContractFormAndListsTheContract()
    {
        Open("Создание договора");
        Ui.Pick("TypePicker", "ИП");
        Ui.Set("NameEntry", "ИП Орлова Вера");
        Ui.Set("INNEntry", "780400000004");
        Ui.Check("IsNpdSwitch", true);
        Ui.Set("BankNameEntry", "АО «Банк»");
        Ui.Set("BikEntry", "044525000");
        Ui.Pick("ContractTypePicker", "Комиссия");
        Ui.Set("ContractCityEntry", "г. Казань");
        Ui.Tap("Сохранить");
        // With three contracts seeded, the new one gets Id 4 and number 4/year. The file name has
        // a dash where the number has a slash.
        Assert.Equal($"Договор комиссии 4-{DateTime.Today:yyyy}.pdf", Path.GetFileName(Opened().Single()));
        Assert.Contains($"4/{DateTime.Today:yyyy} от {DateTime.Today:dd.MM.yyyy}, г. Казань", PdfText(Opened().Single()));
        Assert.Contains("Банк: АО «Банк»", PdfText(Opened().Single()));
        // Saving clears the form. A commission contract gets its own warehouse named after the
        // counterparty.
        Assert.Contains("NameEntry: \"\"", Ui.Show());
        var contract = ContractOf(4);
        var party = Work.Counterparties.Single(p => p.Id == contract.CounterpartyId);
        Assert.Equal(("ИП", "780400000004", true, "044525000"), (party.Type, party.Inn, party.IsNpd, party.Bik));
        var number = $"4/{DateTime.Today:yyyy}";
        Assert.Equal(("Комиссия", "На подписании", number, DateTime.Today.ToString("dd.MM.yyyy"), "г. Казань"), (contract.Type, contract.Status, contract.Number, contract.Date, contract.City));
        Assert.Equal("ИП Орлова Вера", Work.Warehouses.Single(w => w.Id == contract.WarehouseId).Name);

        // The register now counts four contracts with the new one first, and its unsigned PDF is
        // byte-identical to the one opened on save.
        Ui.Open("Договоры");
        Assert.Contains("ContractsCountLabel: 4 договора", Ui.Show());
        Assert.Contains("Договор № " + number, Ui.Show());
        Ui.Tap("ContractsCollection#0/Неподписанный PDF");
        Assert.Equal(File.ReadAllBytes(Opened()[0]), File.ReadAllBytes(Opened()[1]));
    }

    [Fact]
    public void ClearsTheContractForm()
    {
        Open("Создание договора");
        Ui.Pick("TypePicker", "ООО");
        Ui.Set("NameEntry", "ООО «Ромашка»");
        Ui.Check("IsTransportCompanySwitch", true);
        // Clearing resets the entries, switches and pickers, and a picker with no choice shows —.
        Ui.Tap("Очистить");
        var shown = Ui.Show();
        Assert.Contains("NameEntry: \"\"", shown);
        Assert.Contains("IsTransportCompanySwitch: off", shown);
        Assert.Contains("ContractTypePicker: —", shown);
    }

    // ---- commission reconciliation ----

    private static CommissionReconciliation AddReconciliation(string status, int actualLavender)
    {
        // Numbers the new reconciliation from the current count, so the first gets Id 1 and number
        // СК-0001, and only a completed one carries a sale number. Its single line books 10 of
        // product 1 against the given actual count, at a price of 620 to the principal and 990 at
        // retail.
        lock (Store.Gate)
        {
            var r = new CommissionReconciliation
            {
                Id = Work.CommissionReconciliations.Count + 1, Number = $"СК-{Work.CommissionReconciliations.Count + 1:D4}", Version = 1, Status = status,
                ContractId = 1, ReconciliationDate = DateOnly.FromDateTime(DateTime.Today), PaymentDueDate = DateOnly.FromDateTime(DateTime.Today).AddDays(14),
                SaleNumber = status == "completed" ? "СК-0001-П" : null,
                Lines = [new CommissionLine { ProductId = 1, BookQuantity = 10, ActualQuantity = actualLavender, PrincipalUnitPrice = 620, ActualUnitPrice = 990 }]
            };
            Work.CommissionReconciliations.Add(r);
            return r;
        }
    }

    [Fact]
    public void ListsAndFiltersTheReconciliations()
    {
        // One completed and one draft. The draft filter keeps the second, СК-0002, and opening it
        // shows that number as the title.
        AddReconciliation("completed", 7);
        AddReconciliation("draft", 10);
        Open("Сверка остатков");
        var shown = Ui.Show();
        Assert.Contains("ReconciliationsCollection: 2 шт.", shown);
        Assert.Contains("Продажа № СК-0001-П", shown);
        Ui.Tap("FiltersButton");
        Ui.Pick("StatusFilterPicker", "Черновики");
        shown = Ui.Show();
        Assert.Contains("ReconciliationsCollection: 1 шт.", shown);
        Assert.Contains("СК-0002", shown);
        Ui.Tap("ReconciliationsCollection#0");
        Assert.Contains("PageTitleLabel: СК-0002", Ui.Show());
    }

    [Fact]
    public void PreviewsAndSavesADraftFromTheCommissionWarehouse()
    {
        // A shipment into warehouse 3 of 10 and one back out of 2 give the period's transferred
        // and returned counts.
        lock (Store.Gate)
            Work.Shipments.AddRange([
                new Shipment { Nomber = "О-1", Date = DateOnly.FromDateTime(DateTime.Today), FromWarehouseId = 1, ToWarehouseId = 3, Lines = [new SaleLine(1, 990, 10)] },
                new Shipment { Nomber = "О-2", Date = DateOnly.FromDateTime(DateTime.Today), FromWarehouseId = 3, ToWarehouseId = 1, Lines = [new SaleLine(1, 990, 2)] }]);
        Open("Сверка остатков");
        Ui.Tap("NewButton");
        var shown = Ui.Show();
        Assert.Contains("ContractPicker: ИП Петрова Анна · договор № К-1", shown);
        Assert.Contains("По учёту: 10 шт.", shown);
        Assert.Contains("По учёту: 4 шт.", shown);
        Assert.Contains("За период: передано 10 шт., возвращено 2 шт.", shown);
        // An actual 5 of product 2 is more than its book 4, so saving is refused and nothing is
        // stored.
        Ui.Set("ItemsCollection#0/Введите количество", "7");
        Ui.Set("ItemsCollection#1/Введите количество", "5");
        Ui.Tap("SaveButton");
        Expect("больше учётного");
        Assert.Empty(Work.CommissionReconciliations);

        // The entry is found by the text it now holds, 5. With 4, the retail total is (10 − 7) ×
        // 990 = 2970, and the draft saves as СК-0001.
        Ui.Set("ItemsCollection#1/5", "4");
        Assert.Contains("RetailTotalLabel: 2\u00A0970,00 ₽", Ui.Show());
        Ui.Tap("SaveButton");
        Expect("Черновик СК-0001 сохранён.");
        var saved = Work.CommissionReconciliations.Single();
        Assert.Equal("draft", saved.Status);
        Assert.Equal([(1L, 10, (int?)7), (2L, 4, (int?)4)], saved.Lines.Select(l => (l.ProductId, l.BookQuantity, l.ActualQuantity)));
        Assert.Contains("PageTitleLabel: СК-0001", Ui.Show());
    }

    [Fact]
    public void CompletingSetsTheCommissionStockAndRecordsTheSale()
    {
        // An actual 7 against 10 booked means 3 sold: 3 × 990 = 2970 at retail and 3 × 620 = 1860
        // owed to the principal. Completing sets warehouse 3's stock of product 1 to 7 and records
        // a sale of those 3 from warehouse 3. It also records a receivable of 1860 on counterparty
        // 11 and К-1, due on the reconciliation's payment date.
        var draft = AddReconciliation("draft", 7);
        Open("Сверка остатков");
        Ui.Tap("ReconciliationsCollection#0");
        Ui.Tap("CompleteButton");
        Expect("Будет создана продажа на 2\u00A0970,00 ₽", "Завершить");
        Expect("Продажа № СК-0001-П на 2\u00A0970,00 ₽; задолженность 1\u00A0860,00 ₽");
        Assert.Equal(7, Work.Stock.Single(s => s.WarehouseId == 3 && s.ProductId == 1).Quantity);
        Assert.Equal(("completed", "СК-0001-П", 2970m, 1860m), (draft.Status, draft.SaleNumber, draft.RetailAmount, draft.PrincipalAmount));
        var sale = Work.Sales.Single();
        Assert.Equal(("СК-0001-П", 2970, 3L, new SaleLine(1, 990, 3)), (sale.Nomber, sale.Summa, sale.WarehouseId, sale.Lines.Single()));
        var debt = Work.AccountingOperations.Single(o => o.Type == "receivable");
        Assert.Equal(("receivable", 1860m, 11L, "К-1", draft.PaymentDueDate), (debt.Type, debt.Amount, debt.CounterpartyId!.Value, debt.ContractNumber, debt.DueDate!.Value));
        var shown = Ui.Show();
        Assert.Contains("Итоговые документы сверки", shown);
        Assert.DoesNotContain("CompleteButton", shown);
    }

    [Fact]
    public void TheNextPeriodStartsTheDayAfterTheLastReconciliation()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The last reconciliation ends today, so the next period runs from tomorrow to today, and
        // today's shipment of 8 falls outside it.
        lock (Store.Gate)
        {
            AddReconciliation("completed", 7).PeriodTo = today;
            Work.Shipments.Add(new Shipment { Nomber = "О-1", Date = today, FromWarehouseId = 1, ToWarehouseId = 3, Lines = [new SaleLine(1, 990, 8)] });
        }
        Open("Сверка остатков");
        Ui.Tap("NewButton");
        var shown = Ui.Show();
        Assert.Contains($"PeriodLabel: с {today.AddDays(1):dd.MM.yyyy} по {today:dd.MM.yyyy}", shown);
        Assert.Contains("За период: передано 0 шт.", shown);
    }

    [Fact]
    public void CompletionNeedsEveryActualQuantityAndBookStockFillsThem()
    {
        Open("Сверка остатков");
        Ui.Tap("NewButton");
        // Only the first line has an actual count, so completing names the second product and
        // stores nothing. Accepting the book stock fills both lines, and neither line then has a
        // sale.
        Ui.Set("ItemsCollection#0/Введите количество", "7");
        Ui.Tap("CompleteButton");
        Expect("Укажите количество для товара «Диффузор «Кедр» 100 мл».");
        Assert.Empty(Work.CommissionReconciliations);
        Ui.Tap("AcceptBookButton");
        var shown = Ui.Show();
        Assert.Contains("StateLabel: Учётные остатки перенесены в фактические.", shown);
        // Splitting by the phrase gives one more part than it has occurrences, so 2 means both
        // lines show no sales.
        Assert.Equal(2, shown.Split("Продаж нет").Length - 1);
    }

    [Fact]
    public void AMissingReconciliationGoesBack()
    {
        Open("Сверка остатков");
        // Id 5 does not exist, so after the message the app is back on the reconciliation list.
        Ui.Open("commission-reconciliation-editor?id=5");
        Expect("Сверка не найдена");
        Assert.Equal("CommissionReconciliationsPage", Ui.CurrentPage?.GetType().Name);
    }

    [Fact]
    public void MakesTheDocumentsAndKeepsTheSignedReport()
    {
        var done = AddReconciliation("completed", 7);
        Open("Сверка остатков");
        Ui.Tap("ReconciliationsCollection#0");
        // The generated report lists 3 sold at 990, from 10 booked and 7 actual. The uploaded
        // signed copy is kept under the report key and downloads with the same bytes.
        Ui.Tap("Сформировать");
        Assert.Contains("Свеча «Лаванда» 200 мл: продано 3 шт. по 990,00 руб.", PdfText(Opened().Single()));
        Ui.Host.FilesToPick.Enqueue(SignedPdf());
        Ui.Tap("UploadSignedReportButton");
        Expect("Подписанный документ загружен.");
        Assert.True(done.Signed.ContainsKey("report"));
        Ui.Tap("DownloadSignedReportButton");
        Assert.Equal("%PDF-1.4 signed", File.ReadAllText(Opened()[1]));
    }

    // ---- contract manufacturing ----

    /// <summary>The first control after a field caption in a line card of the shown section (the captions name the fields).</summary>
    private T Field<T>(string card, int line, string caption) where T : View => Ui.Host.Ui.Invoke(() =>
    {
        // Runs on the UI thread. In the named section card, the first vertical stack bound to an
        // items source holds the lines. In the chosen line it takes the first T after the Label
        // whose text equals the caption. When no label matches, FindIndex gives -1 and Skip(-1)
        // skips nothing, so the line's first T is returned.
        var list = ((Border)Ui.CurrentPage!.FindByName(card)).GetVisualTreeDescendants().OfType<VerticalStackLayout>()
            .First(l => BindableLayout.GetItemsSource(l) is not null);
        var views = ((Element)list.Children[line]).GetVisualTreeDescendants().OfType<View>().ToList();
        return views.Skip(views.FindIndex(v => v is Label { Text: var text } && text == caption)).OfType<T>().First();
    });

    private void SetField(string card, int line, string caption, string text)
    {
        var entry = Field<Entry>(card, line, caption);
        // The text is set on the UI thread, and WaitIdle then lets the page handle the change
        // before the test goes on.
        Ui.Host.Ui.Invoke(() => entry.Text = text);
        Ui.Host.WaitIdle();
    }

    private static ManufacturingOrder AddOrder(string status, decimal reserved = 0)
    {
        lock (Store.Gate)
        {
            // Lowers the first material's stock by the reserve the order claims, so a reserved
            // 3600 leaves stock and order consistent.
            Work.Materials[0].Stock -= reserved;
            // One product line planning 20 of product 1, and two materials: 3600 g of stock item
            // 1's wax at 0.6 each, and boxes with no stock item, bought for the order.
            var order = new ManufacturingOrder
            {
                Id = 1, Number = "КП-0001", CounterpartyId = 12, CreatedAt = DateTimeOffset.Now, Status = status,
                Items = [new ManufacturingItem { Id = 1, ProductId = 1, CategoryId = 1, Name = "Свеча «Лаванда» 200 мл", PlannedQuantity = 20 }],
                Materials = [
                    new ManufacturingMaterial { Id = 1, SkladItemId = 1, Name = "Соевый воск", Category = "Воск", UnitName = "граммы", PlannedQuantity = 3600, ReservedQuantity = reserved, UnitCost = 0.6m },
                    new ManufacturingMaterial { Id = 2, Name = "Коробка подарочная", Category = "Упаковка", UnitName = "шт.", Source = "Закупка под заказ", PlannedQuantity = 20 }]
            };
            Work.ManufacturingOrders.Add(order);
            return order;
        }
    }

    [Fact]
    public void ListsAndFiltersTheManufacturingOrders()
    {
        // Filtering on Черновик hides the order that is in production. Set back, Открыть opens it,
        // and the back button returns to the list.
        AddOrder("В производстве");
        Open("Контрактное производство");
        Assert.Contains("SummaryLabel: 1 заказов", Ui.Show());
        Assert.Contains("ООО «Ароматы»", Ui.Show());
        Ui.Tap("ToggleFiltersButtonBorder");
        Ui.Pick("StatusPicker", "Черновик");
        Assert.Contains("SummaryLabel: 0 заказов", Ui.Show());
        Ui.Pick("StatusPicker", "В производстве");
        Ui.Tap("Открыть");
        Assert.Contains("PageTitleLabel: КП-0001", Ui.Show());
        Ui.Tap("BackButton");
        Assert.Equal("ManufacturingOrdersPage", Ui.CurrentPage?.GetType().Name);
    }

    [Fact]
    public void CreatesAnOrderWithItsCost()
    {
        Open("Контрактное производство");
        Ui.Tap("NewOrderButtonBorder");
        Ui.Tap("SaveButton");
        Expect("Выберите контрагента с действующим договором.");
        Ui.Pick("CounterpartyPicker", "ООО «Ароматы» · договор № КП-1");
        // The specification number is set through its caption and kept in the order's Form as
        // specificationNumber.
        Ui.Set("Номер спецификации", "СП-7");
        Ui.Tap("NextSectionButton");
        Assert.Contains("SectionHintLabel: 2 из 6 · Условия", Ui.Show());
        Ui.Tap("ProductsSectionButton");
        Ui.Pick("VerticalStackLayout#0/Выберите товар", "Свеча «Лаванда» 200 мл · CS-LAV-200");
        SetField("ProductsSectionCard", 0, "План, шт.", "20");
        Ui.Tap("MaterialsSectionButton");
        Ui.Pick("VerticalStackLayout#0/Выберите материал", "0");
        SetField("MaterialsSectionCard", 0, "Потребность по плану", "3600");
        Assert.Contains("Себестоимость: 0,6000 ₽/граммы", Ui.Show());
        Ui.Tap("CostSectionButton");
        Ui.Set("LaborHoursEntry", "10");
        Ui.Set("LaborRateEntry", "500");
        Ui.Set("ProfitPercentEntry", "20");
        // The expected totals fit as 3600 × 0,6 = 2160 for materials, plus 10 h × 500 = 5000 of
        // labour for 7160, plus 20 % for 8592.
        Ui.Tap("SaveButton");
        Expect("Заказ КП-0001 сохранён.");
        var order = Work.ManufacturingOrders.Single();
        Assert.Equal((2160m, 7160m, 8592m), (order.MaterialCost, order.ProductionCost, order.OrderAmount));
        Assert.Equal((1L, 20), (order.Items.Single().ProductId!.Value, order.Items.Single().PlannedQuantity));
        Assert.Equal("СП-7", order.Form["specificationNumber"].GetString());
        var shown = Ui.Show();
        Assert.Contains("PageTitleLabel: КП-0001", shown);
        Assert.Contains("Сумма заказа: 8\u00A0592,00 ₽", shown);
    }

    [Fact]
    public void AMaterialLineNeedsAName()
    {
        Open("Контрактное производство");
        Ui.Tap("NewOrderButtonBorder");
        // The material line is left without a name, so saving is refused and nothing is stored.
        Ui.Pick("CounterpartyPicker", "0");
        Ui.Tap("ProductsSectionButton");
        Ui.Pick("VerticalStackLayout#0/Выберите товар", "0");
        Ui.Tap("SaveButton");
        Expect("Укажите наименование каждого материала.");
        Assert.Empty(Work.ManufacturingOrders);
    }

    [Fact]
    public void AnEditedStockLineKeepsItsValuesWhenALineIsAdded()
    {
        Open("Контрактное производство");
        Ui.Tap("NewOrderButtonBorder");
        Ui.Tap("MaterialsSectionButton");
        Ui.Pick("VerticalStackLayout#0/Выберите материал", "0");
        // The stock line's category is edited and its source changed. The edited category must
        // survive adding a second line, and the section then counts two.
        SetField("MaterialsSectionCard", 0, "Категория", "Воск соевый");
        Ui.Pick($"VerticalStackLayout#0/{SourcePicker}", "Закупка под заказ");
        Ui.Tap("AddMaterialButton");
        Assert.Equal("Воск соевый", Ui.Host.Ui.Invoke(() => Field<Entry>("MaterialsSectionCard", 0, "Категория").Text));
        Assert.Contains("MaterialsCountLabel: 2 материала", Ui.Show());
    }

    [Fact]
    public void TakesTheOrderFromApprovalToTheSale()
    {
        var order = AddOrder("Черновик");
        Open("Контрактное производство");
        Ui.Tap("Открыть");
        // The draft goes to approval, then is agreed with 3600 g reserved, leaving 16400, so the
        // seeded wax stock is 20000. Production uses 3500 and returns 100, giving 16500. The 19
        // made raise product 1 in warehouse 1 from 40 to 59, and the sale takes those 19 back out,
        // to 40.
        Ui.Tap("NextActionButton");
        Expect("отправлен на согласование");
        Ui.Tap("NextActionButton");
        Expect("зарезервировать материалы", "Продолжить");
        Expect("материалы зарезервированы");
        Assert.Equal((16400m, 3600m), (Work.Materials[0].Stock, order.Materials[0].ReservedQuantity));
        Ui.Tap("NextActionButton");
        Ui.Answer("Продолжить");
        Expect("Производство запущено.");
        Ui.Tap("ProductsSectionButton");
        SetField("ProductsSectionCard", 0, "Факт, шт.", "19");
        Ui.Tap("MaterialsSectionButton");
        SetField("MaterialsSectionCard", 0, "Фактический расход", "3500");
        Ui.Tap("NextActionButton");
        Ui.Answer("Продолжить");
        Expect("Выпуск зарегистрирован");
        Assert.Equal(("Готов к передаче", true, 16500m), (order.Status, order.ProductionPosted, Work.Materials[0].Stock));
        Assert.Equal(59, Work.Stock.Single(s => s.ProductId == 1 && s.WarehouseId == 1).Quantity);
        Ui.Tap("NextActionButton");
        Ui.Answer("Продолжить");
        Expect("продажа на 2\u00A0160,00 ₽ зарегистрирована");
        Assert.Equal(("Выполнен", true, 40), (order.Status, order.SaleCreated, Work.Stock.Single(s => s.ProductId == 1 && s.WarehouseId == 1).Quantity));
        var sale = Work.Sales.Single();
        Assert.Equal(("КП-0001-П", 2160, 1L), (sale.Nomber, sale.Summa, sale.WarehouseId));
        // The 2160 sale over 19 pieces is split into whole prices: 13 × 114 + 6 × 113 = 1482 + 678
        // = 2160.
        Assert.Equal([new SaleLine(1, 114, 13), new SaleLine(1, 113, 6)], sale.Lines);
        Assert.Contains("StatusLabel: Выполнен", Ui.Show());
    }

    [Fact]
    public void ApprovalNeedsTheMaterialsInStock()
    {
        var order = AddOrder("На согласовании");
        // 1000 g is less than the 3600 planned, so agreement is refused and neither the status nor
        // the stock changes.
        lock (Store.Gate) Work.Materials[0].Stock = 1000;
        Open("Контрактное производство");
        Ui.Tap("Открыть");
        Ui.Tap("NextActionButton");
        Ui.Answer("Продолжить");
        Expect("Недостаточно материала «Соевый воск»");
        Assert.Equal(("На согласовании", 1000m), (order.Status, Work.Materials[0].Stock));
    }

    [Fact]
    public void CancellingReturnsTheReserve()
    {
        // AddOrder took the 3600 reserve out of stock. Cancelling with a reason returns it,
        // bringing the wax back to 20000, and the page stops offering to save.
        var order = AddOrder("Согласован", reserved: 3600);
        Open("Контрактное производство");
        Ui.Tap("Открыть");
        Ui.Tap("CancelOrderButton");
        Ui.Answer("Заказчик передумал");
        Expect("резерв возвращён");
        Assert.Equal(("Отменён", "Заказчик передумал", 20000m), (order.Status, order.CancellationReason, Work.Materials[0].Stock));
        Assert.DoesNotContain("SaveButton", Ui.Show());
    }

    [Fact]
    public void RegistersAMaterialBoughtForTheOrder()
    {
        var order = AddOrder("Согласован");
        // The purchase expense is expected to be posted from this account, Id 10.
        lock (Store.Gate) Work.AccountingAccounts.Add(new AccountingAccount { Id = 10, Name = "Расчётный счёт", Subtype = "bank", IsMoney = true });
        Open("Контрактное производство");
        Ui.Tap("Открыть");
        Ui.Tap("MaterialsSectionButton");
        Ui.Tap("VerticalStackLayout#1/Показать условия и закупку");
        SetField("MaterialsSectionCard", 1, "Количество закупки", "20");
        SetField("MaterialsSectionCard", 1, "Полная стоимость закупки, ₽", "1500");
        Ui.Tap("VerticalStackLayout#1/Зарегистрировать закупку");
        Expect("Материал будет добавлен на склад", "Внести");
        Expect("в бухгалтерии списано 1\u00A0500,00 ₽ (ОП-00001)");
        var expense = Work.AccountingOperations.Single();
        Assert.Equal(("purchase", 1500m, 10L, expense.Id), (expense.Source, expense.Amount, expense.AccountId!.Value, order.Materials[1].ExpenseId!.Value));
        var bought = Work.Materials.Single(m => m.Name == "Коробка подарочная");
        Assert.Equal((20m, 75m), (bought.Stock, bought.UnitCost));
        Assert.Equal((bought.Id, 20m, 1500m), (order.Materials[1].SkladItemId!.Value, order.Materials[1].PurchasedQuantity, order.Materials[1].PurchaseCost));
    }

    [Fact]
    public void MakesAndKeepsTheOrderDocuments()
    {
        var order = AddOrder("Согласован");
        Open("Контрактное производство");
        Ui.Tap("Открыть");
        Ui.Tap("DocumentsSectionButton");
        // At this status the act download is disabled. The specification downloads, then its
        // signed copy is uploaded, flagged on the order and downloaded again.
        Assert.Contains("ActDownload: [PDF] (disabled)", Ui.Show());
        Ui.Tap("SpecificationDownload");
        Assert.Equal("Спецификация КП-0001.pdf", Path.GetFileName(Opened().Single()));
        Ui.Host.FilesToPick.Enqueue(SignedPdf());
        Ui.Tap("SpecificationUpload");
        Expect("Подписанный документ загружен.");
        Assert.True(order.HasSignedSpecification);
        Assert.Contains("SpecificationSignedLabel: Подписанный PDF загружен", Ui.Show());
        Ui.Tap("SpecificationSigned");
        Assert.Equal("%PDF-1.4 signed", File.ReadAllText(Opened()[1]));
    }
}
