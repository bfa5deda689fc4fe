/*
 * Collects a consumable's category, unit, name, quantity and price in a popup, validates them and
 * sends them to the stock-replenishment call in ApiServices, tagged with the stored "UserMode"
 * preference. The save handler blocks repeat taps with a flag, reports progress and results
 * through a fading status overlay, and clears the form only when the save succeeds.
 */
using CommunityToolkit.Maui.Views;
using BrireLor.Services;


namespace BrireLor;

public partial class AddRashodnikiPopup : Popup
{
    /// <summary>
    /// Set while a save runs so extra taps return at once; reset in finally.
    /// </summary>
    public bool idik = false;
    private readonly ApiServices _apiServices = new ApiServices();



    public AddRashodnikiPopup()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Fades the overlay in over 250 ms; in loading mode it stays up with the spinner, otherwise it
    /// waits durationMs, then fades out and hides.
    /// </summary>
    private async Task ShowStatusAsync(string message, bool isLoading = false, int durationMs = 2000)
    {
        StatusLabel.Text = message;
        StatusIndicator.IsRunning = isLoading;
        StatusIndicator.IsVisible = isLoading;
        StatusGrid.IsVisible = true;
        await StatusGrid.FadeToAsync(1, 250, Easing.CubicIn);

        if (!isLoading)
        {
            
            await Task.Delay(durationMs);
            await StatusGrid.FadeToAsync(0, 250, Easing.CubicOut);
            StatusGrid.IsVisible = false;
        }
    }
    private async void Button_Clicked(object sender, EventArgs e)
    {
        if (idik)
            return;
        idik = true;
        try
        {
            // An unselected picker has index -1, giving an empty string that the check below
            // rejects.
            string category = Selectcategory.SelectedIndex >= 0 ? Selectcategory.Items[Selectcategory.SelectedIndex] : "";
            string metric = Metrica.SelectedIndex >= 0 ? Metrica.Items[Metrica.SelectedIndex] : "";
            string name = !string.IsNullOrWhiteSpace(Name.Text) ? Name.Text : "";

            // Quantity and price must be whole numbers, so "2.5" fails TryParse and shows the
            // missing-data message.
            if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(metric) || string.IsNullOrEmpty(name) || !int.TryParse(Kol.Text, out int quantity)
                || !int.TryParse(Pri.Text, out int price))
            {
                await ShowStatusAsync("Не хватает данных ❌", false);
                return;
            }
            await ShowStatusAsync("Сохраняем данные...", true);


            bool result = await _apiServices.ReplenishSkladAsync(Preferences.Get("UserMode", ""), name, category, quantity, price,
                metric);
            StatusIndicator.IsRunning = false;
            if (result)
            {
                // Inputs are cleared only on success, so a failed attempt keeps them for a retry.
                Pri.Text = "";
                Kol.Text = "";
                Name.Text = "";
                Metrica.SelectedIndex = -1;
                Selectcategory.SelectedIndex = -1;

                await ShowStatusAsync("Данные успешно внесены ✅", false);
            }
            else
            {
                await ShowStatusAsync("Не удалось внести данные ❌", false);
            }


        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при добавлении расхода: {ex}");

StatusIndicator.IsRunning = false;
            await ShowStatusAsync("Произошла ошибка при внесении данных ❌", false);
        }
        finally
        {
            // Runs on every path, including the early return and exceptions, so the button never
            // stays blocked.
            idik = false;
        }
    }

    private void Button_Clicked_1(object sender, EventArgs e)
    {
        CloseAsync();
    }
}
