using Microsoft.Maui.Devices;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Media;
using CommunityToolkit.Maui.Views;
using ZXing.Net.Maui;


#if WINDOWS
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Foundation;
using WinUIPageOrientation = Microsoft.UI.Xaml.Printing.PageOrientation;
using WinRT.Interop;
#endif


namespace BrireLor;

public partial class AddSale : ContentPage
{
    public enum PriceMode
    {
        Retail,
        Marketplace,
        Wholesale
    }
}
