/*
 * Builds a candle's composition from warehouse consumables and saves it. Each time the page
 * appears it fetches data for the stored "UserMode" preference and groups the consumables by
 * category into tabs, with a candle-data tab first and a finish tab last. SelectTab switches which
 * of three templates is visible. The category and candle pickers fill idcategory and idsvechi, and
 * consumables count as chosen through their IsSwitchToggled flag. SaveCandleAsync sends the
 * toggled items with those ids, then clears the form and reloads through OnAppearing, while the
 * search bar filters only the current group tab.
 */
using Microsoft.Maui.Controls;
using BrireLor.Models;
using BrireLor.Services;
using System.Text.Json;


namespace BrireLor
{
    public partial class SostavSvechPage : ContentPage
    {
        /// <summary>
        /// Tab captions double as routing keys: Button_Clicked passes a button's text to SelectTab,
        /// which matches "Данные свечи" and "Завершить" literally, so a category with either name
        /// would open that special tab.
        /// </summary>
        private readonly List<string> _tabNames = new();
        private List<SostavGroup> _groups = new();
        private string _currentTab = "Данные свечи";
        /// <summary>
        /// Zero or less means a new candle whose name comes from EntryName; a positive value is an
        /// existing candle chosen in PickerCandle.
        /// </summary>
        private long idsvechi;
        private long idcategory;
        /// <summary>
        /// Re-entry guard for SaveCandleAsync, so a second tap while a save is running returns at
        /// once instead of sending again.
        /// </summary>
        public bool idik = false;
        /// <summary>
        /// Group tabs, search results and the finish summary all filter the same Rashodniki
        /// objects, so a toggle made on one tab is still set when another tab is shown.
        /// </summary>
        private SostavAnswer _data= new();
        private readonly ApiServices _apiServices = new();

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (DeviceInfo.Platform == DevicePlatform.Android)
                Shell.SetNavBarIsVisible(this, true);
            else if (DeviceInfo.Platform == DevicePlatform.WinUI)
                Shell.SetNavBarIsVisible(this, false);
            // Runs on every appearance, replacing _data, so toggles made before the page was left
            // are dropped.
            await LoadTabsAsync();
        }

        private async Task LoadTabsAsync()
        {
            _tabNames.Clear();
            _groups.Clear();
            _tabNames.Add("Данные свечи");
            _data = await _apiServices.GetSkladSostavAsync(Preferences.Get("UserMode", ""));
            // Listed categories come first in this order, and unlisted ones get int.MaxValue and
            // keep their source order because OrderBy is stable. For groups Фитили, Прочее, Воск
            // the result is Воск (0), Фитили (3), Прочее.
            var categoryOrder = new List<string> { "Воск", "Отдушки", "Контейнеры", "Фитили", "Упаковка", "Этикетки", "Иное" };
            PickerCategory.ItemsSource = _data.Categories;
            _groups = (_data.Rashodniki ?? new List<SostavModel>())
    .GroupBy(x => x.Categr ?? "Без категории")
    .Select(g => new SostavGroup(g.Key, g.ToList()))
    .OrderBy(g => categoryOrder.Contains(g.Category) ? categoryOrder.IndexOf(g.Category) : int.MaxValue)
    .ToList();

            _tabNames.AddRange(_groups.Select(g => g.Category));
            _tabNames.Add("Завершить");
            // The list is cleared and refilled in place; a copy is assigned, because assigning the
            // same list again is ignored and the tab strip would keep the old contents.
            TabsCollection.ItemsSource = _tabNames.ToList();

            // A reload always returns the user to the candle-data tab.
            SelectTab("Данные свечи");
        }

