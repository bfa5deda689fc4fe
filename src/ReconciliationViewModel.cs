/*
 * Holds the bindable state of the reconciliation screen and reloads commission data when a filter
 * changes. Setters go through SetProperty, which skips unchanged values and raises
 * PropertyChanged. The filter and search setters then call ApplyFilter, which runs LoadDataAsync
 * on a background task. LoadDataAsync folds the three flags into one CurrAdjFilter and publishes
 * the orders and ReconciliationStats returned for the DateFrom–DateTo range. Date and flag changes
 * are also written to central cloud text files, and the three flags share a single file.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrireLor;

/// <summary>
/// Statistiche riassuntive per la riconciliazione
/// </summary>
public class ReconciliationStats
{
    public int TotalOrders { get; set; }
    public int OrdersWithCommission { get; set; }
    public int OrdersWithPayment { get; set; }
    /// <summary>
    /// MatchRate divides MatchedOrders by OrdersWithCommission and truncates: 7 matched of 9 gives
    /// 77.7, reported as 77. With no commissioned orders MatchRate is 0 and IsFullyMatched is
    /// false.
    /// </summary>
    public int MatchedOrders { get; set; }
    public decimal TotalCommissionGross { get; set; }
    public decimal TotalCommissionNet { get; set; }
    public decimal VatAmount { get; set; }

    /// <summary>
    /// Percentuale di corrispondenza (0-100)
    /// </summary>
    public int MatchRate => OrdersWithCommission > 0
        ? (int)((double)MatchedOrders / OrdersWithCommission * 100)
        : 0;

    /// <summary>
    /// Verifica se tutti gli ordini hanno il pagamento
    /// </summary>
    public bool IsFullyMatched => OrdersWithCommission > 0 && MatchedOrders == OrdersWithCommission;
}

/// <summary>
/// ViewModel per la riconciliazione commissioni ML con pagamenti effettivi.
/// Gestisce tutte le proprietà bindabili, i comandi di esportazione/filtro
/// e lo stato asincrono di caricamento ordini e commissioni.
/// </summary>
public class ReconciliationViewModel : INotifyPropertyChanged
{
    #region Private Fields

    private readonly IMLCommissionService _commissionService;
    private readonly IMercadoLibreService _mlService;
    private readonly ICloudSyncService _cs;
    private readonly IDatabaseService _db;

    /// <summary>
    /// The range defaults to the month before now; both ends are fixed when the view model is
    /// created, not when data is first loaded.
    /// </summary>
    private DateTime _dateFrom = DateTime.Now.AddMonths(-1); // Default: ultimo mese
    private DateTime _dateTo = DateTime.Now;
    /// <summary>
    /// _orders stays null until the first LoadDataAsync; after a failed load it becomes an empty
    /// collection.
    /// </summary>
    private IEnumerable<MLOrderCommission>? _orders;
    private ReconciliationStats _stats = new();
    private string? _errorMessage;
    private bool _isLoading;

    // Stati filtro
    private bool _showOnlyMatched = false;

    /// <summary>
    /// The three flags are persisted together in the cloud file named by
    /// RECONCILIATION_SHOW_DELETED, as
    /// ShowDeleted=..|ShowOnlyMatched=..|ShowOnlyWithDiscrepancies=..
    /// </summary>
    private bool _showOnlyWithDiscrepancies = false;
    private bool _showDeleted = false;

    // Testo di ricerca
    private string _searchText = string.Empty;

    // Opzioni vendita (bindate ai Picker nella UI)
    private SaleSource _source = SaleSource.MercadoLibre;

    /// <summary>
    /// Source, PaidStatus and InvoiceMode only notify the UI; unlike the filters they start no
    /// reload and no cloud write.
    /// </summary>
    private SalePaidStatus _paidStatus = SalePaidStatus.NO;
    private SaleInvoiceMode _invoiceMode = SaleInvoiceMode.NO;

    #endregion Private Fields

    #region Public Constructors

    public ReconciliationViewModel(
        IMLCommissionService commissionService,
        IMercadoLibreService mlService,
        ICloudSyncService cs,
        IDatabaseService db)
    {
        _commissionService = commissionService;
        _mlService = mlService;
        _cs = cs;
        _db = db;
    }

    #endregion Public Constructors

    #region Public Events

    /// <summary>
    /// Evento per notificare cambiamenti delle proprietà al binding
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    #endregion Public Events

    #region Public Properties

    /// <summary>
    /// Data di inizio del filtro
    /// </summary>
    public DateTime DateFrom
    {
        get => _dateFrom;
        set
        {
            // The date is saved only when it really changes, in ISO 8601 round-trip format, and
            // the write is not awaited, so the setter returns at once.
            if (SetProperty(ref _dateFrom, value))
            {
                _ = _cs.WriteCentralFileTxtAsync(
                    CloudFiles.RECONCILIATION_DATE_FROM,
                    _dateFrom.ToString("o"));
            }
        }
    }

    /// <summary>
    /// Data di fine del filtro
    /// </summary>
    public DateTime DateTo
    {
        get => _dateTo;
        set
        {
            if (SetProperty(ref _dateTo, value))
            {
                // The stored end is moved to the last tick of the chosen day, so any time on a day
                // is saved as 23:59:59.9999999 of that day and a reader covers the whole day; the
                // in-memory DateTo keeps the picked value.
                _ = _cs.WriteCentralFileTxtAsync(
                   CloudFiles.RECONCILIATION_DATE_TO,
                   _dateTo.Date.AddTicks(TimeSpan.TicksPerDay - 1).ToString("o"));
            }
        }
    }

    /// <summary>
    /// Raccolta degli ordini ML con commissioni
    /// </summary>
    public IEnumerable<MLOrderCommission>? Orders
    {
        get => _orders;
        set => SetProperty(ref _orders, value);
    }

    /// <summary>
    /// Statistiche della riconciliazione
    /// </summary>
    public ReconciliationStats? Stats
    {
        get => _stats;
        set => SetProperty(ref _stats, value);
    }

    /// <summary>
    /// Messaggio di errore se la caricamento fallisce
    /// </summary>
    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Indica se il caricamento è in corso
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool ShowOnlyWithDiscrepancies
    {
        get => _showOnlyWithDiscrepancies;
        set
        {
            if (!SetProperty(ref _showOnlyWithDiscrepancies, value)) return;

            ApplyFilter();

            // Read-modify-write per non cancellare gli altri flag
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // The save is posted to the main thread. Only ShowDeleted is read back from the
                // cloud, ShowOnlyMatched comes from memory, and the new value is written as given.
                var settings = await _cs.ReadCentralFileTxtAsync(CloudFiles.RECONCILIATION_SHOW_DELETED);

                // Si rilegge lo stato attuale di tutti i flag sul cloud
                var d = settings?.Contains("ShowDeleted=True", StringComparison.OrdinalIgnoreCase) ?? false;

                // Si applicano le 3 caselle alla lettura + la modifica fresca
                await _cs.WriteCentralFileTxtAsync(
                    CloudFiles.RECONCILIATION_SHOW_DELETED,
                    $"ShowDeleted={d}|ShowOnlyMatched={_showOnlyMatched}|ShowOnlyWithDiscrepancies={value}"
                );
            });
        }
    }

    public bool ShowOnlyMatched
    {
        get => _showOnlyMatched;
        set
        {
            if (!SetProperty(ref _showOnlyMatched, value)) return;
            // Turning this on clears ShowOnlyWithDiscrepancies first, and that setter runs its own
            // reload and save before this one's.
            if (value) ShowOnlyWithDiscrepancies = false;
            ApplyFilter();

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                var settings = await _cs.ReadCentralFileTxtAsync(CloudFiles.RECONCILIATION_SHOW_DELETED);

                // Here ShowDeleted comes from the cloud and ShowOnlyWithDiscrepancies from memory,
                // already cleared when value is true.
                var d = settings?.Contains("ShowDeleted=True", StringComparison.OrdinalIgnoreCase) ?? false;

                await _cs.WriteCentralFileTxtAsync(
                    CloudFiles.RECONCILIATION_SHOW_DELETED,
                    $"ShowDeleted={d}|ShowOnlyMatched={value}|ShowOnlyWithDiscrepancies={ShowOnlyWithDiscrepancies}"
                );
            });
        }
    }
    public bool ShowDeleted
    {
        get => _showDeleted;
        set
        {
            if (!SetProperty(ref _showDeleted, value)) return;

            ApplyFilter();

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // This setter keeps both other flags as last saved in the cloud, not as held in
                // memory; a null read counts as false for both.
                var settings = await _cs.ReadCentralFileTxtAsync(CloudFiles.RECONCILIATION_SHOW_DELETED);

                // Si mantengono gli altri flag già salvati
                var o = settings?.Contains("ShowOnlyMatched=True", StringComparison.OrdinalIgnoreCase) ?? false;
                var w = settings?.Contains("ShowOnlyWithDiscrepancies=True", StringComparison.OrdinalIgnoreCase) ?? false;

                // Scrive il testo unico componendo SEMPRE tutti e 3 gli stati
                await _cs.WriteCentralFileTxtAsync(
                    CloudFiles.RECONCILIATION_SHOW_DELETED,
                    $"ShowDeleted={value}|ShowOnlyMatched={o}|ShowOnlyWithDiscrepancies={w}"
                );
            });
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value)) return;
            // Every change of text, even one character, starts a full reload; LoadDataAsync does
            // not receive the text itself.
            ApplyFilter();
        }
    }

    public SaleSource Source
    {
        get => _source;
        set
        {
            SetProperty(ref _source, value);
        }
    }

    public SalePaidStatus PaidStatus
    {
        get => _paidStatus;
        set
        {
            SetProperty(ref _paidStatus, value);
        }
    }

    public SaleInvoiceMode InvoiceMode
    {
        get => _invoiceMode;
        set
        {
            SetProperty(ref _invoiceMode, value);
        }
    }

    /// <summary>
    /// InvoiceDate is a plain auto-property and raises no change notification.
    /// </summary>
    public DateTime? InvoiceDate { get; set; }

    #endregion Public Properties

    #region Public Methods

    public async Task ExportToCsvAsync(string fileName)
    {
        // Exports whatever Orders holds at the time, which is null before the first load.
        await Export.ExportReconciliationToCsvAsync(Orders, fileName);
    }

    public async Task ExportToExcelAsync(string fileName)
    {
        await Export.ExportReconciliationToExcelAsync(Orders, fileName);
    }

    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;

            // The flags are resolved by priority: ShowDeleted wins over ShowOnlyMatched, which
            // wins over ShowOnlyWithDiscrepancies, and All is used when none is set. For example,
            // Deleted and Matched both true request Deleted.
            var filterMode = ShowDeleted
                ? CurrAdjFilter.Deleted
                : ShowOnlyMatched
                    ? CurrAdjFilter.Matched
                    : ShowOnlyWithDiscrepancies
                        ? CurrAdjFilter.WithDiscrepancies
                        : CurrAdjFilter.All;

            var result = await _commissionService.GetOrderCommissionsWithPaymentsAsync(
                DateFrom,
                DateTo,
                filterMode);

            Stats = result.Stats;
            Orders = result.Orders;
        }
        catch (Exception ex)
        {
            // Any exception is shown as text and both Stats and Orders are reset, so the screen
            // does not keep data from an earlier range.
            ErrorMessage = $"Errore: {ex.Message}";
            Stats = new ReconciliationStats();
            Orders = [];
        }
        finally
        {
            IsLoading = false;
        }
    }

    #endregion Public Methods

    #region Private Methods

    private void ApplyFilter()
    {
        // LoadDataAsync runs on a thread-pool task that is not awaited, so the setter returns at
        // once; quick successive changes can start overlapping loads, and the load that finishes
        // last sets the data.
        Task.Run(async () =>
        {
            await LoadDataAsync();
        });
    }

    #endregion Private Methods

    #region Protected Methods

    /// <summary>
    /// Metodo helper per notificare il cambio di proprietà
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Metodo helper per impostare e notificare una proprietà cambiata
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = null)
    {
        // Uses the default equality for T, so an equal value raises no event and returns false,
        // which the filter setters use to skip the reload and the save.
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
            return false;

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #endregion Protected Methods
}
