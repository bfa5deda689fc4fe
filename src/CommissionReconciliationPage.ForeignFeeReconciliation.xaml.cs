/*
 * Shows the reconciliation of ML commissions against actual payments; navigation passes the query
 * parameter id into ReconciliationId, and the page gets its services and view model from the
 * constructor.
 */
namespace BrireLor;

/// <summary>
/// Schermata per la riconciliazione delle provvigioni ML con i pagamenti effettivi.
/// </summary>
[QueryProperty("ReconciliationId", "id")]
public partial class CommissionReconciliationPage : ContentPage
{
    #region Private Fields

    private readonly IMLCommissionService _commissionService;
    private readonly IMercadoLibreService _mlService;
    private readonly ICloudSyncService _cs;
    private readonly IDatabaseService _db;
    private readonly ReconciliationViewModel _viewModel;

    #endregion Private Fields

    #region Public Constructors

    public CommissionReconciliationPage(
        IMLCommissionService commissionService,
        IMercadoLibreService mlService,
        ICloudSyncService cs,
        IDatabaseService db,
        ReconciliationViewModel viewModel)
    {
        // InitializeComponent runs first so the XAML elements exist before the view model becomes
        // the BindingContext that every page binding resolves against.
        InitializeComponent();

        _commissionService = commissionService;
        _mlService = mlService;
        _cs = cs;
        _db = db;
        _viewModel = viewModel;

        BindingContext = _viewModel;
    }

    #endregion Public Constructors
}
