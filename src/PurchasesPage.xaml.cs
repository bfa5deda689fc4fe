/*
 * Shows a list of material purchases, filtered by status and search text, and lets the user record
 * an order, drop an item, confirm receipt or cancel an order. Every load goes through LoadAsync,
 * which cancels any earlier load and refills the observable collection bound to the list. Every
 * item change goes through RunActionAsync, which holds the _operationRunning flag, disables the
 * page, sends the change with the item's version and then reloads. The working mode is read from
 * preferences on each call, and no load or change is sent without it. Typing in the search box is
 * debounced before a reload, and leaving the page cancels any pending load or debounce.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.ObjectModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class PurchasesPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Assigned once as ItemsSource in the constructor, then cleared and refilled by each load
    /// rather than replaced, so the binding stays intact.
    /// </summary>
    private readonly ObservableCollection<PurchaseListItemModel> _items = [];
    /// <summary>
    /// Always holds the newest load's source, and each load's finally block compares against it by
    /// reference, so a load that was replaced does not hide the busy card of the load that replaced
    /// it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Status filter sent to the API. The filter buttons set it to "active", "needed" or "ordered",
    /// and SetFilterState highlights the matching button.
    /// </summary>
    private string _status = "active";
    /// <summary>
    /// The purchase whose order panel is open; it is cleared when the panel hides, and saving does
    /// nothing while it is null.
    /// </summary>
    private PurchaseListItemModel? _editingPurchase;
    /// <summary>
    /// Set only by RunActionAsync while a change request runs; during that time loads, closing the
    /// panel and every item button return early.
    /// </summary>
    private bool _operationRunning;

    public PurchasesPage()
    {
        InitializeComponent();
        PurchasesCollection.ItemsSource = _items;
        SetFilterState();

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        // Cancelling here stops a pending load or search delay, and their finally blocks then
        // clear the fields and dispose the sources.
        _loadCancellation?.Cancel();
        _searchCancellation?.Cancel();
        base.OnDisappearing();
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // Uses two columns from a width of 920 upward, so a width of 1000 gives 2 and a width of
        // 800 gives 1.
        PurchasesCollection.ItemsLayout = new GridItemsLayout(
            Width >= 920 ? 2 : 1,
            ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 10,
            VerticalItemSpacing = 10
        };

        var compact = Width < 700;
        OrderPanel.VerticalOptions = compact ? LayoutOptions.Start : LayoutOptions.Center;
        // On narrow pages the panel is capped at the page height minus 28 but never below 280: a
        // height of 500 gives 472, and 250 gives 280. Wide pages use 620, and so does a size pass
        // where the height is still 0.
        OrderPanel.MaximumHeightRequest = compact && Height > 0
            ? Math.Max(280, Height - 28)
            : 620;
    }

    private async Task LoadAsync()
    {
        // A load is skipped while a change runs; RunActionAsync clears the flag before its own
        // reload so that reload is not skipped.
        if (_operationRunning)
            return;

        var mode = CurrentMode();
        if (mode is null)
            return;

        // Cancelling the older token lets the newer load win, because the older one then ends in
        // OperationCanceledException or has its error alert suppressed by the
        // IsCancellationRequested check.
        _loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        SetBusy(true, "Загрузка закупок…");

        try
        {
            // Search text that is blank or only whitespace is sent as null; any other text is
            // trimmed first.
            var purchases = await _apiServices.GetPurchasesAsync(
                mode,
                _status,
                string.IsNullOrWhiteSpace(SearchEntry.Text) ? null : SearchEntry.Text.Trim(),
                cancellation.Token);

            _items.Clear();
            foreach (var purchase in purchases)
                _items.Add(purchase);

            CountLabel.Text = FormatCount(_items.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!cancellation.IsCancellationRequested)
                await DisplayAlertAsync("Закупки", exception.Message, "ОК");
        }
        finally
        {
            // Only the load that still owns _loadCancellation hides the busy card and stops the
            // pull-to-refresh spinner, but every source is disposed.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                SetBusy(false);
                PurchasesRefreshView.IsRefreshing = false;
            }

            cancellation.Dispose();
        }
    }

    private async Task SetStatusAsync(string status)
    {
        // The status is stored before loading so LoadAsync sends the new filter. If a change is
        // running, the load is skipped but the status and button colours still change.
        _status = status;
        SetFilterState();
        await LoadAsync();
    }

    private void SetFilterState()
    {
        SetFilterButton(ActiveButton, _status == "active");
        SetFilterButton(NeededButton, _status == "needed");
        SetFilterButton(OrderedButton, _status == "ordered");
    }

    private static void SetFilterButton(Button button, bool selected)
    {
        button.BackgroundColor = Color.FromArgb(selected ? "#F6DA72" : "#F2ECE4");
        button.TextColor = Color.FromArgb("#3D302B");
    }

    private async void ActiveButton_Clicked(object? sender, EventArgs e)
        => await SetStatusAsync("active");

    private async void NeededButton_Clicked(object? sender, EventArgs e)
        => await SetStatusAsync("needed");

    private async void OrderedButton_Clicked(object? sender, EventArgs e)
        => await SetStatusAsync("ordered");

    private async void PurchasesRefreshView_Refreshing(object? sender, EventArgs e)
        => await LoadAsync();

    private async void SearchEntry_Completed(object? sender, EventArgs e)
        => await LoadAsync();

    /// <summary>
    /// Each keystroke cancels the previous 350 ms delay, so a load starts only once the text has
    /// stayed unchanged for 350 ms; three letters typed 100 ms apart cause one load, 350 ms after
    /// the last letter.
    /// </summary>
    private async void SearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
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
        }
        finally
        {
            if (ReferenceEquals(_searchCancellation, cancellation))
                _searchCancellation = null;

            cancellation.Dispose();
        }
    }

    private async void SettingsButton_Clicked(object? sender, EventArgs e)
        => await Shell.Current.GoToAsync("purchase-settings");

    private void OrderButton_Clicked(object? sender, EventArgs e)
    {
        // The button's CommandParameter must be the list item; any other sender is ignored.
        if (_operationRunning || sender is not Button { CommandParameter: PurchaseListItemModel purchase })
            return;

        _editingPurchase = purchase;
        OrderMaterialLabel.Text = purchase.MaterialName;
        // Any existing ordered values prefill the entries using the current culture, and the
        // entries stay empty when no value is set.
        OrderQuantityEntry.Text = purchase.OrderedQuantity?.ToString(System.Globalization.CultureInfo.CurrentCulture)
            ?? string.Empty;
        OrderCostEntry.Text = purchase.OrderedCost?.ToString(System.Globalization.CultureInfo.CurrentCulture)
            ?? string.Empty;
        ShowOrderPanel(true);

        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), () => OrderQuantityEntry.Focus());
    }

    private void OrderQuantityEntry_Completed(object? sender, EventArgs e)
        => OrderCostEntry.Focus();

    private void CloseOrderPanelButton_Clicked(object? sender, EventArgs e)
    {
        if (!_operationRunning)
            ShowOrderPanel(false);
    }

    private async void SaveOrderButton_Clicked(object? sender, EventArgs e)
    {
        if (_operationRunning || _editingPurchase is null)
            return;

        // Both fields must parse as positive whole numbers, so "0" or "2,5" is rejected with an
        // alert and focus goes back to that field.
        if (!int.TryParse(OrderQuantityEntry.Text, out var quantity) || quantity <= 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Введите заказанное количество больше нуля.", "ОК");
            OrderQuantityEntry.Focus();
            return;
        }

        if (!int.TryParse(OrderCostEntry.Text, out var cost) || cost <= 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Введите общую стоимость заказа больше нуля.", "ОК");
            OrderCostEntry.Focus();
            return;
        }

        var model = new ChangePurchaseModel
        {
            Mode = CurrentMode() ?? string.Empty,
            Action = "order",
            Quantity = quantity,
            Cost = cost,
            Version = _editingPurchase.Version
        };

        // CurrentMode has already shown an alert when no mode is set, so this just stops.
        if (string.IsNullOrWhiteSpace(model.Mode))
            return;

        SaveOrderButton.Text = "Сохранение…";
        // No success alert is shown here; the panel closes only when the change succeeds, so after
        // a failure the entries stay filled for another try.
        var success = await RunActionAsync(_editingPurchase.Id, model, showSuccessMessage: false);
        SaveOrderButton.Text = "Сохранить заказ";
        if (success)
            ShowOrderPanel(false);
    }

    private async void NotRequiredButton_Clicked(object? sender, EventArgs e)
    {
        if (_operationRunning || sender is not Button { CommandParameter: PurchaseListItemModel purchase })
            return;

        if (!await DisplayAlertAsync(
            "Больше не закупать?",
            $"«{purchase.MaterialName}» исчезнет из закупок. Когда остаток станет нулевым, расходник также скроется со склада.",
            "Не закупать",
            "Отмена"))
        {
            return;
        }

        // When no mode is set, the mode is empty and RunActionAsync returns false without calling
        // the API.
        await RunActionAsync(
            purchase.Id,
            new ChangePurchaseModel
            {
                Mode = CurrentMode() ?? string.Empty,
                Action = "not_required",
                Version = purchase.Version
            });
    }

    private async void ReceiveButton_Clicked(object? sender, EventArgs e)
    {
        if (_operationRunning || sender is not Button { CommandParameter: PurchaseListItemModel purchase })
            return;

        // The ordered quantity is printed with no decimals and followed by the unit when one
        // exists, so 12 with unit "шт" reads "12 шт".
        var quantity = $"{purchase.OrderedQuantity:0}" + (string.IsNullOrWhiteSpace(purchase.Unit) ? string.Empty : " " + purchase.Unit);
        if (!await DisplayAlertAsync(
            "Подтвердить получение?",
            $"На склад будет добавлено {quantity}, " +
            $"а в бухгалтерии будет списано {purchase.OrderedCostText}.",
            "Получено",
            "Отмена"))
        {
            return;
        }

        await RunActionAsync(
            purchase.Id,
            new ChangePurchaseModel
            {
                Mode = CurrentMode() ?? string.Empty,
                Action = "receive",
                Version = purchase.Version
            });
    }

    private async void ReturnToNeededButton_Clicked(object? sender, EventArgs e)
    {
        if (_operationRunning || sender is not Button { CommandParameter: PurchaseListItemModel purchase })
            return;

        if (!await DisplayAlertAsync(
            "Отменить заказ?",
            "Количество и стоимость будут очищены, а расходник вернётся в список «Нужно купить».",
            "Отменить заказ",
            "Не менять"))
        {
            return;
        }

        await RunActionAsync(
            purchase.Id,
            new ChangePurchaseModel
            {
                Mode = CurrentMode() ?? string.Empty,
                Action = "return_to_needed",
                Version = purchase.Version
            });
    }

    /// <summary>
    /// Returns true only when the server reports success; a failure result or an exception shows
    /// its message and returns false.
    /// </summary>
    private async Task<bool> RunActionAsync(
        long purchaseId,
        ChangePurchaseModel model,
        bool showSuccessMessage = true)
    {
        if (_operationRunning || string.IsNullOrWhiteSpace(model.Mode))
            return false;

        _operationRunning = true;
        SetBusy(true, "Сохранение…");
        MainContent.IsEnabled = false;
        OrderPanel.IsEnabled = false;

        try
        {
            var result = await _apiServices.ChangePurchaseAsync(purchaseId, model);
            if (!result.Success)
            {
                await DisplayAlertAsync("Закупки", result.Message, "ОК");
                return false;
            }

            if (showSuccessMessage)
                await DisplayAlertAsync("Готово", result.Message, "ОК");

            // The flag and controls are reset before the reload because LoadAsync would otherwise
            // return at once; the finally block repeats the reset for the failure paths.
            _operationRunning = false;
            MainContent.IsEnabled = true;
            OrderPanel.IsEnabled = true;
            await LoadAsync();
            return true;
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Закупки", exception.Message, "ОК");
            return false;
        }
        finally
        {
            _operationRunning = false;
            MainContent.IsEnabled = true;
            OrderPanel.IsEnabled = true;
            // This runs after the reload has finished, so the busy card is hidden last.
            SetBusy(false);
        }
    }

    private void ShowOrderPanel(bool visible)
    {
        OrderPanelHost.IsVisible = visible;
        // The list stays disabled while the panel is open and is enabled again when the panel
        // closes.
        MainContent.IsEnabled = !visible;
        if (!visible)
        {
            OrderQuantityEntry.Unfocus();
            OrderCostEntry.Unfocus();
            // Clearing the purchase means a later save without reopening the panel does nothing.
            _editingPurchase = null;
            OrderQuantityEntry.Text = string.Empty;
            OrderCostEntry.Text = string.Empty;
        }
    }

    private void SetBusy(bool visible, string message = "Загрузка…")
    {
        BusyLabel.Text = message;
        BusyCard.IsVisible = visible;
    }

    private string? CurrentMode()
    {
        // The mode is read from preferences on every call, and a blank value counts as no mode.
        var mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode))
            return mode;

        // The alert is not awaited, so the caller gets null at once and the alert shows on its
        // own.
        _ = DisplayAlertAsync("Закупки", "Не выбран режим работы приложения.", "ОК");
        return null;
    }

    private static string FormatCount(int count)
    {
        // Picks the Russian plural form: 11 to 14 take "позиций", a last digit of 1 takes
        // "позиция", 2 to 4 take "позиции", and all other counts take "позиций". For example, 21
        // gives "21 позиция", 12 gives "12 позиций" and 23 gives "23 позиции".
        var mod100 = count % 100;
        var mod10 = count % 10;
        var word = mod100 is >= 11 and <= 14
            ? "позиций"
            : mod10 == 1
                ? "позиция"
                : mod10 is >= 2 and <= 4
                    ? "позиции"
                    : "позиций";
        return $"{count} {word}";
    }

}
