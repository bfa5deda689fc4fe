/*
 * Code-behind for an accounting screen with four sections: overview, operations, settlements and
 * reports. Only the active section is visible and loaded. Every load reads the app mode from
 * preferences and runs through RunBusyAsync, which cancels the previous load and owns the busy
 * overlay. The load then fills labels, or clears and refills the observable collections bound in
 * the constructor. Tab buttons, operation filters, the overview period pickers, the overdue switch
 * and the debounced search boxes all lead to the same per-section loaders, row taps navigate by
 * Shell route, and SizeChanged rearranges grids at width breakpoints.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;

#pragma warning disable MVVMTK0045

namespace BrireLor;

public partial class AccountingPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// The order here is the picker order after the leading "all" entry; the constructor pairs each
    /// code with its display name through OperationTypeName.
    /// </summary>
    private static readonly string[] OperationTypeCodes =
    [
        "income", "expense", "transfer", "receivable", "payable", "payment_received", "payment_made",
        "owner_contribution", "owner_withdrawal", "opening_balance", "sale", "reversal"
    ];

    /// <summary>Source codes of the operations filter; the server stores one of them per operation.</summary>
    private static readonly IReadOnlyList<AccountingChoiceModel> OperationSources =
    [
        new("", "Все источники"),
        new("manual", "Вручную"),
        new("sale", "Продажи"),
        new("purchase", "Закупки"),
        new("cdek", "СДЭК"),
        new("ozon", "Ozon")
    ];

    /// <summary>
    /// One API client per page instance, shared by every loader and by the report export.
    /// </summary>
    private readonly ApiServices _api = new();
    /// <summary>
    /// The three collections are bound once in the constructor and afterwards only cleared and
    /// refilled, so the bound views keep the same source object.
    /// </summary>
    private readonly ObservableCollection<AccountingOperationModel> _operations = [];
    private readonly ObservableCollection<AccountingSettlementModel> _settlements = [];
    private readonly ObservableCollection<AccountingReportRowModel> _reportRows = [];
    private readonly CashFlowDrawable _chart = new();
    /// <summary>
    /// Source of the load now in progress; RunBusyAsync replaces it and compares against it to know
    /// whether a finishing load is still the latest.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Plays the same role for the pending search delay in DebounceAsync.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Key of the visible section; LoadActiveSectionAsync treats any value other than the three
    /// named ones as the overview.
    /// </summary>
    private string _activeSection = "overview";
    /// <summary>
    /// Set while the reset handler rewrites the filter controls, so OperationFilter_Changed returns
    /// early instead of loading once per change.
    /// </summary>
    private bool _filtersInitializing;

    public AccountingPage()
    {
        InitializeComponent();
        OperationsCollection.ItemsSource = _operations;
        SettlementsCollection.ItemsSource = _settlements;
        SettlementsCollection.ItemTemplate = CreateSettlementTemplate();
        ReportRowsCollection.ItemsSource = _reportRows;
        ReportRowsCollection.ItemTemplate = ReportRowTemplate;
        CashFlowChart.Drawable = _chart;
        ReportTypePicker.ItemsSource = ReportTypes.ToList();
        ReportTypePicker.SelectedIndex = 0;
        // The "all" entry comes first: resetting the filters selects index 0.
        OperationTypePicker.ItemsSource = OperationTypeCodes
            .Select(code => new AccountingChoiceModel(code, OperationTypeName(code)))
            .Prepend(new AccountingChoiceModel(string.Empty, "Все виды"))
            .ToList();
        OperationTypePicker.SelectedIndex = 0;
        OperationSourcePicker.ItemsSource = OperationSources.ToList();
        OperationSourcePicker.SelectedIndex = 0;
        // Each From picker starts at the first day of the current month and each To picker at
        // today, so on the 17th the default period runs from the 1st to the 17th.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        foreach (DatePicker picker in new[] { OverviewFromPicker, OperationsFromPicker, ReportFromPicker })
            picker.Date = monthStart;
        foreach (DatePicker picker in new[] { OverviewToPicker, OperationsToPicker, ReportToPicker })
            picker.Date = DateTime.Today;
        // Shows the overview view and highlights its tab; no data is fetched here, since
        // OnAppearing does the first load.
        SelectSection("overview");
        // The nav bar is shown on Android and hidden on WinUI; other platforms keep the Shell
        // default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloaded on every appearance, so an operation or payment saved on a sub-page shows at once.
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadActiveSectionAsync(mode, token));
    }

    /// <summary>
    /// Picks the loader for the visible section, so a reload after navigation or a tab switch
    /// fetches only what is on screen.
    /// </summary>
    private Task LoadActiveSectionAsync(string mode, CancellationToken token) => _activeSection switch
    {
        "operations" => LoadOperationsAsync(mode, token),
        "settlements" => LoadSettlementsAsync(mode, token),
        "reports" => LoadReportAsync(mode, token),
        _ => LoadOverviewAsync(mode, token)
    };

    private async Task LoadOverviewAsync(string mode, CancellationToken token)
    {
        // Any exception from ValidatePeriod or the request below propagates to RunBusyAsync, which
        // shows its message as an alert.
        DateOnly from = DateOnly.FromDateTime(PickerDate(OverviewFromPicker));
        DateOnly to = DateOnly.FromDateTime(PickerDate(OverviewToPicker));
        ValidatePeriod(from, to);

        var data = await _api.GetAccountingOverviewAsync(mode, from, to, token);
        MoneyLabel.Text = AccountingFormat.Money(data.AvailableMoney);
        OzonPendingLabel.Text = AccountingFormat.Money(data.OzonPendingBalance);
        ReceivableLabel.Text = AccountingFormat.Money(data.Receivable);
        PayableLabel.Text = AccountingFormat.Money(data.Payable);
        IncomeLabel.Text = AccountingFormat.Money(data.Income);
        ExpenseLabel.Text = AccountingFormat.Money(data.Expense);
        ProfitLabel.Text = AccountingFormat.Money(data.Profit);
        ResultExplanationLabel.Text =
            $"Заработано {AccountingFormat.Money(data.Income)} по продажам и начислениям; " +
            $"фактически в банк и кассу поступило {AccountingFormat.Money(data.CashIn)}. " +
            "Эти суммы не обязаны совпадать по датам.";
        // A negative profit gets one color and zero or positive another; the same pair marks the
        // other profit and balance figures below.
        ProfitLabel.TextColor = data.Profit < 0m ? Color.FromArgb("#B35B52") : Color.FromArgb("#3C7A57");

        PaidWithRealMoneyLabel.Text = AccountingFormat.Money(data.PaidWithRealMoney);
        InventoryPurchasedLabel.Text = AccountingFormat.Money(data.InventoryPurchased);
        InventoryConsumedLabel.Text = AccountingFormat.Money(data.InventoryConsumed);
        InventoryBalanceLabel.Text =
            "Запасов осталось: " + AccountingFormat.Money(data.InventoryBalance);
        ExpenseBreakdownLabel.Text =
            "Себестоимость " + AccountingFormat.Money(data.CostOfGoods) +
            " · прочие расходы " + AccountingFormat.Money(data.OperatingExpenses);
        CashReceivedLabel.Text = AccountingFormat.Money(data.CashIn);
        PeriodOwnerInvestedLabel.Text = AccountingFormat.Money(data.PeriodOwnerInvested);
        PeriodOwnerWithdrawnLabel.Text = AccountingFormat.Money(data.PeriodOwnerWithdrawn);
        CashPaidLabel.Text = AccountingFormat.Money(data.CashOut);
        CashBalanceChangeLabel.Text = AccountingFormat.Money(data.CashBalanceChange);
        // Three-way coloring: one color for a drop, one for a rise, and the plain text color when
        // the change is exactly zero.
        CashBalanceChangeLabel.TextColor = data.CashBalanceChange < 0m
            ? Color.FromArgb("#B35B52")
            : data.CashBalanceChange > 0m
                ? Color.FromArgb("#3C7A57")
                : Color.FromArgb("#3D302B");
        CashOzonWithheldLabel.Text = AccountingFormat.Money(data.OzonMoneyWithheld);
        // The equation is composed from the fields as received and the page does no arithmetic, so
        // its right side is CashBalanceChange from the server, not a sum computed here.
        CashReconciliationLabel.Text =
            $"{AccountingFormat.Money(data.CashIn)} от деятельности + {AccountingFormat.Money(data.PeriodOwnerInvested)} вложений − {AccountingFormat.Money(data.PeriodOwnerWithdrawn)} вывода − {AccountingFormat.Money(data.CashOut)} оплат = {AccountingFormat.Money(data.CashBalanceChange)} изменения банка и кассы.";
        OwnerInvestedLabel.Text = AccountingFormat.Money(data.OwnerInvested);
        CumulativeProfitLabel.Text = AccountingFormat.Money(data.CumulativeProfit);
        CumulativeProfitLabel.TextColor = data.CumulativeProfit < 0m
            ? Color.FromArgb("#B35B52")
            : Color.FromArgb("#3C7A57");
        RemainingToPaybackLabel.Text = AccountingFormat.Money(data.RemainingToPayback);
        // PaybackPercentage is a percent, so it is divided by 100 and clamped to the bar's 0..1
        // range: 42.5 gives 0.425, 135 gives 1 and −10 gives 0. The status text below still shows
        // the unclamped value.
        PaybackProgressBar.Progress = Math.Clamp((double)data.PaybackPercentage / 100d, 0d, 1d);
        // When OwnerInvested is zero or less, a fixed message replaces the percentage.
        PaybackStatusLabel.Text = data.OwnerInvested <= 0m
            ? "Вложения владельца пока не зафиксированы"
            : $"Окуплено {data.PaybackPercentage:N1}%";
        // Both prefixes become empty strings when their data is missing or zero, and the
        // explanation then starts directly with the fixed sentence.
        string accountingStartText = data.AccountingDataFrom.HasValue
            ? $"Данные учёта с {data.AccountingDataFrom.Value:dd.MM.yyyy}. "
            : string.Empty;
        string withdrawnText = data.OwnerWithdrawn > 0m
            ? "Выведено владельцем: " +
              AccountingFormat.Money(data.OwnerWithdrawn) + ". "
            : string.Empty;
        PaybackExplanationLabel.Text =
            accountingStartText +
            withdrawnText +
            "Окупаемость считается по накопленной прибыли. Вложения и вывод владельца не являются доходом или расходом бизнеса.";
        OzonProfitLabel.Text =
            "Результат: " + AccountingFormat.Money(data.OzonProfit);
        OzonProfitLabel.TextColor = data.OzonProfit < 0m
            ? Color.FromArgb("#B35B52")
            : Color.FromArgb("#3C7A57");
        OzonGrossSalesLabel.Text = AccountingFormat.Money(data.OzonGrossSales);
        OzonPointsAccruedLabel.Text = AccountingFormat.Money(data.OzonPointsAccrued);
        OzonCashRevenueLabel.Text = AccountingFormat.Money(data.OzonCashRevenue);
        OzonOtherIncomeLabel.Text = AccountingFormat.Money(data.OzonOtherIncome);
        OzonServiceChargesLabel.Text = AccountingFormat.Money(data.OzonServiceCharges);
        OzonPointsUsedLabel.Text = AccountingFormat.Money(data.OzonPointsUsed);
        OzonMoneyWithheldLabel.Text = AccountingFormat.Money(data.OzonMoneyWithheld);
        OzonCostOfGoodsLabel.Text = AccountingFormat.Money(data.OzonCostOfGoods);
        // The transition block is visible only when the flag is set; a null note becomes empty
        // text.
        OzonTransitionBorder.IsVisible = data.IsOzonTransitionPeriod;
        OzonTransitionLabel.Text = data.OzonTransitionNote ?? string.Empty;
        OverdueLabel.Text = data.OverduePayments.ToString();
        WithoutDocumentsLabel.Text = data.OperationsWithoutDocuments.ToString();
        OverviewHintLabel.Text = "Результат бизнеса, реальные деньги и запасы считаются отдельно";

        // The account list is rebuilt from scratch on each load, so rows from a previous period
        // never remain.
        AccountsStack.Children.Clear();
        foreach (AccountingAccountModel account in data.MoneyAccounts)
        {
            // Two columns: the name takes the remaining width and the balance sizes to its text,
            // which pushes the balance to the end of the row.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // Children.Add puts the name in column 0, row 0 by default; the balance below is
            // placed explicitly in column 1.
            row.Children.Add(new Label
            {
                Text = account.Name,
                TextColor = Color.FromArgb("#3D302B"),
                FontSize = 12
            });
            row.Add(new Label
            {
                Text = account.BalanceText,
                TextColor = Color.FromArgb("#3D302B"),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold
            }, 1, 0);
            AccountsStack.Children.Add(row);
        }
        // An empty account list gets a placeholder label instead of a blank block.
        if (data.MoneyAccounts.Count == 0)
        {
            AccountsStack.Children.Add(new Label
            {
                Text = "Денежные счета не настроены",
                TextColor = Color.FromArgb("#796E68"),
                FontSize = 12
            });
        }

        _chart.SetData(data.DailyCashFlow);
        // Invalidate asks the GraphicsView to redraw, so the chart shows the data just set.
        CashFlowChart.Invalidate();
    }

    private async Task LoadOperationsAsync(string mode, CancellationToken token)
    {
        // The "all" entries carry an empty value, and each value goes through NullIfEmpty before
        // the request.
        string? type = (OperationTypePicker.SelectedItem as AccountingChoiceModel)?.Value;
        string? source = (OperationSourcePicker.SelectedItem as AccountingChoiceModel)?.Value;
        DateOnly from = DateOnly.FromDateTime(PickerDate(OperationsFromPicker));
        DateOnly to = DateOnly.FromDateTime(PickerDate(OperationsToPicker));
        ValidatePeriod(from, to);

        // Only the returned items are listed, while the count label uses result.Total. With a
        // Total of 230 and 150 items returned, the list shows 150 rows and the label reports 230.
        var result = await _api.GetAccountingOperationsAsync(
            mode,
            from,
            to,
            OperationsSearchEntry.Text,
            NullIfEmpty(type),
            NullIfEmpty(source),
            null,
            1,
            150,
            token);
        // The list is cleared only after the request returns, so a cancelled or failed request
        // leaves the previous rows on screen.
        _operations.Clear();
        foreach (AccountingOperationModel item in result.Items)
            _operations.Add(item);
        // Three noun forms are passed so that CountText can choose the form that fits the number.
        OperationsCountLabel.Text = CountText(result.Total, "операция", "операции", "операций");
    }

    private async Task LoadSettlementsAsync(string mode, CancellationToken token)
    {
        // Settlements are not limited by period; only the search text and the overdue switch
        // filter them.
        var settlements = await _api.GetAccountingSettlementsAsync(
            mode,
            SettlementsSearchEntry.Text,
            OverdueOnlySwitch.IsToggled,
            token);
        _settlements.Clear();
        foreach (AccountingSettlementModel settlement in settlements)
            _settlements.Add(settlement);
        // Totals are summed here over the returned rows, so they follow the current search and
        // overdue filter.
        SettlementReceivableTotalLabel.Text =
            AccountingFormat.Money(settlements.Sum(x => x.Receivable));
        SettlementPayableTotalLabel.Text =
            AccountingFormat.Money(settlements.Sum(x => x.Payable));
    }

    private async Task LoadReportAsync(string mode, CancellationToken token)
    {
        // Without a selected report type the request falls back to profit-loss; the export uses
        // the same fallback.
        string report = (ReportTypePicker.SelectedItem as AccountingChoiceModel)?.Value
            ?? "profit-loss";
        DateOnly from = DateOnly.FromDateTime(PickerDate(ReportFromPicker));
        DateOnly to = DateOnly.FromDateTime(PickerDate(ReportToPicker));
        ValidatePeriod(from, to);
        var data = await _api.GetAccountingReportAsync(mode, report, from, to, token);
        ReportTitleLabel.Text = data.Title;
        ReportIncomeLabel.Text = AccountingFormat.Money(data.Income);
        ReportExpenseLabel.Text = AccountingFormat.Money(data.Expense);
        ReportBalanceLabel.Text = AccountingFormat.Money(data.Balance);
        ReportBalanceLabel.TextColor = data.Balance < 0m
            ? Color.FromArgb("#B35B52")
            : Color.FromArgb("#3C7A57");
        // Rows are replaced only after the report arrives, as in the other loaders.
        _reportRows.Clear();
        foreach (AccountingReportRowModel row in data.Rows)
            _reportRows.Add(row);
    }

    /// <summary>
    /// Keeps one load active at a time: starting a new load cancels the token of the previous one,
    /// and that call then finishes on its own.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> action)
    {
        // The previous source is cancelled but not disposed here; its own call disposes it in its
        // finally block.
        _loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        LoadingOverlay.IsVisible = true;
        BusyIndicator.IsRunning = true;

        try
        {
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // An error from a load that has already been superseded is dropped, so only the
            // current load can show an alert.
            if (!cancellation.IsCancellationRequested)
                await DisplayAlertAsync("Бухгалтерия", ex.Message, "ОК");
        }
        finally
        {
            // Only the latest load hides the overlay. For example, load A starts, a tab switch
            // starts load B and cancels A; A's finally sees B in the field and leaves the overlay
            // up, and B's finally clears it.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                LoadingOverlay.IsVisible = false;
                BusyIndicator.IsRunning = false;
            }
            cancellation.Dispose();
        }
    }

    private string? CurrentMode()
    {
        // An empty or whitespace value counts as no mode.
        string? mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode))
            return mode;
        // The alert is not awaited, so the caller gets null at once and skips its load.
        _ = DisplayAlertAsync("Бухгалтерия", "Не выбран режим работы приложения.", "ОК");
        return null;
    }

    /// <summary>
    /// For each of the four known keys, makes exactly one view visible and highlights the matching
    /// tab button.
    /// </summary>
    private void SelectSection(string section)
    {
        _activeSection = section;
        OverviewView.IsVisible = section == "overview";
        OperationsView.IsVisible = section == "operations";
        SettlementsView.IsVisible = section == "settlements";
        ReportsView.IsVisible = section == "reports";
        SetTabState(OverviewTabButton, section == "overview");
        SetTabState(OperationsTabButton, section == "operations");
        SetTabState(SettlementsTabButton, section == "settlements");
        SetTabState(ReportsTabButton, section == "reports");
    }

    private static void SetTabState(Button button, bool selected)
    {
        // Selected and unselected tabs differ only in background; the text color is the same for
        // both.
        button.BackgroundColor = Color.FromArgb(selected ? "#F6DA72" : "#F2ECE4");
        button.TextColor = Color.FromArgb("#3D302B");
    }

    private async Task ChangeSectionAsync(string section)
    {
        // The section switches visibly before the mode check, so without a mode the tab changes
        // but stays unloaded.
        SelectSection(section);
        string? mode = CurrentMode();
        if (mode is null)
            return;
        await RunBusyAsync(token => LoadActiveSectionAsync(mode, token));
    }

    private async void OverviewTabButton_Clicked(object sender, EventArgs e)
        => await ChangeSectionAsync("overview");

    private async void OperationsTabButton_Clicked(object sender, EventArgs e)
        => await ChangeSectionAsync("operations");

    private async void SettlementsTabButton_Clicked(object sender, EventArgs e)
        => await ChangeSectionAsync("settlements");

    private async void ReportsTabButton_Clicked(object sender, EventArgs e)
        => await ChangeSectionAsync("reports");

    /// <summary>
    /// Same route as the operation row tap below, but without an id query parameter.
    /// </summary>
    private async void NewOperationButton_Clicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("accounting-operation");

    private async void AccountingSettingsButton_Clicked(object sender, EventArgs e)
        => await Shell.Current.GoToAsync("accounting-settings");

    private async void OverviewPeriod_DateSelected(object? sender, DateChangedEventArgs e)
    {
        // Ignores date events raised before the page is loaded. A change made while another
        // section is visible is picked up only when the overview is loaded again.
        if (!IsLoaded || _activeSection != "overview")
            return;
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadOverviewAsync(mode, token));
    }

    private void OperationsFiltersButton_Clicked(object sender, EventArgs e)
    {
        // Only toggles visibility; the filters keep their values while hidden.
        OperationsFiltersGrid.IsVisible = !OperationsFiltersGrid.IsVisible;
        OperationsFiltersButton.Text = OperationsFiltersGrid.IsVisible ? "Скрыть" : "Фильтры";
    }

    private async void ApplyOperationFiltersButton_Clicked(object sender, EventArgs e)
    {
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadOperationsAsync(mode, token));
    }

    private async void ResetOperationFiltersButton_Clicked(object sender, EventArgs e)
    {
        // With the flag set, each of the picker and date assignments below reaches
        // OperationFilter_Changed as an early return, so the reset ends in a single load.
        _filtersInitializing = true;
        OperationTypePicker.SelectedIndex = 0;
        OperationSourcePicker.SelectedIndex = 0;
        OperationsSearchEntry.Text = string.Empty;
        // The dates go back to the constructor's defaults: the first of the current month through
        // today.
        OperationsFromPicker.Date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        OperationsToPicker.Date = DateTime.Today;
        _filtersInitializing = false;
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadOperationsAsync(mode, token));
    }

    private async void OperationFilter_Changed(object? sender, EventArgs e)
    {
        // Shared handler for the filter controls; the IsLoaded check skips events raised while the
        // page is being built.
        if (_filtersInitializing || !IsLoaded)
            return;
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadOperationsAsync(mode, token));
    }

    /// <summary>
    /// Each keystroke restarts the delay; the load itself still goes through RunBusyAsync, which
    /// adds its own cancellation.
    /// </summary>
    private async void OperationsSearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
        => await DebounceAsync(async token =>
        {
            string? mode = CurrentMode();
            if (mode is not null) await RunBusyAsync(innerToken => LoadOperationsAsync(mode, innerToken));
        });

    private async void SettlementsSearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
        => await DebounceAsync(async token =>
        {
            string? mode = CurrentMode();
            if (mode is not null) await RunBusyAsync(innerToken => LoadSettlementsAsync(mode, innerToken));
        });

    private async void OverdueOnlySwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        // The switch reloads at once, without the search delay.
        if (!IsLoaded)
            return;
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadSettlementsAsync(mode, token));
    }

    /// <summary>
    /// Waits 450 ms and then runs the action, unless another call arrives first and cancels the
    /// wait. Typing three letters 200 ms apart cancels the first two delays, and one load starts
    /// 450 ms after the last letter.
    /// </summary>
    private async Task DebounceAsync(Func<CancellationToken, Task> action)
    {
        _searchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(450), cancellation.Token);
            await action(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the latest call clears the field, so an older call that finishes late does not
            // drop the newer pending source.
            if (ReferenceEquals(_searchCancellation, cancellation))
                _searchCancellation = null;
            cancellation.Dispose();
        }
    }

    private async void OperationsCollection_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not AccountingOperationModel operation)
            return;
        // Clearing SelectedItem lets the same row be tapped again; if this raises another
        // SelectionChanged, its empty selection fails the pattern check above and the handler
        // returns.
        OperationsCollection.SelectedItem = null;
        await Shell.Current.GoToAsync($"accounting-operation?id={operation.Id}");
    }

    private async void SettlementsCollection_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not AccountingSettlementModel settlement)
            return;
        SettlementsCollection.SelectedItem = null;
        // The contract number is escaped for the query string, and a null number is sent as an
        // empty value.
        string contract = Uri.EscapeDataString(settlement.ContractNumber ?? string.Empty);
        await Shell.Current.GoToAsync(
            $"accounting-settlement?counterpartyId={settlement.CounterpartyId}&contractNumber={contract}");
    }

    private async void BuildReportButton_Clicked(object sender, EventArgs e)
    {
        string? mode = CurrentMode();
        if (mode is not null)
            await RunBusyAsync(token => LoadReportAsync(mode, token));
    }

    private async void ExportReportButton_Clicked(object sender, EventArgs e)
    {
        // The action sheet returns the text of the tapped button, so only the two format labels
        // continue; cancel or dismiss returns from the next check.
        string? format = await DisplayActionSheetAsync(
            "Формат отчёта", "Отмена", null, "PDF", "Excel (.xlsx)");
        if (format is not ("PDF" or "Excel (.xlsx)"))
            return;
        string? mode = CurrentMode();
        if (mode is null)
            return;

        await RunBusyAsync(async token =>
        {
            string report = (ReportTypePicker.SelectedItem as AccountingChoiceModel)?.Value
                ?? "profit-loss";
            // Maps the button label to the format code sent with the export request.
            string exportFormat = format == "PDF" ? "pdf" : "xlsx";
            var file = await _api.ExportAccountingReportAsync(
                mode,
                report,
                exportFormat,
                DateOnly.FromDateTime(PickerDate(ReportFromPicker)),
                DateOnly.FromDateTime(PickerDate(ReportToPicker)),
                token);
            // The server-supplied file name goes through SafeFileName before it is joined to the
            // app cache directory; the written file is then handed to the system to open.
            string path = Path.Combine(FileSystem.CacheDirectory, SafeFileName(file.FileName));
            await File.WriteAllBytesAsync(path, file.Bytes, token);
            await Launcher.Default.OpenAsync(new OpenFileRequest(
                "Отчёт",
                new ReadOnlyFile(path)));
        });
    }

    private void AccountingPage_SizeChanged(object? sender, EventArgs e)
    {
        // Width is zero or negative before the first layout, so nothing is arranged then.
        if (Width <= 0)
            return;

        // Breakpoints: a width below 720 is narrow, 1050 and up is wide, and anything between is
        // medium.
        bool narrow = Width < 720;
        bool wide = Width >= 1050;
        int sidePadding = wide ? 20 : 8;
        // The container width is the page width minus both side paddings, floored at 0 and capped
        // at 1480. At 800 that gives 800 − 16 = 784; at 1600 it gives 1600 − 40 = 1560, which is
        // capped to 1480.
        PageContainer.WidthRequest = Math.Min(
            Math.Max(Width - sidePadding * 2, 0),
            1480);
        PageContainer.Padding = narrow
            ? new Thickness(8, 8, 8, 14)
            : new Thickness(12, 10, 12, 18);

        ArrangeMetricGrid(narrow ? 1 : 3);
        ArrangeGrid(InventoryMetricsGrid, narrow ? 1 : 2);
        ArrangeGrid(BalancesGrid, narrow ? 2 : 4);
        ArrangeGrid(PaybackGrid, narrow ? 1 : 2);
        ArrangeGrid(OzonDetailsGrid, narrow ? 1 : 2);
        // The overview details use their own threshold of 900, inside the medium range.
        ArrangeOverviewDetails(narrow || Width < 900);
        ArrangeOverviewPeriod(narrow);
        // The filters use 2, 3 or 6 columns and the reports 2, 3 or 5, for narrow, medium and wide
        // widths.
        ArrangeGrid(OperationsFiltersGrid, narrow ? 2 : wide ? 6 : 3);
        ArrangeReports(narrow ? 2 : wide ? 5 : 3);
        ArrangeSearchGrid(OperationsSearchGrid, narrow);
        ArrangeSearchGrid(SettlementsSearchGrid, narrow);
        ArrangeGrid(SettlementTotalsGrid, narrow ? 1 : 2);
        ArrangeGrid(ReportTotalsGrid, narrow ? 1 : 3);
        // The lists show two items per row only on wide pages.
        OperationsItemsLayout.Span = wide ? 2 : 1;
        SettlementItemsLayout.Span = wide ? 2 : 1;
    }

    /// <summary>
    /// Applies the column count to MetricsGrid through the general ArrangeGrid.
    /// </summary>
    private void ArrangeMetricGrid(int columns)
        => ArrangeGrid(MetricsGrid, columns);
}
