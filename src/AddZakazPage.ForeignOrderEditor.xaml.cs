/*
 * Fills the order editor's item list and client fields from two Shell query parameters. Setting
 * "id" starts loading reference data and, when the current order type is B2B, loads that B2B
 * order. Setting "b2bdraft" fetches a draft built from a promotion special. Both loaders fetch
 * data first, then switch to the main thread to replace the client fields and DraftItems and to
 * reset the distribution state before recalculating the total. Each row comes from a template
 * built in code, whose remove button walks up the parent chain to find the owning page.
 */
using BrireLor.Models;
using BrireLor.Services;
using BrireLor.Services.Interfaces;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;

namespace BrireLor;

[QueryProperty(nameof(OrderIdParameter), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class AddZakazPage
{
    /// <summary>
    /// Rows shown through DraftItemTemplate; both loaders clear and refill it instead of merging.
    /// </summary>
    public ObservableCollection<OrderDraftItemModel> DraftItems { get; } = [];

    /// <summary>
    /// Built once per page instance by the static factory below.
    /// </summary>
    public DataTemplate DraftItemTemplate { get; } = CreateDraftItemTemplate();

    private string orderIdParameter = string.Empty;
    /// <summary>
    /// Starts as "Cafe"; in this code only the promotion draft loader changes it, to "B2B", and the
    /// id setter reads it to decide whether to load an existing B2B order.
    /// </summary>
    private string orderType = "Cafe";
    /// <summary>
    /// Both loaders set this to 0 and mark distribution as initialized before calling
    /// UpdateTotalDisplay.
    /// </summary>
    private int distributedTotal;
    private bool distributionInitialized;

    public string OrderIdParameter
    {
        get => orderIdParameter;
        set
        {
            // Null becomes empty and whitespace is trimmed, so " 42 " is stored as "42" before the
            // loaders below read OrderIdParameter.
            orderIdParameter = value?.Trim() ?? string.Empty;
            OrderTypePicker.SelectedItem = orderType;
            RebuildDraftRows();
            // Both loads start without being awaited, so the setter returns at once and the two
            // may finish in either order.
            _ = LoadOrderReferencesAsync(App.RuntimeServices.DataService);
            _ = LoadExistingOrderAsync(StringComparer.OrdinalIgnoreCase.Equals(orderType, "B2B"));
        }
    }

    public string B2BDraftParameter
    {
        // The getter always returns empty; the value only serves to start the draft load.
        get => string.Empty;
        set => _ = LoadB2BDraftFromPromotionSpecialAsync(value);
    }

    static DataTemplate CreateDraftItemTemplate() => new(() =>
    {
        var nameEntry = new Entry();
        nameEntry.SetBinding(Entry.TextProperty, nameof(OrderDraftItemModel.Name), BindingMode.TwoWay);

        var metaLabel = new Label();
        metaLabel.SetBinding(Label.TextProperty, nameof(OrderDraftItemModel.MetaDisplay));

        var quantityEntry = new Entry { Keyboard = Keyboard.Numeric };
        quantityEntry.SetBinding(Entry.TextProperty, nameof(OrderDraftItemModel.Quantity), BindingMode.TwoWay);

        var unitPriceEntry = new Entry { Keyboard = Keyboard.Numeric };
        unitPriceEntry.SetBinding(Entry.TextProperty, nameof(OrderDraftItemModel.UnitPrice), BindingMode.TwoWay);

        var lineTotalLabel = new Label();
        lineTotalLabel.SetBinding(Label.TextProperty, nameof(OrderDraftItemModel.LineTotalDisplay));

        var itemButton = new Button { Text = "✕" };
        // Binding.SelfPath makes the row's own model the CommandParameter, which the remove
        // handler reads back.
        itemButton.SetBinding(Button.CommandParameterProperty, Binding.SelfPath);
        // The handler is static because the template is built without a page instance.
        itemButton.Clicked += OnDraftItemRemoveClicked;

        return new VerticalStackLayout
        {
            Children =
            {
                nameEntry,
                metaLabel,
                new HorizontalStackLayout { Children = { quantityEntry, unitPriceEntry, lineTotalLabel, itemButton } }
            }
        };
    });

    static void OnDraftItemRemoveClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: OrderDraftItemModel item } button) { return; }
        Element? element = button;
        // Walks the Parent chain until it reaches the page or runs out of parents.
        while (element is not null and not AddZakazPage) { element = element.Parent; }
        // Remove returns false if the item is not in the list, so the total is recalculated only
        // after an actual removal.
        if (element is AddZakazPage page && page.DraftItems.Remove(item)) { page.UpdateTotalDisplay(); }
    }

    async Task LoadB2BDraftFromPromotionSpecialAsync(string promotionSpecialId)
    {
        // Null or blank ids are ignored without a toast.
        if (string.IsNullOrWhiteSpace(promotionSpecialId))
        {
            return;
        }

        var draft = await App.RuntimeServices.DataService
            .GetB2BOrderDraftFromPromotionSpecialAsync(promotionSpecialId.Trim())
            .ConfigureAwait(false);

        // After ConfigureAwait(false) the continuation may run off the UI thread, so all control
        // updates are marshalled here.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (draft is null)
            {
                ShowToast("Speciale Promotion nerasta.");
                return;
            }

            // Clears the id so the page is no longer tied to the previously loaded order.
            orderIdParameter = string.Empty;
            orderType = "B2B";
            OrderTypePicker.SelectedItem = orderType;
            clientFirstNameEntry.Text = draft.ClientFirstName;
            clientLastNameEntry.Text = draft.ClientLastName;
            clientPhoneEntry.Text = draft.ClientPhone;
            streetEntry.Text = draft.Street;
            cityEntry.Text = draft.City;
            countryEntry.Text = draft.Country;
            postalEntry.Text = draft.PostalCode;
            commentEditor.Text = draft.Comment;
            addDataCheckBox.IsChecked = draft.AddData;

            DraftItems.Clear();
            foreach (var item in draft.Items)
            {
                DraftItems.Add(item);
            }

            distributedTotal = 0;
            distributionInitialized = true;
            UpdateTotalDisplay();
            ShowToast("Comandă B2B pregătită din promoția special.");
        });
    }
    async Task LoadExistingOrderAsync(bool isB2BEdit)
    {
        // Only B2B edits are loaded here; other order types return immediately.
        if (!isB2BEdit) { return; }
        var order = await App.RuntimeServices.DataService.GetB2BOrderAsync(OrderIdParameter);
        if (order is null) { ShowToast("Comanda nu mai există."); await Shell.Current.GoToAsync("//sales"); return; }
        // A delivered order is refused (status compared case-insensitively) and the user is sent
        // back to the sales route.
        if (string.Equals(order.Status, "Delivered", StringComparison.OrdinalIgnoreCase)) { ShowToast("Comanda livrată nu poate fi editată."); await Shell.Current.GoToAsync("//sales"); return; }
        // Each item is copied into a new draft model. MetaDisplay depends on StockProductType:
        // Cerneala with Quantity 3 and UnitPrice 120.4 gives "3 butelii - 120 RON"; Semifabricat
        // with yield 2.5 gives "Tremite - 2.5 buc"; any other type with RawQuantity 1.25 kg and
        // factor 8 gives "1.25 kg · 8 buc/unitate".
        await MainThread.InvokeOnMainThreadAsync(() => { clientFirstNameEntry.Text = order.ClientFirstName; clientLastNameEntry.Text = order.ClientLastName; clientPhoneEntry.Text = order.ClientPhone; streetEntry.Text = order.Street; cityEntry.Text = order.City; countryEntry.Text = order.Country; postalEntry.Text = order.PostalCode; commentEditor.Text = order.Comment; addDataCheckBox.IsChecked = order.AddData; DraftItems.Clear(); foreach (var item in order.Items) { DraftItems.Add(new OrderDraftItemModel { ProductId = item.ProductId, Name = item.Name, Quantity = item.Quantity, UnitPrice = item.UnitPrice, StockProductType = item.StockProductType, CollectedQuantity = item.CollectedQuantity, TremiteSource = item.TremiteSource, TremiteYieldQuantity = item.TremiteYieldQuantity, RawQuantity = item.RawQuantity, RawUnit = item.RawUnit, ConversionFactor = item.ConversionFactor, Notes = item.Notes, B2BOrderId = item.B2BOrderId, B2BOrderItemId = item.B2BOrderItemId, MetaDisplay = string.Equals(item.StockProductType, "Cerneala", StringComparison.OrdinalIgnoreCase) ? $"{item.Quantity} butelii - {item.UnitPrice:0} RON" : string.Equals(item.StockProductType, "Semifabricat", StringComparison.OrdinalIgnoreCase) ? $"Tremite - {item.TremiteYieldQuantity:0.###} buc" : $"{item.RawQuantity:0.###} {item.RawUnit} · {item.ConversionFactor:0.#} buc/unitate" }); } distributedTotal = 0; distributionInitialized = true; UpdateTotalDisplay(); });
    }
}
