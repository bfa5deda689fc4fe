/*
 * Shows a list of contracts fetched through ApiServices for the mode saved in Preferences under
 * "UserMode". The list is narrowed by two pickers and a search box, and each row's buttons work on
 * that contract: open documents, upload or download the signed PDF, toggle the transport-company
 * flag, and activate or terminate it. Filter changes refresh the summary bar and reload the list,
 * and search typing is debounced by 400 ms. Each load cancels the one before it through
 * _loadCancellation, so only the newest result refills _contracts. Server actions disable their
 * button while running and reload the list when the server reports success.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BrireLor;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ContractsPage : ContentPage
{
    /// <summary>
    /// Limits the file picker to PDFs, using the identifier each platform expects: a MIME type on
    /// Android and Tizen, a uniform type identifier on iOS and Mac Catalyst, and a file extension
    /// on Windows.
    /// </summary>
    private static readonly FilePickerFileType PdfFileTypes = new(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "application/pdf" } },
            { DevicePlatform.iOS, new[] { "com.adobe.pdf" } },
            { DevicePlatform.MacCatalyst, new[] { "com.adobe.pdf" } },
            { DevicePlatform.WinUI, new[] { ".pdf" } },
            { DevicePlatform.Tizen, new[] { "application/pdf" } },
        });

    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// Bound once as ItemsSource in the constructor and then cleared and refilled in place, so the
    /// collection view follows the changes without rebinding.
    /// </summary>
    private readonly ObservableCollection<ContractListItemModel> _contracts = new();
    /// <summary>
    /// Token source of the newest load. Older loads compare against it to find out they were
    /// superseded, and only the newest one resets it to null.
    /// </summary>
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Token source of the pending search delay. It is cancelled by each new keystroke, by Enter,
    /// by a filter reset and by leaving the page.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// While false, the text and picker handlers update the summary bar but start no load. This
    /// covers the constructor's setup and the bulk changes made by the reset button.
    /// </summary>
    private bool _filtersReady;
    private bool _filtersExpanded;

    public ContractsPage()
    {
        InitializeComponent();

        ContractsCollection.ItemsSource = _contracts;
        // Index 0 is the "no filter" entry, because GetSelectedFilter returns null for it.
        // _filtersReady is still false here, so any change events raised start no load; the first
        // load comes from OnAppearing.
        ContractTypePicker.SelectedIndex = 0;
        ContractStatusPicker.SelectedIndex = 0;
        _filtersReady = true;
        UpdateFiltersBar();

        // Android shows the Shell navigation bar and Windows hides it. Other platforms keep the
        // Shell default.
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
        // The list reloads every time the page appears, so returning from another page shows fresh
        // data.
        await LoadContractsAsync();
    }

    protected override void OnDisappearing()
    {
        // Cancels a pending search delay and an in-flight load, so results that arrive after
        // leaving are dropped.
        _searchCancellation?.Cancel();
        _loadCancellation?.Cancel();
        base.OnDisappearing();
    }

    private void ContractsPage_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        // For example, at width 1200 this gives 2 columns, a margin of 20 and a container of
        // min(1160, 1420) = 1160. At width 800 it gives 1 column, a margin of 9 and a container of
        // 782.
        ContractsItemsLayout.Span = Width >= 1050 ? 2 : 1;
        int horizontalMargin = Width >= 1000 ? 20 : 9;
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - horizontalMargin * 2, 0), 1420);
        PageContainer.Margin = Width >= 1000
            ? new Thickness(horizontalMargin, 18, horizontalMargin, 28)
            : new Thickness(horizontalMargin, 10, horizontalMargin, 22);
    }

    private async Task LoadContractsAsync()
    {
        string userMode = Preferences.Get("UserMode", "");
        // Without a saved mode, no request is sent and the user only sees an alert.
        if (string.IsNullOrWhiteSpace(userMode))
        {
            await DisplayAlertAsync("Ошибка", "Не выбран режим работы приложения.", "ОК");
            return;
        }

        // Cancelling the old source and replacing it means the older load's finally block no
        // longer finds itself current. That load then leaves the busy indicator alone for this
        // one.
        _loadCancellation?.Cancel();
        CancellationTokenSource cancellation = new();
        _loadCancellation = cancellation;

        SetLoadingState(true);
        try
        {
            List<ContractListItemModel> contracts = await _apiServices.GetContractsAsync(
                userMode,
                GetSelectedFilter(ContractTypePicker),
                GetSelectedFilter(ContractStatusPicker),
                SearchEntry.Text,
                cancellation.Token);

            // Covers a call that returns normally after cancellation, so a superseded result never
            // overwrites the list of a newer load.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            _contracts.Clear();
            foreach (ContractListItemModel contract in contracts)
            {
                _contracts.Add(contract);
            }

            UpdateContractsCount();
        }
        catch (OperationCanceledException)
        {
            // Expected when the user changes filters quickly.
        }
        catch (Exception exception)
        {
            // A failure in a load that was already superseded is dropped rather than alerted.
            if (!cancellation.IsCancellationRequested)
            {
                await DisplayAlertAsync("Ошибка загрузки", exception.Message, "ОК");
            }
        }
        finally
        {
            // Only the current load clears the field and hides the indicator. A slower, older load
            // finishing later cannot hide the spinner of a newer one.
            if (ReferenceEquals(_loadCancellation, cancellation))
            {
                _loadCancellation = null;
                SetLoadingState(false);
            }

            cancellation.Dispose();
        }
    }

    private static string? GetSelectedFilter(Picker picker)
    {
        // Index 0 and an empty selection both give null, which means "no filter" for both the API
        // call and the summary bar.
        return picker.SelectedIndex > 0 ? picker.SelectedItem?.ToString() : null;
    }

    private void SetLoadingState(bool isLoading)
    {
        BusyIndicator.IsVisible = isLoading;
        BusyIndicator.IsRunning = isLoading;
    }

    private void UpdateContractsCount()
    {
        int count = _contracts.Count;
        // Picks the Russian plural form. 1 and 21 give "договор"; 2–4 and 22–24 give "договора";
        // 0, 5–20 and 111 give "договоров". The pattern binds as (count % 10 in 2..4) && (count %
        // 100 < 12 or > 14), so 12 falls through to "договоров".
        string noun = count % 10 == 1 && count % 100 != 11
            ? "договор"
            : count % 10 is >= 2 and <= 4 && count % 100 is < 12 or > 14
                ? "договора"
                : "договоров";

        ContractsCountLabel.Text = $"{count} {noun}";
    }

    private async void SearchEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // The summary bar is refreshed before the readiness check, so it matches the text even
        // during a reset.
        UpdateFiltersBar();

        if (!_filtersReady)
        {
            return;
        }

        // Each keystroke cancels the previous delay, so a load runs only after 400 ms without
        // typing. For example, three characters typed 100 ms apart cancel two delays and trigger
        // one load, 400 ms after the last character.
        _searchCancellation?.Cancel();
        CancellationTokenSource cancellation = new();
        _searchCancellation = cancellation;

        try
        {
            await Task.Delay(400, cancellation.Token);
            // The load handles its own cancellation, so the catch below sees the delay being
            // cancelled, which raises TaskCanceledException, a subclass of
            // OperationCanceledException.
            await LoadContractsAsync();
        }
        catch (OperationCanceledException)
        {
            // The user is still typing.
        }
        finally
        {
            // A newer keystroke may already have stored its own source, so only the current one
            // clears the field.
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    private async void SearchEntry_Completed(object? sender, EventArgs e)
    {
        // Pressing Enter drops the pending delay and loads at once instead of waiting out the 400
        // ms.
        _searchCancellation?.Cancel();
        await LoadContractsAsync();
    }

    private async void FilterPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        UpdateFiltersBar();

        if (_filtersReady)
        {
            await LoadContractsAsync();
        }
    }

    private void ToggleFiltersButton_Clicked(object? sender, EventArgs e)
    {
        _filtersExpanded = !_filtersExpanded;
        // Only the extra filter area is shown or hidden. The toggle caption is recomputed from the
        // new state.
        ExpandedFiltersGrid.IsVisible = _filtersExpanded;
        UpdateFiltersBar();
    }

    private void UpdateFiltersBar()
    {
        // For search text " abc " and a selected type "X", the label reads "Поиск: abc · X". The
        // collapsed toggle then reads "Фильтры · 2 ▾", and while expanded it reads "Скрыть ▴"
        // whatever is selected.
        var composedFilters = new List<string>();

        if (!string.IsNullOrWhiteSpace(SearchEntry.Text))
        {
            composedFilters.Add("Поиск: " + SearchEntry.Text.Trim());
        }

        string? contractType = GetSelectedFilter(ContractTypePicker);
        string? contractStatus = GetSelectedFilter(ContractStatusPicker);

        if (!string.IsNullOrWhiteSpace(contractType))
        {
            composedFilters.Add(contractType);
        }

        if (!string.IsNullOrWhiteSpace(contractStatus))
        {
            composedFilters.Add(contractStatus);
        }

        AppliedFiltersLabel.Text = composedFilters.Count > 0
            ? string.Join(" · ", composedFilters)
            : "Все договоры";

        // The reset button is visible only while at least one filter or search term is active.
        ResetFilterButtonBorder.IsVisible = composedFilters.Count > 0;
        ToggleFiltersButton.Text = _filtersExpanded
            ? "Скрыть ▴"
            : composedFilters.Count > 0
                ? $"Фильтры · {composedFilters.Count} ▾"
                : "Фильтры ▾";
    }

    private async void ResetFiltersButton_Clicked(object? sender, EventArgs e)
    {
        // Suppresses the handlers that the three assignments below trigger, so one load runs at
        // the end instead of up to three.
        _filtersReady = false;
        _searchCancellation?.Cancel();

        SearchEntry.Text = string.Empty;
        ContractTypePicker.SelectedIndex = 0;
        ContractStatusPicker.SelectedIndex = 0;

        _filtersReady = true;
        UpdateFiltersBar();
        await LoadContractsAsync();
    }

    private async void ToggleTransportCompany_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        // The new value is the inverse of the current flag. The confirmation text depends on
        // whether the flag is being set or removed.
        bool newValue = !contract.IsTransportCompany;
        bool confirmed = await DisplayAlertAsync(
            "Категория контрагента",
            newValue
                ? $"Пометить «{contract.CounterpartyNameDisplay}» как транспортную компанию? Наши шаблоны договоров для неё больше формироваться не будут."
                : $"Убрать признак «Транспортная компания» у «{contract.CounterpartyNameDisplay}»?",
            "Да",
            "Отмена");

        if (!confirmed)
        {
            return;
        }

        // The button stays disabled for the request and the following reload to block repeated
        // clicks. It is re-enabled in finally even on failure.
        button.IsEnabled = false;
        try
        {
            string userMode = Preferences.Get("UserMode", "");
            await _apiServices.SetTransportCounterpartyAsync(userMode, contract.CounterpartyId, newValue);
            await LoadContractsAsync();
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DownloadUnsignedContractButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        // The first document marked as main is used. If none is marked, an alert is shown and
        // nothing is downloaded.
        ContractDocumentModel? mainDocument = contract.Documents.FirstOrDefault(document => document.IsMainDocument);
        if (mainDocument == null)
        {
            await DisplayAlertAsync(
                "Документ не настроен",
                "Для этого вида договора не настроен основной документ.",
                "ОК");
            return;
        }

        button.IsEnabled = false;
        try
        {
            await DownloadAndOpenDocumentAsync(contract, mainDocument);
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка документа", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DocumentsButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        // Only non-main documents are offered here. With none configured, the user gets an alert
        // instead of an empty sheet.
        List<ContractDocumentModel> additionalDocuments = contract.Documents
            .Where(document => !document.IsMainDocument)
            .ToList();

        if (additionalDocuments.Count == 0)
        {
            await DisplayAlertAsync(
                "Приложения",
                "Для этого вида договора отдельные приложения не настроены.",
                "ОК");
            return;
        }

        string[] documentTitles = additionalDocuments
            .Select(document => document.Title)
            .ToArray();

        string? selectedTitle = await DisplayActionSheetAsync(
            contract.ContractNumberDisplay,
            "Отмена",
            null,
            documentTitles);

        // Null, empty or the cancel caption all mean the sheet was dismissed.
        if (string.IsNullOrWhiteSpace(selectedTitle) || selectedTitle == "Отмена")
        {
            return;
        }

        // Matching is by title, so if two documents share a title the first of them is opened.
        ContractDocumentModel? selectedDocument = additionalDocuments
            .FirstOrDefault(document => document.Title == selectedTitle);

        if (selectedDocument == null)
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            await DownloadAndOpenDocumentAsync(contract, selectedDocument);
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка документа", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async Task DownloadAndOpenDocumentAsync(
        ContractListItemModel contract,
        ContractDocumentModel document)
    {
        string userMode = Preferences.Get("UserMode", "");

        ApiFileResult file = await _apiServices.DownloadContractDocumentAsync(
            userMode,
            contract.Id,
            document.Code);

        // An empty body becomes an exception, which the caller's catch turns into an alert.
        if (file.Bytes == null || file.Bytes.Length == 0)
        {
            throw new InvalidOperationException("Сервер вернул пустой PDF.");
        }

        // The document title becomes the launcher title, while the saved file name comes from the
        // server through GetSafePdfFileName.
        await SaveAndOpenPdfAsync(file, document.Title, contract.Id);
    }

    private async void UploadSignedContractButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        // Replacement is confirmed only when the list item says a signed file already exists.
        // Otherwise the picker opens directly.
        if (contract.HasSignedContract)
        {
            bool replace = await DisplayAlertAsync(
                "Замена подписанного договора",
                "На сервере уже есть подписанный PDF. Заменить его новым файлом?",
                "Заменить",
                "Отмена");

            if (!replace)
            {
                return;
            }
        }

        // Picker failures are handled before the button is disabled, so a failed pick leaves the
        // button usable.
        FileResult? selectedFile;
        try
        {
            selectedFile = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Выберите подписанный договор",
                FileTypes = PdfFileTypes
            });
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Не удалось выбрать файл", exception.Message, "ОК");
            return;
        }

        // A null result means the user closed the picker without choosing a file.
        if (selectedFile == null)
        {
            return;
        }

        button.IsEnabled = false;
        try
        {
            string userMode = Preferences.Get("UserMode", "");
            ContractOperationResult result = await _apiServices.UploadSignedContractAsync(
                userMode,
                contract.Id,
                selectedFile);

            // The server's message is shown for both success and failure. Only success reloads,
            // which refreshes flags such as HasSignedContract.
            await DisplayAlertAsync(
                result.Success ? "Готово" : "Ошибка",
                result.Message,
                "ОК");

            if (result.Success)
            {
                await LoadContractsAsync();
            }
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка загрузки", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DownloadSignedContractButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        // The check uses the list item's state, which is as fresh as the last load.
        if (!contract.HasSignedContract)
        {
            await DisplayAlertAsync(
                "Подписанный договор",
                "Подписанный PDF ещё не загружен.",
                "ОК");
            return;
        }

        button.IsEnabled = false;
        try
        {
            string userMode = Preferences.Get("UserMode", "");
            ApiFileResult file = await _apiServices.DownloadSignedContractAsync(userMode, contract.Id);

            if (file.Bytes == null || file.Bytes.Length == 0)
            {
                throw new InvalidOperationException("Сервер вернул пустой PDF.");
            }

            await SaveAndOpenPdfAsync(file, "Подписанный договор", contract.Id);
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка документа", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async Task SaveAndOpenPdfAsync(ApiFileResult file, string title, long contractId)
    {
        // The path is cache/Contracts/<id>/<32 hex digits>/<name>. A new GUID folder per download
        // keeps two downloads with the same server file name from writing to the same path.
        string directory = Path.Combine(
            FileSystem.CacheDirectory,
            "Contracts",
            contractId.ToString(),
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(directory);

        string fileName = GetSafePdfFileName(file.FileName);
        string path = Path.Combine(directory, fileName);

        // Both callers reject null or empty bytes before calling here, which the null-forgiving
        // operator relies on.
        await File.WriteAllBytesAsync(path, file.Bytes!);

        bool opened = await Launcher.Default.OpenAsync(new OpenFileRequest(
            title,
            new ReadOnlyFile(path)));

        // False means no app opened the file. The PDF stays in the cache folder.
        if (!opened)
        {
            await DisplayAlertAsync(
                "Документ получен",
                "PDF сохранён, но открыть его не удалось. Проверьте приложение для просмотра PDF.",
                "ОК");
        }
    }

    private async void ActivateContractButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        bool confirmed = await DisplayAlertAsync(
            "Договор подписан",
            $"Отметить {contract.ContractNumberDisplay} действующим?",
            "Да",
            "Отмена");

        if (!confirmed)
        {
            return;
        }

        // Activation sends only the contract id and the "activate" action. The server's reply
        // decides the outcome through UpdateContractStatusAsync.
        await UpdateContractStatusAsync(button, new ContractStatusUpdateModel
        {
            ContractId = contract.Id,
            Action = "activate"
        });
    }

    private async void TerminateContractButton_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.CommandParameter is not ContractListItemModel contract)
        {
            return;
        }

        string? reason = await DisplayPromptAsync(
            "Расторжение договора",
            "Укажите причину расторжения:",
            "Продолжить",
            "Отмена",
            "Причина расторжения",
            maxLength: 500,
            keyboard: Keyboard.Text,
            initialValue: "");

        // Null means the prompt was cancelled. Whitespace-only input is trimmed to empty and
        // rejected below.
        if (reason == null)
        {
            return;
        }

        reason = reason.Trim();

        if (reason.Length == 0)
        {
            await DisplayAlertAsync("Проверьте данные", "Причина расторжения обязательна.", "ОК");
            return;
        }

        ContractStatusUpdateModel statusRequest = new()
        {
            ContractId = contract.Id,
            Action = "terminate",
            Reason = reason
        };

        // Commission contracts, matched case-insensitively by type name, get one combined
        // checklist confirmation that sets all six closure flags to true. Other types get a simple
        // yes/no confirmation.
        if (string.Equals(contract.ContractType, "Комиссия", StringComparison.OrdinalIgnoreCase))
        {
            bool confirmedClosure = await DisplayAlertAsync(
                "Расторжение договора комиссии",
                "Подтвердите, что выполнены финальная сверка, продажа на разницу, отчёт комиссионера, акт сверки, акт возврата и фактический возврат товаров на основной склад. Сервер отдельно проверит нулевой остаток комиссионного склада.",
                "Подтверждаю",
                "Отмена");

            if (!confirmedClosure)
            {
                return;
            }

            statusRequest.FinalReconciliationConfirmed = true;
            statusRequest.DifferenceSaleConfirmed = true;
            statusRequest.CommissionerReportConfirmed = true;
            statusRequest.StockReconciliationActConfirmed = true;
            statusRequest.ReturnActConfirmed = true;
            statusRequest.GoodsReturnedConfirmed = true;
        }
        else
        {
            bool confirmed = await DisplayAlertAsync(
                "Расторжение договора",
                $"Расторгнуть {contract.ContractNumberDisplay}? История договора сохранится.",
                "Расторгнуть",
                "Отмена");

            if (!confirmed)
            {
                return;
            }
        }

        await UpdateContractStatusAsync(button, statusRequest);
    }

    /// <summary>
    /// Shared by activate and terminate. It disables the button, shows the server's message and
    /// reloads only on success. Exceptions become an alert, and the button is re-enabled in
    /// finally.
    /// </summary>
    private async Task UpdateContractStatusAsync(Button button, ContractStatusUpdateModel request)
    {
        button.IsEnabled = false;
        try
        {
            string userMode = Preferences.Get("UserMode", "");
            ContractOperationResult result = await _apiServices.UpdateContractStatusAsync(userMode, request);

            await DisplayAlertAsync(
                result.Success ? "Готово" : "Ошибка",
                result.Message,
                "ОК");

            if (result.Success)
            {
                await LoadContractsAsync();
            }
        }
        catch (Exception exception)
        {
            await DisplayAlertAsync("Ошибка", exception.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private static string GetSafePdfFileName(string? fileName)
    {
        // Backslashes become slashes so Path.GetFileName strips directory parts on every platform:
        // "..\\a\\b.pdf" gives "b.pdf". Null, empty or a bare directory gives "Договор.pdf". Then
        // invalid characters become '_' and ".pdf" is appended when missing, so "report" gives
        // "report.pdf" while "x.PDF" is kept.
        string result = Path.GetFileName((fileName ?? string.Empty).Replace('\\', '/'));
        if (string.IsNullOrWhiteSpace(result))
        {
            return "Договор.pdf";
        }

        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            result = result.Replace(invalid, '_');
        }

        return result.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? result
            : result + ".pdf";
    }

    /// <summary>
    /// Checks the element itself first and then each ancestor. It returns null once it passes the
    /// root without a match.
    /// </summary>
    private T? FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T typed)
            {
                return typed;
            }
            element = element.Parent;
        }
        return null;
    }

    /// <summary>
    /// Pressing shrinks the nearest enclosing Border to 96% over 80 ms, and releasing scales it
    /// back to full size the same way. A button with no Border ancestor gets no animation.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = this.FindParent<Border>(btn);
            if (border != null)
                await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = this.FindParent<Border>(btn);
            if (border != null)
                await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
        }
    }
}
