// Part of the backend stand-in: the warehouse and catalog data every area works on (product categories,
// products with their prices, candle warehouses, finished-goods stock per product and warehouse, materials).
// The warehouse area maps its endpoints here; other areas read and change these lists.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BrireLor.Backend;

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<Category> Categories { get; set; } = [];
        public List<Product> Products { get; set; } = [];
        public List<Warehouse> Warehouses { get; set; } = [];
        public List<StockRow> Stock { get; set; } = [];
        public List<Material> Materials { get; set; } = [];
    }

    /// <summary>The stock row of a product in a warehouse, created empty when there is none yet.</summary>
    public static StockRow StockOf(Data data, long productId, long warehouseId)
    {
        var row = data.Stock.Find(s => s.ProductId == productId && s.WarehouseId == warehouseId);
        if (row is null)
        {
            row = new StockRow { Id = NextId(data.Stock, s => s.Id), ProductId = productId, WarehouseId = warehouseId };
            data.Stock.Add(row);
        }
        return row;
    }
}

/// <summary>A product category (контейнерные свечи, диффузоры ...).</summary>
public sealed partial class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>A product (товар): catalog card, prices in whole rubles (Website may have kopecks) and composition.</summary>
public sealed partial class Product
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string Articul { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool ShowCatalog { get; set; } = true;
    public string Status { get; set; } = "active";
    public string? Description { get; set; }
    public string? Barcode { get; set; }
    public string? OzonBarcode { get; set; }
    public int? Prime { get; set; }
    public int? Retail { get; set; }
    public int? Marketplace { get; set; }
    public int? Wholesale { get; set; }
    public decimal? Website { get; set; }
    public List<string> Photos { get; set; } = [];
    /// <summary>Materials per candle: material id and amount in the material's unit.</summary>
    public List<CompositionLine> Composition { get; set; } = [];
}

public sealed record CompositionLine(long MaterialId, decimal Amount);

/// <summary>A warehouse of finished goods (склад); inactive ones stay for the history that names them.</summary>
public sealed partial class Warehouse
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Activ { get; set; } = true;
}

/// <summary>Finished goods of one product in one warehouse (остаток).</summary>
public sealed partial class StockRow
{
    public long Id { get; set; }
    public long ProductId { get; set; }
    public long WarehouseId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>A material (расходник): stock in its unit (граммы, штуки, сантиметры) and the unit cost in rubles.</summary>
public sealed partial class Material
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Metrica { get; set; } = string.Empty;
    public decimal Stock { get; set; }
    public decimal UnitCost { get; set; }
}

// ---- The warehouse area's endpoints: materials, candle composition, catalog and product editor, finished-goods
// stock and write-off, warehouses (administrirovanie/newsklad here too: the contracts area shares it), site prices.

public sealed partial class Store
{
    public sealed partial class Data
    {
        public List<StockWriteOff> WriteOffs { get; set; } = [];
        public SiteTargetSettings SiteTarget { get; set; } = new();
    }

    public sealed partial class SharedData
    {
        /// <summary>Uploaded product photos by file name, served at product-photos/{name}.</summary>
        public Dictionary<string, byte[]> ProductPhotos { get; set; } = [];
    }

    /// <summary>Material categories that go into a candle (the composition page's tabs); «Оборудование» is none.</summary>
    private static readonly string[] IngredientCategories = ["Воск", "Отдушки", "Контейнеры", "Фитили", "Упаковка", "Этикетки", "Иное"];

    private sealed record ReplenishBody(string? Name, string? Category, int Quantity, int Cost, string? Metrica);
    private sealed record CorrectBody(long Id, string? Kol);
    private sealed record CandleLine(long Id, string? EntryText);
    private sealed record WriteOffBody(long OstatokId, int Quantity, string? Mode);
    private sealed record DocumentBody(string? Type, long Id, string? Mode);
    private sealed record NameBody(string? Name);
    private sealed record GalleryItem(string? ExistingUrl, int? UploadIndex);

