// Stand-in for the Syncfusion.Maui.Sliders package (not served by the NuGet registry here; its vendor
// packages need a paid licence key). The app's kept files only import the namespace; the slider is
// MAUI's own Slider, which keeps Value within Minimum..Maximum and raises ValueChanged.
namespace Syncfusion.Maui.Sliders;

public class SfSlider : Slider
{
}
