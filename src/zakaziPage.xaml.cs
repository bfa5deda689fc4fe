/*
 * Shows a list of orders from a remote service and lets the user narrow it with a search text and
 * a card of pickers, date switches and amount entries. Each time the page appears it loads the
 * warehouse list once and then the orders. Refresh, search, apply and reset all call
 * LoadOrdersAsync, which reads every filter control at the moment it runs and replaces the bound
 * order collection. Two flags keep loads from overlapping: a call that arrives during a load marks
 * one follow-up load, which runs when the current load ends. Size changes rebuild the grid layouts
 * for wide, medium and compact widths.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.ObjectModel;

namespace BrireLor;

public partial class ZakaziPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Bound as the list's ItemsSource, so it is cleared and refilled in place rather than
    /// replaced.
    /// </summary>
    private readonly ObservableCollection<OrderListItemModel> _orders = new();
    /// <summary>
    /// Holds a leading "all warehouses" entry with Id 0, followed by the warehouses the server
    /// returns.
    /// </summary>
    private readonly ObservableCollection<OrderWarehouseModel> _warehouses = new();
    private bool _isLoading;
    /// <summary>
    /// Set when a load is requested while _isLoading is true; any number of such requests collapse
    /// into one extra load.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Becomes true only after a successful fetch, so a failed warehouse load is retried on the
    /// next appearance.
    /// </summary>
    private bool _warehousesLoaded;

    public ZakaziPage()
    {
        InitializeComponent();

        OrdersCollection.ItemsSource = _orders;
        WarehouseFilterPicker.ItemsSource = _warehouses;
        OrderTypeFilterPicker.ItemsSource = OrderTypes;
        SourceFilterPicker.ItemsSource = Sources;
        StatusFilterPicker.ItemsSource = Statuses;
        PaymentFilterPicker.ItemsSource = PaymentStatuses;

        // SelectedFilter sends null for an item whose text equals its picker's "all" text, so
        // these selections decide the starting filters.
        OrderTypeFilterPicker.SelectedIndex = 0;
        SourceFilterPicker.SelectedIndex = 0;
        StatusFilterPicker.SelectedIndex = 0;
        PaymentFilterPicker.SelectedIndex = 0;

        // The dates default to the last month but filter only while their switches are on.
        DateFromPicker.Date = DateTime.Today.AddMonths(-1);
        DateToPicker.Date = DateTime.Today;
        // The layout methods run only from this handler, so the grids stay as declared until the
        // first size change.
        SizeChanged += Page_SizeChanged;

        // Android returns early, so the WinUI branch is skipped there. Other platforms keep the
        // default navigation bar.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
            return;
        }

        if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    /// <summary>
    /// Warehouses are awaited first so the picker is filled before the order query reads its
    /// SelectedItem. Orders reload on every appearance.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await LoadWarehousesAsync();
        await LoadOrdersAsync();
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // Example: a width of 1000 gives 2 list columns, 4 pickers per row and 3 detail columns. A
        // width of 700 gives 1, 2 and 1 with the non-compact search row. A width of 600 also
        // switches to compact search, amounts and padding.
        var isWide = Width >= 940;
        var isCompact = Width < 650;

        OrdersCollection.ItemsLayout = new GridItemsLayout(isWide ? 2 : 1, ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 8,
            VerticalItemSpacing = 2
        };

        ArrangeFilterGrid(FilterPickerGrid, isWide ? 4 : 2);
        ArrangeFilterGrid(FilterDetailsGrid, isWide ? 3 : 1);
        ArrangeSearch(isCompact);
        ArrangeAmountFilters(isCompact);

        PageLayout.Padding = isCompact
            ? new Thickness(9, 10, 9, 16)
            : new Thickness(18, 16, 18, 18);
    }

    /// <summary>
    /// Compact puts the search box across both columns of row 0 and the two buttons side by side in
    /// row 1. Otherwise everything sits on one row, with a star-width box and two auto-width button
    /// columns.
    /// </summary>
    private void ArrangeSearch(bool compact)
    {
        SearchGrid.ColumnDefinitions.Clear();
        SearchGrid.RowDefinitions.Clear();

        if (compact)
        {
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SearchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            SearchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Place(SearchBorder, 0, 0, 2);
            Place(SearchButton, 1, 0);
            Place(FiltersButton, 1, 1);
            SearchButton.HorizontalOptions = LayoutOptions.Fill;
            FiltersButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            SearchGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Place(SearchBorder, 0, 0);
            Place(SearchButton, 0, 1);
            Place(FiltersButton, 0, 2);
            SearchButton.HorizontalOptions = LayoutOptions.End;
            FiltersButton.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// Compact uses a 2×2 grid with the amounts above the buttons. Otherwise all four sit on one
    /// row.
    /// </summary>
    private void ArrangeAmountFilters(bool compact)
    {
        AmountFilterGrid.ColumnDefinitions.Clear();
        AmountFilterGrid.RowDefinitions.Clear();

        if (compact)
        {
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            AmountFilterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AmountFilterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Place(AmountFromBorder, 0, 0);
            Place(AmountToBorder, 0, 1);
            Place(ResetFiltersButton, 1, 0);
            Place(ApplyFiltersButton, 1, 1);
            ResetFiltersButton.HorizontalOptions = LayoutOptions.Fill;
            ApplyFiltersButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AmountFilterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            AmountFilterGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Place(AmountFromBorder, 0, 0);
            Place(AmountToBorder, 0, 1);
            Place(ResetFiltersButton, 0, 2);
            Place(ApplyFiltersButton, 0, 3);
            ResetFiltersButton.HorizontalOptions = LayoutOptions.End;
            ApplyFiltersButton.HorizontalOptions = LayoutOptions.End;
        }
    }

    /// <summary>
    /// The span is always written, so a view that spanned two columns in compact mode goes back to
    /// one column in the wide layout.
    /// </summary>
    private static void Place(BindableObject view, int row, int column, int columnSpan = 1)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, columnSpan);
    }

    /// <summary>
    /// Lays out children in row-major order. Example: 7 children in 2 columns give Ceiling(3.5) = 4
    /// rows, and child 5 lands at row 2, column 1. An empty grid is left untouched.
    /// </summary>
    private static void ArrangeFilterGrid(Grid grid, int columns)
    {
        if (grid.Children.Count == 0)
        {
            return;
        }

        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();

        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }

        // The cast to double keeps the division from truncating, so a partly filled last row still
        // gets a row.
        var rows = (int)Math.Ceiling(grid.Children.Count / (double)columns);
        for (var row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        for (var index = 0; index < grid.Children.Count; index++)
        {
            Grid.SetColumn((BindableObject)grid.Children[index], index % columns);
            Grid.SetRow((BindableObject)grid.Children[index], index / columns);
        }
    }

    private async Task LoadWarehousesAsync()
    {
        if (_warehousesLoaded)
        {
            return;
        }

        // The "UserMode" preference holds the base URL passed to the service. Here an empty value
        // skips silently, while the order load shows an alert for it.
        var baseUrl = Preferences.Get("UserMode", string.Empty);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }

        try
        {
            var warehouses = await _apiServices.GetOrderFilterWarehousesAsync(baseUrl);
            _warehouses.Clear();
            // Id 0 marks "no warehouse filter": LoadOrdersAsync sends null for any Id that is not
            // above zero.
            _warehouses.Add(new OrderWarehouseModel { Id = 0, Name = "Все склады" });
            foreach (var warehouse in warehouses)
            {
                _warehouses.Add(warehouse);
            }

            // Selecting the placeholder again after the refill means the picker never keeps a
            // stale selection.
            WarehouseFilterPicker.SelectedIndex = 0;
            _warehousesLoaded = true;
        }
        catch (Exception ex)
        {
            // The flag stays false here, so the next appearance tries again.
            await DisplayAlertAsync("Склады не загружены", ex.Message, "ОК");
        }
    }

    private async Task LoadOrdersAsync()
    {
        // Guard against overlapping loads. A refresh, search or apply that arrives while a load is
        // running is queued once, so its filter changes take effect as soon as that load ends.
        if (_isLoading)
        {
            _reloadPending = true;
            return;
        }

        // This check comes before _isLoading is set, so a missing mode shows an alert without the
        // busy card or a lock.
        var baseUrl = Preferences.Get("UserMode", string.Empty);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            await DisplayAlertAsync("Ошибка", "Не выбран режим работы приложения.", "ОК");
            return;
        }

        _isLoading = true;
        BusyCard.IsVisible = true;

        try
        {
            // Text that does not parse, or that is negative, becomes null, which means no bound on
            // that side.
            var amountFrom = ParseNullableInt(AmountFromEntry.Text);
            var amountTo = ParseNullableInt(AmountToEntry.Text);
            var selectedWarehouse = WarehouseFilterPicker.SelectedItem as OrderWarehouseModel;
            // Each filter is mapped to null when it means "any". This covers the "all" picker
            // texts, no warehouse or the Id 0 placeholder, and a date whose switch is off or that
            // has no value. Dates are reduced to DateOnly, which drops the time of day.
            var orders = await _apiServices.GetOrdersAsync(
                baseUrl,
                SearchEntry.Text,
                SelectedFilter(OrderTypeFilterPicker, "Все типы"),
                SelectedFilter(SourceFilterPicker, "Все источники"),
                SelectedFilter(StatusFilterPicker, "Все статусы"),
                SelectedFilter(PaymentFilterPicker, "Любая оплата"),
                selectedWarehouse?.Id > 0 ? selectedWarehouse.Id : null,
                DateFromSwitch.IsToggled && DateFromPicker.Date.HasValue ? DateOnly.FromDateTime(DateFromPicker.Date.Value) : null,
                DateToSwitch.IsToggled && DateToPicker.Date.HasValue ? DateOnly.FromDateTime(DateToPicker.Date.Value) : null,
                amountFrom,
                amountTo);

            // The list is replaced only after a successful fetch. On failure the previous orders
            // stay on screen.
            _orders.Clear();
            foreach (var order in orders)
            {
                _orders.Add(order);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Заказы не загружены", ex.Message, "ОК");
        }
        finally
        {
            // Runs on success and on failure, clearing both the busy card and the pull-to-refresh
            // spinner. Otherwise the spinner would keep turning after an error.
            _isLoading = false;
            BusyCard.IsVisible = false;
            OrdersRefreshView.IsRefreshing = false;

            // Flags are cleared before the recursive call, so the queued load passes the guard and
            // picks up the filters as they are now.
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadOrdersAsync();
            }
        }
    }

    /// <summary>
    /// Pull-to-refresh, search and apply all go through the overlap guard in LoadOrdersAsync.
    /// </summary>
    private async void OrdersRefreshView_Refreshing(object? sender, EventArgs e)
    {
        await LoadOrdersAsync();
    }

    private async void SearchEntry_Completed(object? sender, EventArgs e)
    {
        await LoadOrdersAsync();
    }

    private async void SearchButton_Clicked(object? sender, EventArgs e)
    {
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Only shows or hides the card. Filter changes take effect on Apply, search or refresh.
    /// </summary>
    private void FiltersButton_Clicked(object? sender, EventArgs e)
    {
        FiltersCard.IsVisible = !FiltersCard.IsVisible;
    }

    private async void ApplyFiltersButton_Clicked(object? sender, EventArgs e)
    {
        await LoadOrdersAsync();
    }

    /// <summary>
    /// Returns every control to its starting state, apart from the picker dates, then runs a single
    /// load with those empty filters.
    /// </summary>
    private async void ResetFiltersButton_Clicked(object? sender, EventArgs e)
    {
        OrderTypeFilterPicker.SelectedIndex = 0;
        SourceFilterPicker.SelectedIndex = 0;
        StatusFilterPicker.SelectedIndex = 0;
        PaymentFilterPicker.SelectedIndex = 0;
        WarehouseFilterPicker.SelectedIndex = 0;
        DateFromSwitch.IsToggled = false;
        DateToSwitch.IsToggled = false;
        AmountFromEntry.Text = string.Empty;
        AmountToEntry.Text = string.Empty;
        SearchEntry.Text = string.Empty;
        await LoadOrdersAsync();
    }

    /// <summary>
    /// The button's CommandParameter carries the order item. Any other sender or parameter does
    /// nothing.
    /// </summary>
    private async void OpenOrderButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: OrderListItemModel order })
        {
            return;
        }

        // Passes the order Id as an "id" query value on the "order-editor" route.
        await Shell.Current.GoToAsync($"order-editor?id={order.Id}");
    }

    /// <summary>
    /// The ordinal comparison needs an exact text match with the "all" entry. No selection gives a
    /// null value, which is also returned as null.
    /// </summary>
    private static string? SelectedFilter(Picker picker, string allText)
    {
        var value = picker.SelectedItem?.ToString();
        return string.Equals(value, allText, StringComparison.Ordinal) ? null : value;
    }

    /// <summary>
    /// Examples: "12" gives 12, while "-5", "abc", an empty string and null all give null.
    /// </summary>
    private static int? ParseNullableInt(string? text)
    {
        return int.TryParse(text, out var value) && value >= 0 ? value : null;
    }
}
