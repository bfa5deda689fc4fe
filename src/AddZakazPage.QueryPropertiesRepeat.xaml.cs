using BrireLor.Models;
using BrireLor.Services;
using IOPath = System.IO.Path;
using BrireLor.ViewModels;
using Microsoft.Maui.Graphics;

namespace BrireLor;

[QueryProperty(nameof(OrderIdParameter), "id")]
[QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class AddZakazPage : ContentPage
{
}
