// Part of the backend stand-in: orders (заказы) with their lines, which the orders area edits and the sales
// (manual returns), site (B2B drafts) and notification parts read. The orders area maps its endpoints here:
// orders with stock reservation, supply documents, Club customers and their bonus quotes, transport companies,
// and CDEK. CDEK is an outside carrier; its part here is a small working replacement that answers from the
// cities and pickup points of seed.json ("cdekCities") and the boxes staff keep, computing quotes from the goods.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Order> Orders { get; set; } = [];
        /// <summary>Club customers of the website (bonus balances); the site creates them, so they come from the seed.</summary>
        public List<SiteCustomer> SiteCustomers { get; set; } = [];
        /// <summary>The carrier's directory of cities and pickup points.</summary>
        public List<CdekCity> CdekCities { get; set; } = [];
        public List<CdekBox> CdekBoxes { get; set; } = [];
        public List<CdekShipment> CdekShipments { get; set; } = [];
    }

    public const string Reserved = "Зарезервирован";
    private static readonly string[] OrderStatuses = ["Создан", "В сборке", "В доставке", "Выполнен"];
    /// <summary>The carrier's tariff: the city's base price plus this per started kilogram.</summary>
    private const int CdekRubPerKg = 60;

    /// <summary>Stock of a product in a warehouse less what orders hold reserved there (except one order).</summary>
    public static int FreeStock(Data data, long productId, long warehouseId, Order? except = null) =>
        (data.Stock.Find(s => s.ProductId == productId && s.WarehouseId == warehouseId)?.Quantity ?? 0)
        - data.Orders.Where(o => o != except && o.WarehouseId == warehouseId && o.StockState == Reserved)
            .SelectMany(o => o.Lines).Where(l => l.ProductId == productId).Sum(l => l.Quantity);

    /// <summary>The counterparty's contract for an order type (a working one first).</summary>
    private static Contract? OrderContract(Data data, long? counterpartyId, string orderType) =>
        data.Contracts.Where(c => c.CounterpartyId == counterpartyId && c.Type == orderType)
            .OrderByDescending(c => c.Status == "Действует").ThenByDescending(c => c.Id).FirstOrDefault();

    private sealed record OrderLineBody(long ProductId, int Quantity, string? UnitName, int UnitPrice, string? Specification);
    private sealed record OrderSaveBody(long? Id, string? Mode, string? OrderType, long? SiteCustomerId, int RedeemPoints,
        long WarehouseId, long? CounterpartyId, string? ClientName, string? Phone, string? Email, string? DeliveryType,
        string? DeliveryAddress, string? PaymentType, string? Status, DateOnly? PlannedDeliveryDate, short DiscountPercent,
        int DeliveryCost, int PaidAmount, string? Comment, string? CancellationReason, List<OrderLineBody>? Items);
    private sealed record BonusLineBody(long ProductId, int UnitPriceRub, int Quantity);
    private sealed record BonusQuoteBody(long CustomerId, int PromoDiscountRub, int RequestedPoints, List<BonusLineBody>? Lines);
    private sealed record CdekItemBody(long ProductId, int Quantity, int UnitPrice);
    private sealed record CdekPreviewBody(List<CdekItemBody>? Items, int CityCode, string? PointCode);
    private sealed record CdekPrepareBody(long OrderId, int CityCode, string? PointCode);
    private sealed record CdekBoxBody(decimal WidthCm, decimal HeightCm, decimal LengthCm, int WeightGrams, bool Active);
    private sealed record CdekInvoiceBody(string? DocumentNumber, decimal Amount, DateOnly DocumentDate, long CounterpartyId);
    private sealed record CdekPaymentBody(DateOnly PaymentDate, long AccountId);
    private sealed record SupplyDocumentBody(string? DocumentKind, DateOnly DocumentDate, DateOnly SpecificationDate, DateOnly? ShipmentDate,
        string? PaymentTerms, string? DeliveryTerms, string? TransferMethod, string? Carrier, string? TransferAddress,
        string? RecipientContact, string? ProductionTerms, string? SpecialTerms, DateOnly? PaymentDueDate, string? PaymentPurpose,
        string? PaymentDocumentReference, string? TransportReference, string? SellerTransferPosition, string? SellerTransferName,
        bool SellerResponsibleSameAsTransfer, string? SellerResponsiblePosition, string? SellerResponsibleName, string? VatMode,
        string? TaxDescription);

    public void MapOrders(WebApplication app)
    {
        app.MapGet("orders/reading", (HttpContext http, string? mode, string? search, string? orderType, string? source, string? status,
            string? paymentStatus, long? warehouseId, DateOnly? dateFrom, DateOnly? dateTo, int? amountFrom, int? amountTo) =>
            Run(http, "OR", TabLevel.Read, mode, (data, session) => Results.Json(data.Orders
                .Where(o => string.IsNullOrWhiteSpace(search) || new[] { o.OrderNumber, o.ExternalOrderId, o.ClientName, o.Phone, o.Email }
                    .Any(t => t?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .Where(o => (orderType is null || o.OrderType == orderType) && (source is null || o.OrderSource == source)
                    && (status is null || o.Status == status) && (paymentStatus is null || o.PaymentStatus == paymentStatus)
                    && (warehouseId is null || o.WarehouseId == warehouseId)
                    && (dateFrom is null || DateOnly.FromDateTime(o.CreatedAt.LocalDateTime) >= dateFrom)
                    && (dateTo is null || DateOnly.FromDateTime(o.CreatedAt.LocalDateTime) <= dateTo)
                    && (amountFrom is null || o.TotalAmount >= amountFrom) && (amountTo is null || o.TotalAmount <= amountTo))
                .OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id)
                .Select(o => OrderView(data, o, session, items: false)), Json)));
        app.MapGet("orders/readingproduct", (HttpContext http, long id, string? mode) => Run(http, "OR", TabLevel.Read, mode, (data, session) =>
            data.Orders.Find(o => o.Id == id) is { } order ? Results.Json(OrderView(data, order, session, items: true), Json) : Fail(404, "Заказ не найден.")));
        app.MapGet("orders/warehouses", (HttpContext http, string? mode) => Run(http, "OR", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Warehouses.Where(w => w.Activ).Select(w => new { id = w.Id, name = w.Name }), Json)));
        app.MapGet("orders/filterwarehouses", (HttpContext http, string? mode) => Run(http, "OR", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Warehouses.Select(w => new { id = w.Id, name = w.Name }), Json)));
        app.MapGet("orders/counterparties", (HttpContext http, string? mode, string? orderType) => Run(http, "OR", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Contracts.Where(c => c.Type == orderType && c.Status == "Действует")
                .Join(data.Counterparties, c => c.CounterpartyId, p => p.Id, (c, p) => new
                {
                    id = p.Id, name = p.Name, inn = p.Inn, contractNumber = c.Number, contractDate = c.Date, phone = p.Phone, email = p.Email
                }).DistinctBy(c => c.id), Json)));
        app.MapGet("orders/products", (HttpContext http, string? mode, long warehouseId, string? orderType, string? search) =>
            Run(http, "OR", TabLevel.Read, mode, (data, _) => Results.Json(data.Products
                .Where(p => string.IsNullOrWhiteSpace(search) || new[] { p.Name, p.Articul, p.Barcode, p.OzonBarcode }
                    .Any(t => t?.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .Select(p => (Product: p, Free: FreeStock(data, p.Id, warehouseId))).Where(p => p.Free > 0)
                .Select(p => new
                {
                    id = p.Product.Id, name = p.Product.Name, articul = p.Product.Articul, barcode = p.Product.Barcode,
                    ozonBarcode = p.Product.OzonBarcode, photoUrl = p.Product.Photos.FirstOrDefault(), availableStock = p.Free,
                    retailPrice = p.Product.Retail ?? 0, wholesalePrice = p.Product.Wholesale ?? 0
                }), Json)));
        app.MapPost("orders/save", (HttpContext http, OrderSaveBody body) => Run(http, "OR", TabLevel.Edit, body.Mode, (data, _) => SaveOrder(data, body)));

        app.MapGet("orders/{orderId:long}/supply-documents/metadata", (HttpContext http, long orderId) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            SupplyOrder(data, orderId, out var order) ?? Results.Json(SupplyMetadata(data, order!), Json)));
        app.MapPost("orders/{orderId:long}/supply-documents/generate", (HttpContext http, long orderId, SupplyDocumentBody body) =>
            Run(http, "OR", TabLevel.Read, null, (data, _) => SupplyOrder(data, orderId, out var order) ?? SupplyDocument(data, order!, body)));

        app.MapGet("site-clients/orders", (HttpContext http, string? q) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
        {
            var text = (q ?? "").Trim();
            var digits = new string(text.Where(char.IsDigit).ToArray());
            return Results.Json(data.SiteCustomers
                .Where(c => new[] { c.FullName, c.Email, c.Phone }.Any(t => t?.Contains(text, StringComparison.OrdinalIgnoreCase) == true)
                    || digits.Length >= 3 && new string((c.Phone ?? "").Where(char.IsDigit).ToArray()).Contains(digits))
                .Take(20).Select(c => new { id = c.Id, phone = c.Phone, fullName = c.FullName, email = c.Email, emailverified = c.EmailVerified, balance = c.Balance }), Json);
        }));
        app.MapPost("site-clients/bonus/order-quote", (HttpContext http, BonusQuoteBody body) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
        {
            if (data.SiteCustomers.Find(c => c.Id == body.CustomerId) is not { } customer) return Fail(404, "Покупатель Club не найден.");
            var goods = Math.Max(0, (body.Lines ?? []).Sum(l => l.UnitPriceRub * l.Quantity) - body.PromoDiscountRub);
            var available = customer.EmailVerified ? customer.Balance : 0;
            var maximum = Math.Min(available, goods / 4);
            var redeemed = Math.Clamp(body.RequestedPoints, 0, maximum);
            // Club members earn 5 % of what they pay for goods in money.
            return Results.Json(new
            {
                available, maximum, redeemed, earned = (goods - redeemed) * 5 / 100, goodsAfterDiscount = goods,
                cashGoods = goods - redeemed, verified = customer.EmailVerified
            }, Json);
        }));

        MapCdek(app);
        MapTransportCounterparties(app);
    }

    private static object OrderView(Data data, Order o, Session session, bool items) => new
    {
        id = o.Id, orderNumber = o.OrderNumber, externalOrderId = o.ExternalOrderId, orderType = o.OrderType, orderSource = o.OrderSource,
        clientName = o.ClientName, phone = o.Phone, email = o.Email, warehouseId = o.WarehouseId,
        warehouseName = data.Warehouses.Find(w => w.Id == o.WarehouseId)?.Name ?? "", counterpartyId = o.CounterpartyId,
        contractNumber = o.CounterpartyId is null ? null : OrderContract(data, o.CounterpartyId, o.OrderType)?.Number,
        createdAt = o.CreatedAt, reservationExpiresAt = (DateTimeOffset?)null, itemsCount = o.Lines.Sum(l => l.Quantity),
        totalAmount = o.TotalAmount, paidAmount = o.PaidAmount, paymentType = o.PaymentType, paymentStatus = o.PaymentStatus,
        status = o.Status, stockState = o.StockState, plannedDeliveryDate = o.PlannedDeliveryDate, deliveryType = o.DeliveryType,
        comment = o.Comment, isReadOnly = session.User.Level("OR") < TabLevel.Edit,
        items = items ? o.Lines.Select((l, i) => new
        {
            id = l.Id, position = i + 1, productId = l.ProductId, articul = data.Products.Find(p => p.Id == l.ProductId)?.Articul,
            productName = l.ProductName, specification = l.Specification, quantity = l.Quantity, unitName = l.UnitName, unitPrice = l.UnitPrice,
            isIndividualPrice = l.UnitPrice != l.CatalogPrice, availableStock = FreeStock(data, l.ProductId, o.WarehouseId), catalogPrice = l.CatalogPrice
        }) : null,
        deliveryAddress = o.DeliveryAddress, subtotal = o.Subtotal, discountPercent = o.DiscountPercent, discountAmount = o.DiscountAmount,
        bonusDiscount = o.BonusDiscount, deliveryCost = o.DeliveryCost, cancellationReason = o.CancellationReason
    };

    /// <summary>
    /// Creates or updates an order with the client's checks. A new order from the app starts as «Создан» and
    /// reserves its goods; «В доставке»/«Выполнен» write the reserved goods off the warehouse; «Отменён» releases
    /// the reservation. Goods, prices, discount, contract and delivery cost change only in «Создан»/«В сборке».
    /// </summary>
    private static IResult SaveOrder(Data data, OrderSaveBody body)
    {
        static IResult No(string message, int status = 400) => Results.Json(new { success = false, message }, Json, statusCode: status);
        var order = body.Id is { } id ? data.Orders.Find(o => o.Id == id) : null;
        if (body.Id is not null && order is null) return No("Заказ не найден.", 404);
        var type = order?.OrderType ?? body.OrderType;
        if (type is not ("Частный" or "Поставка")) return No("Выберите тип заказа.");
        var status = order is null ? "Создан" : body.Status ?? order.Status;
        if (order is not null && order.Status != status && (order.Status == "Отменён"
            || status != "Отменён" && Array.IndexOf(OrderStatuses, status) <= Array.IndexOf(OrderStatuses, order.Status)))
            return No($"Статус «{order.Status}» нельзя сменить на «{status}».");
        var locked = order is not null && order.Status is not ("Создан" or "В сборке");
        var warehouseId = order?.WarehouseId ?? body.WarehouseId;
        if (order is null && !data.Warehouses.Any(w => w.Id == warehouseId && w.Activ)) return No("Выберите основной склад.");
        var counterpartyId = type == "Частный" ? null : locked ? order!.CounterpartyId : body.CounterpartyId;
        if (type != "Частный" && !locked && OrderContract(data, counterpartyId, type) is not { Status: "Действует" })
            return No("Выберите действующий договор.");
        if (string.IsNullOrWhiteSpace(body.ClientName)) return No("Укажите клиента.");
        var lines = locked ? order!.Lines : [];
        foreach (var line in locked ? [] : body.Items ?? [])
        {
            if (data.Products.Find(p => p.Id == line.ProductId) is not { } product) return No($"Товар {line.ProductId} не найден.");
            if (line.Quantity <= 0 || line.UnitPrice < 0) return No($"Проверьте количество и цену «{product.Name}».");
            var catalog = (type == "Частный" ? product.Retail : product.Wholesale) ?? 0;
            lines.Add(new OrderLine
            {
                Id = lines.Count + 1, ProductId = product.Id, ProductName = product.Name, Quantity = line.Quantity, UnitPrice = line.UnitPrice,
                UnitName = string.IsNullOrWhiteSpace(line.UnitName) ? "шт." : line.UnitName, CatalogPrice = catalog,
                Specification = string.IsNullOrWhiteSpace(line.Specification) ? null : line.Specification.Trim()
            });
        }
        if (lines.Count == 0) return No("Добавьте хотя бы одну позицию.");
        if (!locked && status != "Отменён")
            foreach (var held in lines.GroupBy(l => l.ProductId))
                if (FreeStock(data, held.Key, warehouseId, order) is var free && free < held.Sum(l => l.Quantity))
                    return No($"Недостаточно остатка «{held.First().ProductName}»: доступно {Math.Max(0, free)}.");
        var percent = locked ? order!.DiscountPercent : body.DiscountPercent;
        var delivery = locked ? order!.DeliveryCost : body.DeliveryCost;
        if (percent is < 0 or > 20) return No("Скидка должна быть от 0 до 20%.");
        if (delivery < 0 || body.PaidAmount < 0) return No("Суммы не могут быть отрицательными.");
        var draft = new Order { Lines = lines, DiscountPercent = percent, DeliveryCost = delivery, BonusDiscount = order?.BonusDiscount ?? 0 };
        SiteCustomer? customer = null;
        if (order is null && body.RedeemPoints != 0)
        {
            customer = data.SiteCustomers.Find(c => c.Id == body.SiteCustomerId);
            if (type != "Частный" || customer is null || body.RedeemPoints < 0) return No("Для списания бонусов выберите покупателя Club.");
            var maximum = Math.Min(customer.EmailVerified ? customer.Balance : 0, (draft.Subtotal - draft.DiscountAmount) / 4);
            if (body.RedeemPoints > maximum) return No($"Доступно списать {maximum}, запрошено {body.RedeemPoints}.");
            draft.BonusDiscount = body.RedeemPoints;
        }
        if (body.PaidAmount > draft.TotalAmount) return No("Оплачено больше итоговой суммы заказа.");
        if (status == "Выполнен" && body.PaidAmount != draft.TotalAmount) return No("Для выполнения заказ должен быть полностью оплачен.");
        if (status == "Отменён" && string.IsNullOrWhiteSpace(body.CancellationReason)) return No("Укажите причину отмены.");

        var isNew = order is null;
        if (order is null)
        {
            order = new Order { Id = NextId(data.Orders, o => o.Id), OrderType = type, WarehouseId = warehouseId, StockState = Reserved,
                BonusDiscount = draft.BonusDiscount, SiteCustomerId = type == "Частный" ? body.SiteCustomerId : null };
            order.OrderNumber = $"З-{order.Id:D5}";
            data.Orders.Add(order);
            if (customer is not null) customer.Balance -= draft.BonusDiscount;
        }
        order.CounterpartyId = counterpartyId;
        order.ClientName = body.ClientName.Trim();
        (order.Phone, order.Email, order.Comment) = (body.Phone, body.Email, body.Comment);
        (order.DeliveryType, order.DeliveryAddress, order.PlannedDeliveryDate) = (body.DeliveryType ?? "Самовывоз", body.DeliveryAddress, body.PlannedDeliveryDate);
        (order.PaymentType, order.PaidAmount) = (body.PaymentType ?? "Не указан", body.PaidAmount);
        (order.Lines, order.DiscountPercent, order.DeliveryCost, order.Status) = (lines, percent, delivery, status);
        order.CancellationReason = status == "Отменён" ? body.CancellationReason!.Trim() : null;
        order.PaymentStatus = order.PaidAmount == 0 ? "Не оплачено" : order.PaidAmount < order.TotalAmount ? "Частично оплачено" : "Оплачено";
        if (order.StockState == Reserved && status == "Отменён") order.StockState = "Резерв снят";
        else if (order.StockState == Reserved && status is "В доставке" or "Выполнен")
        {
            foreach (var line in order.Lines) StockOf(data, line.ProductId, order.WarehouseId).Quantity -= line.Quantity;
            (order.StockState, order.ShippedAt) = ("Списан", DateTimeOffset.UtcNow);
        }
        CdekFollowOrder(data, order);
        Notify(data, "orders", isNew ? "Новый заказ" : "Заказ изменён",
            isNew ? $"{order.OrderNumber} · {order.ClientName} · {order.TotalAmount} ₽" : $"{order.OrderNumber} · {order.Status}");
        return Results.Json(new
        {
            success = true, orderId = order.Id, orderNumber = order.OrderNumber, reservationExpiresAt = (DateTimeOffset?)null,
            message = isNew ? $"Заказ {order.OrderNumber} создан, товары зарезервированы." : $"Заказ {order.OrderNumber} сохранён."
        }, Json);
    }

    /// <summary>Null when the supply order exists; else the error to answer (not found, not a supply order).</summary>
    private static IResult? SupplyOrder(Data data, long orderId, out Order? order)
    {
        order = data.Orders.Find(o => o.Id == orderId);
        return order is null ? Fail(404, "Заказ не найден.")
            : order.OrderType != "Поставка" ? Fail(400, "Документы поставки формируются только для заказов типа «Поставка».")
            : order.Status == "Отменён" ? Fail(400, "Заказ отменён.") : null;
    }

    private static (string Spec, string Invoice, string Upd) SupplyNumbers(Order order) => ($"С-{order.Id}", $"СЧ-{order.Id}", $"УПД-{order.Id}");

    private static object SupplyMetadata(Data data, Order order)
    {
        var (spec, invoice, upd) = SupplyNumbers(order);
        var created = DateOnly.FromDateTime(order.CreatedAt.LocalDateTime);
        var contract = OrderContract(data, order.CounterpartyId, order.OrderType);
        var tracking = data.CdekShipments.Find(s => s.OrderId == order.Id)?.TrackingNumber;
        var canUpd = order.Status is "В доставке" or "Выполнен";
        return new
        {
            orderId = order.Id, orderNumber = order.OrderNumber, orderStatus = order.Status,
            counterpartyName = data.Counterparties.Find(c => c.Id == order.CounterpartyId)?.Name ?? order.ClientName,
            contractNumber = contract?.Number ?? "", specificationNumber = spec, invoiceNumber = invoice, updNumber = upd,
            specificationDate = created, invoiceDate = created,
            updDate = order.ShippedAt is { } shipped ? DateOnly.FromDateTime(shipped.LocalDateTime) : DateOnly.FromDateTime(DateTime.Today),
            shipmentDate = order.ShippedAt is { } at ? DateOnly.FromDateTime(at.LocalDateTime) : (DateOnly?)null,
            plannedDeliveryDate = order.PlannedDeliveryDate, deliveryType = order.DeliveryType, deliveryAddress = order.DeliveryAddress,
            recipientContact = string.Join(", ", new[] { order.ClientName, order.Phone, order.Email }.Where(t => !string.IsNullOrWhiteSpace(t))),
            defaultTransportReference = tracking is null ? "" : $"Накладная СДЭК № {tracking}",
            defaultPaymentPurpose = $"Оплата по счёту № {invoice} от {created:dd.MM.yyyy} по договору поставки № {contract?.Number}",
            canGenerateUpd = canUpd,
            updUnavailableReason = canUpd ? null : "УПД формируется после перевода заказа в статус «В доставке» или «Выполнен»."
        };
    }

    /// <summary>The specification, invoice or УПД of a supply order as a PDF of the order's lines, the VAT mode and the terms given.</summary>
    private static IResult SupplyDocument(Data data, Order order, SupplyDocumentBody body)
    {
        var (spec, invoice, upd) = SupplyNumbers(order);
        var (title, number) = body.DocumentKind switch
        {
            "specification" => ("Спецификация", spec), "invoice" => ("Счёт на оплату", invoice), "upd" => ("УПД", upd), _ => ("", "")
        };
        if (title == "") return Fail(400, "Неизвестный вид документа.");
        if (body.VatMode is not ("no-vat" or "0" or "5" or "7" or "10" or "22")) return Fail(400, "Выберите режим НДС.");
        if (string.IsNullOrWhiteSpace(body.TaxDescription)) return Fail(400, "Укажите основание и описание налогового режима.");
        if (body.DocumentKind == "upd" && order.Status is not ("В доставке" or "Выполнен"))
            return Fail(400, "УПД формируется после перевода заказа в статус «В доставке» или «Выполнен».");
        var buyer = data.Counterparties.Find(c => c.Id == order.CounterpartyId);
        var vat = body.VatMode == "no-vat" ? "Без НДС"
            : $"В т. ч. НДС {body.VatMode} %: {(order.TotalAmount * int.Parse(body.VatMode) / (100m + int.Parse(body.VatMode))).ToString("0.00", CultureInfo.GetCultureInfo("ru-RU"))} ₽";
        string? Row(string label, object? value) => value is null || value is string text && string.IsNullOrWhiteSpace(text) ? null : $"{label}: {value}";
        var rows = new List<string?>
        {
            $"{title} № {number} от {body.DocumentDate:dd.MM.yyyy}",
            $"Заказ {order.OrderNumber}, договор поставки № {OrderContract(data, order.CounterpartyId, order.OrderType)?.Number}",
            $"Покупатель: {buyer?.Name ?? order.ClientName}{(buyer?.Inn is { } inn ? ", ИНН " + inn : "")}", ""
        };
        rows.AddRange(order.Lines.Select((l, i) => $"{i + 1}. {l.ProductName}{(l.Specification is null ? "" : " (" + l.Specification + ")")} — {l.Quantity} {l.UnitName} × {l.UnitPrice} ₽ = {l.Quantity * l.UnitPrice} ₽"));
        rows.AddRange([Row("Скидка", order.DiscountAmount > 0 ? $"{order.DiscountPercent} % ({order.DiscountAmount} ₽)" : null),
            Row("Доставка", order.DeliveryCost > 0 ? $"{order.DeliveryCost} ₽" : null), $"Итого: {order.TotalAmount} ₽", $"{vat} ({body.TaxDescription!.Trim()})", ""]);
        rows.AddRange(body.DocumentKind switch
        {
            "specification" => [Row("Дата спецификации", $"{body.SpecificationDate:dd.MM.yyyy}"), Row("Порядок оплаты", body.PaymentTerms),
                Row("Срок поставки", body.DeliveryTerms), Row("Способ передачи", body.TransferMethod), Row("Перевозчик", body.Carrier),
                Row("Место передачи", body.TransferAddress), Row("Получатель", body.RecipientContact),
                Row("Недостающее количество", body.ProductionTerms), Row("Особые условия", body.SpecialTerms)],
            "invoice" => [Row("Оплатить до", body.PaymentDueDate?.ToString("dd.MM.yyyy")), Row("Назначение платежа", body.PaymentPurpose)],
            _ => [Row("Дата отгрузки", body.ShipmentDate?.ToString("dd.MM.yyyy")), Row("Основание", $"Спецификация № {spec} от {body.SpecificationDate:dd.MM.yyyy}"),
                Row("Товар передал", $"{body.SellerTransferPosition} {body.SellerTransferName}".Trim()),
                Row("Ответственный за оформление", body.SellerResponsibleSameAsTransfer ? $"{body.SellerTransferPosition} {body.SellerTransferName}".Trim()
                    : $"{body.SellerResponsiblePosition} {body.SellerResponsibleName}".Trim()),
                Row("Транспортная накладная", body.TransportReference), Row("Платёжный документ", body.PaymentDocumentReference)]
        });
        return Results.File(Pdf(rows.OfType<string>()), "application/pdf", $"{title} {number}.pdf");
    }


    private sealed record CdekQuoteResult(CdekCity City, CdekPoint Point, CdekBox? Box, int WeightGrams, int Cost);

    /// <summary>Shipping weight of one unit: the card's weight, else a stand-in figure of 350 g.</summary>
    private static int UnitWeight(Data data, long productId) => data.Products.Find(p => p.Id == productId)?.WeightGrams ?? 350;

    /// <summary>
    /// The carrier's quote for goods to a pickup point: goods weight plus the first active box; the city's base
    /// price plus CdekRubPerKg per started kilogram. Null for an unknown city or point.
    /// </summary>
    private static CdekQuoteResult? CdekQuote(Data data, int cityCode, string? pointCode, IEnumerable<(long ProductId, int Quantity)> goods)
    {
        var city = data.CdekCities.Find(c => c.Code == cityCode);
        if (city?.Points.Find(p => p.Code == pointCode) is not { } point) return null;
        var box = data.CdekBoxes.Where(b => b.Active).MinBy(b => b.Id);
        var weight = goods.Sum(g => g.Quantity * UnitWeight(data, g.ProductId)) + (box?.WeightGrams ?? 0);
        // The price uses only the city's base cost from the seed and the fixed per-kilogram rate,
        // with no box dimensions, tariff choice or outside call. CDEK's own tariff calculator
        // prices a parcel by tariff, route, weight and package dimensions.
        return new(city, point, box, weight, city.BaseCost + CdekRubPerKg * (int)Math.Ceiling(weight / 1000d));
    }

    /// <summary>
    /// The carrier follows its order: registered (a waybill number) once the order is paid in full while the site's
    /// auto-shipment setting is on, delivered when the order is «Выполнен», cancelled with it.
    /// </summary>
    private static void CdekFollowOrder(Data data, Order order)
    {
        if (data.CdekShipments.Find(s => s.OrderId == order.Id) is not { State: not ("delivered" or "cancelled") } shipment) return;
        if (order.Status == "Отменён") (shipment.State, shipment.CarrierStatus) = ("cancelled", "Отменён");
        // The waybill number is made here at once from the order id, with no call to the carrier.
        // CDEK itself issues the number when it registers the order.
        if (shipment.State == "created" && order.PaymentStatus == "Оплачено" && data.SiteCdekPolicy.AutoShipmentEnabled == true)
            (shipment.State, shipment.TrackingNumber, shipment.CarrierStatus) = ("registered", $"{1_000_000_000 + order.Id}", "Принят");
        if (shipment.State == "registered" && order.Status == "Выполнен") (shipment.State, shipment.CarrierStatus) = ("delivered", "Вручён");
        shipment.LastCheckedAt = DateTimeOffset.UtcNow;
    }

    private void MapCdek(WebApplication app)
    {
        app.MapGet("transport/cdek/cities", (HttpContext http, string? city) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            Results.Json(data.CdekCities.Where(c => !string.IsNullOrWhiteSpace(city) && c.Name.Contains(city.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => !c.Name.StartsWith(city!.Trim(), StringComparison.OrdinalIgnoreCase)).Take(10)
                .Select(c => new { code = c.Code, name = c.Name, region = c.Region }), Json)));
        app.MapGet("transport/cdek/points", (HttpContext http, int cityCode) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            Results.Json((data.CdekCities.Find(c => c.Code == cityCode)?.Points ?? []).Select(p => new { code = p.Code, name = p.Name, address = p.Address }), Json)));
        app.MapPost("transport/cdek/preview", (HttpContext http, CdekPreviewBody body) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            CdekQuote(data, body.CityCode, body.PointCode, (body.Items ?? []).Select(i => (i.ProductId, i.Quantity))) is not { } quote
                ? Fail(400, "СДЭК не нашёл город или пункт выдачи.")
                : Results.Json(new
                {
                    cityCode = quote.City.Code, pickupCode = quote.Point.Code, pickupAddress = $"{quote.City.Name}, {quote.Point.Address}",
                    tariffCode = 136, tariffName = "Посылка склад-склад", packageWeightGrams = quote.WeightGrams,
                    // The site's free delivery (site/admin/cdek/policy): the store pays, the customer is charged nothing.
                    deliveryCost = data.SiteCdekPolicy.Free((body.Items ?? []).Sum(i => i.Quantity * i.UnitPrice), quote.WeightGrams) ? 0 : quote.Cost,
                    periodMin = quote.City.PeriodMin, periodMax = quote.City.PeriodMax
                }, Json)));
        app.MapPost("transport/cdek/prepare", (HttpContext http, CdekPrepareBody body) => Run(http, "OR", TabLevel.Edit, null, (data, _) =>
        {
            if (data.Orders.Find(o => o.Id == body.OrderId) is not { } order) return Fail(404, "Заказ не найден.");
            if (data.CdekShipments.Any(s => s.OrderId == order.Id)) return Fail(409, "Отправление СДЭК для заказа уже оформлено.");
            if (CdekQuote(data, body.CityCode, body.PointCode, order.Lines.Select(l => (l.ProductId, l.Quantity))) is not { } quote)
                return Fail(400, "СДЭК не нашёл город или пункт выдачи.");
            data.CdekShipments.Add(new CdekShipment
            {
                OrderId = order.Id, CityCode = quote.City.Code, PointCode = quote.Point.Code, PointAddress = $"{quote.City.Name}, {quote.Point.Address}",
                ExternalOrderId = Guid.NewGuid().ToString(), CarrierCost = quote.Cost, CustomerCharge = order.DeliveryCost,
                Payer = order.DeliveryCost == 0 ? "store" : "customer", BoxId = quote.Box?.Id, PackageWeightGrams = quote.WeightGrams
            });
            CdekFollowOrder(data, order);
            return Results.NoContent();
        }));
        app.MapGet("transport/cdek/order/{orderId:long}", (HttpContext http, long orderId) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            data.CdekShipments.Find(s => s.OrderId == orderId) is { } s
                ? Results.Json(new
                {
                    orderId = s.OrderId, cityCode = s.CityCode, externalOrderId = s.ExternalOrderId, pointCode = s.PointCode, pointAddress = s.PointAddress,
                    state = s.State, carrierCost = s.CarrierCost, customerCharge = s.CustomerCharge, trackingNumber = s.TrackingNumber, carrierStatus = s.CarrierStatus
                }, Json)
                : Fail(404, "Отправления СДЭК нет.")));
        app.MapGet("transport/cdek/shipments", (HttpContext http) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
            Results.Json(data.CdekShipments.OrderByDescending(s => s.CreatedAt).Select(s => (Shipment: s, Order: data.Orders.Find(o => o.Id == s.OrderId)!))
                .Select(x => new
                {
                    x.Shipment.OrderId, x.Order.OrderNumber, x.Order.OrderSource, x.Order.PaymentStatus, x.Order.Status, x.Shipment.ExternalOrderId,
                    x.Shipment.TrackingNumber, x.Shipment.CarrierStatus, x.Shipment.State, x.Shipment.Payer, x.Shipment.CarrierCost,
                    x.Shipment.CustomerCharge, x.Shipment.PointCode, x.Shipment.PointAddress, x.Shipment.AccountingActualCost,
                    x.Shipment.AccountingDocumentNumber, x.Shipment.AccountingDocumentDate, x.Shipment.AccountingCounterpartyId,
                    x.Shipment.AccountingAccrualId, x.Shipment.AccountingPaymentId, x.Shipment.AccountingPaidDate,
                    x.Shipment.AccountingConfirmedAt, x.Shipment.LastError, x.Shipment.LastCheckedAt, x.Shipment.CreatedAt
                }), Json)));
        app.MapGet("transport/cdek/packing-scheme/{orderId:long}", (HttpContext http, long orderId) => Run(http, "OR", TabLevel.Read, null, (data, _) =>
        {
            if (data.CdekShipments.Find(s => s.OrderId == orderId) is not { } s) return Fail(404, "Схемы упаковки нет.");
            var order = data.Orders.Find(o => o.Id == orderId)!;
            var box = data.CdekBoxes.Find(b => b.Id == s.BoxId);
            var rows = new List<string>
            {
                $"Схема упаковки заказа {order.OrderNumber}", $"СДЭК: ПВЗ {s.PointCode}, {s.PointAddress}",
                box is null ? "Коробка: не выбрана" : $"Коробка: {box.WidthCm:0.##} x {box.HeightCm:0.##} x {box.LengthCm:0.##} см, {box.WeightGrams} г", ""
            };
            rows.AddRange(order.Lines.Select((l, i) => $"{i + 1}. {l.ProductName} — {l.Quantity} шт. по {UnitWeight(data, l.ProductId)} г"));
            rows.Add($"Вес места: {s.PackageWeightGrams} г");
            return Results.File(Pdf(rows), "application/pdf", $"packing-{order.OrderNumber}.pdf");
        }));
        // The carrier's documents and payments: the accrual (a payable of «Доставка» under the carrier's service contract)
        // and its payment are posted to accounting, and the shipment keeps their ids.
        app.MapPost("transport/cdek/shipments/{orderId:long}/confirm-invoice", (HttpContext http, long orderId, CdekInvoiceBody body) =>
            Run(http, "AC", TabLevel.Edit, null, (data, _) =>
            {
                if (data.CdekShipments.Find(s => s.OrderId == orderId) is not { } s) return Fail(404, "Отправление не найдено.");
                if (s.State is not ("registered" or "delivered") || s.AccountingAccrualId is not null)
                    return Fail(409, "Начисление возможно для зарегистрированного отправления без начисления.");
                if (body.Amount <= 0 || string.IsNullOrWhiteSpace(body.DocumentNumber)) return Fail(400, "Укажите сумму и номер документа.");
                var accrual = new AccountingOperation
                {
                    Type = "payable", Source = "cdek", Amount = body.Amount, Date = body.DocumentDate, CounterpartyId = body.CounterpartyId,
                    ContractNumber = OrderContract(data, body.CounterpartyId, "Услуги/подряд")?.Number,
                    CategoryId = data.AccountingCategories.Find(c => c.Name == "Доставка")?.Id,
                    Description = $"СДЭК, заказ {data.Orders.Find(o => o.Id == orderId)?.OrderNumber}: документ {body.DocumentNumber.Trim()}"
                };
                if (PostOperation(data, accrual) is { } refused) return Fail(400, refused);
                (s.AccountingActualCost, s.AccountingDocumentNumber, s.AccountingDocumentDate) = (body.Amount, body.DocumentNumber.Trim(), body.DocumentDate);
                (s.AccountingCounterpartyId, s.AccountingConfirmedAt) = (body.CounterpartyId, DateTimeOffset.UtcNow);
                s.AccountingAccrualId = accrual.Id;
                return Results.NoContent();
            }));
        app.MapPost("transport/cdek/shipments/{orderId:long}/confirm-payment", (HttpContext http, long orderId, CdekPaymentBody body) =>
            Run(http, "AC", TabLevel.Edit, null, (data, _) =>
            {
                if (data.CdekShipments.Find(s => s.OrderId == orderId) is not { } s) return Fail(404, "Отправление не найдено.");
                if (s.AccountingAccrualId is null || s.AccountingPaymentId is not null) return Fail(409, "Оплата возможна после начисления и только один раз.");
                if (MoneyAccount(data, body.AccountId) is null) return Fail(400, "Выберите счёт или кассу.");
                var accrual = data.AccountingOperations.First(o => o.Id == s.AccountingAccrualId);
                var payment = new AccountingOperation
                {
                    Type = "payment_made", Source = "cdek", Amount = accrual.Amount, Date = body.PaymentDate, AccountId = body.AccountId,
                    CounterpartyId = accrual.CounterpartyId, ContractNumber = accrual.ContractNumber, Description = "Оплата: " + accrual.Description
                };
                if (PostOperation(data, payment) is { } refused) return Fail(400, refused);
                (s.AccountingPaymentId, s.AccountingPaidDate, s.AccountingPaymentAccountId) = (payment.Id, body.PaymentDate, body.AccountId);
                return Results.NoContent();
            }));

        app.MapGet("site/admin/cdek-boxes", (HttpContext http) => Run(http, "SI", TabLevel.Read, null, (data, _) => Results.Json(data.CdekBoxes, Json)));
        app.MapPost("site/admin/cdek-boxes", (HttpContext http, CdekBoxBody body) => Run(http, "SI", TabLevel.Edit, null, (data, _) =>
            SaveCdekBox(data, new CdekBox { Id = NextId(data.CdekBoxes, b => b.Id) }, body, added: true)));
        app.MapPut("site/admin/cdek-boxes/{id:long}", (HttpContext http, long id, CdekBoxBody body) => Run(http, "SI", TabLevel.Edit, null, (data, _) =>
            data.CdekBoxes.Find(b => b.Id == id) is { } box ? SaveCdekBox(data, box, body, added: false) : Fail(404, "Коробка не найдена.")));
    }

    private static IResult SaveCdekBox(Data data, CdekBox box, CdekBoxBody body, bool added)
    {
        if (new[] { body.WidthCm, body.HeightCm, body.LengthCm }.Any(d => d is < 1 or > 200) || body.WeightGrams < 1)
            return Fail(400, "Размеры коробки от 1 до 200 см, вес — положительный.");
        (box.WidthCm, box.HeightCm, box.LengthCm, box.WeightGrams, box.Active) = (body.WidthCm, body.HeightCm, body.LengthCm, body.WeightGrams, body.Active);
        if (added) data.CdekBoxes.Add(box);
        return Results.Json(box, Json);
    }

    /// <summary>
    /// Transport companies: administrirovanie/newsklad (the contracts area's contract form) with
    /// is_transport_company stores the carrier and its own contract, with no contract template, and answers
    /// {"id"}; it is answered before the endpoints, so any other body goes on to the contract form's endpoint.
    /// </summary>
    private void MapTransportCounterparties(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            JsonNode? form = null;
            if (HttpMethods.IsPost(http.Request.Method) && http.Request.Path.Equals("/administrirovanie/newsklad", StringComparison.OrdinalIgnoreCase))
            {
                http.Request.EnableBuffering();
                try { form = await JsonNode.ParseAsync(http.Request.Body); } catch (JsonException) { }
                http.Request.Body.Position = 0;
            }
            if (form?["is_transport_company"]?.GetValueKind() != JsonValueKind.True)
            {
                await next(http);
                return;
            }
            await Run(http, "CT", TabLevel.Edit, http.Request.Query["mode"], (data, _) =>
            {
                var carrier = form.Deserialize<Counterparty>(Json)!;
                if (string.IsNullOrWhiteSpace(carrier.Name)) return Fail(400, "Укажите наименование.");
                (carrier.Id, carrier.IsTransportCompany) = (NextId(data.Counterparties, c => c.Id), true);
                data.Counterparties.Add(carrier);
                if (form["contract"]?.GetValue<string>() is { Length: > 0 } number)
                    data.Contracts.Add(new Contract
                    {
                        Id = NextId(data.Contracts, c => c.Id), CounterpartyId = carrier.Id, Number = number, Date = form["contractdate"]?.GetValue<string>(),
                        Type = form["contracttype"]?.GetValue<string>() ?? "Услуги/подряд", Status = "Действует", City = form["contractcity"]?.GetValue<string>()
                    });
                return Results.Json(new { id = carrier.Id }, Json);
            }).ExecuteAsync(http);
        });
    }
}

