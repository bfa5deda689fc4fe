/*
 * Shows the settlement state with one counterparty, and optionally one contract, taken from the
 * navigation query. It lets the user record a payment received or made against it. On first
 * appearance it loads the money accounts and the settlement details, fills the summary labels and
 * the history list, and preselects a direction. Saving posts a payment request and then reloads
 * the details, so the summary and history reflect it. Every server call runs through one busy
 * wrapper that shows an overlay and turns any exception into an alert.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

[QueryProperty(nameof(CounterpartyId), "counterpartyId")]
[QueryProperty(nameof(ContractNumber), "contractNumber")]
public partial class AccountingSettlementPage : ContentPage
{
    /// <summary>
    /// _history is bound to the history list once in the constructor and then refilled in place, so
    /// the list updates without rebinding.
    /// </summary>
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<AccountingOperationModel> _history = new();
    /// <summary>
    /// Stays null until the first successful fetch; saving and amount prefilling do nothing while
    /// it is null.
    /// </summary>
    private AccountingSettlementDetailsModel? _details;
    private long _counterpartyId;
    private string? _contractNumber;
    /// <summary>
    /// Holds one of two literals, "payment_received" or "payment_made", which are sent as the
    /// payment Direction.
    /// </summary>
    private string _direction = "payment_received";
    /// <summary>
    /// Set only after a complete successful load; a failed load leaves it false, so the next
    /// appearance tries again.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Non-numeric input becomes 0, which LoadAsync rejects with an alert.
    /// </summary>
    public string CounterpartyId { set => _counterpartyId = long.TryParse(value, out var id) ? id : 0; }
    /// <summary>
    /// A blank value becomes null, meaning no contract filter; any other value is URL-unescaped
    /// because it arrives through the query string.
    /// </summary>
    public string ContractNumber { set => _contractNumber = string.IsNullOrWhiteSpace(value) ? null : Uri.UnescapeDataString(value); }

    public AccountingSettlementPage()
    {
        InitializeComponent();
        HistoryCollection.ItemsSource = _history;
        PaymentDatePicker.Date = DateTime.Today;
        // Only sets the initial button colours and hint; no details exist yet to take an amount
        // from.
        SelectDirection("payment_received", setAmount: false);
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The guard stops the page from reloading, and discarding entered data, when it reappears
        // after returning from an operation page.
        if (!_loaded) await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Query properties are applied before the page appears, so an id of 0 here means it was
        // missing or unparsable.
        if (_counterpartyId <= 0)
        {
            await DisplayAlertAsync("Взаиморасчёты", "Не указан контрагент.", "ОК");
            return;
        }
        var mode = Mode();
        // Mode() has already shown its own alert when it returns null.
        if (mode is null) return;
        await RunBusyAsync(async () =>
        {
            var metadata = await _api.GetAccountingMetadataAsync(mode);
            // Only accounts flagged as money are offered, since a payment must go to a bank
            // account or cash desk.
            AccountPicker.ItemsSource = metadata.Accounts.Where(x => x.IsMoney).ToList();
            await RefreshDetailsAsync(mode, true);
            _loaded = true;
        });
    }

    private async System.Threading.Tasks.Task RefreshDetailsAsync(string mode, bool setRecommendedDirection)
    {
        // A null response is turned into an exception so that RunBusyAsync shows it as an alert.
        _details = await _api.GetAccountingSettlementAsync(mode, _counterpartyId, _contractNumber)
            ?? throw new InvalidOperationException("Взаиморасчёты не найдены.");
        var summary = _details.Summary;
        CounterpartyNameLabel.Text = summary.CounterpartyName;
        ContractLabel.Text = summary.ContractDisplay;
        StatusLabel.Text = summary.Status;
        ReceivableLabel.Text = summary.ReceivableText;
        PayableLabel.Text = summary.PayableText;
        OverdueReceivableLabel.Text = "Просрочено: " + AccountingFormat.Money(summary.OverdueReceivable);
        OverduePayableLabel.Text = "Просрочено: " + AccountingFormat.Money(summary.OverduePayable);
        _history.Clear();
        foreach (var operation in _details.Operations)
            _history.Add(operation);
        // Receivable 100 and payable 500 gives "payment_received"; receivable 0 and payable 500
        // gives "payment_made". This call also prefills the amount with that balance.
        if (setRecommendedDirection)
            SelectDirection(summary.Receivable > 0 || summary.Payable <= 0 ? "payment_received" : "payment_made");
    }

    private void ReceivedButton_Clicked(object? sender, EventArgs e) => SelectDirection("payment_received");
    private void MadeButton_Clicked(object? sender, EventArgs e) => SelectDirection("payment_made");

    private void SelectDirection(string direction, bool setAmount = true)
    {
        _direction = direction;
        var isReceived = direction == "payment_received";
        ReceivedButton.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(isReceived ? "#A9DDBD" : "#F2ECE4");
        MadeButton.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(isReceived ? "#F2ECE4" : "#F5C3BD");
        PaymentHintLabel.Text = isReceived
            ? "Поступление автоматически погасит самые старые долги контрагента перед вами; остаток станет авансом."
            : "Списание автоматически погасит ваши самые старые долги перед контрагентом; остаток станет авансом.";
        if (!setAmount || _details is null) return;
        var amount = isReceived ? _details.Summary.Receivable : _details.Summary.Payable;
        // The "0.##" format has no group separator, so 1234.5 becomes "1234.5", which TryAmount
        // reads back on its first attempt.
        AmountEntry.Text = amount > 0 ? amount.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
    }

    private async void SavePaymentButton_Clicked(object? sender, EventArgs e)
    {
        // Nothing can be saved until details have loaded.
        if (_details is null) return;
        if (!TryAmount(AmountEntry.Text, out var amount) || amount <= 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Укажите сумму оплаты больше нуля.", "ОК");
            return;
        }
        if (AccountPicker.SelectedItem is not AccountingAccountModel account)
        {
            await DisplayAlertAsync("Проверьте данные", "Выберите счёт или кассу.", "ОК");
            return;
        }
        var mode = Mode();
        if (mode is null) return;
        var request = new CreateAccountingPaymentModel
        {
            Mode = mode,
            Direction = _direction,
            Amount = amount,
            Date = DateOnly.FromDateTime(PaymentDatePicker.Date ?? DateTime.Today),
            AccountId = account.Id,
            CounterpartyId = _counterpartyId,
            ContractNumber = _contractNumber,
            Description = string.IsNullOrWhiteSpace(CommentEditor.Text) ? null : CommentEditor.Text.Trim(),
            CreatedBy = Microsoft.Maui.Storage.Preferences.Get("UserName", string.Empty)
        };
        // If the server reports failure, its message is thrown and shown, and the entered fields
        // are kept so the user can correct them.
        await RunBusyAsync(async () =>
        {
            var result = await _api.CreateAccountingPaymentAsync(request);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            AmountEntry.Text = string.Empty;
            CommentEditor.Text = string.Empty;
            PaymentDatePicker.Date = DateTime.Today;
            // The user's chosen direction is kept rather than replaced by the recommended one.
            await RefreshDetailsAsync(mode, setRecommendedDirection: false);
            await DisplayAlertAsync("Сохранено", result.Message, "ОК");
        });
    }

    private async void HistoryCollection_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not AccountingOperationModel operation) return;
        // Clearing the selection lets the same row be tapped again; the event this raises has an
        // empty selection, and the first check returns on it.
        HistoryCollection.SelectedItem = null;
        await Shell.Current.GoToAsync($"accounting-operation?id={operation.Id}");
    }

    private async System.Threading.Tasks.Task RunBusyAsync(Func<System.Threading.Tasks.Task> action)
    {
        LoadingOverlay.IsVisible = true;
        BusyIndicator.IsRunning = true;
        try
        {
            await action();
        }
        catch (Exception error)
        {
            await DisplayAlertAsync("Взаиморасчёты", error.Message, "ОК");
        }
        finally
        {
            // Runs on success and on failure, so the overlay never stays up after an error.
            BusyIndicator.IsRunning = false;
            LoadingOverlay.IsVisible = false;
        }
    }

    private void AccountingSettlementPage_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0) return;
        var narrow = Width < 700;
        // At width 1200: side is 20 and the container is min(1160, 1180) = 1160. At width 800:
        // side is 8, the container is 784, and the layout is not narrow.
        var side = Width >= 1000 ? 20 : 8;
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - side * 2, 0), 1180);
        PageContainer.Padding = narrow ? new Thickness(8, 8, 8, 22) : new Thickness(12, 10, 12, 24);
        ArrangeGrid(SummaryGrid, narrow ? 1 : 2);
        ArrangeGrid(DirectionGrid, narrow ? 1 : 2);
        ArrangeGrid(PaymentFieldsGrid, narrow ? 1 : 3);
        HistoryCollection.HeightRequest = narrow ? 430 : 520;
    }

    private static void ArrangeGrid(Microsoft.Maui.Controls.Grid grid, int columns)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Row count is the rounded-up child count divided by columns, with at least one row. Five
        // children in 3 columns gives 2 rows, and child 4 lands at row 1, column 1.
        for (var row = 0; row < Math.Max(1, (int)Math.Ceiling(grid.Children.Count / (double)columns)); row++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < grid.Children.Count; i++)
        {
            Microsoft.Maui.Controls.Grid.SetRow((BindableObject)grid.Children[i], i / columns);
            Microsoft.Maui.Controls.Grid.SetColumn((BindableObject)grid.Children[i], i % columns);
        }
    }

    private string? Mode()
    {
        var mode = Microsoft.Maui.Storage.Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode)) return mode;
        // The alert is shown and null is returned at once; callers simply stop.
        DisplayAlertAsync("Взаиморасчёты", "Не выбран режим работы приложения.", "ОК");
        return null;
    }

    private static bool TryAmount(string? value, out decimal amount)
    {
        value = value?.Trim().Replace(" ", string.Empty);
        // Thousands separators are excluded here, so with a culture where the comma is a group
        // separator "12,50" does not read as 1250. It fails and reaches the fallback below.
        if (decimal.TryParse(value, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out amount)) return true;
        // Falls back to the invariant culture after turning commas into dots, so "12,50" and
        // "12.50" both read as 12.5 whichever culture the device uses. Spaces are stripped first
        // so grouped input such as "1 500" parses; other group separators are allowed only by
        // the last attempt.
        return decimal.TryParse(value?.Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount)
            || decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out amount);
    }
}
