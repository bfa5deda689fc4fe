/*
 * Shows sales fetched from the API for the shared SalesFilter, reloading when the page appears and
 * after the filter popup closes. Before each appearance load, the saved user mode is copied into
 * the filter so the request carries it. Buttons shrink their enclosing Border while pressed, and a
 * row button opens its sale's details modally.
 */
using BrireLor.Models;
using BrireLor.Popups;
using BrireLor.Services;
using CommunityToolkit.Maui.Extensions;

namespace BrireLor;

public partial class SalesPage : ContentPage
{
    private readonly ApiServices _apiServices = new();
    public SalesPage()
	{
		InitializeComponent();
        // Other platforms keep Shell's default nav bar visibility.
        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
    }

    /// <summary>
    /// Checks the element itself first, then each ancestor, and returns null if none is a T.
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
    /// <summary>
    /// Shrinks to 96% over 80 ms; OnReleased restores full size.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var border = FindParent<Border>(button);
            if (border != null)
                await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button button)
        {
            var border = FindParent<Border>(button);
            if (border != null)
                await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
        }
    }

    private async Task LoadData()
    {
        try
        {
            var sl = await _apiServices.GetProdaziAsync(SalesFilter.Current);
            SalesTable.ItemsSource = sl;
        }
        catch(Exception e)
        {
            // On failure the list keeps its previous items.
            await DisplayAlertAsync("Ошибка", e.Message, "ОК");
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Must precede LoadData; an empty string is used when no mode is saved.
        SalesFilter.Current.mode = Preferences.Get("UserMode", "");
        await LoadData();
    }

    private void Button_Clicked(object sender, EventArgs e)
    {
        if (sender is not Button button)
            return;

        // Only buttons bound to a sale row navigate.
        if (button.BindingContext is not ProdaziDTO sale)
            return;

        
            Navigation.PushModalAsync(new SaleDetailPage(sale.nomber));
    }

    private async void Button_Clicked_3(object sender, EventArgs e)
    {
        await this.ShowPopupAsync(new FilterSales());
        await LoadData();
    }
}
