/*
 * Gathers a counterparty's details on a form and saves them through ApiServices. The save handler
 * validates the pickers and the name, reads the "UserMode" preference and builds a
 * ContragentsModel from the trimmed fields. It then takes one of two paths. A transport company is
 * only registered, and the returned ID is shown. Any other counterparty goes to NewSkladAsync, and
 * the returned PDF bytes are written to a new cache folder and opened with the system launcher.
 * The _isSaving and _isCreated flags are shared by the save, clear and back-button handlers to
 * block repeat submissions and leaving the page mid-request.
 */
using BrireLor.Models;
using BrireLor.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrireLor;

public partial class AddSklad : ContentPage
{
    /// <summary>
    /// True while a save is in progress. The save and clear handlers and OnBackButtonPressed check
    /// it so none of them act mid-request.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set once the server has accepted a record. While it is true, further save clicks are ignored
    /// and the finally block keeps the form disabled. Both success paths reset it after clearing
    /// the form, so it stays true only if a later step throws.
    /// </summary>
    private bool _isCreated;
    private readonly ApiServices _apiServices = new();
    public AddSklad()
    {
        InitializeComponent();

        // Android shows the shell navigation bar for its back button, WinUI hides it, and other
        // platforms keep the default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);  // обычная кнопка назад
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }
    /// <summary>
    /// Blank or whitespace-only input becomes null, so the model carries null rather than an empty
    /// string. For example, "  123 " becomes "123".
    /// </summary>
    private static string? GetText(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
    /// <summary>
    /// Starts from the element itself, so the element is returned if it is already a T. Returns
    /// null when no ancestor matches.
    /// </summary>
    private T FindParent<T>(Element element)
    where T : Element
    {
        while (element != null)
        {
            if (element is T parent)
                return parent;

            element = element.Parent;
        }

        return null;
    }
    /// <summary>
    /// Shrinks the nearest enclosing Border to 0.96 scale over 80 ms as press feedback, and
    /// OnReleased restores 1.0. Buttons with no Border ancestor are left alone.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var card = FindParent<Border>(button);

            if (card != null)
            {
                await card.ScaleToAsync(0.96, 80, Easing.CubicOut);
            }
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var card = FindParent<Border>(button);

            if (card != null)
            {
                await card.ScaleToAsync(1.0, 80, Easing.CubicOut);
            }
        }
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, showing an alert and focusing the control
    /// at fault. A contract type is required only for non-transport counterparties. A "Комиссия"
    /// contract also requires the type to be "ИП" or "ООО".
    /// </summary>
    private async Task<bool> ValidateAsync()
    {
        if (TypePicker.SelectedItem is not string)
        {
            await DisplayAlert("Проверьте данные", "Выберите тип контрагента.", "OK");
            TypePicker.Focus();
            return false;
        }

        if (string.IsNullOrWhiteSpace(NameEntry.Text))
        {
            await DisplayAlert("Проверьте данные", "Введите наименование или ФИО контрагента.", "OK");
            NameEntry.Focus();
            return false;
        }

        if (!IsTransportCompanySwitch.IsToggled && ContractTypePicker.SelectedItem is not string)
        {
            await DisplayAlert("Проверьте данные", "Выберите вид договора.", "OK");
            ContractTypePicker.Focus();
            return false;
        }

        if (!IsTransportCompanySwitch.IsToggled &&
            ContractTypePicker.SelectedItem?.ToString() == "Комиссия" &&
            TypePicker.SelectedItem?.ToString() is not ("ИП" or "ООО"))
        {
            await DisplayAlert("Проверьте данные", "Для договора комиссии выберите ИП или ООО.", "OK");
            TypePicker.Focus();
            return false;
        }
        return true;
    }

