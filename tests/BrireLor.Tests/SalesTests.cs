/*
 * Drives the sale, shipment, manual-return and scanning pages through the UI driver (Ui). It then
 * checks what landed in the "work" data set of the backend Store: sales, shipments, manual
 * returns, stock rows and accounting operations. Tests seed extra rows straight into the store
 * under Store.Gate before opening a page, and read results back through Work and StockOf. The
 * asserted figures follow from the seeded catalogue: product 1 sells at 990 and ships at 1190,
 * product 2 sells at 1290 and ships at 1490, and warehouse 1 starts with 40 of product 1 and 25 of
 * product 2.
 */
using System.Diagnostics;
using BrireLor.Backend;
using BrireLor.Host;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrireLor.Tests;

/// <summary>Sales, shipments, manual returns and scanning (camera and serial scanner).</summary>
public class SalesTests : AppTest
{
    /// <summary>
    /// The two barcodes resolve to product 1 (the candle) and product 2 (the diffuser), as the
    /// lines asserted after scanning them show.
    /// </summary>
    private const string Candle = "4601234567893", Diffuser = "4601234567909";
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public SalesTests()
    {
        // The list filters are the app's static state: each test starts from the defaults.
        (SalesFilter.Current.sklad, SalesFilter.Current.paymenttype, SalesFilter.Current.summfrom, SalesFilter.Current.summto) = (1, null, null, null);
        (ShipmentFilter.Current.skladfrom, ShipmentFilter.Current.skladto) = (1, null);
    }

    /// <summary>
    /// The data set the app writes to; the null-forgiving operator assumes the "work" set exists in
    /// every test.
    /// </summary>
    private static Store.Data Work => Store.For("work")!;

    /// <summary>
    /// A missing stock row counts as 0, which is how warehouse 2 reads before it has ever received
    /// product 2.
    /// </summary>
    private static int StockOf(long product, long warehouse) => Work.Stock.Find(s => s.ProductId == product && s.WarehouseId == warehouse)?.Quantity ?? 0;

    /// <summary>
    /// Inserts a finished one-line sale of product 1 at the given sum, so the list tests need no UI
    /// sale; the lock matches every direct store write in these tests.
    /// </summary>
    private static void AddSale(string nomber, long warehouse, int summa, string payment)
    {
        lock (Store.Gate)
            Work.Sales.Add(new Sale { Nomber = nomber, Date = Today, Summa = summa, PaymentType = payment, WarehouseId = warehouse, Lines = [new SaleLine(1, summa, 1)] });
    }

    private static void AddOrder(string source = "Сайт")
    {
        // Worked figures: the lines total 2 × 990 + 1290 = 3270, less 10 percent gives 2943, plus
        // 350 delivery gives the 3293 paid; the return tests derive their refunds from these.
        var order = new Order
        {
            Id = 7, OrderNumber = "С-0007", OrderSource = source, WarehouseId = 1, PaidAmount = 3293, DiscountPercent = 10, DeliveryCost = 350,
            Lines = [new OrderLine { Id = 71, ProductId = 1, ProductName = "Свеча «Лаванда» 200 мл", Quantity = 2, UnitPrice = 990 },
                new OrderLine { Id = 72, ProductId = 2, ProductName = "Диффузор «Кедр» 100 мл", Quantity = 1, UnitPrice = 1290 }]
        };
        lock (Store.Gate) Work.Orders.Add(order);
    }

    // ---- register a sale ----

