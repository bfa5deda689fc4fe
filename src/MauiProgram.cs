using BrireLor.Services;
using CommunityToolkit.Maui;
using ZXing.Net.Maui.Controls;

namespace BrireLor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseBarcodeReader();

        // One scanner for the whole app: the initializer opens it, the sale, shipment and product pages listen.
        builder.Services.AddSingleton<SerialScannerService>();
        builder.Services.AddSingleton<ScannerInitializerService>();
        builder.Services.AddSingleton<CurrentReceiptService>();
        builder.Services.AddSingleton<CurrentReceiptServiceForShipment>();
        builder.Services.AddSingleton<AddSale>();
        builder.Services.AddSingleton<AddOtgruzka>();
#if WINDOWS
        builder.Services.AddSingleton<IDesktopNotificationService, WindowsDesktopNotificationService>();
#endif

        return builder.Build();
    }
}
