using BrireLor.Models;
using BrireLor.Services;
using BrireLor.Views.Scanning;

namespace BrireLor;

[QueryProperty(nameof(OrderId), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]

public partial class ManufacturingOrderPage : ContentPage
{
}
