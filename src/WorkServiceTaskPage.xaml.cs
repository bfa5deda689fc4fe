/*
 * Edits one work-or-service task on a form page and moves it through its stages. Each appearance
 * parses TaskId and calls LoadAsync. LoadAsync fetches the picker choices and the task, fills the
 * pickers and the form, then shows or hides the controls that fit the user's edit right and the
 * task status. Save, status changes and uploads send data through the shared ApiServices instance,
 * then reset _loadedId and reload, so the form always shows what the server returned. _busy is set
 * through SetBusy and keeps handlers from overlapping while a request runs.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Globalization;
using System.IO;

namespace BrireLor;

public partial class WorkServiceTaskPage : ContentPage
{
    /// <summary>
    /// One API client serves every request made by this page.
    /// </summary>
    private readonly ApiServices _api = new();
    /// <summary>
    /// Null while a new task is being drafted. Otherwise it holds the last loaded task, whose Id,
    /// Status and Version drive the status actions, the document actions and the save model.
    /// </summary>
    private WorkServiceTaskDetailsModel? _current;
    /// <summary>
    /// Set only through SetBusy. Handlers check it so a second tap does not start a second request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// -1 means nothing has loaded yet and 0 means a new task; callers reset it to -1 to force a
    /// reload of the same id.
    /// </summary>
    private long _loadedId = -1;
    /// <summary>
    /// Starts false, so the first click on the toggle button shows the additional panel.
    /// </summary>
    private bool _additionalVisible;

    public string? TaskId { get; set; }

    /// <summary>
    /// OnAppearing runs on every appearance, including a return from another page. LoadAsync skips
    /// the fetch when the id is already loaded, so unsaved edits survive the return.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A missing or non-numeric id becomes 0, which opens an empty draft.
        await LoadAsync(long.TryParse(TaskId, out var value) ? value : 0);
    }

    private async Task LoadAsync(long id)
    {
        // On failure _loadedId keeps its old value, so the next appearance tries the load again.
        if (id == _loadedId)
            return;

        SetBusy(true);
        try
        {
            // Metadata is fetched for every load, including a new task, because the pickers need
            // its contract and employee lists.
            var metadata = await _api.GetWorkServiceTaskMetadataAsync();
            _current = id == 0 ? null : await _api.GetWorkServiceTaskAsync(id);
            // Pickers are filled before the form is filled, so the stored selections can be
            // matched against their item lists.
            FillPickers(metadata, _current);
            FillForm(_current);
            _loadedId = id;
            // ApplyEditMode runs last because it reads _current and the status set just above.
            ApplyEditMode();
        }
        catch (Exception ex)
        {
            // The alert shows the exception message as it is, and the form keeps whatever it
            // showed before.
            await DisplayAlertAsync("Задание", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void FillPickers(WorkServiceTaskMetadataModel metadata, WorkServiceTaskDetailsModel? task)
    {
        // The order of these labels must match TypeIndex and TypeCode: index 0 is work, 1 is
        // service and 2 is mixed.
        TypePicker.ItemsSource = new List<string> { "Работы", "Услуги", "Работы и услуги" };
        PaymentTypePicker.ItemsSource = new List<string> { "Предоплата", "Частичная предоплата", "Постоплата", "Поэтапная оплата", "Периодическая оплата", "Иное" };

        // The task's own contract and responsible employee stay selectable even when they are no
        // longer active.
        var contracts = metadata.Contracts;
        // The contract list from metadata is extended in place. The extra entry is built from the
        // task's own number and counterparty, so the picker can still display it.
        if (task != null && contracts.All(x => x.Id != task.ContractId))
            contracts.Add(new WorkServiceContractChoiceModel { Id = task.ContractId, Number = task.ContractNumber, CounterpartyName = task.CounterpartyName });
        ContractPicker.ItemsSource = contracts;
        // For a new task the lookup compares against a null contract id, so no contract is
        // preselected and the user must pick one before saving.
        ContractPicker.SelectedItem = contracts.FirstOrDefault(x => x.Id == task?.ContractId);

        // The placeholder entry comes first and keeps the default id. It stands for a task with no
        // responsible employee.
        var employees = new List<EmployeeChoiceModel> { new() { Display = "Не назначен" } };
        employees.AddRange(metadata.Employees);
        if (task?.ResponsibleEmployeeId is long employeeId && employees.All(x => x.Id != employeeId))
            employees.Add(new EmployeeChoiceModel { Id = employeeId, Display = task.ResponsibleEmployeeName ?? string.Empty });
        EmployeePicker.ItemsSource = employees;
        // When the task has no responsible employee, the lookup uses id 0. BuildSaveModel turns
        // any id that is not above zero back into null.
        EmployeePicker.SelectedItem = employees.FirstOrDefault(x => x.Id == (task?.ResponsibleEmployeeId ?? 0));
    }

    private void FillForm(WorkServiceTaskDetailsModel? value)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A new task gets a blank model whose start and due dates are today, so the date pickers
        // never start empty.
        var task = value ?? new WorkServiceTaskDetailsModel { StartDate = today, DueDate = today };
        HeaderLabel.Text = value?.Title ?? "Новое задание";
        NumberLabel.Text = value == null ? "Номер сформируется автоматически" : "№ " + value.Number;
        StatusLabel.Text = value?.StatusText ?? "Черновик";
        TypePicker.SelectedIndex = TypeIndex(task.ObligationType);
        TitleEntry.Text = task.Title; SubjectEditor.Text = task.Subject; PurposeEditor.Text = task.Purpose;
        StartDatePicker.Date = task.StartDate.ToDateTime(TimeOnly.MinValue);
        DueDatePicker.Date = task.DueDate.ToDateTime(TimeOnly.MinValue);
        StartConditionsEntry.Text = task.StartConditions;
        WorkResultsEditor.Text = task.WorkResults; TechnicalEditor.Text = task.TechnicalRequirements; SourceFilesEditor.Text = task.SourceFiles;
        ServicesEditor.Text = task.ServicesDescription; ReportingEditor.Text = task.ReportingRequirements; IndicatorsEntry.Text = task.PerformanceIndicators;
        QualityEditor.Text = task.QualityCriteria; StagesEditor.Text = task.Stages; TransferEntry.Text = task.TransferMethod;
        // The invariant culture keeps the day count plain digits, which int.TryParse reads back
        // when saving.
        InspectionDaysEntry.Text = task.InspectionDays.ToString(CultureInfo.InvariantCulture);
        ConfirmationEntry.Text = task.ConfirmationDocuments; AcceptanceEntry.Text = task.AcceptanceCriteria; CorrectionEntry.Text = task.CorrectionProcedure;
        // The total is set first: its TextChanged handler copies it into the work or service amount,
        // which are then set to the stored values.
        TotalAmountEntry.Text = value?.TotalAmount.ToString(CultureInfo.CurrentCulture);
        // For a new task all three amount fields are left empty, so the user has to type the
        // total.
        WorkAmountEntry.Text = value?.WorkAmount.ToString(CultureInfo.CurrentCulture);
        ServiceAmountEntry.Text = value?.ServiceAmount.ToString(CultureInfo.CurrentCulture);
        PaymentTypePicker.SelectedIndex = PaymentIndex(task.PaymentType);
        PaymentTermsEditor.Text = task.PaymentTerms;
        // The due-date switch mirrors whether a payment due date is stored. The picker still gets
        // today's date, so switching it on shows a usable value.
        PaymentDueSwitch.IsToggled = task.PaymentDueDate != null;
        PaymentDuePanel.IsVisible = PaymentDueSwitch.IsToggled;
        PaymentDuePicker.Date = (task.PaymentDueDate ?? today).ToDateTime(TimeOnly.MinValue);
        TaxEntry.Text = task.TaxTerms; ExpensesEntry.Text = task.ReimbursableExpenses;
        IntellectualPropertyEditor.Text = task.IntellectualPropertyTerms; FormatsEntry.Text = task.SourceFormats;
        PreexistingEntry.Text = task.PreexistingComponents; ThirdPartyEntry.Text = task.ThirdPartyMaterials; PortfolioEntry.Text = task.PortfolioPermission;
        CustomerMaterialsEntry.Text = task.CustomerMaterials; DigitalAccessEntry.Text = task.DigitalAccess; ReturnEntry.Text = task.ReturnProcedure;
        SecurityEntry.Text = task.InformationSecurity; SubcontractorsEntry.Text = task.Subcontractors; AdvertisingEditor.Text = task.AdvertisingTerms;
        AdvertisingRewardEntry.Text = task.AdvertisingReward?.ToString(CultureInfo.CurrentCulture);
        AdvertisingBudgetEntry.Text = task.AdvertisingBudget?.ToString(CultureInfo.CurrentCulture);
        AdvertisingBudgetControlEditor.Text = task.AdvertisingBudgetControl; PersonalDataEntry.Text = task.PersonalDataTerms;
        LicensesEntry.Text = task.Licenses; SpecialConditionsEditor.Text = task.SpecialConditions;
        // The label text is always built, but it is shown only when the task has a payable
        // transaction id.
        PaymentStateLabel.IsVisible = value?.PayableTransactionId != null;
        PaymentStateLabel.Text = $"Оплата начислена в бухгалтерии: операция № {value?.PayableTransactionId}";
        // Panels are refreshed here, after the type index is set, so they match the loaded type.
        UpdateTypePanels();
    }

    private void ApplyEditMode()
    {
        // The edit right is checked against the code "WT". Without it the whole editable area is
        // disabled, and saving and stage changes are hidden.
        var edit = AppAccess.CanEdit("WT");
        EditableFields.IsEnabled = edit;
        SaveButton.IsVisible = edit;
        ConfigureNextAction(edit);
        // Documents and stage actions exist only for a saved task.
        var status = _current?.Status;
        DocumentsCard.IsVisible = _current != null;
        // Cancellation is offered for any saved task that is not completed or cancelled.
        CancelTaskButton.IsVisible = edit && _current != null && status is not ("completed" or "cancelled");
        // The act panel depends only on status, so a user without the edit right can still reach
        // the act there.
        ActPanel.IsVisible = status is "acceptance" or "completed";
        DownloadSignedTaskButton.IsVisible = _current?.HasSignedTask == true;
        DownloadSignedActButton.IsVisible = _current?.HasSignedAct == true;
    }

    private void ConfigureNextAction(bool canEdit)
    {
        // A new task has no stage yet, and a user without the edit right cannot change one, so the
        // button is hidden in both cases.
        if (_current == null || !canEdit)
        {
            NextStatusButton.IsVisible = false;
            return;
        }

        NextStatusButton.IsVisible = true;
        // These labels must stay in step with the action codes in NextStatusButton_Clicked. The
        // confirmation dialog quotes this text.
        NextStatusButton.Text = _current.Status switch
        {
            "draft" => "Согласовать задание",
            "agreed" => "Начать исполнение",
            "in_progress" => "Передать на приёмку",
            "acceptance" => "Завершить задание",
            "cancelled" => "Вернуть в черновик",
            _ => string.Empty
        };
        // The status "completed", and any status not listed above, gets an empty label, so the
        // button is hidden.
        NextStatusButton.IsVisible = !string.IsNullOrEmpty(NextStatusButton.Text);
    }

    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        if (_busy || !AppAccess.CanEdit("WT"))
            return;

        // BuildSaveModel has already shown its own alert when it returns null, so the method just
        // stops here.
        var model = BuildSaveModel();
        if (model is null)
            return;

        SetBusy(true);
        try
        {
            var result = await _api.SaveWorkServiceTaskAsync(model);
            await DisplayAlertAsync("Готово", result.Message, "ОК");
            if (result.Id.HasValue)
            {
                // TaskId is set to the new id, so a later OnAppearing parses the id that is
                // already loaded and skips the reload.
                TaskId = result.Id.Value.ToString(CultureInfo.InvariantCulture);
                // The reset makes LoadAsync fetch again even when an existing task keeps its id.
                _loadedId = -1;
                await LoadAsync(result.Id.Value);
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось сохранить", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure shows an alert and returns null. The
    /// alert is not awaited, so it appears while the method has already returned.
    /// </summary>
    private SaveWorkServiceTaskModel? BuildSaveModel()
    {
        if (ContractPicker.SelectedItem is not WorkServiceContractChoiceModel contract)
        {
            _ = DisplayAlertAsync("Проверьте данные", "Выберите действующий договор.", "ОК");
            return null;
        }

        if (string.IsNullOrWhiteSpace(TitleEntry.Text) || string.IsNullOrWhiteSpace(SubjectEditor.Text))
        {
            _ = DisplayAlertAsync("Проверьте данные", "Укажите название и предмет задания.", "ОК");
            return null;
        }

        if (string.IsNullOrWhiteSpace(PaymentTermsEditor.Text) || string.IsNullOrWhiteSpace(TransferEntry.Text))
        {
            _ = DisplayAlertAsync("Проверьте данные", "Укажите порядок оплаты и способ передачи результата.", "ОК");
            return null;
        }

        // A total that fails to parse, or that is zero or negative, is rejected. For example, "0"
        // and "abc" both fail here.
        if (!TryDecimal(TotalAmountEntry.Text, out var total) || total <= 0)
        {
            _ = DisplayAlertAsync("Проверьте данные", "Общая стоимость должна быть больше нуля.", "ОК");
            return null;
        }

        // The day count is parsed with the device culture and must fall within 1 to 60. Both ends
        // are allowed, so "60" passes and "61" fails.
        if (!int.TryParse(InspectionDaysEntry.Text, out var inspectionDays)
            || inspectionDays < 1
            || inspectionDays > 60)
        {
            _ = DisplayAlertAsync("Проверьте данные", "Срок проверки должен быть от 1 до 60 дней.", "ОК");
            return null;
        }

        // With no selection the index is -1, and TypeCode maps it to "service".
        var type = TypeCode(TypePicker.SelectedIndex);
        decimal work = 0;
        decimal service = 0;

        // For a single-type task the total goes entirely to its own amount and the other stays 0,
        // ignoring whatever the hidden amount fields contain.
        if (type == "work")
            work = total;
        else if (type == "service")
            service = total;
        else if (!TryDecimal(WorkAmountEntry.Text, out work)
            || !TryDecimal(ServiceAmountEntry.Text, out service)
            || decimal.Round(work + service, 2) != decimal.Round(total, 2))
        {
            _ = DisplayAlertAsync("Проверьте данные", "Для смешанного задания суммы работ и услуг должны совпадать с общей стоимостью.", "ОК");
            return null;
        }

        // Empty reward or budget fields become null. Negative or unparsable values are rejected.
        if (!TryOptionalDecimal(AdvertisingRewardEntry.Text, out var reward)
            || !TryOptionalDecimal(AdvertisingBudgetEntry.Text, out var budget))
        {
            _ = DisplayAlertAsync("Проверьте данные", "Вознаграждение и рекламный бюджет должны быть неотрицательными числами.", "ОК");
            return null;
        }

        var responsible = EmployeePicker.SelectedItem as EmployeeChoiceModel;
        // Required texts are trimmed. Optional texts go through Clean, so a blank field is sent as
        // null instead of whitespace.
        return new SaveWorkServiceTaskModel
        {
            Id = _current?.Id ?? 0,
            ContractId = contract.Id,
            ResponsibleEmployeeId = responsible?.Id > 0 ? responsible.Id : null,
            ObligationType = type,
            Title = TitleEntry.Text.Trim(),
            Subject = SubjectEditor.Text.Trim(),
            Purpose = Clean(PurposeEditor.Text),
            WorkResults = Clean(WorkResultsEditor.Text),
            ServicesDescription = Clean(ServicesEditor.Text),
            TechnicalRequirements = Clean(TechnicalEditor.Text),
            QualityCriteria = Clean(QualityEditor.Text),
            SourceFiles = Clean(SourceFilesEditor.Text),
            ReportingRequirements = Clean(ReportingEditor.Text),
            PerformanceIndicators = Clean(IndicatorsEntry.Text),
            Stages = Clean(StagesEditor.Text),
            StartDate = DateOnly.FromDateTime(StartDatePicker.Date ?? DateTime.Today),
            DueDate = DateOnly.FromDateTime(DueDatePicker.Date ?? DateTime.Today),
            StartConditions = Clean(StartConditionsEntry.Text),
            TotalAmount = total,
            WorkAmount = work,
            ServiceAmount = service,
            PaymentType = PaymentCodes[Math.Clamp(PaymentTypePicker.SelectedIndex, 0, PaymentCodes.Length - 1)],
            TaxTerms = Clean(TaxEntry.Text),
            PaymentTerms = PaymentTermsEditor.Text.Trim(),
            PaymentDueDate = PaymentDueSwitch.IsToggled
                ? DateOnly.FromDateTime(PaymentDuePicker.Date ?? DateTime.Today)
                : null,
            ReimbursableExpenses = Clean(ExpensesEntry.Text),
            TransferMethod = TransferEntry.Text.Trim(),
            InspectionDays = inspectionDays,
            AcceptanceCriteria = Clean(AcceptanceEntry.Text),
            CorrectionProcedure = Clean(CorrectionEntry.Text),
            ConfirmationDocuments = Clean(ConfirmationEntry.Text),
            IntellectualPropertyTerms = Clean(IntellectualPropertyEditor.Text),
            SourceFormats = Clean(FormatsEntry.Text),
            PreexistingComponents = Clean(PreexistingEntry.Text),
            ThirdPartyMaterials = Clean(ThirdPartyEntry.Text),
            PortfolioPermission = Clean(PortfolioEntry.Text),
            CustomerMaterials = Clean(CustomerMaterialsEntry.Text),
            DigitalAccess = Clean(DigitalAccessEntry.Text),
            ReturnProcedure = Clean(ReturnEntry.Text),
            InformationSecurity = Clean(SecurityEntry.Text),
            Subcontractors = Clean(SubcontractorsEntry.Text),
            AdvertisingTerms = Clean(AdvertisingEditor.Text),
            AdvertisingReward = reward,
            AdvertisingBudget = budget,
            AdvertisingBudgetControl = Clean(AdvertisingBudgetControlEditor.Text),
            PersonalDataTerms = Clean(PersonalDataEntry.Text),
            Licenses = Clean(LicensesEntry.Text),
            SpecialConditions = Clean(SpecialConditionsEditor.Text),
            CompletionSummary = _current?.CompletionSummary,
            AcceptanceNotes = _current?.AcceptanceNotes,
            Version = _current?.Version ?? 0
        };
    }

    /// <summary>
    /// The action code is derived from the loaded status, not from the button text, so a stale
    /// label cannot send a different action.
    /// </summary>
    private async void NextStatusButton_Clicked(object sender, EventArgs e)
    {
        if (_current is null || _busy)
            return;

        var action = _current.Status switch
        {
            "draft" => "agree",
            "agreed" => "start",
            "in_progress" => "acceptance",
            "acceptance" => "complete",
            "cancelled" => "reopen",
            _ => string.Empty
        };
        if (string.IsNullOrEmpty(action))
            return;

        string? comment = null;
        if (action == "acceptance")
        {
            // Only the move to acceptance asks for a result summary. A null result means the
            // prompt was dismissed, while an empty answer goes on and Clean turns it into null.
            comment = await DisplayPromptAsync("Результат исполнения", "Кратко укажите, что передано на приёмку.", "Продолжить", "Отмена", maxLength: 1000);
            if (comment is null)
                return;
        }

        if (!await DisplayAlertAsync("Изменение этапа", $"Выполнить действие «{NextStatusButton.Text}»?", "Да", "Отмена"))
            return;
        await ChangeStatusAsync(action, comment);
    }

    /// <summary>
    /// The reason prompt returns null when it is dismissed. An empty reason is still sent, and
    /// Clean turns it into null.
    /// </summary>
    private async void CancelTaskButton_Clicked(object sender, EventArgs e)
    {
        if (_current is null || _busy)
            return;

        var reason = await DisplayPromptAsync("Отмена задания", "Укажите причину отмены.", "Отменить задание", "Назад", maxLength: 1000);
        if (reason is null)
            return;

        await ChangeStatusAsync("cancel", reason);
    }

    /// <summary>
    /// The loaded version is sent along with the action. After success the page reloads from the
    /// server, so the new status, version and buttons all come from the fresh task.
    /// </summary>
    private async Task ChangeStatusAsync(string action, string? comment)
    {
        if (_current is null)
            return;

        SetBusy(true);
        try
        {
            var result = await _api.ChangeWorkServiceTaskStatusAsync(
                _current.Id,
                new WorkServiceTaskStatusModel
                {
                    Action = action,
                    Comment = Clean(comment),
                    Version = _current.Version
                });
            await DisplayAlertAsync("Готово", result.Message, "ОК");
            _loadedId = -1;
            // _current still holds the task from before the change, so its Id is the one reloaded.
            await LoadAsync(_current.Id);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось изменить этап", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The document type is given by kind, and signed picks the signed copy. The file is written to
    /// a cache folder per task id before the platform is asked to open it.
    /// </summary>
    private async Task DownloadAsync(string kind, bool signed, string title)
    {
        if (_current is null || _busy)
            return;

        SetBusy(true);
        try
        {
            var file = await _api.DownloadWorkServiceTaskDocumentAsync(_current.Id, kind, signed);
            var folder = Path.Combine(FileSystem.CacheDirectory, "WorkServiceTasks", _current.Id.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            // SafeFileName keeps only the file-name part of the server's name and ensures a .pdf
            // ending.
            var path = Path.Combine(folder, SafeFileName(file.FileName));
            await File.WriteAllBytesAsync(path, file.Bytes);
            // When no app opens the file, the saved path is shown so the user can still find it.
            if (!await Launcher.Default.OpenAsync(new OpenFileRequest(title, new ReadOnlyFile(path))))
                await DisplayAlertAsync("Документ сохранён", path, "ОК");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Документ", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Uploading needs a saved task and the edit right. On success the page reloads, so the
    /// signed-copy download buttons reflect the new document.
    /// </summary>
    private async Task UploadAsync(string kind)
    {
        if (_current is null || _busy || !AppAccess.CanEdit("WT"))
            return;

        // The picker is limited to the types in PdfTypes, and its title depends on whether a
        // signed task or a signed act is wanted.
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = kind == "task" ? "Выберите подписанное задание" : "Выберите подписанный акт",
            FileTypes = PdfTypes
        });
        // A dismissed picker returns null, and nothing is sent.
        if (file is null)
            return;

        SetBusy(true);
        try
        {
            var result = await _api.UploadWorkServiceTaskDocumentAsync(_current.Id, kind, file);
            await DisplayAlertAsync("Готово", result.Message, "ОК");
            _loadedId = -1;
            await LoadAsync(_current.Id);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Загрузка документа", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Each handler fixes the document kind, the signed flag and the title used when opening the
    /// file.
    /// </summary>
    private async void DownloadTaskButton_Clicked(object sender, EventArgs e) => await DownloadAsync("task", false, "Задание");
    private async void DownloadSignedTaskButton_Clicked(object sender, EventArgs e) => await DownloadAsync("task", true, "Подписанное задание");
    private async void DownloadActButton_Clicked(object sender, EventArgs e) => await DownloadAsync("act", false, "Акт сдачи-приёмки");
    private async void DownloadSignedActButton_Clicked(object sender, EventArgs e) => await DownloadAsync("act", true, "Подписанный акт");
    private async void UploadTaskButton_Clicked(object sender, EventArgs e) => await UploadAsync("task");
    private async void UploadActButton_Clicked(object sender, EventArgs e) => await UploadAsync("act");

    private void TypePicker_SelectedIndexChanged(object sender, EventArgs e) => UpdateTypePanels();
    private void PaymentDueSwitch_Toggled(object sender, ToggledEventArgs e) => PaymentDuePanel.IsVisible = e.Value;

    /// <summary>
    /// For work-only (index 0) or service-only (index 1) tasks, the typed total is copied into the
    /// matching hidden amount field. For a mixed task the user enters both parts separately.
    /// </summary>
    private void TotalAmountEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (TypePicker.SelectedIndex == 0)
            WorkAmountEntry.Text = e.NewTextValue;
        else if (TypePicker.SelectedIndex == 1)
            ServiceAmountEntry.Text = e.NewTextValue;
    }

    /// <summary>
    /// Called when the type picker changes and at the end of FillForm. Mixed shows both panels plus
    /// the separate amount fields.
    /// </summary>
    private void UpdateTypePanels()
    {
        var type = TypeCode(TypePicker.SelectedIndex);
        WorkPanel.IsVisible = type is "work" or "mixed";
        ServicePanel.IsVisible = type is "service" or "mixed";
        MixedAmountsPanel.IsVisible = type == "mixed";
    }

    private void AdditionalToggleButton_Clicked(object sender, EventArgs e)
    {
        _additionalVisible = !_additionalVisible;
        AdditionalPanel.IsVisible = _additionalVisible;
        AdditionalToggleButton.Text = _additionalVisible ? "Дополнительные условия  ▴" : "Дополнительные условия  ▾";
    }

    /// <summary>
    /// SetBusy disables only the save, next-stage and cancel buttons. The download and upload
    /// handlers rely on their own _busy checks.
    /// </summary>
    private void SetBusy(bool value)
    {
        _busy = value;
        BusyIndicator.IsVisible = value;
        BusyIndicator.IsRunning = value;
        SaveButton.IsEnabled = !value;
        NextStatusButton.IsEnabled = !value;
        CancelTaskButton.IsEnabled = !value;
    }

    /// <summary>
    /// A null or unknown type maps to 1, the service entry, which matches the fallback in TypeCode.
    /// </summary>
    private static int TypeIndex(string? value) => value switch
    {
        "work" => 0,
        "mixed" => 2,
        _ => 1
    };

    private static string TypeCode(int index) => index switch
    {
        0 => "work",
        2 => "mixed",
        _ => "service"
    };

    /// <summary>
    /// A null or unknown payment code selects index 2, the third item in the payment list.
    /// </summary>
    private static int PaymentIndex(string? value)
    {
        var index = Array.IndexOf(PaymentCodes, value);
        return index >= 0 ? index : 2;
    }

    /// <summary>
    /// Tries the device culture first, then treats a comma as a decimal point under the invariant
    /// culture, so "1500,50" parses on an en-US device and "1500.50" on a ru-RU one. Grouping
    /// separators are allowed only by the last attempt, with NumberStyles.Number.
    /// </summary>
    private static bool TryDecimal(string? value, out decimal result) =>
        decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result)
        || decimal.TryParse(value?.Replace(',', '.'), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result)
        || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result);

    /// <summary>
    /// Returns true for a blank value with a null result, and false for text that does not parse or
    /// parses to a negative number. For example, "" gives true and null, "-5" gives false, and
    /// "2,5" gives 2.5.
    /// </summary>
    private static bool TryOptionalDecimal(string? value, out decimal? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        if (!TryDecimal(value, out var parsed) || parsed < 0)
            return false;
        result = parsed;
        return true;
    }

    /// <summary>
    /// Whitespace-only input becomes null, and other input is trimmed. For example, "  abc "
    /// becomes "abc".
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// For example, null gives "Документ.pdf", "report" gives "report.pdf", and "dir/Akt.PDF" gives
    /// "Akt.PDF", because the check on the ending ignores case. Characters the platform forbids in
    /// file names become underscores.
    /// </summary>
    private static string SafeFileName(string? value)
    {
        var name = string.IsNullOrWhiteSpace(value) ? "Документ.pdf" : Path.GetFileName(value);
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf";
    }
}
