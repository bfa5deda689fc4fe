/*
 * Lists work and service tasks fetched from the API, filtered by search text plus status and type
 * codes picked from action sheets. Appearing, pull-to-refresh, search completion, debounced typing
 * and filter picks all reload through LoadAsync, which refills the bound collection and the count
 * label. The _loading and _reloadPending flags keep loads from overlapping and collapse every
 * request made during a load into one follow-up. Tapping the add button or a task opens the editor
 * route, with the task id as a query parameter for an existing task.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class WorkServiceTasksPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<WorkServiceTaskListModel> _items = [];
    private CancellationTokenSource? _searchCancellation;
    private string? _status;
    private string? _type;
    private bool _loading;
    private bool _reloadPending;

    public WorkServiceTasksPage()
    {
        InitializeComponent();
        // Bound once; LoadAsync changes this same collection in place, so the view follows its
        // change notifications.
        TasksCollection.ItemsSource = _items;
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Recomputed on every appearance, so the button matches the current result of the WT edit
        // check.
        AddButton.IsVisible = AppAccess.CanEdit("WT");
        await LoadAsync();
    }

    protected override void OnDisappearing()
    {
        // Cancels a waiting debounce so typing just before leaving does not start a load
        // afterwards.
        _searchCancellation?.Cancel();
        base.OnDisappearing();
    }

    private async Task LoadAsync()
    {
        // A request that arrives while a load is running is queued once, so a filter change made
        // mid-load is applied as soon as the running load ends.
        if (_loading) { _reloadPending = true; return; }
        _loading = true;
        try
        {
            var tasks = await _api.GetWorkServiceTasksAsync(SearchEntry.Text, _status, _type);
            _items.Clear();
            foreach (var task in tasks) _items.Add(task);
            CountLabel.Text = CountText(_items.Count);
        }
        catch (Exception ex)
        {
            // The fetch fails before Clear runs, so the previous list and count stay on screen.
            await DisplayAlertAsync("Задания", ex.Message, "ОК");
        }
        finally
        {
            _loading = false;
            // Stops the pull-to-refresh spinner on success and failure alike.
            Refresh.IsRefreshing = false;
            // However many requests were queued, only one follow-up load runs, and it reads the
            // filters as they are now.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    private async void StatusButton_Clicked(object sender, EventArgs e)
    {
        // Any answer that matches no case, such as the cancel button or a dismissed sheet
        // returning null, keeps the current status and button text.
        var value = await DisplayActionSheetAsync("Статус задания", "Отмена", null,
            "Все", "Черновики", "Согласованные", "В работе", "На приёмке", "Завершённые", "Отменённые");
        (_status, StatusButton.Text) = value switch
        {
            "Черновики" => ("draft", "Статус: черновики"),
            "Согласованные" => ("agreed", "Статус: согласовано"),
            "В работе" => ("in_progress", "Статус: в работе"),
            "На приёмке" => ("acceptance", "Статус: приёмка"),
            "Завершённые" => ("completed", "Статус: завершено"),
            "Отменённые" => ("cancelled", "Статус: отменено"),
            "Все" => (null, "Статус: все"),
            _ => (_status, StatusButton.Text)
        };
        // Only a real option choice reloads; "Все" clears the filter by passing null.
        if (value is not null and not "Отмена") await LoadAsync();
    }

    private async void TypeButton_Clicked(object sender, EventArgs e)
    {
        var value = await DisplayActionSheetAsync("Вид задания", "Отмена", null,
            "Все", "Работы", "Услуги", "Работы и услуги");
        (_type, TypeButton.Text) = value switch
        {
            "Работы" => ("work", "Вид: работы"),
            "Услуги" => ("service", "Вид: услуги"),
            "Работы и услуги" => ("mixed", "Вид: смешанное"),
            "Все" => (null, "Вид: все"),
            _ => (_type, TypeButton.Text)
        };
        if (value is not null and not "Отмена") await LoadAsync();
    }

    private async void AddButton_Clicked(object sender, EventArgs e)
    {
        // Edit rights are checked again at tap time, not only when the page appears.
        if (AppAccess.CanEdit("WT"))
            await Shell.Current.GoToAsync("work-task-editor");
    }

    private async void Task_Tapped(object sender, TappedEventArgs e)
    {
        // Only a long parameter navigates; any other parameter is ignored.
        if (e.Parameter is long id)
            await Shell.Current.GoToAsync($"work-task-editor?id={id}");
    }

    private async void Refresh_Refreshing(object sender, EventArgs e) => await LoadAsync();

    private async void SearchEntry_Completed(object sender, EventArgs e) => await LoadAsync();

    private async void SearchEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each keystroke cancels the previous wait, so typing three letters 100 ms apart causes
        // one load, 350 ms after the last.
        _searchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            await Task.Delay(350, cancellation.Token);
            await LoadAsync();
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears the field only if no newer keystroke has replaced it, so a later token stays
            // cancellable.
            if (ReferenceEquals(_searchCancellation, cancellation)) _searchCancellation = null;
            cancellation.Dispose();
        }
    }

    private void Page_SizeChanged(object sender, EventArgs e)
    {
        // Two columns at width 900 or more, otherwise one; a new layout is built on every size
        // change.
        TasksCollection.ItemsLayout = new GridItemsLayout(Width >= 900 ? 2 : 1,
            ItemsLayoutOrientation.Vertical)
        {
            HorizontalItemSpacing = 10,
            VerticalItemSpacing = 10
        };
    }

    private static string CountText(int count)
    {
        // Russian noun form: 1 and 21 give "задание", 3 and 22 give "задания", while 5, 11 and 12
        // give "заданий".
        var form = count % 10 == 1 && count % 100 != 11 ? "задание"
            : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14 ? "задания" : "заданий";
        return $"{count} {form}";
    }
}
