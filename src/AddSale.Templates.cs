namespace BrireLor;

public partial class AddSale
{
    // Item templates of AddSale.xaml, bound by name: the receipt card (AddSale.ReceiptItemTemplate.xaml.cs), the
    // customer row (AddSale.CustomerResultTemplate.xaml.cs) and the product suggestion
    // (AddSale.ProductSuggestionTemplate.xaml.cs). The card handlers run on this page (root).
    public DataTemplate ReceiptItemTemplate => new(() => new ji { root = this }.LoadDataTemplate());
    public DataTemplate PrivateCustomerResultTemplate =>
        new(() => new CustomerResultTemplate { root = this }.LoadDataTemplate());
    public DataTemplate ProductSuggestionTemplate => CreateProductSuggestionTemplate();

    private sealed partial class ji { internal AddSale root = null!; }
    private sealed partial class CustomerResultTemplate { internal AddSale root = null!; }
}
