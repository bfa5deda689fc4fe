/*
 * Shows a product price catalog that is loaded from the API and filtered by category and by search
 * text, and lets users with edit rights change and save site-price settings. Each load replaces
 * `_loadCts`, which cancels the previous load together with the gallery preloads tied to its
 * token. The scroll handler records the visible item range. A 4-second rotation loop and the
 * preloader both read that range, so photos advance and are warmed only for cards on screen.
 * `OnAppearing` awaits a full refresh before it starts the rotation, and `OnDisappearing` cancels
 * both the load and the rotation.
 */
using BrireLor.DopPages;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.Globalization;

namespace BrireLor;

public partial class PriceSvechPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Bound once as `ItemsSource` in the constructor; later loads clear and refill it instead of
    /// replacing it, so the binding stays intact.
    /// </summary>
    private readonly ObservableCollection<PriceDTO> _products = new();
    /// <summary>
    /// Settings are fetched from the API only while this is false; a successful save resets it so
    /// the next opening re-reads the saved values.
    /// </summary>
    private bool _siteSettingsLoaded;
    private bool _savingSiteSettings;
    /// <summary>
    /// Replaced by every `LoadDataAsync` call; its token is also passed to gallery preloads started
    /// from scrolling, so a newer load stops them.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _galleryCts;
    /// <summary>
    /// Zero means no category is selected.
    /// </summary>
    private long _categoryId;
    private bool _suppressFilterEvents;
    /// <summary>
    /// Number of grid columns, kept in step with the window width; both the preload range and the
    /// initial visible range use it.
    /// </summary>
    private int _catalogSpan = 1;
    private int _firstVisibleProductIndex;
    /// <summary>
    /// A value of -1 means no item is known to be visible.
    /// </summary>
    private int _lastVisibleProductIndex = -1;
    /// <summary>
    /// The rotation loop skips its tick if the catalog was scrolled within the last 800 ms.
    /// </summary>
    private DateTime _lastCatalogScrollUtc = DateTime.MinValue;
    public PriceSvechPage()
    {
        InitializeComponent();
        PriceTable.ItemsSource = _products;
    }

    private void PriceSvechPage_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        // Example: a width of 1000 gives 2 columns and 18 padding; a width of 600 gives 1 column
        // and 9 padding.
        var span = Width >= 1500 ? 3 : Width >= 780 ? 2 : 1;
        if (_catalogSpan != span)
        {
            _catalogSpan = span;
            // The span is applied only when the layout is a grid, but `_catalogSpan` is updated
            // either way.
            if (PriceTable.ItemsLayout is GridItemsLayout gridLayout)
            {
                gridLayout.Span = span;
            }
        }

        var padding = Width >= 1500 ? 28 : Width >= 780 ? 18 : 9;
        // Content is capped at 1680 wide.
        PageContent.WidthRequest = Math.Min(Width, 1680);
        PageContent.Padding = new Thickness(padding, 12);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }

        SiteSettingsSection.IsVisible = AppAccess.CanEdit("AD");
        // The refresh is awaited so the rotation starts with the product list already filled.
        await RefreshDataAsync();
        StartGalleryRotation();
    }

    protected override void OnDisappearing()
    {
        _loadCts?.Cancel();
        _galleryCts?.Cancel();
        base.OnDisappearing();
    }

    private async Task RefreshDataAsync()
    {
        // Control events can fire while ItemsSource and the search box are replaced.
        _suppressFilterEvents = true;
        // The load at the end runs after `finally` has cleared the flag, so it still runs even if
        // loading categories failed.
        try
        {
            _categoryId = 0;
            Categor.SelectedIndex = -1;
            SearchBar.Text = string.Empty;
            ViborPreview.IsVisible = true;
            _products.Clear();

            // Categories are requested with the stored `UserMode` preference, or an empty string
            // if none is stored.
            var categories = await _apiServices.GetAllCategoriesAsync(Preferences.Get("UserMode", ""));
            Categor.ItemsSource = categories;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
        finally
        {
            _suppressFilterEvents = false;
        }

        // With the category reset to 0 and no search text, this loads the unfiltered catalog.
        await LoadDataAsync(_categoryId, null, false);
    }

    private async void Categor_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressFilterEvents)
        {
            return;
        }

        // A cleared selection (`SelectedIndex` -1) falls into the `else` branch, returning to
        // category 0 and showing the preview.
        if (Categor.SelectedItem is CategoriesModel selectedCategory)
        {
            _categoryId = selectedCategory.id;
            ViborPreview.IsVisible = false;
        }
        else
        {
            _categoryId = 0;
            ViborPreview.IsVisible = true;
        }

        // The current search text is kept, and the load runs without the typing delay.
        await LoadDataAsync(_categoryId, SearchBar.Text, false);
    }

    private async void SearchBar_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressFilterEvents)
        {
            return;
        }

        await LoadDataAsync(_categoryId, e.NewTextValue, true);
    }

    /// <summary>
    /// Concurrent calls supersede each other: a call still waiting in its delay or on the API ends
    /// with `OperationCanceledException`, which is swallowed, so only the latest result reaches the
    /// list.
    /// </summary>
    private async Task LoadDataAsync(long category, string? name, bool useDebounce)
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        try
        {
            var searchText = name?.Trim();
            // The delay applies only to non-blank text, so clearing the box reloads at once.
            if (useDebounce && !string.IsNullOrWhiteSpace(searchText))
            {
                await Task.Delay(300, token);
            }

            // A single character such as "a" empties the list without asking the API; blank text
            // goes on to an unfiltered query.
            if (!string.IsNullOrWhiteSpace(searchText) && searchText.Length < 2)
            {
                _products.Clear();
                return;
            }

            var prices = await _apiServices.GetPriceAsync(
                Preferences.Get("UserMode", ""),
                category,
                searchText);
            // A result from a superseded call is discarded here, before the list is touched.
            token.ThrowIfCancellationRequested();

            foreach (var item in prices)
            {
                // A barcode that fails to generate leaves only that item without an image; the
                // rest still load.
                if (!string.IsNullOrWhiteSpace(item.barcode))
                {
                    try
                    {
                        item.BarcodeImage = BarcodeService.GenerateEAN13(item.barcode);
                    }
                    catch
                    {
                        item.BarcodeImage = null;
                    }
                }
            }
            _products.Clear();
            foreach (var item in prices)
            {
                _products.Add(item);
            }

            // The range is reset before preloading, so the first screenful of cards is warmed
            // first.
            ResetVisibleProductRange();
            // Runs without being awaited; it shares the load token, so the next load cancels it.
            _ = PreloadVisibleGalleriesAsync(token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private void StartGalleryRotation()
    {
        // Restarting cancels the previous loop, so at most one loop driven by this method is left
        // running.
        _galleryCts?.Cancel();
        _galleryCts?.Dispose();
        _galleryCts = new CancellationTokenSource();
        _ = RotateGalleriesAsync(_galleryCts.Token);
    }

    private async Task RotateGalleriesAsync(CancellationToken cancellationToken)
    {
        // When the token is cancelled, the wait throws `OperationCanceledException` and the loop
        // ends quietly.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(4));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                // Runs on the main thread because the products are bound to the UI and the scroll
                // handler writes the range there.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    if (_products.Count == 0 || DateTime.UtcNow - _lastCatalogScrollUtc < TimeSpan.FromMilliseconds(800))
                    {
                        return;
                    }

                    // The list may have shrunk since the range was recorded. Example: with 5
                    // products and a stored range of 7–9, both ends clamp to 4.
                    var first = Math.Clamp(_firstVisibleProductIndex, 0, _products.Count - 1);
                    var last = Math.Clamp(_lastVisibleProductIndex, first, _products.Count - 1);
                    for (var i = first; i <= last; i++)
                    {
                        // Only visible cards change photo, and only once per tick.
                        _products[i].AdvancePhoto();
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private void PriceTable_Scrolled(object? sender, ItemsViewScrolledEventArgs e)
    {
        // An empty list resets the range to "nothing visible".
        if (_products.Count == 0)
        {
            _firstVisibleProductIndex = 0;
            _lastVisibleProductIndex = -1;
            return;
        }

        _lastCatalogScrollUtc = DateTime.UtcNow;
        _firstVisibleProductIndex = Math.Clamp(e.FirstVisibleItemIndex, 0, _products.Count - 1);
        // `last` is clamped to at least `first`, so the range is never reversed.
        _lastVisibleProductIndex = Math.Clamp(e.LastVisibleItemIndex, _firstVisibleProductIndex, _products.Count - 1);
        // Preloads only while the current load is still live, and borrows its token so a new load
        // cancels the preload.
        if (_loadCts is { IsCancellationRequested: false } loadCts)
        {
            _ = PreloadVisibleGalleriesAsync(loadCts.Token);
        }
    }

    private async Task PreloadVisibleGalleriesAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (_products.Count == 0)
            {
                return;
            }

            var first = Math.Clamp(_firstVisibleProductIndex, 0, _products.Count - 1);
            // Extends the range by one row. Example: span 2 and visible items 0–3 give items 0–5,
            // limited to the last index.
            var last = Math.Clamp(_lastVisibleProductIndex + _catalogSpan, first, _products.Count - 1);
            // `ToArray` snapshots the slice before the warm-up tasks start; any failure is
            // swallowed because warming is best effort.
            await Task.WhenAll(_products.Skip(first).Take(last - first + 1).ToArray()
                .Select(product => ProductPhotoCacheService.WarmGalleryAsync(product, cancellationToken)));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private void ResetVisibleProductRange()
    {
        _firstVisibleProductIndex = 0;
        // Assumes two rows are visible. Example: span 2 gives index 3; span 1 gives 1; 2 products
        // with span 3 give 1.
        _lastVisibleProductIndex = _products.Count == 0
            ? -1
            : Math.Min(_products.Count - 1, Math.Max(_catalogSpan * 2 - 1, 0));
    }
    private async void Barcode_Clicked(object sender, EventArgs e)
    {
        // The button must carry the product in `CommandParameter`; otherwise the handler does
        // nothing.
        if (sender is not Button button || button.CommandParameter is not PriceDTO item)
            return;

        try
        {
            // A null result means the server returned no PDF.
            var result = await _apiServices.GenerateDocumentAsync("Label23x45", item.idtovara, Preferences.Get("UserMode", ""));

            if (result == null)
            {
                await DisplayAlertAsync("Ошибка", "Не удалось получить PDF.", "ОК");
                return;
            }

            // Only the file-name part of the returned name is kept, so the file is written
            // directly into the cache directory.
            var fileName = Path.GetFileName(result.FileName);

            var path = Path.Combine(
                FileSystem.CacheDirectory,
            fileName);

            // A previous file with the same name is overwritten.
            await File.WriteAllBytesAsync(path, result.Bytes);

            // The PDF is handed to the platform's default viewer.
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                Title = "PDF",
                File = new ReadOnlyFile(path)
            });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }
    private async void OpenProduct_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not PriceDTO item)
            return;

        // The product editor opens modally, keyed by the product id.
        await Navigation.PushModalAsync(new ProductCorrectionPage(item.idtovara));
    }


    /// <summary>
    /// Walks up from the element itself through its parents and returns null if no ancestor is of
    /// type `T`.
    /// </summary>
    private T? FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T result)
                return result;

            element = element.Parent;
        }

        return null;
    }
    private async void OnPressed(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            // The nearest `Border` above the button shrinks to 96% in 80 ms; `OnReleased` restores
            // it.
            var card = FindParent<Border>(button);
            if (card != null)
            {
                await card.ScaleToAsync(0.96, 80, Easing.CubicOut);
            }
        }
    }

    private async void OnReleased(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var card = FindParent<Border>(button);
            if (card != null)
            {
                await card.ScaleToAsync(1, 80, Easing.CubicOut);
            }
        }
    }

    private async void SiteSettingsToggle_Clicked(object? sender, EventArgs e)
    {
        // Closing the panel needs no permission check; only opening does.
        if (SiteSettingsPanel.IsVisible)
        {
            SiteSettingsPanel.IsVisible = false;
            SiteSettingsToggle.Text = "⚙  Настройки цены сайта    +";
            return;
        }

        if (!AppAccess.CanEdit("AD"))
        {
            return;
        }

        try
        {
            if (!_siteSettingsLoaded)
            {
                var settings = await _apiServices.GetSiteTargetSettingsAsync();
                AcquiringEntry.Text = N(settings.AcquiringPct);
                TaxEntry.Text = N(settings.TaxPct);
                ProfitEntry.Text = N(settings.TargetProfit);
                ExtraEntry.Text = N(settings.ExtraFixedPerUnit);
                RoundingEntry.Text = N(settings.RoundStep);
                SiteMonthlyEntry.Text = N(settings.SiteMonthlyCost);
                MailMonthlyEntry.Text = N(settings.MailMonthlyCost);
                AdsMonthlyEntry.Text = N(settings.AdvertisingMonthlyBudget);
                ProjectedUnitsEntry.Text = N(settings.ProjectedUnitsPerMonth);
                AdsPerOrderEntry.Text = N(settings.AdvertisingPerOrder);
                DeliveryPerOrderEntry.Text = N(settings.DeliveryShopPerOrder);
                UnitsPerOrderEntry.Text = N(settings.ExpectedUnitsPerOrder);
                // Set only after every field is filled, so if the fetch throws, the next click
                // tries again.
                _siteSettingsLoaded = true;
            }

            SiteSettingsPanel.IsVisible = true;
            SiteSettingsToggle.Text = "⚙  Настройки цены сайта    −";
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Цена сайта", ex.Message, "ОК");
        }
    }

    /// <summary>
    /// Formats with up to two decimals in the current culture, and null gives an empty string.
    /// Example: 12.345 becomes "12,35" under a comma culture, which `ParseMoney` reads back.
    /// </summary>
    private static string N(decimal? value) => value?.ToString("0.##", CultureInfo.CurrentCulture) ?? string.Empty;

    private static decimal ParseMoney(Entry field, string name)
    {
        // Commas become dots and parsing uses the invariant culture. Example: " 3,5 " parses as
        // 3.5.
        if (!decimal.TryParse((field.Text ?? "").Trim().Replace(',', '.'),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException("Введите число в поле «" + name + "».");
        return value;
    }

    /// <summary>
    /// A blank field gives null; any other text must parse, or the same exception as `ParseMoney`
    /// is thrown.
    /// </summary>
    private static decimal? ParseOptional(Entry field, string name) =>
        string.IsNullOrWhiteSpace(field.Text) ? null : ParseMoney(field, name);

    private async void SiteSettingsSave_Clicked(object? sender, EventArgs e)
    {
        // Blocks a second save while one is in progress, and saves from users without edit rights.
        if (_savingSiteSettings || !AppAccess.CanEdit("AD"))
        {
            return;
        }

        try
        {
            // Every field is parsed before the confirmation, so one invalid entry aborts the save
            // before anything is sent.
            var settings = new SiteTargetSettingsModel
            {
                AcquiringPct = ParseMoney(AcquiringEntry, "Эквайринг"),
                TaxPct = ParseMoney(TaxEntry, "Налог"),
                TargetProfit = ParseMoney(ProfitEntry, "Прибыль"),
                ExtraFixedPerUnit = ParseMoney(ExtraEntry, "Прочие расходы"),
                RoundStep = ParseMoney(RoundingEntry, "Округление"),
                SiteMonthlyCost = ParseMoney(SiteMonthlyEntry, "Сайт в месяц"),
                MailMonthlyCost = ParseMoney(MailMonthlyEntry, "Почта в месяц"),
                AdvertisingMonthlyBudget = ParseMoney(AdsMonthlyEntry, "Реклама в месяц"),
                ProjectedUnitsPerMonth = ParseOptional(ProjectedUnitsEntry, "План товаров в месяц"),
                AdvertisingPerOrder = ParseMoney(AdsPerOrderEntry, "Реклама на заказ"),
                DeliveryShopPerOrder = ParseMoney(DeliveryPerOrderEntry, "Доставка на заказ"),
                ExpectedUnitsPerOrder = ParseOptional(UnitsPerOrderEntry, "Товаров в заказе")
            };

            var ok = await DisplayAlertAsync("Пересчитать цены сайта?",
                "Настройки будут сохранены. Все цены сайта пересчитаются, включая ранее исправленные вручную. Остальные цены останутся прежними. Продолжить?",
                "Пересчитать", "Отмена");
            if (!ok) return;

            _savingSiteSettings = true;
            SiteSettingsSave.IsEnabled = false;
            // The returned count is the number of site prices recalculated, shown in the final
            // alert.
            var count = await _apiServices.SaveSiteTargetSettingsAsync(settings);
            _siteSettingsLoaded = false;
            SiteSettingsPanel.IsVisible = false;
            SiteSettingsToggle.Text = "⚙  Настройки цены сайта    +";
            // Reloads with the current filter so the list shows the recalculated prices.
            await LoadDataAsync(_categoryId, SearchBar.Text, false);
            await DisplayAlertAsync("Готово", $"Пересчитано цен сайта: {count}.", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Настройки цены сайта", ex.Message, "ОК");
        }
        finally
        {
            // Runs even when the user cancels or the save fails, so the button never stays
            // disabled.
            _savingSiteSettings = false;
            SiteSettingsSave.IsEnabled = true;
        }
    }

    private async void SiteSettingsButton_Pressed(object? sender, EventArgs e)
    {
        if (sender is not Button button)
            return;

        // Stops any running scale so the press and release animations do not overlap.
        button.CancelAnimations();

        await button.ScaleToAsync(
            0.95,
            75,
            Easing.CubicOut);
    }

    private async void SiteSettingsButton_Released(object? sender, EventArgs e)
    {
        if (sender is not Button button)
            return;

        button.CancelAnimations();

        await button.ScaleToAsync(
            1.0,
            110,
            Easing.CubicOut);
    }
}
