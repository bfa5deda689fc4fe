using System.Collections.ObjectModel;
using System.Text.Json;
using BrireLor.Services;
using Microsoft.Maui.Devices;
namespace BrireLor;
public partial class ManualReturnsPage : ContentPage
{
    private readonly ApiServices _api = new();
    /// <summary>
    /// Bound to LinePicker in the constructor, so the Clear and Add calls in LoadOrder_Clicked
    /// update the picker without reassigning ItemsSource.
    /// </summary>
    private readonly ObservableCollection<LineChoice> _lines = new();
    /// <summary>
    /// Lines queued by AddLine_Clicked and sent by Create_Clicked; cleared when an order loads and
    /// after a successful create.
    /// </summary>
    private readonly List<ReturnLine> _selected = [];
    /// <summary>
    /// Set only after an order loads and passes the source check; while it is zero,
    /// RefreshOrderAsync does nothing.
    /// </summary>
    private long _orderId;

    /// <summary>
    /// Quantity is the ordered amount and is the upper bound AddLine_Clicked accepts for this line.
    /// </summary>
    private sealed record LineChoice(long Id, string Title, int Quantity);
    private sealed record ReturnLine(long OrderLineId, int Quantity, bool Restock);

    public ManualReturnsPage()
    {
        InitializeComponent();

        // Only Android and WinUI change the nav bar; other platforms keep the Shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
        LinePicker.ItemsSource = _lines;
        // The walk runs once at construction, so buttons added to the page later get no press
        // animation.
        Wire(Content);
    }

    /// <summary>
    /// Descends only through Border, ScrollView and Layout; a Button ends the branch, and other
    /// containers are not searched.
    /// </summary>
    private void Wire(IView v)
    {
        if (v is Button b)
        {
            // Shrinks to 96.5% over 85 ms on press and returns to full size over 115 ms on
            // release; neither animation is awaited.
            b.Pressed += (_, _) => b.ScaleToAsync(.965d, 85, Easing.CubicOut);
            b.Released += (_, _) => b.ScaleToAsync(1d, 115, Easing.CubicOut);
            return;
        }

        if (v is Border br)
            Wire(br.Content);
        else if (v is ScrollView sv)
            Wire(sv.Content);
        else if (v is Layout la)
            foreach (var child in la.Children)
                Wire(child);
    }

    /// <summary>
    /// The async void handlers depend on this catch: any exception's message goes to NoticeLabel,
    /// and the success mark shows only if the body completes.
    /// </summary>
    private async Task Run(Func<Task> body)
    {
        try
        {
            await body();
            NoticeLabel.Text = "✓ Выполнено";
        }
        catch (Exception ex)
        {
            NoticeLabel.Text = ex.Message;
        }
    }

    private async void LoadOrder_Clicked(object sender, EventArgs e) => await Run(async () =>
    {
        // Null becomes an empty string, so missing or non-numeric input throws FormatException,
        // and Run shows its message.
        var orderId = long.Parse(OrderIdEntry.Text ?? "");
        var data = await _api.GrowthReadAsync($"manual-returns/{orderId}");
        var order = data.GetProperty("order");
        var source = order.GetProperty("ordersource").GetString();
        // The throw comes before any state is replaced, so the previous order's id and lines stay
        // while the create panel is hidden.
        if (source != "Сайт" && source != "Приложение")
        {
            CreatePanel.IsVisible = false;
            throw new InvalidOperationException("Заказы Ozon недоступны для ручных возвратов.");
        }

        OrderSummary.Text = $"№{order.GetProperty("nomber").GetString()} · {source} · оплачено {order.GetProperty("paidamount").GetInt32():N0} ₽";
        _orderId = orderId;
        _lines.Clear();
        _selected.Clear();
        SelectedLinesLabel.Text = "";
        // Each item's quantity is used twice: in the picker title and as the LineChoice limit.
        foreach (var item in data.GetProperty("items").EnumerateArray())
            _lines.Add(new(item.GetProperty("id").GetInt64(), $"{item.GetProperty("productname").GetString()} · {item.GetProperty("quantity").GetInt32()} шт.", item.GetProperty("quantity").GetInt32()));
        CreatePanel.IsVisible = true;
        ShowReturnHistory(data);
    });

    private void ShowReturnHistory(JsonElement data)
    {
        // A missing or non-array returns value clears the history instead of failing.
        if (!data.TryGetProperty("returns", out var returns) || returns.ValueKind != JsonValueKind.Array)
        {
            ReturnHistoryLabel.Text = "";
            return;
        }

        ReturnHistoryLabel.Text = "История возвратов:\n" + string.Join("\n", returns.EnumerateArray().Select(x =>
            $"#{x.GetProperty("id").GetInt64()} · {x.GetProperty("status").GetString()} · {x.GetProperty("refundamount").GetInt32():N0} ₽"));
    }

