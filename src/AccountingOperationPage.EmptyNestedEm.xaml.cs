using Microsoft.Maui.Controls;

namespace BrireLor
{
    public partial class AccountingOperationPage : ContentPage
    {
        private sealed partial class em
        {
        }
    }
}
