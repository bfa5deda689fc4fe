using BrireLor.Net.Data;

namespace BrireLor
{
    /// <summary>
    /// Pagina per la gestione di uno specifico ordine di produzione
    /// </summary>
    [QueryProperty(nameof(OrderId), "id")]
    [QueryProperty(nameof(B2BDraftParameter), "b2bdraft")]
    public partial class ManufacturingOrderPage : ContentPage
    {
    }
}