    public void MapWarehouse(WebApplication app)
    {
        // Materials warehouse (SkladRashodnikov, AddRashodnikiPopup).
        app.MapGet("sklad/reading", (HttpContext http, string? mode, string? category, string? name) => Run(http, "MR", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Materials
                .Where(m => (string.IsNullOrEmpty(category) || m.Category == category)
                            && (string.IsNullOrEmpty(name) || m.Name.Contains(name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                // A material no longer bought (purchases' «Больше не закупать») leaves the warehouse once used up.
                .Where(m => m.PurchaseEnabled || m.Stock > 0)
                .OrderBy(m => m.Id)
                .Select(m => new { id = m.Id, name = m.Name, category = m.Category, metrica = m.Metrica, stock = decimal.ToInt32(Math.Round(m.Stock)) }), Json)));
        app.MapPost("sklad/replenish", (HttpContext http, string? mode, ReplenishBody body) => Run(http, "MR", TabLevel.Edit, mode, (data, _) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || string.IsNullOrWhiteSpace(body.Category) || string.IsNullOrWhiteSpace(body.Metrica))
                return Fail(400, "Укажите наименование, категорию и единицы измерения.");
            if (body.Quantity <= 0 || body.Cost < 0) return Fail(400, "Количество должно быть больше нуля, цена — не меньше нуля.");
            var name = body.Name.Trim();
            var material = data.Materials.Find(m => m.Category == body.Category && string.Equals(m.Name, name, StringComparison.CurrentCultureIgnoreCase));
            if (material is null)
                data.Materials.Add(material = new Material { Id = NextId(data.Materials, m => m.Id), Name = name, Category = body.Category, Metrica = body.Metrica });
            // The cost is the price of this lot: the unit cost becomes the average over what is in stock.
            material.UnitCost = (material.Stock * material.UnitCost + body.Cost) / (material.Stock + body.Quantity);
            material.Stock += body.Quantity;
            return Results.Json(new { id = material.Id }, Json);
        }));
        app.MapPost("sklad/correct", (HttpContext http, string? mode, CorrectBody body) => Run(http, "MR", TabLevel.Edit, mode, (data, _) =>
        {
            var material = data.Materials.Find(m => m.Id == body.Id);
            if (material is null) return Fail(404, "Расходник не найден.");
            // kol is the amount used up (previous stock minus the new one), negative when stock was added.
            if (!decimal.TryParse(body.Kol?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var used))
                return Fail(400, "Количество должно быть числом.");
            if (material.Stock - used < 0) return Fail(400, "Остаток не может быть меньше нуля.");
            material.Stock -= used;
            CheckPurchases(data);
            return Results.NoContent();
        }));

        // Candle composition (SostavSvechPage).
        app.MapGet("sostav/reading", (HttpContext http, string? mode) => Run(http, "CP", TabLevel.Read, mode, (data, _) => Results.Json(new
        {
            rashodniki = data.Materials.Where(m => IngredientCategories.Contains(m.Category)).OrderBy(m => m.Id)
                .Select(m => new { id = m.Id, name = m.Name, categr = m.Category, metr = m.Metrica, stock = m.Stock }),
            categories = CategoriesJson(data)
        }, Json)));
        app.MapGet("sostav/readingtovari", (HttpContext http, string? mode, long idcategory) => Run(http, "CP", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Products.Where(p => p.CategoryId == idcategory).Select(p => ProductJson(data, p, http, zeros: false)), Json)));
        app.MapPost("sostav/addcandle", (HttpContext http, string? mode, int kolvocandle, string? name, long? idcategory, long? idtovara, List<CandleLine>? lines) =>
            Run(http, "CP", TabLevel.Edit, mode, (data, _) => SaveCandle(data, kolvocandle, name, idcategory, idtovara, lines)));

