// Stand-in for ZXing.Net.Maui's reader types (the package is not served by the NuGet registry here).
namespace ZXing.Net.Maui;

public enum BarcodeFormat
{
    Ean13,
    Code128
}

public sealed class BarcodeReaderOptions
{
    public bool AutoRotate { get; set; }

    public bool Multiple { get; set; }
}

public sealed record BarcodeResult(string Value);

public sealed class BarcodeDetectionEventArgs(BarcodeResult[] results) : EventArgs
{
    public BarcodeResult[] Results { get; } = results;
}
