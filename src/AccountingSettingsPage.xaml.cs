/*
 * A settings page for keeping the list of money accounts and for closing an accounting period.
 * Each server call goes through RunBusyAsync, which shows the loading overlay and turns any
 * exception into an alert. The working mode is read from preferences before each call, and the
 * action stops if no mode is set. Selecting a user account fills the form and sets
 * _editingAccountId, so the next save updates that account instead of adding one. Clearing the
 * form resets that field.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class AccountingSettingsPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<AccountingAccountModel> _accounts = [];
    /// <summary>
    /// Set only after a load succeeds, so a failed first load is tried again the next time the page
    /// appears.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Null means the form adds a new account. The account's id means it edits that account.
    /// </summary>
    private long? _editingAccountId;

    /// <summary>
    /// Value is what gets sent as Subtype. Entry 0 is the default that ClearAccountForm and the
    /// constructor select.
    /// </summary>
    private static readonly IReadOnlyList<AccountingChoiceModel> AccountTypes =
    [
        new("bank", "Банковский счёт"),
        new("cash", "Касса / наличные"),
        new("marketplace", "Счёт маркетплейса")
    ];

    public AccountingSettingsPage()
    {
        InitializeComponent();

        AccountsCollection.ItemsSource = _accounts;
        AccountSubtypePicker.ItemsSource = AccountTypes.ToList();
        AccountSubtypePicker.SelectedIndex = 0;

        // Defaults the period to the whole previous calendar month: on any day in March, the range
        // is the first through the last day of February.
        var previousMonth = DateTime.Today.AddMonths(-1);
        PeriodFromPicker.Date = new DateTime(previousMonth.Year, previousMonth.Month, 1);
        PeriodToPicker.Date = new DateTime(previousMonth.Year, previousMonth.Month, 1).AddMonths(1).AddDays(-1);

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    /// <summary>
    /// Runs once per page instance. LoadAccountsAsync's errors are caught inside RunBusyAsync, so
    /// this async void handler does not throw.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded)
            return;

        await LoadAccountsAsync();
    }

    private async Task LoadAccountsAsync()
    {
        var mode = Mode();
        if (mode == null)
            return;

        await RunBusyAsync(async () =>
        {
            var metadata = await _api.GetAccountingMetadataAsync(mode);
            _accounts.Clear();
            // Only accounts flagged IsMoney are listed. Other accounts from the metadata stay
            // hidden.
            foreach (var account in metadata.Accounts.Where(x => x.IsMoney))
                _accounts.Add(account);
            _loaded = true;
        });
    }

    private async void SaveAccountButton_Clicked(object sender, EventArgs e)
    {
        var name = AccountNameEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlertAsync("Проверьте данные", "Укажите название счёта.", "ОК");
            return;
        }

        // A blank entry counts as 0 through TryAmount, so the opening balance may be left empty. A
        // negative number is refused.
        if (!TryAmount(OpeningBalanceEntry.Text, out var openingBalance) || openingBalance < 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Начальный остаток должен быть числом не меньше нуля.", "ОК");
            return;
        }

        var mode = Mode();
        if (mode == null)
            return;

        await RunBusyAsync(async () =>
        {
            // The subtype falls back to "bank" when the picker has no valid selection. Every save
            // marks the account active.
            await _api.SaveAccountingAccountAsync(new()
            {
                Mode = mode,
                Id = _editingAccountId,
                Name = name,
                Subtype = (AccountSubtypePicker.SelectedItem as AccountingChoiceModel)?.Value ?? "bank",
                OpeningBalance = openingBalance,
                Active = true
            });

            // The form is cleared before the list is reloaded. If the reload throws, the account
            // is already saved and only the error alert appears.
            ClearAccountForm();
            var metadata = await _api.GetAccountingMetadataAsync(mode);
            _accounts.Clear();
            foreach (var account in metadata.Accounts.Where(x => x.IsMoney))
                _accounts.Add(account);
            await DisplayAlertAsync("Сохранено", "Денежный счёт сохранён.", "ОК");
        });
    }

    private async void AccountsCollection_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not AccountingAccountModel account)
            return;

        // Resetting the selection lets the same row be tapped again to load it once more.
        AccountsCollection.SelectedItem = null;

        if (account.IsSystem)
        {
            await DisplayAlertAsync("Системный счёт", "Системные счета используются проводками и не редактируются. Для своего банка или кассы создайте отдельный счёт.", "ОК");
            return;
        }

        _editingAccountId = account.Id;
        AccountNameEntry.Text = account.Name;
        // "0.##" keeps at most two decimals and drops trailing zeros: 1500.50 becomes "1500,5"
        // under a comma-decimal culture. TryAmount reads that text back.
        OpeningBalanceEntry.Text = account.OpeningBalance.ToString("0.##", CultureInfo.CurrentCulture);
        // A subtype missing from AccountTypes leaves the picker empty, so saving then sends
        // "bank".
        AccountSubtypePicker.SelectedItem = AccountTypes.FirstOrDefault(x => x.Value == account.Subtype);
        SaveAccountButton.Text = "Сохранить изменения";
    }

    private void ClearAccountButton_Clicked(object sender, EventArgs e)
    {
        ClearAccountForm();
    }

    private void ClearAccountForm()
    {
        _editingAccountId = null;
        AccountNameEntry.Text = string.Empty;
        OpeningBalanceEntry.Text = string.Empty;
        AccountSubtypePicker.SelectedIndex = 0;
        SaveAccountButton.Text = "Добавить счёт";
    }

    private async void ClosePeriodButton_Clicked(object sender, EventArgs e)
    {
        // A picker with no date counts as today.
        var from = DateOnly.FromDateTime(PeriodFromPicker.Date ?? DateTime.Today);
        var to = DateOnly.FromDateTime(PeriodToPicker.Date ?? DateTime.Today);
        if (from > to)
        {
            await DisplayAlertAsync("Проверьте период", "Начало периода не может быть позже окончания.", "ОК");
            return;
        }

        var agreed = await DisplayAlertAsync(
            "Закрыть период?",
            $"После закрытия нельзя будет менять учётные операции с {from:dd.MM.yyyy} по {to:dd.MM.yyyy}.",
            "Закрыть",
            "Отмена");
        if (!agreed)
            return;

        var mode = Mode();
        if (mode == null)
            return;

        await RunBusyAsync(async () =>
        {
            var result = await _api.CloseAccountingPeriodAsync(new()
            {
                Mode = mode,
                DateFrom = from,
                DateTo = to,
                UserName = Preferences.Get("UserName", string.Empty),
                Comment = string.IsNullOrWhiteSpace(PeriodCommentEditor.Text) ? null : PeriodCommentEditor.Text.Trim()
            });
            // Turns a refused close into an exception so RunBusyAsync shows the server's message.
            // The comment text is kept for another attempt.
            if (!result.Success)
                throw new InvalidOperationException(result.Message);

            PeriodCommentEditor.Text = string.Empty;
            await DisplayAlertAsync("Готово", "Период закрыт.", "ОК");
        });
    }

    /// <summary>
    /// The finally block hides the overlay whether the action succeeds or fails.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        LoadingOverlay.IsVisible = true;
        BusyIndicator.IsRunning = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Настройки бухгалтерии", ex.Message, "ОК");
        }
        finally
        {
            BusyIndicator.IsRunning = false;
            LoadingOverlay.IsVisible = false;
        }
    }

    private void AccountingSettingsPage_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
            return;

        // At width 800 the page is not compact, the margin is 8 and the container gets 784. At
        // width 1200 the margin is 20 and 1160 is capped to 1120.
        var compact = Width < 700;
        var margin = Width >= 1000 ? 20 : 8;
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - margin * 2, 0), 1120);
        PageContainer.Padding = compact ? new Thickness(8, 8, 8, 22) : new Thickness(12, 10, 12, 24);
        ArrangeGrid(AccountFormGrid, compact ? 1 : 3);
        ArrangeGrid(PeriodGrid, compact ? 1 : 2);
    }

    /// <summary>
    /// Places children in row-major order. With 7 children and 3 columns there are 3 rows, and
    /// child 4 lands at row 1, column 1. At least one row is always made, even with no children.
    /// The columns value must be positive.
    /// </summary>
    private static void ArrangeGrid(Grid grid, int columns)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var row = 0; row < Math.Max(1, (int)Math.Ceiling(grid.Children.Count / (double)columns)); row++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var index = 0; index < grid.Children.Count; index++)
        {
            Grid.SetRow((BindableObject)grid.Children[index], index / columns);
            Grid.SetColumn((BindableObject)grid.Children[index], index % columns);
        }
    }

    private string? Mode()
    {
        var mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode))
            return mode;

        // The alert is not awaited, so the caller returns at once while it shows.
        _ = DisplayAlertAsync("Настройки бухгалтерии", "Не выбран режим работы приложения.", "ОК");
        return null;
    }

    private static bool TryAmount(string? value, out decimal amount)
    {
        // Blank input is a success with amount 0, not a parse failure.
        if (string.IsNullOrWhiteSpace(value))
        {
            amount = 0;
            return true;
        }

        // Spaces are removed so that text such as "1 234,5" parses.
        value = value.Trim().Replace(" ", string.Empty);
        // Tries the current culture first, then retries with commas turned into dots under the
        // invariant culture, so both "1234,5" and "1234.5" parse whatever the device locale is.
        // Group separators are allowed only by the last attempt.
        return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
            || decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
    }
}
