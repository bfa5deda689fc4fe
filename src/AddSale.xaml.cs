/*
 * Builds a sale receipt on a MAUI page from the stock of a chosen warehouse and, in "work" user
 * mode with retail prices, lets a private customer be picked so bonus points can be spent.
 * Choosing a warehouse loads its stock rows and rebuilds a case-insensitive index keyed by
 * barcode, articul and Ozon code. Typed searches, Enter, suggestion taps, the serial scanner and
 * the camera all end in AddProductToReceipt, which merges lines into the shared receipt and calls
 * Refresh. The price slider re-prices existing lines from the index. Points are capped on screen
 * at a quarter of the subtotal and checked through a server quote.
 */
using BrireLor.DopPages;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class AddSale : ContentPage
{
    /// <summary>
    /// Shared receipt whose Items list is changed in place; every change here ends with Refresh so
    /// the list and total follow.
    /// </summary>
    private readonly CurrentReceiptService _receipt;
    private readonly SerialScannerService _com;
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Stock rows of the current warehouse, replaced whole by LoadData; while it is empty, typed
    /// searches show no suggestions.
    /// </summary>
    private List<OstatkiForProd> _prodList = [];
    /// <summary>
    /// Each debounced search owns its own source; a newer keystroke cancels the older run, and the
    /// run clears the field in finally only if the field still points to its own source.
    /// </summary>
    private CancellationTokenSource? _customerSearchCancellation;
    private CancellationTokenSource? _productSearchCancellation;
    /// <summary>
    /// Set while the code itself changes the picker or search entry, so the TextChanged handler
    /// does not treat that change as typing and start a search.
    /// </summary>
    private bool _isSelectingPrivateCustomer;
    /// <summary>
    /// Last server quote; it is dropped whenever the customer or the requested points change, so a
    /// quote never outlives the input it was made for.
    /// </summary>
    private StaffBonusQuote? _saleBonusQuote;
    /// <summary>
    /// Once the user presses the options toggle, later size changes stop showing or hiding the
    /// options automatically.
    /// </summary>
    private bool _saleSettingsManuallyToggled;
    public bool idik;

    RegistrationSaleRequest _regsalereq = new();
    public ObservableCollection<SitePrivateCustomerModel> PrivateCustomerResults { get; } = new();
    public ObservableCollection<OstatkiForProd> ProductSearchResults { get; } = new();
    private readonly List<SitePrivateCustomerModel> _siteCustomers = [];
    /// <summary>
    /// Maps trimmed codes to stock rows, ignoring case; LoadData builds a new dictionary and swaps
    /// it in, so lookups never see a half-built index.
    /// </summary>
    Dictionary<string, OstatkiForProd> _index =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Slider positions 0, 1 and 2 map to these modes in this order.
    /// </summary>
    private enum PriceMode { Retail, Marketplace, Wholesale }
    PriceMode _priceMode = PriceMode.Retail;
    /// <summary>
    /// Last camera code and its time, used to drop repeated reads of the same code.
    /// </summary>
    string? _lastBarcode;
    DateTime _lastBarcodeTime;

    public AddSale(CurrentReceiptService receipt, SerialScannerService com)
    {
        InitializeComponent();
        // On Android the nav bar is shown; on WinUI both the nav bar and the camera button are
        // hidden.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
            CameraButton.IsVisible = false;
        }
        _receipt = receipt;
        _com = com;
        // The picker list holds at most the customer last chosen from search results, never the
        // full search list.
        PrivateCustomerPicker.ItemsSource = _siteCustomers;
        PrivateCustomerPicker.IsVisible = false;
        // A new customer resets requested points to 0 and drops the quote, because points belong
        // to one customer's balance.
        PrivateCustomerPicker.SelectedIndexChanged += (_, _) =>
        {
            SaleBonusPointsEntry.Text = "0";
            _saleBonusQuote = null;
            Refresh();
        };
        // A production date later than today cannot be picked.
        dProd.MaximumDate = DateTime.Today;
        SizeChanged += AddSale_SizeChanged;
        Refresh();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        BarcodeEntry.Focus();
        // Removing before adding keeps repeated appearances from subscribing the handler twice,
        // which would add each scanned item twice.
        _com.BarcodeReceived -= OnComBarcode;
        _com.BarcodeReceived += OnComBarcode;
        await LoadSklady();
        PrivateCustomerPicker.IsEnabled = Preferences.Get("UserMode", "") == "work";
        UpdateSaleCustomerVisibility();
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _customerSearchCancellation?.Cancel();
        _productSearchCancellation?.Cancel();
        _com.BarcodeReceived -= OnComBarcode;
    }

    private void AddSale_SizeChanged(object? sender, EventArgs e)
    {
        // Width is 0 or less before layout. In automatic mode options show from 800 wide: 1024
        // shows them, 600 hides them.
        if (Width <= 0 || _saleSettingsManuallyToggled) return;
        SaleAdvancedSettings.IsVisible = Width >= 800;
        SaleSettingsToggle.Text = SaleAdvancedSettings.IsVisible ? "Опции ▴" : "Опции ▾";
    }

    private void SaleSettingsToggle_Clicked(object? sender, EventArgs e)
    {
        _saleSettingsManuallyToggled = true;
        SaleAdvancedSettings.IsVisible = !SaleAdvancedSettings.IsVisible;
        SaleSettingsToggle.Text = SaleAdvancedSettings.IsVisible ? "Опции ▴" : "Опции ▾";
    }

    private void UpdateSaleCustomerVisibility()
    {
        if (PrivateCustomerSection is null || PrivateCustomerPicker is null) return;
        // Outside staff retail sales the selection, search text and results are cleared under the
        // guard flag, so clearing the entry does not start a new search.
        var staffRetailSale = Preferences.Get("UserMode", "") == "work" &&
                              _priceMode == PriceMode.Retail;
        PrivateCustomerSection.IsVisible = staffRetailSale;
        if (!staffRetailSale)
        {
            _customerSearchCancellation?.Cancel();
            _isSelectingPrivateCustomer = true;
            PrivateCustomerPicker.SelectedItem = null;
            PrivateCustomerSearchEntry.Text = string.Empty;
            PrivateCustomerResults.Clear();
            PrivateCustomerResultsBorder.IsVisible = false;
            _isSelectingPrivateCustomer = false;
        }
    }

    private async void PrivateCustomerSearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_isSelectingPrivateCustomer || Preferences.Get("UserMode", "") != "work") return;
        // Editing after a selection invalidates the selected client.
        if (PrivateCustomerPicker.SelectedItem is SitePrivateCustomerModel selected &&
            !string.Equals(e.NewTextValue, selected.FullName, StringComparison.Ordinal))
        {
            // The guard flag stops this deselection from being handled as another user edit.
            _isSelectingPrivateCustomer = true;
            PrivateCustomerPicker.SelectedItem = null;
            _isSelectingPrivateCustomer = false;
        }

        // The older search is cancelled and results cleared on every keystroke; text under 2
        // characters after trimming stops here, so "a" shows nothing.
        _customerSearchCancellation?.Cancel();
        PrivateCustomerResults.Clear();
        PrivateCustomerResultsBorder.IsVisible = false;
        var search = e.NewTextValue?.Trim() ?? "";
        if (search.Length < 2) return;

        var cancellation = new CancellationTokenSource();
        _customerSearchCancellation = cancellation;
        try
        {
            // A small debounce avoids querying the server on every
            // keystroke while keeping the picker responsive.
            await Task.Delay(250, cancellation.Token);
            var customers = await _apiServices.SearchSitePrivateCustomersAsync(
                true, search, cancellation.Token);
            // A response can arrive after a newer keystroke cancelled this run; checking here
            // keeps old results from being added.
            if (cancellation.IsCancellationRequested) return;
            foreach (var customer in customers) PrivateCustomerResults.Add(customer);
            PrivateCustomerResultsBorder.IsVisible = PrivateCustomerResults.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Search is a convenience aid; a transient network failure must
            // not block the sale flow.
        }
        finally
        {
            // A newer search may already have replaced the field, so only this run's own source is
            // cleared before disposal.
            if (ReferenceEquals(_customerSearchCancellation, cancellation))
                _customerSearchCancellation = null;
            cancellation.Dispose();
        }
    }

    private void PrivateCustomerResult_Clicked(object? sender, EventArgs e)
    {
        // Each result button carries its customer in CommandParameter; any other sender is
        // ignored.
        if (sender is not Button { CommandParameter: SitePrivateCustomerModel customer }) return;
        _customerSearchCancellation?.Cancel();
        _isSelectingPrivateCustomer = true;
        // List<T> sends no change notices, so ItemsSource is reset to null and back for the picker
        // to see the single new entry.
        _siteCustomers.Clear();
        _siteCustomers.Add(customer);
        PrivateCustomerPicker.ItemsSource = null;
        PrivateCustomerPicker.ItemsSource = _siteCustomers;
        PrivateCustomerPicker.SelectedItem = customer;
        PrivateCustomerSearchEntry.Text = customer.FullName;
        PrivateCustomerResults.Clear();
        PrivateCustomerResultsBorder.IsVisible = false;
        _isSelectingPrivateCustomer = false;
    }

    /// <summary>
    /// Text that is not a number, or is negative, counts as 0 points.
    /// </summary>
    private int SaleRequestedPoints =>
        int.TryParse(SaleBonusPointsEntry.Text, out var points) && points >= 0 ? points : 0;

    /// <summary>
    /// Casts SelectedItem without a check, so callers must ensure a customer is selected first.
    /// Each receipt line becomes a quote line, and the promo discount is always sent as 0.
    /// </summary>
    private StaffBonusQuoteRequest BuildSaleBonusQuote(int requested) => new()
    {
        CustomerId = ((SitePrivateCustomerModel)PrivateCustomerPicker.SelectedItem).Id,
        RequestedPoints = requested,
        Lines = _receipt.Receipt.Items.Select(x => new StaffBonusQuoteLine
        {
            ProductId = x.IdTovara,
            UnitPriceRub = x.Price,
            Quantity = x.Quantity
        }).ToList(),
        PromoDiscountRub = 0
    };

    private void SaleBonusPointsEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _saleBonusQuote = null;
        UpdateSaleSummary();
    }

    private void UpdateSaleSummary()
    {
        var hasClient = PrivateCustomerPicker?.SelectedItem is SitePrivateCustomerModel;
        // Without a selected customer, or outside retail prices, no points count toward the total.
        var requested = hasClient && _priceMode == PriceMode.Retail
            ? SaleRequestedPoints : 0;
        var subtotal = _receipt.Receipt.Total;
        // The local cap is a quarter of the subtotal, floored at 0. For example, a subtotal of
        // 1000 with 300 requested subtracts 250 and shows 750. The final amount is settled by the
        // server.
        var bonus = Math.Min(requested, Math.Max(0, subtotal / 4));
        TotalLabel.Text = $"Итого: {subtotal - bonus:N0} ₽";
        if (SaleBonusHint is not null)
        {
            SaleBonusHint.Text = hasClient
                ? $"Доступно по списку: {((SitePrivateCustomerModel)PrivateCustomerPicker.SelectedItem!).Balance} · " +
                  $"списание: {requested} (до 25% товаров). Итог проверяется сервером."
                : "Выберите покупателя; бонусы доступны только в рознице.";
        }
    }

    /// <summary>
    /// Requests int.MaxValue points so the server answers with the most that can be spent, then
    /// puts that maximum in the entry.
    /// </summary>
    private async void SaleBonusMax_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Missing customer or empty receipt is raised as an exception, so every failure ends
            // in the same alert.
            if (PrivateCustomerPicker.SelectedItem is not SitePrivateCustomerModel)
                throw new InvalidOperationException("Сначала выберите покупателя.");
            if (_receipt.Receipt.Items.Count == 0)
                throw new InvalidOperationException("Сначала добавьте товары.");
            var quote = await _apiServices.QuoteSiteBonusAsync(BuildSaleBonusQuote(int.MaxValue),
                true, CancellationToken.None);
            SaleBonusPointsEntry.Text = quote.Maximum.ToString();
            // Setting the entry text above fires SaleBonusPointsEntry_TextChanged, which clears
            // the quote, so the quote must be stored after the text.
            _saleBonusQuote = quote;
            Refresh();
        }
        catch (Exception ex) { await DisplayAlertAsync("Бонусы", ex.Message, "ОК"); }
    }

    /// <summary>
    /// Returns null when no points are requested. It throws if the sale is not a staff retail sale
    /// with a customer, or if the server would redeem a different amount: a request of 500 against
    /// 300 redeemed reports the maximum instead.
    /// </summary>
    private async Task<StaffBonusQuote?> ValidateSaleBonusAsync()
    {
        var requested = SaleRequestedPoints;
        if (requested == 0) return null;
        if (Preferences.Get("UserMode", "") != "work" ||
            _priceMode != PriceMode.Retail ||
            PrivateCustomerPicker.SelectedItem is not SitePrivateCustomerModel)
            throw new InvalidOperationException("Списывать бонусы можно только в рознице с выбранным покупателем.");
        var quote = await _apiServices.QuoteSiteBonusAsync(BuildSaleBonusQuote(requested),
            true, CancellationToken.None);
        if (quote.Redeemed != requested)
            throw new InvalidOperationException(
                $"Доступно списать {quote.Maximum}, запрошено {requested}.");
        _saleBonusQuote = quote;
        return quote;
    }

    private void PriceSlider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // The slider snaps to whole numbers; writing Value back may raise this event again with
        // the whole number, which maps to the same mode.
        var rounded = (int)Math.Round(e.NewValue);
        PriceSlider.Value = rounded;
        _priceMode = rounded switch
        {
            0 => PriceMode.Retail,
            1 => PriceMode.Marketplace,
            2 => PriceMode.Wholesale,
            _ => PriceMode.Retail
        };
        UpdateSaleCustomerVisibility();
        RecalculatePrices();
    }

    /// <summary>
    /// Chooses the stock row's price column that matches the current price mode.
    /// </summary>
    int GetPrice(OstatkiForProd product)
    {
        return _priceMode switch
        {
            PriceMode.Retail => product.retail,
            PriceMode.Marketplace => product.marketplace,
            PriceMode.Wholesale => product.wholesale,
            _ => product.retail
        };
    }
    void RecalculatePrices()
    {
        foreach (var item in _receipt.Receipt.Items)
        {
            // Lines are looked up by barcode in the current index; lines without a barcode, or
            // whose barcode is missing from the loaded warehouse, keep their old price.
            if (item.Barcode != null && _index.TryGetValue(item.Barcode, out var product))
            {
                item.Price = GetPrice(product);
            }
        }
        Refresh();
    }
    /// <summary>
    /// Walks up the visual tree from the element itself and returns the first element of type T, or
    /// null at the root.
    /// </summary>
    private T? FindParent<T>(Element? element) where T : Element
    {
        while (element != null)
        {
            if (element is T match)
                return match;

            element = element.Parent;
        }

        return null;
    }

    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is not Button btn)
            return;

        var card = FindParent<Border>(btn);
        if (card is null)
            return;

        // Pressing shrinks the enclosing card to 96% over 80 ms, and OnReleased scales it back to
        // full size.
        await card.ScaleToAsync(0.96, 80, Easing.CubicOut);
    }
    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is not Button btn)
            return;

        var card = FindParent<Border>(btn);
        if (card is null)
            return;

        await card.ScaleToAsync(1, 80, Easing.CubicOut);
    }
    private async Task LoadSklady()
    {
        try
        {
            // Fills the warehouse picker; a load failure is shown as an alert and the picker keeps
            // its previous items.
            var sklad = await _apiServices.ActiveSkladySvechReading();
            SkladProd.ItemsSource = sklad;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private async void SkladProd_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (sender is not Picker picker)
            return;

        if (picker.SelectedItem is not SkladyNamesModel sklad)
            return;
        // Stores the chosen warehouse id in preferences and clears any pending search and typed
        // text before its stock loads.
        Preferences.Set("UserSklad", sklad.id);
        _productSearchCancellation?.Cancel();
        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;
        BarcodeEntry.Text = "";
        await LoadData(sklad.id);
    }
    private async Task LoadData(long sklad)
    {
        try
        {
            // The user mode is passed with the warehouse id. If loading fails, _prodList and
            // _index keep the previous warehouse's data.
            _prodList = await _apiServices.ReadingOstatkiForProd(sklad, Preferences.Get("UserMode", ""));
            var index = new Dictionary<string, OstatkiForProd>(StringComparer.OrdinalIgnoreCase);
            // Barcodes are added in a pass of their own first, so a barcode wins over another
            // product's articul or Ozon code with the same text. If product A has barcode "123"
            // and product B has articul "123", then "123" maps to A.
            foreach (var product in _prodList)
                AddProductKey(index, product.barcode, product);
            foreach (var product in _prodList)
            {
                AddProductKey(index, product.articul, product);
                AddProductKey(index, product.ozonbarcode, product);
            }
            _index = index;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private static void AddProductKey(Dictionary<string, OstatkiForProd> index,
        string? code, OstatkiForProd product)
    {
        // Blank codes are skipped and codes are trimmed; TryAdd keeps the first product for a
        // duplicate key.
        if (string.IsNullOrWhiteSpace(code)) return;
        index.TryAdd(code.Trim(), product);
    }

    private async void BarcodeEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        _productSearchCancellation?.Cancel();
        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;
        var search = e.NewTextValue?.Trim() ?? "";
        // Suggestions need at least 2 characters and a loaded catalogue.
        if (search.Length < 2 || _prodList.Count == 0) return;

        var cancellation = new CancellationTokenSource();
        _productSearchCancellation = cancellation;
        try
        {
            // After a 180 ms pause, rows whose name, articul, barcode or Ozon code contain the
            // text are taken in list order, up to 12.
            await Task.Delay(180, cancellation.Token);
            // The catalogue is already loaded locally, so searching here
            // does not add any network round-trips.
            var results = _prodList
                .Where(x => x is not null && (
                    (x.name?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.articul?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.barcode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.ozonbarcode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)))
                .Take(12)
                .ToList();
            // A keystroke during the filtering cancels the source, so results from the older text
            // are not shown.
            if (cancellation.IsCancellationRequested) return;
            foreach (var product in results) ProductSearchResults.Add(product);
            ProductSearchResultsBorder.IsVisible = ProductSearchResults.Count > 0;
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(_productSearchCancellation, cancellation))
                _productSearchCancellation = null;
            cancellation.Dispose();
        }
    }

    private void ProductSuggestion_Clicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: OstatkiForProd product })
            AddProductToReceipt(product);
    }

    void AddBarcode(string barcode)
    {
        // Only an exact trimmed code match in the index adds a product; unknown codes are silently
        // ignored.
        var key = barcode?.Trim();

        if (string.IsNullOrEmpty(key))
            return;

        if (!_index.TryGetValue(key, out var product))
            return;

        AddProductToReceipt(product);
    }
    private void AddProductToReceipt(OstatkiForProd product)
    {
        var receipt = _receipt.Receipt;
        // Receipt lines are matched by the product's main barcode (a product without one, by its
        // stock row), so a scan by articul or Ozon code adds to the same line as a scan by barcode.
        var existing = receipt.Items
            .FirstOrDefault(x => string.IsNullOrEmpty(product.barcode)
                ? x.OstatokId == product.id
                : x.Barcode == product.barcode);
        // A new line starts at quantity 1 with the current mode's price.
        if (existing == null)
        {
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
            // Adding the product again raises the quantity and refreshes the price from the
            // current mode.
            existing.Quantity++;
            existing.Price = GetPrice(product);
        }

        ProductSearchResults.Clear();
        ProductSearchResultsBorder.IsVisible = false;
        // Clearing the entry fires BarcodeEntry_TextChanged, which with empty text only cancels
        // the search and hides suggestions.
        BarcodeEntry.Text = "";

        Refresh();
    }
    void BarcodeCompleted(Object sender, EventArgs e)
    {
        var search = BarcodeEntry.Text?.Trim() ?? "";
        if (search.Length == 0)
        {
            BarcodeEntry.Focus();
            return;
        }

        // On Enter the code index is tried first, then an exact name match ignoring case, then the
        // suggestion if it is the only one; otherwise nothing is added.
        if (_index.TryGetValue(search, out var product))
            AddProductToReceipt(product);
        else
        {
            var exact = _prodList.FirstOrDefault(x =>
                string.Equals(x.name, search, StringComparison.OrdinalIgnoreCase));
            if (exact != null) AddProductToReceipt(exact);
            else if (ProductSearchResults.Count == 1) AddProductToReceipt(ProductSearchResults[0]);
        }

        // Focus goes back to the entry so the next scan or search can be typed straight away.
        BarcodeEntry.Focus();
    }
    void OnComBarcode(string code)
    {
        // Scanner events may arrive off the UI thread, so the receipt and controls are only
        // changed on the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            AddBarcode(code);
        });
    }
    async void CameraClicked(object sender, EventArgs e)
    {
        var status = await Permissions.RequestAsync<Permissions.Camera>();
        // Without camera permission the scanner page is never opened.
        if (status != PermissionStatus.Granted) return;

        var scanner = new BarcodeScannerPage();

        scanner.BarcodeFound = (code) =>
        {
            // The same code read again within 1000 ms is dropped: reads 400 ms apart add one item,
            // and 1200 ms apart add two. A different code is always accepted.
            if (_lastBarcode == code && (DateTime.Now - _lastBarcodeTime).TotalMilliseconds < 1000)
                return;

            _lastBarcode = code;
            _lastBarcodeTime = DateTime.Now;

            AddBarcode(code);
        };

        await Navigation.PushAsync(scanner);
    }
    private void Refresh()
    {
        // Resetting ItemsSource makes the list rebind to the receipt items and show their current
        // quantities and prices; the total is recomputed afterwards.
        ReceiptList.ItemsSource = null;
        ReceiptList.ItemsSource = _receipt.Receipt.Items;

        UpdateSaleSummary();
    }
}
