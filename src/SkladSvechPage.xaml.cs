/*
 * Loads stock rows for the role code stored in preferences, filters and sorts them on the device,
 * and lets the user write off a quantity from one row. ReloadAsync fetches the rows and the
 * warehouse and category lists together. It rebuilds both pickers, keeping the current choice
 * where it still exists, and then ApplyFilters refills the bound collection from the cached full
 * list. The search box, switch and pickers only update the filter fields and call ApplyFilters, so
 * no server call happens until the next reload. Page_SizeChanged switches between a stacked
 * compact layout and a wide one at a width of 720.
 */
namespace BrireLor;

public partial class SkladSvechPage : ContentPage
{
    /// <summary>
    /// Single service instance used for the load, filter-option and write-off requests.
    /// </summary>
    private readonly BrireLor.Services.ApiServices _apiServices = new();
    /// <summary>
    /// Bound to SkladTable once in the constructor; ApplyFilters clears and refills this same
    /// instance rather than replacing it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<BrireLor.Models.OstatkiDto> _visible = new();
    /// <summary>
    /// Full result of the last successful load; filtering reads from it and the summary totals are
    /// computed over it, so they ignore the filters.
    /// </summary>
    private List<BrireLor.Models.OstatkiDto> _all = new();
    /// <summary>
    /// Stops overlapping reloads from appearing, the refresh button and pull-to-refresh.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set while pickers are changed from code, so their SelectedIndexChanged handlers return early
    /// instead of overwriting the filter fields mid-update.
    /// </summary>
    private bool _filtersChanging;
    /// <summary>
    /// Keeps a second write-off dialog from starting while one is still open.
    /// </summary>
    private bool _opening;
    private bool _mobileFiltersExpanded;
    private bool _mobileFiltersAnimating;
    /// <summary>
    /// Selected warehouse id; 0 means no warehouse filter.
    /// </summary>
    private long _warehouseId;
    /// <summary>
    /// Category is kept by name because ApplyFilters compares it with each row's CategoryName; null
    /// means no category filter.
    /// </summary>
    private string? _categoryName;

    public SkladSvechPage()
    {
        InitializeComponent();

        SkladTable.ItemsSource = _visible;
        // Each picker gets an Id 0 entry before the first load, so selection index 0 is valid
        // right away.
        WarehousePicker.ItemsSource = new List<FilterOption> { new() { Id = 0, Name = "Все склады" } };
        CategoryPicker.ItemsSource = new List<FilterOption> { new() { Id = 0, Name = "Все категории" } };
        WarehousePicker.SelectedIndex = 0;
        CategoryPicker.SelectedIndex = 0;

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    /// <summary>
    /// Picker entry; Id 0 marks the no-filter entry in both pickers.
    /// </summary>
    private sealed class FilterOption
    {
        public long Id { get; init; }
        public string Name { get; init; } = "";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, so returning to the page always refetches.
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_loading)
            return;

        _loading = true;
        RefreshButton.IsEnabled = false;

        try
        {
            var roleCode = Preferences.Get("UserMode", "");
            // Both requests start before either is awaited, so they run concurrently; Task.WhenAll
            // rethrows a failure into the catch below.
            var itemsTask = _apiServices.GetSkladSvechAsync(roleCode, 0, 0);
            var optionsTask = _apiServices.GetCategoriesSkladyAsync(roleCode);
            await Task.WhenAll(itemsTask, optionsTask);

            // A null row list becomes empty, so filtering and the totals still work.
            _all = await itemsTask ?? new List<BrireLor.Models.OstatkiDto>();
            var options = await optionsTask;
            // Pickers are rebuilt first so that _warehouseId and _categoryName are already
            // reconciled with the new lists when filtering runs.
            PopulateFilterOptions(options);
            ApplyFilters();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Остатки", "Не удалось загрузить данные: " + ex.Message, "ОК");
        }
        finally
        {
            _loading = false;
            RefreshButton.IsEnabled = true;
            // Ends the pull-to-refresh spinner whether the load succeeded or failed.
            StockRefresh.IsRefreshing = false;
        }
    }

