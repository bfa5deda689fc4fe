/*
 * UI-driven tests for orders. Each test seeds the shared Store under Store.Gate or drives the
 * editor through Ui, then checks two things: what the screen shows, and what landed in the "work"
 * data set (orders, stock, CDEK shipments, boxes, accounting operations). The constructor empties
 * every mode's orders first, so counts such as "2 шт." and the first number З-00001 depend only on
 * what the test itself adds. Helpers build the common fixtures: a supply customer, a reserved
 * two-candle order, and a new-order editor holding one product.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrireLor.Backend;
using Xunit;

namespace BrireLor.Tests;

/// <summary>Orders (list, editor, supply documents), CDEK shipments and boxes, transport companies.</summary>
public class OrdersTests : AppTest
{
    /// <summary>
    /// The "work" data set that the app under test writes to; the null-forgiving operator assumes
    /// that mode always exists.
    /// </summary>
    private static Store.Data Work => Store.For("work")!;

    // The orders here are each test's own: the seeded site orders (for the site analytics) are left out.
    public OrdersTests()
    {
        // Store is shared with the running app, so clearing each mode's orders happens under the
        // same Gate lock the other fixtures use.
        lock (Store.Gate) foreach (var mode in Store.Modes) Store.For(mode)!.Orders.Clear();
    }

    /// <summary>A counterparty with a working supply contract (the contracts area makes them).</summary>
    private static void AddSupplyCustomer()
    {
        // Both records use Id 1, so the contract's CounterpartyId ties it to this counterparty and
        // the picker shows them as "ООО «Уют» · № П-7".
        lock (Store.Gate)
        {
            Work.Counterparties.Add(new Counterparty { Id = 1, Name = "ООО «Уют»", Inn = "7801234567", Phone = "+7 812 300-00-00" });
            Work.Contracts.Add(new Contract { Id = 1, CounterpartyId = 1, Number = "П-7", Type = "Поставка", Status = "Действует" });
        }
    }

    /// <summary>A saved private order of two lavender candles (990 ₽ each), their stock reserved.</summary>
    private static Order AddOrder(int paid = 0)
    {
        // With stock 40 for product 1 at warehouse 1, this reservation of 2 leaves a free stock of
        // 38. The tests below rely on that 40 → 38 step.
        var order = new Order
        {
            Id = 1, OrderNumber = "З-00001", ClientName = "Мария Петрова", Phone = "+7 900 111-22-33", WarehouseId = 1, StockState = Store.Reserved,
            PaidAmount = paid, Lines = [new OrderLine { Id = 1, ProductId = 1, ProductName = "Свеча «Лаванда» 200 мл", Quantity = 2, UnitPrice = 990, CatalogPrice = 990 }]
        };
        // Returned after being stored, so a caller can still change the same object in the list,
        // as the club-points test does with BonusDiscount.
        lock (Store.Gate) Work.Orders.Add(order);
        return order;
    }

    /// <summary>Opens the editor for a new order and adds a product found by the text (with Enter: by its exact barcode).</summary>
    private void NewOrder(string type, string product, bool enter = false)
    {
        // Type and warehouse are picked before the product, because changing either later asks to
        // clear the lines.
        Open("Создание заказа");
        Ui.Pick("OrderTypePicker", type);
        Ui.Pick("WarehousePicker", "Основной склад");
        Ui.Set("ProductSearchEntry", product);
        // With enter the search entry itself is tapped, which adds by exact barcode; otherwise the
        // first result row's "Добавить" button is used.
        Ui.Tap(enter ? "ProductSearchEntry" : "ProductResultsLayout#0/Добавить");
    }

    /// <summary>
    /// Taps save, checks that the result dialog contains the expected text, then dismisses it so
    /// the page can be used again.
    /// </summary>
    private void Save(string expected)
    {
        Ui.Tap("SaveButton");
        // The null-conditional keeps a missing dialog from throwing; Contains then fails on the
        // null text instead.
        Assert.Contains(expected, Ui.Dialog?.ToString());
        Ui.Answer("ОК");
    }


    /// <summary>The text of a stand-in PDF (Cyrillic at its Windows-1251 codes).</summary>
    private static string PdfText(byte[] pdf) =>
        string.Concat(pdf.Select(b => b >= 192 ? (char)('А' + b - 192) : b == 184 ? 'ё' : (char)b));

    /// <summary>
    /// Bytes from 192 up map to consecutive letters from 'А' (192 → 'А', 193 → 'Б'), 184 maps to
    /// 'ё', and all other bytes pass through as chars.
    /// </summary>
    [Fact]
    public void ANewOrderIsSavedListedAndOpensAgain()
    {
        // One lavender candle is added, and its quantity is then set to 2 in the first line's
        // second field.
        NewOrder("Частный", "лаванд");
        Ui.Set("OrderItemsLayout#0/1", "2");
        Ui.Set("ClientNameEntry", "Мария Петрова");
        Ui.Set("DiscountEntry", "5");
        Ui.Set("PaidAmountEntry", "500");
        // 2 × 990 = 1980, less 5 % gives 1881; 500 paid of 1881 makes the status "Частично
        // оплачено".
        Save("Заказ З-00001 создан");

        var order = Work.Orders.Single();
        Assert.Equal((2, 990, 1881, "Частично оплачено", Store.Reserved), (order.Lines.Single().Quantity, order.Lines[0].UnitPrice, order.TotalAmount, order.PaymentStatus, order.StockState));
        // Free stock falls from 40 to 38 by the 2 reserved units.
        Assert.Equal(38, Store.FreeStock(Work, 1, 1));
        Assert.Contains(Work.Notifications, n => n.Section == "orders" && n.Title == "Новый заказ");
        Assert.Contains("PageTitleLabel: Новый заказ", Ui.Show());

        Ui.Open("Заказы");
        Assert.Contains("Label: Мария Петрова", Ui.Show());
        Ui.Tap("OrdersCollection#0/Открыть");
        var shown = Ui.Show();
        Assert.Contains("PageTitleLabel: З-00001", shown);
        Assert.Contains("Entry DiscountEntry: \"5\"", shown);
        // Reopened, the editor shows 40 available, i.e. the 38 free plus this order's own 2
        // reserved.
        Assert.Contains("доступно: 40", shown);
    }

    [Fact]
    public void ChangingTheWarehouseOrTypeAsksBeforeClearingTheLines()
    {
        NewOrder("Частный", "лаванд");
        Ui.Pick("WarehousePicker", "Магазин на Невском");
        Assert.Contains("Сменить склад?", Ui.Dialog?.ToString());
        // "Оставить" cancels the change: the warehouse reverts and the one line stays.
        Ui.Answer("Оставить");
        var shown = Ui.Show();
        Assert.Contains("WarehousePicker: Основной склад", shown);
        Assert.Contains("OrderItemsLayout: 1 шт.", shown);
        Ui.Pick("OrderTypePicker", "Поставка");
        // Answering "Сменить" to the type-change question clears the lines, so the count drops to
        // 0.
        Ui.Answer("Сменить");
        Assert.Contains("OrderItemsLayout: 0 шт.", Ui.Show());
    }

    [Fact]
    public void TheListFindsOrdersBySearchAndStatus()
    {
        AddOrder();
        // The second order has status "Выполнен" while the first keeps the default "Создан", so
        // each filter below matches exactly one.
        lock (Store.Gate) Work.Orders.Add(new Order { Id = 2, OrderNumber = "З-00002", ClientName = "Иван Орлов", WarehouseId = 2, Status = "Выполнен" });
        Open("Заказы");
        Assert.Contains("OrdersCollection: 2 шт.", Ui.Show());
        // The lowercase "орлов" still finds "Иван Орлов", so the search ignores case.
        Ui.Set("SearchEntry", "орлов");
        Ui.Tap("SearchButton");
        Assert.Contains("OrdersCollection: 1 шт.", Ui.Show());
        Ui.Tap("FiltersButton");
        // Filters are reset first, so the earlier text search does not narrow the status filter.
        Ui.Tap("ResetFiltersButton");
        Ui.Pick("StatusFilterPicker", "Создан");
        Ui.Tap("ApplyFiltersButton");
        var shown = Ui.Show();
        Assert.Contains("OrdersCollection: 1 шт.", shown);
        Assert.Contains("Label: Мария Петрова", shown);
    }

    [Fact]
    public void ShippingAnOrderWritesItsGoodsOff()
    {
        AddOrder();
        SignIn();
        Ui.Open("order-editor?id=1");
        Ui.Pick("StatusPicker", "В доставке");
        Save("Заказ З-00001 сохранён");
        // Shipping turns the reservation into a write-off: quantity 40 → 38, and free stock equals
        // quantity because nothing is reserved any more.
        Assert.Equal(("В доставке", "Списан", 38, 38), (Work.Orders[0].Status, Work.Orders[0].StockState, Work.Stock[0].Quantity, Store.FreeStock(Work, 1, 1)));
        // Once the order is shipped, the status picker offers only the three statuses that can
        // follow.
        Assert.Contains("StatusPicker: В доставке {В доставке | Выполнен | Отменён}", Ui.Show());
    }

    [Fact]
    public void CancellingNeedsAReasonAndReleasesTheReservation()
    {
        AddOrder();
        SignIn();
        Ui.Open("order-editor?id=1");
        Ui.Pick("StatusPicker", "Отменён");
        Ui.Tap("SaveButton");
        // Saving a cancellation without a reason is refused, and the stored order stays "Создан".
        Assert.Contains("Укажите причину отмены.", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Equal("Создан", Work.Orders[0].Status);

        Ui.Set("CancellationReasonEditor", "Клиент передумал");
        Save("сохранён");
        // Releasing the reservation brings free stock back from 38 to 40.
        Assert.Equal(("Отменён", "Резерв снят", 40), (Work.Orders[0].Status, Work.Orders[0].StockState, Store.FreeStock(Work, 1, 1)));
        // A cancelled order can no longer be saved, so the save button is gone.
        Assert.DoesNotContain("SaveButton", Ui.Show());
    }

    [Fact]
    public void ASupplyOrderTakesTheContractAndMakesItsDocuments()
    {
        AddSupplyCustomer();
        NewOrder("Поставка", "DF-CED");
        Ui.Pick("CounterpartyPicker", "ООО «Уют» · № П-7");
        Assert.Contains("ClientNameEntry: \"ООО «Уют»\"", Ui.Show());
        Save("Заказ З-00001 создан");
        // The order keeps the counterparty id from the picked contract, and its total of 800 is
        // the price of the DF-CED product.
        Assert.Equal((1L, 800), (Work.Orders[0].CounterpartyId!.Value, Work.Orders[0].TotalAmount));

        Ui.Tap("Открыть");
        var shown = Ui.Show();
        Assert.Contains("OrderInfoLabel: Заказ З-00001 · ООО «Уют»", shown);
        // The УПД button is shown disabled on the documents page that was just opened.
        Assert.Contains("[УПД] (disabled)", shown);
        Ui.Pick("VatModePicker", "НДС 22 %");
        Ui.Set("TaxDescriptionEntry", "ОСН");
        Ui.Tap("InvoiceButton");
        var opened = Ui.Host.Printed.Last();
        Assert.EndsWith("SupplyDocuments/1/Счёт на оплату СЧ-1.pdf", opened);
        // Printed entries read "opened file: <path>", so the prefix is cut off before the file is
        // read.
        var text = PdfText(File.ReadAllBytes(opened["opened file: ".Length..]));
        Assert.StartsWith("%PDF", text);
        Assert.Contains("Итого: 800 руб.", text);
        // VAT is taken out of the gross total: 800 × 22 / 122 = 144.26, printed with a decimal
        // comma.
        Assert.Contains("НДС 22 %: 144,26 руб.", text);
    }

    [Fact]
    public void TheMenuRowOpensABlankEditorAfterASavedSupplyOrder()
    {
        AddSupplyCustomer();
        NewOrder("Поставка", "DF-CED");
        Ui.Pick("CounterpartyPicker", "ООО «Уют» · № П-7");
        Save("Заказ З-00001 создан");
        Ui.Tap("Открыть");
        // Back returns to the saved order's editor, titled З-00001, not to a blank one.
        Ui.Back();
        Assert.Contains("PageTitleLabel: З-00001", Ui.Show());
        Ui.Open("Заказы");
        // The menu row then starts a fresh editor instead of reusing the last order's page.
        Ui.Open("Создание заказа");
        Assert.Contains("PageTitleLabel: Новый заказ", Ui.Show());
    }

    [Fact]
    public void CdekDeliveryIsQuotedPreparedAndThenLocked()
    {
        NewOrder("Частный", "4601234567893", enter: true);
        Ui.Set("ClientNameEntry", "Иван Орлов");
        Ui.Set("PhoneEntry", "+7 900 222-33-44");
        Ui.Pick("DeliveryTypePicker", "Транспортная компания");
        Ui.Pick("TransportCompanyPicker", "СДЭК");
        Ui.Set("CdekCitySearchEntry", "каз");
        Ui.Pick("CdekCityPicker", "Казань, Республика Татарстан");
        Ui.Pick("CdekPointPicker", "0");
        // The quote for the picked point appears before saving, and the same 400 becomes both the
        // carrier cost and the customer charge.
        Assert.Contains("CdekQuoteStatus: СДЭК: 400 ₽", Ui.Show());
        Save("создан");

        var shipment = Work.CdekShipments.Single();
        Assert.Equal(("KZN7", 400, 400, "created"), (shipment.PointCode, shipment.CarrierCost, shipment.CustomerCharge, shipment.State));
        // The address comes from the chosen point, and the 1390 total is 990 for the goods plus
        // the 400 delivery charge.
        Assert.Equal(("Казань, ул. Баумана, 44", 1390), (Work.Orders[0].DeliveryAddress, Work.Orders[0].TotalAmount));
        Ui.Open("order-editor?id=1");
        var shown = Ui.Show();
        Assert.Contains("Отправление уже закреплено: KZN7", shown);
        // Once a shipment exists, its point is shown as fixed and the carrier picker is disabled.
        Assert.Contains("TransportCompanyPicker: СДЭК {Без интеграции | СДЭК} (disabled)", shown);
    }


    [Fact]
    public void ShipmentsAreListedRegisteredOnFullPaymentAndGiveTheirPackingScheme()
    {
        AddOrder();
        lock (Store.Gate)
        {
            Work.CdekShipments.Add(new CdekShipment { OrderId = 1, CityCode = 44, PointCode = "MSK105", PointAddress = "Москва, ул. Тверская, 12", CarrierCost = 350 });
            // With automatic shipments enabled, full payment alone is enough to register the
            // shipment.
            Work.SiteCdekPolicy.AutoShipmentEnabled = true;
        }
        Open("Транспортные компании");
        Assert.Contains("З-00001 · Приложение · created", Ui.Show());
        Ui.Tap("Схема упаковки PDF");
        Assert.EndsWith("packing-З-00001.pdf", Ui.Host.Printed.Last());

        Ui.Open("order-editor?id=1");
        // 1980 = 2 × 990 pays the order in full, which is what moves the shipment from created to
        // registered.
        Ui.Set("PaidAmountEntry", "1980");
        Save("сохранён");
        Ui.Back();
        // The list is refreshed by hand, so it only shows the waybill number and the registered
        // state after this tap.
        Ui.Tap("Обновить отправления");
        var shown = Ui.Show();
        Assert.Contains("Накладная СДЭК: 1000000001", shown);
        Assert.Contains("З-00001 · Приложение · registered", shown);
    }

    [Fact]
    public void TheCarrierIsAccruedAndPaid()
    {
        AddOrder();
        lock (Store.Gate)
        {
            Work.CdekShipments.Add(new CdekShipment { OrderId = 1, CityCode = 44, PointCode = "MSK105", CarrierCost = 350, State = "registered" });
            Work.Counterparties.Add(new Counterparty { Id = 5, Name = "ООО «СДЭК-Глобал»", IsTransportCompany = true });
            Work.Contracts.Add(new Contract { Id = 5, CounterpartyId = 5, Number = "ТК-3", Type = "Услуги/подряд", Status = "Действует" });
            Work.AccountingAccounts.Add(new AccountingAccount { Id = 10, Name = "Расчётный счёт", Subtype = "bank", IsMoney = true });
        }
        Open("Транспортные компании");
        Ui.Pick("ShipmentPicker", "З-00001 · Приложение · registered");
        // The comma decimal "362,50" is read as 362.5, as the accounting operations assert below.
        Ui.Set("ActualCostEntry", "362,50");
        Ui.Set("DocumentNumberEntry", "А-15");
        Ui.Pick("CounterpartyPicker", "ООО «СДЭК-Глобал» · договор № ТК-3");
        Ui.Tap("ConfirmInvoiceButton");
        Ui.Answer("Подтвердить");
        Assert.Contains("Расход начислен в бухгалтерии", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        // "Расходы" is not a money account (only Id 10 is flagged IsMoney), so the payment step is
        // refused with an API 400.
        Ui.Pick("MoneyAccountPicker", "Расходы");
        Ui.Tap("ConfirmPaymentButton");
        Ui.Answer("Подтвердить");
        Expect("API 400: {\"message\":\"Выберите счёт или кассу.\"}", "ОК");
        Ui.Pick("MoneyAccountPicker", "Расчётный счёт");
        Ui.Tap("ConfirmPaymentButton");
        Ui.Answer("Подтвердить");
        Assert.Contains("Оплата проведена в бухгалтерии", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        Assert.Contains("FinanceStatus: Расход учтён и оплачен.", Ui.Show());

        // The accrual carries no money account; the payment carries account 10. The two operations
        // come in that order.
        Assert.Equal([("payable", 362.5m, (long?)null), ("payment_made", 362.5m, 10L)],
            Work.AccountingOperations.Select(o => (o.Type, o.Amount, o.AccountId)));
        Assert.All(Work.AccountingOperations, o => Assert.Equal(("cdek", 5L, "ТК-3"), (o.Source, o.CounterpartyId!.Value, o.ContractNumber)));
        var shipment = Work.CdekShipments[0];
        // Accrual and payment ids 1 and 2 are the ids of those two operations, stored back on the
        // shipment.
        Assert.Equal(("А-15", 1L, 2L), (shipment.AccountingDocumentNumber, shipment.AccountingAccrualId, shipment.AccountingPaymentId));
    }

    [Fact]
    public void BoxesAreAddedAndSwitchedOff()
    {
        SignIn();
        Ui.Open("Сайт");
        Ui.Open("Транспортные коробки");
        Ui.Set("WidthEntry", "0");
        Ui.Tap("SaveButton");
        // A width of 0 falls outside the 1–200 cm range, so nothing is saved.
        Assert.Contains("Укажите размеры от 1 до 200 см", Ui.Dialog?.ToString());
        Ui.Answer("ОК");

        Ui.Set("WidthEntry", "30");
        Ui.Set("HeightEntry", "20");
        // "15,5" is read as 15.5 cm, as the assertion on LengthCm shows.
        Ui.Set("LengthEntry", "15,5");
        Ui.Set("WeightEntry", "250");
        Ui.Tap("SaveButton");
        Assert.Contains("StatusLabel: Коробка сохранена.", Ui.Show());
        Assert.Equal((15.5m, 250, true), (Work.CdekBoxes[0].LengthCm, Work.CdekBoxes[0].WeightGrams, Work.CdekBoxes[0].Active));
        // The toggle switches the saved box off instead of removing it, and the list then marks it
        // "Отключена".
        Ui.Tap("Вкл./выкл.");
        Assert.False(Work.CdekBoxes[0].Active);
        Assert.Contains("Отключена", Ui.Show());
    }

    [Fact]
    public void ClubPointsAreTakenOffANewOrder()
    {
        NewOrder("Частный", "лаванд");
        Ui.Set("ClientNameEntry", "Анна Кузнецова");
        Ui.Set("PrivateCustomerSearchEntry", "кузн");
        Ui.Tap("PrivateCustomerResultsLayout#0/Выбрать");
        Ui.Tap("Максимум");
        // "Максимум" fills in 247 points for this one-candle order.
        Assert.Contains("OrderBonusPointsEntry: \"247\"", Ui.Show());
        Save("создан");
        // 990 − 247 = 743; the customer's balance drops by the same 247 points, to 353.
        Assert.Equal((247, 743, 353), (Work.Orders[0].BonusDiscount, Work.Orders[0].TotalAmount, Work.SiteCustomers[0].Balance));
    }

    [Fact]
    public void AReopenedOrderCountsItsClubPointsAndIsCompleted()
    {
        // Setting BonusDiscount on the returned object changes the stored order itself.
        lock (Store.Gate) AddOrder().BonusDiscount = 200;
        Open("Заказы");
        Ui.Tap("OrdersCollection#0/Открыть");
        // 1980 − 200 points = 1780, formatted with a non-breaking space as the thousands
        // separator.
        Assert.Contains("TotalAmountLabel: 1\u00A0780 ₽", Ui.Show());
        Ui.Pick("StatusPicker", "Выполнен");
        Ui.Set("PaidAmountEntry", "1780");
        Save("сохранён");
        // Paying the full 1780 gives "Оплачено".
        Assert.Equal(("Выполнен", "Оплачено"), (Work.Orders[0].Status, Work.Orders[0].PaymentStatus));
    }

    [Fact]
    public void ATransportCompanyIsStoredWithoutAContractTemplate()
    {
        Open("Создание договора");
        Ui.Pick("TypePicker", "ООО");
        Ui.Set("NameEntry", "ООО «СДЭК-Глобал»");
        // Switching on the transport-company flag makes the form store an external contract number
        // instead of drawing a contract from a template.
        Ui.Check("IsTransportCompanySwitch", true);
        Ui.Set("ExternalContractNumberEntry", "ИМ-4411");
        Ui.Tap("Сохранить");
        Assert.Contains("Транспортная компания добавлена в справочник (ID 1)", Ui.Dialog?.ToString());
        Ui.Answer("ОК");
        var carrier = Work.Counterparties.Single();
        Assert.True(carrier.IsTransportCompany);
        // The contract keeps the external number as given and is typed as a services contract.
        Assert.Equal(("ИМ-4411", "Услуги/подряд"), (Work.Contracts[0].Number, Work.Contracts[0].Type));
    }


    [Fact]
    public void AReadOnlyUserSeesTheOrderButCannotSaveIt()
    {
        AddOrder();
        lock (Store.Gate)
        {
            // Read rights on "OR" let the manager open the order but not change it.
            Store.Users.Single(u => u.Login == "manager").Rights["OR"] = TabLevel.Read;
            // The same order objects are added to the "test" data set as well, so the order is
            // found there too.
            Store.For("test")!.Orders.AddRange(Work.Orders);
        }
        Open("Заказы", "manager", ManagerPassword);
        Ui.Tap("OrdersCollection#0/Просмотреть");
        var shown = Ui.Show();
        Assert.Contains("Заказ доступен только для просмотра.", shown);
        Assert.DoesNotContain("SaveButton", shown);
    }
}