    [Fact]
    public void SellsTheReceiptAndLowersTheStock()
    {
        // Two money accounts are seeded so that a cash sale's income operation has the cash
        // account, id 11, to land on.
        lock (Store.Gate)
            Work.AccountingAccounts.AddRange([new AccountingAccount { Id = 10, Name = "Банк", Subtype = "bank", IsMoney = true },
                new AccountingAccount { Id = 11, Name = "Касса", Subtype = "cash", IsMoney = true }]);
        Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        // Setting the entry and then tapping it submits the barcode, which adds one candle line.
        Ui.Set("BarcodeEntry", Candle);
        Ui.Tap("BarcodeEntry");
        // A partial name with the Добавить button adds the diffuser through name search.
        Ui.Set("BarcodeEntry", "Диф");
        Ui.Tap("Добавить");
        // Opens the quantity prompt of the second receipt line (index 1); the answer sets the
        // diffuser to 3.
        Ui.Tap("ReceiptList#1/[1 шт]");
        Ui.Answer("3");
        // 990 + 3 × 1290 = 4860, with the app's non-breaking space between thousands.
        Assert.Contains("TotalLabel: Итого: 4\u00A0860 ₽", Ui.Show());
        Ui.Tap("Продать");
        Ui.Answer("Наличные");

        Assert.Contains("ReceiptList: 0 шт.", Ui.Show());
        var sale = Assert.Single(Work.Sales);
        Assert.Equal((1L, 4860, "Наличные"), (sale.WarehouseId, sale.Summa, sale.PaymentType));
        // The prefix checked is the selling warehouse's id, 1, followed by a dash.
        Assert.StartsWith("1-", sale.Nomber);
        Assert.Equal([new SaleLine(1, 990, 1), new SaleLine(2, 1290, 3)], sale.Lines);
        // 40 − 1 = 39 candles and 25 − 3 = 22 diffusers remain.
        Assert.Equal((39, 22), (StockOf(1, 1), StockOf(2, 1)));
        // The cash payment posts the income to account 11, the cash account.
        var income = Work.AccountingOperations.Single(o => o.Type == "sale");
        Assert.Equal(("sale", 4860m, 11L, $"Продажа № {sale.Nomber}"), (income.Source, income.Amount, income.AccountId!.Value, income.Description));
    }

    [Fact]
    public void RedeemsTheBonusPointsOfASiteCustomer()
    {
        Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        Ui.Set("BarcodeEntry", Candle);
        Ui.Tap("BarcodeEntry");
        // Opens the sale settings, where a site customer can be looked up.
        Ui.Tap("SaleSettingsToggle");
        Ui.Set("PrivateCustomerSearchEntry", "200-30");
        Ui.Tap("Выбрать");
        // "макс" fills in the most points allowed: 247, a quarter of the 990 receipt rounded down,
        // which leaves 990 − 247 = 743 to pay.
        Ui.Tap("макс");
        var shown = Ui.Show();
        Assert.Contains("SaleBonusPointsEntry: \"247\"", shown);
        Assert.Contains("TotalLabel: Итого: 743 ₽", shown);
        Ui.Tap("Продать");
        Ui.Answer("Безнал");

        var sale = Assert.Single(Work.Sales);
        Assert.Equal((1L, 247), (sale.SiteCustomerId, sale.RedeemedPoints));
        // The redeemed points come off the customer's starting balance of 600.
        Assert.Equal(600 - 247, Work.SiteCustomers.Single(c => c.Id == 1).Balance);
    }

    [Theory]
    [InlineData("41", "", "Сохранение не прошло")]                 // more than the 40 in stock: the server refuses
    [InlineData("1", "500", "Доступно списать 247, запрошено 500.")] // more points than a quarter of the goods
    public void ARefusedSaleStoresNothing(string quantity, string points, string shown)
    {
        Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        Ui.Set("BarcodeEntry", Candle);
        Ui.Tap("BarcodeEntry");
        // Opens the quantity prompt of the only line, the candle.
        Ui.Tap("ReceiptList#0/[1 шт]");
        Ui.Answer(quantity);
        if (points != "")
        {
            Ui.Tap("SaleSettingsToggle");
            // Searching by name picks the same customer, id 1, with 600 points.
            Ui.Set("PrivateCustomerSearchEntry", "Анна");
            Ui.Tap("Выбрать");
            Ui.Set("SaleBonusPointsEntry", points);
        }
        Ui.Tap("Продать");
        Ui.Answer("Наличные");

        // A refusal may come as a dialog or only in the status line, so either one is checked.
        Assert.Contains(shown, Ui.Dialog?.ToString() ?? Status());
        Assert.Empty(Work.Sales);
        // Stock and balance must stay at their starting 40 and 600.
        Assert.Equal(40, StockOf(1, 1));
        Assert.Equal(600, Work.SiteCustomers.Single(c => c.Id == 1).Balance);
    }

