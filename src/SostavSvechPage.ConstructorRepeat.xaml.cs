/*
 * Page constructor that loads the XAML-defined layout.
 */
namespace BrireLor;

public partial class SostavSvechPage : ContentPage
{
    public SostavSvechPage()
    {
        // Named XAML elements exist only after this call.
        InitializeComponent();
    }
}
