using BrireLor.Models;

namespace BrireLor.Services;

/// <summary>
/// The shipment being built on AddOtgruzka; one instance for the app, so it outlives the page.
/// </summary>
public class CurrentReceiptServiceForShipment
{
    public ReceiptForShipment ReceiptForShipment { get; set; } = new();
}
