/*
 * A MAUI page for creating, editing, previewing, launching and cancelling email campaigns through
 * the "site-growth-admin/campaigns" endpoints of ApiServices. On appearing it checks access and
 * loads the campaign list into a picker. Selecting a campaign copies its fields into the entries,
 * locks them unless the status is "draft", and appends delivery stats to the status label in the
 * background. The shared _campaignId ties the actions together: save sends it (0 for a new
 * campaign) and keeps the id returned, while preview, launch and cancel act on it. Most server
 * calls go through Run, and after each write the list is reloaded and reselected by _campaignId.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrireLor;

public partial class SiteMailingsEditorPage : ContentPage
{
    /// <summary>
    /// Set only after LoadSection succeeds, so each appearance retries the load until one succeeds.
    /// </summary>
    private bool _initialDataLoaded;
    /// <summary>
    /// Id of the campaign being edited, where 0 means a new unsaved draft; LoadCampaigns uses it to
    /// restore the picker selection.
    /// </summary>
    private long _campaignId;
    private readonly ApiServices _api = new();
    /// <summary>
    /// Bound to CampaignPicker and refilled in place by LoadCampaigns.
    /// </summary>
    private readonly ObservableCollection<CampaignChoice> _campaigns = [];

    public SiteMailingsEditorPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        WireAnimations(Content);
        CampaignPicker.ItemsSource = _campaigns;
        // Index order maps to accent codes: 0 is "pine", 1 is "coral" and 2 is "gold", matching
        // the switches in CampaignSelected and SaveCampaign_Clicked.
        CampaignAccentPicker.ItemsSource = new[] { "Лесная", "Коралловая", "Золотая" };
        CampaignAccentPicker.SelectedIndex = 0;
    }

    private static void SetNavigationBar(Microsoft.Maui.Controls.Page page)
    {
        // Android shows the Shell navigation bar and WinUI hides it; other platforms keep the
        // Shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(page, true);
            return;
        }

        if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(page, false);
    }

    /// <summary>
    /// Both conditions must hold: the "SI" view permission and a "UserMode" preference equal to
    /// "work", ignoring case. A missing preference reads as empty and fails.
    /// </summary>
    private static bool Allowed() =>
        AppAccess.CanView("SI") && Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!Allowed())
        {
            NoticeLabel.Text = "Недостаточно прав для этого раздела";
            return;
        }

        // After the first successful load, returning to the page keeps the current form instead of
        // reloading it.
        if (!_initialDataLoaded)
            await Run(LoadSection);
    }

    /// <summary>
    /// Walks the view tree recursively. Buttons get press animations, and Border, ScrollView and
    /// Layout children are searched further; other container types are not entered.
    /// </summary>
    private void WireAnimations(IView v)
    {
        if (v is Button b)
        {
            // Shrinks an enabled button to 96.5% in 85 ms, and release always restores full scale
            // in 120 ms.
            b.Pressed += (_, _) => { if (b.IsEnabled) b.ScaleTo(0.965, 85, Easing.CubicOut); };
            b.Released += (_, _) => b.ScaleTo(1, 120, Easing.CubicOut);
        }

        switch (v)
        {
            case Border border:
                WireAnimations(border.Content);
                break;
            case ScrollView scrollView:
                WireAnimations(scrollView.Content);
                break;
            case Layout layout:
            {
                foreach (var child in layout.Children)
                    WireAnimations(child);
                break;
            }
        }
    }

    /// <summary>
    /// Checks Allowed again before every action. Any exception is caught and its message shown in
    /// NoticeLabel, so callers never see it. Success shows a check mark.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (!Allowed())
        {
            NoticeLabel.Text = "Недостаточно прав для этого раздела";
            return;
        }
        try
        {
            await action();
            NoticeLabel.Text = "✓ Готово";
        }
        catch (Exception ex) { NoticeLabel.Text = ex.Message; }
    }

    private async Task LoadSection()
    {
        await LoadCampaigns();
        _initialDataLoaded = true;
    }

    private async Task LoadCampaigns()
    {
        // Each array element must carry id, subject, status and recipientcount; a missing one
        // throws, which ends the load partway and is reported by Run. A null subject becomes ""
        // and a null status becomes "draft".
        var rows = await _api.GrowthReadAsync("site-growth-admin/campaigns");
        _campaigns.Clear();
        foreach (var row in rows.EnumerateArray())
        {
            var id = row.GetProperty("id").GetInt64();
            var subject = row.GetProperty("subject").GetString() ?? "";
            var status = row.GetProperty("status").GetString() ?? "draft";
            var recipients = row.GetProperty("recipientcount").GetInt32();
            _campaigns.Add(new(
                id,
                $"#{id} · {subject} · {status}",
                subject,
                ReadString(row, "body"),
                status,
                recipients,
                ReadString(row, "eyebrow"),
                ReadString(row, "headline"),
                ReadString(row, "imageurl"),
                ReadString(row, "buttontitle"),
                ReadString(row, "buttonurl"),
                ReadString(row, "accent")));
        }
        // With _campaignId 0 or no matching row this sets null, which CampaignSelected ignores,
        // leaving the form unchanged.
        CampaignPicker.SelectedItem = _campaigns.FirstOrDefault(x => x.Id == _campaignId);
    }

    private void CampaignSelected(object sender, EventArgs e)
    {
        // A null selection, such as after NewCampaign_Clicked, returns early so the form keeps its
        // content.
        if (CampaignPicker.SelectedItem is not CampaignChoice selected)
            return;
        _campaignId = selected.Id;
        CampaignSubjectEntry.Text = selected.Subject;
        CampaignBodyEntry.Text = selected.Body;
        CampaignEyebrowEntry.Text = selected.Eyebrow;
        CampaignHeadlineEntry.Text = selected.Headline;
        CampaignImageEntry.Text = selected.ImageUrl;
        CampaignButtonTitleEntry.Text = selected.ButtonTitle;
        CampaignButtonUrlEntry.Text = selected.ButtonUrl;
        // Any accent other than "coral" or "gold", including empty, falls back to index 0.
        CampaignAccentPicker.SelectedIndex = selected.Accent switch { "coral" => 1, "gold" => 2, _ => 0 };
        ShowCampaignImage();
        // Hidden because the preview belongs to whatever was shown before.
        CampaignPreviewWebView.IsVisible = false;
        // Only drafts can be edited, saved or launched, while cancelling is allowed for both
        // "draft" and "queued".
        var editable = selected.Status == "draft";
        CampaignSubjectEntry.IsReadOnly = !editable;
        CampaignBodyEntry.IsReadOnly = !editable;
        CampaignEyebrowEntry.IsReadOnly = !editable;
        CampaignHeadlineEntry.IsReadOnly = !editable;
        CampaignImageEntry.IsReadOnly = !editable;
        CampaignButtonTitleEntry.IsReadOnly = !editable;
        CampaignButtonUrlEntry.IsReadOnly = !editable;
        CampaignAccentPicker.IsEnabled = editable;
        CampaignUploadImageButton.IsEnabled = editable;
        SaveCampaignButton.IsEnabled = editable;
        LaunchCampaignButton.IsEnabled = editable;
        CancelCampaignButton.IsEnabled = selected.Status is "draft" or "queued";
        // Any status other than draft, cancelled or completed is described as queued.
        CampaignStatusLabel.Text = editable
            ? "Черновик: можно редактировать"
            : selected.Status == "cancelled"
                ? "Рассылка отменена"
                : selected.Status == "completed"
                    ? $"Рассылка завершена · {selected.RecipientCount} адресатов"
                    : $"Поставлено в очередь: {selected.RecipientCount} адресатов";
        // Runs without being awaited, and errors end up in NoticeLabel through Run. The counts are
        // appended, e.g. " · принято SMTP: 5, ожидают: 2, пропущены/ошибки: 1".
        _ = Run(async () =>
        {
            var stats = await _api.GrowthReadAsync(
                $"site-growth-admin/campaigns/{selected.Id}/stats");
            CampaignStatusLabel.Text +=
                $" · принято SMTP: {stats.GetProperty("deliveredToSmtp").GetInt32()}, " +
                $"ожидают: {stats.GetProperty("pending").GetInt32()}, " +
                $"пропущены/ошибки: {stats.GetProperty("skippedOrFailed").GetInt32()}";
        });
    }

    private void NewCampaign_Clicked(object sender, EventArgs e)
    {
        // An id of 0 makes the next save create a campaign, and clearing the selection triggers no
        // reload of fields because CampaignSelected returns on null.
        _campaignId = 0;
        CampaignPicker.SelectedItem = null;
        CampaignSubjectEntry.Text = "";
        CampaignBodyEntry.Text = "";
        CampaignEyebrowEntry.Text = "НОВОСТИ И АКЦИИ";
        CampaignHeadlineEntry.Text = "";
        CampaignImageEntry.Text = "";
        CampaignButtonTitleEntry.Text = "";
        CampaignButtonUrlEntry.Text = "";
        CampaignAccentPicker.SelectedIndex = 0;
        CampaignImagePreview.IsVisible = false;
        CampaignPreviewWebView.IsVisible = false;
        CampaignSubjectEntry.IsReadOnly = false;
        CampaignBodyEntry.IsReadOnly = false;
        CampaignEyebrowEntry.IsReadOnly = false;
        CampaignHeadlineEntry.IsReadOnly = false;
        CampaignImageEntry.IsReadOnly = false;
        CampaignButtonTitleEntry.IsReadOnly = false;
        CampaignButtonUrlEntry.IsReadOnly = false;
        CampaignAccentPicker.IsEnabled = true;
        CampaignUploadImageButton.IsEnabled = true;
        SaveCampaignButton.IsEnabled = true;
        // Launch and cancel stay off until the draft is saved and chosen in the picker.
        LaunchCampaignButton.IsEnabled = false;
        CancelCampaignButton.IsEnabled = false;
        CampaignStatusLabel.Text = "Создайте черновик, затем выберите его и подтвердите рассылку";
    }

    private void CampaignImageUrl_TextChanged(object sender, TextChangedEventArgs e)
        => ShowCampaignImage();

    private void ShowCampaignImage()
    {
        // The preview shows only for absolute https URLs; http, relative, empty or null text hides
        // it.
        var value = CampaignImageEntry.Text?.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps)
        {
            CampaignImagePreview.Source = ImageSource.FromUri(uri);
            CampaignImagePreview.IsVisible = true;
            return;
        }

        CampaignImagePreview.Source = null;
        CampaignImagePreview.IsVisible = false;
    }

    private async void UploadCampaignImage_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Dismissing the picker yields null and ends silently.
            var file = await FilePicker.Default.PickAsync(new()
            {
                PickerTitle = "Иллюстрация рекламного письма",
                FileTypes = FilePickerFileType.Images
            });
            if (file is null)
                return;

            // The returned URL is only placed in the entry; it reaches the campaign only when the
            // draft is saved.
            var url = await _api.UploadArticleImageAsync(file);
            CampaignImageEntry.Text = url;
            ShowCampaignImage();
            CampaignStatusLabel.Text = "Изображение загружено. Сохраните черновик, чтобы применить его к письму.";
        }
        catch (Exception ex)
        {
            // Upload errors go to the status label rather than NoticeLabel, since this handler
            // does not use Run.
            CampaignStatusLabel.Text = "Не удалось загрузить изображение: " + ex.Message;
        }
    }


    private async void PreviewCampaign_Clicked(object sender, EventArgs e)
    {
        // Requires a saved campaign that is also the current picker selection, because the server
        // renders stored content and not the unsaved entries.
        if (_campaignId <= 0 || CampaignPicker.SelectedItem is not CampaignChoice selected || selected.Id != _campaignId)
        {
            CampaignStatusLabel.Text = "Сначала сохраните черновик, затем откройте предпросмотр.";
            return;
        }

        try
        {
            var preview =
                await _api.GrowthReadAsync($"site-growth-admin/campaigns/{_campaignId}/preview");
            // A null "html" value shows an empty page.
            CampaignPreviewWebView.Source = new HtmlWebViewSource
            {
                Html = preview.GetProperty("html").GetString() ?? ""
            };
            CampaignPreviewWebView.IsVisible = true;
        }
        catch (Exception ex)
        {
            CampaignStatusLabel.Text = "Предпросмотр недоступен: " + ex.Message;
        }
    }

    private async void SaveCampaign_Clicked(object sender, EventArgs e) => await Run(async () =>
    {
        // The reverse of the accent mapping; no selection (-1) also gives "pine".
        var accent = CampaignAccentPicker.SelectedIndex switch { 1 => "coral", 2 => "gold", _ => "pine" };
        // Sends id 0 for a new campaign, or the current id to update it, together with the raw
        // entry texts.
        var response = await _api.GrowthWriteAsync("site-growth-admin/campaigns",
            new
            {
                id = _campaignId,
                subject = CampaignSubjectEntry.Text,
                body = CampaignBodyEntry.Text,
                eyebrow = CampaignEyebrowEntry.Text,
                headline = CampaignHeadlineEntry.Text,
                imageUrl = CampaignImageEntry.Text,
                buttonTitle = CampaignButtonTitleEntry.Text,
                buttonUrl = CampaignButtonUrlEntry.Text,
                accent
            });
        // Keeping the returned id lets LoadCampaigns reselect the saved campaign, which refreshes
        // the form and its read-only state.
        _campaignId = response.GetProperty("id").GetInt64();
        await LoadCampaigns();
    });

    private async void CancelCampaign_Clicked(object sender, EventArgs e)
    {
        // Nothing can be cancelled before a campaign is saved.
        if (_campaignId < 1)
            return;
        var ok = await Shell.Current.DisplayAlert(
            "Отменить рассылку?",
            "Уже отправленные письма отменить невозможно. Остальные письма будут блокироваться.",
            "Отменить",
            "Назад");
        // DisplayAlert returns true only when "Отменить" is tapped.
        if (!ok)
            return;
        await Run(async () =>
        {
            await _api.GrowthWriteAsync($"site-growth-admin/campaigns/{_campaignId}/cancel",
                new { });
            await LoadCampaigns();
        });
    }

    private async void LaunchCampaign_Clicked(object sender, EventArgs e)
    {
        // Launch requires a saved id and a selected campaign whose status is still "draft".
        if (_campaignId < 1 || CampaignPicker.SelectedItem is not CampaignChoice selected
            || selected.Status != "draft")
            return;
        var ok = await Shell.Current.DisplayAlertAsync(
            "Запустить рассылку?",
            "Письма будут поставлены в очередь только для клиентов с подтверждённым email и действующим согласием на рекламу. Продолжить?",
            "Запустить",
            "Отмена");
        if (!ok)
            return;
        await Run(async () =>
        {
            var result =
                await _api.GrowthWriteAsync($"site-growth-admin/campaigns/{_campaignId}/launch",
                    new { });
            // Shows how many letters the server queued, e.g. "В очереди: 40".
            CampaignStatusLabel.Text = $"В очереди: {result.GetProperty("queued").GetInt32()}";
            await LoadCampaigns();
        });
    }

    /// <summary>
    /// One server row as read by LoadCampaigns; Name is the picker display text and Accent holds
    /// the raw code.
    /// </summary>
    private sealed record CampaignChoice(
        long Id,
        string Name,
        string Subject,
        string Body,
        string Status,
        int RecipientCount,
        string Eyebrow,
        string Headline,
        string ImageUrl,
        string ButtonTitle,
        string ButtonUrl,
        string Accent);

    /// <summary>
    /// Returns "" when the key is missing, the value is not a string, or it is null, so optional
    /// fields never throw.
    /// </summary>
    internal static string ReadString(JsonElement row, string key)
        => row.TryGetProperty(key, out var v) &&
           v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
