/*
 * Lists warehouse entries fetched through ApiServices on a modally shown page and lets the user
 * add, rename and delete them. Every appearance and every add, rename or delete attempt refetches
 * the whole list into _skladyNames. The SwitchAcrive toggle decides whether the view shows every
 * entry or only those with activ set to true. Rename and delete send the entry's id with the
 * stored "UserMode" preference, then report the outcome in an alert. Pressing and releasing a
 * button shrinks and restores its enclosing Border.
 */
using BrireLor.Models;
using BrireLor.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireLor.DopPages;

public partial class SkladyPage : ContentPage
{
	/// <summary>
	/// One service instance is shared by every request this page makes.
	/// </summary>
	readonly ApiServices _apiServices = new ApiServices();
	/// <summary>
	/// Holds the last fetched list, which Switch_Toggled re-filters without a new request.
	/// </summary>
	List<SkladyNamesModel>_skladyNames = new List<SkladyNamesModel>();
	public SkladyPage()
	{
		InitializeComponent();
	}
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Reloading on each appearance keeps the list current when the page is shown again.
        await LoadSklady();
    }
    /// <summary>
    /// Walks up the Parent chain, starting with the element itself, and returns the first match, or
    /// null once the root is passed without one.
    /// </summary>
    private T? FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T p)
                return p;

            element = element.Parent;
        }

        return null;
    }
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = FindParent<Border>(btn);
            // A button with no Border ancestor gets no press animation.
            if (border != null)
                await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
        }
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = FindParent<Border>(btn);
            if (border != null)
                await border.ScaleToAsync(1, 80, Easing.CubicOut);
        }
    }
    private async Task LoadSklady()
    {
        _skladyNames.Clear();
        _skladyNames = await _apiServices.SkladySvechReading();
        // Switch off shows only entries whose activ is true; switched on shows them all.
        if (!SwitchAcrive.IsToggled)
        {
            SkladyView.ItemsSource = _skladyNames.Where(x => x.activ == true);
        }
        else
        {
            SkladyView.ItemsSource = _skladyNames;
        }
    }
    private async void NewSklad_Clicked(object sender, EventArgs e)
    {
        await Navigation.PushModalAsync(new AddSklad());
        await LoadSklady();
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        string newName = await DisplayPromptAsync("Редактирование имени склада",
            "Новое наименование: ",
            "Изменить",
            "Отмена",
            initialValue: "");

        // Cancelling the prompt returns null, which also stops here, so blank names are never
        // sent.
        if (string.IsNullOrWhiteSpace(newName)) return;

        if (sender is Button btn)
        {
            if (btn.CommandParameter is SkladyNamesModel model)
            {
                // "UserMode" falls back to an empty string when it was never stored.
                if(await _apiServices.EditSkladNameAsync(model.id,newName, Preferences.Get("UserMode", "")))
                {
                    await DisplayAlertAsync("Успех", "Имя склада обновлено", "Ок");
                }
                else
                {
                    await DisplayAlertAsync("Ошибка", "Ошибка. Пожалуйста повторите попытку.", "Ок");
                }
                // The list is reloaded after failures too, so it reflects what the service now
                // returns.
                await LoadSklady();
            }
        }
    }

    private async void Button_Clicked_2(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            if (btn.CommandParameter is SkladyNamesModel model)
            {

                string name = model.name ?? "";
                // Only the destructive button returns "Удалить"; cancelling or dismissing the
                // sheet sends no request.
                if (await DisplayActionSheetAsync("Действительно удалить склад " + name, "Отменить", "Удалить", Array.Empty<string>()) == "Удалить")
                {
                    if (await _apiServices.DeleteSkladAsync(model.id, Preferences.Get("UserMode", "")))
                    {
                        await DisplayAlertAsync("Успех", "Склад удалён", "Ок");
                    }
                    else
                    {
                        await DisplayAlertAsync("Ошибка", "Ошибка. Пожалуйста повторите попытку.", "Ок");
                    }
                    await LoadSklady();
                }
            }
        }
    }

    /// <summary>
    /// Applies the same filter as LoadSklady to the already loaded list, without fetching again.
    /// </summary>
    private void Switch_Toggled(object sender, ToggledEventArgs e)
    {
        if (!SwitchAcrive.IsToggled)
        {
            SkladyView.ItemsSource = _skladyNames.Where(x => x.activ == true);
        }
        else
        {
            SkladyView.ItemsSource = _skladyNames;
        }
    }
}
