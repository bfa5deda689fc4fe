/*
 * A modal page for one shipment. The constructor starts LoadShipment without awaiting it; the
 * method fetches the detail by shipment number and the stored UserMode, fills the table and total,
 * and shows or hides the act buttons from the server's flags. Each act button goes through
 * RunActAsync, which disables it while it runs and shows any error as an alert. Generated and
 * downloaded PDFs are written to the cache folder and opened with the system viewer, and a
 * successful upload reloads the page. OnPressed and OnReleased scale the Border around a pressed
 * button.
 */
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;

/// <summary>
/// One shipment's lines and total (ReadingDetailOtgr), with the transfer act: generate it (not for
/// Ozon), upload the signed PDF, download the signed PDF once the server has one.
/// </summary>
public partial class ShipmentDetailPage : ContentPage
{
    /// <summary>
    /// The file picker filters by a MIME type on Android, a uniform type identifier on Apple
    /// platforms and an extension on Windows.
    /// </summary>
    private static readonly FilePickerFileType PdfFileTypes = new(
        new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            { DevicePlatform.Android, new[] { "application/pdf" } },
            { DevicePlatform.iOS, new[] { "com.adobe.pdf" } },
            { DevicePlatform.MacCatalyst, new[] { "com.adobe.pdf" } },
            { DevicePlatform.WinUI, new[] { ".pdf" } },
        });

    private readonly ApiServices _apiServices = new();
    private readonly string _nomber;

    public ShipmentDetailPage(string nomber)
    {
        InitializeComponent();
        // The navigation bar is shown on Android and hidden on Windows. Other platforms keep the
        // Shell default.
        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
        _nomber = nomber;
        LoadShipment();
    }

    /// <summary>
    /// Read on every use, with an empty string when nothing is stored. It goes with every API call
    /// on this page.
    /// </summary>
    private static string Mode => Preferences.Get("UserMode", "");

    private async void LoadShipment()
    {
        try
        {
            var detail = await _apiServices.ReadingDetailOtgr(_nomber, Mode);
            LinesTable.ItemsSource = detail.Items;
            NomberLabel.Text = detail.nomber;
            ItogLabel.Text = detail.summa + " руб";
            // Upload is hidden for Ozon movements, generation follows the server's flag, and
            // download appears only once a signed act exists.
            OzonLabel.IsVisible = detail.isOzonMovement;
            GenerateActButton.IsVisible = detail.canGenerateAct;
            UploadActButton.IsVisible = !detail.isOzonMovement;
            DownloadActButton.IsVisible = detail.hasSignedAct;
        }
        catch (Exception ex)
        {
            // On a failed load the controls keep whatever they showed before.
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    /// <summary>
    /// Both fetching and opening the PDF run inside RunActAsync, so a failure in either one becomes
    /// an alert.
    /// </summary>
    private async void GenerateAct_Clicked(object sender, EventArgs e) =>
        await RunActAsync(sender, async () =>
            await SaveAndOpenPdfAsync(await _apiServices.GenerateShipmentActAsync(Mode, _nomber)));

    private async void DownloadAct_Clicked(object sender, EventArgs e) =>
        await RunActAsync(sender, async () =>
            await SaveAndOpenPdfAsync(await _apiServices.DownloadSignedShipmentActAsync(Mode, _nomber)));

    private async void UploadAct_Clicked(object sender, EventArgs e) =>
        await RunActAsync(sender, async () =>
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Выберите подписанный акт",
                FileTypes = PdfFileTypes
            });
            // Null means the picker was closed without a choice.
            if (file == null)
                return;
            var result = await _apiServices.UploadSignedShipmentActAsync(Mode, _nomber, file);
            await DisplayAlertAsync(result.Success ? "Готово" : "Ошибка", result.Message, "ОК");
            // The reload picks up the new hasSignedAct flag, so the download button appears.
            if (result.Success)
                LoadShipment();
        });

    /// <summary>
    /// The button stays disabled while its request runs; any error is shown as an alert.
    /// </summary>
    private async Task RunActAsync(object sender, Func<Task> action)
    {
        // The cast assumes only a Button raises these handlers.
        var button = (Button)sender;
        button.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка документа", ex.Message, "ОК");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async Task SaveAndOpenPdfAsync(ApiFileResult file)
    {
        // GetFileName keeps only the last part of the server's file name, so "acts/17.pdf" is
        // saved as cache/17.pdf. An existing file with the same name is overwritten.
        var path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(file.FileName));
        await File.WriteAllBytesAsync(path, file.Bytes);
        await Launcher.Default.OpenAsync(new OpenFileRequest("PDF", new ReadOnlyFile(path)));
    }

    /// <summary>
    /// The page is expected to be on the modal stack.
    /// </summary>
    private async void Back_Clicked(object sender, EventArgs e) => await Navigation.PopModalAsync();

    /// <summary>
    /// Returns the element itself when it is already a T, otherwise its nearest ancestor of type T,
    /// or null when there is none.
    /// </summary>
    internal static T? FindParent<T>(Element? element) where T : Element
    {
        while (element != null && element is not T)
            element = element.Parent;
        return element as T;
    }

    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is Button button && FindParent<Border>(button) is Border border)
            await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is Button button && FindParent<Border>(button) is Border border)
            await border.ScaleToAsync(1.0, 80, Easing.CubicOut);
    }
}
