/*
 * Shipment list page. Each time the page appears, it stamps the user mode into the shared filter
 * and loads shipments with it. Closing the filter popup reloads the list. The details button opens
 * the chosen shipment modally by its number. Pressing and releasing a button scales its enclosing
 * Border down and back.
 */
using BrireLor.Models;
using BrireLor.Popups;
using BrireLor.Services;
using CommunityToolkit.Maui.Extensions;

namespace BrireLor;

/// <summary>
/// Shipments list: ShipmentFilter.Current (edited by FilterOtgruzki) → GetOtgruzkiAsync; "Детали"
/// opens ShipmentDetailPage with the lines and the transfer-act actions.
/// </summary>
public partial class OtgruzkiPage : ContentPage
{
    private readonly ApiServices _apiServices = new();

    public OtgruzkiPage()
    {
        InitializeComponent();
        // The navigation bar is shown on Android and hidden on Windows; other platforms keep the
        // Shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The mode is refreshed from preferences before every load, so a change of user mode
        // applies on the next appearance.
        ShipmentFilter.Current.mode = Preferences.Get("UserMode", "");
        await LoadData();
    }

    private async Task LoadData()
    {
        try
        {
            // On failure the alert is shown and the table keeps its earlier items.
            OtgruzkiTable.ItemsSource = await _apiServices.GetOtgruzkiAsync(ShipmentFilter.Current);
        }
        catch (Exception e)
        {
            await DisplayAlertAsync("Ошибка", e.Message, "ОК");
        }
    }

    private async void Filter_Clicked(object sender, EventArgs e)
    {
        // Reloading waits for the popup to close, so the reload uses the filter as edited there.
        await this.ShowPopupAsync(new FilterOtgruzki());
        await LoadData();
    }

    private async void Detail_Clicked(object sender, EventArgs e)
    {
        // Acts only when the button's BindingContext is a shipment; the shipment number is passed
        // to the detail page.
        if (sender is Button { BindingContext: ShipmentModelDTO shipment })
            await Navigation.PushModalAsync(new ShipmentDetailPage(shipment.nomber));
    }

    private async void OnPressed(object sender, EventArgs e)
    {
        // Scales the card to 0.96 over 80 ms; OnReleased returns it to 1.0. A button without a
        // Border ancestor is not animated.
        if (sender is Button button && ShipmentDetailPage.FindParent<Border>(button) is Border border)
            await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button button && ShipmentDetailPage.FindParent<Border>(button) is Border border)
            await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
    }
}