    /// <summary>
    /// A transport company gets a fixed contract type, the externally entered contract number and
    /// date, and no contract city. Any other counterparty gets the picked contract type and city,
    /// and a null contract number and date.
    /// </summary>
    private ContragentsModel CreateModel()
    {
        return new ContragentsModel
        {
            type = TypePicker.SelectedItem?.ToString(),
            name = GetText(NameEntry.Text),
            inn = GetText(INNEntry.Text),
            ogrn = GetText(OgrnEntry.Text),
            kpp = GetText(KppEntry.Text),
            isnpd = IsNpdSwitch.IsToggled,
            is_transport_company = IsTransportCompanySwitch.IsToggled,
            postalcode = GetText(PostalCodeEntry.Text),
            region = GetText(RegionEntry.Text),
            city = GetText(CityEntry.Text),
            street = GetText(StreetEntry.Text),
            building = GetText(BuildingEntry.Text),
            office = GetText(OfficeEntry.Text),
            postaladdress = GetText(PostalAddressEntry.Text),
            phone = GetText(PhoneEntry.Text),
            email = GetText(EmailEntry.Text),
            contracttype = IsTransportCompanySwitch.IsToggled
                ? "Услуги/подряд"
                : ContractTypePicker.SelectedItem?.ToString(),
            contractcity = IsTransportCompanySwitch.IsToggled
                ? null
                : GetText(ContractCityEntry.Text),
            contract = IsTransportCompanySwitch.IsToggled
                ? GetText(ExternalContractNumberEntry.Text)
                : null,
            contractdate = IsTransportCompanySwitch.IsToggled
                ? GetText(ExternalContractDateEntry.Text)
                : null,
            signatory = GetText(SignatoryEntry.Text),
            signatoryposition = GetText(SignatoryPositionEntry.Text),
            docum = GetText(DocumEntry.Text),
            bankname = GetText(BankNameEntry.Text),
            bankaccount = GetText(BankAccountEntry.Text),
            bik = GetText(BikEntry.Text),
            correspondentaccount = GetText(CorrespondentAccountEntry.Text),
            comment = GetText(CommentEditor.Text)
        };
    }

    /// <summary>
    /// Shows the internal contract type, city and generated-contract hint when the switch is off,
    /// and the external contract block when it is on.
    /// </summary>
    private void TransportCompanySwitch_Toggled(object sender, ToggledEventArgs e)
    {
        InternalContractTypeBlock.IsVisible = !e.Value;
        InternalContractCityBlock.IsVisible = !e.Value;
        GeneratedContractHint.IsVisible = !e.Value;
        ExternalContractBlock.IsVisible = e.Value;
    }

    private void ClearForm()
    {
        TypePicker.SelectedIndex = -1;
        ContractTypePicker.SelectedIndex = -1;
        IsNpdSwitch.IsToggled = false;
        IsTransportCompanySwitch.IsToggled = false;

        ExternalContractNumberEntry.Text = string.Empty;
        ExternalContractDateEntry.Text = string.Empty;

        foreach (var entry in new[]
        {
            NameEntry, INNEntry, OgrnEntry, KppEntry,
            PostalCodeEntry, RegionEntry, CityEntry, StreetEntry, BuildingEntry, OfficeEntry,
            PostalAddressEntry, PhoneEntry, EmailEntry, ContractCityEntry, SignatoryEntry,
            SignatoryPositionEntry, DocumEntry, BankNameEntry, BankAccountEntry, BikEntry,
            CorrespondentAccountEntry
        })
        {
            entry.Text = string.Empty;
        }

        CommentEditor.Text = string.Empty;
    }