    private void PopulateFilterOptions(BrireLor.Models.SkladyCategoriiDTO data)
    {
        _filtersChanging = true;

        try
        {
            var warehouses = new List<FilterOption> { new() { Name = "Все склады" } };
            // Ids of 0 or below are dropped so none can clash with the Id 0 entry; a missing name
            // falls back to a label built from the id.
            warehouses.AddRange((data?.SkladyNames ?? [])
                .Where(x => x.id > 0)
                .OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new FilterOption { Id = x.id, Name = x.name ?? $"Склад {x.id}" }));
            WarehousePicker.ItemsSource = warehouses;
            // Keeps the previous warehouse if it is still listed, otherwise falls back to the
            // first entry; the next line then resets _warehouseId to 0 for a warehouse that
            // disappeared.
            WarehousePicker.SelectedItem = warehouses.FirstOrDefault(x => x.Id == _warehouseId) ?? warehouses[0];
            _warehouseId = ((FilterOption)WarehousePicker.SelectedItem).Id;

            var categories = new List<FilterOption> { new() { Name = "Все категории" } };
            categories.AddRange((data?.Categories ?? [])
                .Where(x => x.id > 0)
                .OrderBy(x => x.category, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new FilterOption { Id = x.id, Name = x.category ?? $"Категория {x.id}" }));
            CategoryPicker.ItemsSource = categories;
            // Categories are matched by name, ignoring case; if the stored name is no longer
            // listed, the Id 0 entry is chosen and _categoryName becomes null.
            CategoryPicker.SelectedItem = categories.FirstOrDefault(x => string.Equals(x.Name, _categoryName, StringComparison.OrdinalIgnoreCase))
                                          ?? categories[0];
            _categoryName = ((FilterOption)CategoryPicker.SelectedItem).Id == 0 ? null : ((FilterOption)CategoryPicker.SelectedItem).Name;
        }
        finally
        {
            _filtersChanging = false;
        }
    }

    /// <summary>
    /// Combines the active filters with AND over _all, sorts the result, and replaces the visible
    /// rows.
    /// </summary>
    private void ApplyFilters()
    {
        var term = (SearchEntry.Text ?? "").Trim();
        IEnumerable<BrireLor.Models.OstatkiDto> query = _all;

        if (_warehouseId > 0)
            query = query.Where(x => x.IdSklada == _warehouseId);

        if (!string.IsNullOrWhiteSpace(_categoryName))
            query = query.Where(x => string.Equals(x.CategoryName, _categoryName, StringComparison.OrdinalIgnoreCase));

        // Matches the trimmed search text as a case-insensitive substring of TovarName; a null
        // name is treated as empty.
        if (term.Length > 0)
            query = query.Where(x => (x.TovarName ?? "").Contains(term, StringComparison.CurrentCultureIgnoreCase));

        if (OnlyAvailableSwitch.IsToggled)
            query = query.Where(x => x.Ostatok > 0);

        // Sorts by SkladName, then CategoryName, then TovarName, all case-insensitive in the
        // current culture.
        var filtered = query
            .OrderBy(x => x.SkladName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.CategoryName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.TovarName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _visible.Clear();
        foreach (var item in filtered)
            _visible.Add(item);

        CountLabel.Text = $"Показано: {filtered.Count} позиций";
        MobileCountLabel.Text = $"{filtered.Count} позиций";
        // Uses _all, so with 3 loaded rows of 5, 0 and 12 units it reports 3 positions and 17
        // units whatever the filters show; N0 adds group separators.
        SummaryLabel.Text = $"Всего: {_all.Count} позиций · {_all.Sum(x => x.Ostatok):N0} шт. на складах";
    }

    private async Task OpenWriteOffAsync(BrireLor.Models.OstatkiDto? item)
    {
        if (item == null || _opening)
            return;

        // Checks permission before checking stock or prompting, so users without it never reach
        // the quantity prompt.
        if (!BrireLor.Models.AppAccess.CanEdit("PS"))
        {
            await DisplayAlertAsync("Доступ", "Для списания нужны права редактирования остатков.", "ОК");
            return;
        }

        // Rows with zero or negative stock are refused before any prompt.
        if (item.Ostatok <= 0)
        {
            await DisplayAlertAsync("Остатки", "На выбранном складе нет товара для списания.", "ОК");
            return;
        }

        _opening = true;
        try
        {
            var input = await DisplayPromptAsync(
                "Списание товара",
                $"{item.TovarName}\nСклад: {item.SkladName}\nДоступно: {item.Ostatok} шт.\n\nКоличество к списанию:",
                "Далее",
                "Отмена",
                keyboard: Keyboard.Numeric);

            // A null input means the prompt was cancelled.
            if (input == null)
                return;

            // Only positive whole numbers pass; for example "0", "-2" and "2.5" are all rejected.
            if (!int.TryParse(input.Trim(), out var quantity) || quantity <= 0)
            {
                await DisplayAlertAsync("Некорректное количество", "Введите целое положительное число.", "ОК");
                return;
            }

            // With Ostatok 5, an input of 6 is refused; an input of 3 passes and the confirmation
            // shows 2 remaining.
            if (quantity > item.Ostatok)
            {
                await DisplayAlertAsync("Недостаточно товара", $"На складе только {item.Ostatok} шт.", "ОК");
                return;
            }

            var confirm = await DisplayAlertAsync(
                "Подтвердить списание",
                $"{item.TovarName}\n{item.SkladName}\n\nСписать {quantity} шт.?\nОстанется {item.Ostatok - quantity} шт.",
                "Списать",
                "Отмена");

            if (!confirm)
                return;

            var roleCode = Preferences.Get("UserMode", "");
            // The row is identified by IdOstatka; when the server returns false, nothing is
            // reloaded, so the displayed stock stays as it was.
            var success = await _apiServices.SpisanieAsync(roleCode, item.IdOstatka, quantity);
            if (!success)
            {
                await DisplayAlertAsync("Списание", "Сервер отклонил операцию. Остаток не изменён.", "ОК");
                return;
            }

            // Reloads before the success alert so the list already shows the new stock; the alert
            // only uses the name from the old row object.
            await ReloadAsync();
            await DisplayAlertAsync("Готово", $"Списано {quantity} шт. товара «{item.TovarName}».", "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка списания", ex.Message, "ОК");
        }
        finally
        {
            _opening = false;
        }
    }

    private async void StockCard_Tapped(object sender, TappedEventArgs e)
    {
        // A tap parameter that is not a stock row becomes null, and OpenWriteOffAsync ignores
        // null.
        await OpenWriteOffAsync(e.Parameter as BrireLor.Models.OstatkiDto);
    }

    private async void WriteOff_Clicked(object sender, EventArgs e)
    {
        await OpenWriteOffAsync((sender as Button)?.CommandParameter as BrireLor.Models.OstatkiDto);
    }

    private void SearchEntry_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();
    private void OnlyAvailable_Toggled(object sender, ToggledEventArgs e) => ApplyFilters();

    private void WarehousePicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_filtersChanging) return;
        // A missing selection counts as warehouse 0, which means no filter.
        _warehouseId = (WarehousePicker.SelectedItem as FilterOption)?.Id ?? 0;
        ApplyFilters();
    }

    private void CategoryPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_filtersChanging) return;
        var selected = CategoryPicker.SelectedItem as FilterOption;
        // Only a real category, with Id above 0, sets a name; the Id 0 entry clears the filter.
        _categoryName = selected?.Id > 0 ? selected.Name : null;
        ApplyFilters();
    }

    private void Reset_Clicked(object sender, EventArgs e)
    {
        // Guards only the picker handlers; clearing the search text and the switch still run
        // ApplyFilters through their own handlers before the final call below.
        _filtersChanging = true;
        try
        {
            SearchEntry.Text = "";
            OnlyAvailableSwitch.IsToggled = false;
            WarehousePicker.SelectedIndex = 0;
            CategoryPicker.SelectedIndex = 0;
            _warehouseId = 0;
            _categoryName = null;
        }
        finally
        {
            _filtersChanging = false;
        }

        ApplyFilters();
    }

    private async void Refresh_Clicked(object sender, EventArgs e) => await ReloadAsync();
    private async void StockRefresh_Refreshing(object sender, EventArgs e) => await ReloadAsync();

    /// <summary>
    /// Works only in the compact layout, below a width of 720; the flag and the disabled button
    /// block taps while a fade is running.
    /// </summary>
    private async void MobileFiltersToggle_Clicked(object sender, EventArgs e)
    {
        if (_mobileFiltersAnimating || Width >= 720)
            return;

        _mobileFiltersAnimating = true;
        MobileFiltersToggle.IsEnabled = false;
        try
        {
            if (!_mobileFiltersExpanded)
            {
                // Starts fully transparent so the content fades in rather than appearing at once.
                AdvancedFiltersContent.Opacity = 0;
                AdvancedFiltersContent.IsVisible = true;
                MobileFiltersToggle.Text = "Фильтры ▲";
                await AdvancedFiltersContent.FadeToAsync(1, 160, Easing.CubicOut);
                _mobileFiltersExpanded = true;
            }
            else
            {
                await AdvancedFiltersContent.FadeToAsync(0, 120, Easing.CubicIn);
                AdvancedFiltersContent.IsVisible = false;
                // Opacity goes back to 1 once the content is hidden, so a switch to the wide
                // layout shows the filters fully opaque.
                AdvancedFiltersContent.Opacity = 1;
                MobileFiltersToggle.Text = "Фильтры ▼";
                _mobileFiltersExpanded = false;
            }
        }
        finally
        {
            MobileFiltersToggle.IsEnabled = true;
            _mobileFiltersAnimating = false;
        }
    }

    private void Page_SizeChanged(object sender, EventArgs e)
    {
        // Ignores size events that arrive before layout, when Width is not yet positive.
        if (Width <= 0)
            return;

        var compact = Width < 720;
        MobileFiltersHeader.IsVisible = compact;
        // In compact mode the advanced filters stay visible only if the user expanded them; the
        // wide layout always shows them.
        AdvancedFiltersContent.IsVisible = !compact || _mobileFiltersExpanded;
        if (!compact)
            AdvancedFiltersContent.Opacity = 1;
        CountLabel.IsVisible = !compact;
        MobileFiltersToggle.Text = _mobileFiltersExpanded ? "Фильтры ▲" : "Фильтры ▼";
        PageLayout.Padding = compact ? new Thickness(8,8,8,12) : new Thickness(12, 10, 12, 16);

        // Rows and columns are rebuilt on each size change, and every block is placed again to
        // match.
        FiltersGrid.ColumnDefinitions.Clear();
        FiltersGrid.RowDefinitions.Clear();
        if (compact)
        {
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            for (var i = 0; i < 3; i++)
                FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(WarehouseFilterBlock, 0);
            Grid.SetColumn(WarehouseFilterBlock, 0);
            Grid.SetRow(CategoryFilterBlock, 1);
            Grid.SetColumn(CategoryFilterBlock, 0);
            Grid.SetRow(ResetButton, 2);
            Grid.SetColumn(ResetButton, 0);
            Grid.SetColumnSpan(ResetButton, 1);
            ResetButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            FiltersGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(WarehouseFilterBlock, 0);
            Grid.SetColumn(WarehouseFilterBlock, 0);
            Grid.SetRow(CategoryFilterBlock, 0);
            Grid.SetColumn(CategoryFilterBlock, 1);
            Grid.SetRow(ResetButton, 0);
            Grid.SetColumn(ResetButton, 2);
            Grid.SetColumnSpan(ResetButton, 1);
            ResetButton.HorizontalOptions = LayoutOptions.End;
        }

        // For example, a width of 1000 gives two item columns, 800 gives one wide-layout column,
        // and 600 gives one column with compact filters.
        SkladTable.ItemsLayout = new GridItemsLayout(Width >= 970 ? 2 : 1, ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 10,
            VerticalItemSpacing = 10
        };
    }

    private async void Button_Pressed(object? sender, EventArgs e)
    {
        if (sender is not Button button) return;
        // Stops any running scale animation first, so press and release animations do not run
        // against each other.
        button.CancelAnimations();
        await button.ScaleToAsync(0.95, 75, Easing.CubicOut);
    }

    private async void Button_Released(object? sender, EventArgs e)
    {
        if (sender is not Button button) return;
        button.CancelAnimations();
        await button.ScaleToAsync(1, 115, Easing.CubicOut);
    }
}
