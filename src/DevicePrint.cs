using BrireLor.Models;
using Shapes = Microsoft.Maui.Controls.Shapes;
#if WINDOWS
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using Windows.Data.Pdf;
using Windows.Foundation;
using Windows.Graphics.Printing;
using Windows.Graphics.Printing.OptionDetails;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Controls;
using UiButton = Microsoft.UI.Xaml.Controls.Button;
using UiGrid = Microsoft.UI.Xaml.Controls.Grid;
using UiControl = Microsoft.UI.Xaml.Controls.Control;
using UiStackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using UiColors = Microsoft.UI.Colors;
using WinRT;
using WinRT.Interop;
using WindowsRect = Windows.Foundation.Rect;
using WindowsSize = Windows.Foundation.Size;
#endif

namespace BrireLor;

public partial class DevicePrint
{
    private partial DevicePrint PlatformPrintLabels(MauiLabelSettings? labelSettings = null);
    private partial DevicePrint PlatformPrintReport(string html);
}
