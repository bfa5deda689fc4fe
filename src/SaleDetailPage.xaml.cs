/*
 * Loads the details for the number passed to the constructor through ApiServices, together with
 * the stored "UserMode" preference, and shows the item list, the number and the total. Any failure
 * is shown as an alert. Pressing a button shrinks the Border around it, and releasing the button
 * restores its size. The close button clears the stored "OrderNomber" and pops the modal page.
 */
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;

namespace BrireLor;

public partial class SaleDetailPage : ContentPage
{
    private readonly ApiServices _apiServices = new();

	public SaleDetailPage(string nomer)
	{
		InitializeComponent();

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            // Принудительно показываем заголовок только на Android
            Shell.SetNavBarIsVisible(this, true);

        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            // На Windows вашу кнопку прячет родная полоса Shell
            Shell.SetNavBarIsVisible(this, false);
        }

        // LoadOrder is async void, so the constructor returns before the data arrives and the
        // labels fill in later.
        LoadOrder(nomer);
    }

    /// <summary>
    /// Checks the element itself first, then each ancestor, and returns null when none is a T.
    /// </summary>
    private T? FindParent<T>(Microsoft.Maui.Controls.Element element) where T : Element
    {
        var parent = element;
        while (parent is not null)
        {
            if (parent is T target) return target;
            parent = parent.Parent;
        }
        return null;
    }
    /// <summary>
    /// Buttons with no Border ancestor are not animated.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = FindParent<Border>(btn);
            if (border != null)
            {
                // Плавно уменьшаем до 96% (очень заметно)
                await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
            }
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = FindParent<Border>(btn);
            if (border != null)
            {
                // Возвращаем в норму
                await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
            }
        }
    }

    private async void LoadOrder(string nomber)
    {
        try
        {
            // Exceptions from the request or from reading its result all land in the catch below.
            var users = await _apiServices.ReadingDetailProd(nomber, Preferences.Get("UserMode", ""));
            OrderTable.ItemsSource = users.Items;
            NomberLable.Text = users.nomber;
            // For example, a summa of 1500 shows as "1500 руб".
            ItogLable.Text = users.summa.ToString() + " руб";
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
        // The preference is removed before the page closes.
        Preferences.Remove("OrderNomber");
        await Navigation.PopModalAsync();
    }
}
