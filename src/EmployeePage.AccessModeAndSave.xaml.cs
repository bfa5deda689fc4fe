/*
 * Two click handlers for the employee page, which share the _busy guard and SetBusy, the edit
 * right checked with AppAccess.CanEdit("EM"), and _current as the employee last loaded.
 * ToggleAccess_Clicked asks for confirmation, then sends a change between the "work" and "test"
 * access modes. Save_Clicked validates the form, builds a SaveEmployeeModel and sends it. After a
 * successful call, each handler sets _loadedId to -1 and then calls LoadAsync. When the saved
 * employee is the signed-in user, the user's profile is fetched again and the shell's tab access
 * is reapplied.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Globalization;

namespace BrireLor;

public partial class EmployeePage : ContentPage
{
    private async void ToggleAccess_Clicked(object? sender, EventArgs e)
    {
        // The handler does nothing when the page is busy, not in work mode or lacks the "EM" edit
        // right. It also does nothing when no employee is loaded, the employee has no ProfileId,
        // or the access mode is blank.
        if (_busy || !IsWorkMode || !AppAccess.CanEdit("EM") || _current?.ProfileId is null || string.IsNullOrWhiteSpace(_current.AccessMode)) return;
        var current = _current.AccessMode;
        // Only "work" maps to "test"; any other mode, such as "test", targets "work".
        var target = current == "work" ? "test" : "work";
        var isWork = target == "work";
        // A cancel returns before SetBusy, so no request is sent.
        if (!await DisplayAlertAsync(
                isWork ? "Допуск к рабочей базе" : "Возврат в тестовый режим",
                isWork
                    ? "Сотрудник получит доступ к рабочей базе в пределах назначенных прав. Все его открытые тестовые сеансы прекратят работать. Продолжить?"
                    : "Доступ сотрудника к рабочей базе будет прекращён. Он сможет работать только с тестовой базой. Продолжить?",
                isWork ? "Допустить" : "Переключить",
                "Отмена")) return;

        SetBusy(true);
        try
        {
            // The request carries the mode and Version as they were loaded into _current, not
            // values re-read from the server.
            var result = await _api.ChangeEmployeeAccessModeAsync(_current.Id, new ChangeEmployeeAccessModeModel
            {
                CurrentMode = current,
                TargetMode = target,
                Version = _current.Version
            });
            await DisplayAlertAsync("Готово", result.Message, "ОК");
            _loadedId = -1;
            await LoadAsync(_current.Id);
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Не удалось изменить режим", ex.Message, "ОК");
        }
        finally
        {
            // The finally block clears the busy state after a success, a failed request or an
            // error alert.
            SetBusy(false);
        }
    }

    private async void Save_Clicked(object? sender, EventArgs e)
    {
        // Unlike the access toggle, saving does not require IsWorkMode.
        if (_busy || !AppAccess.CanEdit("EM")) return;
        if (string.IsNullOrWhiteSpace(FullNameEntry.Text) || string.IsNullOrWhiteSpace(PositionEntry.Text))
        {
            await DisplayAlertAsync("Проверьте данные", "Укажите ФИО и должность сотрудника.", "ОК");
            return;
        }

        // The rate must lie in (0, 1]. For example, 0.5 passes, while 0 and 1.25 are rejected, and
        // so is text that TryDecimal cannot parse.
        if (!TryDecimal(RateEntry.Text, out var rate) || rate <= 0 || rate > 1)
        {
            await DisplayAlertAsync("Проверьте данные", "Ставка должна быть больше 0 и не больше 1.", "ОК");
            return;
        }

        // A salary of zero is accepted; only negative or unparsable values are rejected.
        if (!TryDecimal(SalaryEntry.Text, out var salary) || salary < 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Проверьте оклад или почасовую ставку.", "ОК");
            return;
        }

        var passportSeries = DigitsOnly(PassportSeriesEntry.Text);
        var passportNumber = DigitsOnly(PassportNumberEntry.Text);
        var departmentCode = DigitsOnly(PassportDepartmentCodeEntry.Text);
        // Filling any one passport-related field, including birth place or registration address,
        // makes the full passport block required.
        var hasPassport = passportSeries is not null || passportNumber is not null || !string.IsNullOrWhiteSpace(PassportIssuedByEditor.Text)
                          || departmentCode is not null || !string.IsNullOrWhiteSpace(BirthPlaceEntry.Text)
                          || !string.IsNullOrWhiteSpace(RegistrationAddressEditor.Text);
        // A null series or number fails here, because a null ?.Length is never equal to 4 or 6.
        // The department code may be absent, but if given it must have exactly 6 digits.
        if (hasPassport && (passportSeries?.Length != 4 || passportNumber?.Length != 6 || string.IsNullOrWhiteSpace(PassportIssuedByEditor.Text)
                            || (departmentCode is not null && departmentCode.Length != 6)))
        {
            await DisplayAlertAsync("Проверьте паспорт",
                "Укажите серию из 4 цифр, номер из 6 цифр и кем выдан паспорт. Код подразделения, если он указан, должен содержать 6 цифр.", "ОК");
            return;
        }

        var status = StatusCode(StatusPicker.SelectedIndex);
        // With no loaded employee, Id and Version are 0. A picker with no date falls back to
        // today. Picker index 1 selects part_time or hourly; any other index gives full_time or
        // monthly. A department code of 123456 is sent as 123-456. Only tabs with SelectedIndex >
        // 0 are sent, and that index becomes the access level.
        var model = new SaveEmployeeModel
        {
            Id = _current?.Id ?? 0,
            FullName = FullNameEntry.Text.Trim(),
            Position = PositionEntry.Text.Trim(),
            Department = Clean(DepartmentEntry.Text),
            Status = status,
            HireDate = DateOnly.FromDateTime(HireDatePicker.Date ?? DateTime.Today),
            DismissalDate = status == "dismissed" ? DateOnly.FromDateTime(DismissalDatePicker.Date ?? DateTime.Today) : null,
            BirthDate = BirthDateSwitch.IsToggled ? DateOnly.FromDateTime(BirthDatePicker.Date ?? DateTime.Today) : null,
            Phone = Clean(PhoneEntry.Text),
            Email = Clean(EmailEntry.Text),
            Address = Clean(AddressEntry.Text),
            PassportSeries = passportSeries,
            PassportNumber = passportNumber,
            PassportIssueDate = hasPassport ? DateOnly.FromDateTime(PassportIssueDatePicker.Date ?? DateTime.Today) : null,
            PassportIssuedBy = hasPassport ? Clean(PassportIssuedByEditor.Text) : null,
            PassportDepartmentCode = hasPassport && departmentCode?.Length == 6 ? departmentCode[..3] + "-" + departmentCode[3..] : null,
            BirthPlace = hasPassport ? Clean(BirthPlaceEntry.Text) : null,
            RegistrationAddress = hasPassport ? Clean(RegistrationAddressEditor.Text) : null,
            Inn = Clean(InnEntry.Text),
            Snils = Clean(SnilsEntry.Text),
            EmploymentFormat = EmploymentPicker.SelectedIndex == 1 ? "part_time" : "full_time",
            WorkRate = rate,
            SalaryType = SalaryTypePicker.SelectedIndex == 1 ? "hourly" : "monthly",
            SalaryAmount = salary,
            Notes = Clean(NotesEditor.Text),
            ApplicationAccess = ApplicationAccessSwitch.IsToggled,
            Login = Clean(LoginEntry.Text),
            NewPassword = string.IsNullOrEmpty(PasswordEntry.Text) ? null : PasswordEntry.Text,
            TabAccess = _access.Where(x => x.SelectedIndex > 0)
                .Select(x => new TabAccessAssignmentModel { Code = x.Code, Level = x.SelectedIndex }).ToList(),
            Version = _current?.Version ?? 0
        };
        // The profile id is formatted with the invariant culture so that it can be compared as a
        // string with the stored "UserID" preference. The check is made before the save.
        var editingOwnProfile = _current?.ProfileId?.ToString(CultureInfo.InvariantCulture) == Preferences.Default.Get("UserID", string.Empty);
        var changingOwnPassword = editingOwnProfile && !string.IsNullOrWhiteSpace(model.NewPassword);

        SetBusy(true);
        try
        {
            var result = await _api.SaveEmployeeAsync(model);
            await DisplayAlertAsync("Готово", result.Message, "ОК");
            _ = changingOwnPassword;
            // A returned Id replaces EmployeeId, so a newly created employee is reloaded under its
            // new id.
            if (result.Id is not null)
            {
                EmployeeId = result.Id.Value.ToString(CultureInfo.InvariantCulture);
                _loadedId = -1;
                await LoadAsync(result.Id.Value);
            }
            if (editingOwnProfile)
            {
                // The account that was just edited is the authenticated user.
                // Refresh the effective permissions so the sidebar does not show
                // tabs that the server no longer grants after a profile change.
                var profile = await _api.GetCurrentProfileAsync();
                // If no profile comes back, the stored profile and the shell's tabs are left
                // unchanged.
                if (profile is not null)
                {
                    await AuthTokenStore.UpdateProfileAsync(profile);
                    (Shell.Current as AppShell)?.ApplyApplicationAccess();
                }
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
}
