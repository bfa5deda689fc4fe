using BrireLor.Models;
using BrireLor.Services;
using BrireLor.ViewModels;

namespace BrireLor;

[QueryProperty(nameof(OrderIdParameter), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class AddZakazPage : ContentPage
{
}
