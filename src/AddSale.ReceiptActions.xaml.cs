/*
 * Handles the sale page's receipt actions: selling the current receipt, showing a short-lived
 * status banner, and editing or removing receipt lines. SellClicked blocks empty receipts and
 * repeat taps through the idik flag, then hands off to SaveSale. SaveSale asks for a payment type
 * and fills the shared _regsalereq request from preferences, the price mode, the chosen customer
 * and the bonus quote. It then sends the request and, on success, swaps in a new receipt and
 * reloads data. The line buttons take the ReceiptItem from CommandParameter, change the shared
 * receipt, then call Refresh.
 */
using System;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Media;

namespace BrireLor;

public partial class AddSale : ContentPage
{
    private async void SellClicked(object sender, EventArgs e)
    {
        // An empty receipt returns before the payment prompt appears.
        if (_receipt.Receipt.Items.Count == 0)
        {
            return;
        }
        // idik is a re-entry flag, so a second tap during a save returns at once; clearing it in
        // finally keeps an exception from locking the button.
        if (idik == true)
        {
            return;
        }
        idik = true;
        try
        {
            await SaveSale(_receipt.Receipt);
        }
        finally
        {
            idik = false;
        }
    }
    private async Task SaveSale(Receipt receipt)
    {
        var result = await DisplayActionSheetAsync("Выберите способ оплаты", "Отмена", null, "Наличные", "Безнал");
        // A dismissed sheet gives null, and cancel gives its own text; either one stops the sale
        // before any request field is touched.
        if (result == null || result == "Отмена")
        {
            return;
        }
        try
        {
            // If bonus validation throws, the catch shows the error and no request is sent.
            await ValidateSaleBonusAsync();
            await ShowStatusAsync("Сохраняем данные...", true, 2000);
            _regsalereq.sale.paymenttype = result;
            _regsalereq.sale.idsklada = Preferences.Get("UserSklad", 0L);
            // The receipt number joins the warehouse id, the local time down to the second, the
            // user id and the total, separated by dashes.
            var nomer = _regsalereq.sale.idsklada
                           + "-"
                           + DateTime.Now.ToString("yyyyMMddHHmmss")
                           + "-"
                           + Preferences.Get("UserID", "")
                           + "-"
                           + receipt.Total;
            _regsalereq.mode = Preferences.Get("UserMode", "");
            // A customer id is sent only in "work" mode with retail pricing; otherwise it is null,
            // which forces RedeemPoints to 0.
            _regsalereq.SiteCustomerId =
                _regsalereq.mode == "work" && _priceMode == PriceMode.Retail
                    ? (PrivateCustomerPicker.SelectedItem as SitePrivateCustomerModel)?.Id
                    : null;
            _regsalereq.PriceMode = _priceMode.ToString();
            _regsalereq.RedeemPoints = _regsalereq.SiteCustomerId.HasValue
                ? SaleRequestedPoints
                : 0;
            if (_regsalereq.RedeemPoints > 0)
            {
                // Points are redeemed only if the stored quote matches the requested amount; a
                // null quote also fails and throws into the catch.
                if (_saleBonusQuote?.Redeemed != _regsalereq.RedeemPoints)
                    throw new InvalidOperationException("Не удалось подтвердить списание бонусов.");
            }
            // Uses today when the date picker has no value.
            _regsalereq.sale.date = DateOnly.FromDateTime(dProd.Date ?? DateTime.Today);
            _regsalereq.sale.summa = receipt.Total;
            _regsalereq.sale.nomber = nomer;
            _regsalereq.receiptItems = receipt.Items;
            var resp = await _apiServices.AddSaleAsync(_regsalereq);
            // The loading banner stays up by itself, so the spinner is stopped here.
            StatusIndicator.IsRunning = false;
            if (resp)
            {
                await ShowStatusAsync("Продажа сохранена!", false, 2000);
                // After a successful sale, the receipt, bonus entry and quote are reset so the
                // next sale starts from zero.
                _receipt.Receipt = new Receipt();
                SaleBonusPointsEntry.Text = "0";
                _saleBonusQuote = null;
                Refresh();
                await LoadData(Preferences.Get("UserSklad", 0L));
                BarcodeEntry.Focus();
            }
            else
            {
                await ShowStatusAsync("Сохранение не прошло. Пожалуйста, попробуйте снова!", false, 2000);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка при добавлении расхода: {ex}");
            StatusIndicator.IsRunning = false;
            await ShowStatusAsync("Продажа не сохранена ❌", false, 2000);
            await DisplayAlertAsync("Ошибка регистрации продажи", ex.Message, "ОК");
        }
        finally
        {
            idik = false;
        }
    }
    /// <summary>
    /// Fades the banner in over 250 ms. When isLoading is true, it returns straight after the
    /// fade-in and leaves the banner visible. Otherwise it waits durationMs and fades out, about
    /// 2.5 s in total with the defaults.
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
        // Expects the row's ReceiptItem in CommandParameter; any other sender or parameter is
        // ignored.
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not ReceiptItem item) return;
        var confirm = await DisplayAlertAsync("Очистка чека", "Удалить позицию из чека?", "Да", "Нет");
        if (!confirm) return;
        _receipt.Receipt.Items.Remove(item);
        Refresh();
    }

    private async void Button_Clicked_1(object sender, EventArgs e)
    {
        var confirm = await DisplayAlertAsync("Очистка чека", "Удалить все товары из чека?", "Да", "Нет");
        if (!confirm) return;
        // Replaces the whole receipt object instead of clearing its item list.
        _receipt.Receipt = new Receipt();
        Refresh();
    }

    private async void Button_Clicked_2(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not ReceiptItem item) return;

        var input = await DisplayPromptAsync(
            "Количество",
            "Введите количество",
            "OK",
            "Cancel",
            item.Quantity.ToString(),
            keyboard: Keyboard.Numeric
        );

        // Cancel returns null; blank input also leaves the quantity unchanged.
        if (string.IsNullOrWhiteSpace(input)) return;

        // Only whole numbers are accepted, so "1.5" fails to parse and nothing changes.
        if (!int.TryParse(input, out int newQty))
            return;

        // A quantity of zero or less removes the line; for example, entering 0 deletes the item.
        if (newQty <= 0)
        {
            _receipt.Receipt.Items.Remove(item);
        }
        else
        {
            item.Quantity = newQty;
        }

        Refresh();
    }

    private async void Button_Clicked_3(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.CommandParameter is not ReceiptItem item) return;

        var input = await DisplayPromptAsync(
            "Цена",
            "Введите новую цену",
            "Сохранить",
            "Отмена",
            item.Price.ToString(),
            keyboard: Keyboard.Numeric
        );

        if (string.IsNullOrWhiteSpace(input)) return;

        // The price is parsed as an int, so "99.5" is rejected; negative prices are ignored and
        // zero is allowed.
        if (!int.TryParse(input, out int newPrice))
            return;

        if (newPrice < 0) return;
        item.Price = newPrice;
        Refresh();
    }
}
