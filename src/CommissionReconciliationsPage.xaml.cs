/*
 * Lists commission reconciliations for the work mode stored in preferences, filtered by search
 * text, status and contract. Each time the page appears it reloads the contract list into the
 * contract picker, keeping the earlier selection if that contract still exists, and then fetches
 * reconciliations into an observable collection bound to the list. Typing in the search box is
 * debounced, and each new load cancels the one before it. The `_filtersReady` flag stops picker
 * and text events from loading while the pickers are being refilled. Tapping a row or the new
 * button opens the editor route, and resizing switches between compact and wide layouts.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class CommissionReconciliationsPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<CommissionReconciliationListItemModel> _items = [];
    /// <summary>
    /// Token of the newest load. A newer load cancels it, and only the load still holding this
    /// reference may clear the busy state.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Token of the pending debounced search, so that each keystroke can cancel the one before it.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Starts false, so picker and text events raised before the contracts finish loading do not
    /// start loads.
    /// </summary>
    private bool _filtersReady;
    private bool _filtersExpanded;
    private bool _contractsLoaded;

    public CommissionReconciliationsPage()
    {
        InitializeComponent();
        ReconciliationsCollection.ItemsSource = _items;
        StatusFilterPicker.ItemsSource = new List<CommissionReconciliationFilterChoice>
        {
            new(string.Empty, "Все статусы"),
            new("draft", "Черновики"),
            new("completed", "Завершённые")
        };
        // This runs while `_filtersReady` is still false, so the selection event it raises is
        // ignored.
        StatusFilterPicker.SelectedIndex = 0;
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Resetting this flag forces the contract list to refresh on every appearance, for example
        // after returning from the editor.
        _contractsLoaded = false;
        // Contracts load first so that `LoadAsync` reads the restored contract selection.
        await LoadContractsIfNeededAsync();
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        // Stops a pending debounced search and any running load once the page is hidden.
        _searchCancellation?.Cancel();
        _loadCancellation?.Cancel();
        base.OnDisappearing();
    }

    private async Task LoadContractsIfNeededAsync()
    {
        if (_contractsLoaded) return;
        var mode = CurrentMode();
        if (mode is null) return;
        try
        {
            _filtersReady = false;
            // The current selection is remembered here because replacing `ItemsSource` below drops
            // it.
            var selectedContractId = (ContractFilterPicker.SelectedItem as CommissionContractChoiceModel)?.ContractId;
            var contracts = await _api.GetCommissionContractsAsync(mode);
            // ContractId 0 marks the "all contracts" entry, and `LoadAsync` sends any id that is
            // not above 0 as null, meaning no contract filter.
            contracts.Insert(0, new CommissionContractChoiceModel { ContractId = 0, CounterpartyName = "Все договоры" });
            ContractFilterPicker.ItemsSource = contracts;
            ContractFilterPicker.SelectedItem = selectedContractId.HasValue
                ? contracts.FirstOrDefault(x => x.ContractId == selectedContractId.Value)
                : null;
            // Falls back to "all contracts" when nothing was selected or the earlier contract is
            // no longer in the list.
            if (ContractFilterPicker.SelectedItem is null) ContractFilterPicker.SelectedIndex = 0;
            _contractsLoaded = true;
        }
        catch (Exception ex)
        {
            // On failure `_contractsLoaded` stays false, so the next appearance tries again, and
            // the finally block still enables the filters.
            await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК");
        }
        finally
        {
            _filtersReady = true;
        }
    }

    private async Task LoadAsync()
    {
        var mode = CurrentMode();
        if (mode is null) return;
        // Superseding any running load keeps at most one active request whose results are shown.
        _loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        SetBusy(true);
        try
        {
            var contract = ContractFilterPicker.SelectedItem as CommissionContractChoiceModel;
            var status = StatusFilterPicker.SelectedItem as CommissionReconciliationFilterChoice;
            var items = await _api.GetCommissionReconciliationsAsync(
                mode,
                SearchEntry.Text,
                status?.Value,
                contract?.ContractId > 0 ? contract.ContractId : null,
                cancellationToken: cancellation.Token);
            // Checked after the await because a newer load or leaving the page may have cancelled
            // this one, and its stale results must not replace the list.
            if (cancellation.IsCancellationRequested) return;
            _items.Clear();
            foreach (var item in items) _items.Add(item);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors that arrive after cancellation come from a superseded load and are not shown.
            if (!cancellation.IsCancellationRequested)
                await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК");
        }
        finally
        {
            // Only the latest load turns busy off, so a superseded load that finishes early cannot
            // hide the indicator of the load still running.
            if (ReferenceEquals(_loadCancellation, cancellation)) { _loadCancellation = null; SetBusy(false); }
            cancellation.Dispose();
        }
    }

    private async void SearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (!_filtersReady) return;
        _searchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            // If text arrives within 400 ms of the previous keystroke, the earlier delay is
            // cancelled. Typing "abc" quickly therefore causes one load, after the "c".
            await Task.Delay(400, cancellation.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (ReferenceEquals(_searchCancellation, cancellation)) _searchCancellation = null;
            cancellation.Dispose();
        }
    }

    private async void SearchEntry_Completed(object? sender, EventArgs e)
    {
        // Cancelling the pending debounce stops the same search from loading a second time after
        // this immediate load.
        _searchCancellation?.Cancel();
        await LoadAsync();
    }

    private async void FilterPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Both pickers share this handler, and it is ignored while the contract picker is being
        // refilled.
        if (_filtersReady) await LoadAsync();
    }

    private void FiltersButton_Clicked(object? sender, EventArgs e)
    {
        // Toggles the filter card and swaps the button label between its two texts.
        _filtersExpanded = !_filtersExpanded;
        FiltersCard.IsVisible = _filtersExpanded;
        FiltersButton.Text = _filtersExpanded ? "Скрыть" : "Фильтры";
    }

    private async void NewButton_Clicked(object? sender, EventArgs e)
    {
        await AnimateAsync(NewButton);
        await Shell.Current.GoToAsync("commission-reconciliation-editor");
    }

    private async void Reconciliation_Tapped(object? sender, TappedEventArgs e)
    {
        if (e.Parameter is not CommissionReconciliationListItemModel item) return;
        // The editor receives the tapped item's id as a query parameter, while the new button
        // opens it without one.
        await Shell.Current.GoToAsync($"commission-reconciliation-editor?id={item.Id}");
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        // Size events can fire before layout, with a width of 0 or NaN, and these are skipped.
        if (Width <= 0 || double.IsNaN(Width)) return;
        // Widths below 620 are compact. For example, a width of 500 gives a container 500 wide
        // with two search rows, and a width of 1400 caps the container at 1180.
        var compact = Width > 0 && Width < 620;
        PageContainer.WidthRequest = compact ? Width : Math.Min(Width, 1180);
        SearchGrid.ColumnDefinitions.Clear();
        SearchGrid.RowDefinitions.Clear();
        if (compact)
        {
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            SearchGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            SearchGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // In compact mode the search box spans both columns, and the two buttons share the row
            // below it.
            Grid.SetRow(SearchInputBorder, 0); Grid.SetColumn(SearchInputBorder, 0); Grid.SetColumnSpan(SearchInputBorder, 2);
            Grid.SetRow(FiltersButton, 1); Grid.SetColumn(FiltersButton, 0);
            Grid.SetRow(NewButton, 1); Grid.SetColumn(NewButton, 1);
            FiltersButton.HorizontalOptions = LayoutOptions.Fill;
        }
        else
        {
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            SearchGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            SearchGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(SearchInputBorder, 0); Grid.SetColumn(SearchInputBorder, 0); Grid.SetColumnSpan(SearchInputBorder, 1);
            Grid.SetRow(FiltersButton, 0); Grid.SetColumn(FiltersButton, 1);
            Grid.SetRow(NewButton, 0); Grid.SetColumn(NewButton, 2);
            FiltersButton.HorizontalOptions = LayoutOptions.Center;
        }
        FiltersGrid.ColumnDefinitions.Clear();
        FiltersGrid.RowDefinitions.Clear();
        if (compact)
        {
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FiltersGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            FiltersGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // In compact mode the status filter sits in the second row under the first filter,
            // while the wide layout puts it in a second column beside it.
            Grid.SetColumn(StatusFilterBlock, 0); Grid.SetRow(StatusFilterBlock, 1);
        }
        else
        {
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FiltersGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            FiltersGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetColumn(StatusFilterBlock, 1); Grid.SetRow(StatusFilterBlock, 0);
        }
    }

    private string? CurrentMode()
    {
        // An empty or whitespace mode counts as not chosen.
        var mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode)) return mode;
        // The alert is dispatched instead of awaited so this method can stay synchronous, and
        // callers stop at the null result.
        Dispatcher.Dispatch(async () =>
            await DisplayAlertAsync("Режим не выбран", "Авторизуйтесь или выберите режим работы.", "ОК"));
        return null;
    }

    private void SetBusy(bool value)
    {
        // Making the container input-transparent blocks taps on the page while a load is running.
        PageContainer.InputTransparent = value;
        BusyIndicator.IsVisible = value;
        BusyIndicator.IsRunning = value;
    }

    private static async Task AnimateAsync(VisualElement element)
    {
        // Press feedback: the element shrinks to 92% in 70 ms, then returns to full size in 90 ms
        // before navigation.
        await element.ScaleToAsync(0.92, 70, Easing.CubicOut);
        await element.ScaleToAsync(1, 90, Easing.CubicIn);
    }
}
