/*
 * A page for editing site gift sets. On first appearance it loads the published products, then the
 * existing sets, from the growth API. Picking a set fills the editor fields. Product membership is
 * kept as comma-separated ids in the SetProductIds entry, and Names renders those ids using the
 * loaded products. Saving sends every field through Run, keeps the id the server returns in
 * _setId, and reloads the sets so the picker re-selects that set.
 */
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class SiteGiftSetsEditorPage : ContentPage
{
	/// <summary>
	/// Set only after LoadSection finishes without throwing, so a failed load is retried on the
	/// next appearance.
	/// </summary>
	private bool _initialDataLoaded;
	/// <summary>
	/// Zero means a new set. After a save it holds the id returned by the server, so later saves
	/// target the same set.
	/// </summary>
	private long _setId;
	private readonly ApiServices _api = new();
	private readonly System.Collections.ObjectModel.ObservableCollection<SetChoice> _sets = [];
	private readonly System.Collections.ObjectModel.ObservableCollection<ProductChoice> _products = [];
	private readonly System.Collections.ObjectModel.ObservableCollection<ProductChoice> _promotionProducts = [];
	public SiteGiftSetsEditorPage()
	{
		InitializeComponent();
		SetNavigationBar(this);
		WireAnimations(Content);
		SetPicker.ItemsSource = _sets;
		SetProductPicker.ItemsSource = _products;
	}

	private static void SetNavigationBar(Page page)
	{
		if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
		{
			Shell.SetNavBarIsVisible(page, true);
		}
		else if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
		{
			Shell.SetNavBarIsVisible(page, false);
		}
	}
	/// <summary>
	/// Both conditions are required. A missing UserMode preference reads as empty, so access is
	/// denied.
	/// </summary>
	private static bool Allowed() => AppAccess.CanView("SI") && Preferences.Default.Get("UserMode", string.Empty).Equals("work", StringComparison.OrdinalIgnoreCase);
	protected override async void OnAppearing()
	{
		base.OnAppearing();
		if (!Allowed())
		{
			NoticeLabel.Text = "Недостаточно прав для этого раздела";
		}
		else if (!_initialDataLoaded)
		{
			// Run checks permission again, and on success shows the done mark.
			await Run(LoadSection);
		}
	}
	private void WireAnimations(IView v)
	{
		if (v is Button b)
		{
			// Only enabled buttons shrink, but release always scales back to 1, so the button is
			// never left shrunk.
			b.Pressed += (_, _) => { if (b.IsEnabled) b.ScaleTo(.965, 85, Easing.CubicOut); };
			b.Released += (_, _) => b.ScaleTo(1, 120, Easing.CubicOut);
		}
		else if (v is Border bd)
		{
			// Only Border, ScrollView and Layout are walked into, so buttons inside any other
			// container get no animation.
			WireAnimations(bd.Content);
		}
		else if (v is ScrollView sv)
		{
			WireAnimations(sv.Content);
		}
		else if (v is Layout layout)
		{
			foreach (IView child in layout.Children)
			{
				WireAnimations(child);
			}
		}
	}
	private async Task Run(Func<Task> action)
	{
		if (!Allowed()) { NoticeLabel.Text = "Недостаточно прав для этого раздела"; return; }
		// Any exception, including a parse or HTTP failure in the action, is shown as its message
		// instead of crashing the page.
		try { await action(); NoticeLabel.Text = "✓ Готово"; }
		catch (Exception exception) { NoticeLabel.Text = exception.Message; }
	}
	private async Task LoadSection()
	{
		// Products load first so that Names can resolve product names when LoadSets re-selects a
		// set.
		await LoadProducts();
		await LoadSets();
		_initialDataLoaded = true;
	}
	private async Task LoadProducts()
	{
		JsonElement products = await _api.GrowthReadAsync("site-growth-admin/published-products");
		_products.Clear();
		_promotionProducts.Clear();
		// Id 0 stands for all products in this list only, and the real products follow it.
		_promotionProducts.Add(new ProductChoice(0, "Все товары сайта"));
		foreach (JsonElement product in products.EnumerateArray())
		{
			long id = product.GetProperty("id").GetInt64();
			string name = product.GetProperty("name").GetString() ?? "Товар";
			ProductChoice choice = new(id, $"{name} · #{id}");
			_products.Add(choice);
			_promotionProducts.Add(choice);
		}
	}
	private string Names(string ids)
	{
		// Unparseable and non-positive entries are dropped. For example, "5, x,7" becomes [5,7].
		// If 7 is not a loaded product, that entry renders as "Товар #7".
		long[] lookup = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => long.TryParse(x, out long id) ? id : 0).Where(x => x > 0).ToArray();
		if (lookup.Length == 0) return "Товары ещё не выбраны";
		return string.Join(" · ", lookup.Select(id => _products.FirstOrDefault(x => x.Id == id)?.Name ?? $"Товар #{id}"));
	}
	private static string AppendId(string ids, long id)
	{
		// Non-numeric entries are discarded and the text is rebuilt without spaces. Duplicates and
		// ids of 0 or less are not added. For example, "3,5" plus 5 stays "3,5", while plus 8
		// gives "3,5,8".
		List<long> result = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => long.TryParse(x, out _)).Select(long.Parse).ToList();
		if (id > 0 && !result.Contains(id)) result.Add(id);
		return string.Join(",", result);
	}
	private static string DropLastId(string ids)
	{
		List<long> result = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => long.TryParse(x, out _)).Select(long.Parse).ToList();
		// Removes only the most recently appended id. An empty list stays empty.
		if (result.Count > 0) result.RemoveAt(result.Count - 1);
		return string.Join(",", result);
	}
	private void AddSetProductClicked(object sender, EventArgs e)
	{
		if (SetProductPicker.SelectedItem is not ProductChoice product) return;
		SetProductIds.Text = AppendId(SetProductIds.Text, product.Id);
		SetProductNames.Text = Names(SetProductIds.Text);
	}
	private void RemoveSetProductClicked(object sender, EventArgs e)
	{
		SetProductIds.Text = DropLastId(SetProductIds.Text);
		SetProductNames.Text = Names(SetProductIds.Text);
	}
	private async Task LoadSets()
	{
		JsonElement sets = await _api.GrowthReadAsync("site-growth-admin/sets");
		_sets.Clear();
		foreach (JsonElement set in sets.EnumerateArray())
		{
			long id = set.GetProperty("id").GetInt64();
			string title = set.GetProperty("title").GetString() ?? "";
			_sets.Add(new SetChoice(id, $"#{id} · {title}", title, set.GetProperty("description").GetString() ?? "", set.GetProperty("productids").EnumerateArray().Select(x => x.GetInt64()).ToArray(), set.GetProperty("active").GetBoolean(), set.GetProperty("sortorder").GetInt32()));
		}
		// Re-selects the set being edited after a reload. When no set has that id, as after a new
		// set, the selection is cleared.
		SetPicker.SelectedItem = _sets.FirstOrDefault(x => x.Id == _setId);
	}
	private void SetSelected(object sender, EventArgs e)
	{
		if (SetPicker.SelectedItem is not SetChoice set) return;
		_setId = set.Id;
		SetTitle.Text = set.Title;
		SetDescription.Text = set.Description;
		SetProductIds.Text = string.Join(",", set.ProductIds);
		SetEnabled.IsToggled = set.Active;
		SetProductNames.Text = Names(SetProductIds.Text);
		SaveSetButton.Text = "Сохранить изменения подборки";
	}
	private void NewSet_Clicked(object sender, EventArgs e)
	{
		// Clearing the id makes the next save create a set instead of updating one.
		_setId = 0;
		SetPicker.SelectedItem = null;
		SetTitle.Text = "";
		SetDescription.Text = "";
		SetProductIds.Text = "";
		SetProductNames.Text = "Товары ещё не выбраны";
		SetEnabled.IsToggled = false;
		SaveSetButton.Text = "Создать подборку";
	}
	/// <summary>
	/// Unlike AppendId, a non-numeric entry throws here, and Run reports it without sending
	/// anything.
	/// </summary>
	private static long[] Ids(string input) => (input ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(long.Parse).ToArray();
	private async void SaveSet_Clicked(object sender, EventArgs e) => await Run(async () =>
	{
		// The sort order is carried over from the loaded set, or is 0 for a new one. The response
		// must contain an id, which becomes the current set.
		_setId = (await _api.GrowthWriteAsync("site-growth-admin/sets", new { id = _setId, title = SetTitle.Text, description = SetDescription.Text, productIds = Ids(SetProductIds.Text), active = SetEnabled.IsToggled, sortOrder = _sets.FirstOrDefault(x => x.Id == _setId)?.SortOrder ?? 0 })).GetProperty("id").GetInt64();
		await LoadSets();
	});
	private sealed record ProductChoice(long Id, string Name);
	private sealed record SetChoice(long Id, string Name, string Title, string Description, long[] ProductIds, bool Active, int SortOrder);
}