        // Catalog, prices and the product editor (PriceSvechPage, ProductCorrectionPage).
        app.MapGet("price/readingcategories", (HttpContext http, string? mode) => Run(http, "PR", TabLevel.Read, mode, (data, _) => Results.Json(CategoriesJson(data), Json)));
        app.MapGet("price/reading", (HttpContext http, string? mode, long? category, string? name) => Run(http, "PR", TabLevel.Read, mode, (data, _) =>
            Results.Json(data.Products
                .Where(p => (category is null or 0 || p.CategoryId == category)
                            && (string.IsNullOrWhiteSpace(name) || p.Name.Contains(name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                .OrderBy(p => p.Id)
                .Select(p => ProductJson(data, p, http, zeros: true)), Json)));
        app.MapGet("tovari/readingproduct", (HttpContext http, string? mode, long id) => Run(http, "PR", TabLevel.Read, mode, (data, _) =>
            data.Products.Find(p => p.Id == id) is { } product ? Results.Json(ProductJson(data, product, http, zeros: false), Json) : Fail(404, "Товар не найден.")));
        app.MapPost("tovari/updateproduct", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var uploads = new List<byte[]>();
            foreach (var file in form.Files.GetFiles("PhotoFiles"))
            {
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                uploads.Add(bytes.ToArray());
            }
            return Run(http, "PR", TabLevel.Edit, form["mode"], (data, _) => UpdateProduct(data, form, uploads, http));
        });
        app.MapGet("product-photos/{name}", (string name) =>
        {
            lock (Gate) return Shared.ProductPhotos.TryGetValue(name, out var photo) ? Results.Bytes(photo, "image/jpeg") : Results.NotFound();
        });
        app.MapPost("documents/generate", (HttpContext http, DocumentBody body) => Run(http, "PR", TabLevel.Read, body.Mode, (data, _) =>
        {
            if (body.Type != "Label23x45") return Fail(400, $"Неизвестный документ: {body.Type}.");
            var product = data.Products.Find(p => p.Id == body.Id);
            if (product is null) return Fail(404, "Товар не найден.");
            // A label 45 x 23 mm (128 x 65 pt): name, article and the EAN-13 digits.
            return Results.File(Pdf(128, 65, 6, [product.Name, "Арт. " + product.Articul, product.Barcode ?? ""]), "application/pdf",
                $"label-{product.Id}.pdf");
        }));
        app.MapGet("price/site-target-settings", (HttpContext http) => Run(http, "AD", TabLevel.Read, null, (data, _) => Results.Json(data.SiteTarget, Json)));
        app.MapPut("price/site-target-settings", (HttpContext http, SiteTargetSettings body) => Run(http, "AD", TabLevel.Edit, null, (data, _) =>
        {
            if (body.SiteMonthlyCost + body.MailMonthlyCost + body.AdvertisingMonthlyBudget > 0 && body.ProjectedUnitsPerMonth is not > 0)
                return Results.Text("Укажите план товаров в месяц: на него распределяются месячные расходы.", statusCode: 400);
            if (body.AdvertisingPerOrder + body.DeliveryShopPerOrder > 0 && body.ExpectedUnitsPerOrder is not > 0)
                return Results.Text("Укажите среднее число товаров в заказе: на него распределяются расходы на заказ.", statusCode: 400);
            if (body.AcquiringPct + body.TaxPct >= 100) return Results.Text("Эквайринг и налог вместе должны быть меньше 100 %.", statusCode: 400);
            data.SiteTarget = body;
            var priced = data.Products.Where(p => p.Prime is not null).ToList();
            foreach (var product in priced) product.Website = body.PriceFor(product.Prime!.Value);
            return Results.Json(new { recalculated = priced.Count }, Json);
        }));

        // Finished-goods stock and write-off (SkladSvechPage).
        app.MapGet("skladsvech/skladyandcategorii", (HttpContext http, string? mode) => Run(http, "PS", TabLevel.Read, mode, (data, _) =>
            Results.Json(new { skladyNames = WarehousesJson(data, false), categories = CategoriesJson(data) }, Json)));
        app.MapGet("skladsvech/readingostatki", (HttpContext http, string? mode, long? idsklada, long? category_id) => Run(http, "PS", TabLevel.Read, mode, (data, _) =>
        {
            // One row per product and warehouse: every active warehouse, and an inactive one where a row exists.
            var rows = from p in data.Products
                       where category_id is null or 0 || p.CategoryId == category_id
                       from w in data.Warehouses
                       where (idsklada is null or 0 || w.Id == idsklada) && (w.Activ || data.Stock.Exists(s => s.ProductId == p.Id && s.WarehouseId == w.Id))
                       let row = StockOf(data, p.Id, w.Id)
                       select new
                       {
                           idTovara = p.Id, tovarName = p.Name, idOstatka = row.Id, ostatok = row.Quantity, idSklada = w.Id, skladName = w.Name,
                           categoryName = data.Categories.Find(c => c.Id == p.CategoryId)?.Name
                       };
            return Results.Json(rows.ToList(), Json);
        }));
        app.MapPost("skladsvech/spisanies", (HttpContext http, WriteOffBody body) => Run(http, "PS", TabLevel.Edit, body.Mode, (data, session) =>
        {
            var row = data.Stock.Find(s => s.Id == body.OstatokId);
            if (row is null) return Fail(404, "Остаток не найден.");
            if (body.Quantity <= 0) return Results.Text("Количество к списанию должно быть больше нуля.", statusCode: 400);
            if (body.Quantity > row.Quantity) return Results.Text($"Недостаточно товара: на складе {row.Quantity} шт.", statusCode: 400);
            row.Quantity -= body.Quantity;
            data.WriteOffs.Add(new StockWriteOff(NextId(data.WriteOffs, w => w.Id), row.ProductId, row.WarehouseId, body.Quantity, DateTimeOffset.UtcNow, session.User.Name));
            return Results.NoContent();
        }));

        // Warehouses (DopPages.SkladyPage, DopPages.AddSklad; the sale and shipment pages list them too).
        app.MapGet("prodazi/skladynames", (HttpContext http, string? mode) => Run(http, null, TabLevel.Hidden, mode, (data, _) => Results.Json(WarehousesJson(data, false), Json)));
        app.MapGet("prodazi/skladynamesactive", (HttpContext http, string? mode) => Run(http, null, TabLevel.Hidden, mode, (data, _) => Results.Json(WarehousesJson(data, true), Json)));
        app.MapPut("administrirovanie/sklady/{id:long}", (HttpContext http, long id, string? mode, NameBody body) => Run(http, "AD", TabLevel.Edit, mode, (data, _) =>
        {
            var warehouse = data.Warehouses.Find(w => w.Id == id);
            if (warehouse is null) return Fail(404, "Склад не найден.");
            if (string.IsNullOrWhiteSpace(body.Name)) return Fail(400, "Укажите наименование склада.");
            warehouse.Name = body.Name.Trim();
            return Results.NoContent();
        }));
        // Stock, sales and contracts name the warehouse, so deleting only makes it inactive.
        app.MapDelete("administrirovanie/sklady/{id:long}", (HttpContext http, long id, string? mode) => Run(http, "AD", TabLevel.Edit, mode, (data, _) =>
        {
            var warehouse = data.Warehouses.Find(w => w.Id == id);
            if (warehouse is null) return Fail(404, "Склад не найден.");
            warehouse.Activ = false;
            return Results.NoContent();
        }));
        app.MapPost("administrirovanie/newsklad", (HttpContext http, string? mode, ContragentsBody body) => Run(http, null, TabLevel.Hidden, mode, (data, session) =>
            session.User.Level("AD") < TabLevel.Edit && session.User.Level("CT") < TabLevel.Edit ? Fail(403, "Недостаточно прав для этого раздела.") : NewSklad(data, body)));
    }

    private static object CategoriesJson(Data data) => data.Categories.OrderBy(c => c.Id).Select(c => new { id = c.Id, category = c.Name });

    private static object WarehousesJson(Data data, bool activeOnly) =>
        data.Warehouses.Where(w => !activeOnly || w.Activ).OrderBy(w => w.Id).Select(w => new { id = w.Id, name = w.Name, activ = w.Activ });

    /// <summary>A product as TovariDTO/PriceDTO read it; the price list (zeros) has no empty prices.</summary>
    private static object ProductJson(Data data, Product p, HttpContext http, bool zeros)
    {
        int? Price(int? value) => zeros ? value ?? 0 : value;
        return new
        {
            id = p.Id, idtovara = p.Id, category_id = p.CategoryId, category_name = data.Categories.Find(c => c.Id == p.CategoryId)?.Name,
            articul = p.Articul, name = p.Name, showcatalog = p.ShowCatalog, status = p.Status, description = p.Description,
            barcode = p.Barcode, ozonbarcode = p.OzonBarcode, slug = p.Slug, seotitle = p.SeoTitle, seodescription = p.SeoDescription,
            aroma = p.Aroma, aromadescription = p.AromaDescription, composition = p.CompositionText, wicktype = p.WickType,
            weightgrams = p.WeightGrams, packagewidthcm = p.PackageWidthCm, packageheightcm = p.PackageHeightCm,
            packagelengthcm = p.PackageLengthCm, packageweightgrams = p.PackageWeightGrams, volumeml = p.VolumeMl,
            burntimehours = p.BurnTimeHours, dimensions = p.Dimensions, containermaterial = p.ContainerMaterial,
            safetyinstructions = p.SafetyInstructions, packagecontents = p.PackageContents,
            prime = Price(p.Prime), retail = Price(p.Retail), marketplace = Price(p.Marketplace), wholesale = Price(p.Wholesale),
            website = p.Website,
            // Uploaded photos are stored by name and read back at this server's address.
            photos = p.Photos.Select(url => url.Contains("://") ? url : $"{http.Request.Scheme}://{http.Request.Host}/product-photos/{url}")
        };
    }

    /// <summary>
    /// Stores the composition of a new (name, idcategory) or existing (idtovara) candle and its cost price, and makes
    /// kolvo candles: their materials leave the materials warehouse and the candles go to the first active warehouse.
    /// </summary>
    private static IResult SaveCandle(Data data, int kolvo, string? name, long? idcategory, long? idtovara, List<CandleLine>? lines)
    {
        if (lines is not { Count: > 0 }) return Fail(400, "Не выбран ни один расходник.");
        if (kolvo < 0) return Fail(400, "Количество свечей не может быть отрицательным.");
        var composition = new List<(Material Material, decimal Amount)>();
        foreach (var line in lines)
        {
            var material = data.Materials.Find(m => m.Id == line.Id);
            if (material is null) return Fail(404, $"Расходник {line.Id} не найден.");
            if (!decimal.TryParse(line.EntryText?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
                return Fail(400, $"Укажите количество расходника «{material.Name}».");
            composition.Add((material, amount));
        }
        var product = idtovara is > 0 ? data.Products.Find(p => p.Id == idtovara) : null;
        if (idtovara is > 0 && product is null) return Fail(404, "Товар не найден.");
        if (product is null && string.IsNullOrWhiteSpace(name)) return Fail(400, "Укажите наименование свечи.");
        if (product is null && !data.Categories.Exists(c => c.Id == idcategory)) return Fail(400, "Выберите категорию свечи.");
        if (composition.FirstOrDefault(c => c.Material.Stock < c.Amount * kolvo) is { Material: not null } lack)
            return Fail(400, $"Не хватает «{lack.Material.Name}»: нужно {lack.Amount * kolvo:0.##}, на складе {lack.Material.Stock:0.##} {lack.Material.Metrica}.");
        var warehouse = data.Warehouses.Where(w => w.Activ).MinBy(w => w.Id);
        if (kolvo > 0 && warehouse is null) return Fail(400, "Нет активного склада для готовых свечей.");
        if (product is null)
        {
            data.Products.Add(product = new Product { Id = NextId(data.Products, p => p.Id), CategoryId = idcategory!.Value, Name = name!.Trim() });
        }
        var isNew = product.Prime is null;
        product.Composition = [.. composition.Select(c => new CompositionLine(c.Material.Id, c.Amount))];
        product.Prime = decimal.ToInt32(Math.Round(composition.Sum(c => c.Amount * c.Material.UnitCost), MidpointRounding.AwayFromZero));
        if (isNew && product.Retail is null)
        {
            // The older price list's rule: retail 2.5 × cost, marketplace 1.65 × retail, wholesale 2.2 × 1.04 × cost.
            product.Retail = (int)Math.Round(product.Prime.Value * 2.5m);
            product.Marketplace = (int)Math.Round(product.Retail.Value * 1.65m);
            product.Wholesale = (int)Math.Round(product.Prime.Value * 2.2m * 1.04m);
        }
        foreach (var (material, amount) in composition) material.Stock -= amount * kolvo;
        CheckPurchases(data);
        if (kolvo > 0) StockOf(data, product.Id, warehouse!.Id).Quantity += kolvo;
        return Results.Json(new { id = product.Id }, Json);
    }

    /// <summary>Applies the fields the editor sent (an empty value clears one) and, with GalleryJson, the photo list in its order.</summary>
    private IResult UpdateProduct(Data data, IFormCollection form, List<byte[]> uploads, HttpContext http)
    {
        var index = long.TryParse(form["Id"], out var id) ? data.Products.FindIndex(p => p.Id == id) : -1;
        if (index < 0) return Fail(404, "Товар не найден.");
        var product = data.Products[index].Copy();
        try
        {
            foreach (var (field, set) in ProductFields)
                if (form.TryGetValue(field, out var value))
                    set(product, string.IsNullOrWhiteSpace(value) ? null : value.ToString().Trim());
        }
        catch (FormatException)
        {
            return Fail(400, "Проверьте значения полей товара.");
        }
        if (string.IsNullOrEmpty(product.Name)) return Fail(400, "Укажите наименование товара.");
        if (!data.Categories.Exists(c => c.Id == product.CategoryId)) return Fail(400, "Категория не найдена.");
        if (form.TryGetValue("GalleryJson", out var galleryJson))
        {
            var gallery = JsonSerializer.Deserialize<List<GalleryItem>>(galleryJson.ToString(), Json) ?? [];
            if (gallery.Count > 8) return Fail(400, "В галерее не более 8 фотографий.");
            if (gallery.Any(g => g.UploadIndex is { } i && (i < 0 || i >= uploads.Count))) return Fail(400, "Фотография не загружена.");
            product.Photos = [.. gallery.Where(g => g.UploadIndex is not null || !string.IsNullOrWhiteSpace(g.ExistingUrl)).Select(g =>
            {
                if (g.UploadIndex is not { } upload) return g.ExistingUrl!.Trim();
                var name = $"{Guid.NewGuid():N}.jpg";
                Shared.ProductPhotos[name] = uploads[upload];
                return $"{http.Request.Scheme}://{http.Request.Host}/product-photos/{name}";
            })];
        }
        data.Products[index] = product;
        return Results.NoContent();
    }

    private static int? Int(string? value) => value is null ? null : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
    private static decimal? Dec(string? value) => value is null ? null : decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>The editor's form fields (ProductUpdateModel names) and how each is applied.</summary>
    private static readonly (string Field, Action<Product, string?> Set)[] ProductFields =
    [
        ("CategoryId", (p, v) => p.CategoryId = Int(v) ?? 0), ("Articul", (p, v) => p.Articul = v ?? ""), ("Name", (p, v) => p.Name = v ?? ""),
        ("ShowCatalog", (p, v) => p.ShowCatalog = bool.Parse(v ?? "")),
        ("Status", (p, v) => p.Status = v is "active" or "deactive" ? v : throw new FormatException()),
        ("Description", (p, v) => p.Description = v), ("Barcode", (p, v) => p.Barcode = v), ("OzonBarcode", (p, v) => p.OzonBarcode = v),
        ("Slug", (p, v) => p.Slug = v), ("SeoTitle", (p, v) => p.SeoTitle = v), ("SeoDescription", (p, v) => p.SeoDescription = v),
        ("Aroma", (p, v) => p.Aroma = v), ("AromaDescription", (p, v) => p.AromaDescription = v), ("Composition", (p, v) => p.CompositionText = v),
        ("WickType", (p, v) => p.WickType = v), ("WeightGrams", (p, v) => p.WeightGrams = Int(v)),
        ("PackageWidthCm", (p, v) => p.PackageWidthCm = Dec(v)), ("PackageHeightCm", (p, v) => p.PackageHeightCm = Dec(v)),
        ("PackageLengthCm", (p, v) => p.PackageLengthCm = Dec(v)), ("PackageWeightGrams", (p, v) => p.PackageWeightGrams = Int(v)),
        ("VolumeMl", (p, v) => p.VolumeMl = Int(v)), ("BurnTimeHours", (p, v) => p.BurnTimeHours = Dec(v)),
        ("Dimensions", (p, v) => p.Dimensions = v), ("ContainerMaterial", (p, v) => p.ContainerMaterial = v),
        ("SafetyInstructions", (p, v) => p.SafetyInstructions = v), ("PackageContents", (p, v) => p.PackageContents = v),
        ("Retail", (p, v) => p.Retail = Int(v)), ("Marketplace", (p, v) => p.Marketplace = Int(v)), ("Wholesale", (p, v) => p.Wholesale = Int(v)),
        ("Website", (p, v) => p.Website = Dec(v)),
    ];

    /// <summary>
    /// A new warehouse: its counterparty, a contract with it («Комиссия» when the form names no type: goods kept at
    /// a counterparty) and, for a commission contract, the warehouse itself. Answers with the contract as a PDF.
    /// </summary>
    private static IResult NewSklad(Data data, ContragentsBody body)
    {
        if (string.IsNullOrWhiteSpace(body.name)) return Fail(400, "Укажите наименование контрагента.");
        var counterparty = new Counterparty
        {
            Id = NextId(data.Counterparties, c => c.Id), Type = body.type, Name = body.name.Trim(), Inn = body.inn, Ogrn = body.ogrn, Kpp = body.kpp,
            IsNpd = body.isnpd, IsTransportCompany = body.is_transport_company, PostalCode = body.postalcode, Region = body.region, City = body.city,
            Street = body.street, Building = body.building, Office = body.office, PostalAddress = body.postaladdress, Phone = body.phone,
            Email = body.email, Signatory = body.signatory, SignatoryPosition = body.signatoryposition, Docum = body.docum, BankName = body.bankname,
            BankAccount = body.bankaccount, Bik = body.bik, CorrespondentAccount = body.correspondentaccount, Comment = body.comment
        };
        var contractId = NextId(data.Contracts, c => c.Id);
        var contract = new Contract
        {
            Id = contractId, CounterpartyId = counterparty.Id, Type = string.IsNullOrWhiteSpace(body.contracttype) ? "Комиссия" : body.contracttype,
            Status = "На подписании", Number = string.IsNullOrWhiteSpace(body.contract) ? $"{contractId}/{DateTime.Today:yyyy}" : body.contract,
            Date = string.IsNullOrWhiteSpace(body.contractdate) ? DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : body.contractdate,
            City = body.contractcity ?? body.city
        };
        if (contract.Type == "Комиссия")
        {
            var warehouse = new Warehouse { Id = NextId(data.Warehouses, w => w.Id), Name = counterparty.Name };
            data.Warehouses.Add(warehouse);
            contract.WarehouseId = warehouse.Id;
        }
        data.Counterparties.Add(counterparty);
        data.Contracts.Add(contract);
        return ContractDocument(data, contract, "contract");
    }

    private static readonly Encoding Cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;

    /// <summary>
    /// The font's widths for its codes 32-255 (in 1/1000 of the size): Helvetica's own for its Latin glyphs, the Cyrillic
    /// letters at the widths of their shapes, so that a viewer sets the letters side by side.
    /// </summary>
    private const string Widths =
        "278 278 355 556 556 889 667 191 333 333 389 584 278 333 278 278 556 556 556 556 556 556 556 556 556 " +
        "556 278 278 584 584 584 556 1015 667 667 722 722 667 611 778 722 278 500 667 556 833 722 778 667 778 " +
        "722 667 611 722 667 944 667 667 611 278 278 278 469 556 333 556 556 500 556 556 278 556 556 222 222 " +
        "500 222 833 556 556 556 556 333 500 278 556 500 722 500 500 500 334 260 334 584 0 556 0 222 556 333 " +
        "1000 556 556 333 1000 667 333 1000 0 611 0 0 222 222 333 333 350 556 1000 584 1000 500 333 944 0 500 " +
        "667 278 333 556 556 556 556 260 556 667 737 370 556 584 333 737 333 400 584 333 333 333 556 537 278 " +
        "556 1000 365 556 834 834 834 611 667 667 667 556 722 667 944 611 722 722 667 667 833 722 778 722 667 " +
        "722 611 667 833 667 722 667 944 944 778 889 667 722 1000 722 556 556 500 389 556 556 722 500 556 556 " +
        "500 556 667 556 556 556 556 500 444 500 833 500 556 500 833 833 611 722 500 500 778 556";

    /// <summary>An A4 page of text lines: the renderer's stand-in for acts, reports and other documents.</summary>
    public static byte[] Pdf(IEnumerable<string> lines) => Pdf(595, 842, 10, lines);

    /// <summary>
    /// The renderer's stand-in: a one-page PDF (width x height pt) with these lines in Helvetica; Russian text is
    /// written in Windows-1251 with the Cyrillic glyph names; «×», which Windows-1251 lacks, takes its unused code 0x98.
    /// </summary>
    public static byte[] Pdf(double width, double height, double fontSize, IEnumerable<string> lines)
    {
        lines = lines.Select(line => line.Replace("₽", "руб.").Replace('×', '\u0098'));
        var text = new StringBuilder(FormattableString.Invariant($"BT /F1 {fontSize} Tf {fontSize * 1.25} TL 4 {height - fontSize - 4} Td"));
        foreach (var line in lines) text.Append(" (").Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*");
        var content = Cp1251.GetBytes(text.Append(" ET").ToString());
        var cyrillic = string.Join(" ", Enumerable.Range(0x410, 64).Select(c => $"/uni{c:X4}"));
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
            $"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /FirstChar 32 /LastChar 255 /Widths [{Widths}] /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [152 /multiply 168 /uni0401 184 /uni0451 185 /uni2116 192 {cyrillic}] >> >>",
            $"<< /Length {content.Length} >>\nstream\n"
        ];
        using var pdf = new MemoryStream();
        void Write(string s) => pdf.Write(Encoding.ASCII.GetBytes(s));
        var offsets = new List<long>();
        Write("%PDF-1.4\n");
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n{objects[i]}");
            if (i == objects.Length - 1) { pdf.Write(content); Write("\nendstream"); }
            Write("\nendobj\n");
        }
        var xref = pdf.Position;
        Write($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n{string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))}");
        Write($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }
}

/// <summary>The «Создание договора» form as the app posts it (ContragentsModel: its JSON names).</summary>
public sealed class ContragentsBody
{
    public string? type { get; set; }
    public string? name { get; set; }
    public string? inn { get; set; }
    public string? ogrn { get; set; }
    public string? kpp { get; set; }
    public bool isnpd { get; set; }
    public bool is_transport_company { get; set; }
    public string? postalcode { get; set; }
    public string? region { get; set; }
    public string? city { get; set; }
    public string? street { get; set; }
    public string? building { get; set; }
    public string? office { get; set; }
    public string? postaladdress { get; set; }
    public string? phone { get; set; }
    public string? email { get; set; }
    public string? contracttype { get; set; }
    public string? contractcity { get; set; }
    public string? contract { get; set; }
    public string? contractdate { get; set; }
    public string? signatory { get; set; }
    public string? signatoryposition { get; set; }
    public string? docum { get; set; }
    public string? bankname { get; set; }
    public string? bankaccount { get; set; }
    public string? bik { get; set; }
    public string? correspondentaccount { get; set; }
    public string? comment { get; set; }
}

public sealed partial class Product
{
    public string? Slug { get; set; }
    public string? SeoTitle { get; set; }
    public string? SeoDescription { get; set; }
    public string? Aroma { get; set; }
    public string? AromaDescription { get; set; }
    /// <summary>The composition as the catalog describes it (text); Composition holds the materials.</summary>
    public string? CompositionText { get; set; }
    public string? WickType { get; set; }
    public int? WeightGrams { get; set; }
    public decimal? PackageWidthCm { get; set; }
    public decimal? PackageHeightCm { get; set; }
    public decimal? PackageLengthCm { get; set; }
    public int? PackageWeightGrams { get; set; }
    public int? VolumeMl { get; set; }
    public decimal? BurnTimeHours { get; set; }
    public string? Dimensions { get; set; }
    public string? ContainerMaterial { get; set; }
    public string? SafetyInstructions { get; set; }
    public string? PackageContents { get; set; }

