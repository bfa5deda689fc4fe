/*
 * Supplies two static lookups for the task page: a fixed set of payment code strings and a file
 * type filter that limits the file picker to PDF documents.
 */
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using BrireLor.Models;
using BrireLor.Services;

namespace BrireLor;


public partial class WorkServiceTaskPage : ContentPage
{
    private static readonly string[] PaymentCodes = ["prepayment", "partial_prepayment", "postpayment", "milestones", "periodic", "other"];

    /// <summary>
    /// Each platform takes its own identifier form: a MIME type on Android, a file extension on
    /// WinUI, and a uniform type identifier on iOS and Mac Catalyst.
    /// </summary>
    private static readonly FilePickerFileType PdfTypes = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.Android, ["application/pdf"] },
        { DevicePlatform.WinUI, [".pdf"] },
        { DevicePlatform.iOS, ["com.adobe.pdf"] },
        { DevicePlatform.MacCatalyst, ["com.adobe.pdf"] }
    });
}