    /// <summary>
    /// The record counts as created only after the server responds. Everything after that is
    /// reported without suggesting a second submission.
    /// </summary>
    private async void Button_Clicked(object sender, EventArgs e)
    {
        // Ignores a click while a save runs, or after a record was created but the flow did not
        // finish.
        if (_isSaving || _isCreated)
            return;

        _isSaving = true;
        var button = sender as Button;
        var originalText = button?.Text;

        try
        {
            if (!await ValidateAsync())
                return;

            // The mode string is passed to both API calls. An empty value stops the save before
            // anything is sent.
            var userMode = Preferences.Get("UserMode", "");
            if (string.IsNullOrWhiteSpace(userMode))
            {
                await DisplayAlert("Ошибка", "Не выбран режим работы приложения.", "OK");
                return;
            }

            var model = CreateModel();
            // Disables the form only after validation, so validation alerts leave it editable.
            FormGrid.IsEnabled = false;
            if (button != null)
            {
                button.IsEnabled = false;
                button.Text = "Сохранение…";
            }

            if (model.is_transport_company)
            {
                var id = await _apiServices.CreateTransportCounterpartyAsync(userMode, model);

                // Set before the alert so that clicks during the alert are ignored, then cleared
                // once the form is reset.
                _isCreated = true;
                await DisplayAlert("Контрагент сохранён", $"Транспортная компания добавлена в справочник (ID {id}). Шаблон договора не создавался.", "ОК");
                ClearForm();
                _isCreated = false;
                return;
            }

            var result = await _apiServices.NewSkladAsync(userMode, model);

            // A missing or empty PDF returns without setting _isCreated, so the user may retry.
            // The alert asks them to check the list first because the contract may already exist
            // on the server.
            if (result?.Bytes == null || result.Bytes.Length == 0)
            {
                await DisplayAlert("Ошибка", "PDF не получен. Перед повторным сохранением проверьте, не появился ли договор в списке.", "OK");
                return;
            }

            // File errors below are caught locally, so they are reported without leaving the
            // catch-all path that suggests a retry.
            _isCreated = true;

            try
            {
                var fileName = GetSafePdfFileName(result.FileName);
                // A new GUID-named folder for each save keeps files with the same name from
                // overwriting each other.
                var dir = Path.Combine(FileSystem.CacheDirectory, "Contracts", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var filePath = Path.Combine(dir, fileName);
                await File.WriteAllBytesAsync(filePath, result.Bytes);

                var opened = await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Microsoft.Maui.ApplicationModel.OpenFileRequest("Договор", new ReadOnlyFile(filePath)));
                if (!opened)
                {
                    await DisplayAlert("Договор сохранён", "PDF получен, но открыть его не удалось. Проверьте наличие приложения для просмотра PDF.", "OK");
                }
            }
            catch (Exception fileEx)
            {
                await DisplayAlert(
                    "Договор сохранён",
                    $"Не удалось сохранить или открыть PDF на устройстве. Повторно создавать договор не нужно.\n\n{fileEx.Message}",
                    "OK");
            }

            ClearForm();
            _isCreated = false;
        }
        catch (Exception ex)
        {
            // Reached by failures outside the inner file block, including exceptions from either
            // API call.
            await DisplayAlert(
                "Ошибка",
                $"Не удалось завершить операцию. Перед повторной попыткой проверьте наличие договора в списке.\n\n{ex.Message}",
                "OK");
        }
        finally
        {
            // Re-enables the form and restores the original button text unless _isCreated is still
            // true. In that case the button shows "Сохранено" and stays disabled.
            _isSaving = false;
            FormGrid.IsEnabled = !_isCreated;
            if (button != null)
            {
                button.Text = _isCreated ? "Сохранено" : originalText;
                button.IsEnabled = !_isCreated;
            }
        }
    }

    /// <summary>
    /// Keeps only the last path segment, treating backslashes as separators, so a\b\c.pdf becomes
    /// c.pdf. It falls back to a default name, replaces invalid characters with '_' and adds ".pdf"
    /// if missing, so "report" becomes "report.pdf".
    /// </summary>
    private static string GetSafePdfFileName(string? fileName)
    {
        var name = Path.GetFileName((fileName ?? "").Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(name))
            name = "Договор.pdf";

        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');

        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            name += ".pdf";

        return name;
    }

    private void Button_Clicked_1(object sender, EventArgs e)
    {
        // Clearing is ignored while a save runs so the fields are not emptied under an active
        // request.
        if (_isSaving)
            return;

        ClearForm();
    }

    /// <summary>
    /// Returning true consumes the back press, so the page cannot be left while a save is in
    /// progress.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        return _isSaving || base.OnBackButtonPressed();
    }
}