    [Fact]
    public void AnEmptyReceiptOrACancelledPaymentSellsNothing()
    {
        Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        // With an empty receipt, Продать does nothing, not even the payment prompt.
        Ui.Tap("Продать");
        Assert.Null(Ui.Dialog);
        // The article code finds the candle as well.
        Ui.Set("BarcodeEntry", "CS-LAV-200");
        Ui.Tap("BarcodeEntry");
        Ui.Tap("Продать");
        // Cancelling the payment choice leaves the one-line receipt in place.
        Ui.Answer("Отмена");
        Assert.Empty(Work.Sales);
        Assert.Contains("ReceiptList: 1 шт.", Ui.Show());
    }

    [Fact]
    public void GoodsWithoutABarcodeGetALineEachInASaleAndAShipment()
    {
        // With every barcode cleared, the goods are found by article code alone, and each one must
        // still get its own line in both documents.
        lock (Store.Gate) Work.Products.ForEach(p => p.Barcode = null);
        Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        foreach (var articul in new[] { "CS-LAV-200", "DF-CED-100" })
        {
            Ui.Set("BarcodeEntry", articul);
            Ui.Tap("BarcodeEntry");
        }
        Ui.Tap("Продать");
        Ui.Answer("Наличные");
        // The shipment page prices the same goods at 1190 and 1490 instead of the sale's 990 and
        // 1290.
        Ui.Open("Добавить отгрузку");
        Ui.Pick("SkladFrom", "Основной склад");
        Ui.Pick("SkladTo", "Магазин на Невском");
        foreach (var articul in new[] { "CS-LAV-200", "DF-CED-100" })
        {
            Ui.Set("BarcodeEntry", articul);
            Ui.Tap("BarcodeEntry");
        }
        Ui.Tap("Отгрузить");

        Assert.Equal([new SaleLine(1, 990, 1), new SaleLine(2, 1290, 1)], Work.Sales.Single().Lines);
        Assert.Equal([new SaleLine(1, 1190, 1), new SaleLine(2, 1490, 1)], Work.Shipments.Single().Lines);
    }

    // ---- sales list and detail ----

    [Fact]
    public void ListsTheSalesByTheFilterAndShowsASale()
    {
        // Three sales across two warehouses and both payment types; the default filter (warehouse
        // 1) lists only 1-a.
        AddSale("1-a", 1, 990, "Наличные");
        AddSale("2-b", 2, 1290, "Безнал");
        AddSale("2-c", 2, 2580, "Наличные");
        Open("Продажи");
        var shown = Ui.Show();
        Assert.Contains("SalesTable: 1 шт.", shown);
        Assert.Contains("Label: 1-a", shown);

        // The button labelled "[]" opens the filter form.
        Ui.Tap("[]");
        Ui.Pick("SkladPicker", "Магазин на Невском");
        // Warehouse 2 with Безнал leaves only 2-b, since 2-c was paid in cash.
        Ui.Pick("PaymentPicker", "Безнал");
        Ui.Tap("Применить");
        shown = Ui.Show();
        Assert.Contains("SalesTable: 1 шт.", shown);
        Assert.Contains("Label: Склад: Магазин на Невском", shown);
        Assert.Contains("Label: Сумма: 1290 руб", shown);

        // Opens the receipt detail of the one listed sale.
        Ui.Tap("Чек");
        shown = Ui.Show();
        Assert.Contains("NomberLable: 2-b", shown);
        Assert.Contains("Label: Свеча «Лаванда» 200 мл", shown);
        Assert.Contains("ItogLable: 1290 руб", shown);
    }

    // ---- register a shipment ----

