using BrireLor.Models;

namespace BrireLor.Services;

/// <summary>
/// The sale receipt being built on AddSale; one instance for the app, so the receipt outlives the page.
/// </summary>
public class CurrentReceiptService
{
    public Receipt Receipt { get; set; } = new();
}
