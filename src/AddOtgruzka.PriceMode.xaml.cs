/*
 * Defines two price modes, marketplace and wholesale, nested inside the page class.
 */
using Microsoft.Maui.Controls;

namespace BrireLor;

public partial class AddOtgruzka : ContentPage
{
    public enum PriceMode { Marketplace = 0, Wholesale = 1 }
}