    [Fact]
    public void ShipsGoodsToAnotherWarehouseAndOpensTheAct()
    {
        Open("Добавить отгрузку");
        Ui.Pick("SkladFrom", "Основной склад");
        Ui.Pick("SkladTo", "Магазин на Невском");
        Ui.Set("BarcodeEntry", Diffuser);
        Ui.Tap("BarcodeEntry");
        // Opens the quantity prompt of the diffuser line; the answer ships 5.
        Ui.Tap("ReceiptList#0/[1 шт]");
        Ui.Answer("5");
        Ui.Tap("Отгрузить");

        var shipment = Assert.Single(Work.Shipments);
        // 5 × 1490 = 7450.
        Assert.Equal((1L, 2L, 7450), (shipment.FromWarehouseId, shipment.ToWarehouseId, shipment.Summa));
        // 25 − 5 = 20 remain in warehouse 1, and warehouse 2 goes from no row to 5.
        Assert.Equal((20, 5), (StockOf(2, 1), StockOf(2, 2)));
        // The host records each opened file as "opened file: <path>", and exactly one such entry
        // must exist: the act.
        var opened = Assert.Single(Ui.Host.Printed, p => p.StartsWith("opened file: "))["opened file: ".Length..];
        Assert.Equal($"Акт_{shipment.Nomber}.pdf", Path.GetFileName(opened));
        // The act must be a real PDF, checked by its header.
        Assert.StartsWith("%PDF", File.ReadAllText(opened));
        var shown = Ui.Show();
        Assert.Contains("ReceiptList: 0 шт.", shown);
        // After shipping, the page clears the receipt and the source warehouse.
        Assert.Contains("SkladFrom: — ", shown);
    }

    [Theory]
    [InlineData("Основной склад", "Не сохранено.")]
    [InlineData("Ozon FBO", "Перемещение сохранено. Для Ozon акт не формируется.")]
    public void AShipmentToTheSameWarehouseIsRefusedAndOneToOzonGetsNoAct(string target, string status)
    {
        // A third warehouse for the Ozon case.
        lock (Store.Gate) Work.Warehouses.Add(new Warehouse { Id = 3, Name = "Ozon FBO" });
        Open("Добавить отгрузку");
        Ui.Pick("SkladFrom", "Основной склад");
        Ui.Pick("SkladTo", target);
        Ui.Set("BarcodeEntry", Diffuser);
        Ui.Tap("BarcodeEntry");
        Ui.Tap("Отгрузить");

        Assert.StartsWith(status, Status());
        // Same source and target: nothing is saved and the stock stays at 25. Ozon: the shipment
        // is saved and 24 remain, but no act file is opened.
        Assert.Equal(target == "Ozon FBO" ? 1 : 0, Work.Shipments.Count);
        Assert.Equal(target == "Ozon FBO" ? 24 : 25, StockOf(2, 1));
        Assert.DoesNotContain(Ui.Host.Printed, p => p.StartsWith("opened file"));
    }

    [Fact]
    public void ClearingTheShipmentKeepsTheChosenWarehouses()
    {
        Open("Добавить отгрузку");
        Ui.Pick("SkladFrom", "Основной склад");
        Ui.Pick("SkladTo", "Магазин на Невском");
        Ui.Set("BarcodeEntry", Candle);
        Ui.Tap("BarcodeEntry");
        // The clear control, once confirmed with Да, removes the candle line but keeps both chosen
        // warehouses.
        Ui.Tap("[]@2");
        Ui.Answer("Да");
        Ui.Set("BarcodeEntry", Diffuser);
        Ui.Tap("BarcodeEntry");
        Ui.Tap("Отгрузить");

        var shipment = Assert.Single(Work.Shipments);
        Assert.Equal((1L, 2L), (shipment.FromWarehouseId, shipment.ToWarehouseId));
        // Only the diffuser remains, at its shipment price.
        Assert.Equal([new SaleLine(2, 1490, 1)], shipment.Lines);
    }

    [Fact]
    public void TheSaleAndShipmentPagesComeBackAsTheyWereLeft()
    {
        // Warehouses are chosen here, then the sale page is visited; each page must keep its own
        // state when it is reopened.
        Open("Добавить отгрузку");
        Ui.Pick("SkladFrom", "Основной склад");
        Ui.Pick("SkladTo", "Магазин на Невском");
        Ui.Open("Регистрация продажи");
        Ui.Pick("SkladProd", "Основной склад");
        Ui.Set("BarcodeEntry", Candle);
        Ui.Tap("BarcodeEntry");
        Ui.Open("Добавить отгрузку");
        Ui.Set("BarcodeEntry", Diffuser);
        Ui.Tap("BarcodeEntry");
        // The shipment goes out with the warehouses chosen before leaving the page.
        Ui.Tap("Отгрузить");
        Ui.Open("Регистрация продажи");
        Ui.Set("BarcodeEntry", Diffuser);
        Ui.Tap("BarcodeEntry");
        Ui.Tap("Продать");
        Ui.Answer("Наличные");

        Assert.Equal((1L, 2L), (Work.Shipments.Single().FromWarehouseId, Work.Shipments[0].ToWarehouseId));
        // The candle scanned before switching pages is still on the receipt.
        Assert.Equal([new SaleLine(1, 990, 1), new SaleLine(2, 1290, 1)], Work.Sales.Single().Lines);
        // 40 − 1 = 39 candles; 25 − 1 shipped − 1 sold = 23 diffusers.
        Assert.Equal((39, 23), (StockOf(1, 1), StockOf(2, 1)));
    }

