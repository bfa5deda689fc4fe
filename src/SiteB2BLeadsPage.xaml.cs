/*
 * Loads website B2B leads from the growth API, shows them in a picker filtered by status, and lets
 * staff with edit rights change a lead's status or qualify it into an order draft. Each load fills
 * _leads, and FilterRows copies the matching rows into _filtered, which the picker shows. Picking
 * a row fills the details labels. Reloads, status writes and qualification share the _busy flag,
 * so only one network operation runs at a time.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrireLor;

public partial class SiteB2BLeadsPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Holds every row from the last successful load; _filtered is the subset bound to the picker
    /// and is rebuilt on each filter pass.
    /// </summary>
    private readonly ObservableCollection<LeadRow> _leads = new();
    private readonly ObservableCollection<LeadRow> _filtered = new();
    /// <summary>
    /// Parallel arrays: the picker index selects the label and the status key at the same position,
    /// and the empty key means no status filtering.
    /// </summary>
    private readonly string[] _filterNames = { "Все", "Новая", "В работе", "Обработана", "Отказ" };
    private readonly string[] _filterKeys = { "", "new", "in_progress", "processed", "rejected" };
    /// <summary>
    /// Shared by LoadAsync, ExecuteAsync and QualifyAsync; each returns early while it is set.
    /// </summary>
    private bool _busy;

    public SiteB2BLeadsPage()
    {
        InitializeComponent();
        if (DeviceInfo.Platform == DevicePlatform.Android) Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI) Shell.SetNavBarIsVisible(this, false);
        StatusFilter.ItemsSource = _filterNames; StatusFilter.SelectedIndex = 0;
        LeadPicker.ItemsSource = _filtered;
        // NoticeCard is shown only while Notice has non-blank text, so setting Notice.Text is how
        // every message on this page appears.
        Notice.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Label.Text)) NoticeCard.IsVisible = !string.IsNullOrWhiteSpace(Notice.Text); };
        // The walk runs once, so only controls already in the tree at construction get the press
        // animation.
        AttachPressFeedback(Content);
    }

    /// <summary>
    /// Recursively finds buttons inside borders, scroll views, content views and layouts; any other
    /// view is skipped.
    /// </summary>
    private static void AttachPressFeedback(IView? view)
    {
        if (view is Button button)
        {
            // Only an enabled button shrinks, but release always scales back to 1.
            button.Pressed += (_, _) => { if (button.IsEnabled) _ = button.ScaleTo(0.965, 85, Easing.CubicOut); };
            button.Released += (_, _) => _ = button.ScaleTo(1, 120, Easing.CubicOut);
        }
        else if (view is Border border) AttachPressFeedback(border.Content);
        else if (view is ScrollView scroll) AttachPressFeedback(scroll.Content);
        else if (view is ContentView content) AttachPressFeedback(content.Content);
        else if (view is Layout layout) foreach (var child in layout.Children) AttachPressFeedback(child);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading needs both the "work" user mode (case-insensitive) and view rights on "SI";
        // otherwise only the notice is shown.
        if (!Preferences.Default.Get("UserMode", "").Equals("work", StringComparison.OrdinalIgnoreCase) || !AppAccess.CanView("SI"))
        { Notice.Text = "Доступно только сотрудникам с правом просмотра сайта."; return; }
        await LoadAsync();
    }

    /// <summary>
    /// Gives "" when the key is missing or holds a non-string value such as null or a number.
    /// </summary>
    private static string Str(JsonElement x, string key) => x.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private async Task LoadAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // The selected id is saved before the rows are cleared so the same lead can be
            // reselected after the reload.
            var selectedId = (LeadPicker.SelectedItem as LeadRow)?.Id;
            var doc = await _api.GrowthReadAsync("site-growth-admin/b2b");
            _leads.Clear();
            // The response must be a JSON array; a row without a numeric id throws, and rows added
            // before it stay in _leads.
            foreach (var x in doc.EnumerateArray())
            {
                long? draftId = null;
                string? draftKind = null;
                // A missing draft or a non-object draft leaves both draft fields null.
                if (x.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.Object)
                {
                    draftId = d.GetProperty("id").GetInt64();
                    draftKind = Str(d, "draft_kind");
                }
                // The final flag is true when the draft has a numeric linked_order_id or
                // linked_manufacturing_id.
                _leads.Add(new LeadRow(x.GetProperty("id").GetInt64(), Str(x, "company"), Str(x, "contactname"), Str(x, "email"), Str(x, "phone"), Str(x, "message"), Str(x, "status"),
                    Str(x, "assigned_name"), Str(x, "contact_note"), draftId, draftKind,
                    x.TryGetProperty("draft", out var dr) && dr.ValueKind == JsonValueKind.Object && ((dr.TryGetProperty("linked_order_id", out var linkedOrder) && linkedOrder.ValueKind == JsonValueKind.Number) || (dr.TryGetProperty("linked_manufacturing_id", out var linkedMnf) && linkedMnf.ValueKind == JsonValueKind.Number))));
            }
            FilterRows(selectedId);
        }
        catch (Exception ex) { Notice.Text = "Не удалось загрузить заявки: " + ex.Message; }
        finally { _busy = false; }
    }

    private void FilterRows(long? selectedId = null)
    {
        // Clamping turns an index of -1 into 0, so a picker with nothing selected acts as "all".
        var status = _filterKeys[Math.Clamp(StatusFilter.SelectedIndex, 0, _filterKeys.Length - 1)];
        _filtered.Clear();
        foreach (var row in _leads.Where(x => status == "" || x.Status == status)) _filtered.Add(row);
        // If the saved lead is filtered out or no id was given, the selection becomes null.
        LeadPicker.SelectedItem = _filtered.FirstOrDefault(x => x.Id == selectedId);
    }

    private void FilterChanged(object? sender, EventArgs e) => FilterRows();

    private void LeadSelected(object? sender, EventArgs e)
    {
        var lead = LeadPicker.SelectedItem as LeadRow;
        LeadDetails.Text = lead == null ? "Выберите заявку" : $"{lead.Company}\nКонтакт: {lead.Contact}\n{lead.Email}\n{lead.Phone}\n\n{lead.Message}";
        AssignedTo.Text = lead == null ? "" : "Ответственный: " + (string.IsNullOrWhiteSpace(lead.AssignedName) ? "ещё не назначен" : lead.AssignedName);
        // The draft button appears only for a positive draft id that is not yet linked to an
        // order.
        ContactNote.Text = lead?.Note; OpenDraftButton.IsVisible = lead?.DraftId is > 0 && !lead.IsOrderSaved;
        DraftInfo.Text = lead?.DraftId is long did
            ? $"{(lead.IsOrderSaved ? "Черновик передан в раздел заказов" : "Черновик ожидает сохранения в редакторе")} #{did} ({(lead.DraftKind == "supply" ? "поставка" : "контрактное производство")})."
            : "";
    }

    /// <summary>
    /// _busy is cleared before LoadAsync runs, because LoadAsync does nothing while it is set; the
    /// reload happens even after a failed command.
    /// </summary>
    private async Task ExecuteAsync(Func<LeadRow, Task> command)
    {
        // A busy page also reports "select a lead".
        if (_busy || LeadPicker.SelectedItem is not LeadRow lead) { Notice.Text = "Выберите заявку"; return; }
        if (!AppAccess.CanEdit("SI")) { Notice.Text = "Нет права изменения заявок."; return; }
        _busy = true;
        try { await command(lead); Notice.Text = "✓ Изменения сохранены"; }
        catch (Exception ex) { Notice.Text = ex.Message; } finally { _busy = false; }
        await LoadAsync();
    }

    private Task UpdateStatusAsync(string status) => ExecuteAsync(async lead =>
        await _api.GrowthWriteAsync($"site-growth-admin/b2b/{lead.Id}/status", new { status, contactNote = ContactNote.Text }, true));

    /// <summary>
    /// Uses the same guards as ExecuteAsync but navigates to an editor instead of reloading. For
    /// example, kind "supply" with draftId 17 goes to "order-editor?b2bdraft=17".
    /// </summary>
    private async Task QualifyAsync(string kind)
    {
        if (_busy || LeadPicker.SelectedItem is not LeadRow lead) { Notice.Text = "Выберите заявку"; return; }
        if (!AppAccess.CanEdit("SI")) { Notice.Text = "Нет права изменения заявок."; return; }
        _busy = true;
        try
        {
            var doc = await _api.GrowthWriteAsync($"site-growth-admin/b2b/{lead.Id}/qualify", new { kind, contactNote = ContactNote.Text });
            var draftId = doc.GetProperty("draftId").GetInt64();
            if (draftId <= 0) throw new InvalidOperationException("API не вернул номер черновика.");
            // Any kind other than "supply" opens the manufacturing editor.
            string target = kind == "supply" ? "order-editor" : "manufacturing-order-editor";
            await Shell.Current.GoToAsync($"{target}?b2bdraft={draftId}");
        }
        catch (Exception ex) { Notice.Text = "Не удалось открыть редактор: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Reopens an existing draft without an API call and does not check _busy.
    /// </summary>
    private async void OpenDraftClicked(object? sender, EventArgs e)
    {
        if (LeadPicker.SelectedItem is not LeadRow { DraftId: > 0 } lead || lead.IsOrderSaved) return;
        var target = lead.DraftKind == "supply" ? "order-editor" : "manufacturing-order-editor";
        await Shell.Current.GoToAsync($"{target}?b2bdraft={lead.DraftId!.Value}");
    }

    private async void RefreshClicked(object? sender, EventArgs e) => await LoadAsync();
    private async void ProgressClicked(object? sender, EventArgs e) => await UpdateStatusAsync("in_progress");
    private async void RejectClicked(object? sender, EventArgs e) => await UpdateStatusAsync("rejected");
    private async void SupplyClicked(object? sender, EventArgs e) => await QualifyAsync("supply");
    private async void ManufacturingClicked(object? sender, EventArgs e) => await QualifyAsync("manufacturing");

    /// <summary>
    /// Title maps status keys to the same labels as _filterNames and shows unknown statuses
    /// unchanged; for example, id 5, company "X" and status "new" give "#5 · X · Новая".
    /// </summary>
    private sealed record LeadRow(long Id, string Company, string Contact, string Email, string Phone, string Message, string Status,
        string AssignedName, string Note, long? DraftId, string? DraftKind, bool IsOrderSaved)
    {
        public string Title => $"#{Id} · {Company} · {Status switch { "new" => "Новая", "in_progress" => "В работе", "processed" => "Обработана", "rejected" => "Отказ", _ => Status }}";
    }
}
