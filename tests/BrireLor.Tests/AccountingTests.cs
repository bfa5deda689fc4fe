/*
 * Exercises accounting and purchases through the app, signed in as the admin, against the
 * work-mode data. Helpers write accounts, counterparties and posted operations straight into the
 * store under Store.Gate. Each test then opens a page and compares the rendered labels, the
 * dialogs and the store's contents afterwards. Money is compared as text formatted by Rub, so
 * expected sums must match the pages' Russian number format. Posting goes through
 * Store.PostOperation, and any refusal there fails the test before the UI is opened.
 */
using System.Globalization;
using System.IO.Compression;
using BrireLor.Backend;
using Xunit;

namespace BrireLor.Tests;

/// <summary>Accounting (overview, operations, settlements, reports, settings) and purchases, as the admin (mode work).</summary>
public class AccountingTests : AppTest
{
    /// <summary>
    /// Russian culture supplies the comma decimal and the group separator used in every expected
    /// money text below.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static Store.Data Work => Store.For("work")!;

    /// <summary>
    /// Formats a sum as the labels are expected to: group separators, up to two decimals and none
    /// when whole, so 7500 gives "7 500 ₽" and 1200.5 gives "1 200,5 ₽".
    /// </summary>
    private static string Rub(decimal value) => value.ToString("#,0.##", Ru) + " ₽";

    /// <summary>
    /// Holds Store.Gate while reading or changing the work-mode data, so direct edits do not
    /// interleave with other code that takes the same lock.
    /// </summary>
    private static T Locked<T>(Func<Store.Data, T> work)
    {
        lock (Store.Gate) return work(Work);
    }

    /// <summary>
    /// Adds a bank money account with the next free Id from Store.NextId and returns that Id. The
    /// opening argument becomes its starting balance.
    /// </summary>
    private static long Account(string name, decimal opening = 0) => Locked(data =>
    {
        var account = new AccountingAccount { Id = Store.NextId(data.AccountingAccounts, a => a.Id), Name = name, Subtype = "bank", IsMoney = true, OpeningBalance = opening };
        data.AccountingAccounts.Add(account);
        return account.Id;
    });

    /// <summary>
    /// Adds a counterparty of type ООО and, only when a number is given, an active supply contract
    /// for it. Returns the counterparty's Id.
    /// </summary>
    private static long Counterparty(string name, string? contract = null) => Locked(data =>
    {
        var id = Store.NextId(data.Counterparties, c => c.Id);
        data.Counterparties.Add(new Counterparty { Id = id, Name = name, Type = "ООО" });
        if (contract is not null)
            data.Contracts.Add(new Contract { Id = Store.NextId(data.Contracts, c => c.Id), CounterpartyId = id, Number = contract, Type = "Поставка", Status = "Действует" });
        return id;
    });

    /// <summary>
    /// Builds an operation from the arguments, with the date defaulting to today and the source to
    /// manual, and posts it through Store.PostOperation. A non-null result is a refusal, so the
    /// Assert.Null fails the test on any rejected post. The posted operation is returned so a test
    /// can use its Id.
    /// </summary>
    private static AccountingOperation Post(string type, decimal amount, long? account = null, long? category = null, long? counterparty = null,
        string? contract = null, DateOnly? date = null, DateOnly? due = null, string source = "manual", long? destination = null, string? description = null) => Locked(data =>
    {
        var operation = new AccountingOperation
        {
            Type = type, Amount = amount, AccountId = account, CategoryId = category, CounterpartyId = counterparty, ContractNumber = contract,
            Date = date ?? Today, DueDate = due, Source = source, DestinationAccountId = destination, Description = description
        };
        Assert.Null(Store.PostOperation(data, operation));
        return operation;
    });