        /// <summary>
        /// Shows exactly one of the three templates: candle data, finish summary, or the item list
        /// for a group tab.
        /// </summary>
        private void SelectTab(string tab)
        {
            _currentTab = tab;

            if (tab == "Данные свечи")
            {
                GroupItemTemplate.IsEnabled = false;
                GroupItemTemplate.IsVisible = false;
                EndTemplate.IsEnabled = false;
                EndTemplate.IsVisible = false;

                DataCandleTemplate.IsEnabled = true;
                DataCandleTemplate.IsVisible = true;

                return;
            }
            if (tab == "Завершить")
            {
                GroupItemTemplate.IsEnabled = false;
                GroupItemTemplate.IsVisible = false;
                DataCandleTemplate.IsEnabled = false;
                DataCandleTemplate.IsVisible = false;
                EndTemplate.IsEnabled = true;
                EndTemplate.IsVisible = true;
                // Mirrors the naming rule in SaveCandleAsync, so the summary shows the same name
                // that will be saved.
                if (idsvechi <= 0)
                {
                    CandleNameLable.Text = EntryName?.Text ?? "";
                }
                else
                {
                    var selectedCandle = PickerCandle?.SelectedItem as TovariModel;
                    CandleNameLable.Text = selectedCandle?.name ?? "(не выбрано)";
                }
                CandleCountLable.Text = EntryCount?.Text ?? "";
                var selectedCategory = PickerCategory?.SelectedItem as CategoriesModel;
                CandleCategoryLable.Text = selectedCategory?.category ?? "(не выбрано)";
                // The summary lists only consumables whose switch is on, across every category.
                IngridientsCollection.ItemsSource = _data.Rashodniki?.Where(r => r.IsSwitchToggled);
                return;
            }
            else
            {
                GroupItemTemplate.IsEnabled = true;
                GroupItemTemplate.IsVisible = true;
                EndTemplate.IsEnabled = false;
                EndTemplate.IsVisible = false;
                DataCandleTemplate.IsEnabled = false;
                DataCandleTemplate.IsVisible = false;
            }

            // Only group tabs reach this, so the list is refiltered with the current search text.
            UpdateGroupItems();
        }
        /// <summary>
        /// Validates the first tab, sends the toggled consumables, and on success resets pickers,
        /// entries and ids before reloading the page data.
        /// </summary>
        private async Task SaveCandleAsync()
        {
            if (idik)
            { return; }
            idik = true;
            try
            {
                string name;
                if (idsvechi <= 0)
                {
                    name = EntryName?.Text ?? "";
                }
                else
                {
                    var selectedCandle = PickerCandle?.SelectedItem as TovariModel;
                    name = selectedCandle?.name ?? "(не выбрано)";
                }
                string count = EntryCount?.Text ?? "";
                string? selectedCategory = (PickerCategory?.SelectedItem as CategoriesModel)?.category;

                // A category must be selected, but the count is only checked for being non-empty.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(count) || (PickerCategory?.SelectedIndex ?? -1) < 0)
                {
                    await DisplayAlertAsync("Внимание", "Пожалуйста, заполните все данные на первой вкладке.", "Ок");
                    return;
                }

                // ✅ собираем все выбранные расходники
                List<SostavModel> selectedItems = new();

                selectedItems = _data.Rashodniki
                    .Where(r => r.IsSwitchToggled)
                    .ToList();
                // Non-numeric text becomes 0: "12" gives 12, "abc" gives 0.
                int quantity = int.TryParse(count, out int c) ? c : 0;
                await ShowStatusAsync("Сохраняем данные...", true);

                bool success = await _apiServices.SaveCandleAsync(selectedItems, Preferences.Get("UserMode", ""), name, quantity, idcategory, idsvechi);
                // The loading call above left the spinner running and visible, so it is stopped
                // here before the result message replaces it.
                StatusIndicator.IsRunning = false;
                if (success)
                {
                    await ShowStatusAsync("Добавление свечи успешно!");
                    // ✅ очищаем всё после успешного сохранения
                    _tabNames.Clear();
                    _groups.Clear();
                    EntryName.Text = "";
                    EntryCount.Text = "";
                    PickerCategory.SelectedIndex = -1;
                    PickerCandle.ItemsSource = null;
                    PickerCandle.SelectedIndex = -1;
                    idsvechi = 0;
                    idcategory = 0;
                    // Called without awaiting, so the reload carries on after this method's
                    // finally block has cleared idik.
                    OnAppearing();
                }
                else
                {
                    await ShowStatusAsync("Свеча не добавлена. Пожалуйста, попробуйте снова!");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при добавлении расхода: {ex}");
                StatusIndicator.IsRunning = false;
                await ShowStatusAsync("Произошла ошибка при внесении данных ❌");
            }
            finally
            {
                // Runs on every exit, including the validation return and exceptions, so the guard
                // never stays set.
                idik = false;
            }
        }
        /// <summary>
        /// With isLoading true the grid stays up until a later call fades it out; otherwise the
        /// message shows for durationMs (2000 ms by default) between two 250 ms fades, about 2.5 s
        /// in all.
        /// </summary>
        private async Task ShowStatusAsync(string message, bool isLoading = false, int durationMs = 2000)
        {
            StatusLabel.Text = message;
            StatusIndicator.IsRunning = isLoading;
            StatusIndicator.IsVisible = isLoading;
            StatusGrid.IsVisible = true;

            // Плавно появляемся
            await StatusGrid.FadeToAsync(1, 250, Easing.CubicIn);

            if (!isLoading)
            {
                await Task.Delay(durationMs);
                // Плавно исчезаем
                await StatusGrid.FadeToAsync(0, 250, Easing.CubicOut);
                StatusGrid.IsVisible = false;
            }
        }

        private async void PickerCategory_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (sender is Picker picker && picker.SelectedIndex != -1)
            {
                LablePickerCategory.IsVisible = false;


                if (picker.SelectedItem is CategoriesModel CategoryItem)
                {
                    idcategory = CategoryItem.id;
                    // Loading the category's candles resets PickerCandle to no selection, which in
                    // turn hides the name entry and clears the chosen candle id through
                    // PickerCandle_SelectedIndexChanged.
                    await LoadSvechi(idcategory);
                }
            }
            else
            {
                // Clearing the selection only shows the hint label and leaves idcategory
                // unchanged.
                LablePickerCategory.IsVisible = true;
            }
        }
        private async Task LoadSvechi(long id)
        {
            var tovars = await _apiServices.GetTovariPoCategoriiAsync(Preferences.Get("UserMode", ""), id);
            // The appended entry has id 0, so picking it sets idsvechi to 0 and reveals EntryName
            // for a new candle's name.
            tovars.Add(new TovariModel() { id = 0, category_id = 0, name = "Новый товар" });
            // Selection is cleared before the new list is bound, which raises
            // PickerCandle_SelectedIndexChanged with no selection.
            PickerCandle.SelectedIndex = -1;
            PickerCandle.ItemsSource = tovars;
        }
        /// <summary>
        /// Keeps idsvechi and EntryName in step: only the id-0 entry shows the entry, and choosing
        /// an existing candle or clearing the picker empties it.
        /// </summary>
        private void PickerCandle_SelectedIndexChanged(object sender, EventArgs e)
        {

            if (sender is Picker picker && picker.SelectedIndex != -1)
            {
                LablePickerCandle.IsVisible = false;


                if (picker.SelectedItem is TovariModel CandleItem)
                {
                    idsvechi = CandleItem.id;
                    if (idsvechi == 0)
                    {
                        EntryName.IsVisible = true;
                    }
                    else
                    {
                        EntryName.IsVisible = false;
                        EntryName.Text = null;
                    }
                }
            }
            else
            {
                LablePickerCandle.IsVisible = true;
                EntryName.IsVisible = false;
                EntryName.Text = null;
                idsvechi = 0;
            }
        }


