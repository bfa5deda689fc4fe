namespace BrireLor;

public partial class AddSale
{
    // Item templates of AddSale.xaml, bound by name: the receipt card (.5), the customer row (.4)
    // and the product suggestion (.3). The card handlers run on this page (root).
    public DataTemplate ReceiptItemTemplate => new(() => new ji { root = this }.LoadDataTemplate());
    public DataTemplate PrivateCustomerResultTemplate =>
        new(() => new CustomerResultTemplate { root = this }.LoadDataTemplate());
    public DataTemplate ProductSuggestionTemplate => CreateProductSuggestionTemplate();

    private sealed partial class ji { internal AddSale root = null!; }
    private sealed partial class CustomerResultTemplate { internal AddSale root = null!; }
}
