/*
 * Shows a searchable list of employees filtered by status, loaded from the API service into an
 * observable collection bound to the page's collection view. Status buttons, pull-to-refresh,
 * search completion and a debounced text change all lead to LoadAsync, whose _loading and
 * _reloadPending flags keep one request running at a time. The _status field is the shared filter
 * read by both the button highlighting and the request. Taps on an employee or the add button
 * navigate to the editor route.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class EmployeesPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<EmployeeListModel> _items = new();
    private CancellationTokenSource? _searchCancellation;

    private string? _status;
    private bool _loading;
    private bool _reloadPending;

    public EmployeesPage()
    {
        InitializeComponent();

        // Bound once here; loads change the collection in place, so the view updates without
        // resetting ItemsSource.
        EmployeesCollection.ItemsSource = _items;

        // With _status still null, this highlights the All button before any data loads.
        SetFilter();

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);

        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Set on each appearance, so a change in rights takes effect when the page is shown again.
        AddButton.IsVisible = AppAccess.CanEdit("EM");
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        // Stops a pending debounced search so it cannot start a load after the page is left.
        _searchCancellation?.Cancel();
        base.OnDisappearing();
    }

    private async Task LoadAsync()
    {
        // A call made while a load is running is queued once. A filter change or search made
        // meanwhile is reloaded as soon as the running load finishes.
        if (_loading)
        {
            _reloadPending = true;
            return;
        }
        _loading = true;

        try
        {
            var employees = await _api.GetEmployeesAsync(
                SearchEntry.Text,
                _status);

            // Cleared only after the request succeeds, so on error the previous list stays
            // visible.
            _items.Clear();

            foreach (var employee in employees)
                _items.Add(employee);

            CountLabel.Text = CountText(_items.Count);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                "Сотрудники",
                ex.Message,
                "ОК");
        }
        finally
        {
            _loading = false;
            // Reset in finally so the pull-to-refresh spinner stops even when the request fails.
            Refresh.IsRefreshing = false;

            if (_reloadPending)
            {
                // The flag is reset and _loading is already false, so this call runs a fresh load
                // instead of queuing itself again.
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }

    private async Task SelectStatusAsync(string? status)
    {
        _status = status;
        SetFilter();
        await LoadAsync();
    }

    private void SetFilter()
    {
        SetButton(AllButton, _status == null);
        SetButton(ActiveButton, _status == "active");
        SetButton(DismissedButton, _status == "dismissed");
    }

    private static void SetButton(Button button, bool selected)
    {
        button.BackgroundColor = Color.FromArgb(
            selected ? "#F6DA72" : "#F2ECE4");
    }

    private async void AllButton_Clicked(object sender, EventArgs e)
        => await SelectStatusAsync(null);

    private async void ActiveButton_Clicked(object sender, EventArgs e)
        => await SelectStatusAsync("active");

    private async void DismissedButton_Clicked(object sender, EventArgs e)
        => await SelectStatusAsync("dismissed");

    private async void Refresh_Refreshing(object sender, EventArgs e)
        => await LoadAsync();

    private async void SearchEntry_Completed(object sender, EventArgs e)
        => await LoadAsync();

    private async void SearchEntry_TextChanged(
        object? sender,
        TextChangedEventArgs e)
    {
        // Each keystroke cancels the previous delay, so a load runs only after 350 ms without
        // typing; three letters typed 100 ms apart give one load.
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
            // A newer keystroke may already have replaced the field; clearing it only when it
            // still holds this source keeps the newer one cancellable.
            if (ReferenceEquals(_searchCancellation, cancellation))
                _searchCancellation = null;

            cancellation.Dispose();
        }
    }

    private async void AddButton_Clicked(object sender, EventArgs e)
    {
        // Rights are checked again here, as the button's visibility is set only when the page
        // appears.
        if (!AppAccess.CanEdit("EM"))
            return;

        await Shell.Current.GoToAsync("employee-editor");
    }

    private async void Employee_Tapped(object sender, TappedEventArgs e)
    {
        // Taps whose parameter is not a long do nothing.
        if (e.Parameter is long id)
            await Shell.Current.GoToAsync($"employee-editor?id={id}");
    }

    private void Page_SizeChanged(object sender, EventArgs e)
    {
        // A width of 900 or more gives two columns, less gives one; a new layout is built on each
        // size change.
        EmployeesCollection.ItemsLayout = new GridItemsLayout(
            Width >= 900 ? 2 : 1,
            ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 10,
            VerticalItemSpacing = 10
        };
    }

    private static string CountText(int count)
    {
        var mod10 = count % 10;
        var mod100 = count % 100;

        // Picks one of three noun forms from the last digit and last two digits: 21 gives the
        // first form, 23 the second, and 11 or 13 the third, since 11 to 14 are excluded from the
        // first two.
        var word = mod10 == 1 && mod100 != 11
            ? "сотрудник"
            : mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)
                ? "сотрудника"
                : "сотрудников";

        return $"{count} {word}";
    }
}
