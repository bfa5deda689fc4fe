/*
 * Code-behind for an employee card page that loads one employee and fills an editable form. On
 * each appearance it parses the "id" query value and fetches metadata, plus the employee when the
 * id is nonzero, through ApiServices. It then fills the tab-access list and the fields, and
 * applies the "EM" edit permission. Picker and switch handlers recompute which panels are visible
 * through UpdateConditionalPanels and UpdateModeManagement. Both read the loaded employee in
 * _current and the stored "UserMode" and "UserID" preferences. Static helpers convert status codes
 * to picker indexes and back, and normalize entered text and numbers.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Collections.ObjectModel;
using System.Globalization;

namespace BrireLor;

[QueryProperty(nameof(EmployeeId), "id")]
public partial class EmployeePage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// The constructor binds this as the items source of AccessList, so Clear and Add in FillAccess
    /// update the layout directly.
    /// </summary>
    private readonly ObservableCollection<TabAccessSelectionModel> _access = [];
    private EmployeeMetadataModel? _metadata;
    private EmployeeDetailsModel? _current;
    private bool _busy;
    /// <summary>
    /// Starts at -1 and is set to the requested id only after every load step succeeds.
    /// </summary>
    private long _loadedId = -1;

    /// <summary>
    /// The preference is read on every access, so a change to the stored mode takes effect at the
    /// next panel update.
    /// </summary>
    private bool IsWorkMode =>
        string.Equals(Preferences.Default.Get("UserMode", string.Empty), "work", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shell sets this from the "id" query parameter; missing or non-numeric text makes OnAppearing
    /// load id 0, a new employee.
    /// </summary>
    public string? EmployeeId { get; set; }

    public EmployeePage()
    {
        InitializeComponent();
        BindableLayout.SetItemTemplate(AccessList, new DataTemplate(CreateTabAccessItem));
        BindableLayout.SetItemsSource(AccessList, _access);

        // Order matters: StatusIndex and StatusCode map indexes 0 to 3 to these entries, and index
        // 3 is treated as dismissed throughout.
        StatusPicker.ItemsSource = new List<string> { "Работает", "В отпуске", "На больничном", "Уволен" };
        // FillForm selects index 1 only for "part_time" and "hourly" respectively, otherwise 0.
        EmploymentPicker.ItemsSource = new List<string> { "Полная занятость", "Неполная занятость" };
        SalaryTypePicker.ItemsSource = new List<string> { "Оклад за месяц", "Почасовая оплата" };
        PassportIssueDatePicker.MaximumDate = DateTime.Today;

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    /// <summary>
    /// Runs every time the page appears, so returning to it reloads from the server and replaces
    /// unsaved form input; LoadAsync catches its own exceptions.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadAsync(long.TryParse(EmployeeId, out var value) ? value : 0);
    }

    private async Task LoadAsync(long id)
    {
        // Disables the save and mode buttons while the requests run; the finally block re-enables
        // them even after an error.
        SetBusy(true);
        try
        {
            _metadata = await _api.GetEmployeeMetadataAsync();
            // Id 0 skips the employee request and leaves _current null, which FillForm renders as
            // a new employee.
            _current = id == 0 ? null : await _api.GetEmployeeAsync(id);
            FillAccess(_metadata, _current);
            FillForm(_current);
            _loadedId = id;
            ApplyEditMode();
        }
        catch (Exception ex)
        {
            // After a failure _loadedId keeps its previous value.
            await DisplayAlertAsync("Сотрудник", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void FillAccess(EmployeeMetadataModel metadata, EmployeeDetailsModel? employee)
    {
        // ToDictionary throws on tab codes that repeat when case is ignored; LoadAsync turns that
        // into an alert.
        var assigned = (employee?.TabAccess ?? [])
            .ToDictionary(x => x.Code, x => x.Level, StringComparer.OrdinalIgnoreCase);
        _access.Clear();
        foreach (var tab in metadata.ApplicationTabs.OrderBy(x => x.SortOrder))
        {
            // Tabs without an assigned level get 0; for example an assigned entry {"EM": 2} gives
            // the tab "em" index 2.
            _access.Add(new TabAccessSelectionModel
            {
                Code = tab.Code,
                Name = tab.Name,
                Group = tab.Group,
                SelectedIndex = assigned.GetValueOrDefault(tab.Code)
            });
        }
    }

    /// <summary>
    /// With a null value, the dates fall back to today and the birth date to 1990-01-01 with its
    /// switch off. The rate falls back to 1 and the salary to 0. The password is always cleared.
    /// </summary>
    private void FillForm(EmployeeDetailsModel? value)
    {
        HeaderLabel.Text = value?.FullName ?? "Новый сотрудник";
        NumberLabel.Text = value == null ? "Табельный номер появится после сохранения" : value.EmployeeNumber;
        FullNameEntry.Text = value?.FullName; PositionEntry.Text = value?.Position; DepartmentEntry.Text = value?.Department;
        StatusPicker.SelectedIndex = StatusIndex(value?.Status);
        HireDatePicker.Date = (value?.HireDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        DismissalDatePicker.Date = (value?.DismissalDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        BirthDateSwitch.IsToggled = value?.BirthDate != null;
        BirthDatePicker.Date = (value?.BirthDate ?? new DateOnly(1990, 1, 1)).ToDateTime(TimeOnly.MinValue);
        PhoneEntry.Text = value?.Phone; EmailEntry.Text = value?.Email; AddressEntry.Text = value?.Address;
        PassportSeriesEntry.Text = value?.PassportSeries; PassportNumberEntry.Text = value?.PassportNumber;
        PassportIssueDatePicker.Date = (value?.PassportIssueDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
        PassportIssuedByEditor.Text = value?.PassportIssuedBy; PassportDepartmentCodeEntry.Text = value?.PassportDepartmentCode;
        BirthPlaceEntry.Text = value?.BirthPlace; RegistrationAddressEditor.Text = value?.RegistrationAddress;
        InnEntry.Text = value?.Inn; SnilsEntry.Text = value?.Snils;
        EmploymentPicker.SelectedIndex = value?.EmploymentFormat == "part_time" ? 1 : 0;
        // Written in the current culture so that the first TryDecimal attempt can read it back.
        RateEntry.Text = (value?.WorkRate ?? 1m).ToString(CultureInfo.CurrentCulture);
        SalaryTypePicker.SelectedIndex = value?.SalaryType == "hourly" ? 1 : 0;
        SalaryEntry.Text = (value?.SalaryAmount ?? 0m).ToString(CultureInfo.CurrentCulture);
        NotesEditor.Text = value?.Notes;
        ApplicationAccessSwitch.IsToggled = value?.HasApplicationAccess == true;
        LoginEntry.Text = value?.ProfileLogin; PasswordEntry.Text = string.Empty;
        UpdateModeManagement();
        UpdateConditionalPanels();
    }

    private void ApplyEditMode()
    {
        // The same "EM" check gates the access switch and mode management elsewhere.
        var edit = BrireLor.Models.AppAccess.CanEdit("EM");
        FormFields.IsEnabled = edit;
        SaveButton.IsVisible = edit;
        ModeLabel.Text = edit ? "Редактирование" : "Только просмотр";
        ApplicationAccessCard.IsVisible = IsWorkMode;
        UpdateModeManagement();
    }

    private void StatusPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Forcing the switch off fires its Toggled handler, which recomputes the panels before the
        // call below does so again.
        if (StatusPicker.SelectedIndex == 3) ApplicationAccessSwitch.IsToggled = false;
        UpdateConditionalPanels();
    }
    private void BirthDateSwitch_Toggled(object sender, ToggledEventArgs e) => UpdateConditionalPanels();
    private void ApplicationAccessSwitch_Toggled(object sender, ToggledEventArgs e) => UpdateConditionalPanels();

    private void UpdateConditionalPanels()
    {
        var dismissed = StatusPicker.SelectedIndex == 3;
        // Also applies to loaded data, so a dismissed employee never shows application access as
        // on.
        if (dismissed && ApplicationAccessSwitch.IsToggled) ApplicationAccessSwitch.IsToggled = false;
        DismissalPanel.IsVisible = dismissed;
        BirthDatePanel.IsVisible = BirthDateSwitch.IsToggled;
        AccessPanel.IsVisible = IsWorkMode && ApplicationAccessSwitch.IsToggled;
        ApplicationAccessSwitch.IsEnabled = IsWorkMode && !dismissed && BrireLor.Models.AppAccess.CanEdit("EM");
        UpdateModeManagement();
    }

    private void UpdateModeManagement()
    {
        var currentUserId = Preferences.Default.Get("UserID", string.Empty);
        // The preference defaults to an empty string, so a missing profile id (null) never counts
        // as the current user.
        var isCurrentUser =
            _current?.ProfileId?.ToString(CultureInfo.InvariantCulture) == currentUserId;
        var mode = _current?.AccessMode;
        var canAdminister =
            IsWorkMode &&
            BrireLor.Models.AppAccess.CanEdit("EM") &&
            ApplicationAccessSwitch.IsToggled &&
            _current?.ProfileId != null;
        ModeManagementPanel.IsVisible =
            canAdminister && (mode == "work" || mode == "test") && !isCurrentUser;
        // Also returns for a new employee, since a null _current has no mode, which is why the
        // dereference below cannot hit null.
        if (mode != "work" && mode != "test")
            return;
        var working = _current!.AccessMode == "work";
        AccessModeLabel.Text = working ? "Рабочая база" : "Тестовая база — обучение";
        ModeChangeButton.Text = working
            ? "Вернуть в тестовый режим"
            : "Допустить к рабочей базе";
        ModeChangeButton.BackgroundColor = Color.FromArgb(working ? "#F6D0CC" : "#A7DFBA");
    }

    /// <summary>
    /// Also stores the flag in _busy alongside the visual state.
    /// </summary>
    private void SetBusy(bool value) { _busy = value; BusyIndicator.IsVisible = value; BusyIndicator.IsRunning = value; SaveButton.IsEnabled = !value; ModeChangeButton.IsEnabled = !value; }
    /// <summary>
    /// Null or unknown codes fall to index 0, which StatusCode maps back to "active".
    /// </summary>
    private static int StatusIndex(string? value) => value switch { "vacation" => 1, "sick_leave" => 2, "dismissed" => 3, _ => 0 };
    private static string StatusCode(int index) => index switch { 1 => "vacation", 2 => "sick_leave", 3 => "dismissed", _ => "active" };
    /// <summary>
    /// If the current culture rejects the text, commas become dots and it is parsed again with the
    /// invariant culture. For example, "0.5" under a comma culture gives 0.5. Group separators are
    /// allowed only by the last attempt, so "0,5" under a point culture gives 0.5, not 5.
    /// </summary>
    private static bool TryDecimal(string? value, out decimal result) => decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out result) || decimal.TryParse(value?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result) || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result);
    /// <summary>
    /// Returns null for null, empty or whitespace-only input; otherwise returns the trimmed text.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// For example "+7 (900) 123" gives "7900123"; text with no digits gives null rather than an
    /// empty string.
    /// </summary>
    private static string? DigitsOnly(string? value) { var text = Clean(value); if (text == null) return null; var digits = new string(text.Where(char.IsDigit).ToArray()); return digits.Length == 0 ? null : digits; }
}
