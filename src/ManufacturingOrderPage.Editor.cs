/*
 * Loads the manufacturing order editor and fills its controls. The OrderId and B2BDraftParameter
 * setters only store ids, and OnAppearing calls LoadAsync when nothing has loaded yet or when the
 * requested id differs from the loaded one. LoadAsync fetches the order together with its lookup
 * lists for the user's mode, adds empty lines to a new order, and sets the pickers and dates while
 * _updatingDependentFields is raised. It then rebinds the page to the order.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class ManufacturingOrderPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly Dictionary<Grid, bool> _adaptiveLayoutStates = new();
    private ManufacturingOrderModel _order = new();
    private int _activeSection;
    /// <summary>Null until the first size event, so the first layout is always arranged.</summary>
    private bool? _compactLayout;
    private bool _loaded;
    /// <summary>
    /// Raised only while LoadAsync fills the pickers and dates, and lowered in its finally block.
    /// </summary>
    private bool _updatingDependentFields;
    private bool _busy;
    private string _orderId = string.Empty;
    private long? _requestedOrderId;
    private long? _loadedOrderId;
    private long? _b2bDraftId;

    /// <summary>
    /// These lists are replaced as a whole on each load and are not changed in place.
    /// </summary>
    public List<ManufacturingProductModel> Products { get; private set; } = [];
    public List<ManufacturingCategoryModel> Categories { get; private set; } = [];
    public List<ManufacturingMaterialLookupModel> InventoryMaterials { get; private set; } = [];

    /// <summary>
    /// Only stores the requested id; the page loads it when it appears, so the setter and an
    /// explicit LoadAsync never load the same order twice.
    /// </summary>
    public string OrderId
    {
        get => _orderId;
        set
        {
            _orderId = value ?? string.Empty;
            // Only positive ids are kept; "0" or text leaves null, which loads a new order.
            _requestedOrderId = long.TryParse(value, out var id) && id > 0 ? id : null;
        }
    }

    /// <summary>The B2B draft this new order is created from; it is linked after the first successful save.</summary>
    public string B2BDraftParameter
    {
        get => _b2bDraftId?.ToString() ?? string.Empty;
        // The getter gives an empty string when no draft is set.
        set => _b2bDraftId = long.TryParse(value, out var id) && id > 0 ? id : null;
    }

    public ManufacturingOrderPage()
    {
        InitializeComponent();
        DeliveryTypePicker.ItemsSource = DeliveryTypes;
        PaymentTypePicker.ItemsSource = PaymentTypes;
        RefreshUiState();

        // The navigation bar is shown on Android and hidden on Windows; other platforms keep their
        // default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // With order 5 loaded and 5 requested nothing reloads, while a request for 7 reloads; a
        // loaded new order and no request are both null, so it is not fetched again.
        if (_loaded && _loadedOrderId == _requestedOrderId) return;
        await LoadAsync(_requestedOrderId ?? 0);
    }

    /// <summary>Id 0 asks the server for a new order with its defaults.</summary>
    private async Task LoadAsync(long id)
    {
        // A second call made while one is running returns at once.
        if (_busy) return;
        var mode = Preferences.Get("UserMode", string.Empty);
        // With no mode stored, nothing is requested and the page keeps its current order.
        if (string.IsNullOrWhiteSpace(mode))
        {
            await DisplayAlertAsync("Ошибка", "Не выбран режим работы приложения.", "ОК");
            return;
        }

        SetBusy(true);
        try
        {
            var editor = await _api.GetManufacturingEditorAsync(mode, id);
            _order = editor.Order;
            Products = editor.Products;
            Categories = editor.Categories;
            InventoryMaterials = editor.Materials;
            // Only a new order with no lines gets one blank product line and one blank material
            // line, so the editor always has a row to fill.
            if (_order.Id <= 0 && _order.Items.Count == 0) _order.Items.Add(NewProductLine());
            if (_order.Id <= 0 && _order.Materials.Count == 0) _order.Materials.Add(NewMaterialLine());
            InitializeLineLookups();

            _updatingDependentFields = true;
            try
            {
                CounterpartyPicker.ItemsSource = editor.Counterparties;
                // A counterparty that is not in the list leaves the picker with no selection.
                CounterpartyPicker.SelectedItem = editor.Counterparties.FirstOrDefault(item => item.Id == _order.CounterpartyId);
                // A value that is not one of the choices falls back to the first entry, in the
                // same way for payment.
                DeliveryTypePicker.SelectedItem = DeliveryTypes.Contains(_order.DeliveryType) ? _order.DeliveryType : DeliveryTypes[0];
                PaymentTypePicker.SelectedItem = PaymentTypes.Contains(_order.PaymentType) ? _order.PaymentType : PaymentTypes[0];
                SpecificationDatePicker.Date = _order.SpecificationDate.ToDateTime(TimeOnly.MinValue);
                TechnicalDatePicker.Date = _order.TechnicalAssignmentDate.ToDateTime(TimeOnly.MinValue);
                StartDatePicker.Date = _order.PlannedStartDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;
                // Dates the order does not have default to today for the start, 14 days ahead for
                // completion and 15 days ahead for transfer.
                CompletionDatePicker.Date = _order.PlannedCompletionDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today.AddDays(14);
                TransferDatePicker.Date = _order.PlannedTransferDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today.AddDays(15);
                // Setting null first makes the bindings read the order again, even when the same
                // instance is assigned.
                BindingContext = null;
                BindingContext = _order;
            }
            finally { _updatingDependentFields = false; }

            // A new order leaves this null, and that null is what OnAppearing compares with a null
            // request.
            _loadedOrderId = _order.Id > 0 ? _order.Id : null;
            RefreshLineCounters();
            RefreshUiState();
            // Set only after a successful load; a failed load leaves it false, so the next
            // appearance tries again.
            _loaded = true;
        }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК"); }
        finally { SetBusy(false); }
    }
}
