// Part of the backend stand-in: sales (prodazi/*), shipments between warehouses with their transfer acts
// (otgruzki/*), the site customers' bonus points a retail sale redeems (site-clients/sales, bonus/quote) and
// manual returns of site and app orders (manual-returns/*). Sales and shipments change the stock rows (a sale
// also posts its money to accounting); a received return puts its restocked lines back.
using System.Text;
using System.Text.Json;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Sale> Sales { get; set; } = [];
        public List<Shipment> Shipments { get; set; } = [];
        public List<ManualReturn> ManualReturns { get; set; } = [];
    }

    private sealed record ReceiptLine(long OstatokId, int Price, int Quantity);
    private sealed record SaleHead(string? Nomber, DateOnly Date, int Summa, string? Paymenttype, long Idsklada);
    private sealed record SaleBody(string? Mode, SaleHead? Sale, List<ReceiptLine>? ReceiptItems, string? PriceMode, long? SiteCustomerId, int RedeemPoints);
    private sealed record ShipHead(string? Nomber, DateOnly Date, int Summa, long Idsklada, long Fromidsklada);
    private sealed record ShipBody(string? Mode, ShipHead? Ship, List<ReceiptLine>? ReceiptItems);
    private sealed record ListFilter(string? Mode, long Sklad, long Skladfrom, long? Skladto, DateOnly? Datefrom, DateOnly? Dateto,
        int? Summfrom, int? Summto, string? Paymenttype);
    private sealed record QuoteLine(long ProductId, int UnitPriceRub, int Quantity);
    private sealed record QuoteBody(long CustomerId, int PromoDiscountRub, int RequestedPoints, List<QuoteLine>? Lines);
    private sealed record ReturnLineBody(long Orderlineid, int Quantity, bool Restock);
    private sealed record ReturnBody(long Orderid, Guid Requestid, string? Reason, bool Refunddelivery, List<ReturnLineBody>? Lines);
    private sealed record RefundBody(string? Paymentreference, bool Confirm);

    /// <summary>A marketplace (Ozon) warehouse: goods moved there get no transfer act.</summary>
    public static bool IsOzon(Warehouse? warehouse) => warehouse is not null &&
        (warehouse.Name.Contains("ozon", StringComparison.OrdinalIgnoreCase) || warehouse.Name.Contains("озон", StringComparison.OrdinalIgnoreCase));

    private static string NameOf(Data data, long warehouseId) => data.Warehouses.Find(w => w.Id == warehouseId)?.Name ?? "";

    private static IResult? Lacks(Session session, params string[] tabs) =>
        tabs.Any(t => session.User.Level(t) >= TabLevel.Read) ? null : Fail(403, "Недостаточно прав для этого раздела.");

    /// <summary>
    /// Checks receipt lines against the stock rows of a warehouse; null when every line may be taken from it.
    /// </summary>
    private static IResult? CheckLines(Data data, List<ReceiptLine>? lines, long warehouseId)
    {
        if (lines is not { Count: > 0 }) return Fail(400, "В чеке нет товаров.");
        foreach (var group in lines.GroupBy(l => l.OstatokId))
        {
            var row = data.Stock.Find(s => s.Id == group.Key && s.WarehouseId == warehouseId);
            var product = data.Products.Find(p => p.Id == row?.ProductId);
            if (row is null || product is null) return Fail(400, "Товар не найден на выбранном складе. Обновите остатки.");
            if (group.Any(l => l.Quantity <= 0)) return Fail(400, $"Количество «{product.Name}» должно быть больше нуля.");
            if (group.Sum(l => l.Quantity) > row.Quantity) return Fail(400, $"Недостаточно «{product.Name}» на складе: остаток {row.Quantity} шт.");
        }
        return null;
    }

    private static List<SaleLine> TakeLines(Data data, List<ReceiptLine> lines) => lines.Select(l =>
    {
        var row = data.Stock.Single(s => s.Id == l.OstatokId);
        row.Quantity -= l.Quantity;
        return new SaleLine(row.ProductId, l.Price, l.Quantity);
    }).ToList();

    private static object Lines(Data data, List<SaleLine> lines) => lines.Select(l =>
    {
        var product = data.Products.Find(p => p.Id == l.ProductId);
        return new { cost = l.Cost, quantity = l.Quantity, name = product?.Name, category = data.Categories.Find(c => c.Id == product?.CategoryId)?.Name };
    });

    /// <summary>
    /// Points that may pay for goods (after the promo discount): the balance of a verified customer, up to a quarter of
    /// the goods (the rule of the order quote in Orders.cs).
    /// </summary>
    private static int MaxPoints(SiteCustomer customer, int goods) => Math.Max(0, Math.Min(customer.EmailVerified ? customer.Balance : 0, goods / 4));

    private static object Quote(SiteCustomer customer, int goods, int requested)
    {
        var maximum = MaxPoints(customer, goods);
        var redeemed = Math.Clamp(requested, 0, maximum);
        return new { available = customer.EmailVerified ? customer.Balance : 0, maximum, redeemed, earned = 0, goodsAfterDiscount = goods, cashGoods = goods - redeemed, verified = customer.EmailVerified };
    }

    private static bool InRange<T>(T value, T? from, T? to) where T : struct, IComparable<T> =>
        (from is null || value.CompareTo(from.Value) >= 0) && (to is null || value.CompareTo(to.Value) <= 0);

    public void MapSales(WebApplication app)
    {
        app.MapGet("prodazi/readingostatkiforprod", (HttpContext http, string? mode, long sklad) => Run(http, null, TabLevel.Hidden, mode, (data, session) =>
            Lacks(session, "SA", "SH") ?? Results.Json(
                from s in data.Stock
                where s.WarehouseId == sklad
                join p in data.Products on s.ProductId equals p.Id
                select new
                {
                    id = s.Id, idsklada = s.WarehouseId, idtovara = p.Id, ostatok = s.Quantity, retail = p.Retail ?? 0, marketplace = p.Marketplace ?? 0,
                    wholesale = p.Wholesale ?? 0, articul = p.Articul, name = p.Name, category = data.Categories.Find(c => c.Id == p.CategoryId)?.Name ?? "",
                    barcode = p.Barcode ?? "", ozonbarcode = p.OzonBarcode ?? ""
                }, Json)));

        app.MapPost("prodazi/addsalerequest", (HttpContext http, SaleBody body) => Run(http, "SA", TabLevel.Edit, body.Mode, (data, _) =>
        {
            var sale = body.Sale;
            if (string.IsNullOrWhiteSpace(sale?.Nomber)) return Fail(400, "Нет номера продажи.");
            if (data.Sales.Any(s => s.Nomber == sale.Nomber)) return Fail(409, $"Продажа {sale.Nomber} уже сохранена.");
            if (data.Warehouses.Find(w => w.Id == sale.Idsklada) is null) return Fail(400, "Выберите склад продажи.");
            if (CheckLines(data, body.ReceiptItems, sale.Idsklada) is { } refused) return refused;
            var customer = body.SiteCustomerId is { } id ? data.SiteCustomers.Find(c => c.Id == id) : null;
            if (body.SiteCustomerId is not null && customer is null) return Fail(400, "Покупатель сайта не найден.");
            var redeem = customer is null ? 0 : body.RedeemPoints;
            if (redeem > 0 && redeem > MaxPoints(customer!, body.ReceiptItems!.Sum(l => l.Price * l.Quantity)))
                return Fail(400, "Столько бонусов списать нельзя.");
            var added = new Sale
            {
                Nomber = sale.Nomber, Date = sale.Date, Summa = sale.Summa, PaymentType = sale.Paymenttype ?? "", WarehouseId = sale.Idsklada,
                PriceMode = body.PriceMode ?? "Retail", SiteCustomerId = customer?.Id, RedeemedPoints = redeem
            };
            if ((ClosedFor(data, added.Date) ?? PostSale(data, added)) is { } closed) return Fail(400, closed);
            if (customer is not null) customer.Balance -= redeem;
            added.Lines = TakeLines(data, body.ReceiptItems!);
            data.Sales.Add(added);
            PostCostOfGoods(data, added);
            return Results.Json(new { success = true, nomber = sale.Nomber }, Json);
        }));
        app.MapPost("prodazi/readingprod", (HttpContext http, ListFilter filter) => Run(http, "SA", TabLevel.Read, filter.Mode, (data, _) =>
            Results.Json(data.Sales
                .Where(s => s.WarehouseId == filter.Sklad && InRange(s.Date, filter.Datefrom, filter.Dateto) && InRange(s.Summa, filter.Summfrom, filter.Summto)
                    && (string.IsNullOrEmpty(filter.Paymenttype) || s.PaymentType == filter.Paymenttype))
                .OrderByDescending(s => s.Date).ThenByDescending(s => data.Sales.IndexOf(s))
                .Select(s => new { nomber = s.Nomber, date = s.Date, summa = s.Summa, paymenttype = s.PaymentType, idsklada = s.WarehouseId, skladname = NameOf(data, s.WarehouseId) }), Json)));
        app.MapGet("prodazi/readingdetail", (HttpContext http, string? mode, string nomber) => Run(http, "SA", TabLevel.Read, mode, (data, _) =>
            data.Sales.Find(s => s.Nomber == nomber) is { } sale
                ? Results.Json(new { nomber = sale.Nomber, summa = sale.Summa, items = Lines(data, sale.Lines) }, Json)
                : Fail(404, $"Продажа {nomber} не найдена.")));

        app.MapGet("site-clients/sales", (HttpContext http, string? q) => Run(http, "SA", TabLevel.Read, null, (data, _) =>
        {
            var text = (q ?? "").Trim();
            bool Has(string? field) => field?.Contains(text, StringComparison.OrdinalIgnoreCase) == true;
            return Results.Json(data.SiteCustomers.Where(c => Has(c.FullName) || Has(c.Phone) || Has(c.Email)).Take(20)
                .Select(c => new { id = c.Id, phone = c.Phone, fullName = c.FullName, email = c.Email, emailverified = c.EmailVerified, balance = c.Balance }), Json);
        }));
        app.MapPost("site-clients/bonus/quote", (HttpContext http, QuoteBody body) => Run(http, "SA", TabLevel.Read, null, (data, _) =>
            data.SiteCustomers.Find(c => c.Id == body.CustomerId) is { } customer
                ? Results.Json(Quote(customer, (body.Lines ?? []).Sum(l => l.UnitPriceRub * l.Quantity) - body.PromoDiscountRub, body.RequestedPoints), Json)
                : Fail(404, "Покупатель сайта не найден.")));

        app.MapPost("otgruzki/addshipment", (HttpContext http, ShipBody body) => Run(http, "SH", TabLevel.Edit, body.Mode, (data, _) =>
        {
            var ship = body.Ship;
            if (string.IsNullOrWhiteSpace(ship?.Nomber)) return Fail(400, "Нет номера отгрузки.");
            if (data.Shipments.Any(s => s.Nomber == ship.Nomber)) return Fail(409, $"Отгрузка {ship.Nomber} уже сохранена.");
            var target = data.Warehouses.Find(w => w.Id == ship.Idsklada);
            if (data.Warehouses.Find(w => w.Id == ship.Fromidsklada) is null || target is null) return Fail(400, "Выберите склад отправителя и склад получателя.");
            if (ship.Fromidsklada == ship.Idsklada) return Fail(400, "Склад получателя совпадает со складом отправителя.");
            if (CheckLines(data, body.ReceiptItems, ship.Fromidsklada) is { } refused) return refused;
            var lines = TakeLines(data, body.ReceiptItems!);
            foreach (var line in lines) StockOf(data, line.ProductId, target.Id).Quantity += line.Quantity;
            var shipment = new Shipment { Nomber = ship.Nomber, Date = ship.Date, Summa = ship.Summa, FromWarehouseId = ship.Fromidsklada, ToWarehouseId = target.Id, Lines = lines };
            data.Shipments.Add(shipment);
            return IsOzon(target) ? Results.NoContent() : Act(data, shipment);
        }));
        app.MapPost("otgruzki/readingotgruz", (HttpContext http, ListFilter filter) => Run(http, "SH", TabLevel.Read, filter.Mode, (data, _) =>
            Results.Json(data.Shipments
                .Where(s => s.FromWarehouseId == filter.Skladfrom && (filter.Skladto is null || s.ToWarehouseId == filter.Skladto)
                    && InRange(s.Date, filter.Datefrom, filter.Dateto) && InRange(s.Summa, filter.Summfrom, filter.Summto))
                .OrderByDescending(s => s.Date).ThenByDescending(s => data.Shipments.IndexOf(s))
                .Select(s => new
                {
                    nomber = s.Nomber, date = s.Date, summa = s.Summa, idsklada = s.ToWarehouseId, fromidsklada = s.FromWarehouseId,
                    nameskladfrom = NameOf(data, s.FromWarehouseId), nameskladto = NameOf(data, s.ToWarehouseId)
                }), Json)));
        app.MapGet("otgruzki/readingdetail", (HttpContext http, string? mode, string nomber) => Run(http, "SH", TabLevel.Read, mode, (data, _) =>
        {
            if (data.Shipments.Find(s => s.Nomber == nomber) is not { } shipment) return Fail(404, $"Отгрузка {nomber} не найдена.");
            var ozon = IsOzon(data.Warehouses.Find(w => w.Id == shipment.ToWarehouseId));
            return Results.Json(new
            {
                nomber = shipment.Nomber, summa = shipment.Summa, items = Lines(data, shipment.Lines),
                isOzonMovement = ozon, canGenerateAct = !ozon, hasSignedAct = shipment.SignedAct is not null
            }, Json);
        }));
        app.MapGet("otgruzki/generate-act", (HttpContext http, string? mode, string number) => Run(http, "SH", TabLevel.Read, mode, (data, _) =>
            data.Shipments.Find(s => s.Nomber == number) is not { } shipment ? DocumentFail(404, $"Отгрузка {number} не найдена.")
            : IsOzon(data.Warehouses.Find(w => w.Id == shipment.ToWarehouseId)) ? DocumentFail(400, "Для Ozon акт не формируется.")
            : Act(data, shipment)));
        app.MapPost("otgruzki/upload-signed-act", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var file = form.Files["file"];
            var bytes = new byte[file?.Length ?? 0];
            if (file is not null) await file.OpenReadStream().ReadExactlyAsync(bytes);
            var number = form["number"].ToString();
            return Run(http, "SH", TabLevel.Edit, form["mode"], (data, _) =>
            {
                if (data.Shipments.Find(s => s.Nomber == number) is not { } shipment) return DocumentFail(404, $"Отгрузка {number} не найдена.");
                if (!bytes.AsSpan().StartsWith("%PDF"u8)) return DocumentFail(400, "Загрузите подписанный акт в формате PDF.");
                shipment.SignedAct = bytes;
                return Results.Json(new { success = true, message = "Подписанный акт загружен." }, Json);
            });
        });
        app.MapGet("otgruzki/download-signed-act", (HttpContext http, string? mode, string number) => Run(http, "SH", TabLevel.Read, mode, (data, _) =>
            data.Shipments.Find(s => s.Nomber == number) is { SignedAct: { } signed }
                ? Results.File(signed, "application/pdf", $"Акт_{number}_подписан.pdf")
                : DocumentFail(404, "Подписанный акт не загружен.")));

        app.MapGet("manual-returns/{orderId:long}", (HttpContext http, long orderId) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            data.Orders.Find(o => o.Id == orderId) is { } order
                ? Results.Json(new
                {
                    order = new { nomber = order.OrderNumber, ordersource = order.OrderSource, paidamount = order.PaidAmount },
                    items = order.Lines.Select(l => new { id = l.Id, productname = l.ProductName, quantity = l.Quantity }),
                    returns = data.ManualReturns.Where(r => r.OrderId == order.Id).Select(r => new { id = r.Id, status = r.Status, refundamount = r.RefundAmount })
                }, Json)
                : Fail(404, $"Заказ {orderId} не найден.")));
        app.MapPost("manual-returns", (HttpContext http, ReturnBody body) => Run(http, "OR", TabLevel.Edit, null, (data, _) =>
        {
            if (data.ManualReturns.Find(r => r.RequestId == body.Requestid) is { } same)
                return Results.Json(new { id = same.Id, refundamount = same.RefundAmount }, Json);
            if (data.Orders.Find(o => o.Id == body.Orderid) is not { } order) return Fail(404, $"Заказ {body.Orderid} не найден.");
            if (order.OrderSource is not ("Сайт" or "Приложение")) return Fail(400, "Ручной возврат только для заказов сайта и приложения.");
            if (body.Lines is not { Count: > 0 }) return Fail(400, "Добавьте возвращаемые товары.");
            var active = data.ManualReturns.Where(r => r.OrderId == order.Id && !r.Cancelled).ToList();
            int Returned(long lineId) => active.SelectMany(r => r.Lines).Where(l => l.OrderLineId == lineId).Sum(l => l.Quantity);
            var refund = 0;
            foreach (var line in body.Lines)
            {
                if (order.Lines.Find(l => l.Id == line.Orderlineid) is not { } ordered) return Fail(400, $"Позиция {line.Orderlineid} не из этого заказа.");
                if (line.Quantity < 1 || line.Quantity > ordered.Quantity - Returned(ordered.Id) - body.Lines.Where(l => l != line && l.Orderlineid == ordered.Id).Sum(l => l.Quantity))
                    return Fail(400, $"«{ordered.ProductName}»: вернуть можно не больше {ordered.Quantity - Returned(ordered.Id)} шт.");
                refund += (int)Math.Round(ordered.UnitPrice * line.Quantity * (100 - order.DiscountPercent) / 100m, MidpointRounding.AwayFromZero);
            }
            var full = order.Lines.All(l => Returned(l.Id) + body.Lines.Where(b => b.Orderlineid == l.Id).Sum(b => b.Quantity) == l.Quantity);
            if (body.Refunddelivery && !full) return Fail(400, "Доставка возвращается только при полном возврате заказа.");
            if (body.Refunddelivery) refund += order.DeliveryCost;
            refund = Math.Min(refund, Math.Max(0, order.PaidAmount - active.Sum(r => r.RefundAmount)));
            var created = new ManualReturn
            {
                Id = NextId(data.ManualReturns, r => r.Id), OrderId = order.Id, RequestId = body.Requestid, Reason = body.Reason, RefundAmount = refund,
                Lines = body.Lines.Select(l => new ManualReturnLine(l.Orderlineid, l.Quantity, l.Restock)).ToList()
            };
            data.ManualReturns.Add(created);
            return Results.Json(new { id = created.Id, refundamount = refund }, Json);
        }));
        app.MapPost("manual-returns/{id:long}/{action}", (HttpContext http, long id, string action, RefundBody body) => Run(http, "OR", TabLevel.Edit, null, (data, _) =>
        {
            if (data.ManualReturns.Find(r => r.Id == id) is not { } ret) return Fail(404, $"Возврат {id} не найден.");
            if (ret.Cancelled) return Fail(400, $"Возврат {id} отменён.");
            switch (action)
            {
                case "receive" when ret.Received: return Fail(400, "Товар по этому возврату уже принят.");
                case "receive":
                    var order = data.Orders.Single(o => o.Id == ret.OrderId);
                    foreach (var line in ret.Lines.Where(l => l.Restock))
                        StockOf(data, order.Lines.Single(l => l.Id == line.OrderLineId).ProductId, order.WarehouseId).Quantity += line.Quantity;
                    ret.Received = true;
                    break;
                case "cancel" when ret.Received || ret.Refunded: return Fail(400, "Отменить можно только до приёма товара и выплаты.");
                case "cancel": ret.Cancelled = true; break;
                case "refund-confirm" when !body.Confirm: return Fail(400, "Подтвердите фактическую выплату.");
                case "refund-confirm" when ret.Refunded: return Fail(400, "Выплата по этому возврату уже подтверждена.");
                case "refund-confirm":
                    (ret.Refunded, ret.PaymentReference) = (true, body.Paymentreference);
                    data.Orders.Single(o => o.Id == ret.OrderId).RefundedAmount += ret.RefundAmount;
                    break;
                default: return Fail(404, "Неизвестная операция.");
            }
            return Results.Json(new { id = ret.Id, status = ret.Status }, Json);
        }));
    }

    private static IResult DocumentFail(int status, string message) => Results.Json(new { success = false, message }, Json, statusCode: status);

    /// <summary>The transfer act: a one-page PDF of the shipment's warehouses, lines and total.</summary>
    private static IResult Act(Data data, Shipment shipment)
    {
        var lines = new List<string>
        {
            $"Акт приёма-передачи товаров № {shipment.Nomber}", $"Дата: {shipment.Date:dd.MM.yyyy}",
            $"Со склада: {NameOf(data, shipment.FromWarehouseId)}", $"На склад: {NameOf(data, shipment.ToWarehouseId)}", ""
        };
        lines.AddRange(shipment.Lines.Select((l, i) => $"{i + 1}. {data.Products.Find(p => p.Id == l.ProductId)?.Name}: {l.Quantity} шт. × {l.Cost} руб. = {l.Quantity * l.Cost} руб."));
        lines.AddRange(["", $"Итого: {shipment.Summa} руб.", "", "Передал: ____________        Принял: ____________"]);
        return Results.File(Pdf(lines), "application/pdf", $"Акт_{shipment.Nomber}.pdf");
    }

}

