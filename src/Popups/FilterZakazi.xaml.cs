/*
 * Code-behind for a MAUI page whose constructor only loads its XAML-defined layout.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Timers;



namespace BrireLor.Popups;

public partial class FilterZakazi : ContentPage
{
    public FilterZakazi()
    {
        InitializeComponent();
    }
}
