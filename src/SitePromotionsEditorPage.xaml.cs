/*
 * Lets a permitted user list, create and edit site promotions through the site-growth admin API.
 * On first appearance it checks access, then loads published products and then promotions into
 * observable collections that back the pickers. Choosing a promotion copies its fields into the
 * form, and the new-promotion button clears them. Saving validates the form, turns the entered
 * dates into whole days at UTC+3, posts the promotion and reloads the list. Loads and saves run
 * through Run, which rechecks access and writes the outcome to NoticeLabel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;

namespace BrireLor;

/// <summary>Промоакции сайта: выбор из списка, создание и редактирование.</summary>
public partial class SitePromotionsEditorPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<PromoChoice> _promos = new();
    private readonly ObservableCollection<ProductChoice> _products = new();
    /// <summary>
    /// Backs PromoProductPicker and holds the loaded products behind a leading entry with Id 0,
    /// which stands for all site products and is sent as a null product id.
    /// </summary>
    private readonly ObservableCollection<ProductChoice> _promotionProducts = new();
    /// <summary>
    /// Set only after both loads succeed, so a failed load is retried on the next OnAppearing.
    /// </summary>
    private bool _initialDataLoaded;
    /// <summary>
    /// Zero means the form describes a new promotion; after a save it holds the returned id so the
    /// reloaded list can reselect it.
    /// </summary>
    private long _promoId;

    public SitePromotionsEditorPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        WireAnimations(Content);
        // Index 0 of PromoKindPicker is the percent kind and index 1 is fixed roubles.
        PromoPicker.ItemsSource = _promos; PromoKindPicker.SelectedIndex = 0;
        PromoProductPicker.ItemsSource = _promotionProducts;
    }

    private static void SetNavigationBar(Page page)
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(page, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(page, false);
    }

    /// <summary>
    /// Both conditions must hold; a missing UserMode preference reads as an empty string and fails
    /// the comparison.
    /// </summary>
    private static bool Allowed()
        => AppAccess.CanView("SI") && Preferences.Default.Get("UserMode", string.Empty)
            .Equals("work", StringComparison.OrdinalIgnoreCase);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!Allowed()) { NoticeLabel.Text = "Недостаточно прав для этого раздела"; return; }
        // Run checks Allowed again before loading.
        if (!_initialDataLoaded) await Run(LoadSection);
    }

    /// <summary>
    /// Walks the visual tree and descends only through Border, ScrollView and Layout, so buttons
    /// inside other containers get no press animation.
    /// </summary>
    private void WireAnimations(IView v)
    {
        if (v is Button b)
        {
            // The shrink is skipped for disabled buttons, but Released always restores scale 1.
            b.Pressed += (_, _) => { if (b.IsEnabled) _ = b.ScaleTo(.965, 85, Easing.CubicOut); };
            b.Released += (_, _) => _ = b.ScaleTo(1, 120, Easing.CubicOut);
        }
        else if (v is Border bd) WireAnimations(bd.Content);
        else if (v is ScrollView sv) WireAnimations(sv.Content);
        else if (v is Layout lay) foreach (IView c in lay.Children) WireAnimations(c);
    }

    /// <summary>
    /// Exceptions are not rethrown; their message replaces the success text in NoticeLabel.
    /// </summary>
    private async Task Run(Func<Task> action)
    { if (!Allowed()) { NoticeLabel.Text = "Недостаточно прав для этого раздела"; return; } try { await action(); NoticeLabel.Text = "✓ Готово"; } catch (Exception ex) { NoticeLabel.Text = ex.Message; } }

    /// <summary>
    /// Products load first so that _promotionProducts is filled before promotions can be selected
    /// and matched to their product.
    /// </summary>
    private async Task LoadSection()
    {
        await LoadProducts();
        await LoadPromo();
        _initialDataLoaded = true;
    }

    private async Task LoadProducts()
    {
        var data = await _api.GrowthReadAsync("site-growth-admin/published-products");
        _products.Clear(); _promotionProducts.Clear();
        _promotionProducts.Add(new ProductChoice(0, "Все товары сайта"));
        foreach (JsonElement r in data.EnumerateArray())
        {
            long id = r.GetProperty("id").GetInt64();
            string name = r.GetProperty("name").GetString() ?? "Товар";
            var choice = new ProductChoice(id, $"{name} · #{id}");
            _products.Add(choice);
            _promotionProducts.Add(choice);
        }
        // Each product reload resets the product picker to the all-products entry.
        PromoProductPicker.SelectedItem = _promotionProducts.FirstOrDefault(x => x.Id == 0);
    }

    private async Task LoadPromo()
    {
        var data = await _api.GrowthReadAsync("site-growth-admin/promotions");
        _promos.Clear();
        foreach (JsonElement r in data.EnumerateArray())
        {
            // code and maxuses must be present, but a JSON null in either becomes a C# null.
            long id = r.GetProperty("id").GetInt64(); string title = r.GetProperty("title").GetString() ?? ""; string? code = r.GetProperty("code").ValueKind != JsonValueKind.Null ? r.GetProperty("code").GetString() : null; int? maxUses = r.GetProperty("maxuses").ValueKind != JsonValueKind.Null ? r.GetProperty("maxuses").GetInt32() : null;
            // The display name falls back to "авто" when there is no code; missing discountkind
            // reads as "percent", and a non-numeric fixedrub, productid or date reads as 0 or
            // null.
            _promos.Add(new PromoChoice(id, $"#{id} · {title} · {code ?? "авто"}", title, code, r.GetProperty("percent").GetInt32(),
                r.TryGetProperty("discountkind", out var kind) ? kind.GetString() ?? "percent" : "percent",
                r.TryGetProperty("fixedrub", out var fixedRub) && fixedRub.ValueKind == JsonValueKind.Number ? fixedRub.GetInt32() : 0,
                r.GetProperty("minimumrub").GetInt32(), maxUses, r.GetProperty("active").GetBoolean(),
                r.TryGetProperty("productid", out var pid) && pid.ValueKind == JsonValueKind.Number ? pid.GetInt64() : null,
                r.TryGetProperty("startsat", out var ps) && ps.ValueKind == JsonValueKind.String ? ps.GetDateTimeOffset() : null,
                r.TryGetProperty("endsat", out var pe) && pe.ValueKind == JsonValueKind.String ? pe.GetDateTimeOffset() : null));
        }
        PromoCountLabel.Text = "Зарегистрировано акций: " + _promos.Count;
        // When _promoId is 0 or not in the reloaded list, FirstOrDefault yields null and the
        // picker is cleared.
        PromoPicker.SelectedItem = _promos.FirstOrDefault(x => x.Id == _promoId);
    }

    private void PromoSelected(object sender, EventArgs e)
    {
        // A cleared picker, as after NewPromo_Clicked, leaves the form unchanged.
        if (PromoPicker.SelectedItem is not PromoChoice p) return;
        _promoId = p.Id;
        PromoTitleEntry.Text = p.Title;
        PromoCodeEntry.Text = p.Code;
        // Any kind other than "fixed" is shown as percent.
        PromoKindPicker.SelectedIndex = p.Kind == "fixed" ? 1 : 0;
        PromoPercentEntry.Text = p.Percent.ToString();
        PromoFixedEntry.Text = p.FixedRub.ToString();
        PromoMinimumEntry.Text = p.Minimum.ToString();
        PromoLimitEntry.Text = p.MaxUses?.ToString();
        PromoEnabled.IsToggled = p.Active;
        PromoProductIdEntry.Text = p.ProductId?.ToString();
        // A product id missing from the loaded list falls back to the all-products entry.
        PromoProductPicker.SelectedItem = _promotionProducts.FirstOrDefault(x => x.Id == (p.ProductId ?? 0)) ?? _promotionProducts.FirstOrDefault(x => x.Id == 0);
        // Dates are shown at UTC+3, matching how MoscowPromotionDate builds them, so a stored end
        // of 23:59:59.9999999 +03:00 shows as that same day.
        PromoStartsAtEntry.Text = p.StartsAt?.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yyyy");
        PromoEndsAtEntry.Text = p.EndsAt?.ToOffset(TimeSpan.FromHours(3)).ToString("dd.MM.yyyy");
        SavePromoButton.Text = "Сохранить изменения акции";
    }
    private void NewPromo_Clicked(object sender, EventArgs e)
    {
        // A zero id makes the next save send id 0 for a new promotion.
        _promoId = 0; PromoPicker.SelectedItem = null;
        PromoTitleEntry.Text = string.Empty; PromoCodeEntry.Text = string.Empty; PromoKindPicker.SelectedIndex = 0; PromoPercentEntry.Text = string.Empty; PromoFixedEntry.Text = string.Empty; PromoMinimumEntry.Text = "0"; PromoLimitEntry.Text = string.Empty;
        PromoProductIdEntry.Text = string.Empty; PromoProductPicker.SelectedItem = _promotionProducts.FirstOrDefault(x => x.Id == 0);
        PromoStartsAtEntry.Text = string.Empty;
        PromoEndsAtEntry.Text = string.Empty; PromoEnabled.IsToggled = false;
        SavePromoButton.Text = "Создать акцию";
    }
    private void PromoKindChanged(object sender, EventArgs e)
    { bool fixed_ = PromoKindPicker.SelectedIndex == 1; PromoPercentEntry.IsVisible = !fixed_; PromoFixedEntry.IsVisible = fixed_; }
    /// <summary>
    /// Blank input gives null, and text not in dd.MM.yyyy throws FormatException for the caller to
    /// report. A start becomes midnight at +03:00. An end becomes one tick before the next
    /// midnight, so entering the same day for both gives a valid one-day range.
    /// </summary>
    private static DateTimeOffset? MoscowPromotionDate(string? value, bool end)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!DateTime.TryParseExact(value.Trim(), "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) throw new FormatException("Введите дату акции в формате ДД.ММ.ГГГГ.");
        DateTime start = DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified);
        return new DateTimeOffset(end ? start.AddDays(1).AddTicks(-1) : start, TimeSpan.FromHours(3));
    }

    private async void SavePromo_Clicked(object sender, EventArgs e)
    {
        string kind = PromoKindPicker.SelectedIndex == 1 ? "fixed" : "percent";
        // A blank minimum counts as 0; only non-numeric text is rejected.
        if (!int.TryParse(string.IsNullOrWhiteSpace(PromoMinimumEntry.Text) ? "0" : PromoMinimumEntry.Text, out int minimum)) { NoticeLabel.Text = "Введите минимальную сумму"; return; }
        int percent = int.TryParse(PromoPercentEntry.Text, out var p) ? p : 0;
        int fixedRub = int.TryParse(PromoFixedEntry.Text, out var f) ? f : 0;
        // Only the active kind is range-checked: percent must be 1–100 and fixed roubles
        // 1–1,000,000. The other value is still sent, as 0 if blank.
        if (kind == "percent" ? percent is < 1 or > 100 : fixedRub is < 1 or > 1000000) { NoticeLabel.Text = "Проверьте размер скидки."; return; }
        // A blank or non-numeric limit is sent as null.
        int? max = int.TryParse(PromoLimitEntry.Text, out var m) ? m : null;
        long? productId = PromoProductPicker.SelectedItem is ProductChoice selectedProduct && selectedProduct.Id > 0 ? selectedProduct.Id : null;
        DateTimeOffset? start;
        DateTimeOffset? end;
        try
        {
            start = MoscowPromotionDate(PromoStartsAtEntry.Text, false);
            end = MoscowPromotionDate(PromoEndsAtEntry.Text, true);
        }
        catch (FormatException ex) { NoticeLabel.Text = ex.Message; return; }
        // Compares instants; since end dates cover the whole day, equal start and end days pass.
        if (start.HasValue && end.HasValue && end <= start) { NoticeLabel.Text = "Дата окончания должна быть после начала акции."; return; }
        await Run(async () => {
            // A response without an id throws inside Run and is shown as the notice instead of
            // updating _promoId.
            _promoId = (await _api.GrowthWriteAsync("site-growth-admin/promotions", new { id = _promoId, title = PromoTitleEntry.Text, code = PromoCodeEntry.Text, percent = percent, discountKind = kind, fixedRub = fixedRub, minimumRub = minimum, maxUses = max, active = PromoEnabled.IsToggled, productId = productId, startsAt = start, endsAt = end })).GetProperty("id").GetInt64();
            await LoadPromo();
        });
    }

    private sealed record ProductChoice(long Id, string Name);

    private sealed record PromoChoice(long Id, string Name, string Title, string? Code, int Percent, string Kind, int FixedRub, int Minimum, int? MaxUses, bool Active, long? ProductId, DateTimeOffset? StartsAt, DateTimeOffset? EndsAt);
}
