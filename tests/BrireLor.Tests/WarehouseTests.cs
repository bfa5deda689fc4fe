/*
 * Drives the app's warehouse, catalog, stock and administration pages through the Ui helper (Open,
 * Pick, Set, Tap, Answer, Show), then checks both the rendered page text and the records in Store.
 * Most tests read the "work" data through Work after acting, so each assertion sees the state the
 * server wrote. Small helpers fill repeated forms: FillCandle completes the composition wizard,
 * OpenWarehouses reaches the warehouse list, and Photo writes a test image for upload. The scanner
 * test starts an external socat process and sets environment variables, and clears them in finally
 * so later tests do not inherit them.
 */
using System.Diagnostics;
using BrireLor.Backend;
using BrireLor.Services;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;
using Xunit;

namespace BrireLor.Tests;

/// <summary>
/// The warehouse and catalog area: materials, candle composition, catalog and product editor, finished-goods
/// stock, warehouses and the scanner port (seed: wax, fragrance, glass, wick; «Лаванда» and «Кедр» in two warehouses).
/// </summary>
public class WarehouseTests : AppTest
{
    /// <summary>
    /// Looked up again on every access rather than cached, so each assertion reads the store's
    /// current state; the null-forgiving operator assumes the "work" key exists.
    /// </summary>
    private static Store.Data Work => Store.For("work")!;

