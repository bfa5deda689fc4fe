/*
 * Code-behind for a MAUI page whose constructor just builds the layout declared in XAML.
 */
using BrireLor.Services;
using Microsoft.Maui.Storage;
using System.Text.Encodings.Web;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui;

namespace BrireLor;

public partial class SostavSvechPage : ContentPage
{
    public SostavSvechPage()
    {
        // Must run before any named XAML element is touched.
        InitializeComponent();
    }
}
