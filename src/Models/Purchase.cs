/*
 * Shapes for the purchase list. A read-only row turns the raw status code and stock numbers into
 * display text and colors. An editable material setting notifies the UI when its purchase switch
 * or minimum-stock text changes. Request and result shapes cover changing a purchase or a setting.
 * Stock levels are doubles shown with up to three decimals, while ordered quantity and cost are
 * whole numbers.
 */
namespace BrireLor.Models;

public sealed class PurchaseListItemModel
{
    public long Id { get; set; }
    public long MaterialId { get; set; }
    public string MaterialName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double Stock { get; set; }
    public double MinimumStock { get; set; }
    public string Status { get; set; } = string.Empty;
    public int? OrderedQuantity { get; set; }
    public int? OrderedCost { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? OrderedAt { get; set; }
    public int Version { get; set; }

    public bool IsNeeded => Status == "needed";
    public bool IsOrdered => Status == "ordered";
    public bool HasCategory => !string.IsNullOrWhiteSpace(Category);

    /// <summary>
    /// A code not listed here is shown as it is, so no status ever displays as blank text unless
    /// the code itself is blank.
    /// </summary>
    public string StatusText =>
        Status switch
        {
            "needed" => "Нужно купить",
            "ordered" => "Заказано",
            "received" => "Получено",
            "not_required" => "Больше не закупать",
            "cancelled" => "Не требуется",
            _ => Status
        };

    /// <summary>
    /// Only three codes get their own background; not_required, cancelled and any unknown code
    /// share the fallback. FromArgb parses the hex string on every read.
    /// </summary>
    public Microsoft.Maui.Graphics.Color StatusBackground =>
        Microsoft.Maui.Graphics.Color.FromArgb(
            Status switch
            {
                "needed" => "#FBE4A1",
                "ordered" => "#DDF2F5",
                "received" => "#D9EFDF",
                _ => "#ECE7E1"
            });

    /// <summary>
    /// Carries its own leading space so the texts below read correctly with or without a unit. For
    /// example, Stock 2.5 with unit 'kg' gives '2.5 kg', with the separator following the current
    /// culture; 3.0 gives '3' and 1.23456 gives '1.235'.
    /// </summary>
    private string UnitSuffix =>
        string.IsNullOrWhiteSpace(Unit) ? string.Empty : $" {Unit}";

    public string StockText => $"Остаток: {Stock:0.###}{UnitSuffix}";
    public string MinimumText => $"Минимум: {MinimumStock:0.###}{UnitSuffix}";
    public string OrderedQuantityText => OrderedQuantity is null
        ? string.Empty
        : $"Заказано: {OrderedQuantity}{UnitSuffix}";
    public string OrderedCostText => OrderedCost is null
        ? string.Empty
        : $"{OrderedCost:N0} ₽";
    public string CreatedText => $"Добавлено {CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";
}

/// <summary>
/// Editable row of the settings list. Only PurchaseEnabled and MinimumStockInput raise
/// notifications, so changing Stock or HasOpenPurchase does not refresh StateText.
/// </summary>
public sealed class PurchaseMaterialSettingModel : System.ComponentModel.INotifyPropertyChanged
{
    private bool _purchaseEnabled;
    /// <summary>
    /// The minimum is edited as text. PrepareForEditing fills it from MinimumStock, and nothing in
    /// this class parses it back.
    /// </summary>
    private string _minimumStockInput = "0";

    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double Stock { get; set; }
    public double MinimumStock { get; set; }
    public bool HasOpenPurchase { get; set; }

    public bool PurchaseEnabled
    {
        get => _purchaseEnabled;
        set
        {
            if (_purchaseEnabled == value) return;
            _purchaseEnabled = value;
            OnPropertyChanged();
            // StateText and StateColor are derived from PurchaseEnabled, so they are raised along
            // with it.
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(StateColor));
        }
    }

    public string MinimumStockInput
    {
        get => _minimumStockInput;
        set
        {
            if (_minimumStockInput == value) return;
            _minimumStockInput = value;
            OnPropertyChanged();
        }
    }

    public string StockText => $"Сейчас: {Stock:0.###}{(string.IsNullOrWhiteSpace(Unit) ? string.Empty : $" {Unit}")}";

    public string StateText
    {
        get
        {
            // Four outcomes: disabled with stock left, disabled with none, enabled with an open
            // purchase, and enabled without one.
            if (!PurchaseEnabled) return Stock > 0 ? "Не закупать после расходования" : "Скрыт со склада";
            return HasOpenPurchase ? "Есть в закупках" : "Контроль включён";
        }
    }

    public Microsoft.Maui.Graphics.Color StateColor =>
        PurchaseEnabled
            ? Microsoft.Maui.Graphics.Color.FromArgb("#3C7A57")
            : Microsoft.Maui.Graphics.Color.FromArgb("#B35B52");

    public void PrepareForEditing()
    {
        // Formats with the current culture, so 1.5 becomes '1,5' under a culture that uses a comma
        // separator; parsing the text back needs that same culture.
        MinimumStockInput = MinimumStock.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}

public sealed class ChangePurchaseModel
{
    public string Mode { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int? Quantity { get; set; }
    public int? Cost { get; set; }
    public int Version { get; set; }
}

public sealed class UpdatePurchaseMaterialSettingModel
{
    public string Mode { get; set; } = string.Empty;
    public double MinimumStock { get; set; }
    public bool PurchaseEnabled { get; set; }
}

public sealed class PurchaseOperationResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
