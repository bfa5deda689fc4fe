/*
 * Shows a price table for the category chosen in a picker. Picking a category clears the shared
 * DataItems collection, fetches prices for that category and the stored "UserMode" preference, and
 * adds one string-converted row per result. A version counter drops results from loads that a
 * newer selection has overtaken. Each time the page appears, the rows and the selection are
 * cleared.
 */
using BrireLor.Services;
using System.Collections.ObjectModel;

namespace BrireLor;

public partial class NewPage2 : ContentPage {
    public ObservableCollection<DataItem> DataItems { get; set; } = new();
    private readonly PriceServ _price = new();
    /// <summary>
    /// Raised at the start of each load; a load adds rows only if its captured value still matches
    /// after the fetch.
    /// </summary>
    private int _loadVersion;

    public NewPage2()
    {
        InitializeComponent();
    }

    private void Categor_SelectedIndexChanged(object sender, EventArgs e)
    {
        // RefreshData sets the index to -1, so clearing the selection starts no load.
        if (sender is Picker picker && picker.SelectedIndex != -1) {
            string selectedValue = picker.Items[picker.SelectedIndex];
            LoadData(selectedValue);
        }
    }

    private async void LoadData(string filterValue)
    {
        int version = ++_loadVersion;
        try {
            DataItems.Clear();

            var data = await _price.GetAsync(Preferences.Get("UserMode", ""), filterValue);
            // Example: selecting A then B gives versions 1 and 2; if A's fetch finishes last, 1 !=
            // 2 and A returns without adding rows.
            if (version != _loadVersion) {
                return;
            }
            foreach (var item in data) {
                DataItems.Add(
                    new DataItem() {
                        Name = item.наименование.ToString(),
                        Sebes = item.себестоимость.ToString(),
                        Roznica = item.розница.ToString(),
                        Tax = item.с_налогом.ToString(),
                        Market = item.маркетплейсы.ToString(),
                        Opt = item.оптовая.ToString(),
                    });
            }

            SkladTable.ItemsSource = DataItems;
        } catch (Exception ex) {
            await DisplayAlert("Error", "Ошибка при подключении или получении данных: " + ex.Message, "Ok");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RefreshData(); 
    }

    private void RefreshData()
    {
        DataItems.Clear();
        Categor.SelectedIndex = -1; 
    }

    public class DataItem
    {
        public string Name { get; set; }
        public string Sebes { get; set; }
        public string Roznica { get; set; }
        public string Tax { get; set; }
        public string Market { get; set; }
        public string Opt { get; set; }

        /// <summary>
        /// Read from the "UserRole" preference on each access: Sebes and Roznica show only for
        /// "all", while Market and Opt show for "all" or "manager".
        /// </summary>
        public bool IsSebesVisible => Preferences.Get("UserRole", "") == "all";
        public bool IsRoznicaVisible => Preferences.Get("UserRole", "") == "all";
        public bool IsTaxVisible;
        public bool IsMarketVisible => Preferences.Get("UserRole", "") == "all" | Preferences.Get("UserRole", "") == "manager";
        public bool IsOptVisible => Preferences.Get("UserRole", "") == "all" | Preferences.Get("UserRole", "") == "manager";
    }
}
