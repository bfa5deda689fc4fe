/*
 * Runs a page for entering a new accounting operation or viewing a saved one. Setting the route id
 * starts LoadAsync, which fetches entry types and reference catalogs, derives display names,
 * filters them by the operation's account type, and fills the form through ApplyFormState. The
 * mutable operation field is the state the handlers share: pickers and switches copy their choices
 * into it, and ApplyFormState writes resolved values back. SaveAsync validates by operation kind,
 * refreshes contract state, saves, attaches any document picked before saving, and then resets the
 * form for the next entry. Helpers shared by all flows manage the busy state, the message label
 * and the wide or compact grid layout.
 */
using System.Globalization;
using BrireLor.Models;
using BrireLor.Resources.Strings;
using BrireLor.Services;

namespace BrireLor;

[QueryProperty(nameof(OperationId), "id")]
public partial class AccountingOperationPage : ContentPage
{
    /// <summary>
    /// Working copy of the operation that the form edits. It is replaced when the route id is set,
    /// after a save and on clear, so code must not keep references to an older instance.
    /// </summary>
    private Operation operation = new();
    /// <summary>
    /// Document picked for an operation that is not saved yet: the file URI, or the file body when
    /// there is no URI. SaveAsync uploads it once the server returns an id, then empties it.
    /// </summary>
    private string? createdDocumentFileUri;
    /// <summary>
    /// Catalogs filled by LoadAsync. ApplyFormState binds them to the pickers and resolves the
    /// operation's ids against them.
    /// </summary>
    private IReadOnlyList<EntryTypeItem> entryTypes = [];
    private IReadOnlyList<AccountItem> accounts = [];
    private IReadOnlyList<ReferenceItem> categories = [];
    private IReadOnlyList<ReferenceItem> counterparties = [];

    /// <summary>
    /// Bound to the "id" query parameter, so navigation sets it before the page loads its data.
    /// </summary>
    public string? OperationId
    {
        get => operation.Id;
        set
        {
            // A blank id gives a fresh operation. Otherwise the URL-escaped id is unescaped before
            // Operation.Create.
            operation = string.IsNullOrWhiteSpace(value) ? new Operation() : Operation.Create(Uri.UnescapeDataString(value));
            // The load is not awaited because property setters cannot await. LoadAsync catches its
            // own errors and shows them on the page.
            _ = LoadAsync();
        }
    }

    public AccountingOperationPage()
    {
        InitializeComponent();
        // Before layout runs, Width is not positive, so ApplyCompactLayout treats the page as
        // wide. SizeChanged applies the real width later.
        ApplyCompactLayout(Width);
    }

