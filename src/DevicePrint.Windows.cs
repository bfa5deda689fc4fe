#if WINDOWS
using System.Collections.Concurrent;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using BrireLor.Models;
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
using MauiColor = Microsoft.Maui.Graphics.Color;
using SkiaCanvas = SkiaSharp.SKCanvas;
using SkiaColor = SkiaSharp.SKColor;
using SkiaColors = SkiaSharp.SKColors;
using SkiaEncodedImageFormat = SkiaSharp.SKEncodedImageFormat;
using SkiaImage = SkiaSharp.SKImage;
using SkiaImageInfo = SkiaSharp.SKImageInfo;
using SkiaPaint = SkiaSharp.SKPaint;
using SkiaPath = SkiaSharp.SKPath;
using SkiaPoint = SkiaSharp.SKPoint;
using SkiaRect = SkiaSharp.SKRect;
using SkiaSurface = SkiaSharp.SKSurface;

namespace BrireLor;

public partial class DevicePrint {
    private partial DevicePrint PlatformPrintLabels(MauiLabelSettings? labelSettings = null)
        => PrintPdfOnWindows(CreateLabelsPrintPdf(labelSettings), labelSettings?.PrinterName);

    private partial DevicePrint PlatformPrintReport(string html)
        => PrintPdfOnWindows(CreateReportPrintPdf(html));
}
#endif
