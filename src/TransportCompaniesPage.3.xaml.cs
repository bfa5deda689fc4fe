using Microsoft.Maui.Controls;

namespace BrireLor
{
    public partial class TransportCompaniesPage : ContentPage
    {
    }
}
