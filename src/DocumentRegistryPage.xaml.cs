/*
 * Shows the full document registry loaded from the backend API and filters it locally as the
 * search text changes. Each appearance or refresh click reloads the list into _all, then Filter
 * rebuilds the bound collection and the label reports counts. A document's button opens its
 * versions page, and press and release handlers scale registry buttons.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Devices;

namespace BrireLor;

/// <summary>
/// Полный реестр всех документов системы документации.
///
/// Данные читаются с API системы, а не из файловой системы.
/// Если API недоступно, экран показывает ошибку и не создает искусственную статистику.
/// </summary>
public partial class DocumentRegistryPage : ContentPage
{
    readonly ApiServices _api = new();
    /// <summary>
    /// Bound to DocumentsList once in the constructor, so it is cleared and refilled, never
    /// replaced.
    /// </summary>
    readonly ObservableCollection<DocumentRegistryEntryModel> _visible = new();
    /// <summary>
    /// Blocks overlapping reloads: a call made while one is running returns at once instead of
    /// waiting.
    /// </summary>
    bool _loading;
    /// <summary>
    /// Holds the last successful result; a failed load leaves it unchanged, so search keeps working
    /// on the earlier list.
    /// </summary>
    List<DocumentRegistryEntryModel> _all = new();

    public DocumentRegistryPage()
    {
        InitializeComponent();

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);

        DocumentsList.ItemsSource = _visible;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ReloadAsync();
    }

    /// <summary>Загрузка полного реестра только с backend-API.</summary>
    async Task ReloadAsync()
    {
        if (_loading) return;
        _loading = true;
        Spinner.IsVisible = Spinner.IsRunning = true;

        try
        {
            var all = await _api.GetDocumentRegistryAsync();
            _all = all;
            Filter();

            // For 10 documents of which 7 have FileCount above zero, the label shows 7 with files
            // and 3 without.
            var withFiles = _all.Count(x => x.FileCount > 0);
            StateLabel.Text = $"Документов: {_all.Count}  ·  с файлами: {withFiles}  ·  без файлов: {_all.Count - withFiles}";
        }
        catch (Exception ex)
        {
            StateLabel.Text = "Не удалось обновить реестр";
            await DisplayAlertAsync("Реестр документов", ex.Message, "ОК");
        }
        finally
        {
            // Runs on success and failure, so the spinner stops and _loading is reset; otherwise
            // every later reload would return early.
            Spinner.IsVisible = Spinner.IsRunning = false;
            _loading = false;
        }
    }

    void Filter()
    {
        // Null text counts as empty, and an empty or blank query shows every entry; otherwise an
        // entry matches when its code, title or section contains the query, ignoring case.
        var q = (SearchInput.Text ?? "").Trim();

        _visible.Clear();
        foreach (var x in _all.Where(x => q.Length == 0
                                          || x.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || x.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                                          || x.Section.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _visible.Add(x);
    }

    void SearchInput_TextChanged(object? sender, TextChangedEventArgs e) => Filter();
    async void Refresh_Clicked(object? sender, EventArgs e) => await ReloadAsync();

    async void OpenDocument_Clicked(object? sender, EventArgs e)
    {
        // Only a button whose CommandParameter holds a registry entry opens the versions page.
        if (sender is not Button { CommandParameter: DocumentRegistryEntryModel document })
            return;

        await Navigation.PushAsync(new DocumentRegistryVersionsPage(document));
    }


    /// <summary>Лёгкая MacBook-анимация нажатия для кнопок реестра.</summary>
    async void RegistryButton_Pressed(object? sender, EventArgs e)
    {
        if (sender is not Button view)
            return;

        // Cancelling the running scale first keeps a quick press and release from animating at the
        // same time.
        view.CancelAnimations();
        await view.ScaleToAsync(0.95, 80, Easing.CubicOut);
    }

    /// <summary>Лёгкая MacBook-анимация отпускания кнопки реестра.</summary>
    async void RegistryButton_Released(object? sender, EventArgs e)
    {
        if (sender is not Button view)
            return;

        view.CancelAnimations();
        await view.ScaleToAsync(1.0, 120, Easing.CubicOut);
    }
}
