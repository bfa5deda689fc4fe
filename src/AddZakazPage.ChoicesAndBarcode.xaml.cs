/*
 * Holds the fixed choice lists for order type, payment, delivery and transport company, and adds a
 * scanned product to the order. The barcode path puts the code in the search box, cancels any
 * pending search, loads matching products, then adds the first one whose barcode, Ozon barcode or
 * articul equals the scan, ignoring case.
 */
using System.Linq;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Sliders;
using ZXing.Net.Maui;

namespace BrireLor
{
    public partial class AddZakazPage : ContentPage
    {
        private static readonly string[] OrderTypes = new string[] { "Частный", "Поставка" };
        private static readonly string[] PaymentTypes = new string[] { "Не указан", "Наличные", "Банковская карта", "Перевод", "СБП", "Онлайн" };
        private static readonly string[] DeliveryTypes = new string[] { "Самовывоз", "Курьер", "Транспортная компания", "Доставка" };
        private static readonly string[] TransportCompanies = new string[] { "Без интеграции", "СДЭК" };

        private async void AddProductByBarcode(string barcode)
        {
            ProductSearchEntry.Text = barcode;
            ProductSearchEntry.CursorPosition = barcode.Length;
            // Drops any search already running; this load passes CancellationToken.None, so that
            // token cannot cancel it.
            _productSearchCancellation?.Cancel();

            await LoadProductsAsync(barcode, CancellationToken.None);

            var product = ProductResults.FirstOrDefault(p =>
                string.Equals(p.Barcode, barcode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.OzonBarcode, barcode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Articul, barcode, StringComparison.OrdinalIgnoreCase));

            // With no exact match nothing is added, and the scanned code stays in the search box.
            if (product != null)
            {
                AddProduct(product);
            }
        }
    }
}