/// <summary>
/// An order. Amounts are whole rubles. OrderSource: Приложение, Сайт, Ozon; Status: Создан → В сборке → В доставке →
/// Выполнен, or Отменён.
/// </summary>
public sealed partial class Order
{
    public long Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string OrderType { get; set; } = "Частный";
    public string OrderSource { get; set; } = "Приложение";
    public string ClientName { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public long WarehouseId { get; set; }
    public long? CounterpartyId { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string Status { get; set; } = "Создан";
    public string PaymentType { get; set; } = "Не указан";
    public string PaymentStatus { get; set; } = "Не оплачено";
    public int PaidAmount { get; set; }
    public short DiscountPercent { get; set; }
    public int DeliveryCost { get; set; }
    public string DeliveryType { get; set; } = "Самовывоз";
    public string? DeliveryAddress { get; set; }
    public string? Comment { get; set; }
    public List<OrderLine> Lines { get; set; } = [];
    public string? ExternalOrderId { get; set; }
    public DateOnly? PlannedDeliveryDate { get; set; }
    public string? CancellationReason { get; set; }
    /// <summary>Club bonus points taken off the total.</summary>
    public int BonusDiscount { get; set; }
    public long? SiteCustomerId { get; set; }
    /// <summary>Зарезервирован (the lines hold stock), Списан (written off on shipping), Резерв снят (cancelled).</summary>
    public string StockState { get; set; } = string.Empty;
    public DateTimeOffset? ShippedAt { get; set; }

    public int Subtotal => Lines.Sum(l => l.Quantity * l.UnitPrice);
    public int DiscountAmount => (int)Math.Round(Subtotal * DiscountPercent / 100m, MidpointRounding.AwayFromZero);
    public int TotalAmount => Subtotal - DiscountAmount + DeliveryCost - BonusDiscount;
}

public sealed partial class OrderLine
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public int UnitPrice { get; set; }
    public string UnitName { get; set; } = "шт.";
    public string? Specification { get; set; }
    /// <summary>The catalog price when the line was saved (retail for private orders, wholesale else).</summary>
    public int CatalogPrice { get; set; }
}

/// <summary>A Club customer of the website with the bonus balance (points = rubles).</summary>
public sealed class SiteCustomer
{
    public long Id { get; set; }
    public string? Phone { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool EmailVerified { get; set; }
    public int Balance { get; set; }
    public bool MarketingConsent { get; set; }
}

/// <summary>A city of the carrier's directory: tariff base price (₽), delivery days and pickup points.</summary>
public sealed class CdekCity
{
    public int Code { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public int BaseCost { get; set; }
    public int PeriodMin { get; set; }
    public int PeriodMax { get; set; }
    public List<CdekPoint> Points { get; set; } = [];
}

public sealed record CdekPoint(string Code, string Name, string Address);

/// <summary>A box the store packs CDEK parcels in (site settings).</summary>
public sealed class CdekBox
{
    public long Id { get; set; }
    public decimal WidthCm { get; set; }
    public decimal HeightCm { get; set; }
    public decimal LengthCm { get; set; }
    public int WeightGrams { get; set; }
    public bool Active { get; set; }
}

/// <summary>
/// An order's CDEK shipment. State: created → registered (paid in full, waybill number) → delivered, or
/// cancelled. Payer "store" when the customer pays nothing for delivery.
/// </summary>
public sealed class CdekShipment
{
    public long OrderId { get; set; }
    public int CityCode { get; set; }
    public string ExternalOrderId { get; set; } = string.Empty;
    public string PointCode { get; set; } = string.Empty;
    public string PointAddress { get; set; } = string.Empty;
    public string State { get; set; } = "created";
    public string? TrackingNumber { get; set; }
    public string? CarrierStatus { get; set; }
    public string Payer { get; set; } = "customer";
    public int CarrierCost { get; set; }
    public int CustomerCharge { get; set; }
    public long? BoxId { get; set; }
    public int PackageWeightGrams { get; set; }
    public decimal? AccountingActualCost { get; set; }
    public string? AccountingDocumentNumber { get; set; }
    public DateOnly? AccountingDocumentDate { get; set; }
    public long? AccountingCounterpartyId { get; set; }
    public long? AccountingAccrualId { get; set; }
    public long? AccountingPaymentId { get; set; }
    public long? AccountingPaymentAccountId { get; set; }
    public DateOnly? AccountingPaidDate { get; set; }
    public DateTimeOffset? AccountingConfirmedAt { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
