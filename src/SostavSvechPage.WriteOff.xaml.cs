/*
 * Saves a candle and its write-off from the form: it reads the name or picked candle, quantity and
 * category, validates them, and sends the toggled consumables through SaveCandleAsync. On success
 * the form is reset and OnAppearing reruns; otherwise only a status message is shown.
 */
using BrireLor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrireLor;

public partial class SostavSvechPage : ContentPage
{
    /// <summary>
    /// Busy flag that makes a click during a pending save return at once.
    /// </summary>
    private bool idik = false;
    private async Task OnClickWriteOff(object? sender, EventArgs e)
    {
        if (idik) return;
        idik = true;

        try
        {
            try
            {
                string? message;

                // Считываем значения из UI
                if (idsvechi <= 0)
                {
                    // An id of zero or less means a new candle, so the typed name is used.
                    message = EntryName?.Text ?? "";
                }
                else
                {
                    var tovariModel = PickerCandle?.SelectedItem as TovariModel;
                    // With no selection the placeholder text is not blank and passes the check
                    // below.
                    message = tovariModel?.name ?? "(не выбрано)";
                }
                var count = EntryCount?.Text ?? "";
                var categoryModel = PickerCategory?.SelectedItem as CategoriesModel;
                var categoryCandle = categoryModel?.category;

                // The category is checked by picker index, so the -1 left after a reset fails.
                if (string.IsNullOrWhiteSpace(message) ||
                    string.IsNullOrWhiteSpace(count) ||
                    (PickerCategory?.SelectedIndex ?? -1) < 0)
                {
                    await DisplayAlertAsync("Внимание", "Пожалуйста, заполните все данные на первой вкладке.", "Ок");
                    return;
                }

                var toggled = new List<SostavModel>();
                toggled = _data.Rashodniki
                       .Where(r => r.IsSwitchToggled)
                       .ToList();
                // Unparsable text such as "abc" or "2.5" becomes 0 and is still sent.
                int count0 = int.TryParse(count, out var val) ? val : 0;

                await ShowStatusAsync("Сохраняем данные...", true, 2000);

                // The user mode comes from stored preferences and is empty if none was saved.
                var result = await _apiServices.SaveCandleAsync(toggled, Preferences.Get("UserMode", String.Empty), message, count0, idcategory, idsvechi);
                StatusIndicator.IsRunning = false;
                if (result)
                {
                    await ShowStatusAsync($"Добавление свечи успешно!", false, 2000);

                    // Clearing both ids makes the reloaded page start as a new-candle form.
                    _tabNames.Clear(); _groups.Clear();
                    EntryName.Text = "";
                    EntryCount.Text = "";
                    PickerCategory.SelectedIndex = -1;
                    PickerCandle.ItemsSource = null;
                    PickerCandle.SelectedIndex = -1;
                    idsvechi = 0;
                    idcategory = 0;
                    OnAppearing();
                }
                else
                {
                    await ShowStatusAsync($"Свеча не добавлена. Пожалуйста, попробуйте снова!", false, 2000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка при добавлении расхода: {ex}");
                StatusIndicator.IsRunning = false;
                await ShowStatusAsync($"Произошла ошибка при внесении данных ❌", false, 2000);
            }
        }
        finally
        {
            // Runs after validation returns and after caught errors too.
            idik = false;
        }
    }
}
