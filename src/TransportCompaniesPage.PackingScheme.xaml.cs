/*
 * Fetches an order's packing scheme from the API, writes it to the app cache and hands it to the
 * system share sheet as a PDF. The order id comes from the button's CommandParameter. The button
 * stays disabled while the work runs, and any failure is shown to the user as an alert.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Dispatching;

namespace BrireLor;

public partial class TransportCompaniesPage : ContentPage
{
    private async void PackingScheme_Clicked(object? sender, EventArgs e)
    {
        // Senders that are not buttons, or whose parameter does not parse as a long (for example
        // "abc"), are ignored without feedback.
        if (sender is not Button button ||
            !long.TryParse(button.CommandParameter?.ToString(), out var orderId))
        {
            return;
        }

        try
        {
            button.IsEnabled = false;

            var file = await _api.GetCdekPackingSchemeAsync(orderId);

            // A null result and an empty byte array both mean there is no scheme, so the user gets
            // an informational alert rather than an error.
            if (file == null || file.Bytes.Length == 0)
            {
                await DisplayAlertAsync(
                    "Схема упаковки",
                    "Для этого отправления схема отсутствует. Возможно, отправление было создано до внедрения автоматической упаковки.",
                    "ОК");

                return;
            }

            // The trailing separator is trimmed so the string matches GetDirectoryName output,
            // which has none.
            var cacheDirectory = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(FileSystem.CacheDirectory));

            // GetFileName drops any directory part of the name the server supplies, so "../x.pdf"
            // becomes "x.pdf".
            var path = Path.GetFullPath(Path.Combine(
                cacheDirectory,
                Path.GetFileName(file.FileName)));

            // The file's parent directory must equal the cache directory exactly, or nothing is
            // written.
            if (!string.Equals(Path.GetDirectoryName(path), cacheDirectory, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Недопустимое имя файла схемы упаковки.");
            }

            await File.WriteAllBytesAsync(path, file.Bytes);

            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = "Схема упаковки заказа",
                File = new ShareFile(path, "application/pdf")
            });
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                "Ошибка",
                "Не удалось получить схему упаковки: " + ex.Message,
                "ОК");
        }
        finally
        {
            // This runs after an early return as well as after a failure.
            button.IsEnabled = true;
        }
    }
}
