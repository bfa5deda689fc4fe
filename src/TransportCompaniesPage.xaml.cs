/*
 * Lists the site's CDEK shipments and lets a user with accounting rights record the carrier's
 * invoice for a shipment and then its payment. ReloadAsync fetches the shipments, refills the
 * bound Shipments collection, restores the previous selection, builds summary totals and, when
 * "AC" viewing is allowed, loads counterparties and money accounts. RefreshFinanceControls sets
 * the finance card's sections, field values and status text from the selected shipment and two
 * permission flags. It runs after each reload, selection change and confirmation. The two confirm
 * handlers post to the API, reload, and refresh. Page_SizeChanged switches between a two-column
 * layout and a compact one that shows one card at a time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class TransportCompaniesPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Guards against overlapping reloads; set at the start of ReloadAsync and cleared in its
    /// finally block.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True only after accounting metadata loaded without error; gates the finance sections and
    /// both confirm handlers.
    /// </summary>
    private bool _accountingAvailable;
    /// <summary>
    /// Re-read from AppAccess.CanEdit("AC") each time the page appears.
    /// </summary>
    private bool _canEditAccounting;
    private bool _compactLayout;
    /// <summary>
    /// Chooses which card the compact layout shows; kept even in the wide layout, so narrowing the
    /// window later shows the last chosen card.
    /// </summary>
    private bool _mobileFinanceShown;
    public ObservableCollection<SiteCdekShipmentModel> Shipments { get; } = new();
    public TransportCompaniesPage()
    {
        InitializeComponent();
        BindingContext = this;
        // The picker shares the Shipments collection, so the Clear and Add calls in ReloadAsync
        // update it directly.
        ShipmentPicker.ItemsSource = Shipments;
        InvoiceDatePicker.Date = DateTime.Today;
        PaymentDatePicker.Date = DateTime.Today;
        SizeChanged += Page_SizeChanged;
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
        // Runs before any data is loaded: with no selection and no accounting, both sections are
        // hidden and the no-access message appears.
        RefreshFinanceControls();
    }
    /// <summary>
    /// The edit right is read before reloading, so the RefreshFinanceControls call at the end of
    /// the reload uses the current rights.
    /// </summary>
    protected override async void OnAppearing() { base.OnAppearing(); _canEditAccounting = AppAccess.CanEdit("AC"); await ReloadAsync(); }
    /// <summary>
    /// Width is 0 or less before the first layout pass. Below 840 the cards stack: at 800 one star
    /// column holds two auto rows. At 1000 the columns split 1.25:1, giving the shipments card
    /// about 556 units.
    /// </summary>
    private void Page_SizeChanged(object? sender, EventArgs e) { if (Width <= 0) return; var c = Width < 840; _compactLayout = c; PageLayout.Padding = c ? new Thickness(10, 10, 10, 20) : new Thickness(18, 14, 18, 28); MobileNavigation.IsVisible = c; MainCards.ColumnDefinitions.Clear(); MainCards.RowDefinitions.Clear(); if (c) { MainCards.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star }); MainCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); MainCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(ShipmentsCard, 0); Grid.SetColumn(ShipmentsCard, 0); Grid.SetRow(FinanceCard, 1); Grid.SetColumn(FinanceCard, 0); } else { MainCards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) }); MainCards.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star }); MainCards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); Grid.SetRow(ShipmentsCard, 0); Grid.SetColumn(ShipmentsCard, 0); Grid.SetRow(FinanceCard, 0); Grid.SetColumn(FinanceCard, 1); } ApplyMobileView(); }
    /// <summary>
    /// In the wide layout both cards stay visible whatever the flag; the colours only mark the
    /// active tab.
    /// </summary>
    private void ApplyMobileView() { ShipmentsCard.IsVisible = !_compactLayout || !_mobileFinanceShown; FinanceCard.IsVisible = !_compactLayout || _mobileFinanceShown; MobileShipmentsButton.BackgroundColor = Color.FromArgb(_mobileFinanceShown ? "#E8DFD2" : "#F6DA72"); MobileFinanceButton.BackgroundColor = Color.FromArgb(_mobileFinanceShown ? "#F6DA72" : "#E8DFD2"); }
    private async Task ShowMobileViewAsync(bool finance) { _mobileFinanceShown = finance; ApplyMobileView(); if (_compactLayout) await PageScroll.ScrollToAsync(0, 0, true); }
    private async void MobileShipments_Clicked(object sender, EventArgs e) => await ShowMobileViewAsync(false);
    private async void MobileFinance_Clicked(object sender, EventArgs e) => await ShowMobileViewAsync(true);
    /// <summary>
    /// Disabled buttons are not shrunk on press, but Released always restores scale 1.
    /// </summary>
    private async void TransportButton_Pressed(object? sender, EventArgs e) { if (sender is Button b && b.IsEnabled) await b.ScaleToAsync(.97, 85, Easing.CubicOut); }
    private async void TransportButton_Released(object? sender, EventArgs e) { if (sender is Button b) await b.ScaleToAsync(1, 115, Easing.CubicOut); }
    private async void Refresh_Clicked(object sender, EventArgs e) => await ReloadAsync();
    private async Task ReloadAsync()
    {
        // A reload requested while one is running is dropped, not queued.
        if (_loading) return; _loading = true; BusyIndicator.IsVisible = BusyIndicator.IsRunning = true; ErrorLabel.IsVisible = false;
        // The OrderId is remembered so the selection survives Clear; if that order is no longer
        // returned, FirstOrDefault yields null and the picker is cleared.
        var selected = (ShipmentPicker.SelectedItem as SiteCdekShipmentModel)?.OrderId;
        try
        {
            var loaded = await _api.GetSiteCdekShipmentsAsync();
            Shipments.Clear(); foreach (var item in loaded) Shipments.Add(item);
            EmptyShipmentsLabel.IsVisible = loaded.Count == 0;
            ShipmentPicker.SelectedItem = Shipments.FirstOrDefault(x => x.OrderId == selected);
            // Counts shipments with an accrual id, taking the actual cost when recorded and
            // otherwise the carrier forecast: actual 450 against tariff 500 adds 450. The paid
            // total uses the same rule for shipments with a payment id.
            var accrued = loaded.Where(x => x.AccountingAccrualId.HasValue).Sum(x => x.AccountingActualCost ?? x.CarrierCost);
            var paid = loaded.Where(x => x.AccountingPaymentId.HasValue).Sum(x => x.AccountingActualCost ?? x.CarrierCost);
            SummaryLabel.Text = $"Отправлений: {loaded.Count} · тарифы перевозчика (прогноз): {loaded.Sum(x => x.CarrierCost):N0} ₽ · с покупателей: {loaded.Sum(x => x.CustomerCharge):N0} ₽ · начислено по документам: {accrued:N2} ₽ · оплачено: {paid:N2} ₽.";
            // Metadata errors are caught separately, so the shipments still show. Archived entries
            // are dropped, and counterparties are ordered by Kind and then Name.
            if (AppAccess.CanView("AC"))
                try { var metadata = await _api.GetAccountingMetadataAsync("work"); CounterpartyPicker.ItemsSource = metadata.Counterparties.Where(x => !x.IsArchive).OrderBy(x => x.Kind).ThenBy(x => x.Name).ToList(); MoneyAccountPicker.ItemsSource = metadata.Accounts.Where(x => !x.IsArchive).ToList(); _accountingAvailable = true; }
                catch { _accountingAvailable = false; }
            else _accountingAvailable = false;
            // Reached only when loading succeeds; after a failure the finance controls keep their
            // previous state.
            RefreshFinanceControls();
        }
        catch (Exception ex) { ErrorLabel.Text = $"Не удалось загрузить отправления: {ex.Message}"; ErrorLabel.IsVisible = true; }
        finally { BusyIndicator.IsVisible = BusyIndicator.IsRunning = false; _loading = false; }
    }
    /// <summary>
    /// CommandParameter carries the OrderId as text; after selecting, the compact layout switches
    /// to the finance card.
    /// </summary>
    private async void SelectShipment_Clicked(object? sender, EventArgs e) { if (sender is Button b && long.TryParse(b.CommandParameter?.ToString(), out var id)) { ShipmentPicker.SelectedItem = Shipments.FirstOrDefault(x => x.OrderId == id); await ShowMobileViewAsync(true); } }
    private void ShipmentPicker_SelectedIndexChanged(object? sender, EventArgs e) => RefreshFinanceControls();
    private void RefreshFinanceControls()
    {
        var shipment = ShipmentPicker?.SelectedItem as SiteCdekShipmentModel;
        if (FinanceStatus == null) return;
        // Each action needs the edit right, loaded metadata and the shipment's own flag; with no
        // selection both are false.
        var canInvoice = _canEditAccounting && _accountingAvailable && shipment?.CanConfirmInvoice == true;
        var canPayment = _canEditAccounting && _accountingAvailable && shipment?.CanConfirmPayment == true;
        InvoiceSection.IsVisible = canInvoice; PaymentSection.IsVisible = canPayment;
        ConfirmInvoiceButton.IsEnabled = canInvoice; ConfirmPaymentButton.IsEnabled = canPayment;
        if (shipment is null)
        {
            ActualCostEntry.Text = string.Empty; DocumentNumberEntry.Text = string.Empty; CounterpartyPicker.SelectedItem = null; MoneyAccountPicker.SelectedItem = null;
            FinanceStatus.Text = _accountingAvailable ? "Выберите отправление" : "Доступ к операциям бухгалтерии отсутствует."; return;
        }
        // Formatted with the invariant culture so ConfirmInvoice_Clicked parses it back, e.g.
        // 1234.5 becomes "1234.50".
        ActualCostEntry.Text = (shipment.AccountingActualCost ?? shipment.CarrierCost).ToString("0.00", CultureInfo.InvariantCulture);
        DocumentNumberEntry.Text = shipment.AccountingDocumentNumber ?? string.Empty;
        CounterpartyPicker.SelectedItem = null;
        // The counterparty is matched by Id within the loaded list; if it is not there, the picker
        // stays empty.
        if (shipment.AccountingCounterpartyId.HasValue && CounterpartyPicker.ItemsSource is IEnumerable<AccountingCounterpartyModel> counterparties)
            CounterpartyPicker.SelectedItem = counterparties.FirstOrDefault(x => x.Id == shipment.AccountingCounterpartyId.Value);
        // Dates are only overwritten when present; otherwise the picker keeps today or the
        // previous shipment's date.
        if (shipment.AccountingDocumentDate.HasValue) InvoiceDatePicker.Date = shipment.AccountingDocumentDate.Value.ToDateTime(TimeOnly.MinValue);
        if (shipment.AccountingPaidDate.HasValue) PaymentDatePicker.Date = shipment.AccountingPaidDate.Value.ToDateTime(TimeOnly.MinValue);
        // Checked in order: access, then payment done, accrual done, invoice allowed, else not yet
        // registered with the carrier.
        FinanceStatus.Text = !_accountingAvailable || !_canEditAccounting ? "Доступ к проведению бухгалтерских операций отсутствует."
            : shipment.AccountingPaymentId.HasValue ? "Расход учтён и оплачен. Повторное проведение недоступно."
            : shipment.AccountingAccrualId.HasValue ? "Расход начислен; ожидается подтверждение оплаты."
            : shipment.CanConfirmInvoice ? "Сверьте документ перевозчика и начислите фактический расход."
            : "Отправление ещё не зарегистрировано у перевозчика.";
    }
    private async void ConfirmInvoice_Clicked(object? sender, EventArgs e)
    {
        if (!_canEditAccounting || !_accountingAvailable || ShipmentPicker.SelectedItem is not SiteCdekShipmentModel shipment || !shipment.CanConfirmInvoice) return;
        // The comma is replaced so "1234,50" parses as 1234.50. The amount must be positive with
        // at most two decimals: 10.005 fails because rounding gives 10.00.
        if (!decimal.TryParse((ActualCostEntry.Text ?? "").Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0 || decimal.Round(amount, 2) != amount || string.IsNullOrWhiteSpace(DocumentNumberEntry.Text) || CounterpartyPicker.SelectedItem is not AccountingCounterpartyModel counterparty)
        { await DisplayAlertAsync("Документы", "Укажите сумму, номер документа и контрагента-перевозчика.", "ОК"); return; }
        if (!await DisplayAlertAsync("Подтвердить начисление", $"Документ {DocumentNumberEntry.Text.Trim()}: {amount:N2} ₽ по заказу {shipment.OrderNumber}. Начислить расход и задолженность?", "Подтвердить", "Отмена")) return;
        // Disabled while the request runs to block repeat submissions; the finally block
        // re-derives its state.
        ConfirmInvoiceButton.IsEnabled = false;
        // If the picker has no date, today is sent.
        try { await _api.ConfirmSiteCdekInvoiceAsync(shipment.OrderId, new SiteCdekInvoiceConfirmation { Amount = amount, DocumentNumber = DocumentNumberEntry.Text.Trim(), DocumentDate = DateOnly.FromDateTime(InvoiceDatePicker.Date ?? DateTime.Today), CounterpartyId = counterparty.Id }); await ReloadAsync(); await DisplayAlertAsync("Документы", "Расход начислен в бухгалтерии; оплата пока не проведена.", "ОК"); }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка начисления", ex.Message, "ОК"); }
        finally { RefreshFinanceControls(); }
    }
    private async void ConfirmPayment_Clicked(object? sender, EventArgs e)
    {
        if (!_canEditAccounting || !_accountingAvailable || ShipmentPicker.SelectedItem is not SiteCdekShipmentModel shipment || !shipment.CanConfirmPayment) return;
        if (MoneyAccountPicker.SelectedItem is not AccountingAccountModel account) { await DisplayAlertAsync("Оплата", "Выберите счёт фактического списания.", "ОК"); return; }
        // The prompt shows the accrued actual cost; the request below carries only the account and
        // the date, with no amount.
        if (!await DisplayAlertAsync("Подтвердить оплату", $"Деньги {shipment.AccountingActualCost:N2} ₽ действительно списаны со счёта «{account.Name}»?", "Подтвердить", "Отмена")) return;
        ConfirmPaymentButton.IsEnabled = false;
        try { await _api.ConfirmSiteCdekPaymentAsync(shipment.OrderId, new SiteCdekPaymentConfirmation { AccountId = account.Id, PaymentDate = DateOnly.FromDateTime(PaymentDatePicker.Date ?? DateTime.Today) }); await ReloadAsync(); await DisplayAlertAsync("Оплата", "Оплата проведена в бухгалтерии без повторного начисления расхода.", "ОК"); }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка оплаты", ex.Message, "ОК"); }
        finally { RefreshFinanceControls(); }
    }
}
