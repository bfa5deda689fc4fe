/*
 * Builds a stock transfer or shipment from one warehouse to another. Picking the source warehouse
 * loads its stock rows and a case-insensitive lookup keyed by barcode, articul and ozonbarcode.
 * Products then join the receipt held by the injected CurrentReceiptServiceForShipment from typed
 * search, the Enter key, serial-scanner events or the camera scanner page. Until a source
 * warehouse has loaded, no code resolves and no suggestions appear. Each change ends in Refresh,
 * which rebinds the list and total. Saving sends the request, shows a status overlay, resets the
 * receipt and opens the returned PDF if one came back.
 */
using BrireLor.DopPages;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireLor;

public partial class AddOtgruzka : ContentPage
{
    /// <summary>
    /// The receipt lives in the injected service, not the page. Save and clear replace its
    /// ReceiptForShipment object, so always read it through the property rather than caching it.
    /// </summary>
    private readonly CurrentReceiptServiceForShipment _receiptForShipment;
    private readonly ApiServices _apiServices = new ApiServices();
    /// <summary>
    /// Source for the pending debounced search. Each keystroke replaces it; leaving the page or
    /// changing the source warehouse cancels it.
    /// </summary>
    private CancellationTokenSource? _productSearchCancellation;
    /// <summary>
    /// Stock rows of the selected source warehouse. It stays empty until LoadData succeeds, and
    /// while empty, typed search returns nothing.
    /// </summary>
    private List<OstatkiForProd> _prodList = new List<OstatkiForProd>();
    private readonly BrireLor.Services.SerialScannerService _com;
    public ObservableCollection<OstatkiForProd> ProductSearchResults { get; } = new();
    private RegistrationShipmentRequest _regship = new RegistrationShipmentRequest();
    private PriceMode _priceMode = PriceMode.Marketplace;
    /// <summary>
    /// Maps a trimmed code to its stock row. LoadData builds a new dictionary and swaps it in
    /// whole.
    /// </summary>
    Dictionary<string, OstatkiForProd> _indexotgr = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last camera code and the time it was accepted, used to drop repeats that arrive within one
    /// second.
    /// </summary>
    private string? _lastBarcodeotgr;
    private DateTime _lastBarcodeTimeotgr;
    /// <summary>
    /// Set while a save is running so a second tap returns early; SaveOtgr resets it in its finally
    /// block.
    /// </summary>
    public bool idik = false;

    public AddOtgruzka(CurrentReceiptServiceForShipment receiptforshipment, SerialScannerService com)
    {
        InitializeComponent();

        // On Windows the nav bar and the camera button are hidden; on Android the nav bar is
        // shown.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            CameraButton.IsVisible = false;
        }
        _receiptForShipment = receiptforshipment;
        _com = com;
        // The shipment date cannot be later than today.
        dOtgr.MaximumDate = DateTime.Today;
        Refresh();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        BarcodeEntry.Focus();

