// Stand-in for ZXing.Net.Maui's camera view (the package is not served by the NuGet registry here).
// There is no camera: a host hands the view a code through Detect, which the view reports through
// BarcodesDetected as a camera frame with that code would be, while it is detecting.
namespace ZXing.Net.Maui.Controls;

public class CameraBarcodeReaderView : View
{
    public BarcodeReaderOptions Options { get; set; } = new();

    public bool IsDetecting { get; set; } = true;

    public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

    public void Detect(string value)
    {
        if (IsDetecting)
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs([new BarcodeResult(value)]));
    }
}

public static class AppHostBuilderExtensions
{
    // The stand-in view needs no handler registration, so the call only returns the builder.
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}