    [Fact]
    public void TheOverviewShowsMoneyResultDebtsAndPayback()
    {
        var bank = Account("Расчётный счёт", 1000);
        var client = Counterparty("ООО «Ромашка»");
        Post("owner_contribution", 5000, bank);
        Post("income", 2000, bank, category: 1);
        Post("expense", 500, bank, category: 5);
        Post("receivable", 3000, category: 1, counterparty: client, due: Today.AddDays(-1));

        // The expected money adds up from these posts: 1000 opening + 5000 contributed + 2000
        // income − 500 expense = 7500. Profit is the 5000 income label minus the 500 expense,
        // 4500. The receivable due yesterday is the one overdue item.
        var shown = Open("Бухгалтерия").Show();
        Assert.Contains($"MoneyLabel: {Rub(7500)}", shown);
        Assert.Contains($"IncomeLabel: {Rub(5000)}", shown);
        Assert.Contains($"ExpenseLabel: {Rub(500)}", shown);
        Assert.Contains($"ProfitLabel: {Rub(4500)}", shown);
        Assert.Contains($"ReceivableLabel: {Rub(3000)}", shown);
        Assert.Contains($"CashBalanceChangeLabel: {Rub(6500)}", shown);
        Assert.Contains($"PeriodOwnerInvestedLabel: {Rub(5000)}", shown);
        Assert.Contains("OverdueLabel: 1", shown);
        Assert.Contains("PaybackStatusLabel: Окуплено 90,0%", shown);
        // The account row's name and balance are nested labels, so the literal newline and indent
        // must match how Show() lays out the tree.
        Assert.Contains($"Label: Расчётный счёт\n          Label: {Rub(7500)}", shown);
    }

    [Fact]
    public void ASaleWritesItsGoodsOffFromInventoryAtCost()
    {
        Account("Касса");
        Open("Регистрация продажи");
        Ui.Host.DelayHorizon = TimeSpan.FromSeconds(3);
        Ui.Pick("SkladProd", "Основной склад");
        Ui.Set("BarcodeEntry", "4601234567893");
        Ui.Tap("BarcodeEntry");
        Ui.Tap("Продать");
        Ui.Answer("Наличные");

        Ui.Open("Бухгалтерия");
        var shown = Ui.Show();
        // The expense side of this sale is only the cost of goods written off: 240 as cost and 0
        // as other expenses.
        Assert.Contains($"ProfitLabel: {Rub(750)}", shown);
        Assert.Contains($"InventoryConsumedLabel: {Rub(240)}", shown);
        Assert.Contains($"ExpenseBreakdownLabel: Себестоимость {Rub(240)} · прочие расходы {Rub(0)}", shown);
    }

    [Fact]
    public void TheOperationsListFiltersBySourceAndSearch()
    {
        var bank = Account("Расчётный счёт", 10000);
        Post("income", 1500, bank, category: 1, description: "Оплата заказа 15");
        Post("expense", 600, bank, category: 3, source: "purchase", description: "Закупка фитилей");

        Open("Бухгалтерия");
        Ui.Tap("OperationsTabButton");
        Assert.Contains("OperationsCountLabel: 2 операции", Ui.Show());
        Ui.Tap("OperationsFiltersButton");
        // The source filter "Закупки" keeps only the operation posted with source purchase.
        Ui.Pick("OperationSourcePicker", "Закупки");
        var shown = Ui.Show();
        Assert.Contains("OperationsCountLabel: 1 операция", shown);
        Assert.Contains("Label: Закупка фитилей", shown);
        // Filters are reset first so that the search is checked on its own. The search text is a
        // substring of the income's description.
        Ui.Tap("Сбросить");
        Ui.Set("OperationsSearchEntry", "заказа 15");
        shown = Ui.Show();
        Assert.Contains("OperationsCountLabel: 1 операция", shown);
        Assert.Contains("Label: Оплата заказа 15", shown);
    }

    [Fact]
    public void SettlementsHaveOneRowPerContractAndFilterTheOverdue()
    {
        var supplier = Counterparty("ООО «Воск»", "П-1");
        var client = Counterparty("ИП Петров");
        // Three settlement rows are expected: the supplier's payable on П-1, the client's debt
        // without a contract and the client's debt on К-9. The two client debts differ only by
        // contract, so they are grouped per contract and not per counterparty.
        Post("payable", 400, category: 4, counterparty: supplier, contract: "П-1");
        Post("receivable", 1000, category: 1, counterparty: client, date: Today.AddDays(-20), due: Today.AddDays(-10));
        Post("receivable", 700, category: 1, counterparty: client, contract: "К-9");

        Open("Бухгалтерия");
        Ui.Tap("SettlementsTabButton");
        var shown = Ui.Show();
        Assert.Contains("SettlementsCollection: 3 шт.", shown);
        Assert.Contains($"SettlementReceivableTotalLabel: {Rub(1700)}", shown);
        Assert.Contains($"SettlementPayableTotalLabel: {Rub(400)}", shown);
        // Only the contract-less debt has a past due date, so the overdue filter keeps that one
        // row and 1000 of the receivables.
        Ui.Check("OverdueOnlySwitch", true);
        shown = Ui.Show();
        Assert.Contains("SettlementsCollection: 1 шт.", shown);
        Assert.Contains("Label: Без договора", shown);
        Assert.Contains($"SettlementReceivableTotalLabel: {Rub(1000)}", shown);
    }

