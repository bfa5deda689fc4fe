/*
 * Shows the purchase settings of materials for the mode stored in preferences, and lets each
 * material be saved one at a time. LoadAsync fetches the list through ApiServices and refills the
 * bound collection in place. Appearing, pull-to-refresh, search completion and debounced typing
 * all trigger it. A save reloads the list afterwards, and while a save runs the _saving flag
 * blocks both loads and further saves. Each new load cancels the previous one, and only the newest
 * load clears the busy overlay.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class PurchaseSettingsPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    private readonly ObservableCollection<PurchaseMaterialSettingModel> _items = [];
    /// <summary>
    /// Holds the source of the newest load only; an older load compares against it to learn it has
    /// been superseded.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// True from just before a save request until its finally block, so LoadAsync and other save
    /// clicks return at once.
    /// </summary>
    private bool _saving;

    public PurchaseSettingsPage()
    {
        InitializeComponent();
        MaterialsCollection.ItemsSource = _items;

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        _loadCancellation?.Cancel();
        _searchCancellation?.Cancel();
        base.OnDisappearing();
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // Picks two columns when the page is at least 920 wide and one otherwise: a width of 900
        // gives one column, 1000 gives two.
        MaterialsCollection.ItemsLayout = new GridItemsLayout(
            Width >= 920 ? 2 : 1,
            ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 10,
            VerticalItemSpacing = 10
        };
    }

    private async Task LoadAsync()
    {
        if (_saving)
        {
            return;
        }

        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }

        // Cancels a load still in flight so its late response cannot replace the list after this
        // newer one.
        _loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;

        SetBusy(true, "Загрузка настроек…");
        try
        {
            // A blank or whitespace-only search sends a null query; other text is trimmed, so "
            // bolt " is sent as "bolt".
            var query = string.IsNullOrWhiteSpace(SearchEntry.Text) ? null : SearchEntry.Text.Trim();
            var items = await _apiServices.GetPurchaseMaterialsAsync(mode, query, cancellation.Token);

            _items.Clear();
            foreach (var item in items)
            {
                item.PrepareForEditing();
                _items.Add(item);
            }
        }
        catch (OperationCanceledException)
        {
            // Новый запрос уже запущен.
        }
        catch (Exception exception)
        {
            // Errors from a load that has since been cancelled are dropped rather than shown.
            if (!cancellation.IsCancellationRequested)
            {
                await DisplayAlertAsync("Настройки закупок", exception.Message, "ОК");
            }
        }
        finally
        {
            // Only the load still registered as newest hides the refresh spinner and busy card; a
            // superseded load skips this so it does not hide the overlay of the one that replaced
            // it.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                MaterialsRefreshView.IsRefreshing = false;
                SetBusy(false);
            }
            cancellation.Dispose();
        }
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        if (_saving ||
            sender is not Button button ||
            button.CommandParameter is not PurchaseMaterialSettingModel item)
        {
            return;
        }

        // A null, empty, negative or non-numeric minimum stops here before any request, and the
        // mode is not checked yet.
        if (!TryReadNonNegativeDouble(item.MinimumStockInput, out var minimum))
        {
            await DisplayAlertAsync("Проверьте данные", "Минимальный остаток должен быть числом не меньше нуля.", "ОК");
            return;
        }

        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }

        // Turning purchasing off for a material with an open purchase needs confirmation;
        // declining flips the switch back on and saves nothing.
        if (!item.PurchaseEnabled && item.HasOpenPurchase)
        {
            var confirmed = await DisplayAlertAsync(
                "Отключить закупку?",
                "Открытая потребность будет закрыта. Расходник скроется со склада после полного расходования.",
                "Отключить",
                "Отмена");

            if (!confirmed)
            {
                item.PurchaseEnabled = true;
                return;
            }
        }

        // The flag is set before the first await so a second click during the request is ignored.
        _saving = true;
        button.IsEnabled = false;
        var oldText = button.Text;
        button.Text = "Сохранение…";
        SetBusy(true, "Сохранение…");
        try
        {
            var result = await _apiServices.SavePurchaseMaterialSettingsAsync(item.Id, new UpdatePurchaseMaterialSettingModel
            {
                Mode = mode,
                MinimumStock = minimum,
                PurchaseEnabled = item.PurchaseEnabled
            });

            // On a failed result the return skips the reload below, though the finally block still
            // restores the button.
            if (!result.Success)
            {
                await DisplayAlertAsync("Настройки закупок", result.Message, "ОК");
                return;
            }

            await DisplayAlertAsync("Готово", result.Message, "ОК");
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Настройки закупок", exception.Message, "ОК");
        }
        finally
        {
            _saving = false;
            button.IsEnabled = true;
            button.Text = oldText;
            SetBusy(false);
        }

        // Reloads after a success or an exception, not after a failed result; it has to follow the
        // finally block, because LoadAsync returns immediately while _saving is still true.
        await LoadAsync();
    }

    private async void MaterialsRefreshView_Refreshing(object? sender, EventArgs e)
    {
        await LoadAsync();
    }

    private async void SearchEntry_Completed(object? sender, EventArgs e)
    {
        await LoadAsync();
    }

    private async void SearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Each keystroke cancels the pending delay, so a load runs only after 350 ms without
        // typing; typing "abc" quickly yields one load, not three.
        _searchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;

        try
        {
            await Task.Delay(350, cancellation.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
            // Пользователь продолжил ввод.
        }
        finally
        {
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private static bool TryReadNonNegativeDouble(string? text, out double value)
    {
        // Tries the current culture first, then the invariant culture with a comma turned into a
        // dot, so both "2,5" and "2.5" read as 2.5; group separators are allowed only by the
        // last attempt. Negative, NaN and infinite values are rejected.
        return (double.TryParse(
                    text,
                    NumberStyles.Number & ~NumberStyles.AllowThousands,
                    CultureInfo.CurrentCulture,
                    out value) ||
                double.TryParse(
                    text?.Replace(',', '.'),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out value) ||
                double.TryParse(
                    text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out value)) &&
               value >= 0 &&
               !double.IsNaN(value) &&
               !double.IsInfinity(value);
    }

    private void SetBusy(bool visible, string message = "Загрузка…")
    {
        BusyLabel.Text = message;
        BusyCard.IsVisible = visible;
    }

    private string? CurrentMode()
    {
        // An empty or whitespace mode makes both callers stop without a request; the alert is not
        // awaited, so the caller returns at once.
        var mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode))
        {
            return mode;
        }

        _ = DisplayAlertAsync("Настройки закупок", "Не выбран режим работы приложения.", "ОК");
        return null;
    }
}