    // ---- shipments list and acts ----

    [Fact]
    public void ListsTheShipmentsAndGeneratesUploadsAndDownloadsTheAct()
    {
        lock (Store.Gate)
        {
            // One shipment in each direction; the default filter (source warehouse 1) lists only
            // 1-2-a.
            Work.Shipments.Add(new Shipment { Nomber = "1-2-a", Date = Today, Summa = 2980, FromWarehouseId = 1, ToWarehouseId = 2, Lines = [new SaleLine(2, 1490, 2)] });
            Work.Shipments.Add(new Shipment { Nomber = "2-1-b", Date = Today, Summa = 990, FromWarehouseId = 2, ToWarehouseId = 1, Lines = [new SaleLine(1, 990, 1)] });
        }
        Open("Отгрузки");
        var shown = Ui.Show();
        Assert.Contains("OtgruzkiTable: 1 шт.", shown);
        Assert.Contains("Label: Основной склад → Магазин на Невском", shown);
        Ui.Tap("Детали");
        shown = Ui.Show();
        Assert.Contains("Label: 2 шт", shown);
        Assert.Contains("ItogLabel: 2980 руб", shown);
        // No download button is shown until a signed act is uploaded.
        Assert.DoesNotContain("DownloadActButton", shown);

        Ui.Tap("GenerateActButton");
        // Generating the act opens a file named after the shipment number.
        Assert.EndsWith("Акт_1-2-a.pdf", Ui.Host.Printed.Last());
        var signed = Path.Combine(DataFolder, "signed.pdf");
        File.WriteAllText(signed, "%PDF-1.4 signed");
        // FilesToPick feeds the host's file picker with the signed file.
        Ui.Host.FilesToPick.Enqueue(signed);
        Ui.Tap("UploadActButton");
        Assert.Contains("Подписанный акт загружен.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Ui.Tap("DownloadActButton");
        // Downloading opens the stored copy, whose contents match the upload.
        Assert.Equal("%PDF-1.4 signed", File.ReadAllText(Ui.Host.Printed.Last()["opened file: ".Length..]));

        Ui.Tap("BackButton");
        Ui.Tap("FilterButton");
        // Filtering by source warehouse 2 brings up the other shipment.
        Ui.Pick("SkladFromPicker", "Магазин на Невском");
        Ui.Tap("Применить");
        Assert.Contains("Label: 2-1-b", Ui.Show());
    }

    [Fact]
    public void AnActUploadThatIsNoPdfIsRefused()
    {
        lock (Store.Gate) Work.Shipments.Add(new Shipment { Nomber = "1-2-a", Date = Today, Summa = 990, FromWarehouseId = 1, ToWarehouseId = 2 });
        Open("Отгрузки");
        Ui.Tap("Детали");
        // The name ends in .pdf, but the contents have no PDF header, so the refusal rests on
        // content and not on the extension.
        var text = Path.Combine(DataFolder, "act.pdf");
        File.WriteAllText(text, "not a pdf");
        Ui.Host.FilesToPick.Enqueue(text);
        Ui.Tap("UploadActButton");
        Expect("Ошибка — Загрузите подписанный акт в формате PDF.");
        // Nothing is stored, so there is still nothing to download.
        Assert.DoesNotContain("DownloadActButton", Ui.Show());
    }

    // ---- manual returns ----

    private HostDriver OpenReturns()
    {
        // Manual returns are reached through the ReturnsButton on the administration page.
        Open("Администрирование");
        Ui.Tap("ReturnsButton");
        return Ui;
    }

    /// <summary>
    /// Enters an order id and loads it; a failed load is reported in the notice label.
    /// </summary>
    private void LoadOrder(string id)
    {
        Ui.Set("OrderIdEntry", id);
        Ui.Tap("Загрузить заказ");
    }

    /// <summary>
    /// Picks an order line by its index, sets the quantity and whether the goods go back into
    /// stock, then adds the line to the return draft.
    /// </summary>
    private void AddLine(int line, string quantity, bool restock = false)
    {
        Ui.Pick("LinePicker", line.ToString());
        Ui.Set("QuantityEntry", quantity);
        Ui.Check("RestockSwitch", restock);
        Ui.Tap("Добавить позицию");
    }

    [Fact]
    public void RegistersReceivesAndRefundsAReturn()
    {
        AddOrder();
        OpenReturns();
        LoadOrder("7");
        Assert.Contains("OrderSummary: №С-0007 · Сайт · оплачено 3\u00A0293 ₽", Ui.Show());
        // Returns one candle and puts it back into stock.
        AddLine(0, "1", restock: true);
        Ui.Set("ReasonEditor", "Скол на стакане");
        Ui.Tap("Зарегистрировать возврат");
        // 990 less the order's 10 percent discount is 891; the delivery is not refunded on a
        // partial return.
        Assert.Contains("К выплате: 891 ₽", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        // Registration fills in the new return's id, 1.
        Assert.Contains("ReturnIdEntry: \"1\"", Ui.Show());

        Ui.Tap("Подтвердить приём товара");
        // The restock puts the candle back: 40 + 1 = 41.
        Assert.Equal(41, StockOf(1, 1));
        Ui.Set("RefundReferenceEntry", "П-123");
        // The payout needs a reference and the confirming switch before it can be confirmed.
        Ui.Check("MoneyConfirmedSwitch", true);
        Ui.Tap("Подтвердить выплату");
        Ui.Answer("Да");
        var shown = Ui.Show();
        Assert.Contains("#1 · Завершён · 891 ₽", shown);
        Assert.Contains("NoticeLabel: ✓ Выполнено", shown);
        var done = Assert.Single(Work.ManualReturns);
        Assert.Equal(("Скол на стакане", "П-123", 891), (done.Reason, done.PaymentReference, done.RefundAmount));
    }

    [Theory]
    [InlineData("Ozon", "", "", "Заказы Ozon недоступны для ручных возвратов.")]
    [InlineData("Сайт", "0", "3", "Выберите позицию и допустимое количество")]
    [InlineData("Сайт", "", "", "Добавьте возвращаемые товары.")]
    public void AReturnNeedsASiteOrderAndLinesWithinTheOrder(string source, string line, string quantity, string notice)
    {
        AddOrder(source);
        OpenReturns();
        LoadOrder("7");
        if (line != "") AddLine(int.Parse(line), quantity);
        else if (source != "Ozon") Ui.Tap("Зарегистрировать возврат");
        var shown = Ui.Show();
        Assert.True(shown.Contains("NoticeLabel: " + notice), shown);
        Assert.Empty(Work.ManualReturns);
    }

    [Fact]
    public void AFullReturnRefundsTheDeliveryAndACancelledOneFreesItsLines()
    {
        AddOrder();
        OpenReturns();
        LoadOrder("7");
        // Both candles without the diffuser make a partial return, so the delivery switch is
        // rejected.
        AddLine(0, "2");
        Ui.Check("RefundDeliverySwitch", true);
        Ui.Tap("Зарегистрировать возврат");
        Assert.Contains("Доставка возвращается только при полном возврате", Ui.Show());

        // With the diffuser added, the return covers the whole order, so the full 3293, delivery
        // included, is due.
        AddLine(1, "1");
        Ui.Tap("Зарегистрировать возврат");
        Assert.Contains("К выплате: 3\u00A0293 ₽", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        // Cancelling the draft frees its lines, so the diffuser can be returned again.
        Ui.Tap("Отменить ошибочный черновик");
        Ui.Answer("Отменить");
        Ui.Check("RefundDeliverySwitch", false);
        AddLine(1, "1");
        Ui.Tap("Зарегистрировать возврат");
        Ui.Answer("ОК");
        var shown = Ui.Show();
        Assert.Contains("#1 · Отменён · 3\u00A0293 ₽", shown);
        // Without the delivery: 1290 less 10 percent = 1161.
        Assert.Contains("#2 · Зарегистрирован · 1\u00A0161 ₽", shown);
        // No restock was chosen, so the diffuser stock stays at 25.
        Assert.Equal(25, StockOf(2, 1));
    }

    [Fact]
    public void AFailedLoadKeepsTheOrderTheLinesBelongTo()
    {
        AddOrder();
        OpenReturns();
        LoadOrder("7");
        AddLine(1, "1");
        // Order 99 does not exist, and the load fails with a 404.
        LoadOrder("99");
        Assert.Contains("NoticeLabel: Response status code does not indicate success: 404", Ui.Show());
        Ui.Tap("Зарегистрировать возврат");
        Ui.Answer("ОК");
        // The draft's lines still belong to order 7, and the return is registered against that
        // order.
        Assert.Equal(7, Assert.Single(Work.ManualReturns).OrderId);
        Assert.Contains("NoticeLabel: ✓ Выполнено", Ui.Show());
    }

    // ---- scanning ----

    [Fact]
    public void TheCameraAddsItsCodeToTheReceipt()
    {
        // A tablet, where the page shows the camera button.
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_DEVICE", "tablet");
        try
        {
            Open("Регистрация продажи");
            Ui.Pick("SkladProd", "Основной склад");
            Ui.Tap("CameraButton");
            // The camera button opens the scanner page, and Ui.Scan feeds it a code.
            Assert.Equal("BarcodeScannerPage", Ui.CurrentPage?.GetType().Name);
            Ui.Scan(Candle);

            var shown = Ui.Show();
            // Scanning returns to the sale page with the chosen warehouse intact and the candle
            // added.
            Assert.Contains("== AddSale", shown);
            Assert.Contains("SkladProd: Основной склад", shown);
            Assert.Contains("Label: Свеча «Лаванда» 200 мл", shown);
        }
        finally
        {
            // Cleared so that later tests run without the tablet setting.
            Environment.SetEnvironmentVariable("BRIRELOR_HOST_DEVICE", null);
        }
    }

    [Fact]
    public void TheSerialScannerChosenInTheAdministrationAddsWholeCodes()
    {
        var folder = Directory.CreateTempSubdirectory("brirelor-com-").FullName;
        var (port, feed) = (Path.Combine(folder, "scanner"), Path.Combine(folder, "feed"));
        // socat joins two pseudo-terminals linked at the two paths: the app reads one as the
        // scanner's port, and the test writes codes into the other.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={feed}");
        // The scanner is plugged in: the host lists its port and the driver scans into the feed.
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER_PORT", port);
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER", feed);
        try
        {
            // socat creates the links on its own schedule, so the test waits for both.
            WaitFor(() => File.Exists(port) && File.Exists(feed));
            Open("Администрирование");
            Ui.Tap("PortButton");
            // Picking the port and saving starts the serial scanner service on it.
            Ui.Pick("PortPicker", port);
            Ui.Tap("Сохранить и запустить");
            Ui.Answer("OK");
            Ui.Open("Регистрация продажи");
            Ui.Pick("SkladProd", "Основной склад");
            // The first candle comes through Ui.Scan.
            Ui.Scan(Candle);
            Assert.Contains("Label: Свеча «Лаванда» 200 мл", Ui.Show());

            // A code that reaches the port in two pieces is still one code.
            using (var device = new FileStream(feed, FileMode.Open, FileAccess.Write))
            {
                device.Write("46012"u8);
                device.Flush();
                // The pause splits the code across two reads; only the CR LF ends it.
                Thread.Sleep(150);
                device.Write("34567893\r\n"u8);
            }
            // The split code adds a second candle: 2 × 990 = 1980.
            WaitFor(() => Ui.Show().Contains("TotalLabel: Итого: 1\u00A0980 ₽"));
        }
        finally
        {
            // Stops the service so it releases the port before socat is killed.
            Ui?.Host.MauiApp.Services.GetService<SerialScannerService>()?.Stop();
            Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER_PORT", null);
            Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER", null);
            socat.Kill();
        }
    }
}
