using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace BrireLor.Services;

/// <summary>
/// Draws product barcodes as PNG images for the catalog cards.
/// </summary>
public static class BarcodeService
{
    /// <summary>
    /// Bars only (the card shows the digits under the image). Throws on a code that is not 12 or
    /// 13 digits or whose check digit is wrong.
    /// </summary>
    public static ImageSource GenerateEAN13(string code)
    {
        var pixels = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.EAN_13,
            Options = new EncodingOptions { Width = 380, Height = 88, Margin = 8, PureBarcode = true }
        }.Write(code.Trim());

        using var image = SKImage.FromPixelCopy(
            new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul),
            pixels.Pixels);
        var png = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        return ImageSource.FromStream(() => new MemoryStream(png));
    }
}
