/*
 * A MAUI page edits, for one published site product, its list of related product ids. The ids are
 * kept as a comma-separated string in RelationIds, with readable names shown beside them. On
 * appearing it checks access and loads the published products into both pickers once. Picking a
 * main product fetches its current relations, the add and remove buttons edit the id string
 * locally, and save writes the parsed ids for the product recorded in RelationProduct. Server
 * calls go through Run, which rechecks access and reports success or the exception message in
 * NoticeLabel.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;

namespace BrireLor;

public partial class SiteRelatedProductsPage : ContentPage
{
    private readonly ApiServices _api = new();
    private readonly ObservableCollection<ProductChoice> _products = new();
    /// <summary>
    /// Filled with the same products as _products, behind a leading id 0 entry for all site
    /// products.
    /// </summary>
    private readonly ObservableCollection<ProductChoice> _promotionProducts = new();
    /// <summary>
    /// Set only after LoadProducts completes, so a failed load is retried on the next appearance.
    /// </summary>
    private bool _initialDataLoaded;

    public SiteRelatedProductsPage()
    {
        InitializeComponent();
        SetNavigationBar(this);
        WireAnimations(Content);

        RelationMainPicker.ItemsSource = _products;
        RelationPickRelated.ItemsSource = _products;
    }

    private static void SetNavigationBar(Page page)
    {
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(page, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(page, false);
    }

    /// <summary>
    /// Both the "SI" view right and a stored UserMode of "work" (any letter case) are required.
    /// </summary>
    private static bool Allowed() => AppAccess.CanView("SI") &&
                                     Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!Allowed())
        {
            NoticeLabel.Text = "Недостаточно прав для этого раздела";
            return;
        }

        if (!_initialDataLoaded)
            await Run(LoadSection);
    }

    private void WireAnimations(IView v)
    {
        if (v is Button b)
        {
            // Only enabled buttons shrink on press, but release always restores full scale.
            b.Pressed += (_, _) => { if (b.IsEnabled) b.ScaleTo(.965, 85, Easing.CubicOut); };
            b.Released += (_, _) => b.ScaleTo(1, 120, Easing.CubicOut);
        }
        else if (v is Border r) WireAnimations(r.Content);
        else if (v is ScrollView s) WireAnimations(s.Content);
        else if (v is Layout l) foreach (var c in l.Children) WireAnimations(c);
    }

    /// <summary>
    /// Access is checked again here because handlers can call Run without passing through
    /// OnAppearing.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (!Allowed()) { NoticeLabel.Text = "Недостаточно прав для этого раздела"; return; }
        try { await action(); NoticeLabel.Text = "✓ Готово"; }
        catch (Exception ex) { NoticeLabel.Text = ex.Message; }
    }

    private async Task LoadSection()
    {
        await LoadProducts();
        _initialDataLoaded = true;
    }

    private async Task LoadProducts()
    {
        var products = await _api.GrowthReadAsync("site-growth-admin/published-products");
        _products.Clear();
        _promotionProducts.Clear();
        _promotionProducts.Add(new ProductChoice(0, "Все товары сайта"));
        foreach (var p in products.EnumerateArray())
        {
            var id = p.GetProperty("id").GetInt64();
            var name = p.GetProperty("name").GetString() ?? "Товар";
            var choice = new ProductChoice(id, $"{name} · #{id}");
            _products.Add(choice);
            _promotionProducts.Add(choice);
        }
        
    }

    private string Names(string ids)
    {
        // Entries that fail to parse or are not positive are dropped, so "5, x,0,7" lists ids 5
        // and 7. Ids missing from _products fall back to "Товар #id".
        var list = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => long.TryParse(x, out var id) ? id : 0).Where(x => x > 0).ToArray();
        return list.Length == 0
            ? "Товары ещё не выбраны"
            : string.Join(" · ", list.Select(id => _products.FirstOrDefault(x => x.Id == id)?.Name ?? $"Товар #{id}"));
    }

    private static string AppendId(string ids, long id)
    {
        // Keeps existing order, skipping duplicates and ids of 0 or less: "3,5" plus 5 stays
        // "3,5", plus 8 becomes "3,5,8".
        var list = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => long.TryParse(x, out _)).Select(long.Parse).ToList();
        if (id > 0 && !list.Contains(id)) list.Add(id);
        return string.Join(",", list);
    }

    private static string DropLastId(string ids)
    {
        var list = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => long.TryParse(x, out _)).Select(long.Parse).ToList();
        // An empty list stays empty, giving an empty string.
        if (list.Count > 0) list.RemoveAt(list.Count - 1);
        return string.Join(",", list);
    }

    private void AddRelationClicked(object sender, EventArgs e)
    {
        // Ignores a missing selection and refuses to relate the main product to itself.
        if (RelationPickRelated.SelectedItem is not ProductChoice selected || selected.Id == (RelationMainPicker.SelectedItem as ProductChoice)?.Id) return;
        RelationIds.Text = AppendId(RelationIds.Text, selected.Id);
        RelationNames.Text = Names(RelationIds.Text);
    }

    private void RemoveRelationClicked(object sender, EventArgs e)
    {
        RelationIds.Text = DropLastId(RelationIds.Text);
        RelationNames.Text = Names(RelationIds.Text);
    }

    private async void RelationMainChanged(object sender, EventArgs e)
    {
        if (RelationMainPicker.SelectedItem is not ProductChoice selected) return;
        // RelationProduct is cleared so a save before the fetch finishes fails to parse instead of
        // writing to the previously chosen product.
        RelationProduct.Text = "";
        RelationIds.Text = "";
        RelationNames.Text = Names(RelationIds.Text);
        await Run(async () =>
        {
            var data = await _api.GrowthReadAsync($"site-growth-admin/relations/{selected.Id}");
            // Discards the response if another main product was picked while this request was
            // pending.
            if (!Equals(RelationMainPicker.SelectedItem, selected)) return;
            RelationIds.Text = string.Join(",", data.EnumerateArray().Select(x => x.GetProperty("relatedproductid").GetInt64()));
            RelationNames.Text = Names(RelationIds.Text);
            RelationProduct.Text = selected.Id.ToString();
        });
    }

    /// <summary>
    /// Uses long.Parse directly, so a non-numeric entry throws and Run shows its message instead of
    /// saving.
    /// </summary>
    private static long[] Ids(string input) => (input ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(long.Parse).ToArray();

    private async void SaveRelations_Clicked(object sender, EventArgs e) => await Run(async () =>
    {
        // RelationProduct is filled only after relations load, so an empty value throws here and
        // nothing is written.
        var product = long.Parse(RelationProduct.Text ?? "");
        await _api.GrowthWriteAsync($"site-growth-admin/relations/{product}", Ids(RelationIds.Text), true);
    });

    private sealed record ProductChoice(long Id, string Name);
}