    /// <summary>
    /// Writes a solid coral PNG of the given size to one fixed path in DataFolder, so each call
    /// overwrites the previous image.
    /// </summary>
    private string Photo(int width, int height)
    {
        var path = Path.Combine(DataFolder, "photo.png");
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Coral);
        using (var file = File.Create(path)) bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        return path;
    }

    // ---- Materials warehouse ----

    [Fact]
    public void BrowsesMaterialsByCategoryAndName()
    {
        Open("Склад расходников");
        // The table starts empty until a category is picked.
        Assert.Contains("SkladTable: 0 шт.", Ui.Show());
        Ui.Pick("Categor", "Фитили");
        Assert.Contains("4. Хлопковый фитиль", Ui.Show());
        // A one-letter query finds nothing, while "ХЛОП" below matches the cotton wick despite the
        // different case.
        Ui.Set("SearchBar", "х");
        Assert.Contains("SkladTable: 0 шт.", Ui.Show());
        Ui.Set("SearchBar", "ХЛОП");
        Assert.Contains("SkladTable: 1 шт.", Ui.Show());
        // The search stays within the chosen category, so wax is not found while «Фитили» is
        // selected.
        Ui.Set("SearchBar", "воск");
        Assert.Contains("SkladTable: 0 шт.", Ui.Show());
    }

    [Fact]
    public void CorrectsAMaterialsStock()
    {
        Open("Склад расходников");
        Ui.Pick("Categor", "Воск");
        // Row 0 of the «Воск» category is the material with Id 1, whose current stock of 20000 is
        // the editable cell's name.
        Ui.Tap("SkladTable#0/Изменить остаток");
        Ui.Set("SkladTable#0/20000", "19500");
        Ui.Tap("SkladTable#0/Сохранить");
        Expect("Остаток изменён");
        Assert.Equal(19500, Work.Materials.Single(m => m.Id == 1).Stock);
        // After saving, the row returns to its read-only state with the edit button shown again.
        Assert.Contains("[Изменить остаток]", Ui.Show());
    }

    [Fact]
    public void AddsANewMaterialAndReplenishesAnExistingOne()
    {
        Open("Склад расходников");
        // Opens the add-material popup, which stays open across both additions until «✕» closes
        // it.
        Ui.Tap("[]");
        // Each call fills all five fields and expects the success status; a missing field would
        // give the failure status instead (see the next test).
        void Add(string category, string name, string quantity, string unit, string price)
        {
            Ui.Pick("Selectcategory", category);
            Ui.Set("Name", name);
            Ui.Set("Kol", quantity);
            Ui.Pick("Metrica", unit);
            Ui.Set("Pri", price);
            Ui.Tap("Добавить");
            Assert.Equal("Данные успешно внесены ✅", Status());
        }
        Add("Фитили", "Деревянный фитиль", "100", "штуки", "1200");
        Add("Воск", "Соевый воск", "1000", "граммы", "1000");
        Ui.Tap("✕");
        var wick = Work.Materials.Single(m => m.Name == "Деревянный фитиль");
        // The unit cost is price over quantity: 1200 for 100 pieces gives 12.
        Assert.Equal(("Фитили", "штуки", 100m, 12m), (wick.Category, wick.Metrica, wick.Stock, wick.UnitCost));
        var wax = Work.Materials.Single(m => m.Id == 1);
        // Adding 1000 g for 1000 to the existing wax raises stock from 20000 to 21000; the
        // expected unit cost is the total value 13000 spread over those 21000 g.
        Assert.Equal((21000m, 13000m / 21000), (wax.Stock, wax.UnitCost));
        Ui.Pick("Categor", "Фитили");
        // The new wick is numbered 5 because it is the fifth material overall.
        Assert.Contains("5. Деревянный фитиль", Ui.Show());
    }

    [Fact]
    public void ThePopupKeepsAMaterialWithoutQuantity()
    {
        Open("Склад расходников");
        Ui.Tap("[]");
        Ui.Pick("Selectcategory", "Иное");
        Ui.Set("Name", "Сургуч");
        Ui.Pick("Metrica", "граммы");
        Ui.Set("Pri", "300");
        Ui.Tap("Добавить");
        // Without a quantity the popup reports missing data and the material count stays at the
        // seeded 4.
        Assert.Equal("Не хватает данных ❌", Status());
        Assert.Equal(4, Work.Materials.Count);
    }

    // ---- Candle composition ----

    private void FillCandle(string category, string candle, string count, params (string Tab, string Amount)[] materials)
    {
        Ui.Pick("PickerCategory", category);
        Ui.Pick("PickerCandle", candle);
        // Only a new product needs a name; an existing candle keeps its own.
        if (candle == "Новый товар") Ui.Set("EntryName", "Свеча «Бергамот» 200 мл");
        Ui.Set("EntryCount", count);
        // Each tuple opens a material tab, switches on that tab's first material and enters the
        // amount per candle.
        foreach (var (tab, amount) in materials)
        {
            Ui.Tap(tab);
            Ui.Check("GroupItemCollection#0/MaterialSwitch", true);
            Ui.Set("GroupItemCollection#0/MaterialAmount", amount);
        }
        Ui.Tap("Завершить");
    }

    [Fact]
    public void SavesANewCandleThatTheCatalogAndStockList()
    {
        Open("Состав свечей");
        Assert.Contains("[Данные свечи]", Ui.Show());
        FillCandle("контейнерные свечи", "Новый товар", "10", ("Воск", "180"), ("Отдушки", "14,5"), ("Контейнеры", "1"));
        var summary = Ui.Show();
        Assert.Contains("CandleNameLable: Свеча «Бергамот» 200 мл", summary);
        Assert.Contains("2. Отдушка «Лаванда» - 14,5 граммы", summary);
        Ui.Tap("Сохранить и выйти");
        Assert.Equal("Добавление свечи успешно!", Status());
        // After saving, the form is reset, so the category picker is empty again.
        Assert.Contains("Picker PickerCategory: — ", Ui.Show());

        var candle = Work.Products.Single(p => p.Name == "Свеча «Бергамот» 200 мл");
        // The new candle lands in category 1, and its prime cost is computed by the server from
        // the chosen materials.
        Assert.Equal((1L, 221), (candle.CategoryId, candle.Prime));
        Assert.Equal(new CompositionLine[] { new(1, 180), new(2, 14.5m), new(3, 1) }, candle.Composition);
        // The count of 10 becomes finished stock in warehouse 1.
        Assert.Equal(10, Store.StockOf(Work, candle.Id, 1).Quantity);
        // Each material drops by amount × count: wax 20000 − 180·10 = 18200, fragrance by 14.5·10
        // = 145, containers by 1·10 = 10.
        Assert.Equal(new[] { 18200m, 1855m, 140m }, Work.Materials.Take(3).Select(m => m.Stock));
        Ui.Open("Каталог");
        Assert.Contains("Свеча «Бергамот» 200 мл", Ui.Show());
        Ui.Open("Остатки");
        Assert.Contains("Свеча «Бергамот» 200 мл", Ui.Show());
    }

    [Fact]
    public void ChangesTheCompositionOfAnExistingCandle()
    {
        Open("Состав свечей");
        // A count of 0 changes only the recipe, with no production.
        FillCandle("контейнерные свечи", "Свеча «Лаванда» 200 мл", "0", ("Воск", "200"), ("Контейнеры", "1"));
        Ui.Tap("Сохранить и выйти");
        Assert.Equal("Добавление свечи успешно!", Status());
        var candle = Work.Products.Single(p => p.Id == 1);
        Assert.Equal(new CompositionLine[] { new(1, 200), new(3, 1) }, candle.Composition);
        // The composition and prime cost change, while the retail price of 990 and the stock of 40
        // are untouched.
        Assert.Equal((175, 990, 40), (candle.Prime, candle.Retail, Store.StockOf(Work, 1, 1).Quantity));
        Assert.Equal(2, Work.Products.Count);
    }

    [Theory]
    [InlineData("10", false)] // no material chosen: the page sends nothing
    [InlineData("1000", true)] // 180 kg of wax, 20 kg in stock: the server refuses
    public void ACandleThatCannotBeMadeIsNotAdded(string count, bool withWax)
    {
        Open("Состав свечей");
        // With withWax false the materials array is empty, so no tab is touched.
        FillCandle("контейнерные свечи", "Новый товар", count, withWax ? [("Воск", "180")] : []);
        Ui.Tap("Сохранить и выйти");
        Assert.Contains("Свеча не добавлена", Status());
        Assert.Equal(2, Work.Products.Count);
        // A failed save leaves wax at its seeded 20000 in both cases.
        Assert.Equal(20000, Work.Materials[0].Stock);
    }

    [Fact]
    public void ACandleNeedsItsDataFirst()
    {
        Open("Состав свечей");
        // Finishing with an empty first tab must block the save.
        Ui.Tap("Завершить");
        Ui.Tap("Сохранить и выйти");
        Expect("Пожалуйста, заполните все данные на первой вкладке.");

        // A candle chosen in one category is dropped when the category changes.
        Ui.Tap("TabsCollection#0/Данные свечи");
        FillCandle("контейнерные свечи", "Свеча «Лаванда» 200 мл", "1", ("Воск", "50"));
        Ui.Tap("TabsCollection#0/Данные свечи");
        // Switching to «диффузоры» clears the lavender candle chosen under the container category,
        // so the first tab is incomplete again.
        Ui.Pick("PickerCategory", "диффузоры");
        Ui.Tap("Завершить");
        Ui.Tap("Сохранить и выйти");
        Expect("Пожалуйста, заполните все данные на первой вкладке.");
        // No material was consumed by either refused attempt.
        Assert.Equal(20000, Work.Materials[0].Stock);
    }

    // ---- Catalog and product editor ----

    [Fact]
    public void ListsAndFiltersTheCatalog()
    {
        Open("Каталог");
        var shown = Ui.Show();
        Assert.Contains("PriceTable: 2 шт.", shown);
        Assert.Contains("Артикул: CS-LAV-200", shown);
        // A single letter again filters everything out, while the full word below matches one
        // product.
        Ui.Set("SearchBar", "Л");
        Assert.Contains("PriceTable: 0 шт.", Ui.Show());
        Ui.Set("SearchBar", "лаванда");
        Assert.Contains("PriceTable: 1 шт.", Ui.Show());
        Ui.Pick("Categor", "диффузоры");
        // The search text still applies after the category changes, so no diffuser matches
        // «лаванда».
        Assert.Contains("Товары не найдены", Ui.Show());
        Ui.Set("SearchBar", "");
        Assert.Contains("Диффузор «Кедр» 100 мл", Ui.Show());
    }

    [Fact]
    public void OpensTheProductLabel()
    {
        Open("Каталог");
        // Tapping the barcode cell of row 0 generates the label PDF and has the host open it.
        Ui.Tap("PriceTable#0/4601234567893");
        // Takes the one "opened file: " line the host printed and strips the prefix to get the PDF
        // path.
        var opened = Assert.Single(Ui.Host.Printed, p => p.StartsWith("opened file: "))["opened file: ".Length..];
        // Latin1 maps every byte to one character, so binary PDF content reads without decoding
        // errors.
        var pdf = File.ReadAllText(opened, System.Text.Encoding.Latin1);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("(4601234567893)", pdf);
        Assert.Contains("CS-LAV-200", pdf);
    }

    [Fact]
    public void EditsAProductAndUploadsAPhoto()
    {
        Open("Каталог");
        Ui.Tap("PriceTable#0/[]");
        var shown = Ui.Show();
        Assert.Contains("ArticleEntry: \"CS-LAV-200\"", shown);
        Assert.Contains("PrimeEntry: \"240\"", shown);
        // Queues the image that the host's file picker will return when the add-photos button is
        // tapped.
        Ui.Host.FilesToPick.Enqueue(Photo(1600, 1200));
        Ui.Tap("AddPhotosButton");
        Ui.Set("NameEntry", "Свеча «Лаванда» 250 мл");
        // The padded value is stored trimmed, as the assertion on OzonBarcode shows.
        Ui.Set("OzonBarcodeEntry", " OZ-7788 ");
        // Focusing the entry marks the barcode as typed from the keyboard rather than scanned.
        Ui.Tap("OzonBarcodeEntry");
        Ui.Set("RetailEntry", "1050");
        shown = Ui.Show();
        Assert.Contains("PhotoCounterLabel: Фото 1 из 1", shown);
        Assert.Contains("OzonScannerStatusLabel: Штрихкод введён с клавиатуры", shown);
        Ui.Tap("SaveButton");
        Expect("Товар успешно сохранён.");

        // A successful save returns to the catalog page, which shows the new retail price.
        Assert.Equal("PriceSvechPage", Ui.CurrentPage?.GetType().Name);
        Assert.Contains("1050 ₽", Ui.Show());
        var product = Work.Products.Single(p => p.Id == 1);
        // The product's own barcode is unchanged by the edit.
        Assert.Equal(("Свеча «Лаванда» 250 мл", "OZ-7788", 1050, "4601234567893"), (product.Name, product.OzonBarcode, product.Retail, product.Barcode));
        var url = Assert.Single(product.Photos);
        Assert.StartsWith(ServerAddress + "product-photos/", url);
        using var http = new HttpClient();
        // Downloads the uploaded photo from the server: the 1600×1200 source comes back as
        // 1000×750, keeping the 4:3 ratio.
        using var jpeg = SKBitmap.Decode(http.GetByteArrayAsync(url).GetAwaiter().GetResult());
        Assert.Equal((1000, 750), (jpeg.Width, jpeg.Height));
    }

    [Fact]
    public void TakesTheOzonBarcodeFromTheComScanner()
    {
        // A socat pseudo-terminal pair stands in for the scanner: the app reads one end, the driver writes the other.
        var scanner = Path.Combine(DataFolder, "scanner");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={scanner} pty,raw,echo=0,link={scanner}-feed");
        // The app side is pointed at one end of the pair and the test driver at the feed end.
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER_PORT", scanner);
        Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER", scanner + "-feed");
        try
        {
            // socat creates its links asynchronously, so the test waits up to five seconds for the
            // feed end to exist.
            SpinWait.SpinUntil(() => File.Exists(scanner + "-feed"), 5000);
            Open("Администрирование");
            Ui.Tap("Порт сканера");
            Ui.Pick("PortPicker", scanner);
            Ui.Tap("Сохранить и запустить");
            // Dismisses the confirmation shown after the port is saved and started.
            Ui.Answer("OK");
            Ui.Open("Каталог");
            Ui.Tap("PriceTable#0/Открыть");
            // Writes the barcode into the feed end; the app reads it from the port and fills the
            // open product's Ozon barcode.
            Ui.Scan("4650001112223");
            var shown = Ui.Show();
            Assert.Contains("Считано через COM: 4650001112223", shown);
            Assert.Contains("OzonBarcodeEntry: \"4650001112223\"", shown);
        }
        finally
        {
            // Stops the scanner service if the app was started, then clears both variables and
            // kills socat regardless of how the test ended.
            Ui?.Host.MauiApp.Services.GetService<SerialScannerService>()?.Stop();
            Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER_PORT", null);
            Environment.SetEnvironmentVariable("BRIRELOR_HOST_SCANNER", null);
            socat.Kill();
        }
    }

    [Fact]
    public void ReordersAndDeletesPhotos()
    {
        string[] photos = [ServerAddress + "product-photos/a.jpg", ServerAddress + "product-photos/b.jpg"];
        // Store.Gate guards the shared data while the seed photos are replaced directly.
        lock (Store.Gate) Work.Products[0].Photos = [.. photos];
        Open("Каталог");
        Ui.Tap("PriceTable#0/[]");
        // Moving the first photo right gives the order b, a with a still selected, now shown as 2
        // of 2.
        Ui.Tap("MovePhotoRightButton");
        Assert.Contains("PhotoCounterLabel: Фото 2 из 2", Ui.Show());
        Ui.Tap("DeletePhotoButton");
        // Confirming deletes the selected a.jpg, so only b.jpg is saved.
        Expect("Удалить выбранную фотографию из галереи?", "Удалить");
        Ui.Tap("SaveButton");
        Expect("Товар успешно сохранён.");
        Assert.Equal(new[] { photos[1] }, Work.Products[0].Photos);
    }

    /// <summary>
    /// Each row spoils or leaves unchanged one field; the save must be refused with the given
    /// message.
    /// </summary>
    [Theory]
    [InlineData("PackageWidthCmEntry", "10", "Заполните все четыре параметра упаковки.")]
    [InlineData("WeightGramsEntry", "-5", "Проверьте вес, размеры")]
    [InlineData("RetailEntry", "", "Заполните все три цены продажи.")]
    [InlineData("WebsiteEntry", "", "Нельзя оставлять цену сайта пустой.")]
    [InlineData("NameEntry", " Свеча «Лаванда» 200 мл ", "Изменений нет.")]
    public void TheEditorSavesNothingUntilTheProductIsRight(string field, string value, string message)
    {
        Open("Каталог");
        Ui.Tap("PriceTable#0/[]");
        Ui.Set(field, value);
        Ui.Tap("SaveButton");
        Expect(message);
        // A refused save keeps the editor open and leaves both prices at 990.
        Assert.Equal("ProductCorrectionPage", Ui.CurrentPage?.GetType().Name);
        Assert.Equal((990, 990m), (Work.Products[0].Retail, Work.Products[0].Website));
    }

    [Fact]
    public void RecalculatesTheSitePrices()
    {
        Open("Каталог");
        // Opens the site pricing settings, whose acquiring rate starts at 0.
        Ui.Tap("SiteSettingsToggle");
        Assert.Contains("AcquiringEntry: \"0\"", Ui.Show());
        foreach (var (entry, value) in new[] { ("AcquiringEntry", "3"), ("TaxEntry", "6"), ("ProfitEntry", "300"), ("RoundingEntry", "10"), ("SiteMonthlyEntry", "5000") })
            Ui.Set(entry, value);
        Ui.Tap("SiteSettingsSave");
        Expect("Пересчитать цены сайта?", "Пересчитать");
        // Without a monthly unit plan the recalculation stops before changing any price.
        Expect("Укажите план товаров в месяц");
        Assert.Equal(990m, Work.Products[0].Website);

        Ui.Set("ProjectedUnitsEntry", "100");
        Ui.Tap("SiteSettingsSave");
        Expect("Пересчитать цены сайта?", "Пересчитать");
        Expect("Пересчитано цен сайта: 2.");
        // (240 + 5000 / 100 + 300) / (1 − 9 %) = 648.35 → 650; the diffuser's 725.27 → 730.
        Assert.Equal(new decimal?[] { 650, 730 }, Work.Products.Select(p => p.Website));
        // The plan entered for the successful run is saved with the site target.
        Assert.Equal(100m, Work.SiteTarget.ProjectedUnitsPerMonth);
        Assert.Contains("650,00 ₽", Ui.Show());
    }

    // ---- Finished-goods stock ----

    [Fact]
    public void ListsAndFiltersTheStock()
    {
        Open("Остатки");
        // The seed holds 4 stock rows over both warehouses, totalling 71 units.
        Assert.Contains("SummaryLabel: Всего: 4 позиций · 71 шт. на складах", Ui.Show());
        Ui.Pick("WarehousePicker", "Магазин на Невском");
        Assert.Contains("CountLabel: Показано: 2 позиций", Ui.Show());
        Ui.Check("OnlyAvailableSwitch", true);
        // The availability switch hides the warehouse's row that has no stock.
        Assert.Contains("CountLabel: Показано: 1 позиций", Ui.Show());
        Ui.Set("SearchEntry", "кедр");
        Assert.Contains("CountLabel: Показано: 0 позиций", Ui.Show());
        Ui.Tap("ResetButton");
        // Reset clears warehouse, switch and search together.
        Assert.Contains("CountLabel: Показано: 4 позиций", Ui.Show());
    }

    [Fact]
    public void WritesOffStock()
    {
        Open("Остатки");
        // Row 3 is the lavender candle in warehouse 1, holding 40 units.
        Ui.Tap("SkladTable#3/WriteOffButton");
        // The first prompt shows the available amount and is answered with the quantity to write
        // off.
        Expect("Доступно: 40 шт.", "5");
        Expect("Списать 5 шт.?", "Списать");
        Expect("Списано 5 шт. товара «Свеча «Лаванда» 200 мл».");
        Assert.Equal(35, Store.StockOf(Work, 1, 1).Quantity);
        var writeOff = Assert.Single(Work.WriteOffs);
        // The write-off is recorded with product, warehouse and quantity, and the stock drops 40 →
        // 35.
        Assert.Equal((1L, 1L, 5), (writeOff.ProductId, writeOff.WarehouseId, writeOff.Quantity));
        // The total falls from 71 to 66.
        Assert.Contains("66 шт. на складах", Ui.Show());
    }

    [Theory]
    [InlineData("admin", "50", "На складе только 40 шт.")]
    [InlineData("manager", "5", "Для списания нужны права редактирования остатков.")]
    public void WritesOffNoMoreThanTheStockAndOnlyWithTheRight(string login, string quantity, string message)
    {
        // Each login uses its own data set: admin works on "work", manager on "test".
        Open("Остатки", login, login == "admin" ? AdminPassword : ManagerPassword);
        Ui.Tap("SkladTable#3/WriteOffButton");
        // Only the admin gets the quantity prompt; the manager is stopped before it.
        if (login == "admin") Ui.Answer(quantity);
        Expect(message);
        // Neither case changes the stock of 40.
        Assert.Equal(40, Store.StockOf(Store.For(login == "admin" ? "work" : "test")!, 1, 1).Quantity);
    }

    // ---- Warehouses and the scanner port (administration) ----

    private void OpenWarehouses()
    {
        Open("Администрирование");
        Ui.Tap("Склады");
    }

    [Fact]
    public void RenamesAWarehouse()
    {
        OpenWarehouses();
        // Row 1 is the second warehouse, «Магазин на Невском» in the seed.
        Ui.Tap("SkladyView#1/Редактировать");
        Ui.Answer("Магазин на Литейном");
        Expect("Имя склада обновлено");
        Assert.Contains("Наименование: Магазин на Литейном", Ui.Show());
        Assert.Equal("Магазин на Литейном", Work.Warehouses[1].Name);
    }

    [Fact]
    public void DeletesAWarehouseOnlyWhenConfirmed()
    {
        OpenWarehouses();
        Ui.Tap("SkladyView#1/Удалить");
        // Cancelling leaves the warehouse active.
        Ui.Answer("Отменить");
        Assert.True(Work.Warehouses[1].Activ);
        Ui.Tap("SkladyView#1/Удалить");
        Ui.Answer("Удалить");
        Expect("Склад удалён");
        // Deleting only marks the warehouse inactive; the record stays.
        Assert.False(Work.Warehouses[1].Activ);
        Assert.Contains("SkladyView: 1 шт.", Ui.Show());
        // With the switch on, inactive warehouses are listed too, showing their status.
        Ui.Check("SwitchAcrive", true);
        Assert.Contains("Статус: False", Ui.Show());
    }

    [Fact]
    public void CreatesAWarehouseWithItsCounterpartyAndContract()
    {
        OpenWarehouses();
        // Opens the new-warehouse form, which creates the counterparty, its contract and the
        // warehouse together.
        Ui.Tap("[]@2");
        Ui.Set("NameEntry", "ИП Соколова А. В.");
        Ui.Set("INNEntry", "781234567890");
        Ui.Set("CityEntry", "Санкт-Петербург");
        Ui.Set("SignatoryEntry", "Соколова А. В.");
        Ui.Tap("Сохранить");
        // The contract PDF is named with number 1 and the current year and is opened by the host.
        Assert.Contains(Ui.Host.Printed, p => p.StartsWith("opened file: ") && p.EndsWith($"Договор комиссии 1-{DateTime.Today.Year}.pdf"));
        Assert.Contains("Наименование: ИП Соколова А. В.", Ui.Show());
        var counterparty = Assert.Single(Work.Counterparties);
        Assert.Equal(("781234567890", "Санкт-Петербург"), (counterparty.Inn, counterparty.City));
        var contract = Assert.Single(Work.Contracts);
        // The commission contract is awaiting signature and is tied to the new warehouse, Id 3.
        Assert.Equal((counterparty.Id, "Комиссия", "На подписании", (long?)3), (contract.CounterpartyId, contract.Type, contract.Status, contract.WarehouseId));
        Assert.Equal("ИП Соколова А. В.", Work.Warehouses[2].Name);
    }

    [Fact]
    public void AWarehouseNeedsACounterpartyName()
    {
        OpenWarehouses();
        Ui.Tap("[]@2");
        Ui.Set("INNEntry", "781234567890");
        Ui.Tap("Сохранить");
        // Without a name no PDF is produced, the form stays open and no counterparty is stored.
        Expect("Не удалось получить PDF");
        Assert.Equal("AddSklad", Ui.CurrentPage?.GetType().Name);
        Assert.Empty(Work.Counterparties);
    }

    [Fact]
    public void TheScannerPortIsNotSavedWithoutAChoice()
    {
        Open("Администрирование");
        Ui.Tap("Порт сканера");
        Ui.Tap("Сохранить и запустить");
        // Saving with no port chosen keeps the page open and writes nothing to the ScannerPort
        // preference.
        Expect("Выберите COM-порт");
        Assert.Equal("NewPort", Ui.CurrentPage?.GetType().Name);
        Assert.Equal("", Preferences.Default.Get("ScannerPort", ""));
    }
}
