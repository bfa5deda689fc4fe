/*
 * Quantities chosen on this page are kept per row object in five dictionaries, one for each
 * category list. Choosing a warehouse reloads the stock, splits it by exact category text into the
 * lists, and clears every quantity. The plus and minus buttons and the entry field write into
 * those dictionaries. Lines turns every positive quantity into a receipt line; both the sum button
 * and the sale button use it. A successful sale resets the form through the cancel handler.
 */
using System.Collections;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

/// <summary>
/// What NewPage4 (an early sale screen that nothing opens) names and no file defines: the rows of its
/// five category lists (a warehouse's stock rows), the types of its unused fields, the control maxsize
/// and its handlers, on today's stock and sale calls.
/// </summary>
public partial class NewPage4
{
    /// <summary>
    /// Product does not override Equals, so the quantity dictionaries match rows by reference.
    /// Price reads the retail price of the stock row.
    /// </summary>
    private abstract class Product
    {
        public OstatkiForProd Stock { get; init; } = new();
        public string Name => Stock.name;
        public int Price => Stock.retail;
    }
    /// <summary>
    /// Empty subclasses that only tag a row with its category list.
    /// </summary>
    private sealed class Melts : Product;
    private sealed class Form : Product;
    private sealed class Cont : Product;
    private sealed class Car : Product;
    private sealed class Diffu : Product;
    private sealed class Sklad;
    private sealed class SaleItem;
    private sealed class Goods;
    private sealed class AddProd;
    private sealed class CandleContVar;
    private sealed class CandleMeltsVar;
    private sealed class CandleFormVar;
    private sealed class CarPerfVar;
    private sealed class DiffuVar;
    private sealed class PlastView;
    private sealed class SaleView;
    public sealed class DataGroup;

    private readonly ApiServices _apiServices = new();
    private readonly ContentView maxsize = new();

    /// <summary>The five lists in the order of IncrAdder's flags, with their category and quantities.</summary>
    private (string Category, CollectionView View, IDictionary Quantities, Func<OstatkiForProd, Product> Row)[] Sections =>
    [
        ("Формовые свечи", FormView, FormQuantities, s => new Form { Stock = s }),
        ("Контейнерные свечи", ContView, ContQuantities, s => new Cont { Stock = s }),
        ("Диффузоры", DiffuView, DiffuQuantities, s => new Diffu { Stock = s }),
        ("Мелтсы", MeltsView, MeltsQuantities, s => new Melts { Stock = s }),
        ("Автомобильный парфюм", CarView, CarQuantities, s => new Car { Stock = s }),
    ];

    /// <summary>
    /// Flattens all five dictionaries and keeps entries above zero. Each key must be a Product and
    /// each value an int, or the casts throw.
    /// </summary>
    private IEnumerable<ReceiptItem> Lines() =>
        from s in Sections
        from DictionaryEntry entry in s.Quantities
        where (int)entry.Value! > 0
        let row = ((Product)entry.Key).Stock
        select new ReceiptItem
        {
            // Identifiers and codes are copied from the stock row. The price is the retail price,
            // and the quantity is the one chosen.
            OstatokId = row.id, IdTovara = row.idtovara, Articul = row.articul, Name = row.name,
            Category = row.category, Barcode = row.barcode, Ozonbarcode = row.ozonbarcode,
            Price = row.retail, Quantity = (int)entry.Value!
        };

    // A section button opens or closes the view placed right after it.
    private void Button_Clicked(object? sender, EventArgs e)
    {
        // Acts only when the button sits in a Layout and has a following child. XOR flips that
        // child's visibility on each click.
        if (sender is Button { Parent: Layout layout } button && layout.IndexOf(button) + 1 < layout.Count)
            ((VisualElement)layout[layout.IndexOf(button) + 1]).IsVisible ^= true;
    }

    /// <summary>
    /// Exactly one flag is meant to be true; its position selects the entry in Sections.
    /// </summary>
    private void IncrAdder(bool form, bool cont, bool diffu, bool melts, bool car) => ChangeQuantity(1, [form, cont, diffu, melts, car]);
    private void DecrAdder(bool form, bool cont, bool diffu, bool melts, bool car) => ChangeQuantity(-1, [form, cont, diffu, melts, car]);

