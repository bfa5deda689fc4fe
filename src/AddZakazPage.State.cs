/*
 * Holds the order editor's shared state and builds the blank form. The constructor binds every
 * picker and result list to its collection and then calls ClearForm, which puts all fields and
 * flags back to a new order. The route parameters only store ids. OnAppearing runs
 * InitializePageAsync, and only after it finishes does it prefill from a B2B draft. ClearForm
 * raises _isInitializing for the whole reset and lowers it in a finally block.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

/// <summary>
/// The editor's state, start and form reset. The page is opened empty for a new order, with
/// "order-editor?id=" for an existing one, or with "order-editor?b2bdraft=" from a B2B request.
/// </summary>
public partial class AddZakazPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Item sources of the warehouse, counterparty and private customer pickers, assigned in the
    /// constructor, so clearing a collection empties its picker's list.
    /// </summary>
    private readonly ObservableCollection<OrderWarehouseModel> _warehouses = new();
    private readonly ObservableCollection<OrderCounterpartyModel> _counterparties = new();
    private readonly ObservableCollection<SitePrivateCustomerModel> _privateCustomers = new();
    /// <summary>
    /// Bound to OrderItemsLayout; ClearItems detaches OrderItem_PropertyChanged from each item
    /// before the collection is emptied.
    /// </summary>
    public ObservableCollection<OrderDraftItemModel> OrderItems { get; } = new();
    public ObservableCollection<OrderProductModel> ProductResults { get; } = new();
    public ObservableCollection<SitePrivateCustomerModel> PrivateCustomerResults { get; } = new();

    /// <summary>
    /// _isReadOnly is also read by PlannedDateSwitch_Toggled; _isSelectingPrivateCustomer is raised
    /// only around the programmatic customer reset in ClearForm.
    /// </summary>
    private bool _isInitializing, _isBusy, _isReadOnly, _warehousesLoaded, _isSelectingPrivateCustomer, _cdekSelecting, _cdekAllowManualOrder;
    /// <summary>
    /// _loadedOrderId stays null for an unsaved order; OnAppearing compares _b2bPrefilledId with
    /// _b2bDraftId to decide whether a draft still needs prefilling.
    /// </summary>
    private long? _requestedOrderId, _loadedOrderId, _b2bDraftId, _b2bPrefilledId, _selectedWarehouseId;
    private string? _currentOrderType;
    /// <summary>
    /// One source per running search; ClearForm cancels the customer search before it empties that
    /// search's results.
    /// </summary>
    private CancellationTokenSource? _cdekCitySearchCancellation, _productSearchCancellation, _customerSearchCancellation;
    private TransportCdekLinkedOrderModel? _cdekExistingShipment;
    private TransportCdekQuoteModel? _cdekLastQuote;
    /// <summary>
    /// All three return to 0 in ClearForm, as _cdekPointCode starts empty.
    /// </summary>
    private int _cdekLastAutoCharge, _cdekCityCode, _loadedBonusDiscount;
    private string _cdekPointCode = "";
    private StaffBonusQuote? _orderBonusQuote;

    public string OrderIdParameter
    {
        // Only positive whole numbers are kept: "42" gives 42, while "0", "-5" or "abc" give null,
        // which means a new order.
        set => _requestedOrderId = long.TryParse(value, out var id) && id > 0 ? id : null;
    }

    public string B2BDraftParameter
    {
        // Same rule as OrderIdParameter: a non-positive or non-numeric value leaves no draft to
        // prefill.
        set => _b2bDraftId = long.TryParse(value, out var id) && id > 0 ? id : null;
    }

    public AddZakazPage()
    {
        // Must come first: the named controls used below exist only after the markup is loaded.
        InitializeComponent();
        OrderTypePicker.ItemsSource = OrderTypes;
        PaymentTypePicker.ItemsSource = PaymentTypes;
        DeliveryTypePicker.ItemsSource = DeliveryTypes;
        TransportCompanyPicker.ItemsSource = TransportCompanies;
        WarehousePicker.ItemsSource = _warehouses;
        CounterpartyPicker.ItemsSource = _counterparties;
        PrivateCustomerPicker.ItemsSource = _privateCustomers;
        BindableLayout.SetItemsSource(ProductResultsLayout, ProductResults);
        BindableLayout.SetItemsSource(PrivateCustomerResultsLayout, PrivateCustomerResults);
        BindableLayout.SetItemTemplate(PrivateCustomerResultsLayout, new DataTemplate(new PrivateCustomerTemplate { root = this }.LoadDataTemplate));
        BindableLayout.SetItemsSource(OrderItemsLayout, OrderItems);
        BindableLayout.SetItemTemplate(OrderItemsLayout, LoadDataTemplate());
        // Runs last, because the picker selections it sets need the item sources assigned above.
        ClearForm();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await InitializePageAsync();
        // A draft is prefilled only when its id is positive and differs from the last prefilled
        // id, and only after initialization has completed.
        if (_b2bDraftId is > 0 && _b2bPrefilledId != _b2bDraftId)
            await PrefillB2BAsync(_b2bDraftId.Value);
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Left for another menu row (not for a page above it, such as the supply documents), the
        // menu's own editor forgets the order saved in it, so the row opens a blank form again.
        if (args.NavigationType != NavigationType.Push && Parent is ShellContent) _requestedOrderId = null;
    }

    /// <summary>
    /// Hiding the card keeps the last message in the label; only its visibility follows the flag.
    /// </summary>
    private void SetBusy(bool busy, string message)
    {
        _isBusy = busy;
        BusyLabel.Text = message;
        BusyCard.IsVisible = busy;
    }

    /// <summary>
    /// Empties the form for a new order: new orders come from the app, start as "Создан" and may
    /// choose a СДЭК pickup point.
    /// </summary>
    private void ClearForm()
    {
        // True for the whole reset; the finally block lowers it even if a control assignment
        // throws.
        _isInitializing = true;
        try
        {
            _loadedOrderId = null;
            _isReadOnly = false;
            _cdekAllowManualOrder = true;
            _cdekExistingShipment = null;
            _cdekLastAutoCharge = 0;
            _loadedBonusDiscount = 0;
            _orderBonusQuote = null;
            _currentOrderType = null;
            PageTitleLabel.Text = "Новый заказ";
            PageSubtitleLabel.Text = "Выберите тип заказа, склад и товары";
            SourceLabel.Text = "Приложение";
            ReadOnlyBanner.IsVisible = SupplyDocumentsCard.IsVisible = StatusSection.IsVisible = CancellationSection.IsVisible = false;
            CounterpartySection.IsVisible = PrivateCustomerSection.IsVisible = false;
            ConfigureStatusPicker("Создан");

            OrderTypePicker.SelectedIndex = -1;
            // One warehouse is picked at once; with none or several the picker stays empty, e.g.
            // three warehouses give index -1.
            WarehousePicker.SelectedIndex = _warehouses.Count == 1 ? 0 : -1;
            // Read back from the picker, so the id is null whenever nothing is selected, and that
            // null disables the product search at the end of the reset.
            _selectedWarehouseId = (WarehousePicker.SelectedItem as OrderWarehouseModel)?.Id;
            _counterparties.Clear();

            _customerSearchCancellation?.Cancel();
            // Raised only while the customer picker, search text and results are reset, and
            // lowered once they are empty.
            _isSelectingPrivateCustomer = true;
            PrivateCustomerPicker.SelectedItem = null;
            _privateCustomers.Clear();
            PrivateCustomerSearchEntry.Text = string.Empty;
            PrivateCustomerResults.Clear();
            PrivateCustomerResultsBorder.IsVisible = false;
            _isSelectingPrivateCustomer = false;

            ClientNameEntry.Text = PhoneEntry.Text = EmailEntry.Text = DeliveryAddressEntry.Text = string.Empty;
            CommentEditor.Text = CancellationReasonEditor.Text = string.Empty;
            PaymentTypePicker.SelectedItem = "Не указан";
            DeliveryTypePicker.SelectedItem = "Самовывоз";
            TransportCompanyPicker.SelectedIndex = 0;
            CdekCitySearchEntry.Text = string.Empty;
            PlannedDateSwitch.IsToggled = false;
            PlannedDatePicker.Date = DateTime.Today;
            // The entries show "0", which ParseInt reads back as 0.
            DiscountEntry.Text = DeliveryCostEntry.Text = PaidAmountEntry.Text = OrderBonusPointsEntry.Text = "0";
            ProductResults.Clear();
            ProductResultsCard.IsVisible = false;
            ProductSearchEntry.Text = string.Empty;
            ProductsHintLabel.Text = "Найдите товар основного склада";

            OrderTypePicker.IsEnabled = WarehousePicker.IsEnabled = CounterpartyPicker.IsEnabled = ProductCard.IsEnabled = true;
            DiscountEntry.IsEnabled = DeliveryCostEntry.IsEnabled = ClientNameEntry.IsEnabled = PrivateCustomerSearchEntry.IsEnabled = true;
            PhoneEntry.IsEnabled = EmailEntry.IsEnabled = DeliveryTypePicker.IsEnabled = DeliveryAddressEntry.IsEnabled = true;
            PlannedDateSwitch.IsEnabled = PaymentTypePicker.IsEnabled = PaidAmountEntry.IsEnabled = CommentEditor.IsEnabled = true;
            TransportCompanyPicker.IsEnabled = CdekCitySearchEntry.IsEnabled = CdekCityPicker.IsEnabled = CdekPointPicker.IsEnabled = true;
            // The switch was turned off above, so the date stays locked until
            // PlannedDateSwitch_Toggled enables it.
            PlannedDatePicker.IsEnabled = false;
            // Products can only be searched once a warehouse is chosen.
            ProductSearchEntry.IsEnabled = _selectedWarehouseId.HasValue;
            SaveButton.IsVisible = ClearButton.IsVisible = true;
            ClearButton.Text = "Очистить";

            // Items are cleared before the СДЭК selection is reset, and the summary is refreshed
            // inside ClearItems.
            ClearItems();
            ResetCdekSelection();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private void ClearItems()
    {
        // Detaching first means removed items no longer call OrderItem_PropertyChanged if they are
        // changed later.
        foreach (var item in OrderItems)
            item.PropertyChanged -= OrderItem_PropertyChanged;
        OrderItems.Clear();
        RefreshSummary();
    }

    /// <summary>
    /// Enabled only when the order is editable and the switch is on; turning the switch off always
    /// disables the picker.
    /// </summary>
    private void PlannedDateSwitch_Toggled(object? sender, ToggledEventArgs e) => PlannedDatePicker.IsEnabled = !_isReadOnly && e.Value;

    private async void SupplyDocumentsButton_Clicked(object? sender, EventArgs e)
    {
        // Only a saved order has documents: for id 42 the route is "supply-order-documents?id=42",
        // and a new order does nothing.
        if (_loadedOrderId is { } orderId)
            await Shell.Current.GoToAsync($"supply-order-documents?id={orderId}");
    }

    /// <summary>
    /// Empty or non-numeric text counts as 0.
    /// </summary>
    private static int ParseInt(string? text) => int.TryParse(text, out var value) ? value : 0;

    /// <summary>
    /// Text that is empty or only whitespace becomes null; other text is trimmed, so "  Иван "
    /// becomes "Иван".
    /// </summary>
    private static string? NullIfWhiteSpace(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