    public Product Copy() => (Product)MemberwiseClone();
}

/// <summary>Finished goods written off from a warehouse (списание).</summary>
public sealed record StockWriteOff(long Id, long ProductId, long WarehouseId, int Quantity, DateTimeOffset At, string User);

/// <summary>The site's target margin settings (SiteTargetSettingsModel) and the site price they give.</summary>
public sealed class SiteTargetSettings
{
    public decimal AcquiringPct { get; set; }
    public decimal TaxPct { get; set; }
    public decimal TargetProfit { get; set; }
    public decimal ExtraFixedPerUnit { get; set; }
    public decimal RoundStep { get; set; }
    public decimal SiteMonthlyCost { get; set; }
    public decimal MailMonthlyCost { get; set; }
    public decimal AdvertisingMonthlyBudget { get; set; }
    public decimal? ProjectedUnitsPerMonth { get; set; }
    public decimal AdvertisingPerOrder { get; set; }
    public decimal DeliveryShopPerOrder { get; set; }
    public decimal? ExpectedUnitsPerOrder { get; set; }

    /// <summary>
    /// Unit cost = prime + extra per unit + monthly costs over the monthly plan + per-order costs over the units of an
    /// order; price = (cost + profit) / (1 − (acquiring + tax) / 100), rounded up to the step (whole rubles at least).
    /// </summary>
    public decimal PriceFor(int prime)
    {
        var cost = prime + ExtraFixedPerUnit
                   + (ProjectedUnitsPerMonth is > 0 ? (SiteMonthlyCost + MailMonthlyCost + AdvertisingMonthlyBudget) / ProjectedUnitsPerMonth.Value : 0)
                   + (ExpectedUnitsPerOrder is > 0 ? (AdvertisingPerOrder + DeliveryShopPerOrder) / ExpectedUnitsPerOrder.Value : 0);
        var step = Math.Max(RoundStep, 1);
        return Math.Ceiling((cost + TargetProfit) / (1 - (AcquiringPct + TaxPct) / 100) / step) * step;
    }
}