    private async Task LoadAsync()
    {
        try
        {
            // The busy text says "loading" for a saved operation and "downloading directories" for
            // a new one.
            SetBusy(true, operation.IsExisting ? AppStrings.Actions.Loading : AppStrings.Accounting.DownloadingDirectories);
            HideMessage();

            // Entry types load first because the name mapping, the type filtering and the currency
            // defaults below all build on them.
            EntryType[] loadedEntryTypes = ParseEntryTypesResponse(await GetOperationTypeAsync(operation.Id));

            entryTypes = loadedEntryTypes
                .Select(x => new EntryTypeItem
                {
                    Id = x.Id,
                    Name = x.Name,
                    IsActive = x.Active
                })
                .OrderBy(x => x.Id)
                .ToList();

            // Display names depend on operation.AccountType, so they are computed only after the
            // operation has been created from the route id.
            Dictionary<string, string> entryTypeNames = CreateOperationTypeNameById(loadedEntryTypes);
            IReadOnlyList<CurrencyOption> currencies = await CatalogService.LoadCurrencyOptionsAsync();
            // If the currency catalog has no euro entry, an option is built from the App default
            // currency constants.
            CurrencyOption eurCurrency = currencies.FirstOrDefault(IsEuroCurrency)
                ?? new CurrencyOption(App.DefaultCurrencyId, App.DefaultCurrencyName, App.DefaultCurrencyShortName, App.DefaultCurrencyCountryCode);

            entryTypes = CreateOperationTypeItems(loadedEntryTypes, entryTypeNames);
            accounts = CreateAccountItems(await CatalogService.LoadAccountEntriesAsync());
            LookupService.FilterAccountsForEntryType(accounts, operation.EntryTypeId);
            categories = CreateReferenceItems(await CatalogService.LoadArticleEntriesAsync());
            counterparties = CreateReferenceItems(await CatalogService.LoadPartnerEntriesAsync());
            string selectedCurrencyId = operation.CurrencyId;
            // A blank currency, or the App default currency id, is replaced by the euro option.
            // For example, CurrencyId "" takes the euro option's id, short name, name and country
            // code.
            if (string.IsNullOrWhiteSpace(selectedCurrencyId) || string.Equals(selectedCurrencyId, App.DefaultCurrencyId, StringComparison.OrdinalIgnoreCase))
            {
                selectedCurrencyId = eurCurrency.Id;
                operation.CurrencyId = selectedCurrencyId;
                operation.CurrencyShortName = eurCurrency.ShortName;
                operation.CurrencyName = eurCurrency.Name;
                operation.CurrencyCountryCode = eurCurrency.CountryCode;
            }
            else
            {
                // Any other currency id only has its names refreshed from the catalog. An id
                // missing from the catalog keeps the names already stored on the operation.
                CurrencyOption? selectedCurrency = currencies.FirstOrDefault(currency => string.Equals(currency.Id, selectedCurrencyId, StringComparison.OrdinalIgnoreCase));
                if (selectedCurrency is not null)
                {
                    operation.CurrencyShortName = selectedCurrency.ShortName;
                    operation.CurrencyName = selectedCurrency.Name;
                    operation.CurrencyCountryCode = selectedCurrency.CountryCode;
                }
            }

            // May throw when the account type allows no available entry type. The catch below then
            // shows that message and disables reversal.
            NormalizeOperationTypeForAccountType();
            ApplyFormState();
            // Details, contract state and documents load after the form is filled, one after
            // another. A failure in one stops the later ones.
            await LoadOperationDetailAsync();
            await LoadContractStateAsync();
            await LoadDocumentsAsync();
        }
        catch (Exception exception)
        {
            SetMessage(exception.Message);
            ReverseButton.IsEnabled = false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Copies the operation into the controls and resolves each stored id to a catalog item. Where
    /// no item matches, the id on the operation is written back as empty, so the operation and the
    /// pickers stay consistent.
    /// </summary>
    private void ApplyFormState()
    {
        Title = operation.IsExisting ? AppStrings.Accounting.OperationTitle : AppStrings.Accounting.NewOperationTitle;
        PageTitleLabel.Text = Title;
        PageSubtitleLabel.Text = operation.IsExisting
            ? AppStrings.Accounting.CardSubtitle
            : AppStrings.Accounting.NewSubtitle;

        NewOperationView.IsVisible = !operation.IsExisting;
        ExistingOperationView.IsVisible = operation.IsExisting;

        // Each ItemsSource gets a new list, so the pickers rebind even when the catalog instance
        // has not changed.
        OperationTypePicker.ItemsSource = entryTypes.ToList();
        AccountPicker.ItemsSource = accounts.ToList();
        DestinationAccountPicker.ItemsSource = accounts.ToList();
        CategoryPicker.ItemsSource = categories.ToList();
        CounterpartyPicker.ItemsSource = counterparties.ToList();

        // Uses the stored type only if it is active. Otherwise the first active type is used, or
        // none if no type is active.
        EntryTypeItem? selectedType = entryTypes.FirstOrDefault(x => x.Id == operation.EntryTypeId && x.IsActive)
            ?? entryTypes.FirstOrDefault(x => x.IsActive);
        OperationTypePicker.SelectedItem = selectedType;

        // Account fallback order: the stored account if active, then the App default account if
        // active, then the first active account.
        AccountItem? selectedAccount = accounts.FirstOrDefault(x => x.Id == operation.AccountId && x.IsActive)
            ?? accounts.FirstOrDefault(x => x.Id == App.DefaultAccountId && x.IsActive)
            ?? accounts.FirstOrDefault(x => x.IsActive);
        AccountPicker.SelectedItem = selectedAccount;
        // An operation with no active account ends up with an empty AccountId, which SaveAsync
        // rejects.
        operation.AccountId = selectedAccount?.Id ?? string.Empty;

        // The destination has no fallback. An inactive or unknown destination id is cleared rather
        // than replaced.
        AccountItem? selectedDestinationAccount = accounts.FirstOrDefault(x => string.Equals(x.Id, operation.DestinationAccountId, StringComparison.OrdinalIgnoreCase) && x.IsActive);
        DestinationAccountPicker.SelectedItem = selectedDestinationAccount;
        operation.DestinationAccountId = selectedDestinationAccount?.Id ?? string.Empty;

        // Categories and counterparties match by id alone, with no IsActive check, unlike accounts
        // and types.
        ReferenceItem? selectedCategory = categories.FirstOrDefault(x => string.Equals(x.Id, operation.CategoryId, StringComparison.OrdinalIgnoreCase));
        CategoryPicker.SelectedItem = selectedCategory;
        operation.CategoryId = selectedCategory?.Id ?? string.Empty;

        ReferenceItem? selectedCounterparty = counterparties.FirstOrDefault(x => string.Equals(x.Id, operation.CounterpartyId, StringComparison.OrdinalIgnoreCase));
        CounterpartyPicker.SelectedItem = selectedCounterparty;
        operation.CounterpartyId = selectedCounterparty?.Id ?? string.Empty;

        // A zero amount shows an empty box instead of "0". Otherwise the "0.##" format gives up to
        // two decimals in the current culture, so 1234.5 shows as "1234.5" and 3 as "3".
        AmountEntry.Text = operation.Amount == 0
            ? string.Empty
            : operation.Amount.ToString("0.##", CultureInfo.CurrentCulture);
        OperationDatePicker.Date = operation.Date;
        DescriptionEditor.Text = operation.Description;
        ContractEntry.Text = operation.Contract;
        DueDateSwitch.IsToggled = operation.HasPaymentDate;
        // An unset payment date (MinValue) shows the operation date in the picker instead.
        DueDatePicker.Date = operation.PaymentDate == DateTime.MinValue ? operation.Date : operation.PaymentDate;

        bool isTransfer = IsTransferOperation();
        // Only one of the destination and category fields stays in the grid. Both are removed
        // first so Add never inserts either twice.
        ReferenceFieldsGrid.Children.Remove(DestinationAccountField);
        ReferenceFieldsGrid.Children.Remove(CategoryField);
        ReferenceFieldsGrid.Children.Add(isTransfer ? DestinationAccountField : CategoryField);
        ReferenceFieldsGrid.Children.Remove(isTransfer ? CategoryField : DestinationAccountField);
        // In a transfer, the main account acts as the source, so its label changes.
        AccountLabel.Text = isTransfer ? AppStrings.Accounting.FromAccount : AppStrings.Accounting.Account;
        CounterpartyField.IsVisible = !isTransfer;

        // These refresh the help text, the field layout and the read-only detail panel from the
        // updated operation.
        UpdateTypeHelp();
        UpdateVisibility();
        UpdateExistingOperationView();
    }

    /// <summary>
    /// Changing the type can turn the operation into a different kind, so accounts are filtered
    /// again and the whole form is rebuilt.
    /// </summary>
    private void OperationTypePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (OperationTypePicker.SelectedItem is EntryTypeItem selected)
        {
            operation.EntryTypeId = selected.Id;
            operation.EntryTypeName = selected.Name;
            // An internal transfer to a known project cost center becomes a project move. The page
            // then shows the new-operation view, because the converted operation is edited as a
            // new entry.
            if (ConvertInternalTransferToServiceMove(operation))
            {
                Title = AppStrings.Accounting.NewOperationTitle;
                PageTitleLabel.Text = AppStrings.Accounting.NewOperationTitle;
                PageSubtitleLabel.Text = AppStrings.Accounting.NewSubtitle;
                NewOperationView.IsVisible = true;
                ExistingOperationView.IsVisible = false;
            }

            // The account filter and the type normalization must run before ApplyFormState so that
            // the rebuilt pickers reflect the new type.
            LookupService.FilterAccountsForEntryType(accounts, operation.EntryTypeId);
            NormalizeOperationTypeForAccountType();
            ApplyFormState();
            // Contract state is reloaded only for types that use it.
            if (ShouldLoadContractState(operation.EntryTypeId))
            {
                _ = LoadContractStateAsync();
            }
        }
    }

    /// <summary>
    /// Keeps the counterparty id on the operation in step with the picker and refreshes the
    /// contract state for the new selection.
    /// </summary>
    private void CounterpartyPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Inactive counterparties cannot be chosen. The selection is undone, and the method
        // returns without reloading contract state.
        if (CounterpartyPicker.SelectedItem is ReferenceItem { IsActive: false })
        {
            CounterpartyPicker.SelectedItem = null;
            operation.CounterpartyId = string.Empty;
            return;
        }

        operation.CounterpartyId = (CounterpartyPicker.SelectedItem as ReferenceItem)?.Id ?? string.Empty;
        // With nothing selected, or with a type that has no contract rules, the contract state is
        // reloaded without clearing any contract fields.
        if (CounterpartyPicker.SelectedItem is not ReferenceItem selected || !ShouldLoadContractState(operation.EntryTypeId))
        {
            _ = LoadContractStateAsync();
            return;
        }

        // A new counterparty clears the previous contract and due date on both the operation and
        // the controls, so they cannot carry over to the wrong counterparty.
        operation.CounterpartyId = selected.Id;
        operation.Contract = string.Empty;
        operation.HasPaymentDate = false;
        operation.PaymentDate = DateTime.MinValue;
        ContractEntry.Text = string.Empty;
        DueDateSwitch.IsToggled = false;
        _ = LoadContractStateAsync();
    }

