/*
 * A popup that edits SalesFilter.Current in place. The constructor copies dates, sums and payment
 * type into the controls, then loads the warehouses without awaiting them. Apply writes every
 * control back and closes the popup. It also provides the static date and sum parsers that
 * FilterOtgruzki uses.
 */
using BrireLor.Models;
using BrireLor.Services;
using CommunityToolkit.Maui.Views;

namespace BrireLor.Popups;

/// <summary>
/// Edits SalesFilter.Current in place (warehouse, dates, sums, payment type); ✕ closes without changes.
/// </summary>
public partial class FilterSales : Popup
{
    private readonly ApiServices _apiServices = new();

    public FilterSales()
    {
        InitializeComponent();
        var filter = SalesFilter.Current;
        DateFrom.Date = filter.datefrom?.ToDateTime(TimeOnly.MinValue);
        DateTo.Date = filter.dateto?.ToDateTime(TimeOnly.MinValue);
        SumFrom.Text = filter.summfrom?.ToString();
        SumTo.Text = filter.summto?.ToString();
        // A null payment type shows "Все". Apply stores null for the item at index 0, so that item
        // stands for no payment filter.
        PaymentPicker.SelectedItem = filter.paymenttype ?? "Все";
        LoadSklady();
    }

    private async void LoadSklady()
    {
        try
        {
            var sklady = await _apiServices.SkladySvechReading();
            SkladPicker.ItemsSource = sklady;
            SkladPicker.SelectedItem = sklady.FirstOrDefault(x => x.id == SalesFilter.Current.sklad);
        }
        catch (Exception ex)
        {
            NoticeLabel.Text = ex.Message;
            NoticeLabel.IsVisible = true;
        }
    }

    /// <summary>
    /// The picker's Date is nullable here: a cleared picker gives null, and the time of day is
    /// dropped.
    /// </summary>
    internal static DateOnly? PickedDate(DatePicker picker) =>
        picker.Date is DateTime date ? DateOnly.FromDateTime(date) : null;

    /// <summary>
    /// Parses with the current culture. Empty text, "12.5" or a number too large for int all give
    /// null.
    /// </summary>
    internal static int? EnteredSum(Entry entry) => int.TryParse(entry.Text, out var sum) ? sum : null;

    private async void Apply_Clicked(object sender, EventArgs e)
    {
        var filter = SalesFilter.Current;
        // With no warehouse selected, the previous warehouse filter stays.
        if (SkladPicker.SelectedItem is SkladyNamesModel sklad)
            filter.sklad = sklad.id;
        filter.datefrom = PickedDate(DateFrom);
        filter.dateto = PickedDate(DateTo);
        filter.summfrom = EnteredSum(SumFrom);
        filter.summto = EnteredSum(SumTo);
        filter.paymenttype = PaymentPicker.SelectedIndex > 0 ? (string)PaymentPicker.SelectedItem : null;
        await CloseAsync();
    }

    private async void Close_Clicked(object sender, EventArgs e) => await CloseAsync();
}
