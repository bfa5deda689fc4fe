/*
 * Shows a list of manufacturing orders and reloads it from the API whenever the search, status or
 * date filters change. Every reload goes through LoadAsync, which reads the user mode from
 * preferences, passes the current filter values to the service and refills the bound collection in
 * place. Loads share one cancellation source, so a newer load or leaving the page cancels the
 * older one, and only the latest load clears the busy state. The _filtersReady flag stops status
 * changes made in code from starting extra loads, and resizing rebuilds the filter grids for a
 * compact layout below 700 wide or a single-row layout above it.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BrireLor;

/// <summary>Список заказов на контрактное производство.</summary>
public partial class ManufacturingOrdersPage : ContentPage
{
    /// <summary>
    /// The collection is set once as ItemsSource and then cleared and refilled, so the view updates
    /// without being rebound.
    /// </summary>
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<ManufacturingOrderListModel> _orders = new();
    /// <summary>
    /// Index 0 means no status filter, because LoadAsync sends the status text only when the index
    /// is above 0, so this entry must stay first.
    /// </summary>
    private static readonly string[] Statuses =
    [
        "Все статусы", "Черновик", "На согласовании", "Согласован", "В производстве",
        "Готов к передаче", "Выполнен", "Отменён"
    ];
    /// <summary>
    /// Holds the source of the load now running; each LoadAsync replaces it, and it is cleared only
    /// by the load that still owns it.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Stays false while the constructor and the reset handler set the picker index, so
    /// SelectedIndexChanged does not start a load.
    /// </summary>
    private bool _filtersReady;

    public ManufacturingOrdersPage()
    {
        InitializeComponent();
        OrdersCollection.ItemsSource = _orders;
        StatusPicker.ItemsSource = Statuses;
        // This raises SelectedIndexChanged while _filtersReady is still false, so no load starts
        // before OnAppearing.
        StatusPicker.SelectedIndex = 0;
        DateFromPicker.Date = DateTime.Today.AddMonths(-1);
        DateToPicker.Date = DateTime.Today;
        _filtersReady = true;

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
        // Cancels a pending load so it does not fill the list after the page is left; that load's
        // finally block still clears the busy indicator.
        _loadCancellation?.Cancel();
        base.OnDisappearing();
    }

    private void ManufacturingOrdersPage_SizeChanged(object? sender, EventArgs e)
    {
        // Layout can report a width of zero or less before it is measured, and those sizes are
        // skipped.
        if (Width <= 0) return;

        var compact = Width < 700;
        OrdersLayout.Span = Width >= 1050 ? 2 : 1;
        PageContainer.Padding = compact ? new Thickness(9, 10, 9, 18) : new Thickness(18);
        // With a width of 1000, the page is not compact, so 1000 - 36 = 964 is used; a width of
        // 2000 is capped at 1450, and negative results are clamped to 0.
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - (compact ? 18 : 36), 0), 1450);
        PageContainer.HorizontalOptions = LayoutOptions.Center;
        // Definitions are cleared and rebuilt on every resize, so switching layouts never leaves
        // extra rows or columns.
        FiltersGrid.ColumnDefinitions.Clear();
        FiltersGrid.RowDefinitions.Clear();
        DateFilters.ColumnDefinitions.Clear();
        DateFilters.RowDefinitions.Clear();

        // In compact mode, search and status each span both columns, the date and refresh buttons
        // share the third row, and the date fields are stacked.
        if (compact)
        {
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(SearchContainer, 0, 0, 2);
            Place(StatusContainer, 1, 0, 2);
            Place(DateButton, 2, 0);
            Place(RefreshButton, 2, 1);

            DateFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            DateFilters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            DateFilters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            DateFilters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(DateFromContainer, 0, 0);
            Place(DateToContainer, 1, 0);
            Place(ResetButton, 2, 0);
        }
        else
        {
            // The wide layout keeps everything on one row: search takes the remaining width,
            // status is fixed at 210, and the buttons size to their content.
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 210 });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(SearchContainer, 0, 0);
            Place(StatusContainer, 0, 1);
            Place(DateButton, 0, 2);
            Place(RefreshButton, 0, 3);

            DateFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            DateFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            DateFilters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            DateFilters.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Place(DateFromContainer, 0, 0);
            Place(DateToContainer, 0, 1);
            Place(ResetButton, 0, 2);
        }
    }

    /// <summary>
    /// The span is always written, defaulting to 1, so a view that spanned two columns in compact
    /// mode does not keep that span in the wide layout.
    /// </summary>
    private static void Place(BindableObject view, int row, int column, int span = 1)
    {
        view.SetValue(Grid.RowProperty, row);
        view.SetValue(Grid.ColumnProperty, column);
        view.SetValue(Grid.ColumnSpanProperty, span);
    }

    private async Task LoadAsync()
    {
        // Without a stored mode, the load stops with an alert before touching the busy state or
        // the cancellation source.
        var mode = Preferences.Get("UserMode", string.Empty);
        if (string.IsNullOrWhiteSpace(mode))
        {
            await DisplayAlertAsync("Ошибка", "Не выбран режим работы приложения.", "ОК");
            return;
        }

        // Cancelling the previous load lets only the latest request write to the list, for example
        // when a refresh follows a search quickly.
        _loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        SetBusy(true);

        try
        {
            var orders = await _api.GetManufacturingOrdersAsync(
                mode,
                SearchEntry.Text,
                StatusPicker.SelectedIndex > 0 ? StatusPicker.SelectedItem?.ToString() : null,
                null,
                DateFilters.IsVisible ? DateOnly.FromDateTime(DateFromPicker.Date ?? DateTime.Today) : null,
                DateFilters.IsVisible ? DateOnly.FromDateTime(DateToPicker.Date ?? DateTime.Today) : null,
                cancellation.Token);

            // The call can return normally after a newer load or OnDisappearing has cancelled it,
            // so stale results are dropped here.
            if (cancellation.IsCancellationRequested) return;
            _orders.Clear();
            foreach (var order in orders) _orders.Add(order);
            SummaryLabel.Text = $"{_orders.Count} заказов · полный цикл от ТЗ до продажи";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Ошибка загрузки", error.Message, "ОК");
        }
        finally
        {
            // An older load that finishes after a newer one has started no longer owns the field,
            // so it leaves the spinner running for the newer one.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                SetBusy(false);
            }
            cancellation.Dispose();
        }
    }

    private void SetBusy(bool value)
    {
        BusyIndicator.IsVisible = value;
        BusyIndicator.IsRunning = value;
        // The pull-to-refresh spinner is only ever stopped here; RefreshView starts it itself.
        if (!value) OrdersRefreshView.IsRefreshing = false;
    }

    private async void NewOrderButton_Clicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("manufacturing-order-editor");

    private void ToggleFiltersButton_Clicked(object sender, EventArgs e)
        => FiltersCard.IsVisible = !FiltersCard.IsVisible;

    private async void OpenOrderButton_Clicked(object sender, EventArgs e)
    {
        // The order comes from the button's CommandParameter in the item template, and its Id
        // becomes the editor's query parameter.
        if (sender is Button { CommandParameter: ManufacturingOrderListModel order })
            await Shell.Current.GoToAsync($"manufacturing-order-editor?id={order.Id}");
    }

    private async void SearchEntry_Completed(object sender, EventArgs e) => await LoadAsync();
    private async void StatusPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_filtersReady) await LoadAsync();
    }

    private async void DateButton_Clicked(object sender, EventArgs e)
    {
        DateFilters.IsVisible = !DateFilters.IsVisible;
        // Hiding the date panel reloads the list without dates, while showing it waits for an
        // explicit refresh or search.
        if (!DateFilters.IsVisible) await LoadAsync();
    }

    private async void RefreshButton_Clicked(object sender, EventArgs e) => await LoadAsync();
    private async void OrdersRefreshView_Refreshing(object sender, EventArgs e) => await LoadAsync();

    private async void ResetButton_Clicked(object sender, EventArgs e)
    {
        // Resetting the status index would otherwise trigger a load before the filters are fully
        // reset, and then a second one below.
        _filtersReady = false;
        SearchEntry.Text = string.Empty;
        StatusPicker.SelectedIndex = 0;
        DateFromPicker.Date = DateTime.Today.AddMonths(-1);
        DateToPicker.Date = DateTime.Today;
        DateFilters.IsVisible = false;
        _filtersReady = true;
        await LoadAsync();
    }

    /// <summary>
    /// Returns the element itself or its nearest ancestor of type T, or null when the parent chain
    /// has none.
    /// </summary>
    private T? FindParent<T>(Element? element) where T : Element
    {
        while (element is not null)
        {
            if (element is T found) return found;
            element = element.Parent;
        }
        return null;
    }

    private async void HeaderButton_Pressed(object sender, EventArgs e)
    {
        // Pressing shrinks the enclosing Border to 94% over 70 ms, and releasing scales it back to
        // 1.0.
        if (sender is Button b && FindParent<Border>(b) is { } card)
            await card.ScaleToAsync(0.94, 70, Easing.CubicOut);
    }

    private async void HeaderButton_Released(object sender, EventArgs e)
    {
        if (sender is Button b && FindParent<Border>(b) is { } card)
            await card.ScaleToAsync(1.0, 70, Easing.CubicOut);
    }
}
