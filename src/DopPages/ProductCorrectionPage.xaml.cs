/*
 * Lets a user edit one product chosen by id. LoadDataAsync fetches the product and the category
 * list together, copies each field into the form controls and fills an observable photo list bound
 * to the carousel. The size handler switches the grid between a stacked single-column layout and a
 * two-column one at a width of 1000. While the page is visible it listens for barcodes from a
 * serial scanner service and writes them into the Ozon barcode entry on the main thread. Adding
 * photos appends as many as still fit under the gallery limit and marks the gallery as changed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using SkiaSharp;

namespace BrireLor.DopPages;

public partial class ProductCorrectionPage : ContentPage
{
    /// <summary>
    /// AddPhotos_Clicked subtracts the current count from this cap, so 5 existing photos leave room
    /// for 3 more.
    /// </summary>
    private const int MaxPhotoCount = 8;
    private const long MaxPhotoSize = 20 * 1024 * 1024;
    private const float MaxPhotoSide = 1000;
    private const float PhotoJpegQuality = 0.85f;

    private readonly long _id;
    private readonly ApiServices _apiServices = new();
    /// <summary>
    /// This is the carousel's only item source, and each Add or Clear raises CollectionChanged,
    /// which the constructor wires to UpdateGalleryControls.
    /// </summary>
    private readonly ObservableCollection<EditableProductPhoto> _photos = new();

    /// <summary>
    /// Resolved from the service container on first appearance and reused afterwards; it stays null
    /// when no such service is registered.
    /// </summary>
    private SerialScannerService? _comScanner;
    private TovariDTO? _originalProduct;
    /// <summary>
    /// Set when photos are added and reset after a fresh load, so it separates user edits from the
    /// loaded state.
    /// </summary>
    private bool _galleryChanged;
    /// <summary>
    /// Set only at the end of a successful load, so a failed load is retried the next time the page
    /// appears.
    /// </summary>
    private bool _isLoaded;
    private bool _isSaving;
    /// <summary>
    /// Nullable so the first size event with a positive width always rebuilds the grid, because
    /// null differs from both true and false.
    /// </summary>
    private bool? _isCompactLayout;

    public ProductCorrectionPage(long id)
    {
        InitializeComponent();

        _id = id;
        GalleryCarousel.ItemsSource = _photos;
        // Every change to the photo list refreshes the gallery controls.
        _photos.CollectionChanged += (_, _) => UpdateGalleryControls();

        if (DeviceInfo.Platform == DevicePlatform.Android)
            Shell.SetNavBarIsVisible(this, true);
        else if (DeviceInfo.Platform == DevicePlatform.WinUI)
            Shell.SetNavBarIsVisible(this, false);
    }

    private void ProductCorrectionPage_SizeChanged(object? sender, EventArgs e)
    {
        // The page can report a zero width before it is measured, and returning here keeps that
        // from selecting the compact layout.
        if (Width <= 0)
            return;

        var isCompactLayout = Width < 1000;
        // Rows and columns are rebuilt only when the width crosses the 1000 threshold, not on
        // every resize.
        if (_isCompactLayout != isCompactLayout)
        {
            _isCompactLayout = isCompactLayout;

            ResponsiveContentGrid.ColumnDefinitions.Clear();
            ResponsiveContentGrid.RowDefinitions.Clear();

            // Compact: a single star column, with the gallery in row 0 above the details in row 1.
            if (isCompactLayout)
            {
                ResponsiveContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                ResponsiveContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ResponsiveContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(GalleryPanel, 0);
                Grid.SetColumn(GalleryPanel, 0);
                Grid.SetRow(DetailsPanel, 1);
                Grid.SetColumn(DetailsPanel, 0);
                GalleryPanel.MaximumWidthRequest = 560;
            }
            else
            {
                // Wide: a fixed 420 column for the gallery beside a star column for the details,
                // both in one auto row.
                ResponsiveContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
                ResponsiveContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                ResponsiveContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(GalleryPanel, 0);
                Grid.SetColumn(GalleryPanel, 0);
                Grid.SetRow(DetailsPanel, 0);
                Grid.SetColumn(DetailsPanel, 1);
                GalleryPanel.MaximumWidthRequest = 430;
            }
        }

        // Width 400 gives clamp(330, 260, 360) = 330, width 300 is raised to 260, and the wide
        // layout always uses 310.
        GalleryViewport.HeightRequest = isCompactLayout
            ? Math.Clamp(Width - 70, 260, 360)
            : 310;

        var horizontalPadding = Width >= 1000 ? 20 : 9;
        // The container takes the width minus padding on both sides, floored at 0 and capped at
        // 1420: width 1200 gives 1160, and width 800 gives 782.
        PageContainer.WidthRequest = Math.Min(Math.Max(Width - horizontalPadding * 2, 0), 1420);
        PageContainer.Margin = Width >= 1000
            ? new Thickness(horizontalPadding, 18, horizontalPadding, 28)
            : new Thickness(horizontalPadding, 10, horizontalPadding, 22);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (!_isLoaded)
            await LoadDataAsync();

        // The scanner is subscribed after the load attempt, whether or not that attempt succeeded.
        SubscribeToComScanner();
    }

    protected override void OnDisappearing()
    {
        // Unsubscribing stops scans from filling this entry while the page is hidden; the instance
        // is kept for the next subscription.
        if (_comScanner is not null)
            _comScanner.BarcodeReceived -= OnComBarcode;
        base.OnDisappearing();
    }

    private void SubscribeToComScanner()
    {
        // The page handler's services are used first, with the application's as a fallback when
        // the page has no handler yet.
        var services = Handler?.MauiContext?.Services ?? Application.Current?.Handler?.MauiContext?.Services;
        _comScanner ??= services?.GetService(typeof(SerialScannerService)) as SerialScannerService;
        if (_comScanner is null)
        {
            OzonScannerStatusLabel.Text = "Введите вручную — COM-сканер сейчас недоступен";
            return;
        }
        // Removing the handler before adding it keeps exactly one subscription, even though this
        // runs on every appearance.
        _comScanner.BarcodeReceived -= OnComBarcode;
        _comScanner.BarcodeReceived += OnComBarcode;
        OzonScannerStatusLabel.Text = "Введите вручную или отсканируйте через COM";
    }

    /// <summary>
    /// Blank or null codes are dropped, and control updates are posted to the main thread because
    /// the event may be raised on another thread.
    /// </summary>
    private void OnComBarcode(string code)
    {
        var barcode = code?.Trim();
        if (string.IsNullOrWhiteSpace(barcode)) return;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            OzonBarcodeEntry.Text = barcode;
            OzonBarcodeEntry.CursorPosition = barcode.Length;
            OzonScannerStatusLabel.Text = "Считано через COM: " + barcode;
        });
    }

    /// <summary>
    /// Trims manual input and moves the cursor to the end; empty input leaves the entry and the
    /// status label unchanged.
    /// </summary>
    private void OzonBarcodeEntry_Completed(object? sender, EventArgs e)
    {
        var barcode = OzonBarcodeEntry.Text?.Trim();
        if (string.IsNullOrWhiteSpace(barcode)) return;
        OzonBarcodeEntry.Text = barcode;
        OzonBarcodeEntry.CursorPosition = barcode.Length;
        OzonScannerStatusLabel.Text = "Штрихкод введён с клавиатуры";
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // Falls back to an empty string when no mode is stored, and the value is passed
            // unchanged to the category request.
            var userMode = Preferences.Get("UserMode", "");
            var productTask = _apiServices.GetOneProduct(_id);
            var categoriesTask = _apiServices.GetAllCategoriesAsync(userMode);

            // Both requests run concurrently, and a failure in either one jumps to the catch
            // before any control is filled.
            await Task.WhenAll(productTask, categoriesTask);

            var product = await productTask;
            var categories = await categoriesTask;

            _originalProduct = product;

            CategoryPicker.ItemsSource = categories;
            // Null when the product's category is missing from the list, which leaves the picker
            // without a selection.
            CategoryPicker.SelectedItem = categories.FirstOrDefault(category => category.id == product.category_id);

            ProductHeaderLabel.Text = $"{product.id}. {product.articul}";
            ArticleEntry.Text = product.articul;
            NameEntry.Text = product.name;
            // True maps to index 0, while both false and null map to index 1.
            ShowCatalogPicker.SelectedIndex = product.showcatalog == true ? 0 : 1;
            // An unrecognised status maps to -1, which means no selection.
            StatusPicker.SelectedIndex = product.status switch
            {
                "active" => 0,
                "deactive" => 1,
                _ => -1
            };
            BarcodeEntry.Text = product.barcode;
            OzonBarcodeEntry.Text = product.ozonbarcode;
            DescriptionEditor.Text = product.description;
            SlugEntry.Text = product.slug;
            SeoTitleEntry.Text = product.seotitle;
            SeoDescriptionEditor.Text = product.seodescription;
            AromaEntry.Text = product.aroma;
            AromaDescriptionEditor.Text = product.aromadescription;
            CompositionEditor.Text = product.composition;
            WickTypeEntry.Text = product.wicktype;
            // Numbers use the current culture so they match what users type; sizes show up to two
            // decimals, so 12.5 appears as "12,5" under a comma culture, while the website price
            // always shows two.
            WeightGramsEntry.Text = product.weightgrams?.ToString(CultureInfo.CurrentCulture);
            PackageWidthCmEntry.Text = product.packagewidthcm?.ToString("0.##", CultureInfo.CurrentCulture);
            PackageHeightCmEntry.Text = product.packageheightcm?.ToString("0.##", CultureInfo.CurrentCulture);
            PackageLengthCmEntry.Text = product.packagelengthcm?.ToString("0.##", CultureInfo.CurrentCulture);
            PackageWeightGramsEntry.Text = product.packageweightgrams?.ToString(CultureInfo.CurrentCulture);
            VolumeMlEntry.Text = product.volumeml?.ToString(CultureInfo.CurrentCulture);
            BurnTimeHoursEntry.Text = product.burntimehours?.ToString("0.##", CultureInfo.CurrentCulture);
            DimensionsEntry.Text = product.dimensions;
            ContainerMaterialEntry.Text = product.containermaterial;
            SafetyInstructionsEditor.Text = product.safetyinstructions;
            PackageContentsEditor.Text = product.packagecontents;
            PrimeEntry.Text = product.prime?.ToString(CultureInfo.CurrentCulture);
            RetailEntry.Text = product.retail?.ToString(CultureInfo.CurrentCulture);
            MarketplaceEntry.Text = product.marketplace?.ToString(CultureInfo.CurrentCulture);
            WholesaleEntry.Text = product.wholesale?.ToString(CultureInfo.CurrentCulture);
            WebsiteEntry.Text = product.website?.ToString("0.00", CultureInfo.CurrentCulture);

            _photos.Clear();
            // Blank URLs are skipped and the rest are trimmed, so each loaded photo is identified
            // by its existing URL.
            foreach (var url in product.photos.Where(url => !string.IsNullOrWhiteSpace(url)))
                _photos.Add(new EditableProductPhoto { ExistingUrl = url.Trim() });

            GalleryCarousel.Position = 0;
            // Cleared after filling the list so the load itself does not count as a gallery edit.
            _galleryChanged = false;
            _isLoaded = true;
            UpdateGalleryControls();
        }
        catch (Exception ex)
        {
            // _isLoaded stays false here, so the next appearance tries the load again.
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    private void GalleryCarousel_PositionChanged(object? sender, PositionChangedEventArgs e)
    {
        UpdateGalleryControls();
    }

    private async void AddPhotos_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // With 8 allowed and 8 present this is 0, and the method stops before opening the
            // picker.
            var availableCount = MaxPhotoCount - _photos.Count;
            if (availableCount <= 0)
            {
                await DisplayAlertAsync(
                    "Галерея заполнена",
                    $"Можно сохранить не более {MaxPhotoCount} фотографий.",
                    "ОК");
                return;
            }

            var selectedPhotos = await MediaPicker.Default.PickPhotosAsync();
            // A cancelled or empty pick does nothing.
            if (selectedPhotos is null || selectedPhotos.Count == 0)
                return;

            var firstNewPosition = _photos.Count;
            // Photos beyond the remaining room are dropped in picker order, and each one is
            // awaited in turn so the gallery keeps the chosen order.
            foreach (var photo in selectedPhotos.Take(availableCount))
            {
                _photos.Add(await ReadPhotoAsync(photo));
            }

            _galleryChanged = true;
            // The first new photo's index equals the count before adding, so the carousel jumps to
            // it.
            GalleryCarousel.Position = firstNewPosition;
            UpdateGalleryControls();

            // With room for 2 and 5 picked, this reports that only the first 2 were added.
            if (selectedPhotos.Count > availableCount)
            {
                await DisplayAlertAsync(
                    "Ограничение галереи",
                    $"Добавлены только первые {availableCount} фотографий из выбранных.",
                    "ОК");
            }
        }
        catch (Exception ex)
        {
            // Errors from the picker or from reading a photo become an alert rather than escaping
            // the async void handler.
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }
}
