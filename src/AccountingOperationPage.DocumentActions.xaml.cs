/*
 * Opens or deletes the accounting document bound to the tapped element, silently returning when no
 * document is bound or Mode() yields nothing. Preview writes the downloaded bytes to the cache
 * directory and hands them to the system launcher; delete asks for confirmation, then reloads the
 * existing record.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class AccountingOperationPage : ContentPage
{
    private async void OnDocumentPreviewTapped(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not AccountingDocumentModel document)
        {
            return;
        }

        if (Mode() is not { } mode)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var file = await _api.DownloadAccountingDocumentAsync(mode, document.Id);
            var path = Path.Combine(FileSystem.CacheDirectory, SafeFileName(file.FileName));
            // Writing to the same cached name replaces any earlier preview file.
            await File.WriteAllBytesAsync(path, file.Bytes);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Документ", new ReadOnlyFile(path)));
        });
    }

    private async void OnDeleteDocumentClicked(object? sender, EventArgs e)
    {
        // Confirmation comes before the mode check, so a confirmed delete can still end without
        // action when Mode() is null.
        if (_details is null ||
            (sender as BindableObject)?.BindingContext is not AccountingDocumentModel document ||
            !await DisplayAlertAsync("Удалить документ?", document.FileName, "Удалить", "Отмена"))
        {
            return;
        }

        if (Mode() is not { } mode)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _api.DeleteAccountingDocumentAsync(mode, document.Id);
            // Reload uses the same mode and the current details Id.
            await LoadExistingAsync(mode, _details.Id);
        });
    }
}
