/*
 * Shows stock rows for one chosen warehouse, and lets users write items off or add warehouses,
 * reading the "UserRole" and "UserMode" preferences on each call. Each time the page appears, the
 * grid is emptied and the picker is refilled from SkladySvechReading with nothing selected.
 * Picking an entry loads its rows through GetAsync and then refills the picker. For the "all" role
 * only, tapping a row records a write-off with SpisanieAsync, lowers the stock with
 * PlusSkladSvechAsync and reloads the grid.
 */
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace BrireLor
{
    public partial class NewPage3 : ContentPage
    {
        /// <summary>
        /// LoadData binds this to SkladTable, and the same instance is cleared and refilled, so the
        /// binding stays valid across reloads.
        /// </summary>
        public ObservableCollection<DataItem> DataItems { get; set; } = new();
        private readonly SkladSvechServ _skladsvech = new SkladSvechServ();

        // Модель для данных
        public class DataItem
        {
            public string Name { get; set; }
            public string Categ { get; set; }
            public int Stock { get; set; }
            public int Sale { get; set; }
        }

        public NewPage3()
        {
            InitializeComponent();

            // Any other role, including an unset one read as the empty default, hides the
            // add-warehouse button; this check runs once, when the page is built.
            if (Preferences.Get("UserRole", "") == "all" | Preferences.Get("UserRole", "") == "manager")
            {
                NewSklad.IsVisible = true;
            }
            else
            {
                NewSklad.IsVisible = false;
            }
        }

        // Загрузка данных в таблицу
        private async Task<bool> LoadData(string filterValue)
        {
            try
            {
                // Clearing before the await leaves the grid empty while the service call runs, and
                // after a failure the list stays empty or partly filled.
                DataItems.Clear();
                var data = await _skladsvech.GetAsync(Preferences.Get("UserMode", ""), filterValue);

                foreach (var svech in data)
                {
                    var dataItem = new DataItem
                    {
                        Categ = svech.Category.ToString(), // Конкретные столбцы
                        Name = svech.Name.ToString(),
                        Stock = svech.Stock,
                        Sale = svech.Sold
                    };
                    DataItems.Add(dataItem);
                }

                SkladTable.ItemsSource = DataItems; // Привязка к CollectionView
                return true;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", ex.Message, "ОК");
                // Callers discard this result, so the alert is the only sign of failure.
                return false;
            }
        }

        private async Task<bool> LoadSklady()
        {
            // Errors are not caught here; only RefreshData wraps this call in a try.
            Categor.Items.Clear();
            var data = await _skladsvech.SkladySvechReading(Preferences.Get("UserMode", "")); // Загружаем список складов
            foreach (var svech in data)
            {
                Categor.Items.Add(svech.Sklady); // Добавляем в Picker
            }
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            RefreshData(); // Принудительная перезагрузка
        }
        private async void RefreshData()
        {
            // Очистка и повторная загрузка
            DataItems.Clear();
            // -1 leaves no warehouse chosen, so the grid stays empty until one is picked; the
            // picker handler ignores -1.
            Categor.SelectedIndex = -1;
            try
            {
                await LoadSklady();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Ошибка", ex.Message, "ОК");
            }
        }

        private async void Categor_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (sender is Picker picker)
            {
                if (picker.SelectedIndex != -1)
                {
                    string selectedText = picker.Items[picker.SelectedIndex]; // Получаем название склада
                    await LoadData(selectedText);
                    // Refilling clears the picker items, which can drop the selection. The chosen
                    // name is therefore reselected below with the handler detached, so the rows
                    // are not loaded a second time. If the name is no longer listed, IndexOf gives
                    // -1 and nothing is selected.
                    await LoadSklady();

                    // Отключаем обработчик события
                    picker.SelectedIndexChanged -= Categor_SelectedIndexChanged;

                    // Устанавливаем выбранный индекс
                    picker.SelectedIndex = picker.Items.IndexOf(selectedText);

                    // Восстанавливаем обработчик события
                    picker.SelectedIndexChanged += Categor_SelectedIndexChanged;
                }
            }
        }

        private async void SkladTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Preferences.Get("UserRole", "") == "all")
            {
                var selectedItem = SkladTable.SelectedItem;
                // Setting SelectedItem to null at the end raises this handler again, and the null
                // test makes that second pass skip the prompt.
                if (selectedItem is not null && selectedItem is DataItem item)
                {
                    // DisplayPromptAsync не блокирует UI-поток, что позволяет UI обновиться
                    var inputText = await DisplayPromptAsync("Списание", "Количество к списанию: ", "Списать", "Отмена");

                    if (inputText is not null && !string.IsNullOrEmpty(inputText)) // Проверка на null и пустую строку
                    {
                        try
                        {
                            var records = DateOnly.FromDateTime(DateTime.Now);

                            string brand = item.Name;
                            string cotega = item.Categ;
                            // Stays empty when no warehouse is picked, and the empty name is then
                            // passed to both service calls and to LoadData.
                            string sklad = "";
                            if (Categor.SelectedIndex != -1)
                                sklad = Categor.Items[Categor.SelectedIndex];
                            // An entry of "5" passes 5 to the record call and -5 to the stock
                            // change. "abc" throws FormatException and gets the number prompt,
                            // while "9999999999" exceeds int and falls to the general catch.
                            int quantity = Convert.ToInt32(inputText);

                            // Category and name are joined with a space, so category "A" and name
                            // "B" give "A B"; records holds today's date.
                            var result7 = await _skladsvech.SpisanieAsync(Preferences.Get("UserMode", ""), cotega + " " + brand, records, quantity, sklad);
                            // Stock is changed by the negated quantity, so writing off 3 passes
                            // -3. This runs only when the record call succeeded. The grid
                            // reloads only when both calls succeed.
                            var result = result7 && await _skladsvech.PlusSkladSvechAsync(sklad, Preferences.Get("UserMode", ""), brand, cotega, -quantity, 0);

                            if (result7 && result)
                            {
                                await DisplayAlert("Готово", "Списание успешно!", "Ок");

                                // Обновляем данные после списания
                                await LoadData(sklad);
                            }
                        }
                        catch (FormatException)
                        {
                            await DisplayAlert("Ошибка", "Введите корректное число!", "Ок");
                        }
                        catch (Exception ex)
                        {
                            await DisplayAlert("Error", "Error: " + ex.Message, "Ok");
                        }
                    }
                }

                // Clearing the selection lets the same row be tapped again; for other roles the
                // selection is left as it is.
                SkladTable.SelectedItem = null; // Сброс выделения
            }
        }

        private async void NewSklad_Clicked(object sender, EventArgs e)
        {
            string Name = await DisplayPromptAsync("Новый склад", "Наименование склада: ", "Добавить", "Отмена");
            // Cancel returns null and an empty entry returns empty, and both stop here without
            // calling the service.
            if (string.IsNullOrEmpty(Name))
                return;
            var result2 = await _skladsvech.NewSkladAsync(Preferences.Get("UserMode", ""), Name);
            if (result2)
            {
                await DisplayAlert("Добавлено", "Склад создан", "Ок");
            }
            // The picker is refilled whether or not creation succeeded, which can clear its
            // current selection.
            await LoadSklady();
        }
    }
}