/// <summary>A registered sale (продажа) under the number the client built; Lines are at the prices sold.</summary>
public sealed partial class Sale
{
    public string Nomber { get; set; } = string.Empty;
    public DateOnly Date { get; set; }
    public int Summa { get; set; }
    public string PaymentType { get; set; } = string.Empty;
    public long WarehouseId { get; set; }
    public string PriceMode { get; set; } = "Retail";
    public long? SiteCustomerId { get; set; }
    public int RedeemedPoints { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
}

/// <summary>A line of a sale or a shipment: product, price per piece (rubles) and quantity.</summary>
public sealed record SaleLine(long ProductId, int Cost, int Quantity);

/// <summary>A move of goods from one warehouse to another (отгрузка), with its signed act once uploaded.</summary>
public sealed partial class Shipment
{
    public string Nomber { get; set; } = string.Empty;
    public DateOnly Date { get; set; }
    public int Summa { get; set; }
    public long FromWarehouseId { get; set; }
    public long ToWarehouseId { get; set; }
    public List<SaleLine> Lines { get; set; } = [];
    public byte[]? SignedAct { get; set; }
}

/// <summary>
/// A manual return of an order's lines: registered (the quantities are reserved), then, in any order, the goods
/// received (restocked lines go back to the order's warehouse) and the refund paid; cancelled only before both.
/// </summary>
public sealed partial class ManualReturn
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public Guid RequestId { get; set; }
    public string? Reason { get; set; }
    public int RefundAmount { get; set; }
    public List<ManualReturnLine> Lines { get; set; } = [];
    public bool Received { get; set; }
    public bool Refunded { get; set; }
    public bool Cancelled { get; set; }
    public string? PaymentReference { get; set; }

    public string Status => Cancelled ? "Отменён" : Received && Refunded ? "Завершён" : Refunded ? "Выплачен" : Received ? "Товар получен" : "Зарегистрирован";
}

public sealed record ManualReturnLine(long OrderLineId, int Quantity, bool Restock);
