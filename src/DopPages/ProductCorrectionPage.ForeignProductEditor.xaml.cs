using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BrireLor.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace BrireLor.DopPages;

public partial class ProductCorrectionPage : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Only the three-argument constructor sets this. The parameterless constructor leaves it null
    /// and sets no binding context.
    /// </summary>
    private readonly ModelProductCorrection? _providedModel = null;
    MauiApp1MyContext db = new MauiApp1MyContext();
    
    /// <summary>
    /// Apre il selettore file e mostra l'immagine scelta nell'anteprima
    /// </summary>
    private async void BrowseForImage(object? sender, EventArgs args)
    {
        try
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Seleziona immagine",
                FileTypes = FilePickerFileType.Images
            });

            // The picker returns null when the user cancels, and the preview is then left as it
            // was.
            if (result != null)
            {
                string fullPath = result.FullPath;
                ValorizzaImmagini(fullPath);
            }
        }
        catch (Exception ex)
        {
            // This is an async void handler, so an exception not caught here would surface on the
            // UI context.
            I.A($"[ERRORE] Non riesco a caricare l'immagine:\n{ex}");
        }
    }

    /// <summary>
    /// Costruttore utilizzato quando la tua DataGrid passa più valori
    /// (ad es. monetaValue, quantitaValue, articoloValue).  Prende in
    /// input al costruttore alcuni dati iniziali da mostrare nei label/entry
    /// e assegna il comando di salvataggio.
    /// </summary>
    public ProductCorrectionPage(string monetaValue, string quantitaValue, string articoloValue)
    {
        // Creo e inizializzo il ModelProductCorrection,
        // passando moneta, quantità e articolo al costruttore del model.
        _providedModel = new ModelProductCorrection(
            monetaValue,
            Convert.ToDouble(quantitaValue),
            Convert.ToDouble(articoloValue)
        );

        // Carico da database i valori principali del prodotto
        var result = db.ModelProductCorrection
            .Where(p => p.Id_prodotto == Convert.ToInt32(articoloValue))
            .FirstOrDefault();

        // Imposto il DataContext della pagina col dati appena caricati,
        // e inizializzo la collezione immagini in base a result.
        this.BindingContext = new ModelBuilderCorrection(result);

        // Inizializzo componenti e servizi
        InitializeComponent();
        // This call is not awaited, so the constructor returns before the scan finishes. It has to
        // follow InitializeComponent, which creates the button the result is written to.
        _ = InitializeServicesAsync();
    }


    /// <summary>
    /// Inizializza il lettore di barcode.
    /// </summary>
    private async Task InitializeServicesAsync()
    {
        await InitializeBarcodeReader();
    }

    /// <summary>
    /// Costruttore vuoto, usato quando non serve passare alcun valore iniziale.
    /// </summary>
    public ProductCorrectionPage()
    {
        // Necessario per inizializzare i controlli dichiarati nello XAML
        InitializeComponent();
    }
    #region Metodi di utilità per salvataggi immagini e messaggi
    private void ValorizzaImmagini(string stringa) => Preview.Source = ImageSource.FromFile(stringa);

    /// <summary>
    /// Template dell'immagine di anteprima
    /// </summary>
    private static DataTemplate PreviewImageTemplate => new DataTemplate(() =>
    {
        var image = new Image
        {
            Margin = new Thickness(10),
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.Transparent
        };
        // Bound by name to Preview on each item's binding context.
        image.SetBinding(Image.SourceProperty, "Preview");
        return image;
    });

    /// <summary>
    /// PATH DOWNLOAD UTENTE
    /// </summary>
    private static string CandelePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "NorlaRel",
        "Business",
        "DopPages",
        "assets"
    );
    #endregion
    #region VIA LA RICHIESTA + FUNZIONE BARCODE
    /// <summary>
    /// FUNZIONE NUOVA GESTIONE POP UP PER BARCODE SCANNER OTTIMIZZATA CON UPDATE POSTING CON BUTTON
    /// UNICO CHE SINCRONIZZA TUTTO E AGGIORNA IL DATABASE ANCHE SE LA PAGINA VIENE CHIUSA
    /// OTTIMIZZATO PER ANDROID POP UP PER SCANNING
    /// OTTIMIZZATO LA FUNZIONI ASINCRON PER ANDROID NON FUNZIONAVA NILLA INVECE QUI FA TUTTO
    /// CON LA LOOP CHE AGGIORNA LA ENTRY
    /// CON LA SUA BARCODE FUNZIONANTE
    /// </summary>
    private async Task InitializeBarcodeReader()
    {
        // The decode runs on a pool thread and its text gets the "Scan: " prefix. The button is
        // only updated after the await resumes.
        BarCodeButtonaA.Text = await Task.Run(() =>
        "Scan: " + Sweep() ?? "OKOK"
        );
    }
    /// <summary>
    /// BARCODE CHE AGGIORNA L ENTRY
    /// CON LA SUA BARCODE FUNZIONANTE
    /// </summary>
    public class Last
    {
        /// <summary>
        /// The JSON key is "e4". Because the property is required, deserializing an object that
        /// lacks that key throws.
        /// </summary>
        [JsonPropertyName("e4")] required public string scan { get; set; }
    }
    /// <summary>
    /// POP UP SHOW PROPERTIES BARCODE BOTH ASINCRON
    /// </summary>
    void BarcodeScanner_Destroying(object? sender, EventArgs e)
    {
        // PULIZIA: Rimuoviamo i bloccanti e chiudiamo correttamente la camera
        ScannerView.CamerasLocked = ZXing.Net.Maui.CameraLocation.Rear;
        ScannerView.IsTorchOn = false;
        ScannerView.IsScanning = false;
        BarcodeScanner.Barcodes -= Barcodes;
    }
    /// <summary>
    /// POP UP SHOW PROPERTIES BARCODE BOTH ASINCRON OTTIMIZZATA E MIGLIORATA
    /// </summary>
    async void ShowCamera(object? sender, EventArgs e)
    {
        // If permission is refused, the scanner stays hidden and no handler is attached.
        if (await BarcodeScanner.RequestPermissionsAsync() == Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
        {
            BarcodeScanner.IsVisible = true;
            BarcodeScanner.CamerasLocked = new ZXing.Net.Maui.CameraLocation[] { ZXing.Net.Maui.CameraLocation.Rear };
            BarcodeScanner.Focus();
            BarcodeScanner.IsDetecting = true;

            // This subscription is removed in BarcodeScanner_Destroying, not in CloseCamera.
            BarcodeScanner.Barcodes += Barcodes;
        }
    }
    /// <summary>
    /// CAMERA GET CLOSING FUNCTION
    /// </summary>
    async void CloseCamera(object? sender, EventArgs e)
    {
        // 1. Resetta il VIEWMODEL (non la View, altrimenti crasha)
        // Disabilita la lettura per evitare che la camera rilevi nuovi dati fantasma durante la chiusura
        BarcodeScanner.IsDetecting = false;


        // 3. Nasconde la vista PRIMA di rimuovere l'evento (Safety measure)
        BarcodeScanner.IsVisible = false;
        ScannerView.IsScanning = false;
    }
    private string? BarcodeResult;
    private string? Result;              // dove salveremo il testo invertito


    /// <summary>
    /// FUNZIONE PER SCANNING BARCODE ITEMS EVENT ON ANDROID
    /// </summary>
    private void Barcodes(object? sender,
    ZXing.Net.Maui.BarcodeDetectionEventArgs e)
    {
        // Only the first detected barcode is used, and an empty result list does nothing.
        if (e.Results is { Length: > 0 } result)
        {
            // Dispatch only queues the UI work. The reverse and Divide below run at once on the
            // detection thread, usually before the button text changes and the camera closes.
            BarcodeResult = e.Results[0].Value;

            // Usa MainThread per l'interfaccia grafica
            Dispatcher.Dispatch(() =>
            {
                if (BarcodeResult != null)
                {
                    BarCodeButtonaA.Text
                    = BarcodeResult;

                    // Chiamala qui
                    CloseCamera(sender!, new EventArgs());
                }
            });

            // Leggiamo, invertiamo ed elaboriamo tutto SUBITO
            string testoInvertito = Reverse(e.Results[0].Value);
            Divide(testoInvertito);
        }
    }

    private readonly ModelProductCorrection? _originalRowSnapshot;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// DI FINE BARCODE READING POP UP
    /// </summary>
    #endregion
    #region VIA LA RICHIESTA + FUNZIONE BARCODE
    /// <summary>
    /// Scan: Gettering Scanner from View Model
    /// FUNZIONE SCANNING BARCODE + ERRORE METODO
    /// </summary>
    private async void Botton(object? sender, EventArgs e)
    {
        // This is also an async void handler; any failure shows "Scan code error!" on the button.
        try
        {
            await Task.Delay(50);
            await InitializeBarcodeReader();
        }
        catch (Exception ex)
        {
            I.A($"CRASH! Errore scannerizzazione: {ex.Message}");
            BarCodeButtonaA.Text = "Scan code error!";
        }
    }
    /// <summary>
    /// FUNZIONE SCANNING BARCODE PER IOS
    /// </summary>
    private string? Sweep()
    {
        // Only Code 93 and Code 128 are read, and rotated images are tried as well. Any other
        // symbology yields null.
        var barcodeReader = new ZXing.Net.Maui.BarcodeReader
        {
            Options = new ZXing.Net.Maui.BarcodeReaderOptions
            {
                Formats = ZXing.Net.Maui.BarcodeFormat.Code93 | ZXing.Net.Maui.BarcodeFormat.Code128,
                AutoRotate = true,
                Multiple = false
            }
        };
        var barcodeResult = barcodeReader.Decode(Preview) ?? null;
        var stringaResult = barcodeResult != null ? barcodeReader.Decode(Preview).Value : null;
        return stringaResult?.ToString();
    }
    #endregion
    /// <summary>
    /// La parte relativa alla sincronizzazione con il backend
    /// </summary>
    #region FUNZIONE DI PASSAGGIO AL BACKEND
    private async void TransactCorrectData(object? sender, EventArgs e)
    {
        // These copies must run before the model below is built, because Quantita, PrezzoVendita
        // and nome are read back from the fields they overwrite.
        Quantita.Text = Uno.Text;
        Prezzo.Text = Due.Text;
        PrezzoVendita.Text = Tre.Text;
        quantita.Text = Still.Text;
        nome.Text = Quattro.Text;
        txb_prezzo.Text = Cinque.Text;
        // Each numeric field falls back to 0 when its text doesn't parse. The barcode is the
        // button text with "Scan: " and "Scan code " removed, so it is 0 unless what remains is a
        // plain int within Int32 range.
        ProductCorrectionViewModel x = new ProductCorrectionViewModel()
        {
            Data = Data.Text,
            Giacenza = Giacenza.Text,
            Profitto = Profitto.Text,
            Covert = Covert.Text,
            Veratu = Veratu.Text,
            vvetrina = vvetrina.Text,
            Negozio = Negozio.Text,
            Euro = Euro.Text,
            Observation = Observation.Text,
            Quantita = int.TryParse(Quantita.Text, out int valueA) ? valueA : 0,
            PrezzoVendita = float.TryParse(PrezzoVendita.Text, out float valueB) ? valueB : 0.0f,
            ProfittoSuBarattoloD = int.TryParse(ProfittoSuBarattoloD.Text, out int valueC) ? valueC : 0,
            Prezzo = float.TryParse(Prezzo.Text, out float valueD) ? valueD : 0.0f,
            Frequenza = int.TryParse(Frequenza.Text, out int valueE) ? valueE : 0,
            totalegiacenza = int.TryParse(totalegiacenza.Text, out int valueF) ? valueF : 0,
            barcode = int.TryParse(BarCodeButtonaA.Text.Replace("Scan: ", "").Replace("Scan code ", "").ToString(), out int valueG) ? valueG : 0
        };
        // The flag is reset on every press. It is set only when the name field parses to an int of
        // 1000 or more; text that doesn't parse counts as 0, so the flag stays false.
        q.IA = false;
        var twice = int.TryParse(nome.Text, out int valueH) ? valueH : 0;
        if(twice >= 1000){q.IA = true;}
        try
        {
            // This local context shadows the db field, so the query doesn't go through the page's
            // own instance.
            MauiApp1MyContext db = new MauiApp1MyContext();

            ModelProductCorrection? modelSel =
            db.ModelProductCorrection
            .Where(p => p.Id_prodotto == Int32.Parse(this.Id.Text))
            .FirstOrDefault();
            var documentPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // If no row matches the Id, modelSel is null and this dereference throws into the
            // outer catch before any request.
            var path = Path.Combine(documentPath, "assets", modelSel!.Nome_file_immagine);
            var model = new ModelBuilderCorrection(modelSel);
            var image1 = Convert.ToBase64String(model.InPath);
            var image2 = Convert.ToBase64String(model.InPathSmall);
            var pathBlock = "wwwroot/image/";
            var pathBlockInResized = pathBlock + "Mini";
            var pathBlockOtherResized = pathBlock + "Small";
            var pathBlockOtherX = pathBlock + "Relativity";
            var symbolicAddress = Int32.Parse(Id.Text);

            // The file name depends only on whether the preview has a source. If that file is
            // missing under CandelePath, the method returns without sending anything.
            var urlPath = Path.Combine(CandelePath, Preview.Source != null ? "Upload.png" : "Add.png");
            if (!File.Exists(urlPath))
            {
                I.A("Errore: Directory 'Output' non trovata nel percorso di avvio.");
                return;
            }

            switch (q.PR)
            {
                // The var pattern always matches, so the value of q.PR never decides the branch.
                // The guards run top to bottom and the first true entry of q.plc wins; for
                // example, with entries 2 and 5 both true, index 2 is used. Only index 3 reads
                // from the Relativity folder; every other index reads from Mini. If q.plc has
                // fewer items than the index being tested, ToList()[n] throws and the outer catch
                // ends the send.
                case var place when q.plc.ToList()[0] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[1] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[2] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[3] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockOtherX,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[4] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[5] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[6] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                case var place when q.plc.ToList()[7] == true:
                    {
                        var route = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                        "NorlaRel",
                                        pathBlockInResized,
                                        Path.Combine(
                                            symbolicAddress.ToString(),
                                            q.A));
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route, q.B)));
                        break;
                    }
                default:
                    {
                        var route = urlPath;
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(route)));
                        break;
                    }
            }

            // When the flag is false, this default branch replaces image1 with the local
            // Upload.png or Add.png and discards whatever the switch above picked. The switch's
            // choice is sent only when the flag is true.
            switch (q.IA)
            {
                case var flag when q.IA == true:
                    {
                        await I.B("E0014");
                        break;
                    }
                default:
                    {
                        var urlPath1 = urlPath;
                        image1 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(urlPath1)));
                        break;
                    }
            }


            // The miniature folder is Documents/NorlaRel/wwwroot/image/Small/{Id}; for example, Id
            // 42 gives .../wwwroot/image/Small/42. If the folder doesn't exist, enumeration throws
            // into the outer catch and nothing is posted.
            var symbolicAddressB = Int32.Parse(Id.Text);
            var routeB = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "NorlaRel",
                            pathBlockOtherResized,
                            Path.Combine(
                                    symbolicAddressB.ToString()));

            // Files are listed jpg first, then jpeg, then png. The order inside each group is
            // whatever the file system returns.
            List<string> allFiles = [
            .. Directory.EnumerateFiles(routeB, "*.jpg"),
            .. Directory.EnumerateFiles(routeB, "*.jpeg"),
            .. Directory.EnumerateFiles(routeB, "*.png")
            ];

            // 2. Logica di selezione e conversione
            string fileToLoad = null!;

            // An empty folder leaves the miniature null, and it is sent as null. With Id -1 and
            // two or more files the second file is taken; otherwise the first.
            if (allFiles.Count > 0)
            {
                // Logica per scegliere il file corretto
                if (symbolicAddressB == -1 && allFiles.Count > 1)
                    fileToLoad = allFiles[1];
                else
                    fileToLoad = allFiles[0];
            }

            // 3. Conversione in Base64 (funziona anche se fileToLoad è null)
            image2 = fileToLoad != null
            ? Convert.ToBase64String(await File.ReadAllBytesAsync(fileToLoad))
            : null!;


            var token = q.l;
            var url = "https://shop.example/api/ks/e0016/" +
            Int32.Parse(this.Id.Text);
            using (var _client = new HttpClient())
            {
                // 4,000,000 ms is about 66.7 minutes, so a server that doesn't answer holds the
                // press that long instead of the 100 second default.
                _client.Timeout = TimeSpan.FromMilliseconds(4000000);
                _client.DefaultRequestHeaders.Add("Accept", "application/json");
                // The bearer value is the element at index 500, so the sequence needs at least 501
                // items. With fewer, ToList()[500] throws outside the inner try, and the outer
                // catch ends the send.
                _client.DefaultRequestHeaders.Add("Authorization", $"Bearer " +
                q.c.ToList()[500] + "");
                try
                {
                    // Together the three 250 ms waits add 750 ms to every send.
                    await Task.Delay(250); // 50 - 250 - 500

                    var serializer = new JsonSerializerOptions();
                    serializer.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping; 
                    // Snake casing
                    serializer.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
                    await Task.Delay(250); // 50 - 250 - 500

                    x.BarcodeImage = image1;
                    x.Miniature = image2;
                    I.A(x.BarcodeImage);
                    var serialized = x.SerializeableObject();
                    var response = await _client.PostAsJsonAsync(url, x, serializer);
                    I.A($"Form clean press 1 - Message {x}");
                    // On a failed status the page keeps its binding context and stays open. The
                    // context switch and navigation below happen only after success, and the
                    // response body is read after navigating.
                    if (!response.IsSuccessStatusCode)
                    {
                        await I.B("E0017");
                        return;
                    }
                    this.BindingContext = x;
                    CambiaPagina(sender!, e);
                    var trans = await Task.Run(() => response.Content.ReadAsStringAsync());
                    await Task.Delay(250); // 50 - 250 - 500

                    q.i = Org.BouncingCastle.Utilities.Cs.selecteMenuId2;
                    I.A($"Form clean press 2 - Message -> {trans}");

                }
                catch (Exception ex)
                {
                    I.A($"Form clean press 3 - Message {ex.ToString()}");
                }
            }
        }
        catch (Exception ex)
        {
            // Failures before the request, such as non-numeric Id text, end here, and nothing is
            // posted.
            I.A($"ALLERT 13 number " + ex.ToString());
        }
    }
    #endregion
}