    private void DueDateSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        DueDatePicker.IsEnabled = e.Value;
        DueDateSwitch.IsEnabled = true;
        operation.HasPaymentDate = e.Value;
        // Only the date part of the picker value is stored. Turning the switch off resets the
        // payment date to MinValue, which means "no date".
        operation.PaymentDate = e.Value ? DueDatePicker.Date.Date : DateTime.MinValue;
    }

    private void UpdateVisibility()
    {
        bool isTransfer = IsTransferOperation();
        CounterpartyField.IsVisible = !isTransfer;
        RefreshOperationLayout();
    }

    /// <summary>
    /// Fills the read-only panel shown for saved operations.
    /// </summary>
    private void UpdateExistingOperationView()
    {
        DetailTypeLabel.Text = operation.EntryTypeName;
        DetailAmountLabel.Text = FormatAmount(operation.Amount, operation.CurrencyShortName);
        // The number label always shows the "not assigned" text here.
        DetailNumberLabel.Text = AppStrings.Accounting.NumberNotAssigned;
        DetailDateLabel.Text = operation.Date.ToString("dd.MM.yyyy");
        DetailStatusLabel.Text = operation.IsExisting ? AppStrings.Accounting.Saved : AppStrings.Accounting.New;
        DetailCounterpartyLabel.Text = operation.CounterpartyName;
        // When the account name is blank, the text differs by state: "not specified" for a saved
        // operation and "no account selected" for a new one.
        DetailSourceLabel.Text = string.IsNullOrWhiteSpace(operation.AccountName) ? operation.IsExisting ? AppStrings.Accounting.AccountNotSpecified : AppStrings.Accounting.NoAccountSelected : operation.AccountName;
        DetailCategoryLabel.Text = string.IsNullOrWhiteSpace(operation.CategoryName) ? AppStrings.Accounting.ArticleNotSpecified : operation.CategoryName;
        DetailDescriptionLabel.Text = string.IsNullOrWhiteSpace(operation.Description) ? AppStrings.Accounting.NoComment : operation.Description;
        // Only saved operations can be reversed.
        ReverseButton.IsEnabled = operation.IsExisting;
    }

    private void SaveButton_Clicked(object? sender, EventArgs e)
    {
        _ = SaveAsync();
    }

    /// <summary>
    /// Checks the form by operation kind, saves through the API, then resets the page for the next
    /// entry. Any exception ends the flow and its message is shown as an error.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            SetBusy(true, AppStrings.Actions.Saving);
            HideMessage();

            // The amount is read from the text box at save time. Zero or a negative value stops
            // the save before any other check.
            operation.Amount = ParseAmount(AmountEntry.Text);
            if (operation.Amount <= 0)
            {
                throw new InvalidOperationException(AppStrings.Messages.EnterPositiveAmountForAccounting);
            }

            // Project moves are checked before the transfer branch, so they follow their own
            // rules. Only the source account is required, and the two sides must not be the same
            // project cost center.
            if (IsProjectMoveOperation(operation))
            {
                if (string.IsNullOrWhiteSpace(operation.AccountId))
                {
                    throw new InvalidOperationException(AppStrings.Messages.EnterAccountForSave);
                }

                if (IsSameProjectCostCenter(operation.AccountId, operation.DestinationAccountId))
                {
                    throw new InvalidOperationException(AppStrings.Messages.ChooseDifferentCostCentersForProjectMove);
                }
            }
            else if (IsTransferOperation())
            {
                if (string.IsNullOrWhiteSpace(operation.AccountId))
                {
                    throw new InvalidOperationException(AppStrings.Messages.EnterSourceAccountForTransfer);
                }

                if (string.IsNullOrWhiteSpace(operation.DestinationAccountId))
                {
                    throw new InvalidOperationException(AppStrings.Messages.EnterDestinationAccountForTransfer);
                }

                // Equal source and destination accounts are accepted only when a conversion
                // category can be found. That category is then written onto the operation.
                // Otherwise the save fails.
                if (string.Equals(operation.DestinationAccountId, operation.AccountId, StringComparison.OrdinalIgnoreCase))
                {
                    ReferenceItem? conversionCategory = await ResolveTransferConversionCategoryAsync();
                    if (conversionCategory is not null)
                    {
                        operation.CategoryId = conversionCategory.Id;
                        operation.CategoryName = conversionCategory.Name;
                    }
                    else
                    {
                        throw new InvalidOperationException(AppStrings.Messages.ChooseDifferentAccountsForTransfer);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(operation.AccountId))
            {
                // The wording of the error for a missing account comes from
                // GetEmptyAccountValidationMessage.
                throw new InvalidOperationException(GetEmptyAccountValidationMessage());
            }

            // The due date picker can change after the switch was toggled, so its current value is
            // copied onto the operation here.
            SyncPaymentDateFromControls();

            // Contract state is reloaded just before validation, so the ContractRequired and
            // ContractSelectionRequired checks use current server data.
            if (ShouldLoadContractState(operation.EntryTypeId))
            {
                await LoadContractStateAsync();
                if (operation.ContractRequired)
                {
                    ValidateRequiredContract();
                }

                if (operation.ContractSelectionRequired)
                {
                    ThrowContractSelectionRequired();
                }
            }

            // The document upload needs the server's internal id, so it can only happen after the
            // save returns.
            OperationSaveResult result = await CreateOperationClient().SaveOperationAsync(operation);
            string documentId = await UploadCreatedDocumentAsync(result.InternalId);

            operation.Id = result.Operation.Id;
            operation.CreatedAt = result.Operation.CreatedAt;
            operation.DocumentFileUri = documentId;
            // The pending document is cleared here too, so a later save cannot attach the same
            // file again.
            createdDocumentFileUri = string.Empty;
            // Starts a fresh operation that keeps the selected type, account, currency and user.
            // The success message is shown after the reset.
            PrepareNextOperation();
            SetMessage(result.Message, false);
        }
        catch (Exception exception)
        {
            SetMessage(exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SyncPaymentDateFromControls()
    {
        operation.HasPaymentDate = DueDateSwitch.IsToggled;
        operation.PaymentDate = DueDateSwitch.IsToggled
            ? DueDatePicker.Date.Date
            : DateTime.MinValue;
    }

    /// <summary>
    /// Fetches the operation-detail endpoint, which also returns the entry type catalog. A blank id
    /// requests the catalog without an operation.
    /// </summary>
    private async Task<string> GetOperationTypeAsync(string operationId)
    {
        string uri = "api/accounting/operation-detail";
        if (!string.IsNullOrWhiteSpace(operationId))
        {
            // The id is escaped before it goes into the query string.
            uri = $"{uri}?operation={Uri.EscapeDataString(operationId)}";
        }

        ApiClient api = CreateOperationClient();

        using HttpResponseMessage response = await api.GetAsync(uri);
        string json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // For an error status, a message read from the response body is preferred. Otherwise
            // the formatted message includes the numeric HTTP status code.
            throw new InvalidOperationException(TryReadApiMessage(json) ?? string.Format(AppStrings.Messages.LoadTypes, (int)response.StatusCode));
        }

        return json;
    }

    /// <summary>
    /// Turns the response JSON into entry types. The byte-order mark is stripped and property names
    /// match without regard to case. A null result throws.
    /// </summary>
    private EntryType[] ParseEntryTypesResponse(string json)
    {
        OperationCatalogResponse response = System.Text.Json.JsonSerializer.Deserialize<OperationCatalogResponse>(
                StripUtf8Bom(json),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException(AppStrings.Messages.EmptyTypesCatalogReceived);

        // Result codes 0 and 10 are both treated as success. Any other code throws with the
        // server's message, or with a formatted message that includes the code.
        if (response.ResultCode is not (0 or 10))
        {
            throw new InvalidOperationException(response.ResultMessage ?? string.Format(AppStrings.Messages.TypesServiceError, response.ResultCode));
        }

        // Types whose normalized names match are collapsed to the first one in response order, and
        // the rest are sorted by Id.
        return response.EntryTypes
            .Select(BuildEntryType)
            .DistinctBy(x => NormalizeName(x.Name))
            .OrderBy(x => x.Id)
            .ToArray();
    }

    private EntryType BuildEntryType(EntryTypeResponse source)
    {
        // A missing Active flag counts as active.
        return new EntryType(source.Id, source.Name, source.Active ?? true, 0, string.Empty);
    }

    /// <summary>
    /// Maps each entry type id to a display name. Roots are renamed by account type first, fixed
    /// names are set for the transfer and project move ids, and every remaining type is named from
    /// its own base name and its root.
    /// </summary>
    private Dictionary<string, string> CreateOperationTypeNameById(IEnumerable<EntryType> entryTypes)
    {
        Dictionary<string, string> result = [];
        // A type counts as a root when its normalized Id equals one of the three App root type
        // names.
        var roots = entryTypes
            .Where(x => IsRootEntryType(x.Id))
            .Select(x => (
                Id: x.Id,
                Name: CreateBaseOperationTypeName(x.Name),
                Key: NormalizeName(x.Name)))
            .ToArray();

        // Sale roots are renamed for project and service accounts. Other account types keep the
        // base name.
        foreach (var saleRoot in roots.Where(x => x.Key.Contains("продаж", StringComparison.Ordinal)))
        {
            result[saleRoot.Id] = operation.AccountType switch
            {
                AppAccountType.Project => "Доход от проекта",
                AppAccountType.InternalService => "Затраты на сервис",
                _ => saleRoot.Name
            };
        }

        foreach (var spendingRoot in roots.Where(x => x.Key.Contains("расход", StringComparison.Ordinal)))
        {
            result[spendingRoot.Id] = operation.AccountType switch
            {
                AppAccountType.Project => "Расход по проекту",
                AppAccountType.InternalService => "Расходы на сервис",
                _ => spendingRoot.Name
            };
        }

        // TryAdd leaves the sale and spending names above in place and only fills in the remaining
        // roots.
        foreach (var root in roots)
        {
            result.TryAdd(root.Id, root.Name);
        }

        // These two ids always get fixed names, which overwrite anything set above.
        result[App.InternalTransferEntryTypeId] = "Перемещение";
        result[App.ProjectMoveEntryTypeId] = "Перемещение между проектами";

        foreach (EntryType entryType in entryTypes)
        {
            if (result.ContainsKey(entryType.Id))
            {
                continue;
            }

            // Each non-root type takes the name of its root. If the root is not among the known
            // roots, the type's own base name is used.
            string rootId = FindRootEntryTypeId(entryType.Id, entryTypes);
            string rootName = roots.Where(root => string.Equals(root.Id, rootId, StringComparison.OrdinalIgnoreCase)).Select(root => root.Name).FirstOrDefault()
                ?? CreateBaseOperationTypeName(entryType.Name);
            string entryTypeKey = NormalizeName(entryType.Name);
            // Names with a "move" or "transfer" stem become one of the move labels, or keep their
            // raw name for other account types.
            bool isMove = entryTypeKey.Contains("перемещ", StringComparison.Ordinal)
                || entryTypeKey.Contains("перевод", StringComparison.Ordinal);

            result[entryType.Id] = operation.AccountType switch
            {
                AppAccountType.Project => isMove ? "Перемещение между проектами" : BuildOperationTypeName(CreateBaseOperationTypeName(entryType.Name), rootName, "проекта"),
                AppAccountType.InternalService => isMove ? "Перемещение" : BuildOperationTypeName(CreateBaseOperationTypeName(entryType.Name), rootName, "сервиса"),
                _ => isMove ? entryType.Name : CreateBaseOperationTypeName(entryType.Name)
            };
        }

        return result;
    }

    /// <summary>
    /// Builds the picker items. Types with the same presentation name and direction are merged,
    /// keeping the lowest Id, and the list is then filtered for project and service accounts.
    /// </summary>
    private List<EntryTypeItem> CreateOperationTypeItems(IEnumerable<EntryType> entryTypes, Dictionary<string, string> entryTypeNames)
    {
        EntryType[] entryTypeList = entryTypes.ToArray();
        List<EntryTypeItem> items = entryTypeList
            .Select(x => new EntryTypeItem
            {
                Id = x.Id,
                Name = entryTypeNames.TryGetValue(x.Id, out string? name) ? name : CreateBaseOperationTypeName(x.Name),
                IsActive = x.Active
            })
            .GroupBy(x => new
            {
                PresentationName = NormalizeOperationTypePresentationName(x.Name),
                Direction = GetOperationTypeDirection(entryTypeList, x.Id)
            })
            .Select(group => group.OrderBy(item => item.Id).First())
            .OrderBy(x => x.Id)
            .ToList();

        string rootLocationName = operation.AccountType switch
        {
            AppAccountType.Project => "проекта",
            AppAccountType.InternalService => "сервиса",
            _ => string.Empty
        };

        // Filtering applies only to project and service accounts. Any other account type keeps all
        // merged items.
        if (!string.IsNullOrWhiteSpace(rootLocationName))
        {
            HashSet<string> visibleIds = FilterEntryTypeIdsForAccountType([.. items.Select(x => x.Id)]);
            items = [.. items.Where(x => visibleIds.Contains(x.Id))];
        }

        return items;
    }

    /// <summary>
    /// Returns the entry type ids allowed for the operation's account type. Callers intersect this
    /// set with the ids they already have.
    /// </summary>
    private HashSet<string> FilterEntryTypeIdsForAccountType(string[] entryTypeIds)
    {
        bool hasProjectServiceTypes = entryTypeIds.Any(id =>
            string.Equals(id, App.ProjectMoveEntryTypeId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(id, App.InternalProjectServiceId, StringComparison.OrdinalIgnoreCase));

        // Project accounts allow exactly the project move and the internal project service.
        // Service accounts allow everything except the project move. Other account types lose both
        // ids whenever either one is present.
        return operation.AccountType switch
        {
            AppAccountType.Project => [App.ProjectMoveEntryTypeId, App.InternalProjectServiceId],
            AppAccountType.InternalService => entryTypeIds.Where(id => !string.Equals(id, App.ProjectMoveEntryTypeId, StringComparison.OrdinalIgnoreCase)).ToHashSet(),
            _ => hasProjectServiceTypes
                ? entryTypeIds.Where(id => !string.Equals(id, App.ProjectMoveEntryTypeId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(id, App.InternalProjectServiceId, StringComparison.OrdinalIgnoreCase)).ToHashSet()
                : [.. entryTypeIds]
        };
    }

    /// <summary>
    /// Sorts a type into a direction by name stems. Transfer stems are checked first, so a name
    /// with both a transfer stem and a spending stem counts as Transfer. An unknown id gives Other.
    /// </summary>
    private static OperationTypeDirection GetOperationTypeDirection(IEnumerable<EntryType> entryTypes, string entryTypeId)
    {
        EntryType? entryType = entryTypes.FirstOrDefault(x => string.Equals(x.Id, entryTypeId, StringComparison.OrdinalIgnoreCase));
        if (entryType is null)
        {
            return OperationTypeDirection.Other;
        }

        string key = NormalizeName(entryType.Name);
        if (key.Contains("перевод", StringComparison.Ordinal)
            || key.Contains("перемещ", StringComparison.Ordinal))
        {
            return OperationTypeDirection.Transfer;
        }

        if (key.Contains("расход", StringComparison.Ordinal))
        {
            return OperationTypeDirection.Outflow;
        }

        if (key.Contains("приход", StringComparison.Ordinal)
            || key.Contains("продаж", StringComparison.Ordinal)
            || key.Contains("доход", StringComparison.Ordinal))
        {
            return OperationTypeDirection.Inflow;
        }

        return OperationTypeDirection.Other;
    }

    /// <summary>
    /// Strips a type name down to its base. For example, "Расход (проект) на аренду" loses
    /// "(проект)", is cut at " на " to "Расход ", and whitespace collapsing gives "Расход". Null or
    /// blank input returns an empty string.
    /// </summary>
    private static string CreateBaseOperationTypeName(string? entryTypeName)
    {
        string name = (entryTypeName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return name;
        }

        name = name.Replace("(счёта)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(счета)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(сервис)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(проект)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(компания)", string.Empty, StringComparison.OrdinalIgnoreCase);

        // Only the text before the first " на " is kept.
        if (name.Contains(" на ", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..name.IndexOf(" на ", StringComparison.OrdinalIgnoreCase)];
        }

        // Splitting on null splits at any whitespace, so runs of spaces left by the removals
        // collapse to single spaces.
        return string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Follows RootId links up to a root type. It returns the id at which the chain stops: an
    /// unknown id, a type with no parent, or a repeat.
    /// </summary>
    private string FindRootEntryTypeId(string entryTypeId, IEnumerable<EntryType> entryTypes)
    {
        HashSet<string> visited = [];
        string currentId = entryTypeId;

        while (!string.IsNullOrWhiteSpace(currentId))
        {
            EntryType? entryType = entryTypes.FirstOrDefault(x => string.Equals(x.Id, currentId, StringComparison.OrdinalIgnoreCase));
            if (entryType is null)
            {
                return currentId;
            }

            if (IsRootEntryType(entryType.Id))
            {
                return entryType.Id;
            }

            // The visited set ends the walk on a cycle, so a loop in the parent chain cannot make
            // this run forever.
            if (string.IsNullOrWhiteSpace(entryType.RootId) || !visited.Add(entryType.Id))
            {
                return currentId;
            }

            currentId = entryType.RootId;
        }

        return entryTypeId;
    }

    /// <summary>
    /// Compares normalized text, so the result does not depend on case or spacing differences that
    /// NormalizeName removes.
    /// </summary>
    private static bool IsRootEntryType(string value)
    {
        string text = NormalizeName(value);
        return string.Equals(text, NormalizeName(App.IncomeEntryTypeName), StringComparison.Ordinal)
            || string.Equals(text, NormalizeName(App.SpendingEntryTypeName), StringComparison.Ordinal)
            || string.Equals(text, NormalizeName(App.InternalTransferEntryTypeName), StringComparison.Ordinal);
    }

    /// <summary>
    /// Removes trailing scope words repeatedly until nothing changes. For example, "X сервиса
    /// проекта" first loses "проекта", then "сервиса", giving "X".
    /// </summary>
    private static string NormalizeOperationTypePresentationName(string? name)
    {
        string previous;
        string current = CreateBaseOperationTypeName(name);

        do
        {
            previous = current;
            current = RemoveTrailingOperationTypePresentationSuffix(current, "проекта");
            current = RemoveTrailingOperationTypePresentationSuffix(current, "сервиса");
        }
        while (!string.Equals(current, previous, StringComparison.OrdinalIgnoreCase));

        return current;
    }

    /// <summary>
    /// The match is made on normalized text, but the cut is made on the original value: the suffix
    /// length plus one for the space before it.
    /// </summary>
    private static string RemoveTrailingOperationTypePresentationSuffix(string value, string suffix)
    {
        string normalizedValue = NormalizeName(value);
        string normalizedSuffix = NormalizeName(suffix);

        if (normalizedValue.EndsWith(" " + normalizedSuffix, StringComparison.Ordinal))
        {
            return value[..^(suffix.Length + 1)].Trim();
        }

        return value;
    }

    /// <summary>
    /// Combines a type name with its root name. Where the name contains a sale or spending word,
    /// that word is replaced by the root name. Otherwise a scope phrase is appended, so "Аренда"
    /// with scope "проекта" becomes "Аренда для проекта".
    /// </summary>
    private static string BuildOperationTypeName(string? entryTypeName, string rootName, string scopeName = "счёта")
    {
        string name = (entryTypeName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return name;
        }

        string rootKey = NormalizeName(rootName);
        // Any root with a transfer stem in its name gives the fixed move name.
        if (rootKey.Contains("перевод", StringComparison.Ordinal)
            || rootKey.Contains("перемещ", StringComparison.Ordinal))
        {
            return "Перемещение";
        }

        name = string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

        // Longer word forms are tried first, so "расходы" is never matched as "расход" with an "ы"
        // left behind.
        string[] wordsToReplace = rootKey.Contains("продаж", StringComparison.Ordinal)
            ? ["продажи", "продажа"]
            : ["расходы", "расход"];

        foreach (string word in wordsToReplace)
        {
            int index = name.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                return name.Remove(index, word.Length).Insert(index, rootName).Trim();
            }
        }

        return $"{name} для {scopeName}";
    }

    /// <summary>
    /// Changes an entry type the account type does not allow. A project account needs one of its
    /// two allowed types. A service account cannot keep the project move.
    /// </summary>
    private void NormalizeOperationTypeForAccountType()
    {
        if (operation.AccountType == AppAccountType.Project && !IsAllowedProjectOperationType())
        {
            SelectFirstAllowedOperationType(AppStrings.Messages.ProjectEmptyOperationsList, App.ProjectMoveEntryTypeId, App.InternalProjectServiceId);
            return;
        }

        // Equals here is an exact, case-sensitive string comparison, unlike the case-insensitive
        // check used for project accounts.
        if (operation.AccountType == AppAccountType.InternalService && Equals(operation.EntryTypeId, App.ProjectMoveEntryTypeId))
        {
            SelectFirstAllowedOperationType(AppStrings.Messages.ServiceProjectMoveEmptyOperationsList,
                App.InternalSaleEntryTypeId,
                App.InternalSpendingEntryTypeId,
                App.InternalTransferEntryTypeId);
        }
    }

    /// <summary>
    /// Chooses a replacement type, or clears the type and throws the given message when none is
    /// available.
    /// </summary>
    private void SelectFirstAllowedOperationType(string emptyMessage, params string[] fallbackIds)
    {
        // Picks the first match in entryTypes order, which is sorted by Id, not the order of
        // fallbackIds. The match must also be active.
        EntryTypeItem? fallback = entryTypes.FirstOrDefault(x => fallbackIds.Contains(x.Id) && x.IsActive);
        if (fallback is not null)
        {
            operation.EntryTypeId = fallback.Id;
            return;
        }

        operation.EntryTypeId = string.Empty;
        OperationTypePicker.SelectedItem = null;
        throw new InvalidOperationException(emptyMessage);
    }

    private bool IsAllowedProjectOperationType()
    {
        return string.Equals(operation.EntryTypeId, App.ProjectMoveEntryTypeId, StringComparison.OrdinalIgnoreCase)
            || string.Equals(operation.EntryTypeId, App.InternalProjectServiceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns an internal transfer aimed at a known project cost center into a project move in
    /// place. It returns true only when a change was made.
    /// </summary>
    private static bool ConvertInternalTransferToServiceMove(Operation item)
    {
        if (!string.Equals(item.EntryTypeId, App.InternalTransferEntryTypeId, StringComparison.OrdinalIgnoreCase)
            || !IsKnownProjectCostCenter(item.DestinationAccountId))
        {
            return false;
        }

        item.EntryTypeId = App.ProjectMoveEntryTypeId;
        item.EntryTypeName = AppStrings.Accounting.ServiceProjectMoveOperationName;
        // A blank category or "0" is replaced by the project move category. Any other category is
        // kept.
        if (string.IsNullOrWhiteSpace(item.CategoryId) || string.Equals(item.CategoryId, "0", StringComparison.OrdinalIgnoreCase))
        {
            item.CategoryId = App.ProjectMoveCategoryId;
            item.CategoryName = AppStrings.Accounting.ServiceProjectMoveCostName;
        }

        // Counterparty and work document ids are set to "0" and their names cleared, because a
        // project move has neither.
        item.CounterpartyId = "0";
        item.CounterpartyName = string.Empty;
        item.WorkDocId = "0";
        item.WorkDocNumber = string.Empty;
        return true;
    }

    /// <summary>
    /// Runs after a successful save. The new operation has no Id, so the page goes back to entry
    /// mode while keeping the type, account, currency and user.
    /// </summary>
    private void PrepareNextOperation()
    {
        AccountItem? selectedAccount = AccountPicker.SelectedItem as AccountItem;
        EntryTypeItem? selectedType = OperationTypePicker.SelectedItem as EntryTypeItem;

        // The picker selections take priority. The previous operation's values are used only when
        // a picker has nothing selected.
        operation = new Operation
        {
            EntryTypeId = selectedType?.Id ?? operation.EntryTypeId,
            EntryTypeName = selectedType?.Name ?? operation.EntryTypeName,
            AccountId = selectedAccount?.Id ?? operation.AccountId,
            AccountName = selectedAccount?.Name ?? operation.AccountName,
            Currency = operation.Currency,
            CurrencyId = operation.CurrencyId,
            CurrencyShortName = operation.CurrencyShortName,
            CurrencyName = operation.CurrencyName,
            CurrencyCountryCode = operation.CurrencyCountryCode,
            Date = DateTime.Today,
            PaymentDate = DateTime.MinValue,
            HasPaymentDate = false,
            ProgramUser = operation.ProgramUser
        };

        AmountEntry.Text = string.Empty;
        DescriptionEditor.Text = string.Empty;
        ContractEntry.Text = string.Empty;
        DueDateSwitch.IsToggled = false;
        DueDatePicker.Date = operation.Date;
        CounterpartyPicker.SelectedItem = null;
        CategoryPicker.SelectedItem = null;
        DestinationAccountPicker.SelectedItem = null;
    }

    /// <summary>
    /// Resets the form to a blank operation with the same type, account and currency, then rebuilds
    /// it through ApplyFormState.
    /// </summary>
    private void ClearButton_Clicked(object? sender, EventArgs e)
    {
        // These lookups do not check IsActive. ApplyFormState rechecks the result and replaces an
        // inactive type or account.
        EntryTypeItem? selectedType = entryTypes.FirstOrDefault(x => x.Id == operation.EntryTypeId) ?? entryTypes.FirstOrDefault(x => x.IsActive);
        AccountItem? selectedAccount = accounts.FirstOrDefault(x => x.Id == operation.AccountId) ?? accounts.FirstOrDefault(x => x.Id == App.DefaultAccountId) ?? accounts.FirstOrDefault(x => x.IsActive);
        operation = new Operation
        {
            EntryTypeId = selectedType?.Id ?? string.Empty,
            EntryTypeName = selectedType?.Name ?? string.Empty,
            AccountId = selectedAccount?.Id ?? string.Empty,
            AccountName = selectedAccount?.Name ?? operation.AccountName,
            Currency = operation.Currency,
            CurrencyId = operation.CurrencyId,
            CurrencyShortName = operation.CurrencyShortName,
            CurrencyName = operation.CurrencyName,
            CurrencyCountryCode = operation.CurrencyCountryCode,
            ProgramUser = operation.ProgramUser
        };

        AmountEntry.Text = string.Empty;
        DescriptionEditor.Text = string.Empty;
        ContractEntry.Text = string.Empty;
        DueDateSwitch.IsToggled = false;
        DueDatePicker.Date = DateTime.Today;
        CounterpartyPicker.SelectedItem = null;
        CategoryPicker.SelectedItem = null;
        DestinationAccountPicker.SelectedItem = null;
        ApplyFormState();
        HideMessage();
    }

    private void UploadDocumentButton_Clicked(object? sender, EventArgs e)
    {
        _ = UploadDocumentAsync();
    }

    /// <summary>
    /// For a new operation, one file is held until the save. For a saved one, several files are
    /// uploaded at once.
    /// </summary>
    private async Task UploadDocumentAsync()
    {
        try
        {
            SetBusy(true, AppStrings.Accounting.UploadingDocument);
            HideMessage();

            // A new operation has no server id to attach files to, so the file is only staged
            // here.
            if (!operation.IsExisting)
            {
                await CreateDocumentForNewOperationAsync();
                return;
            }

            List<FileResult> results = await PickMultipleFilesAsync(AppStrings.Accounting.PickDocumentTitle);
            if (results.Count == 0)
            {
                return;
            }

            // Files upload one at a time. If one fails, the rest are skipped and the catch shows
            // the error, while files uploaded before it stay attached.
            int uploadedCount = 0;
            foreach (FileResult result in results)
            {
                await UploadDocumentFileAsync(result);
                uploadedCount++;
            }

            await LoadDocumentsAsync();
            // A single upload gets its own message. Several uploads get a message that includes
            // the count.
            SetMessage(uploadedCount == 1 ? AppStrings.Messages.DocumentSavedMessage : string.Format(AppStrings.Messages.DocumentsSavedToAccounting, uploadedCount), false);
        }
        catch (Exception exception)
        {
            SetMessage(exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Picking a new file replaces any earlier pending one. Cancelling the picker leaves the
    /// pending file as it was.
    /// </summary>
    private async Task CreateDocumentForNewOperationAsync()
    {
        FileResult? pickedFile = await PickFirstFileAsync(AppStrings.Accounting.PickDocumentTitle);
        if (pickedFile is null)
        {
            return;
        }

        FileDocumentInfo fileInfo = CreateCandleFile(FileAction.Binary, pickedFile.FullPath);
        // Stores the file URI when there is one. Otherwise the file body is stored.
        createdDocumentFileUri = string.IsNullOrWhiteSpace(fileInfo.Uri) ? fileInfo.Body : fileInfo.Uri;
        SetMessage(string.Format(AppStrings.Accounting.DocumentAdded, fileInfo.Name), false);
    }

    /// <summary>
    /// Returns the new document id, or an empty string when no file is pending.
    /// </summary>
    private async Task<string> UploadCreatedDocumentAsync(string operationId)
    {
        if (string.IsNullOrWhiteSpace(createdDocumentFileUri))
        {
            return string.Empty;
        }

        string documentId = await CreateCandleDocumentAsync(operationId, createdDocumentFileUri!);
        createdDocumentFileUri = string.Empty;
        return documentId;
    }

    /// <summary>
    /// Attaches a picked file to the current saved operation by its URI.
    /// </summary>
    private async Task UploadDocumentFileAsync(FileResult file)
    {
        FileDocumentInfo fileInfo = CreateCandleFile(FileAction.Binary, file.FullPath);
        await CreateCandleDocumentAsync(operation.Id, fileInfo.Uri);
    }

    private void ReverseButton_Clicked(object? sender, EventArgs e)
    {
        _ = ReverseOperationAsync();
    }

    /// <summary>
    /// Asks the server to create a reversing operation and then navigates to it. An unsaved
    /// operation is refused before any call is made.
    /// </summary>
    private async Task ReverseOperationAsync()
    {
        if (!operation.IsExisting)
        {
            SetMessage(AppStrings.Accounting.ReverseRequiresSavedOperation);
            return;
        }

        try
        {
            SetBusy(true, AppStrings.Actions.CreatingReverse);
            HideMessage();
            // Reversal is requested by the internal id, not the display Id.
            OperationReverseResult result = await CreateOperationClient().ReverseOperationAsync(operation.InternalId);
            string reverseOperationId = result.Source.Id;

            if (string.IsNullOrWhiteSpace(reverseOperationId))
            {
                SetMessage(AppStrings.Messages.ReverseOperationCreatedNoId);
                return;
            }

            // The page opens the new reverse operation through the shell route, and that route
            // sets OperationId again.
            await Shell.Current.GoToAsync(BuildAccountingRoute(reverseOperationId));
        }
        catch (Exception exception)
        {
            // The exception text may contain an API response, so a message is read from it where
            // possible.
            SetMessage(TryReadApiMessage(exception.Message) ?? exception.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows the saved operation's documents. A new operation shows an empty list without calling
    /// the server.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        if (string.IsNullOrWhiteSpace(operation.Id))
        {
            DocumentsCollection.ItemsSource = Array.Empty<OperationDocument>();
            return;
        }

        DocumentListResult result = await CreateCatalogClient("ReverseOperation").GetOperationDocumentsAsync(null, operation.InternalId, false, string.Empty, 0);
        DocumentsCollection.ItemsSource = result.Documents.ToList();
    }

    private async Task<List<FileResult>> PickMultipleFilesAsync(string title)
    {
        PickOptions options = new()
        {
            PickerTitle = title,
            FileTypes = AttachmentFileTypes
        };

        IEnumerable<FileResult>? results = await FilePicker.Default.PickMultipleAsync(options);
        // A cancelled picker can return null, which becomes an empty list.
        return results?.ToList() ?? [];
    }

    /// <summary>
    /// Shows or hides the overlay and turns the inputs on or off together.
    /// </summary>
    private void SetBusy(bool isBusy, string? message = null)
    {
        LoadingOverlay.IsVisible = isBusy;
        BusyIndicator.IsRunning = isBusy;
        BusyIndicator.IsVisible = isBusy;
        OperationTypePicker.IsEnabled = !isBusy;
        AccountPicker.IsEnabled = !isBusy;
        AmountEntry.IsEnabled = !isBusy;
        OperationDatePicker.IsEnabled = !isBusy;
        DescriptionEditor.IsEnabled = !isBusy;
        ContractEntry.IsEnabled = !isBusy;
        DueDateSwitch.IsEnabled = !isBusy;
        // The due date picker stays off while the switch is off, even when the page is not busy.
        DueDatePicker.IsEnabled = !isBusy && DueDateSwitch.IsToggled;
        CounterpartyPicker.IsEnabled = !isBusy;
        CategoryPicker.IsEnabled = !isBusy;
        DestinationAccountPicker.IsEnabled = !isBusy;
        // Reverse stays off for unsaved operations, whatever the busy state.
        ReverseButton.IsEnabled = !isBusy && operation.IsExisting;
    }

    /// <summary>
    /// Errors and success messages share the help label. Only the text colour tells them apart.
    /// </summary>
    private void SetMessage(string message, bool isError = true)
    {
        OperationHelpLabel.Text = message;
        OperationHelpLabel.TextColor = isError
            ? Color.FromArgb("#9B332D")
            : Color.FromArgb("#496663");
    }

    /// <summary>
    /// Rebuilds the field layout. The text of the help label is left as it is.
    /// </summary>
    private void HideMessage()
    {
        RefreshOperationLayout();
    }

    private void AccountingOperationPage_SizeChanged(object? sender, EventArgs e)
    {
        ApplyCompactLayout(Width);
        RefreshOperationLayout();
    }

    /// <summary>
    /// Removes the counterparty, contract and due date fields, then adds back only the ones to
    /// show. Removing them first keeps Add from inserting a field twice.
    /// </summary>
    private void RefreshOperationLayout()
    {
        ApplyCompactLayout(Width);
        bool isTransfer = IsTransferOperation();

        MainFieldsGrid.Children.Remove(CounterpartyField);
        MainFieldsGrid.Children.Remove(ContractField);
        MainFieldsGrid.Children.Remove(DueDateField);

        bool showCounterparty = !isTransfer;
        // The contract field appears only when the selected counterparty requires a contract.
        bool showContract = !isTransfer && CounterpartyPicker.SelectedItem is ReferenceItem { ContractRequired: true };
        bool showDueDate = !isTransfer && DueDateSwitch.IsToggled;

        CounterpartyField.IsVisible = showCounterparty;
        ContractField.IsVisible = showContract;
        DueDateField.IsVisible = showDueDate;

        // In the compact layout, the fields are appended without explicit positions.
        if (IsCompactLayout)
        {
            if (showCounterparty)
            {
                MainFieldsGrid.Children.Add(CounterpartyField);
            }

            if (showContract)
            {
                MainFieldsGrid.Children.Add(ContractField);
            }

            if (showDueDate)
            {
                MainFieldsGrid.Children.Add(DueDateField);
            }

            return;
        }

        // In the wide layout, these fields sit in column 1, starting at row 1.
        if (showCounterparty)
        {
            Grid.SetRow(CounterpartyField, 1);
            Grid.SetColumn(CounterpartyField, 1);
            MainFieldsGrid.Children.Add(CounterpartyField);
        }

        if (showContract)
        {
            Grid.SetRow(ContractField, 2);
            Grid.SetColumn(ContractField, 1);
            MainFieldsGrid.Children.Add(ContractField);
        }

        if (showDueDate)
        {
            // In the wide layout the due date goes under the contract when that is shown.
            Grid.SetRow(DueDateField, showContract ? 3 : 2);
            Grid.SetColumn(DueDateField, 1);
            MainFieldsGrid.Children.Add(DueDateField);
        }
    }

    /// <summary>
    /// Switches between compact and wide settings. It returns early when the mode has not changed,
    /// so repeated size events do not reapply the same values.
    /// </summary>
    private void ApplyCompactLayout(double width)
    {
        // Compact means a measured width between 0 and 640. A width of zero or less, meaning not
        // measured yet, counts as wide.
        bool compact = width is > 0 and < 640;
        if (IsCompactLayout == compact)
        {
            return;
        }

        IsCompactLayout = compact;

        // Every field is reset to a row span of 1 in both modes.
        AccountField.SetValue(Grid.RowSpanProperty, 1);
        DestinationAccountField.SetValue(Grid.RowSpanProperty, 1);
        CategoryField.SetValue(Grid.RowSpanProperty, 1);
        CounterpartyField.SetValue(Grid.RowSpanProperty, 1);
        ContractField.SetValue(Grid.RowSpanProperty, 1);
        DueDateField.SetValue(Grid.RowSpanProperty, 1);

        DetailGrid.RowSpacing = compact ? 6 : 10;
        DocumentsCollection.HeightRequest = compact ? 140 : 170;
    }

    /// <summary>
    /// For a counterparty that requires a contract, a contract and a set due date are both needed.
    /// </summary>
    private void ValidateRequiredContract()
    {
        if (!operation.ContractRequired)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(operation.Contract))
        {
            throw new InvalidOperationException(AppStrings.Messages.SelectContractForCounterparty);
        }

        // A switched-on due date still fails if the stored date is MinValue.
        if (!operation.HasPaymentDate || operation.PaymentDate == DateTime.MinValue)
        {
            throw new InvalidOperationException(AppStrings.Messages.SelectContractDue);
        }

    }

    /// <summary>
    /// Throws when the server says a contract document must be chosen. The message names the
    /// counterparty and an identifier.
    /// </summary>
    private void ThrowContractSelectionRequired()
    {
        if (!operation.ContractSelectionRequired)
        {
            return;
        }

        string counterpartyName = string.IsNullOrWhiteSpace(operation.CounterpartyName)
            ? AppStrings.Messages.CounterpartyGeneric
            : operation.CounterpartyName;
        // The identifier is the INN if present, then the counterparty code, then "0".
        string identifier = string.IsNullOrWhiteSpace(operation.CounterpartyInn) ? string.IsNullOrWhiteSpace(operation.CounterpartyCode) ? "0" : operation.CounterpartyCode : operation.CounterpartyInn;
        // The error text is followed, on a new line, by an instruction on how to get the contract
        // calculated.
        throw new InvalidOperationException(string.Format(AppStrings.Messages.SelectContractDocumentRequired, counterpartyName, identifier)
            + Environment.NewLine
            + AppStrings.Messages.TapWorkFlowServiceCalculationForContract);
    }
}
