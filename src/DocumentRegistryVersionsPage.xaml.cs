/*
 * Code-behind for a page that shows the stored file versions of one registry document and lets the
 * user upload a new one or download an existing one. The list is fetched through ApiServices into
 * an observable collection bound to VersionsList and is reloaded each time the page appears and
 * after a successful upload. The upload flow reads the edition, the slot and the status from the
 * form, then opens a file picker and sends the file. A single _busy flag is shared by reload,
 * upload and download, so any second action started while one is running is ignored.
 */
using System.Collections.ObjectModel;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class DocumentRegistryVersionsPage
{
    /// <summary>
    /// Sentinel picker entry: selecting it reveals the free-text slot input, and slots learned from
    /// the server are inserted before it so it stays last.
    /// </summary>
    private const string OtherSlot = "Другое название файла…";
    private readonly ApiServices _api = new();
    private readonly DocumentRegistryEntryModel _doc;
    private readonly ObservableCollection<DocumentRegistryFileModel> _files = [];
    /// <summary>
    /// Set before each awaited API call and cleared in a finally block, so a failure never leaves
    /// the page locked.
    /// </summary>
    private bool _busy;
    private bool _expanded;
    public DocumentRegistryVersionsPage(DocumentRegistryEntryModel doc)
    {
        InitializeComponent();
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
        DocumentCodeLabel.Text = "Документ · " + _doc.Code;
        DocumentTitleLabel.Text = _doc.Title;
        VersionsList.ItemsSource = _files;
        SlotPicker.Items.Add("Основной документ");
        // Gives 22 fixed items: the main document, appendices 1 to 20, then OtherSlot.
        for (var i = 1; i <= 20; i++) SlotPicker.Items.Add($"Приложение № {i}");
        SlotPicker.Items.Add(OtherSlot);
        SlotPicker.SelectedIndex = 0;
        StatusPicker.SelectedIndex = 0;
        SizeChanged += (_, _) =>
        {
            // Clamps to 40% of page height within 160–300: a height of 500 gives 200, 1000 gives
            // 300 and 300 gives 160.
            if (Height > 0) UploadScroll.MaximumHeightRequest = Math.Min(300, Math.Max(160, Height * 0.4));
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await ReloadAsync();
    }

    private void ToggleUpload_Clicked(object sender, EventArgs e)
    {
        SetUploadExpanded(!_expanded);
    }

    private void SetUploadExpanded(bool expanded)
    {
        _expanded = expanded;
        UploadPanel.IsVisible = expanded;
        ToggleUploadButton.Text = expanded ? "−" : "+";
        AutomationProperties.SetName(ToggleUploadButton, expanded ? "Свернуть загрузку новой редакции" : "Развернуть загрузку новой редакции");
    }

    private void SlotPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        CustomSlotContainer.IsVisible = string.Equals(SlotPicker.SelectedItem?.ToString(), OtherSlot, StringComparison.Ordinal);
    }

    private async void Refresh_Clicked(object sender, EventArgs e)
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Returns silently while another action runs; nothing retries the reload later.
        if (_busy) return;
        _busy = true;
        try
        {
            var files = await _api.GetRegistryVersionsAsync(_doc.Code);
            _files.Clear();
            foreach (var file in files)
            {
                _files.Add(file);
                // Adds any slot name the picker lacks. With the 22 initial items, OtherSlot is at
                // index 21, so the new name takes index 21 and pushes OtherSlot to 22.
                if (!string.IsNullOrWhiteSpace(file.Slot) && !SlotPicker.Items.Contains(file.Slot))
                {
                    var otherIndex = SlotPicker.Items.IndexOf(OtherSlot);
                    SlotPicker.Items.Insert(otherIndex >= 0 ? otherIndex : SlotPicker.Items.Count, file.Slot);
                }
            }
            NoticeLabel.Text = $"Файлов: {_files.Count}";
        }
        catch (Exception ex)
        {
            NoticeLabel.Text = "Не удалось обновить список";
            await DisplayAlertAsync("Ошибка загрузки истории", ex.Message, "ОК");
        }
        finally { _busy = false; }
    }

    private async void Upload_Clicked(object sender, EventArgs e)
    {
        if (_busy) return;
        var edition = (EditionInput.Text ?? "").Trim();
        var slot = string.Equals(SlotPicker.SelectedItem?.ToString(), OtherSlot, StringComparison.Ordinal)
            ? (CustomSlotInput.Text ?? "").Trim()
            : (SlotPicker.SelectedItem?.ToString() ?? "").Trim();
        // Validates before setting _busy, so the alert doesn't block other actions.
        if (edition.Length == 0 || slot.Length == 0)
        {
            await DisplayAlertAsync("Заполните поля", "Укажите редакцию и тип файла.", "ОК");
            return;
        }
        _busy = true;
        var uploaded = false;
        try
        {
            var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Документ (до 30 МБ)" });
            // A cancelled pick still runs the finally block, and because uploaded stays false, no
            // reload happens.
            if (picked == null) return;
            // Only the first status entry counts as approved; any other index is sent as "draft".
            var approved = StatusPicker.SelectedIndex == 0;
            // Only approved uploads ask for confirmation, because they become the current file for
            // the slot.
            if (approved
                && !await DisplayAlertAsync("Новая утверждённая редакция",
                    $"Сделать файл {picked.FileName} (ред. {edition}) актуальным для «{slot}»?", "Да", "Отмена"))
                return;
            await _api.UploadRegistryFileAsync(_doc.Code, edition, slot, approved ? "approved" : "draft", picked);
            uploaded = true;
        }
        catch (Exception ex) { await DisplayAlertAsync("Ошибка загрузки", ex.Message, "ОК"); }
        finally { _busy = false; }
        // Runs after the finally block has cleared _busy; called inside the try, ReloadAsync would
        // return at its busy check.
        if (!uploaded) return;
        await ReloadAsync();
        // Set after the reload so it overwrites the file count that ReloadAsync writes.
        NoticeLabel.Text = "Файл загружен. Предыдущая редакция сохранена.";
        SetUploadExpanded(false);
    }

    private async void Download_Clicked(object sender, EventArgs e)
    {
        // Acts only when the sender is a Button whose CommandParameter is the row's file model.
        if (sender is not Button { CommandParameter: DocumentRegistryFileModel file } || _busy) return;
        _busy = true;
        try { await _api.SaveRegistryFileAsync(file); NoticeLabel.Text = "Сохранён: " + file.OriginalFilename; }
        catch (Exception ex) { await DisplayAlertAsync("Не удалось скачать", ex.Message, "ОК"); }
        finally { _busy = false; }
    }

    private async void RegistryButton_Pressed(object sender, EventArgs e)
    {
        if (sender is not Button button) return;
        // Stops any running scale animation so that fast press and release don't overlap.
        button.CancelAnimations();
        await button.ScaleToAsync(0.95, 80, Easing.CubicOut);
    }

    private async void RegistryButton_Released(object sender, EventArgs e)
    {
        if (sender is not Button button) return;
        button.CancelAnimations();
        await button.ScaleToAsync(1, 120, Easing.CubicOut);
    }
}