        private void Button_Clicked(object sender, EventArgs e)
        {
            if (sender is Button btn)
            {
                // Clearing the text can raise SearchBar_TextChanged, which filters for the
                // previous tab before SelectTab changes _currentTab.
                searchBar.Text = "";
                string tabName = btn.Text;
                SelectTab(tabName);
            }
        }
        private async void Button_Clicked_1(object sender, EventArgs e)
        {
            await SaveCandleAsync();
        }
        /// <summary>
        /// Walks up the Parent chain starting with the element itself and returns the first match
        /// of type T, or null at the top of the tree.
        /// </summary>
        private T FindParent<T>(Element element) where T : Element
        {
            while (element != null)
            {
                if (element is T match)
                    return match;

                element = element.Parent;
            }
            return null;
        }

        // При нажатии
        private async void OnPressed(object sender, EventArgs e)
        {
            if (sender is Button btn)
            {
                // Shrinks the enclosing Border to 96% over 80 ms as press feedback; OnReleased
                // restores it.
                var border = FindParent<Border>(btn);
                if (border != null)
                    await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
            }
        }

        // При отпускании
        private async void OnReleased(object sender, EventArgs e)
        {
            if (sender is Button btn)
            {
                var border = FindParent<Border>(btn);
                // Scales back to full size so the card does not stay shrunk after the press.
                if (border != null)
                    await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
            }
        }
        private void UpdateGroupItems()
        {
            // The special tabs have no item list, so there is nothing to filter.
            if (_currentTab == "Данные свечи" || _currentTab == "Завершить")
                return;

            string searchText = searchBar.Text?.Trim().ToLower() ?? "";

            // Items are matched to the tab by exact category text, a null category to "Без
            // категории" as in LoadTabsAsync. Search is a lowercase substring
            // match on Name, and items with a null name are dropped whenever a search term is
            // present.
            var filtered = _data.Rashodniki
                .Where(x => (x.Categr ?? "Без категории") == _currentTab &&
                            (string.IsNullOrWhiteSpace(searchText) ||
                             (x.Name?.ToLower().Contains(searchText) ?? false)));

            // The source is an unmaterialized query over the shared items, so switches toggled in
            // the list change those same objects.
            GroupItemCollection.ItemsSource = filtered;
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Refilters on every text change, including changes made from code.
            UpdateGroupItems();
        }

    }
}