    // The buttons pass no row, so the change goes to the selected row of the flagged list.
    private void ChangeQuantity(int step, bool[] flags)
    {
        // The first true flag wins. With none set, IndexOf returns -1 and the array access throws.
        var section = Sections[Array.IndexOf(flags, true)];
        // Nothing happens without a selected row. A missing key counts as 0, and the result never
        // drops below 0, so decrementing 0 keeps 0.
        if (section.View.SelectedItem is Product row)
            section.Quantities[row] = Math.Max(0, ((int?)section.Quantities[row] ?? 0) + step);
    }

    private void UpdateWithEntry(object? sender, EventArgs e)
    {
        // Text that is not an integer is ignored. A negative number is stored as 0. First throws
        // if no list holds the row.
        if (sender is Entry { BindingContext: Product row } entry && int.TryParse(entry.Text, out var quantity))
            Sections.First(s => s.View.ItemsSource is IEnumerable<Product> rows && rows.Contains(row))
                .Quantities[row] = Math.Max(0, quantity);
    }

    // "Посчитать"
    private void Button_Clicked_2(object? sender, EventArgs e) => SumProd.Text = Lines().Sum(x => x.Sum).ToString();

    // "Отмена"
    private void Button_Clicked_3(object? sender, EventArgs e)
    {
        // Also called after a successful sale, so the sell handler relies on it resetting
        // quantities, the sum and the payment choice.
        foreach (var s in Sections)
            s.Quantities.Clear();
        SumProd.Text = "";
        Payment.SelectedIndex = -1;
    }

    private async void SkladProd_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // A cleared or non-warehouse selection leaves the lists as they are.
        if (SkladProd.SelectedItem is not SkladyNamesModel sklad)
            return;
        try
        {
            var stock = await _apiServices.ReadingOstatkiForProd(sklad.id, Preferences.Get("UserMode", ""));
            foreach (var s in Sections)
            {
                // Quantities are cleared before each list gets fresh Product instances; old keys
                // would never match the new rows by reference.
                s.Quantities.Clear();
                // Only rows whose category equals the section's text exactly are shown. Stock in
                // any other category appears in no list.
                s.View.ItemsSource = stock.Where(x => x.category == s.Category).Select(s.Row).ToList();
            }
        }
        catch (Exception ex)
        {
            // On failure the lists keep their previous content.
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    // "Продать": the sale is registered like AddSale's, at retail prices.
    private async void Button_Clicked_1(object? sender, EventArgs e)
    {
        // Materialised once, so the same lines are checked, summed and sent.
        var lines = Lines().ToList();
        // The sale needs a warehouse, a payment string and at least one line; otherwise only the
        // alert is shown.
        if (SkladProd.SelectedItem is not SkladyNamesModel sklad || Payment.SelectedItem is not string payment || lines.Count == 0)
        {
            await DisplayAlertAsync("Продажа", "Выберите склад, способ оплаты и товары.", "ОК");
            return;
        }
        var total = lines.Sum(x => x.Sum);
        // The number joins the warehouse id, the current time to the second, the UserID preference
        // and the total. Warehouse 3, user "7" and total 900 give "3-", then the timestamp, then
        // "-7-900". The date falls back to today when the picker has none.
        var saved = await _apiServices.AddSaleAsync(new RegistrationSaleRequest
        {
            mode = Preferences.Get("UserMode", ""),
            receiptItems = lines,
            sale = new Sales
            {
                nomber = $"{sklad.id}-{DateTime.Now:yyyyMMddHHmmss}-{Preferences.Get("UserID", "")}-{total}",
                date = DateOnly.FromDateTime(dProd.Date ?? DateTime.Today),
                summa = total,
                paymenttype = payment,
                idsklada = sklad.id
            }
        });
        // Only a successful save resets the form; the result alert appears either way.
        if (saved)
            Button_Clicked_3(sender, e);
        await DisplayAlertAsync("Продажа", saved ? "Продажа сохранена!" : "Сохранение не прошло.", "ОК");
    }
}
