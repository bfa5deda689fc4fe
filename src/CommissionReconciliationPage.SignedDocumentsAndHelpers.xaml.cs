/*
 * Uploads and downloads the signed commission report and signed stock act for the loaded
 * reconciliation, and holds the page's shared layout and busy-state helpers. An upload checks the
 * state, asks before replacing an existing file, picks a PDF and sends it with the mode stored in
 * preferences. It then sets the detail flag and shows the matching download button. A download
 * fetches the file through the same API, writes it into a fresh cache folder and asks the system
 * to open it. Both paths set the busy state before the network call and clear it in a finally
 * block, so the page is re-enabled even when the call throws.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace BrireLor
{
    public partial class CommissionReconciliationPage : ContentPage
    {
        private async Task UploadSignedAsync(VisualElement button, string type, string title, bool exists)
        {
            // Uploading goes ahead only when a reconciliation id is loaded and the detail status
            // is exactly "completed"; a null detail or any other status returns without a message.
            if (_reconciliationId == null || _detail?.Status != "completed") return;

            // When a signed copy already exists, the user must confirm the replacement, and
            // cancelling returns before the file picker opens.
            if (exists
                && !await DisplayAlertAsync(
                    "Заменить документ",
                    $"Подписанный {title} уже загружен. Заменить файл?",
                    "Заменить",
                    "Отмена"))
            {
                return;
            }

            FileResult file;

            // A picker exception is shown to the user and ends the upload before SetBusy is
            // called, so there is nothing to reset.
            try
            {
                file = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = $"Выберите подписанный {title}",
                    FileTypes = PdfFileTypes
                });
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync(
                    "Не удалось выбрать файл",
                    ex.Message,
                    "ОК");
                return;
            }

            // A null result means the user dismissed the picker.
            if (file == null)
                return;

            if (button != null)
                await AnimateAsync(button);

            // The mode is read only after a file is picked; if it is missing, CurrentMode queues
            // its own alert and the API is never called.
            var mode = CurrentMode();

            if (mode == null)
                return;

            SetBusy(true);

            try
            {
                var result =
                    await _api.UploadSignedCommissionDocumentAsync(
                        mode,
                        _reconciliationId.Value,
                        type,
                        file);

                // Any type other than "report" is treated as the stock act. The local flag and
                // button change only after the API call returns without throwing.
                if (type == "report")
                {
                    _detail.HasSignedReport = true;
                    DownloadSignedReportButton.IsVisible = true;
                }
                else
                {
                    _detail.HasSignedStockAct = true;
                    DownloadSignedStockActButton.IsVisible = true;
                }

                await DisplayAlertAsync(
                    "Готово",
                    result.Message,
                    "ОК");
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync(
                    "Ошибка загрузки",
                    ex.Message,
                    "ОК");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async void DownloadSignedReportButton_Clicked(
            object sender,
            EventArgs e)
        {
            // Passes the API type key and the caption used for the opened file.
            await DownloadSignedAsync(
                sender as VisualElement,
                "report",
                "Подписанный отчёт комиссионера");
        }

        private async void DownloadSignedStockActButton_Clicked(
            object sender,
            EventArgs e)
        {
            await DownloadSignedAsync(
                sender as VisualElement,
                "stock-act",
                "Подписанный акт сверки остатков");
        }

        private async Task DownloadSignedAsync(
            VisualElement button,
            string type,
            string title)
        {
            // Unlike upload, download does not check the status and needs only a loaded
            // reconciliation id.
            if (_reconciliationId == null)
                return;

            if (button != null)
                await AnimateAsync(button);

            var mode = CurrentMode();

            if (mode == null)
                return;

            SetBusy(true);

            try
            {
                var file =
                    await _api.DownloadSignedCommissionDocumentAsync(
                        mode,
                        _reconciliationId.Value,
                        type);

                // An empty body makes SaveAndOpenPdfAsync throw, which lands in the catch below as
                // a document error.
                await SaveAndOpenPdfAsync(file, title);
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync(
                    "Ошибка документа",
                    ex.Message,
                    "ОК");
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async Task SaveAndOpenPdfAsync(
            ApiFileResult file,
            string title)
        {
            // Rejects both a null and a zero-length body.
            if (file.Bytes == null
                || file.Bytes.Length == 0)
            {
                throw new InvalidOperationException(
                    "Сервер вернул пустой PDF.");
            }

            // Each save gets its own GUID-named folder (format "N", 32 hex digits without
            // hyphens), so saving the same file name again never overwrites an earlier copy.
            var directory = Path.Combine(
                FileSystem.CacheDirectory,
                "CommissionReconciliations",
                Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(directory);

            var path = Path.Combine(
                directory,
                SafeFileName(file.FileName));

            await File.WriteAllBytesAsync(path, file.Bytes);

            // OpenAsync returns false when the file could not be opened; the saved copy stays in
            // the cache either way.
            var ready = await Launcher.Default.OpenAsync(
                new OpenFileRequest(
                    title,
                    new ReadOnlyFile(path)));

            if (!ready)
            {
                await DisplayAlertAsync(
                    "Документ получен",
                    "PDF сохранён, но открыть его не удалось. " +
                    "Проверьте приложение для просмотра PDF.",
                    "ОК");
            }
        }

        /// <summary>
        /// A blank name becomes "Документ.pdf". Every invalid file-name character and both slash
        /// kinds become '_', and ".pdf" is added unless the name already ends with it in any letter
        /// case. Example: "act/2.PDF" becomes "act_2.PDF", and "report" becomes "report.pdf".
        /// </summary>
        private static string SafeFileName(string value)
        {
            var name = string.Concat(
                (string.IsNullOrWhiteSpace(value)
                    ? "Документ.pdf"
                    : value)
                .Select(character =>
                    Path.GetInvalidFileNameChars().Contains(character)
                    || character == '/'
                    || character == '\\'
                        ? '_'
                        : character));

            return name.EndsWith(
                ".pdf",
                StringComparison.OrdinalIgnoreCase)
                    ? name
                    : name + ".pdf";
        }

        private void Page_SizeChanged(object sender, EventArgs e)
        {
            // The container width is the page width minus 20, capped at 1050 and never below 0. An
            // 800-wide page gives 780 and a 1400-wide page gives 1050; a width that is NaN or not
            // positive leaves it unchanged.
            if (Width > 0
                && !double.IsNaN(Width))
            {
                PageContainer.WidthRequest = Math.Min(
                    Math.Max(0, Width - 20),
                    1050);
            }

            // A width of 0 or less counts as not compact, so before the page is measured the grids
            // use the wide layout.
            var compact = Width > 0
                && Width < 720;

            ConfigureGrid(PeriodGrid, compact, 3);
            ConfigureGrid(SummaryGrid, compact, 3);
            ConfigureGrid(ActionButtonsGrid, compact, 2);
            ConfigureGrid(ReportButtonsGrid, compact, 3);
            ConfigureGrid(StockActButtonsGrid, compact, 3);
        }

        /// <summary>
        /// Rebuilds the definitions from scratch on every call. Compact mode uses one star column
        /// with one auto row per child, and child i goes to row i. Otherwise the grid gets
        /// desktopColumns equal star columns in a single row, and child i goes to column i.
        /// Example: a two-button grid shows two half-width columns when wide and two stacked rows
        /// when compact.
        /// </summary>
        private static void ConfigureGrid(
            Grid grid,
            bool compact,
            int desktopColumns)
        {
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();

            if (compact)
            {
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition(GridLength.Star));

                for (var index = 0;
                     index < grid.Children.Count;
                     index++)
                {
                    grid.RowDefinitions.Add(
                        new RowDefinition(GridLength.Auto));

                    if (grid.Children[index] is BindableObject element)
                    {
                        Grid.SetColumn(element, 0);
                        Grid.SetRow(element, index);
                    }
                }

                return;
            }

            for (var column = 0;
                 column < desktopColumns;
                 column++)
            {
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition(GridLength.Star));
            }

            grid.RowDefinitions.Add(
                new RowDefinition(GridLength.Auto));

            for (var index = 0;
                 index < grid.Children.Count;
                 index++)
            {
                if (grid.Children[index] is BindableObject element)
                {
                    Grid.SetColumn(element, index);
                    Grid.SetRow(element, 0);
                }
            }
        }

        private string CurrentMode()
        {
            // Returns the stored "UserMode" preference. When it is blank, the alert is queued
            // through the dispatcher and null is returned at once, so the caller can bail out
            // without waiting for the dialog.
            var mode = Preferences.Get(
                "UserMode",
                string.Empty);

            if (!string.IsNullOrWhiteSpace(mode))
                return mode;

            Dispatcher.Dispatch(async () =>
                await DisplayAlertAsync(
                    "Режим не выбран",
                    "Авторизуйтесь или выберите режим работы.",
                    "ОК"));

            return null;
        }

        private void SetBusy(bool value)
        {
            // Making the container input-transparent blocks taps on its controls while a request
            // runs.
            PageContainer.InputTransparent = value;
            BusyIndicator.IsVisible = value;
            BusyIndicator.IsRunning = value;
        }

        /// <summary>
        /// Press effect: scales down to 94% over 65 ms, then back to full size over 85 ms. Callers
        /// await it, so their request starts only after the animation finishes.
        /// </summary>
        private static async Task AnimateAsync(VisualElement element)
        {
            await element.ScaleToAsync(
                0.94,
                65,
                Easing.CubicOut);

            await element.ScaleToAsync(
                1,
                85,
                Easing.CubicIn);
        }
    }
}
