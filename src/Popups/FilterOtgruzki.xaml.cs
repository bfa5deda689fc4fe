/*
 * A popup that edits the shipment filter held in ShipmentFilter.Current, which is shared and
 * changed in place. The constructor copies the current dates and sums into the controls, then
 * starts loading the warehouses in the background, so the two pickers are filled later. Apply
 * writes every control back into the filter and closes the popup. ✕ closes without writing
 * anything. Dates and sums are parsed with the helpers in FilterSales.
 */
using BrireLor.Models;
using BrireLor.Services;
using CommunityToolkit.Maui.Views;

namespace BrireLor.Popups;

/// <summary>
/// Edits ShipmentFilter.Current in place (source and target warehouse, dates, sums); ✕ closes without
/// changes. The first target item, "Любой", leaves the target unfiltered.
/// </summary>
public partial class FilterOtgruzki : Popup
{
    private readonly ApiServices _apiServices = new();

    public FilterOtgruzki()
    {
        InitializeComponent();
        var filter = ShipmentFilter.Current;
        DateFrom.Date = filter.datefrom?.ToDateTime(TimeOnly.MinValue);
        DateTo.Date = filter.dateto?.ToDateTime(TimeOnly.MinValue);
        SumFrom.Text = filter.summfrom?.ToString();
        SumTo.Text = filter.summto?.ToString();
        // LoadSklady is not awaited. If loading fails, the pickers stay empty and the error text
        // is shown in NoticeLabel.
        LoadSklady();
    }

    private async void LoadSklady()
    {
        try
        {
            var sklady = await _apiServices.SkladySvechReading();
            // The prepended item has no id set, so a null skladto, read as 0 below, selects it.
            var targets = sklady.Prepend(new SkladyNamesModel { name = "Любой" }).ToList();
            SkladFromPicker.ItemsSource = sklady;
            SkladToPicker.ItemsSource = targets;
            // Null when skladfrom matches no loaded warehouse, and then the picker shows no
            // selection.
            SkladFromPicker.SelectedItem = sklady.FirstOrDefault(x => x.id == ShipmentFilter.Current.skladfrom);
            SkladToPicker.SelectedItem = targets.FirstOrDefault(x => x.id == (ShipmentFilter.Current.skladto ?? 0));
        }
        catch (Exception ex)
        {
            NoticeLabel.Text = ex.Message;
            NoticeLabel.IsVisible = true;
        }
    }

    private async void Apply_Clicked(object sender, EventArgs e)
    {
        var filter = ShipmentFilter.Current;
        // With nothing selected, for example after a failed load, skladfrom keeps its previous
        // value.
        if (SkladFromPicker.SelectedItem is SkladyNamesModel from)
            filter.skladfrom = from.id;
        if (SkladToPicker.SelectedItem is SkladyNamesModel to)
            filter.skladto = SkladToPicker.SelectedIndex > 0 ? to.id : null;
        // Dates and sums are always overwritten. A cleared picker or non-numeric text becomes
        // null, so "500" gives 500 and "abc" gives null.
        filter.datefrom = FilterSales.PickedDate(DateFrom);
        filter.dateto = FilterSales.PickedDate(DateTo);
        filter.summfrom = FilterSales.EnteredSum(SumFrom);
        filter.summto = FilterSales.EnteredSum(SumTo);
        await CloseAsync();
    }

    private async void Close_Clicked(object sender, EventArgs e) => await CloseAsync();
}
