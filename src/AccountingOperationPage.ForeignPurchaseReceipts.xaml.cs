using BrireLor.Enums;
using BrireLor.Models;
using BrireLor.Services;
using BrireLor.Utils;
using Candele.ElreNia.DataBase;
using FontAwesome;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace BrireLor
{
    /// <summary>
    /// Page d'inscription des achats.
    /// </summary>
    [QueryProperty(nameof(OperationId), "id")]
    public partial class AccountingOperationPage : ContentPage
    {
        /// <summary>
        /// Constructeur principal — initialise la page, charge les catégories
        /// et prépare les commandes de la page.
        /// </summary>
        public AccountingOperationPage()
        {
            InitializeComponent();
            OperationName = LocalizationManager.S("Page_AccountingOperation_Title");
            BindingContext = this;
            LoadCategoriesAsync();

            // Adapter l'UI au mode
            this.Loaded += OnPageLoaded;

            SaveCommand = new Command(async () => await SaveReceiptAsync());
            SaveAndRemainCommand = new Command(async () => await SaveAndRemainAsync());
            NewReceiptCommand = new Command(() => OnNewReceiptClicked(this, EventArgs.Empty));
            PurgeOperationsCommand = new Command(async () => await OnPurgeOperationsClicked(this, EventArgs.Empty));
            DeleteOperationCommand = new Command(async () => await DeleteOperationAsync());

            OpenDocumentCommand = new Command<AccountingDocumentModel>(async doc =>
            {
                if (doc == null) return;

                try
                {
                    // Any failure, such as a file that was moved or deleted, is swallowed so a
                    // broken attachment never crashes the page.
                    await Launcher.OpenAsync(new OpenFileRequest(doc.FileName, new ReadOnlyFile(doc.FullPath)));

                    // Assurer premier plan après l'ouverture du fichier
                    BringAppToFront();
                }
                catch { /* fichier supprimé ou déplacé, etc. */ }
            });

            BrowseCommand = new Command(() => OnBrowseClicked(this, EventArgs.Empty));
            // Clearing _receiptPath on an empty list keeps it from pointing at a file no longer
            // attached.
            RemoveDocumentCommand = new Command<AccountingDocumentModel>(doc =>
            {
                if (doc == null) return;
                Documents.Remove(doc);
                if (Documents.Count == 0)
                    _receiptPath = null;
                // Libérer la place dans le dossier ReceiptDirectory pour les prochains achats
                UpdateNextDocumentCounter();
            });
        }

        /// <summary>
        /// Modèle d'affichage d'un document joint : nom modifiable, détails et actions d'ouverture et de retrait.
        /// </summary>
        private DataTemplate CreateDocumentItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var nameEntry = new Entry();
                nameEntry.SetBinding(Entry.TextProperty, nameof(AccountingDocumentModel.FileName));

                var openButton = new Button { Command = OpenDocumentCommand };
                // "." binds the whole document model as the parameter, which the open and remove
                // commands expect; a null parameter is ignored by both.
                openButton.SetBinding(Button.CommandParameterProperty, ".");

                var detailsLabel = new Label();
                detailsLabel.SetBinding(Label.TextProperty, nameof(AccountingDocumentModel.DetailsText));

                var removeButton = new Button { Command = RemoveDocumentCommand };
                removeButton.SetBinding(Button.CommandParameterProperty, ".");

                var layout = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    }
                };
                layout.Add(nameEntry, 0, 0);
                layout.Add(openButton, 1, 0);
                layout.Add(detailsLabel, 0, 1);
                layout.Add(removeButton, 1, 1);
                return layout;
            });
        }

        /// <summary>Adapte la visibilité des barres et de l'historique au mode de la page une fois chargée.</summary>
        private void OnPageLoaded(object? sender, EventArgs e)
        {
            // Unsubscribing first makes this run once, even if the page is loaded again after
            // navigation.
            this.Loaded -= OnPageLoaded;

            bool hasOps = (DataContext?.PurchaseOperations?.Count ?? 0) > 0 ||
                          (DataContext?.CurrentRoundOperations?.Count ?? 0) > 0 ||
                          (DataContext?.WaitingPrintingOperations?.Count ?? 0) > 0;

            // The history tab appears only in creation mode and only when at least one of the
            // three operation lists has entries; a null context counts as empty.
            NewOperationButtonsBar.IsVisible = !IsEditMode;
            HistoryTab.IsVisible = !IsEditMode && hasOps;
        }

        // ══════════════════════════════════════════════════════════════
        // Mode Edition via query param  (?id=42)
        // ══════════════════════════════════════════════════════════════
        /// <summary>
        /// Identifiant de l'opération comptable à éditer, fourni via le query parameter Shell.
        /// 0 = mode création, > 0 = mode édition.
        /// </summary>
        public int OperationId
        {
            get => _operationId;
            set
            {
                _operationId = value;
                // The load is fire-and-forget: Shell sets this property during navigation, so the
                // setter returns before the form is filled and any exception is caught inside the
                // loaded method. A value of 0 or below never triggers a load and leaves the page
                // in creation mode.
                if (value > 0) _ = LoadOperationForEditAsync(value);
            }
        }

        /// <summary>
        /// Recharge en mémoire une opération existante (dates, articles, documents) pour permettre son édition.
        /// Appelé automatiquement quand la propriété <see cref="OperationId"/> est définie par Shell.
        /// </summary>
        /// <param name="id">Identifiant de l'opération à charger.</param>
        private async Task LoadOperationForEditAsync(int id)
        {
            try
            {
                // Un rechargement complet est nécessaire en édition :
                // on restaure ici le contenu sauvegardé de l'opération afin
                // que toutes les sections s'affichent exactement comme à la sauvegarde.
                // Les articles du terminal ne doivent jamais polluer une édition.
                await CommonFunctions.WaitUntilReadyAsync(() => DataContext != null, TimeSpan.FromSeconds(5));

                var op = DataContext?.AccountingOperations?.FirstOrDefault(o => o.LocalId == id);
                if (op == null) return;

                CommonFunctions.RunInMainLoop(async () => await Task.Delay(150));
                EnsurePersistedDocumentsLoaded();

                ResetInputState();
                CurrentOperation = op;
                // The counter is computed from the loaded operation's type, so it must follow the
                // assignment of CurrentOperation.
                UnsavedCounter = DataContext!.GetUnsavedOperationsCount(CurrentOperation.TypeOperation);
                UpdateUiState(); // → InputAndDocumentTab.IsVisible = true

                // Remplir le formulaire avec les valeurs du document sauvegardé
                // Identité commerciale — multi-row
                SetSupplierInputRowsFromText(op.SupplierOrClientName);

                var transType = op.TransactionTypeId ?? 0;
                if (CurrentOperation.EtatOperation == (int)OperationState.Validated && !string.IsNullOrWhiteSpace(CurrentOperation.SupplierOrClientName))
                {
                    // En mode édition d'un achat TVA, le champ ATypeOpeName est alimenté par DocumentClass.OpeId.
                    // Reconstituer aussi ici le lien OpeId pour rouvrir la liste des suivis d'opération.
                    if (transType == (int)PurchaseTransactionType.Purchase)
                        _selectedPurchaseOpeId = CurrentOperation.DocumentClassId;

                    // Validée → double colonne
                    CommerceTypesContainer.IsVisible = false;
                    var idx = activeTypes.FindIndex(a => a.id == transType);
                    if (idx >= 0)
                    {
                        var btn = ColumnOne.Children.OfType<Grid>().FirstOrDefault(g => g.ClassId == idx.ToString());
                        btn?.SetDynamicResource(TemplatedView.BackgroundProperty, ThemeKeys.selectedCommerceType);

                        ActiveTypeLabel.Text = EditionLabel(MainDashboardPage.GetLabel(activeTypes[idx]));
                        CommerceIdentityLabel.Text = GetDynamicLabelForType(transType);
                    }
                }

                // Date — Parse peut lever sur une culture mal réglée ou une valeur corrompue
                // et ne doit pas empêcher le rechargement du reste du formulaire.
                DateTime parsedDocDate;
                // An unparsable stored date falls back to the current date instead of leaving the
                // picker unset.
                if (DateTime.TryParse(CurrentOperation.CurrentDateOperation, out var tmpDate))
                    parsedDocDate = tmpDate;
                else
                    parsedDocDate = DateTime.Now;
                DocumentDatePicker.Date = parsedDocDate;

                // Mode paiement — index réel dans MenuPaymentList (pas ItemsSource du Picker, qui est filtré).
                // Ignorer les "Sans paiement" pour ne pas remplir PaymentLines avec des lignes invalides.
                var payMethodIdx = CurrentOperation.PaiementId ?? -1;
                // The stored id indexes MenuPaymentList, not the Picker's filtered ItemsSource, so
                // it is translated to a position in the list currently shown. Ids outside the list
                // or marking "no payment" leave the Picker selection unchanged.
                if (payMethodIdx >= 0 && payMethodIdx != (int)Payment.Sans && payMethodIdx != (int)Payment.SansR
                    && payMethodIdx < MenuPaymentList.Count)
                {
                    // With the external printer enabled the Picker shows the LookAndPay list, so
                    // the position must be looked up there; using MenuPaymentList would select the
                    // wrong row.
                    if (_externalPrinterEnabled)
                    {
                        var pi = CurrentLookAndPayTypePaymentSupported.ToList().FindIndex(p => p.id == payMethodIdx);
                        if (pi >= 0) PaymentMethodPicker.SelectedIndex = pi;
                    }
                    else
                    {
                        var pi = CurrentMenuPaymentList.ToList().FindIndex(p => p.id == payMethodIdx);
                        if (pi >= 0) PaymentMethodPicker.SelectedIndex = pi;
                    }
                }

                // ── Restaurer les montants VerifonePayments ───────────
                _verifoneAmounts.Clear();
                if (!string.IsNullOrEmpty(op.VerifonePaymentsData))
                {
                    try
                    {
                        // Keys are payment method ids and values are amounts; entries overwrite
                        // any key already present. A malformed string leaves the dictionary empty
                        // rather than aborting the reload.
                        var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<int, decimal>>(op.VerifonePaymentsData);
                        if (saved != null)
                            foreach (var kvp in saved)
                                _verifoneAmounts[kvp.Key] = kvp.Value;
                    }
                    catch { /* JSON invalide — aucun montant restauré */ }
                }

                ItemsListView.ItemsSource = CurrentOperation.LineItems;
                // This runs for every state, not only validated purchases, so it overrides the
                // conditional assignment above whenever the stored id differs.
                _selectedPurchaseOpeId = op.DocumentClassId;
                AccountingOperationPage.UpdateOperationTotalTTC(CurrentOperation);

                //Documents scannés
                Documents.Clear();
                foreach (var path in op.DocumentPaths)
                    Documents.Add(CreateDocument(path));

                // Null when the operation has no documents, matching the state
                // RemoveDocumentCommand leaves after the last document is removed.
                _receiptPath = op.DocumentPaths.FirstOrDefault();

                // Afficher le panneau de saisie avec les données chargées
                UpdateAmountsDisplay(CurrentOperation.LineItems);
                RefreshIdentityLinkState();
                SetInputVisible(true);
                if (Documents.Count > 0) AddReceiptImageButton.IsVisible = false;

                //  Recalculer la répartition
                UpdateDmxCalculation();
                if (CurrentOperation.EtatOperation != (int)OperationState.Pending)
                {
                    InputChecker(false);
                    CancelEditButton.IsVisible = true;
                    AddReceiptImageButton.IsEnabled = false;
                }

                // Re-setting the same index with _paymentChanging raised makes the selection
                // handlers run again for a pending operation while letting them tell this refresh
                // apart from a user change; the flag is lowered right after.
                if (CurrentOperation.EtatOperation == (int)OperationState.Pending)
                {
                    CumulateInputContainer.IsVisible = false;
                    HistoryPanel.IsVisible = false;
                    NewOperationButtonsBar.IsVisible = true;
                    _paymentChanging = true;
                    PaymentMethodPicker.SelectedIndex = PaymentMethodPicker.SelectedIndex;
                    _paymentChanging = false;
                }
                else
                {
                    CumulateInputContainer.IsVisible = true;
                    CumulateShowButton.Text = EditionLabel(LocalizationManager.S("Action_Suppress"));
                    CumulateShowButton.ImageSource = ImageSource.FromFile("trash.png");
                    CumulateShowButton.BackgroundColor = ColorList.Red;
                    SemanticProperties.SetHint(CumulateShowButton, LocalizationManager.S("Action_Suppress"));

                    PaymentMethodPicker.IsEnabled = false;
                    AddReceiptImageButton.IsEnabled = false;

                    NewOperationButtonsBar.IsVisible = false;
                    ValidationButtonsRow.IsVisible = false;
                    _operationStatus.IsVisible = true;
                    _operationStatusLabel.Text = _operationStatus.Content + ": ";
                    // Cancelled and any unrecognised state fall through to grey.
                    _operationStatus.BackgroundColor = CurrentOperation.EtatOperation switch
                    {
                        (int)OperationState.WaitingPrint => ColorList.Indigo,
                        (int)OperationState.Validated => ColorList.DarkGreen, // Validée
                        _ => ColorList.Grey // Annulée ou état inconnu
                    };

                    DeleteOpButton.IsVisible = false;
                    DeleteOpButton.IsEnabled = false;
                }

                // Toutes les lignes de la session courante sont modifiables, sauf celle explicitement chargée pour édition (CurrentOperation).
                SetSessionRowsEditable(op);
            }
            catch (Exception ex)
            {
                // Afficher l'erreur sur le thread principal.
                CommonFunctions.RunInMainLoop(async () => await LocalizationManager.DisplayAlertAsync("AccountingOperationPage.loadOp", ex.Message, "Ok"));
            }
        }

        /// <summary>Affichage de la page en mode création</summary>
        private void SetPageState_Create()
        {
            // An operation loaded for editing keeps its input tab visible, so creation layout is
            // skipped.
            if (IsEditMode) return;
            InputAndDocumentTab.IsVisible = false;
            if (TabScroll.IsVisible is false) TabScroll.IsVisible = true;
        }
        /// <summary>Titre de la page en mode lecture seule</summary>
        private void SetPageState_Read()
        {
            HistoryPanel.IsVisible = false;
            PageTitleLabel.IsVisible = true;
            PageTitleLabel.Text = CurrentOperation.EtatOperation switch
            {
                (int)OperationState.Cancelled => LocalizationManager.S("Status_Canceled"),
                (int)OperationState.WaitingPrint => LocalizationManager.S("Status_WaitingPrint"),
                (int)OperationState.Validated => LocalizationManager.S("Status_Validated"),
                _ => LocalizationManager.S("Status_Cancelled")
            };
        }
        /// <summary>Titre de la page en mode édition</summary>
        private void SetPageState_Edit()
        {
            HistoryPanel.IsVisible = false;
            PageTitleLabel.IsVisible = true;
            PageTitleLabel.Text = EditionLabel(LocalizationManager.S("Sidebar_Edition"));
        }

        // ══════════════════════════════════════════════════════════════
        // Gestionnaires d'événements
        // ══════════════════════════════════════════════════════════════

        /// <summary>Clic sur une tuile de catégorie : sélection et basculement en mode saisie.</summary>
        private async void OnCategorySelected(object sender, EventArgs e)
        {
            if (sender is Grid selectedGrid && selectedGrid.ClassId is var classId)
            {
                ResetInputState();
                // ClassId holds the tile index as text; a non-numeric value throws here, and the
                // same index is used for both CurrentCategories and activeTypes, so the two lists
                // must stay aligned.
                _selectedCategoryIdx = int.Parse(classId);
                var typeId = CurrentCategories[_selectedCategoryIdx].id;

                // Créer une nouvelle opération liée à cette catégorie
                CurrentOperation = new AccountingModel
                {
                    LocalId = await CommonFunctions.GetNextTransacIdAsync(),
                    EtatOperation = (int)OperationState.Pending,
                    TransactionTypeId = typeId,
                    TransactionTypeDescription = activeTypes[_selectedCategoryIdx].label,
                };

                _ = CommonFunctions.UpdateSqlTemplate(Config.IsoEncoding);
                //  Charger le traducteur consacré au type d'opération sélectionné
                TypeOperationName = ResolveOperationTypeTranslation(typeId);
                // For the three non-purchase types, the title also depends on the tile position:
                // index 3 gives the refund title, index 7 the sale-on-order title, any other the
                // generic non-purchase title; every other type uses the purchase title.
                OperationName = typeId is (int)AccountingTransactionType.NotPurchase1 or (int)AccountingTransactionType.NotPurchase2 or (int)AccountingTransactionType.Packaging ? _selectedCategoryIdx == 3 ? LocalizationManager.S("Page_AccountingOperation_Refund")
                              : _selectedCategoryIdx == 7 ? LocalizationManager.S("Sale_SaleOnCommand")
                              : LocalizationManager.S("Page_AccountingOperation_NotPurchase") : LocalizationManager.S("Page_AccountingOperation_Purchase");

                // Reset a second time after the new CurrentOperation and type names are set, so
                // input state reflects the selected category.
                ResetInputState();
                _ = LoadCategorySuppliersAsync(typeId);
                UpdateUiState();
                SetPageState_Create();
                SetInputVisible(true);

                // Quand une opération spéciale est sélectionnée, le champ d'identité devient le nom du type pour contrôler l'input
                if (IsSpecialOperationType(typeId))
                {
                    // The flag stops the supplier text-changed handler from treating this
                    // programmatic fill as user input; the finally clears it even if setting the
                    // text throws.
                    _suppressSupplierInputTextChanged = true;
                    try
                    {
                        CommerceName.Text = activeTypes[_selectedCategoryIdx].label;
                    }
                    finally
                    {
                        _suppressSupplierInputTextChanged = false;
                    }

                    RefreshIdentityLinkState();
                }
            }
        }

        /// <summary>Remplit le Picker sélecteurs avec TOUS les mode de paiements disponibles.</summary>
        private void ResetPaymentPickerToAll()
        {
            if (_externalPrinterEnabled)
            {
                PaymentMethodPicker.ItemsSource = CurrentLookAndPayTypePaymentSupported;
                PaymentMethodPicker.SelectedIndex = -1;
            }
            else
            {
                PaymentMethodPicker.ItemsSource = CurrentMenuPaymentList;
                PaymentMethodPicker.SelectedIndex = -1;
            }
        }

        // ── Intercepteur Back natif ─────────
        /// <summary>
        /// Intercepteur de la touche Retour Android/iOS.
        /// <para>Laisse le geste « Retour » Shell remonter naturellement
        /// vers l'onglet parent — appel explicite à <c>GoBack()</c> en plus provoquerait un
        /// <c>pop</c> double sous Shell.TabBar et contournerait <c>OnShellNavigating</c>.</para>
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Returning false lets Shell handle Back itself; calling GoBack here as well would pop
            // twice and bypass OnShellNavigating.
            return false;
        }
    }
}