    [Fact]
    public void BuildsAndExportsAReport()
    {
        var bank = Account("Расчётный счёт");
        Post("income", 2000, bank, category: 1);
        Post("expense", 500, bank, category: 5);

        Open("Бухгалтерия");
        Ui.Tap("ReportsTabButton");
        var shown = Ui.Show();
        Assert.Contains("ReportTitleLabel: Доходы, расходы и прибыль за", shown);
        // The default report is income, expenses and profit: 2000 − 500 = 1500, and category 5 is
        // listed as Реклама.
        Assert.Contains($"ReportBalanceLabel: {Rub(1500)}", shown);
        Assert.Contains("Label: Реклама", shown);

        Ui.Pick("ReportTypePicker", "Движение денег");
        Ui.Tap("Сформировать");
        Assert.Contains($"ReportIncomeLabel: {Rub(2000)}", Ui.Show());
        Ui.Tap("Экспорт");
        Ui.Answer("PDF");
        Ui.Tap("Экспорт");
        Ui.Answer("Excel (.xlsx)");
        // Every opened file leaves an "opened file: " line in the host's Printed log, so both
        // exports are collected in order, the PDF first.
        var files = Ui.Host.Printed.Where(p => p.StartsWith("opened file: ")).Select(p => p["opened file: ".Length..]).ToList();
        Assert.Equal(new[] { ".pdf", ".xlsx" }, files.Select(f => Path.GetExtension(f)));
        Assert.StartsWith("%PDF-", File.ReadAllText(files[0]));
        // The .xlsx is a zip package, and its first worksheet must contain the account name.
        using var workbook = ZipFile.OpenRead(files[1]);
        using var sheet = new StreamReader(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        Assert.Contains("Расчётный счёт", sheet.ReadToEnd());
    }

    [Fact]
    public void SavesAnOperationFromTheForm()
    {
        Account("Расчётный счёт", 5000);
        Open("Бухгалтерия");
        Ui.Tap("NewOperationButton");
        Ui.Pick("OperationTypePicker", "Списание");
        Ui.Pick("AccountPicker", "Расчётный счёт");
        Ui.Pick("CategoryPicker", "Реклама");
        Ui.Tap("Сохранить");
        // Saving without an amount is refused, and the picks made before it still count for the
        // next save.
        Expect("Укажите сумму больше нуля.");

        // A Russian-style amount with a space group and a comma decimal must parse to 1200.50.
        // Реклама is category 5, as checked below.
        Ui.Set("AmountEntry", "1 200,50");
        Ui.Set("DescriptionEditor", "Реклама в соцсетях");
        Ui.Tap("Сохранить");
        Expect("Операция ОП-00001 проведена. Поля очищены.");
        // The success message reports that the fields are cleared, so the amount entry is expected
        // empty.
        Assert.Contains("AmountEntry: \"\"", Ui.Show());
        var saved = Locked(data => data.AccountingOperations.Single());
        Assert.Equal(("expense", 1200.50m, 5L, "Реклама в соцсетях"), (saved.Type, saved.Amount, saved.CategoryId!.Value, saved.Description));
    }

    [Fact]
    public void ADebtTakesTheCounterpartyAndDropsTheFieldsOfOtherTypes()
    {
        Account("Расчётный счёт");
        Account("Касса");
        var client = Counterparty("ООО «Ромашка»", "К-1");
        Open("Бухгалтерия");
        Ui.Tap("NewOperationButton");
        Ui.Pick("OperationTypePicker", "Перемещение");
        Ui.Pick("AccountPicker", "Расчётный счёт");
        Ui.Pick("DestinationAccountPicker", "Касса");
        // Switching from a transfer to a receivable hides the account fields. The bank and cash
        // picks made earlier must not be saved: the saved operation has null AccountId and
        // DestinationAccountId.
        Ui.Pick("OperationTypePicker", "Начисление нам");
        var shown = Ui.Show();
        Assert.DoesNotContain("AccountField", shown);
        Assert.Contains("CounterpartyField", shown);
        // Picking an entry that names a contract fills the contract number field with it.
        Ui.Pick("CounterpartyPicker", "ООО «Ромашка» · договор № К-1");
        Assert.Contains("ContractEntry: \"К-1\"", Ui.Show());
        Ui.Set("AmountEntry", "2500");
        Ui.Pick("CategoryPicker", "Продажи");
        Ui.Check("DueDateSwitch", true);
        Ui.Set("DueDatePicker", Today.AddDays(14).ToString("yyyy-MM-dd"));
        Ui.Tap("Сохранить");
        Expect("проведена");
        var saved = Locked(data => data.AccountingOperations.Single());
        Assert.Equal(((long?)null, (long?)null, client, "К-1", Today.AddDays(14)),
            (saved.AccountId, saved.DestinationAccountId, saved.CounterpartyId!.Value, saved.ContractNumber, saved.DueDate!.Value));
    }

    [Fact]
    public void ReversesAnOperation()
    {
        long bank = Account("Расчётный счёт", 1000), cash = Account("Касса");
        // The transfer of 300 from bank to cash is operation ОП-00001, so the reversal the page
        // posts is ОП-00002.
        Post("transfer", 300, bank, destination: cash);
        Open("Бухгалтерия");
        Ui.Tap("OperationsTabButton");
        Ui.Tap("OperationsCollection#0");
        var shown = Ui.Show();
        Assert.Contains("DetailStatusLabel: Проведена", shown);
        Assert.Contains($"Label: Касса: дебет {Rub(300)} · кредит {Rub(0)}", shown);

        Ui.Tap("ReverseButton");
        // The answer fills the prompt for the reversal's reason.
        Ui.Answer("Ошибочное перемещение");
        shown = Ui.Show();
        Assert.Contains("DetailStatusLabel: Отменена (ОП-00002)", shown);
        // A reversed operation no longer offers to be reversed.
        Assert.DoesNotContain("ReverseButton", shown);
    }

    [Fact]
    public void AttachesOpensAndDeletesDocuments()
    {
        var operation = Post("income", 900, Account("Расчётный счёт"), category: 1);
        var act = Path.Combine(DataFolder, "act.pdf");
        var photo = Path.Combine(DataFolder, "check.jpg");
        File.WriteAllText(act, "%PDF-1.4 акт");
        File.WriteAllText(photo, "photo");
        Open("Бухгалтерия");
        Ui.Tap("OperationsTabButton");
        Ui.Tap("OperationsCollection#0");

        // FilesToPick queues the path that the host's file picker returns next. A .jpg given as a
        // signed document is refused, then the PDF is accepted and its document type is chosen.
        Ui.Host.FilesToPick.Enqueue(photo);
        Ui.Tap("＋ Добавить");
        Ui.Answer("Подписанный документ");
        Expect("Подписанный документ загружается только в PDF.");
        Ui.Host.FilesToPick.Enqueue(act);
        Ui.Tap("＋ Добавить");
        Ui.Answer("Подписанный документ");
        Ui.Answer("Акт");
        Assert.Contains("Label: Акт: act.pdf (подписан)", Ui.Show());
        Assert.True(Locked(data => data.AccountingDocuments.Single(d => d.OperationId == operation.Id).IsSigned));

        // Opening the document writes it to a file whose path is in the last Printed line, and its
        // content must equal the uploaded file.
        Ui.Tap("DocumentsCollection#0/Акт: act.pdf (подписан)");
        var opened = Ui.Host.Printed.Last()["opened file: ".Length..];
        Assert.Equal("%PDF-1.4 акт", File.ReadAllText(opened));
        Ui.Tap("DocumentsCollection#0/Удалить");
        Ui.Answer("Удалить");
        Assert.Contains("Документы ещё не загружены", Ui.Show());
        Assert.Empty(Locked(data => data.AccountingDocuments));
    }

    [Fact]
    public void APaymentSettlesTheContractsDebts()
    {
        Account("Расчётный счёт");
        var client = Counterparty("ООО «Ромашка»", "К-1");
        // The two receivables on К-1 total 1000 + 2000 = 3000, which prefills the payment amount.
        // Paying 1500 of it leaves 1500 receivable on the overview.
        Post("receivable", 1000, category: 1, counterparty: client, contract: "К-1", date: Today.AddDays(-20), due: Today.AddDays(-10));
        Post("receivable", 2000, category: 1, counterparty: client, contract: "К-1", date: Today.AddDays(-5));
        Open("Бухгалтерия");
        Ui.Tap("SettlementsTabButton");
        Ui.Tap("SettlementsCollection#0");
        var shown = Ui.Show();
        Assert.Contains("ContractLabel: Договор № К-1", shown);
        Assert.Contains("AmountEntry: \"3000\"", shown);

        Ui.Set("AmountEntry", "1500");
        Ui.Pick("AccountPicker", "Расчётный счёт");
        Ui.Tap("Сохранить оплату");
        Expect($"погашено долгов на {Rub(1500)}.");
        Assert.Contains($"ReceivableLabel: {Rub(1500)}", Ui.Show());
    }

    [Fact]
    public void AddsAndEditsAMoneyAccountButNotASystemOne()
    {
        Open("Бухгалтерия");
        Ui.Tap("AccountingSettingsButton");
        // Row 0 is a system account and opening it only shows the refusal. The account form below
        // is then filled for a new money account.
        Ui.Tap("AccountsCollection#0");
        Expect("Системные счета используются проводками и не редактируются.");

        Ui.Set("AccountNameEntry", "Касса магазина");
        Ui.Pick("AccountSubtypePicker", "Касса / наличные");
        // "1 500,75" must parse to 1500.75. The lookup below finds the account by name, cash
        // subtype and that balance, and reopening shows the balance without the group space.
        Ui.Set("OpeningBalanceEntry", "1 500,75");
        Ui.Tap("SaveAccountButton");
        Expect("Денежный счёт сохранён.");
        var id = Locked(data => data.AccountingAccounts.Single(a => a.Name == "Касса магазина" && a.Subtype == "cash" && a.OpeningBalance == 1500.75m).Id);
        Ui.Tap("AccountsCollection#1");
        Assert.Contains("OpeningBalanceEntry: \"1500,75\"", Ui.Show());
        Ui.Set("AccountNameEntry", "Касса на Невском");
        Ui.Tap("SaveAccountButton");
        Expect("Денежный счёт сохранён.");
        Assert.Contains("Label: Касса на Невском", Ui.Show());
        Assert.Equal("Касса на Невском", Locked(data => data.AccountingAccounts.Single(a => a.Id == id).Name));
    }

    [Fact]
    public void ClosesAPeriod()
    {
        // lastMonth is the first day of the previous month. The closed period must end on that
        // month's last day, one day before the first of the current month.
        var lastMonth = new DateOnly(Today.Year, Today.Month, 1).AddMonths(-1);
        Open("Бухгалтерия");
        Ui.Tap("AccountingSettingsButton");
        Ui.Tap("Закрыть выбранный период");
        // The confirmation names the period's start date and is answered with its Закрыть button.
        Expect($"с {lastMonth:dd.MM.yyyy}", "Закрыть");
        Expect("Период закрыт.");
        Assert.Equal(lastMonth.AddMonths(1).AddDays(-1), Locked(data => data.ClosedPeriods.Single(p => p.DateFrom == lastMonth).DateTo));
    }

    [Fact]
    public void APurchaseGoesFromNeededToOrderedToStockAndAccounting()
    {
        var bank = Account("Расчётный счёт", 10000);
        // Zero stock on material 4 makes it the only position in the needed list.
        lock (Store.Gate) Work.Materials.Single(m => m.Id == 4).Stock = 0;
        Open("Закупки");
        var shown = Ui.Show();
        Assert.Contains("CountLabel: 1 позиция", shown);
        Assert.Contains("Label: Хлопковый фитиль", shown);

        Ui.Tap("PurchasesCollection#0/Заказать");
        // A fractional quantity of 2,5 is refused with the quantity message, while 1000 is
        // accepted.
        Ui.Set("OrderQuantityEntry", "2,5");
        Ui.Set("OrderCostEntry", "6000");
        Ui.Tap("SaveOrderButton");
        Expect("Введите заказанное количество больше нуля.");
        Ui.Set("OrderQuantityEntry", "1000");
        Ui.Tap("SaveOrderButton");
        Ui.Tap("OrderedButton");
        Assert.Contains($"Label: {6000.ToString("N0", Ru)} ₽", Ui.Show());

        // Receiving adds the ordered 1000 to stock, posts 6000 as a purchase expense in category 3
        // from the bank account and leaves nothing to buy.
        Ui.Tap("PurchasesCollection#0/Получено");
        Expect("На склад будет добавлено 1000 штуки", "Получено");
        Expect($"в бухгалтерии списано {Rub(6000)}");
        Assert.Contains("CountLabel: 0 позиций", Ui.Show());
        Assert.Equal(1000m, Locked(data => data.Materials.Single(m => m.Id == 4).Stock));
        var payment = Locked(data => data.AccountingOperations.Single());
        Assert.Equal(("purchase", 6000m, 3L, bank), (payment.Source, payment.Amount, payment.CategoryId!.Value, payment.AccountId!.Value));
        Assert.Equal("received", Locked(data => data.Purchases.Single().Status));
    }

    [Fact]
    public void AnOrderReturnsToNeededAndThenStopsBeingBought()
    {
        // Material 3 gets a minimum of 200 and an ordered purchase, so the list starts with that
        // order.
        lock (Store.Gate)
        {
            Work.Materials.Single(m => m.Id == 3).MinimumStock = 200;
            Work.Purchases.Add(new MaterialPurchase { Id = 1, MaterialId = 3, Status = "ordered", OrderedQuantity = 100, OrderedCost = 5500 });
        }
        Open("Закупки");
        // Cancelling the order returns it to needed and clears the ordered cost. Choosing not to
        // buy then marks the purchase not_required and turns off the material's purchasing.
        Ui.Tap("PurchasesCollection#0/Отменить заказ");
        Expect("вернётся в список «Нужно купить»", "Отменить заказ");
        Expect("снова в списке «Нужно купить»");
        Assert.Equal(("needed", (int?)null), Locked(data => (data.Purchases[0].Status, data.Purchases[0].OrderedCost)));

        Ui.Tap("PurchasesCollection#0/Не закупать");
        Expect("исчезнет из закупок", "Не закупать");
        Expect("больше не закупается");
        Assert.Equal(("not_required", false), Locked(data => (data.Purchases[0].Status, data.Materials.Single(m => m.Id == 3).PurchaseEnabled)));
        Assert.Contains("CountLabel: 0 позиций", Ui.Show());
    }

    [Fact]
    public void PurchaseSettingsSaveTheMinimumAndDisablingClosesThePurchase()
    {
        Open("Закупки");
        Ui.Tap("⚙");
        // Row 3 is material 4, and its minimum entry is addressed by the text it holds: 0 at
        // first, then -1 after the refused input.
        Ui.Set("MaterialsCollection#3/0", "-1");
        Ui.Tap("MaterialsCollection#3/Сохранить");
        Expect("Минимальный остаток должен быть числом не меньше нуля.");
        Ui.Set("MaterialsCollection#3/-1", "600,5");
        Ui.Tap("MaterialsCollection#3/Сохранить");
        Expect("Расходник добавлен в закупки.");
        Assert.Contains("Label: Есть в закупках", Ui.Show());
        Assert.Equal((600.5m, "needed"), Locked(data => (data.Materials.Single(m => m.Id == 4).MinimumStock, data.Purchases.Single().Status)));

        // Turning purchasing off while a need is open asks for confirmation, then cancels that
        // purchase.
        Ui.Check("MaterialsCollection#3/on", false);
        Ui.Tap("MaterialsCollection#3/Сохранить");
        Expect("Открытая потребность будет закрыта.", "Отключить");
        Expect("Настройки сохранены.");
        Assert.Equal((false, "cancelled"), Locked(data => (data.Materials.Single(m => m.Id == 4).PurchaseEnabled, data.Purchases.Single().Status)));
    }
}
