using Microsoft.Maui.Controls;

namespace BrireLor
{
    [QueryProperty(nameof(OperationId), "id")]
    public partial class AccountingOperationPage : ContentPage
    {
        private sealed partial class em
        {
        }
    }
}
