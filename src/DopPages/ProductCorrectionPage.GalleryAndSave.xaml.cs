/*
 * Lets the user edit a product's photo gallery and then saves only the fields that changed.
 * Gallery buttons change the shared `_photos` list and `GalleryCarousel.Position`, set
 * `_galleryChanged`, and then call `UpdateGalleryControls` so the buttons and counter match the
 * new state. `SaveButton_Clicked` checks the form, compares each value against `_originalProduct`
 * to build a partial `ProductUpdateModel`, adds the gallery only if it changed, and sends the
 * model through `_apiServices.UpdateProduct`. Photos picked here are checked, scaled down and
 * re-encoded as JPEG by `ReadPhotoAsync` before they enter the list.
 */
using BrireLor.Models;
using BrireLor.Services;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrireLor.DopPages;

public partial class ProductCorrectionPage : ContentPage
{
    /// <summary>
    /// With camelCase names and null properties left out, each gallery item carries only the
    /// properties it has set.
    /// </summary>
    private static readonly JsonSerializerOptions GalleryJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The set ignores case, so a file ending in ".JPG" or ".Png" passes the extension check.
    /// </summary>
    private static readonly HashSet<string> AllowedPhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".avif"
    };

    /// <summary>
    /// Replaces the photo at the clamped carousel position with the first picked file; any
    /// exception from picking or from `ReadPhotoAsync` is shown to the user as an alert.
    /// </summary>
    private async void ReplacePhoto_Clicked(object? sender, EventArgs e)
    {
        var position = GetCurrentPhotoPosition();

        if (position < 0)
        {
            return;
        }

        try
        {
            var photos = await MediaPicker.Default.PickPhotosAsync();

            if (photos.Count == 0)
            {
                return;
            }

            // The new entry comes from `ReadPhotoAsync`, so it has bytes and no `ExistingUrl`, and
            // `FillGalleryUpdate` will send it as an upload.
            _photos[position] = await ReadPhotoAsync(photos[0]);

            _galleryChanged = true;
            GalleryCarousel.Position = position;
            UpdateGalleryControls();

            // Only one slot is replaced, so extra picked files are dropped after the user is told.
            if (photos.Count > 1)
            {
                await DisplayAlertAsync(
                    "Замена фотографии",
                    "Для замены использована первая выбранная фотография.",
                    "ОК");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Ошибка", ex.Message, "ОК");
        }
    }

    /// <summary>
    /// Asks for confirmation and then removes the current photo, moving the carousel to the nearest
    /// remaining slot.
    /// </summary>
    private async void DeletePhoto_Clicked(object? sender, EventArgs e)
    {
        var position = GetCurrentPhotoPosition();

        if (position < 0)
        {
            return;
        }

        var result = await DisplayAlertAsync(
            "Удаление фотографии",
            "Удалить выбранную фотографию из галереи?",
            "Удалить",
            "Отмена");

        if (!result)
        {
            return;
        }

        _photos.RemoveAt(position);

        _galleryChanged = true;

        if (_photos.Count > 0)
        {
            // Example: with three photos and position 2 deleted, two remain, so the position
            // becomes `Min(2, 1) = 1`, the new last photo.
            GalleryCarousel.Position = Math.Min(position, _photos.Count - 1);
        }

        // When the list is now empty, no position is set, and this call hides the carousel and
        // disables the edit buttons.
        UpdateGalleryControls();
    }

    private void MovePhotoLeft_Clicked(object? sender, EventArgs e)
    {
        var position = GetCurrentPhotoPosition();

        // Covers both the first slot and the empty-list result of -1.
        if (position <= 0)
        {
            return;
        }

        // After the swap the carousel follows the moved photo so it stays selected.
        _photos.Move(position, position - 1);
        GalleryCarousel.Position = position - 1;

        _galleryChanged = true;
        UpdateGalleryControls();
    }

    private void MovePhotoRight_Clicked(object? sender, EventArgs e)
    {
        var position = GetCurrentPhotoPosition();

        // Example: with three photos, position 2 is the last slot and cannot move right, so the
        // handler returns.
        if (position < 0 || position >= _photos.Count - 1)
        {
            return;
        }

        _photos.Move(position, position + 1);
        GalleryCarousel.Position = position + 1;

        _galleryChanged = true;
        UpdateGalleryControls();
    }

    /// <summary>
    /// Runs in a fixed order: guard checks, field checks (each failure shows an alert and stops),
    /// building a model of only the changed fields, gallery data, a no-changes check, then the API
    /// call.
    /// </summary>
    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        // `_isSaving` blocks a second save while one is still running, and there is nothing to
        // compare against without `_originalProduct`.
        if (_isSaving || _originalProduct == null)
        {
            return;
        }

        if (CategoryPicker.SelectedItem is not CategoriesModel category)
        {
            await DisplayAlertAsync(
               "Проверка данных",
               "Выберите категорию товара.",
               "ОК");
            return;
        }

        if (ShowCatalogPicker.SelectedIndex < 0 || StatusPicker.SelectedIndex < 0)
        {
            await DisplayAlertAsync(
                "Проверка данных",
                "Укажите видимость и статус товара.",
                "ОК");
            return;
        }

        // An empty field parses to null and passes. The first field that fails stops the chain,
        // and the method returns before any out value is used.
        if (!TryParseNullableInt(
                WeightGramsEntry.Text,
                out var weightGrams)
            || !TryParseNullableInt(
                PackageWeightGramsEntry.Text,
                out var packageWeightGrams)
            || !TryParseNullableDecimal(
                PackageWidthCmEntry.Text,
                out var packageWidthCm)
            || !TryParseNullableDecimal(
                PackageHeightCmEntry.Text,
                out var packageHeightCm)
            || !TryParseNullableDecimal(
                PackageLengthCmEntry.Text,
                out var packageLengthCm)
            || !TryParseNullableInt(
                VolumeMlEntry.Text,
                out var volumeMl)
            || !TryParseNullableDecimal(
                BurnTimeHoursEntry.Text,
                out var burnTimeHours))
        {
            await DisplayAlertAsync(
                "Проверка данных",
                "Проверьте вес, размеры и вес индивидуальной упаковки," +
                " объём и время горения.",
                "ОК");

            return;
        }

        // Package width, height, length and weight must all be filled or all be empty.
        var packageDimensionCount = new object?[]
        {
            packageWidthCm,
            packageHeightCm,
            packageLengthCm,
            packageWeightGrams
        }.Count(value => value != null);

        // `&&` binds tighter than `||`, so this rejects one to three filled values, or all four
        // with a value out of range. Example: width 10, height 5, empty length and weight 300 give
        // a count of 3, which is rejected.
        if (packageDimensionCount is > 0
            and < 4
            || packageDimensionCount == 4
            && (packageWidthCm <= 0
                || packageHeightCm <= 0
                || packageLengthCm <= 0
                || packageWeightGrams <= 0
                || packageWidthCm > 200
                || packageHeightCm > 200
                || packageLengthCm > 200
                || packageWeightGrams > 30000))
        {
            await DisplayAlertAsync(
                "Индивидуальная упаковка",
                "Заполните все четыре параметра упаковки." +
                " Габариты должны быть больше 0 и не более 200 см," +
                " вес — от 1 до 30000 г. Либо оставьте все поля пустыми.",
                "ОК");
            return;
        }

        if (!TryParseNullableInt(
                RetailEntry.Text,
                out var retail)
            || !TryParseNullableInt(
                MarketplaceEntry.Text,
                out var marketplace)
            || !TryParseNullableInt(
                WholesaleEntry.Text,
                out var wholesale))
        {
            await DisplayAlertAsync(
                "Проверка данных",
                "Розничная, маркетплейсная и оптовая цены должны быть" +
                " целыми числами больше нуля.",
                "ОК");
            return;
        }

        // When `_originalProduct.prime` is set, all three sale prices are required; otherwise each
        // may stay empty.
        if (_originalProduct.prime != null)
        {
            if (retail == null
                || marketplace == null
                || wholesale == null)
            {
                await DisplayAlertAsync(
                    "Проверка данных",
                    "Заполните все три цены продажи.",
                    "ОК");
                return;
            }
        }

        decimal? websitePrice = null;

        if (!string.IsNullOrWhiteSpace(WebsiteEntry.Text))
        {
            // Uses the current culture and no comma swap, unlike `TryParseNullableDecimal`.
            // Example: in a culture with a comma decimal separator, "1500,50" parses to 1500.50,
            // which is not whole, so it is rejected.
            if (!decimal.TryParse(
                    WebsiteEntry.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out var parsedWebsitePrice)
                || parsedWebsitePrice <= 0
                || parsedWebsitePrice != decimal.Truncate(parsedWebsitePrice))
            {
                await DisplayAlertAsync(
                    "Цена сайта",
                    "Укажи положительную цену сайта в целых рублях.",
                    "ОК");

                return;
            }

            websitePrice = parsedWebsitePrice;
        }

        // Once the product has a positive website price, the field can be changed but not cleared.
        if (_originalProduct.website > 0 && websitePrice == null)
        {
            await DisplayAlertAsync(
                "Цена сайта",
                "Нельзя оставлять цену сайта пустой. Введи положительное значение.",
                "ОК");

            return;
        }

        // Picker index 0 means shown in the catalog and "active"; any other index means hidden and
        // "deactive".
        var showCatalog = ShowCatalogPicker.SelectedIndex == 0;
        var status = StatusPicker.SelectedIndex == 0
            ? "active"
            : "deactive";

        // `mode` comes from the "UserMode" preference, with an empty string when it is missing.
        var model = new ProductUpdateModel
        {
            Id = _id,
            mode = Preferences.Get("UserMode", "")
        };

        // Each helper call sets a model property and records its name in `ChangedFields` only when
        // the value differs from the original. Unchanged fields stay at their defaults, so the
        // update is partial.
        AddStringChange(
            model,
            nameof(ProductUpdateModel.Articul),
            _originalProduct.articul,
            ArticleEntry.Text,
            value => model.Articul = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Name),
            _originalProduct.name,
            NameEntry.Text,
            value => model.Name = value);

        // Category and visibility are compared directly, because they come from pickers rather
        // than free text.
        if (_originalProduct.category_id != category.id)
        {
            model.CategoryId = category.id;
            model.ChangedFields.Add(nameof(ProductUpdateModel.CategoryId));
        }

        if (_originalProduct.showcatalog != showCatalog)
        {
            model.ShowCatalog = showCatalog;
            model.ChangedFields.Add(nameof(ProductUpdateModel.ShowCatalog));
        }

        // Status is compared as text, so an original status other than "active" or "deactive" is
        // always reported as changed.
        AddStringChange(
            model,
            nameof(ProductUpdateModel.Status),
            _originalProduct.status,
            status,
            value => model.Status = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Description),
            _originalProduct.description,
            DescriptionEditor.Text,
            value => model.Description = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Barcode),
            _originalProduct.barcode,
            BarcodeEntry.Text,
            value => model.Barcode = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.OzonBarcode),
            _originalProduct.ozonbarcode,
            OzonBarcodeEntry.Text,
            value => model.OzonBarcode = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Slug),
            _originalProduct.slug,
            SlugEntry.Text,
            value => model.Slug = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.SeoTitle),
            _originalProduct.seotitle,
            SeoTitleEntry.Text,
            value => model.SeoTitle = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.SeoDescription),
            _originalProduct.seodescription,
            SeoDescriptionEditor.Text,
            value => model.SeoDescription = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Aroma),
            _originalProduct.aroma,
            AromaEntry.Text,
            value => model.Aroma = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.AromaDescription),
            _originalProduct.aromadescription,
            AromaDescriptionEditor.Text,
            value => model.AromaDescription = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Composition),
            _originalProduct.composition,
            CompositionEditor.Text,
            value => model.Composition = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.WickType),
            _originalProduct.wicktype,
            WickTypeEntry.Text,
            value => model.WickType = value);

        // For numbers, a blank entry is null, so clearing a field that had a value records a
        // change to null.
        AddNullableChange(
            model,
            nameof(ProductUpdateModel.WeightGrams),
            _originalProduct.weightgrams,
            weightGrams,
            value => model.WeightGrams = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.PackageWidthCm),
            _originalProduct.packagewidthcm,
            packageWidthCm,
            value => model.PackageWidthCm = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.PackageHeightCm),
            _originalProduct.packageheightcm,
            packageHeightCm,
            value => model.PackageHeightCm = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.PackageLengthCm),
            _originalProduct.packagelengthcm,
            packageLengthCm,
            value => model.PackageLengthCm = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.PackageWeightGrams),
            _originalProduct.packageweightgrams,
            packageWeightGrams,
            value => model.PackageWeightGrams = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.VolumeMl),
            _originalProduct.volumeml,
            volumeMl,
            value => model.VolumeMl = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.BurnTimeHours),
            _originalProduct.burntimehours,
            burnTimeHours,
            value => model.BurnTimeHours = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.Dimensions),
            _originalProduct.dimensions,
            DimensionsEntry.Text,
            value => model.Dimensions = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.ContainerMaterial),
            _originalProduct.containermaterial,
            ContainerMaterialEntry.Text,
            value => model.ContainerMaterial = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.SafetyInstructions),
            _originalProduct.safetyinstructions,
            SafetyInstructionsEditor.Text,
            value => model.SafetyInstructions = value);

        AddStringChange(
            model,
            nameof(ProductUpdateModel.PackageContents),
            _originalProduct.packagecontents,
            PackageContentsEditor.Text,
            value => model.PackageContents = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.Retail),
            _originalProduct.retail,
            retail,
            value => model.Retail = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.Marketplace),
            _originalProduct.marketplace,
            marketplace,
            value => model.Marketplace = value);

        AddNullableChange(
            model,
            nameof(ProductUpdateModel.Wholesale),
            _originalProduct.wholesale,
            wholesale,
            value => model.Wholesale = value);

        // Compares the original website price with the value checked above; an empty field gives
        // null here.
        AddNullableChange(
            model,
            nameof(ProductUpdateModel.Website),
            _originalProduct.website,
            websitePrice,
            value => model.Website = value);

        // The gallery is sent only after a gallery handler has set `_galleryChanged`; otherwise
        // the model carries no gallery data.
        if (_galleryChanged)
        {
            FillGalleryUpdate(model);
        }

        if (!model.HasChanges)
        {
            await DisplayAlertAsync(
                "Сохранение",
                "Изменений нет.",
                "ОК");
            return;
        }

        // The `finally` block resets `_isSaving` and re-enables the button on every path: success,
        // the false-result early return and exceptions.
        try
        {
            _isSaving = true;
            SaveButton.IsEnabled = false;

            var success = await _apiServices.UpdateProduct(model);

            if (!success)
            {
                await DisplayAlertAsync(
                    "Ошибка",
                    "Не удалось сохранить товар.",
                    "ОК");
                return;
            }

            await DisplayAlertAsync(
                "Успех",
                "Товар успешно сохранён.",
                "ОК");

            // The page closes only after a successful save and its confirmation alert.
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync(
                "Ошибка",
                ex.Message,
                "ОК");
        }
        finally
        {
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private async void CancelButton_Clicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Builds the ordered gallery list. A photo with bytes becomes an upload file, referenced by
    /// its index in `PhotoFiles`. Otherwise a photo with an `ExistingUrl` is kept by URL, and a
    /// photo with neither is dropped. Example: [existing A, new B, new C] gives `PhotoFiles` [B, C]
    /// and a gallery of [A by URL, upload 0, upload 1].
    /// </summary>
    private void FillGalleryUpdate(ProductUpdateModel model)
    {
        var gallery = new List<ProductGalleryItemModel>();

        foreach (var photo in _photos)
        {
            if (photo.PhotoBytes != null
                && photo.PhotoBytes.Length > 0)
            {
                // The index is read before `Add`, so it is the zero-based position the file will
                // take.
                var uploadIndex = model.PhotoFiles.Count;

                model.PhotoFiles.Add(
                    new ProductPhotoUploadModel
                    {
                        Bytes = photo.PhotoBytes,
                        FileName = photo.FileName,
                        ContentType = photo.ContentType
                    });

                gallery.Add(
                    new ProductGalleryItemModel
                    {
                        UploadIndex = uploadIndex
                    });

                continue;
            }

            if (!string.IsNullOrWhiteSpace(photo.ExistingUrl))
            {
                gallery.Add(
                    new ProductGalleryItemModel
                    {
                        ExistingUrl = photo.ExistingUrl
                    });
            }
        }

        model.GalleryJson = JsonSerializer.Serialize(
            gallery,
            GalleryJsonOptions);
    }

    /// <summary>
    /// Null, empty and whitespace-only text all count as null, and other text is trimmed before
    /// comparing. Example: an original "Candle" and an entry " Candle " are equal, so nothing is
    /// recorded, while clearing the field sends null.
    /// </summary>
    private static void AddStringChange(
        ProductUpdateModel model,
        string fieldName,
        string? originalValue,
        string? currentValue,
        Action<string?> setValue)
    {
        var normalizedOriginal = NormalizeText(originalValue);
        var normalizedCurrent = NormalizeText(currentValue);

        if (string.Equals(
                normalizedOriginal,
                normalizedCurrent,
                StringComparison.Ordinal))
        {
            return;
        }

        setValue(normalizedCurrent);
        model.ChangedFields.Add(fieldName);
    }

    /// <summary>
    /// `Nullable.Equals` treats two nulls as equal and a null against a value as different.
    /// </summary>
    private static void AddNullableChange<T>(
        ProductUpdateModel model,
        string fieldName,
        T? originalValue,
        T? currentValue,
        Action<T?> setValue) where T : struct, IEquatable<T>
    {
        if (Nullable.Equals(originalValue, currentValue))
        {
            return;
        }

        setValue(currentValue);
        model.ChangedFields.Add(fieldName);
    }

    private static string? NormalizeText(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Returns true with null for blank text, true with the number for a positive integer, and
    /// false otherwise. Example: " 250 " gives 250, while "0", "-3" or "12.5" give false.
    /// </summary>
    private static bool TryParseNullableInt(
        string? text,
        out int? value)
    {
        value = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!int.TryParse(
                text.Trim(),
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out var parsed)
            || parsed <= 0)
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Swaps a comma for a dot and parses with the invariant culture, so "12,5" and "12.5" both
    /// give 12.5 in any culture. Accepted values are above 0 and at most 9999.99.
    /// </summary>
    private static bool TryParseNullableDecimal(
        string? text,
        out decimal? value)
    {
        value = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var normalizedText = text.Trim().Replace(',', '.');

        if (!decimal.TryParse(
                normalizedText,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed)
            || parsed <= 0
            || parsed > 9999.99m)
        {
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// Checks the extension and size, then decodes, scales down and re-encodes the photo as JPEG on
    /// a pool thread. The result has bytes and no `ExistingUrl`.
    /// </summary>
    private static async Task<EditableProductPhoto> ReadPhotoAsync(FileResult file)
    {
        var extension = Path.GetExtension(file.FileName);

        if (string.IsNullOrWhiteSpace(extension)
            || !AllowedPhotoExtensions.Contains(extension))
        {
            throw new InvalidOperationException(
                "Разрешены фотографии JPG, JPEG, PNG, WEBP и AVIF.");
        }

        // The whole file is read into memory so the emptiness and `MaxPhotoSize` checks can use
        // its exact length.
        await using var stream = await file.OpenReadAsync();
        using var memoryStream = new MemoryStream();

        await stream.CopyToAsync(memoryStream);

        if (memoryStream.Length == 0)
        {
            throw new InvalidOperationException(
                "Выбранный файл пуст.");
        }

        if (memoryStream.Length > MaxPhotoSize)
        {
            throw new InvalidOperationException(
                "Размер фотографии не должен превышать 20 МБ.");
        }

        var originalBytes = memoryStream.ToArray();
        // Output is always JPEG, so the extension is replaced: "IMG_1.png" becomes "IMG_1.jpg".
        var outputFileName = Path.GetFileNameWithoutExtension(file.FileName) + ".jpg";

        try
        {
            return await Task.Run(() =>
            {
                // SkiaSharp decodes and scales on every platform (PlatformImage cannot decode on
                // plain .NET). A file it cannot decode gives null.
                using var sourceImage = SkiaSharp.SKBitmap.Decode(originalBytes)
                    ?? throw new InvalidOperationException(
                        "Не удалось обработать фотографию. Попробуйте выбрать файл JPG или PNG.");
                // Shrinks the image so that its longer side fits within MaxPhotoSide; a smaller
                // image keeps its size.
                var scale = Math.Min(1f, MaxPhotoSide / Math.Max(sourceImage.Width, sourceImage.Height));
                // `Math.Max(1, ...)` keeps each side at least one pixel when a very thin image's
                // short side would round to 0.
                using var resizedImage = sourceImage.Resize(
                    new SkiaSharp.SKImageInfo(
                        Math.Max(1, (int)Math.Round(sourceImage.Width * scale)),
                        Math.Max(1, (int)Math.Round(sourceImage.Height * scale))),
                    new SkiaSharp.SKSamplingOptions(SkiaSharp.SKCubicResampler.Mitchell));

                using var resultStream = new MemoryStream();
                // The encoder takes quality on a 0–100 scale, so `PhotoJpegQuality` is multiplied
                // by 100 and truncated.
                resizedImage.Encode(
                    resultStream,
                    SkiaSharp.SKEncodedImageFormat.Jpeg,
                    (int)(PhotoJpegQuality * 100));

                // An empty result means encoding produced nothing, which is reported as a failure
                // to shrink the photo.
                if (resultStream.Length == 0)
                {
                    throw new InvalidOperationException(
                        "Не удалось уменьшить фотографию.");
                }

                return new EditableProductPhoto
                {
                    PhotoBytes = resultStream.ToArray(),
                    FileName = outputFileName,
                    ContentType = "image/jpeg"
                };
            });
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Не удалось обработать фотографию. Попробуйте выбрать файл JPG или PNG.",
                ex);
        }
    }

    /// <summary>
    /// Returns -1 for an empty list; otherwise it clamps the carousel position into range. Example:
    /// position 5 with three photos gives 2.
    /// </summary>
    private int GetCurrentPhotoPosition()
    {
        if (_photos.Count == 0)
        {
            return -1;
        }

        return Math.Clamp(
            GalleryCarousel.Position,
            0,
            _photos.Count - 1);
    }

    /// <summary>
    /// Makes the visible controls match `_photos` and the current position; every gallery handler
    /// calls it after a change.
    /// </summary>
    private void UpdateGalleryControls()
    {
        var photoCount = _photos.Count;
        var position = GetCurrentPhotoPosition();

        var hasPhotos = photoCount > 0;

        GalleryCarousel.IsVisible = hasPhotos;
        NoPhotosLabel.IsVisible = !hasPhotos;

        GalleryIndicator.IsVisible = photoCount > 1;

        // The counter is one-based, so position 0 of 3 shows as photo 1 of 3.
        PhotoCounterLabel.Text = hasPhotos
            ? $"Фото {position + 1} из {photoCount}"
            : "Фото 0 из 0";

        // New photos can be added only while the gallery holds fewer than 8.
        AddPhotosButton.IsEnabled = photoCount < 8;

        ReplacePhotoButton.IsEnabled = hasPhotos;
        DeletePhotoButton.IsEnabled = hasPhotos;
        MovePhotoLeftButton.IsEnabled = position > 0;
        MovePhotoRightButton.IsEnabled = position >= 0 && position < photoCount - 1;
    }
    /// <summary>
    /// Walks up from the element itself through its `Parent` chain and returns the first `T` found,
    /// or null at the root.
    /// </summary>
    private T? FindParent<T>(Element element) where T : Element
    {
        while (element != null)
        {
            if (element is T match) return match;
            element = element.Parent;
        }
        return null;
    }

    /// <summary>
    /// Shrinks the nearest enclosing `Border` to 96% over 80 ms as press feedback; `OnReleased`
    /// scales it back to full size.
    /// </summary>
    private async void OnPressed(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        var border = FindParent<Border>(btn);
        if (border != null)
            await border.ScaleToAsync(0.96, 80, Easing.CubicOut);
    }

    private async void OnReleased(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        var border = FindParent<Border>(btn);
        if (border != null)
            await border.ScaleToAsync(1, 80, Easing.CubicOut);
    }
}
