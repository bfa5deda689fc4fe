/*
 * Edits one commission reconciliation. It loads the contract choices, then shows either an
 * existing reconciliation by query id or a server-built preview for a chosen contract. It lists
 * the item rows with live totals, checks and saves drafts, completes the reconciliation after the
 * user confirms, and makes or uploads the final documents once it is completed. ApplyDetail is the
 * one place where server data is pushed into the labels and the item list, and ResetForNew clears
 * them. The _applying and _loadingPreview flags keep the picker's change handler from reacting
 * while code sets the selection itself. Each loaded item is subscribed for total updates and
 * unsubscribed before the list is cleared.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using BrireLor.Models;
using Microsoft.Maui.Controls.Shapes;
using BrireLor.Services;

namespace BrireLor;

[QueryProperty(nameof(ReconciliationId), "id")]
public partial class CommissionReconciliationPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Bound once as the items source in the constructor, so every reload clears and refills this
    /// same instance instead of replacing it.
    /// </summary>
    private readonly ObservableCollection<CommissionReconciliationItemModel> _items = new();
    private static readonly FilePickerFileType PdfFileTypes;
    /// <summary>
    /// Holds the contracts from the API, plus any entry that ApplyDetail builds for a
    /// reconciliation whose contract is not in that list.
    /// </summary>
    private List<CommissionContractChoiceModel> _contracts = new();
    /// <summary>
    /// The last detail applied, or null until one is loaded; its Version is sent with save and
    /// complete requests.
    /// </summary>
    private CommissionReconciliationDetailModel? _detail;
    /// <summary>
    /// Null means a new, unsaved reconciliation. Otherwise it is the server id, set from the query
    /// or from a save result.
    /// </summary>
    private long? _reconciliationId;
    /// <summary>
    /// Remembers which id was last initialized, so the page reloads only when navigation brings a
    /// different id.
    /// </summary>
    private long? _loadedId;
    private bool _initialized;
    /// <summary>
    /// True while code itself changes the picker or the items, so
    /// ContractPicker_SelectedIndexChanged ignores those changes.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// True during a preview request, so a selection change cannot start a second preview.
    /// </summary>
    private bool _loadingPreview;

    /// <summary>
    /// The "id" query value becomes an id only when it parses to a positive long. For example, "42"
    /// gives 42, while "0", "-5" or "abc" give null, which opens the page as a new reconciliation.
    /// </summary>
    public string ReconciliationId { set => _reconciliationId = long.TryParse(value, out var id) && id > 0 ? id : null; }

    public CommissionReconciliationPage()
    {
        InitializeComponent();
        // The same ObservableCollection stays bound, so later Clear and Add calls update the
        // layout directly.
        BindableLayout.SetItemsSource(ItemsCollection, _items);

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on the first appearance and again only when the query id has changed since the last
        // load, so coming back with the same id keeps unsaved edits. _loadedId is set before the
        // await, so another appearance during loading does not start a second load.
        if (!_initialized || _loadedId != _reconciliationId)
        {
            _initialized = true;
            _loadedId = _reconciliationId;
            await InitializeAsync();
        }
    }

    private async Task InitializeAsync()
    {
        // With no mode nothing is loaded, and the busy state is never turned on.
        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // Contracts load before the detail so that ApplyDetail can match the detail's
            // ContractId against this list.
            _contracts = await _api.GetCommissionContractsAsync(mode);
            ContractPicker.ItemsSource = _contracts;
            if (_reconciliationId is not null)
            {
                var detail = await _api.GetCommissionReconciliationAsync(mode, _reconciliationId.Value);
                // An id that the server does not find shows an alert and navigates back instead of
                // showing an empty form.
                if (detail is null)
                {
                    await DisplayAlertAsync("Сверка не найдена", "Запись отсутствует.", "ОК");
                    await Shell.Current.GoToAsync("..");
                    return;
                }
                ApplyDetail(detail);
            }
            else
            {
                ResetForNew();
                // With no contracts the picker is disabled. With exactly one, it is selected under
                // _applying so the handler stays quiet, and the preview is then awaited here
                // directly.
                if (_contracts.Count == 0)
                {
                    ContractPicker.IsEnabled = false;
                    StateLabel.Text = $"В режиме «{mode}» действующие договоры комиссии не найдены.";
                }
                else if (_contracts.Count == 1)
                {
                    _applying = true;
                    ContractPicker.SelectedIndex = 0;
                    _applying = false;
                    await LoadPreviewAsync(_contracts[0]);
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ResetForNew()
    {
        _applying = true;
        try
        {
            // Handlers are removed before Clear, so the dropped items no longer trigger
            // UpdateTotals.
            DetachItems();
            _items.Clear();
            _detail = null;
            // Clearing the id lets the picker handler load previews again.
            _reconciliationId = null;
            ContractPicker.SelectedIndex = -1;
            ContractPicker.IsEnabled = true;
            ContractHintLabel.Text = string.Empty;
            PageTitleLabel.Text = "Новая сверка";
            StateLabel.Text = "Выберите договор комиссии";
            StatusBadge.IsVisible = false;
            PeriodGrid.IsVisible = false;
            SummaryCard.IsVisible = false;
            EmptyItemsCard.IsVisible = false;
            FooterPanel.IsVisible = false;
            DocumentsCard.IsVisible = false;
        }
        finally
        {
            _applying = false;
        }
    }

    private void ApplyDetail(CommissionReconciliationDetailModel detail)
    {
        _applying = true;
        try
        {
            _detail = detail;
            // A preview comes back with Id 0, which keeps any existing id. A saved detail has a
            // positive Id that replaces it.
            _reconciliationId = detail.Id > 0 ? detail.Id : _reconciliationId;
            PageTitleLabel.Text = detail.Id > 0 ? detail.Number : "Новая сверка";
            StateLabel.Text = detail.CanEdit
                ? "Укажите фактический остаток и при необходимости скорректируйте цены."
                : "Сверка завершена. Итоговые документы готовы к формированию.";
            StatusBadge.IsVisible = detail.Id > 0;
            StatusLabel.Text = detail.StatusDisplay;
            StatusBadge.BackgroundColor = detail.StatusBackground;

            var contract = _contracts.FirstOrDefault(x => x.ContractId == detail.ContractId);
            // When the detail's contract is missing from the active list, a matching entry is
            // built from the detail so the picker can still show it. ItemsSource is set to null
            // and back because a List does not report the Add to the picker.
            if (contract is null && detail.ContractId > 0)
            {
                contract = new CommissionContractChoiceModel
                {
                    ContractId = detail.ContractId,
                    WarehouseId = detail.WarehouseId,
                    CounterpartyName = detail.CounterpartyName,
                    ContractNumber = detail.ContractNumber,
                    WarehouseName = detail.WarehouseName,
                    SuggestedPeriodFrom = detail.PeriodFrom,
                    SuggestedPeriodTo = detail.PeriodTo
                };
                _contracts.Add(contract);
                ContractPicker.ItemsSource = null;
                ContractPicker.ItemsSource = _contracts;
            }
            ContractPicker.SelectedItem = contract;
            // The contract can be changed only on an unsaved, editable preview. Saved or read-only
            // reconciliations lock it.
            ContractPicker.IsEnabled = detail.Id == 0 && detail.CanEdit;
            ContractHintLabel.Text = contract?.SecondaryDisplay ?? detail.WarehouseName;

            PeriodGrid.IsVisible = true;
            PeriodLabel.Text = detail.PeriodDisplay;
            ReconciliationDateLabel.Text = detail.ReconciliationDate.ToString("dd.MM.yyyy");
            PaymentDueLabel.Text = detail.PaymentDueDisplay;

            DetachItems();
            _items.Clear();
            foreach (var item in detail.Items)
            {
                // Each item takes the page-level edit flag and recalculates its amounts before it
                // is subscribed and shown.
                item.CanEdit = detail.CanEdit;
                item.Recalculate();
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }
            SummaryCard.IsVisible = true;
            EmptyItemsCard.IsVisible = _items.Count == 0;
            FooterPanel.IsVisible = true;
            AcceptBookButton.IsVisible = detail.CanEdit;
            SaveButton.IsVisible = detail.CanEdit;
            CompleteButton.IsVisible = detail.CanEdit;
            // Only the status "completed" shows the document controls. Download buttons also need
            // the signed file to exist.
            var completed = detail.Status == "completed";
            DocumentsCard.IsVisible = completed;
            UploadSignedReportButton.IsVisible = completed;
            UploadSignedStockActButton.IsVisible = completed;
            DownloadSignedReportButton.IsVisible = completed && detail.HasSignedReport;
            DownloadSignedStockActButton.IsVisible = completed && detail.HasSignedStockAct;
            UpdateTotals();
        }
        finally
        {
            _applying = false;
        }
    }

    private async void ContractPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Selection changes are ignored while code applies data, while a preview is loading, or
        // once a reconciliation id exists, because the picker only chooses a contract for a new
        // one.
        if (_applying || _loadingPreview || _reconciliationId is not null)
        {
            return;
        }
        if (ContractPicker.SelectedItem is not CommissionContractChoiceModel contract)
        {
            return;
        }
        ContractHintLabel.Text = contract.SecondaryDisplay;
        await LoadPreviewAsync(contract);
    }

    private async Task LoadPreviewAsync(CommissionContractChoiceModel contract)
    {
        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }
        _loadingPreview = true;
        SetBusy(true);
        try
        {
            var detail = await _api.PreviewCommissionReconciliationAsync(new CommissionReconciliationPreviewRequestModel
            {
                Mode = mode,
                ContractId = contract.ContractId
            });
            // The preview keeps _reconciliationId null, so saving it later creates a new record.
            ApplyDetail(detail);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось открыть сверку", ex.Message, "ОК");
            // After a failed preview the form returns to the empty new state, including clearing
            // the picker selection.
            ResetForNew();
        }
        finally
        {
            SetBusy(false);
            _loadingPreview = false;
        }
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        await AnimateAsync(SaveButton);
        await SaveDraftAsync(true);
    }

    /// <summary>
    /// Returns true only when the server save succeeds. Checks run in order: a contract is chosen,
    /// no actual quantity is above book, then prices are valid. Each failure shows an alert and
    /// returns false.
    /// </summary>
    private async Task<bool> SaveDraftAsync(bool showMessage)
    {
        if (_detail is null || ContractPicker.SelectedItem is not CommissionContractChoiceModel contract)
        {
            await DisplayAlertAsync("Выберите договор", "Сначала выберите договор комиссии.", "ОК");
            return false;
        }
        var invalid = _items.FirstOrDefault(x => x.ActualIsTooHigh);
        if (invalid is not null)
        {
            await DisplayAlertAsync("Проверьте остаток", $"Фактический остаток товара «{invalid.ProductName}» больше учётного.", "ОК");
            return false;
        }
        // Prices are checked only for items with sold quantity above zero. The actual price must
        // be a whole number: 150.00 passes, but 150.50 fails because Truncate gives 150.
        var wrongPrice = _items.FirstOrDefault(x => x.SoldQuantity > 0 && (x.ActualUnitPrice <= 0 || x.PrincipalUnitPrice <= 0 || x.ActualUnitPrice != decimal.Truncate(x.ActualUnitPrice)));
        if (wrongPrice is not null)
        {
            await DisplayAlertAsync("Проверьте цены", $"Для товара «{wrongPrice.ProductName}» укажите положительные цены. Фактическая цена должна быть в целых рублях.", "ОК");
            return false;
        }
        var mode = CurrentMode();
        if (mode is null)
        {
            return false;
        }
        SetBusy(true);
        try
        {
            var result = await _api.SaveCommissionReconciliationAsync(new SaveCommissionReconciliationRequestModel
            {
                Mode = mode,
                Id = _reconciliationId,
                Version = _detail.Version > 0 ? _detail.Version : null,
                ContractId = contract.ContractId,
                UserName = Preferences.Get("UserName", string.Empty),
                Items = _items.Select(x => new SaveCommissionReconciliationItemModel
                {
                    ProductId = x.ProductId,
                    ActualQuantity = x.ActualQuantity,
                    PrincipalUnitPrice = x.PrincipalUnitPrice,
                    ActualUnitPrice = x.ActualUnitPrice
                }).ToList()
            });
            // A null result id keeps the current one. _loadedId is synced so OnAppearing does not
            // reload the record just saved.
            _reconciliationId = result.Id ?? _reconciliationId;
            _loadedId = _reconciliationId;
            if (_reconciliationId is not null)
            {
                // Fetching again brings in values the server recalculated and the new Version,
                // which a later complete request needs.
                var detail = await _api.GetCommissionReconciliationAsync(mode, _reconciliationId.Value);
                if (detail is not null)
                {
                    ApplyDetail(detail);
                }
            }
            if (showMessage)
            {
                await DisplayAlertAsync("Сохранено", result.Message, "ОК");
            }
            return true;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось сохранить", ex.Message, "ОК");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void CompleteButton_Clicked(object? sender, EventArgs e)
    {
        await AnimateAsync(CompleteButton);
        // Completion needs every actual quantity to be filled, which is checked before any save
        // happens.
        var missing = _items.FirstOrDefault(x => x.ActualQuantity is null);
        if (missing is not null)
        {
            await DisplayAlertAsync("Не заполнен фактический остаток", $"Укажите количество для товара «{missing.ProductName}».", "ОК");
            return;
        }

        // A silent draft save runs first, so completion works on the values on screen and the
        // fresh Version; any save failure stops here.
        if (!await SaveDraftAsync(false) || _reconciliationId is null || _detail is null)
        {
            return;
        }

        // The confirmation totals come from the items that the save refreshed.
        var confirmed = await DisplayAlertAsync(
            "Завершить сверку",
            $"Будет создана продажа на {_items.Sum(x => x.RetailAmount):N2} ₽, остаток склада станет равен фактическому, а во взаиморасчёты добавится задолженность {_items.Sum(x => x.PrincipalAmount):N2} ₽. Продолжить?",
            "Завершить",
            "Отмена");
        if (!confirmed)
        {
            return;
        }

        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }
        SetBusy(true);
        try
        {
            var result = await _api.CompleteCommissionReconciliationAsync(new CompleteCommissionReconciliationRequestModel
            {
                Mode = mode,
                Id = _reconciliationId.Value,
                Version = _detail.Version,
                UserName = Preferences.Get("UserName", string.Empty)
            });
            await DisplayAlertAsync("Сверка завершена", result.Message, "ОК");
            // Fetching again after completion brings in the completed status, which hides the edit
            // buttons and shows the document controls.
            var refreshed = await _api.GetCommissionReconciliationAsync(mode, _reconciliationId.Value);
            if (refreshed is not null)
            {
                ApplyDetail(refreshed);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось завершить", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void AcceptBookButton_Clicked(object? sender, EventArgs e)
    {
        await AnimateAsync(AcceptBookButton);
        // Copies the book quantity into the actual quantity for every item. Nothing is saved until
        // the user saves or completes.
        foreach (var item in _items)
        {
            item.ActualQuantity = item.BookQuantity;
        }
        StateLabel.Text = "Учётные остатки перенесены в фактические. Проверьте значения.";
    }

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three money amounts affect the totals; other property changes are ignored.
        if (e.PropertyName is nameof(CommissionReconciliationItemModel.RetailAmount)
            or nameof(CommissionReconciliationItemModel.PrincipalAmount)
            or nameof(CommissionReconciliationItemModel.CommissionAmount))
        {
            UpdateTotals();
        }
    }

    /// <summary>
    /// Sums are recalculated over all items and formatted with two decimals and group separators;
    /// with no items each total shows 0.00.
    /// </summary>
    private void UpdateTotals()
    {
        RetailTotalLabel.Text = $"{_items.Sum(x => x.RetailAmount):N2} ₽";
        PrincipalTotalLabel.Text = $"{_items.Sum(x => x.PrincipalAmount):N2} ₽";
        CommissionTotalLabel.Text = $"{_items.Sum(x => x.CommissionAmount):N2} ₽";
    }

    private void DetachItems()
    {
        foreach (var item in _items)
        {
            item.PropertyChanged -= Item_PropertyChanged;
        }
    }

    private async void GenerateReportButton_Clicked(object? sender, EventArgs e)
    {
        // The type strings "report" and "stock-act" are passed to the API to pick which document
        // it generates.
        await GenerateDocumentAsync(sender as VisualElement, "report", "Отчёт комиссионера");
    }

    private async void GenerateStockActButton_Clicked(object? sender, EventArgs e)
    {
        await GenerateDocumentAsync(sender as VisualElement, "stock-act", "Акт сверки остатков");
    }

    private async Task GenerateDocumentAsync(VisualElement? button, string type, string title)
    {
        // Documents exist only for a saved reconciliation whose last applied status is
        // "completed".
        if (_reconciliationId is null || _detail?.Status != "completed")
        {
            await DisplayAlertAsync("Сверка не завершена", "Итоговые документы формируются только после завершения сверки.", "ОК");
            return;
        }
        if (button is not null)
        {
            await AnimateAsync(button);
        }
        var mode = CurrentMode();
        if (mode is null)
        {
            return;
        }
        SetBusy(true);
        try
        {
            // The generated file goes straight to saving and opening; any failure shows a single
            // alert and ends the busy state.
            var file = await _api.GenerateCommissionReconciliationDocumentAsync(mode, _reconciliationId.Value, type);
            await SaveAndOpenPdfAsync(file, title);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка документа", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void UploadSignedReportButton_Clicked(object? sender, EventArgs e)
    {
        // The last argument tells whether a signed report already exists; a null _detail counts as
        // false because of the == true comparison.
        await UploadSignedAsync(sender as VisualElement, "report", "отчёт комиссионера", _detail?.HasSignedReport == true);
    }

    private async void UploadSignedStockActButton_Clicked(object? sender, EventArgs e)
    {
        await UploadSignedAsync(sender as VisualElement, "stock-act", "акт сверки остатков", _detail?.HasSignedStockAct == true);
    }
}
