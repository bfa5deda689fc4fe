/*
 * A page for entering a new manual accounting operation or viewing a posted one read-only, where a
 * posted one can get documents attached or be reversed. Shell navigation fills OperationId from
 * the "id" query value, and OnAppearing then loads metadata for the mode stored in Preferences.
 * After that the page loads either the operation's details or an empty form. Saving checks the
 * fields required by the chosen type, then posts a CreateAccountingOperationModel. Upload and
 * reversal act on the loaded _details and then reload it. Every server call runs through
 * RunBusyAsync, and width changes re-lay the grids into one to three columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

[QueryProperty(nameof(OperationId), "id")]
public partial class AccountingOperationPage : ContentPage
{
    /// <summary>
    /// WinUI filters by extension, Android by MIME type, and iOS and Mac Catalyst by type
    /// identifier; each allows PDF plus four image formats, and a signed upload is further limited
    /// to PDF.
    /// </summary>
    private static readonly FilePickerFileType AccountingFileTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        [DevicePlatform.WinUI] = [".pdf", ".jpg", ".jpeg", ".png", ".heic", ".webp"],
        [DevicePlatform.Android] = ["application/pdf", "image/jpeg", "image/png", "image/heic", "image/webp"],
        [DevicePlatform.iOS] = ["com.adobe.pdf", "public.jpeg", "public.png", "public.heic", "public.webp"],
        [DevicePlatform.MacCatalyst] = ["com.adobe.pdf", "public.jpeg", "public.png", "public.heic", "public.webp"]
    });

    private readonly ApiServices _api = new();
    /// <summary>
    /// Starts as an empty model, so UpdateVisibleFields has an object to filter categories from
    /// before the server metadata arrives.
    /// </summary>
    private AccountingMetadataModel _metadata = new();
    /// <summary>
    /// Set only while a posted operation is shown; the upload and reverse handlers return early
    /// when it is null.
    /// </summary>
    private AccountingOperationDetailsModel? _details;
    private long? _operationId;
    /// <summary>
    /// Set only after a load finishes without an exception, so a failed load is retried on the next
    /// OnAppearing.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// While true, the type and counterparty selection handlers do nothing, so ClearForm can reset
    /// pickers without rebuilding the layout on every step or overwriting the contract text.
    /// </summary>
    private bool _settingFields;

    public string OperationId
    {
        // Write-only: "15" gives 15, while "abc", "0" or "-3" give null, which opens the page as a
        // new-operation form.
        set => _operationId = long.TryParse(value, out var id) && id > 0 ? id : null;
    }

    public AccountingOperationPage()
    {
        InitializeComponent();
        OperationTypePicker.ItemsSource = AccountingClientValues.ManualOperationTypes.ToList();
        OperationTypePicker.SelectedIndex = 0;
        OperationDatePicker.Date = DateTime.Today;
        DueDatePicker.Date = DateTime.Today.AddDays(7);
        // Android shows the Shell navigation bar and WinUI hides it; other platforms keep the
        // Shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    /// <summary>
    /// Must be async void to override; LoadAsync reports its own errors through RunBusyAsync. The
    /// _loaded check stops a reload when the user returns to this page from another one.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a mode nothing loads and _loaded stays false, so the next appearance tries
        // again.
        var mode = Mode();
        if (mode is null) return;
        await RunBusyAsync(async () =>
        {
            _metadata = await _api.GetAccountingMetadataAsync(mode);
            // Only accounts marked IsMoney are offered; each picker gets its own list instance.
            AccountPicker.ItemsSource = _metadata.Accounts.Where(x => x.IsMoney).ToList();
            DestinationAccountPicker.ItemsSource = _metadata.Accounts.Where(x => x.IsMoney).ToList();
            CounterpartyPicker.ItemsSource = _metadata.Counterparties;
            // Metadata must be in place first, because ShowNewOperation ends in
            // UpdateVisibleFields, which filters _metadata.Categories.
            if (_operationId.HasValue)
                await LoadExistingAsync(mode, _operationId.Value);
            else
                ShowNewOperation();
            _loaded = true;
        });
    }

    private async Task LoadExistingAsync(string mode, long id)
    {
        // A missing operation becomes an exception whose message RunBusyAsync shows, leaving the
        // views unchanged. This method also refreshes the page after an upload or a reversal.
        _details = await _api.GetAccountingOperationAsync(mode, id)
            ?? throw new InvalidOperationException("Операция не найдена.");
        NewOperationView.IsVisible = false;
        ExistingOperationView.IsVisible = true;
        PageTitleLabel.Text = _details.Number;
        PageSubtitleLabel.Text = "Проведённая операция доступна только для просмотра";
        DetailTypeLabel.Text = _details.TypeName;
        DetailAmountLabel.Text = _details.AmountText;
        DetailNumberLabel.Text = _details.Number;
        DetailDateLabel.Text = _details.DateText;
        DetailStatusLabel.Text = _details.StatusName;
        DetailCounterpartyLabel.Text = _details.CounterpartyDisplay;
        DetailSourceLabel.Text = _details.SourceDisplay;
        DetailCategoryLabel.Text = _details.CategoryName ?? "—";
        DetailDescriptionLabel.Text = string.IsNullOrWhiteSpace(_details.Description) ? "Комментарий не указан" : _details.Description;
        DocumentsCollection.ItemsSource = _details.Documents;
        EntriesCollection.ItemsSource = _details.Entries;
        // Reversal is offered only when the server reports CanReverse.
        ReverseButton.IsVisible = _details.CanReverse;
    }

    private void ShowNewOperation()
    {
        // Clearing the id and details makes the Clear button drop any shown posted operation;
        // upload and reverse then do nothing.
        _operationId = null;
        _details = null;
        ExistingOperationView.IsVisible = false;
        NewOperationView.IsVisible = true;
        PageTitleLabel.Text = "Новая операция";
        PageSubtitleLabel.Text = "Заполните только относящиеся к операции поля";
        ClearForm();
    }

    private void ClearForm()
    {
        // The flag is reset in finally, so an exception while resetting cannot leave the handlers
        // muted.
        _settingFields = true;
        try
        {
            OperationTypePicker.SelectedIndex = 0;
            AmountEntry.Text = string.Empty;
            OperationDatePicker.Date = DateTime.Today;
            AccountPicker.SelectedIndex = -1;
            DestinationAccountPicker.SelectedIndex = -1;
            CategoryPicker.SelectedIndex = -1;
            CounterpartyPicker.SelectedIndex = -1;
            ContractEntry.Text = string.Empty;
            DueDateSwitch.IsToggled = false;
            DueDatePicker.Date = DateTime.Today.AddDays(7);
            DescriptionEditor.Text = string.Empty;
        }
        finally
        {
            _settingFields = false;
        }
        // Runs once after the flag is cleared, laying out the fields for the type at index 0.
        UpdateVisibleFields();
    }

    /// <summary>
    /// Checks run in a fixed order: type, amount, source account, destination, counterparty,
    /// category, due date. The first failure shows an alert and returns before any server call.
    /// </summary>
    private async void SaveButton_Clicked(object sender, EventArgs e)
    {
        var mode = Mode();
        if (mode is null) return;
        if (OperationTypePicker.SelectedItem is not AccountingChoiceModel selectedType)
        {
            await DisplayAlertAsync("Проверьте данные", "Выберите вид операции.", "ОК"); return;
        }
        // "1 500,75" parses as 1500.75; "0", "-5" or unparsable text are rejected.
        if (!TryAmount(AmountEntry.Text, out var amount) || amount <= 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Укажите сумму больше нуля.", "ОК"); return;
        }
        var account = AccountPicker.SelectedItem as AccountingAccountModel;
        // Debt types (receivable, payable) are absent from this list, matching
        // UpdateVisibleFields, which hides the account field for them.
        if ((selectedType.Value is "income" or "expense" or "transfer" or "owner_contribution" or "owner_withdrawal" or "opening_balance") && account is null)
        {
            await DisplayAlertAsync("Проверьте данные", "Выберите счёт или кассу.", "ОК"); return;
        }
        var destination = DestinationAccountPicker.SelectedItem as AccountingAccountModel;
        if (selectedType.Value == "transfer")
        {
            if (destination is null)
            {
                await DisplayAlertAsync("Проверьте данные", "Выберите счёт назначения.", "ОК"); return;
            }
            // The account was already required for transfers above, so this compares two real ids.
            if (destination.Id == account?.Id)
            {
                await DisplayAlertAsync("Проверьте данные", "Счета отправления и назначения должны отличаться.", "ОК"); return;
            }
        }
        var counterparty = CounterpartyPicker.SelectedItem as AccountingCounterpartyModel;
        if (selectedType.Value is "receivable" or "payable" && counterparty is null)
        {
            await DisplayAlertAsync("Проверьте данные", "Выберите контрагента.", "ОК"); return;
        }
        var category = CategoryPicker.SelectedItem as AccountingCategoryModel;
        if (selectedType.Value is "income" or "expense" or "receivable" or "payable" && category is null)
        {
            await DisplayAlertAsync("Проверьте данные", "Выберите статью операции.", "ОК"); return;
        }
        var date = DateOnly.FromDateTime(PickerDate(OperationDatePicker));
        // A due date is taken only for debt types (the field is visible) with the switch on. A
        // date of the 10th and a due date of the 5th is rejected.
        var dueDate = DueDateField.IsVisible && DueDateSwitch.IsToggled ? DateOnly.FromDateTime(PickerDate(DueDatePicker)) : (DateOnly?)null;
        if (dueDate.HasValue && dueDate.Value < date)
        {
            await DisplayAlertAsync("Проверьте данные", "Срок оплаты не может быть раньше даты начисления.", "ОК"); return;
        }

        var request = new CreateAccountingOperationModel
        {
            Mode = mode,
            Type = selectedType.Value,
            Amount = amount,
            Date = date,
            AccountId = account?.Id,
            DestinationAccountId = destination?.Id,
            CategoryId = category?.Id,
            CounterpartyId = counterparty?.Id,
            ContractNumber = EmptyToNull(ContractEntry.Text),
            DueDate = dueDate,
            Description = EmptyToNull(DescriptionEditor.Text),
            CreatedBy = Preferences.Get("UserName", string.Empty)
        };
        await RunBusyAsync(async () =>
        {
            var result = await _api.CreateAccountingOperationAsync(request);
            // A failed result becomes an exception that RunBusyAsync shows; the form is cleared
            // only after success, so the user can correct and resend.
            if (!result.Success) throw new InvalidOperationException(result.Message);
            ClearForm();
            await DisplayAlertAsync("Сохранено", $"Операция {result.Number} проведена. Поля очищены.", "ОК");
        });
    }

    private void ClearButton_Clicked(object sender, EventArgs e) => ShowNewOperation();
    private void OperationTypePicker_SelectedIndexChanged(object sender, EventArgs e) { if (!_settingFields) UpdateVisibleFields(); }

    private void UpdateVisibleFields()
    {
        // With nothing selected the layout falls back to the income case.
        var type = (OperationTypePicker.SelectedItem as AccountingChoiceModel)?.Value ?? "income";
        var transfer = type == "transfer";
        var debt = type is "receivable" or "payable";
        var category = type is "income" or "expense" or "receivable" or "payable";
        AccountField.IsVisible = !debt;
        DestinationAccountField.IsVisible = transfer;
        CategoryField.IsVisible = category;
        CounterpartyField.IsVisible = debt;
        ContractField.IsVisible = debt;
        DueDateField.IsVisible = debt;
        AccountLabel.Text = transfer ? "Откуда перевести" : "Счёт или касса";
        // Expense and payable take expense categories; every other type takes income categories,
        // e.g. receivable shows income ones. The category choice is cleared on each type change.
        var direction = type is "expense" or "payable" ? "expense" : "income";
        CategoryPicker.ItemsSource = _metadata.Categories.Where(x => string.Equals(x.Direction, direction, StringComparison.OrdinalIgnoreCase)).ToList();
        CategoryPicker.SelectedIndex = -1;
        OperationHelpLabel.Text = type switch
        {
            "income" => "Фактическое поступление денег, не связанное с уже созданным начислением.",
            "expense" => "Фактическое списание денег: закупка, доставка, реклама, налог и другое.",
            "transfer" => "Перемещение между своими счетами не считается доходом или расходом.",
            "receivable" => "Фиксирует долг контрагента перед вами. Оплату внесите затем во взаиморасчётах.",
            "payable" => "Фиксирует ваш долг перед контрагентом. Оплату внесите затем во взаиморасчётах.",
            "owner_contribution" => "Личные средства владельца увеличивают деньги, но не являются доходом бизнеса.",
            "owner_withdrawal" => "Вывод владельцем денег не является расходом бизнеса.",
            "opening_balance" => "Используйте один раз для ввода фактического остатка при начале учёта.",
            _ => "Заполните поля операции."
        };
        // Visibility just changed, so the reference grid is re-packed. Before the first layout the
        // width is not positive, and AccountingOperationPage_SizeChanged arranges it later.
        if (Width > 0) ArrangeVisibleGrid(ReferenceFieldsGrid, Width < 700 ? 1 : 2);
    }

    private void CounterpartyPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_settingFields || CounterpartyPicker.SelectedItem is not AccountingCounterpartyModel counterparty) return;
        // Selecting a counterparty replaces the contract text with its stored number, or clears it
        // when none is stored.
        ContractEntry.Text = counterparty.ContractNumber ?? string.Empty;
    }

    /// <summary>
    /// The picker's value is ignored on save while the switch is off, because dueDate is then null.
    /// </summary>
    private void DueDateSwitch_Toggled(object sender, ToggledEventArgs e) => DueDatePicker.IsEnabled = e.Value;

    private async void UploadDocumentButton_Clicked(object sender, EventArgs e)
    {
        // Files attach only to a posted operation that is currently loaded.
        if (_details is null) return;
        var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Выберите документ", FileTypes = AccountingFileTypes });
        if (file is null) return;
        var choice = await DisplayActionSheetAsync("Вид документа", "Отмена", null, "Обычный документ", "Подписанный документ");
        // Cancelling or dismissing the sheet gives a value outside both choices, so the upload
        // stops.
        if (choice is not ("Обычный документ" or "Подписанный документ")) return;
        var isSigned = choice == "Подписанный документ";
        // The signed-PDF rule checks only the file name's extension, case-insensitively.
        if (isSigned && !string.Equals(Path.GetExtension(file.FileName), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlertAsync("Неверный формат", "Подписанный документ загружается только в PDF.", "ОК"); return;
        }
        var kindChoice = await DisplayActionSheetAsync("Что загружаем", "Отмена", null, "Счёт", "Чек", "Акт", "Накладная", "Другое");
        // The chosen Russian label is sent as the document kind as it stands.
        if (string.IsNullOrWhiteSpace(kindChoice) || kindChoice == "Отмена") return;
        var mode = Mode();
        if (mode is null) return;
        await RunBusyAsync(async () =>
        {
            await _api.UploadAccountingDocumentAsync(mode, _details.Id, kindChoice, isSigned, file);
            // Reloading fills DocumentsCollection with the updated list from the server.
            await LoadExistingAsync(mode, _details.Id);
        });
    }

    private async void ReverseButton_Clicked(object sender, EventArgs e)
    {
        if (_details is null) return;
        var reason = await DisplayPromptAsync("Отмена операции", "Укажите причину. Исходная запись сохранится, а система создаст обратную проводку.", "Отменить операцию", "Назад", "Причина отмены", maxLength: 300);
        // Cancel returns null and a blank reason is refused, so nothing is sent without a reason
        // of up to 300 characters.
        if (string.IsNullOrWhiteSpace(reason)) return;
        var mode = Mode();
        if (mode is null) return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.ReverseAccountingOperationAsync(mode, _details.Id, reason, Preferences.Get("UserName", string.Empty));
            if (!result.Success) throw new InvalidOperationException(result.Message);
            // The reload shows the new status and refreshes CanReverse for the reverse button.
            await LoadExistingAsync(mode, _details.Id);
        });
    }

    /// <summary>
    /// Callers never see an exception: any failure becomes an alert with its message. The overlay
    /// and indicator are cleared in finally on both paths.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        LoadingOverlay.IsVisible = true;
        BusyIndicator.IsRunning = true;
        try { await action(); }
        catch (Exception ex) { await DisplayAlertAsync("Бухгалтерия", ex.Message, "ОК"); }
        finally { BusyIndicator.IsRunning = false; LoadingOverlay.IsVisible = false; }
    }

    private void AccountingOperationPage_SizeChanged(object sender, EventArgs e)
    {
        // At widths of 700 or less than 1000, e.g. 800, the side margin is 8, the container is 784
        // wide and the main grid has 3 columns. At 1300 the margin is 20, and 1260 is capped at
        // 1120.
        if (Width <= 0) return;
        var compact = Width < 700;
        var side = Width >= 1000 ? 20.0 : 8.0;
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - side * 2, 0), 1120);
        PageContainer.Padding = compact ? new Thickness(8, 8, 8, 22) : new Thickness(12, 10, 12, 24);
        ArrangeGrid(MainFieldsGrid, compact ? 1 : 3);
        ArrangeVisibleGrid(ReferenceFieldsGrid, compact ? 1 : 2);
        ArrangeGrid(DetailGrid, compact ? 1 : 3);
        ArrangeGrid(ActionButtonsGrid, compact ? 1 : 2);
    }

    private string? Mode()
    {
        var mode = Preferences.Get("UserMode", string.Empty);
        if (!string.IsNullOrWhiteSpace(mode)) return mode;
        // Not awaited: callers stop on null while the alert is shown.
        _ = DisplayAlertAsync("Бухгалтерия", "Не выбран режим работы приложения.", "ОК");
        return null;
    }

    /// <summary>
    /// Commas become dots and the invariant culture reads the result, so "12,50" and "12.50" are
    /// both 12.5 on any device culture; the spaces of a grouped "1 500" are dropped.
    /// </summary>
    private static bool TryAmount(string? value, out decimal amount) =>
        decimal.TryParse(string.Concat((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c))).Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount);

    /// <summary>
    /// A null picker date falls back to today.
    /// </summary>
    private static DateTime PickerDate(DatePicker picker) => picker.Date ?? DateTime.Today;

    /// <summary>
    /// Whitespace-only text becomes null; other text is sent trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Hidden children keep a cell here, unlike ArrangeVisibleGrid.
    /// </summary>
    private static void ArrangeGrid(Grid grid, int columns) => Arrange(grid, columns, grid.Children.ToList());

    /// <summary>Hidden fields take no cell, so the visible ones close up in reading order.</summary>
    private static void ArrangeVisibleGrid(Grid grid, int columns) =>
        Arrange(grid, columns, grid.Children.Where(x => x is VisualElement { IsVisible: true }).ToList());

    /// <summary>
    /// Lays children out row by row in star-width columns with auto-height rows. Five children in 2
    /// columns need (5 + 1) / 2 = 3 rows, and child index 4 goes to row 2, column 0.
    /// </summary>
    private static void Arrange(Grid grid, int columns, IList<IView> children)
    {
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // At least one row is kept even with no children. Callers pass 1 to 3 columns, so the
        // division is never by zero.
        for (var i = 0; i < Math.Max(1, (children.Count + columns - 1) / columns); i++) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < children.Count; i++)
        {
            Grid.SetRow((BindableObject)children[i], i / columns);
            Grid.SetColumn((BindableObject)children[i], i % columns);
        }
    }

    private static string SafeFileName(string name)
    {
        name = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(name) ? "Документ" : name;
    }
}
