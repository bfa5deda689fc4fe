/*
 * Runs a stock page for consumables. The category picker and search bar both call LoadSkladAsync,
 * which fetches rows from ApiServices and binds them to SkladTable. A shared
 * CancellationTokenSource cancels the previous request on each call, so typing is debounced and an
 * older reply cannot replace a newer one. Each row's button switches between edit and save, and on
 * save it sends the change in stock to the server.
 */
using System.Net.Http;
using CommunityToolkit.Maui.Extensions;

using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

public partial class SkladRashodnikov : ContentPage
{
    /// <summary>
    /// Replaced on every LoadSkladAsync call after the previous source is cancelled, so only the
    /// newest request may write to SkladTable.
    /// </summary>
    CancellationTokenSource _cts;
    private readonly ApiServices _apiServices = new ApiServices();
    public SkladRashodnikov()
    {

        InitializeComponent();


    }

    #region кнопка эффекты

    /// <summary>
    /// Walks up the visual tree and returns the element itself or its nearest ancestor of type T,
    /// or null once it passes the root.
    /// </summary>
    private T FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T typed)
                return typed;

            element = element.Parent;
        }

        return null;
    }
    /// <summary>
    /// Shrinks the enclosing Border to 96% over 80 ms as a press effect, and OnReleased scales it
    /// back to full size. A button with no Border ancestor gets no effect.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var border = FindParent<Border>(btn);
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
    #endregion эффекты
    protected override void OnAppearing()
    {
        base.OnAppearing();
        

        if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            Shell.SetNavBarIsVisible(this, true);
        }
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
        {
            Shell.SetNavBarIsVisible(this, false);
        }
        RefreshData();
    }
    /// <summary>
    /// Setting the picker to -1 raises Categor_SelectedIndexChanged when a category was selected,
    /// which shows the preview again and reloads with no category.
    /// </summary>
    private void RefreshData()
    {
        SkladTable.ItemsSource = null!;
        Categor.SelectedIndex = -1;
        SearchBar.Text = null!;
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        SkladTable.ItemsSource = null!;
        Categor.SelectedIndex = -1;
        SearchBar.Text = null!;
    }
    private async void Button_Clicked(object sender, EventArgs e)
    {
        await this.ShowPopupAsync(new AddRashodnikiPopup());
    }
    private async void SearchBar_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var name = e.NewTextValue;

        var categor =
            Categor.SelectedIndex != -1
                ? Categor.Items[Categor.SelectedIndex]
                : null;

        LoadSkladAsync(categor, name);
    }

    /// <summary>
    /// A non-blank name waits 300 ms before querying. A newer call during that wait cancels the
    /// delay, and the resulting TaskCanceledException is dropped without a message. A blank name or
    /// a null category is passed to the server unchanged.
    /// </summary>
    private async Task LoadSkladAsync(string category = null!, string name = null!)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {

            if (!string.IsNullOrWhiteSpace(name))
            {
                await Task.Delay(300, token);
            }
            // For example, "a" shows an empty table without a request, while "ab" goes to the
            // server.
            if (!string.IsNullOrWhiteSpace(name) && name.Length < 2)
            {
                SkladTable.ItemsSource = new List<SkladModel>();
                return;
            }
            var SkladList = await _apiServices.GetSkladAsync((Preferences.Get("UserMode", "")), category, name);
            // A newer call may have started while this one awaited the server, so this outdated
            // list is discarded and the newer result is kept.
            if (token.IsCancellationRequested)
                return;
            SkladTable.ItemsSource = SkladList;

        }
        catch (TaskCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private void Categor_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (sender is Picker picker && picker.SelectedIndex != -1)
        {
            ViborPreview.IsVisible = false; 

            var selectedCategory = picker.Items[picker.SelectedIndex];
            var name = SearchBar.Text; 

            LoadSkladAsync(selectedCategory, name);
        }
        else
        {
            ViborPreview.IsVisible = true; 

            LoadSkladAsync(null, SearchBar.Text);
        }
    }

    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;

        var model = btn.BindingContext as SkladRashodnikovModel;
        if (model == null) return;

        // The button text also serves as the row's mode flag, so this literal must match the text
        // set below exactly.
        if (btn.Text == "Изменить остаток")
        {
            btn.Text = "Сохранить";

            // The stock is saved before editing so the save branch can work out how much was
            // taken.
            model.PreviousStock = model.Stock;
            model.IsReadOnly = false;
        }
        else
        {
            btn.Text = "Изменить остаток";

            model.IsReadOnly = true;

            try
            {
                var id = model.Id;
                // This is sent as the amount to decrease. For example, stock 10 edited to 7 gives
                // "3", and editing the stock upward gives a negative value.
                var stock = (model.PreviousStock - model.Stock).ToString();

                var success = await _apiServices.MinusSkladAsync(id, stock, (Preferences.Get("UserMode", "")));

                if (success)
                {
                    await DisplayAlertAsync("Успех", $"Остаток изменён", "OK");
                }
                else
                {
                    await DisplayAlertAsync("Ошибка", "Не удалось уменьшить остаток", "OK");
                }
            }
            catch (FormatException)
            {
                await DisplayAlertAsync("Ошибка", "Неверный формат Id или количества", "OK");
            }
            catch (HttpRequestException ex)
            {
                await DisplayAlertAsync("Ошибка сети", ex.Message, "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlertAsync("Ошибка", ex.Message, "OK");
            }
        }
    }
}
