/*
 * Holds the fixed choice lists and PDF picker filter for the order page, while the attributes bind
 * the "id" and "b2bdraft" navigation query values to its properties.
 */
using Microsoft.Maui.Storage;

namespace BrireLor;

/// <summary>
/// Универсальная страница электронного производственного заказа/наряда
/// </summary>
[QueryProperty(nameof(OrderId), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class ManufacturingOrderPage : ContentPage
{
    /// <summary>
    /// The file picker filter matches PDFs by extension on WinUI and by MIME type on Android, and
    /// lists no other platform.
    /// </summary>
    private static readonly FilePickerFileType PdfFileTypes = new(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.WinUI, new[] { ".pdf" } },
            { DevicePlatform.Android, new[] { "application/pdf" } },
        });

    private static readonly string[] DeliveryTypes = ["Самовывоз", "Курьер", "Транспортная компания", "Доставка"];
    private static readonly string[] PaymentTypes = ["Перевод", "СБП", "Банковская карта", "Наличные", "Безналичный расчёт"];
    private static readonly string[] SectionNames = ["Основное", "Условия", "Продукция", "Материалы", "Стоимость", "Документы"];
}