        // Removing before adding keeps one subscription when the page appears repeatedly;
        // otherwise each scan would add the product once per appearance.
        _com.BarcodeReceived -= OnComBarcode;
        _com.BarcodeReceived += OnComBarcode;
        await LoadSklady();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stops a pending search from touching the page after it leaves, and ignores scanner codes
        // while it is hidden.
        _productSearchCancellation?.Cancel();
        _com.BarcodeReceived -= OnComBarcode;
    }
    private async Task LoadSklady()
    {
        try
        {
            var activeSklady = await _apiServices.ActiveSkladySvechReading();
            // Both pickers share one list of active warehouses.
            SkladFrom.ItemsSource = activeSklady;
            SkladTo.ItemsSource = activeSklady;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }
    private async void SkladOtgr_SelectedIndexChanged(object sender, EventArgs e)
    {
        var picker = sender as Picker;
        if (picker == null)
            return;

        var selectedsklad = picker.SelectedItem as SkladyNamesModel;
        if (selectedsklad == null)
            return;

        // Lines already in the receipt are kept; only suggestions and the lookup are tied to the
        // new source warehouse.
        _receiptForShipment.ReceiptForShipment.IdSkladaFrom = selectedsklad.id;
        _productSearchCancellation?.Cancel();
        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;
        BarcodeEntry.Text = "";
        await LoadData(selectedsklad.id);
    }

    private async Task LoadData(Int64 idsklada)
    {
        try
        {
            // Also passes the "UserMode" preference, or an empty string when it is unset.
            _prodList = await _apiServices.ReadingOstatkiForProd(idsklada, Preferences.Get("UserMode", ""));
            var indexOtgr = new Dictionary<string, OstatkiForProd>(StringComparer.OrdinalIgnoreCase);

            // Main barcodes are indexed in a full first pass, then articul and ozonbarcode.
            // Because TryAdd keeps the first entry, a main barcode wins a clash: if A has barcode
            // "123" and B has articul "123", then "123" resolves to A.
            foreach (var p in _prodList)
            {
                AddProductKey(indexOtgr, p.barcode, p);
            }
            foreach (var p in _prodList)
            {
                AddProductKey(indexOtgr, p.articul, p);
                AddProductKey(indexOtgr, p.ozonbarcode, p);
            }

            // If the read throws, both _prodList and this index keep the previous warehouse's
            // data.
            _indexotgr = indexOtgr;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private void PriceSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        var newValue = (int)Math.Round(e.NewValue);
        // Writing the rounded value back makes the slider rest on whole steps; 0.6 becomes 1,
        // which selects Wholesale.
        PriceSlider.Value = newValue; // фиксируем по шагам

        _priceMode = newValue switch
        {
            0 => PriceMode.Marketplace,
            1 => PriceMode.Wholesale,
            _ => PriceMode.Marketplace
        };
        RecalculatePrices();
    }
    /// <summary>
    /// Picks the product's marketplace or wholesale price for the current slider mode. Any
    /// unexpected mode falls back to marketplace.
    /// </summary>
    private int GetPrice(OstatkiForProd product)
    {
        return _priceMode switch
        {
            PriceMode.Marketplace => product.marketplace,
            PriceMode.Wholesale => product.wholesale,
            _ => product.marketplace
        };
    }
    private void RecalculatePrices()
    {
        foreach (var item in _receiptForShipment.ReceiptForShipment.Items)
        {
            // Only lines whose Barcode is found in the current index are re-priced, which
            // overwrites manual prices. Lines from another warehouse or without a barcode keep
            // their price.
            if (item.Barcode != null && _indexotgr.TryGetValue(item.Barcode, out var prod))
            {
                item.Price = GetPrice(prod);
            }
        }

        Refresh();
    }
    /// <summary>
    /// Walks up the Parent chain from the element itself and returns the nearest match, or null
    /// after passing the root.
    /// </summary>
    private T? FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T match)
                return match;

            element = element.Parent;
        }

        return null;
    }
    /// <summary>
    /// While a button is pressed, its enclosing card shrinks to 96% over 80 ms; OnReleased restores
    /// it to full size.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var card = FindParent<Border>(btn);
            if (card != null)
                await card.ScaleToAsync(0.96, 80, Easing.CubicOut);
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var card = FindParent<Border>(btn);
            if (card != null)
                await card.ScaleToAsync(1.00, 80, Easing.CubicOut);
        }
    }
    /// <summary>
    /// Blank codes are skipped and the rest are trimmed. For a duplicate key the first product
    /// stays.
    /// </summary>
    private static void AddProductKey(Dictionary<string, OstatkiForProd> index, string? code, OstatkiForProd product)
    {
        if (string.IsNullOrWhiteSpace(code))
            return;

        index.TryAdd(code.Trim(), product);
    }

    private async void BarcodeEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke cancels the previous pending search and clears the shown suggestions
        // before any new one starts.
        _productSearchCancellation?.Cancel();
        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;

        var search = e.NewTextValue?.Trim() ?? "";
        // Fewer than two characters, or no stock loaded, shows no suggestions.
        if (search.Length < 2 || _prodList.Count == 0)
            return;

        var cancellation = new CancellationTokenSource();
        _productSearchCancellation = cancellation;

        try
        {
            // 180 ms debounce. A newer keystroke cancels this wait, and the resulting
            // OperationCanceledException is swallowed below.
            await Task.Delay(180, cancellation.Token);

            // Case-insensitive substring match on name, articul, barcode or ozonbarcode, keeping
            // the first 12 in stock-list order.
            var suggestions = _prodList
                .Where(x =>
                    (x?.name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x?.articul?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x?.barcode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x?.ozonbarcode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
                .Take(12)
                .ToList();

            if (cancellation.IsCancellationRequested)
                return;

            foreach (var product in suggestions)
                ProductSearchResults.Add(product);

            ProductSearchResultsBorder.IsVisible = ProductSearchResults.Count > 0;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this search's source, because a newer
            // keystroke may have installed one that must stay cancellable.
            if (_productSearchCancellation == cancellation)
                _productSearchCancellation = null;

            cancellation.Dispose();
        }
    }

    private void ProductSuggestion_Clicked(object sender, EventArgs e)
    {
        // Each suggestion button carries its stock row in CommandParameter.
        if (sender is not Button { CommandParameter: OstatkiForProd product })
            return;

        AddProductToShipment(product);
    }
    /// <summary>
    /// Used by both scanners. Only exact index hits are added; unknown codes are ignored without a
    /// message.
    /// </summary>
    void AddBarcode(string barcode)
    {
        var code = barcode?.Trim();
        if (string.IsNullOrEmpty(code))
            return;

        if (!_indexotgr.TryGetValue(code, out var prod))
            return;

        AddProductToShipment(prod);
    }

    private void AddProductToShipment(OstatkiForProd product)
    {
        var receipt = _receiptForShipment.ReceiptForShipment;

        // Lines are merged by the product's main barcode (a product without one, by its stock row).
        // A second scan of the same product raises its quantity and re-prices it in the current
        // mode instead of adding a row.
        var existing = receipt.Items.FirstOrDefault(x => string.IsNullOrEmpty(product.barcode)
            ? x.OstatokId == product.id
            : x.Barcode == product.barcode);
        if (existing == null)
        {
            // A new line starts at quantity 1, priced in the current mode.
            receipt.Items.Add(new ReceiptItem
            {
                OstatokId = product.id,
                IdTovara = product.idtovara,
                Articul = product.articul,
                Name = product.name,
                Category = product.category,
                Barcode = product.barcode,
                Ozonbarcode = product.ozonbarcode,
                Price = GetPrice(product),
                Quantity = 1
            });
        }
        else
        {
            existing.Quantity++;
            existing.Price = GetPrice(product);
        }

        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;
        // Clearing the text also raises TextChanged with an empty value, which cancels any pending
        // search.
        BarcodeEntry.Text = "";
        Refresh();
    }

    /// <summary>
    /// Enter tries, in order: an exact code from the index, the first exact name match ignoring
    /// case, and the single shown suggestion. Anything else adds nothing. Focus returns to the
    /// entry for the next scan.
    /// </summary>
    private void BarcodeEntry_Completed(object sender, EventArgs e)
    {
        var search = BarcodeEntry.Text?.Trim() ?? "";
        if (search.Length == 0)
        {
            BarcodeEntry.Focus();
            return;
        }

        if (_indexotgr.TryGetValue(search, out var prod))
            AddProductToShipment(prod);
        else
        {
            var exactName = _prodList.FirstOrDefault(x => string.Equals(x.name, search, StringComparison.OrdinalIgnoreCase));
            if (exactName != null)
                AddProductToShipment(exactName);
            else if (ProductSearchResults.Count == 1)
                AddProductToShipment(ProductSearchResults[0]);
        }

        BarcodeEntry.Focus();
    }
    private void OnComBarcode(string code)
    {
        // AddBarcode changes bound collections and controls, so it is run on the main thread.
        MainThread.BeginInvokeOnMainThread(()
            => AddBarcode(code));
    }
    private async void CameraClicked(object sender, EventArgs e)
    {
        // Запрос разрешения
        var status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
            return;

        var scannerPage = new BarcodeScannerPage();

        // Подписываемся на событие
        scannerPage.BarcodeFound = (code) =>
        {
            // защита от дубля

            if (_lastBarcodeotgr == code &&
                (DateTime.Now - _lastBarcodeTimeotgr).TotalMilliseconds < 1000)
            {
                return;
            }

            _lastBarcodeotgr = code;
            _lastBarcodeTimeotgr = DateTime.Now;

            AddBarcode(code);
        };

        // Переход на страницу сканера
        await Navigation.PushAsync(scannerPage);
    }
    private void Refresh()
    {
        // Setting the source to null first forces the list to rebind to the same collection,
        // picking up changed quantities and prices.
        ReceiptList.ItemsSource = null;
        ReceiptList.ItemsSource = _receiptForShipment.ReceiptForShipment.Items;
        // N0 shows the total without decimals and with group separators.
        TotalLabel.Text = $"Итого: {_receiptForShipment.ReceiptForShipment.Total:N0}";
    }
    private async void OtgrClicked(object sender, EventArgs e)
    {
        // An empty receipt is not saved.
        if (_receiptForShipment.ReceiptForShipment.Items.Count == 0)
            return;

        if (idik)
            return;
        idik = true;
        await SaveOtgr(_receiptForShipment.ReceiptForShipment);
    }

    private async Task SaveOtgr(ReceiptForShipment receipt)
    {
        try
        {
            // With isLoading set, this returns after the fade-in and leaves the overlay up until
            // the next status call.
            await ShowStatusAsync("Сохранение данных...", isLoading: true, durationMs: 2000);
            _regship.ship.idsklada = receipt.IdSkladaTo;
            _regship.ship.fromidsklada = receipt.IdSkladaFrom;
            // The number joins source id, target id, a timestamp, the UserID preference and the
            // total with dashes. For example, source 3, target 5 and total 1500 give "3-5-", then
            // the timestamp and user id, then "-1500".
            _regship.ship.nomber = _regship.ship.fromidsklada + "-" + _regship.ship.idsklada + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + $"-{Preferences.Get("UserID", "")}-{receipt.Total}";
            _regship.mode = Preferences.Get("UserMode", "");
            // If the date picker has no date, today is used.
            _regship.ship.date = DateOnly.FromDateTime(dOtgr.Date ?? DateTime.Today);
            _regship.ship.summa = receipt.Total;
            _regship.receiptItems = receipt.Items;

            var result = await _apiServices.AddShipmentAsync(_regship);

            StatusIndicator.IsRunning = false;
            if (result == null)
            {
                await ShowStatusAsync("Не сохранено. Проверьте данные и повторите попытку.", isLoading: false, durationMs: 2000);
                return;
            }

            // A non-empty byte array means an act document came back; the message differs with and
            // without one.
            var hasDocument = result.Bytes != null && result.Bytes.Length > 0;
            await ShowStatusAsync(
                hasDocument ? "Отгрузка сохранена, акт сформирован." : "Перемещение сохранено. Для Ozon акт не формируется.",
                isLoading: false,
                durationMs: 2000);

            // The receipt and request start fresh. Clearing the pickers fires their handlers,
            // which return early on a null SelectedItem, so the new receipt has no warehouse ids.
            // The old stock list and index stay loaded.
            _receiptForShipment.ReceiptForShipment = new ReceiptForShipment();
            _regship = new RegistrationShipmentRequest();
            Refresh();

            SkladFrom.SelectedIndex = -1;
            SkladTo.SelectedIndex = -1;

            if (hasDocument)
            {
                // The server's file name is used inside the app cache, and the file is handed to
                // the system to open.
                var path = Path.Combine(FileSystem.CacheDirectory, result.FileName);
                await File.WriteAllBytesAsync(path, result.Bytes);

                await Launcher.Default.OpenAsync(new OpenFileRequest("PDF", new ReadOnlyFile(path)));
            }

            BarcodeEntry.Focus();
        }
        catch (Exception ex)
        {
            // The receipt is left untouched, so the user can retry the save.
            System.Console.WriteLine($"Ошибка при сохранении отгрузки: {ex}");
            
            StatusIndicator.IsRunning = false;
            await ShowStatusAsync("Произошла ошибка при сохранении данных.", isLoading: false, durationMs: 2000);
        }
        finally
        {
            // Resets the re-entry guard on every path, including after errors.
            idik = false;
        }
    }

    /// <summary>
    /// A loading status stays visible. Any other status shows for durationMs, then fades out and
    /// hides the overlay.
    /// </summary>
    private async Task ShowStatusAsync(string message, bool isLoading = false, int durationMs = 2000)
    {
        StatusLabel.Text = message;
        StatusIndicator.IsRunning = isLoading;
        StatusIndicator.IsVisible = isLoading;
        StatusGrid.IsVisible = true;

        await StatusGrid.FadeToAsync(1, 250, Easing.CubicIn);

        if (!isLoading)
        {
            await Task.Delay(durationMs);
            await StatusGrid.FadeToAsync(0, 250, Easing.CubicOut);
            StatusGrid.IsVisible = false;
        }
    }


    private async void Button_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button btn)
            return;

        if (btn.CommandParameter is not ReceiptItem item)
            return;

        // Cancel, blank or non-numeric input changes nothing. A quantity of zero or less removes
        // the line.
        var qty = await DisplayPromptAsync("Количество", "Введите количество", "OK", "Cancel", item.Quantity.ToString(), keyboard: Keyboard.Numeric);

        if (string.IsNullOrWhiteSpace(qty)) return;
        if (!int.TryParse(qty, out int parsed)) return;

        if (parsed <= 0)
        {
            _receiptForShipment.ReceiptForShipment.Items.Remove(item);
        }
        else
        {
            item.Quantity = parsed;
        }

        Refresh();
    }
    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        if (sender is not Button btn)
            return;

        if (btn.CommandParameter is not ReceiptItem item)
            return;

        // Negative prices are rejected; zero is accepted.
        var qty = await DisplayPromptAsync("Цена", "Введите новую цену", "Сохранить", "Отмена", item.Price.ToString(), keyboard: Keyboard.Numeric);

        if (string.IsNullOrWhiteSpace(qty)) return;
        if (!int.TryParse(qty, out int parsed)) return;
        if (parsed < 0) return;
        item.Price = parsed;
        Refresh();
    }

    private async void Button_Clicked_2(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not ReceiptItem item) return;

        // диалог подтверждения
        var ok = await DisplayAlertAsync(
            "Очистка накладной",
            "Удалить позицию из отгрузки?",
            "Да",
            "Нет");

        if (!ok) return;

        // Removes one line only after the user confirms.
        _receiptForShipment.ReceiptForShipment.Items.Remove(item);
        Refresh();
    }

    private async void Button_Clicked_3(object sender, EventArgs e)
    {
        // диалог подтверждения
        var ok = await DisplayAlertAsync(
            "Очистка чека",
            "Удалить все товары из отгрузки?",
            "Да",
            "Нет");

        if (!ok) return;

        // The fresh receipt keeps both warehouse ids: the pickers still show their selection, and
        // their handlers do not fire again for that same choice.
        var cleared = _receiptForShipment.ReceiptForShipment;
        _receiptForShipment.ReceiptForShipment = new ReceiptForShipment { IdSkladaFrom = cleared.IdSkladaFrom, IdSkladaTo = cleared.IdSkladaTo };
        Refresh();
    }

    private void SkladTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        var picker = sender as Picker;
        if (picker == null)
            return;

        var selectedsklad = picker.SelectedItem as SkladyNamesModel;
        if (selectedsklad == null)
            return;

        // Only records the target id; stock is loaded for the source warehouse alone.
        _receiptForShipment.ReceiptForShipment.IdSkladaTo = selectedsklad.id;
    }
}
