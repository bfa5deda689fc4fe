using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Syncfusion.Maui.Sliders;

namespace BrireLor;

[Microsoft.Maui.Controls.QueryProperty(nameof(OrderIdParameter), "id")]
[Microsoft.Maui.Controls.QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
public partial class AddZakazPage : ContentPage
{
    private sealed partial class kv
    {
    }
}