    private async Task RefreshOrderAsync()
    {
        if (_orderId <= 0)
            return;
        var data = await _api.GrowthReadAsync($"manual-returns/{_orderId}");
        ShowReturnHistory(data);
    }

    private async void CancelReturn_Clicked(object sender, EventArgs e)
    {
        // Cancel needs an id above zero, while receive and refund only need a number that parses.
        if (!long.TryParse(ReturnIdEntry.Text, out var id) || id <= 0)
        {
            NoticeLabel.Text = "Укажите ID черновика возврата.";
            return;
        }
        // The user must confirm before any request is sent; choosing Back leaves everything
        // unchanged.
        if (!await DisplayAlertAsync("Отменить возврат?", "Только неполученный и невыплаченный возврат. Зарезервированное количество освободится.", "Отменить", "Назад"))
            return;

        await Run(async () =>
        {
            await _api.GrowthWriteAsync($"manual-returns/{id}/cancel", new { });
            await RefreshOrderAsync();
        });
    }

    private void AddLine_Clicked(object sender, EventArgs e)
    {
        // Accepts a quantity from 1 to the ordered amount, and each order line only once. For
        // example, with 3 ordered, 4 or 0 is rejected.
        if (LinePicker.SelectedItem is not LineChoice choice
            || !int.TryParse(QuantityEntry.Text, out var quantity)
            || quantity < 1 || quantity > choice.Quantity
            || _selected.Any(x => x.OrderLineId == choice.Id))
        {
            NoticeLabel.Text = "Выберите позицию и допустимое количество (позицию добавляют один раз).";
            return;
        }
        // The restock switch is read when the line is added, so toggling it later does not change
        // lines already queued.
        _selected.Add(new(choice.Id, quantity, RestockSwitch.IsToggled));
        SelectedLinesLabel.Text = string.Join("\n", _selected.Select(x => $"Позиция {x.OrderLineId}: {x.Quantity} шт."));
    }

    private async void Create_Clicked(object sender, EventArgs e)
    {
        if (_selected.Count == 0)
        {
            NoticeLabel.Text = "Добавьте возвращаемые товары.";
            return;
        }
        await Run(async () =>
        {
            var data = await _api.GrowthWriteAsync("manual-returns", new
            {
                orderid = _orderId,
                requestid = Guid.NewGuid(),
                reason = ReasonEditor.Text,
                refunddelivery = RefundDeliverySwitch.IsToggled,
                lines = _selected.Select(x => new { orderlineid = x.OrderLineId, quantity = x.Quantity, restock = x.Restock }).ToArray()
            });
            // The new return id is put into ReturnIdEntry, so cancel, receive and refund act on it
            // without retyping.
            ReturnIdEntry.Text = data.GetProperty("id").GetInt64().ToString();
            await DisplayAlert("Возврат рассчитан", $"К выплате: {data.GetProperty("refundamount").GetInt32():N0} ₽. Деньги перечисляются отдельно.", "ОК");
            // Reached only on success; after a failure the queued lines stay, so the user can
            // retry.
            _selected.Clear();
            SelectedLinesLabel.Text = "";
            await RefreshOrderAsync();
        });
    }

    private async void Receive_Clicked(object sender, EventArgs e)
    {
        if (!long.TryParse(ReturnIdEntry.Text, out var id))
        {
            NoticeLabel.Text = "Укажите ID возврата.";
            return;
        }
        await Run(async () =>
        {
            await _api.GrowthWriteAsync($"manual-returns/{id}/receive", new { });
            await RefreshOrderAsync();
        });
    }

    private async void Refund_Clicked(object sender, EventArgs e)
    {
        if (!long.TryParse(ReturnIdEntry.Text, out var id))
        {
            NoticeLabel.Text = "Укажите ID возврата.";
            return;
        }
        // Two checks, the switch and then the dialog, both have to pass before the refund is
        // recorded.
        if (!MoneyConfirmedSwitch.IsToggled)
        {
            NoticeLabel.Text = "Деньги должны быть фактически возвращены.";
            return;
        }
        if (!await DisplayAlertAsync("Подтверждение", "Платёж покупателю действительно выполнен?", "Да", "Отмена"))
            return;

        await Run(async () =>
        {
            // confirm is always true here; the payment reference is sent as typed, even if empty.
            await _api.GrowthWriteAsync($"manual-returns/{id}/refund-confirm", new { paymentreference = RefundReferenceEntry.Text, confirm = true });
            await RefreshOrderAsync();
        });
    }
}
