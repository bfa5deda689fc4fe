/*
 * Loads document data for one saved supply order, fills an editable form, checks the input for the
 * chosen document kind, then has the API service build a PDF, writes it under the app cache and
 * opens it. The order id comes in as the "id" navigation query value, and OnAppearing loads only
 * when that id differs from the one already loaded. Loading and generation both check the _busy
 * flag and run through SetBusy, which shows the busy card, blocks input and disables the buttons.
 * Width changes switch several grids between single-column and multi-column layouts.
 */
using System.Linq;
using BrireLor.Models;
using BrireLor.Services;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;

namespace BrireLor;

[QueryProperty(nameof(OrderIdParameter), "id")]
public partial class SupplyOrderDocumentsPage : global::Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Set-only and filled from the "id" query value. Anything that does not parse as a positive
    /// long becomes 0: "42" gives 42, while "-5" or "abc" give 0, which OnAppearing reports as no
    /// saved order.
    /// </summary>
    public string OrderIdParameter
    {
        set => _orderId = long.TryParse(value, out var parsed) && parsed > 0 ? parsed : 0;
    }

    private readonly ApiServices _api = new();
    /// <summary>
    /// Result of the last successful load. It stays null until then, and generation does nothing
    /// while it is null.
    /// </summary>
    private SupplyOrderDocumentMetadataModel? _metadata;
    private long _orderId;
    /// <summary>
    /// Order id that _metadata belongs to. The -1 start never equals a valid id, so the first
    /// appearance always loads, and a failed load leaves it unchanged so the next appearance tries
    /// again.
    /// </summary>
    private long _loadedOrderId = -1;
    private bool _busy;
    /// <summary>
    /// Layout mode last applied by Page_SizeChanged. It is null until the first positive width, so
    /// the first size event always lays out the grids.
    /// </summary>
    private bool? _compact;

    /// <summary>
    /// Code is sent as VatMode in the request. Nothing is preselected, so the user has to choose a
    /// VAT mode before any document can be built.
    /// </summary>
    private static readonly List<SupplyVatChoiceModel> VatChoices =
    [
        new() { Code = "no-vat", Name = "Без НДС" },
        new() { Code = "0", Name = "НДС 0 %" },
        new() { Code = "5", Name = "НДС 5 %" },
        new() { Code = "7", Name = "НДС 7 %" },
        new() { Code = "10", Name = "НДС 10 %" },
        new() { Code = "22", Name = "НДС 22 %" }
    ];

    /// <summary>
    /// These exact strings are compared in BuildRequestAsync, ApplyTransferMethodState and
    /// DefaultTransferMethod, so renaming one means changing every comparison.
    /// </summary>
    private static readonly string[] TransferMethods =
    [
        "Самовывоз",
        "Сторонний перевозчик",
        "Доставка Поставщиком",
        "Иное"
    ];

    /// <summary>
    /// The first entry is the default set in the constructor and again in FillForm.
    /// </summary>
    private static readonly string[] ProductionOptions =
    [
        "Не требуется",
        "Допускается",
        "Требуется",
        "Иное"
    ];

    public SupplyOrderDocumentsPage()
    {
        InitializeComponent();

        VatModePicker.ItemsSource = VatChoices;
        VatModePicker.SelectedItem = null;
        TransferMethodPicker.ItemsSource = TransferMethods;
        ProductionTermsPicker.ItemsSource = ProductionOptions;
        ProductionTermsPicker.SelectedItem = "Не требуется";

        // Every date picker starts at today, so PickerDate has a value even before metadata
        // arrives.
        var today = DateTime.Today;
        SpecificationDatePicker.Date = today;
        InvoiceDatePicker.Date = today;
        UpdDatePicker.Date = today;
        ShipmentDatePicker.Date = today;
        PaymentDueDatePicker.Date = today;

        if (global::Microsoft.Maui.Devices.DeviceInfo.Platform == global::Microsoft.Maui.Devices.DevicePlatform.Android)
        {
            global::Microsoft.Maui.Controls.Shell.SetNavBarIsVisible(this, true);
        }
    }

    /// <summary>
    /// This is async void because it overrides a lifecycle method. LoadAsync catches its own
    /// exceptions, so none escape here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (_orderId <= 0)
        {
            await DisplayAlertAsync("Документы поставки", "Не указан сохранённый заказ поставки.", "ОК");
            return;
        }

        // Returning to the page for the same order skips the reload, which keeps the user's edits.
        // A new id reloads and overwrites the prefilled fields.
        if (_loadedOrderId != _orderId)
        {
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "Загрузка заказа…");
        try
        {
            // If this call or FillForm throws, _loadedOrderId is not updated, so the next
            // appearance retries.
            _metadata = await _api.GetSupplyOrderDocumentMetadataAsync(_orderId);
            FillForm(_metadata);
            _loadedOrderId = _orderId;
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Документы не загружены", ex.Message, "ОК");
        }
        finally
        {
            // SetBusy(false) runs after FillForm and recomputes UpdButton.IsEnabled from the
            // freshly loaded metadata.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Overwrites only server-backed fields. Tax description, payment terms, special terms and the
    /// seller person entries keep whatever the user typed.
    /// </summary>
    private void FillForm(SupplyOrderDocumentMetadataModel value)
    {
        OrderInfoLabel.Text = $"Заказ {value.OrderNumber} · {value.CounterpartyName}";
        ContractInfoLabel.Text = $"Договор поставки № {value.ContractNumber}";
        StatusLabel.Text = value.OrderStatus;
        NumbersLabel.Text = $"Спецификация: {value.SpecificationNumber}\nСчёт: {value.InvoiceNumber}\nУПД: {value.UpdNumber}";

        SpecificationDatePicker.Date = ToDateTime(value.SpecificationDate);
        InvoiceDatePicker.Date = ToDateTime(value.InvoiceDate);
        UpdDatePicker.Date = ToDateTime(value.UpdDate);
        // Shipment date falls back to the UPD date when the order has none, and the payment due
        // date starts at the invoice date.
        ShipmentDatePicker.Date = ToDateTime(value.ShipmentDate ?? value.UpdDate);
        PaymentDueDatePicker.Date = ToDateTime(value.InvoiceDate);
        // Left empty when there is no planned date, which then fails the delivery-term check for a
        // specification until the user types one.
        DeliveryTermsEntry.Text = value.PlannedDeliveryDate.HasValue ? $"Поставка не позднее {value.PlannedDeliveryDate.Value:dd.MM.yyyy}" : string.Empty;
        RecipientContactEntry.Text = value.RecipientContact;
        TransferAddressEntry.Text = value.DeliveryAddress;
        PaymentPurposeEntry.Text = value.DefaultPaymentPurpose;
        TransportReferenceEntry.Text = value.DefaultTransportReference;
        TransferMethodPicker.SelectedItem = DefaultTransferMethod(value.DeliveryType);
        ProductionTermsPicker.SelectedItem = "Не требуется";
        // Run after the address was filled, so a pickup method clears the address that was just
        // set from the order.
        ApplyTransferMethodState();

        UpdButton.IsEnabled = value.CanGenerateUpd;
        // Only the UPD button is dimmed, and SetBusy never resets opacity, so this reflects
        // CanGenerateUpd alone.
        UpdButton.Opacity = value.CanGenerateUpd ? 1 : .55;
        UpdHintLabel.Text = value.CanGenerateUpd
            ? "УПД можно сформировать. Данные покупателя и товаров берутся из заказа."
            : value.UpdUnavailableReason ?? "УПД пока недоступен.";
        UpdHintLabel.TextColor = value.CanGenerateUpd ? Color.FromArgb("#796E68") : Color.FromArgb("#A54B43");
    }

    /// <summary>
    /// Shared by the document buttons. The kind comes from CommandParameter, and the code branches
    /// on "specification", "invoice" and "upd". A missing parameter gives an empty kind, which
    /// passes only the common checks and uses the specification date.
    /// </summary>
    private async void GenerateDocumentButton_Clicked(object? sender, EventArgs e)
    {
        if (_busy || _metadata is null || sender is not Button button)
        {
            return;
        }

        var kind = button.CommandParameter?.ToString() ?? string.Empty;
        // Repeats the button's disabled state as a guard and shows the server's reason when one
        // exists.
        if (kind == "upd" && !_metadata.CanGenerateUpd)
        {
            await DisplayAlertAsync(
                "УПД пока недоступен",
                _metadata.UpdUnavailableReason ?? "Сначала переведите заказ в статус «В доставке» или «Выполнен».",
                "ОК");
            return;
        }

        // Validation alerts appear before the busy state is set, so they are never hidden behind
        // the busy card.
        var request = await BuildRequestAsync(kind);
        if (request is null)
        {
            return;
        }

        await AnimateButtonAsync(button);
        SetBusy(true, "Формирование PDF…");

        try
        {
            var file = await _api.GenerateSupplyOrderDocumentAsync(_metadata.OrderId, request);
            // One folder per order id. Invariant culture keeps the folder name as plain digits.
            var directory = Path.Combine(FileSystem.CacheDirectory, "SupplyDocuments", _metadata.OrderId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, SafeFileName(file.FileName));
            // Overwrites an earlier file with the same name from a previous generation.
            await File.WriteAllBytesAsync(path, file.Bytes);

            var opened = await Launcher.Default.OpenAsync(new OpenFileRequest("Документ поставки", new ReadOnlyFile(path)));
            // OpenAsync returns false when nothing opened the file, so the saved path is shown
            // instead.
            if (!opened)
            {
                await DisplayAlertAsync("Документ сохранён", $"PDF сохранён: {path}", "ОК");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Документ не сформирован", ex.Message, "ОК");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Shows an alert for the first failed rule and returns null. The order is VAT mode, then tax
    /// description, then the rules for the specific kind. An invoice has no extra rules, so its
    /// transfer method may still be null.
    /// </summary>
    private async Task<GenerateSupplyOrderDocumentModel?> BuildRequestAsync(string kind)
    {
        if (VatModePicker.SelectedItem is not SupplyVatChoiceModel vatChoice)
        {
            return await ValidationErrorAsync("Выберите режим НДС для этой поставки.");
        }

        if (string.IsNullOrWhiteSpace(TaxDescriptionEntry.Text))
        {
            return await ValidationErrorAsync("Укажите основание и описание налогового режима. «Без НДС» нельзя подставлять автоматически.");
        }

        if (kind is "specification")
        {
            if (string.IsNullOrWhiteSpace(PaymentTermsEntry.Text)) return await ValidationErrorAsync("Укажите порядок оплаты в спецификации.");
            if (string.IsNullOrWhiteSpace(DeliveryTermsEntry.Text)) return await ValidationErrorAsync("Укажите срок поставки.");
            if (TransferMethodPicker.SelectedItem is not string) return await ValidationErrorAsync("Выберите способ передачи товара.");
            // A carrier is required only for a third-party carrier, and an address for every
            // method except pickup. A null method was already rejected one line above.
            if (TransferMethodPicker.SelectedItem?.ToString() == "Сторонний перевозчик" && string.IsNullOrWhiteSpace(CarrierEntry.Text)) return await ValidationErrorAsync("Укажите стороннего перевозчика.");
            if (TransferMethodPicker.SelectedItem?.ToString() != "Самовывоз" && string.IsNullOrWhiteSpace(TransferAddressEntry.Text)) return await ValidationErrorAsync("Укажите место передачи или доставки.");
            if (string.IsNullOrWhiteSpace(RecipientContactEntry.Text)) return await ValidationErrorAsync("Укажите получателя и контакты.");
            if (ProductionTermsPicker.SelectedItem is not string) return await ValidationErrorAsync("Укажите правило для недостающего количества товара.");
        }

        if (kind == "upd")
        {
            if (string.IsNullOrWhiteSpace(SellerTransferPositionEntry.Text) || string.IsNullOrWhiteSpace(SellerTransferNameEntry.Text)) return await ValidationErrorAsync("Укажите статус и Ф. И. О. передающего лица.");
            // The responsible person is needed only when the switch says it differs from the
            // transferring person.
            if (!SellerSameSwitch.IsToggled && (string.IsNullOrWhiteSpace(SellerResponsiblePositionEntry.Text) || string.IsNullOrWhiteSpace(SellerResponsibleNameEntry.Text))) return await ValidationErrorAsync("Укажите должность и Ф. И. О. ответственного за оформление УПД.");
        }

        // Every kind also sends the specification date. DocumentDate picks the invoice or UPD
        // picker by kind and otherwise uses the specification date.
        var specificationDate = PickerDate(SpecificationDatePicker);
        // Kind-specific dates are null for other kinds. Carrier, address and responsible fields
        // are nulled under the same conditions that hide them. Clean turns blank text into null,
        // while TaxDescription is trimmed directly because it was already checked as non-blank.
        var request = new GenerateSupplyOrderDocumentModel
        {
            DocumentKind = kind,
            DocumentDate = kind switch
            {
                "invoice" => PickerDate(InvoiceDatePicker),
                "upd" => PickerDate(UpdDatePicker),
                _ => specificationDate
            },
            SpecificationDate = specificationDate,
            ShipmentDate = kind == "upd" ? PickerDate(ShipmentDatePicker) : null,
            VatMode = vatChoice.Code,
            TaxDescription = TaxDescriptionEntry.Text.Trim(),
            PaymentTerms = Clean(PaymentTermsEntry.Text),
            DeliveryTerms = Clean(DeliveryTermsEntry.Text),
            TransferMethod = TransferMethodPicker.SelectedItem?.ToString(),
            Carrier = TransferMethodPicker.SelectedItem?.ToString() == "Сторонний перевозчик" ? Clean(CarrierEntry.Text) : null,
            TransferAddress = TransferMethodPicker.SelectedItem?.ToString() == "Самовывоз" ? null : Clean(TransferAddressEntry.Text),
            RecipientContact = Clean(RecipientContactEntry.Text),
            ProductionTerms = ProductionTermsPicker.SelectedItem?.ToString(),
            SpecialTerms = Clean(SpecialTermsEntry.Text),
            PaymentDueDate = kind == "invoice" ? PickerDate(PaymentDueDatePicker) : null,
            PaymentPurpose = Clean(PaymentPurposeEntry.Text),
            PaymentDocumentReference = Clean(PaymentDocumentReferenceEntry.Text),
            TransportReference = Clean(TransportReferenceEntry.Text),
            SellerTransferPosition = Clean(SellerTransferPositionEntry.Text),
            SellerTransferName = Clean(SellerTransferNameEntry.Text),
            SellerResponsibleSameAsTransfer = SellerSameSwitch.IsToggled,
            SellerResponsiblePosition = SellerSameSwitch.IsToggled ? null : Clean(SellerResponsiblePositionEntry.Text),
            SellerResponsibleName = SellerSameSwitch.IsToggled ? null : Clean(SellerResponsibleNameEntry.Text),
            BuyerResponsibleSameAsReceiver = false
        };

        return request;
    }

    /// <summary>
    /// Typed to the request model so callers can simply write return await on it.
    /// </summary>
    private async Task<GenerateSupplyOrderDocumentModel?> ValidationErrorAsync(string message)
    {
        await DisplayAlertAsync("Проверьте данные", message, "ОК");
        return null;
    }

    private void TransferMethodPicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        ApplyTransferMethodState();
    }

    /// <summary>
    /// A null selection counts as needing an address but no carrier. Hidden fields are also
    /// disabled and cleared, so stale text is not sent.
    /// </summary>
    private void ApplyTransferMethodState()
    {
        var method = TransferMethodPicker.SelectedItem?.ToString();
        var needsCarrier = method == "Сторонний перевозчик";
        var needsAddress = method != "Самовывоз";
        CarrierField.IsVisible = needsCarrier;
        CarrierEntry.IsEnabled = needsCarrier;
        if (!needsCarrier) CarrierEntry.Text = string.Empty;
        TransferAddressField.IsVisible = needsAddress;
        TransferAddressEntry.IsEnabled = needsAddress;
        if (!needsAddress) TransferAddressEntry.Text = string.Empty;
    }

    private void SellerSameSwitch_Toggled(object? sender, ToggledEventArgs e)
    {
        // Switching on hides and clears the responsible entries. BuildRequestAsync also nulls them
        // while the switch is on.
        SellerResponsibleGrid.IsVisible = !e.Value;
        SellerResponsiblePositionEntry.IsEnabled = !e.Value;
        SellerResponsibleNameEntry.IsEnabled = !e.Value;
        if (e.Value)
        {
            SellerResponsiblePositionEntry.Text = string.Empty;
            SellerResponsibleNameEntry.Text = string.Empty;
        }
    }

    private void Page_SizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0)
        {
            return;
        }

        // Below 720 units the grids go to one column. The layout is rebuilt only when the mode
        // flips, not on every resize.
        var compact = Width < 720;
        if (_compact.HasValue && _compact.Value == compact)
        {
            return;
        }
        _compact = compact;

        // The tax controls are placed through their grandparent views. ConfigureGrid drops a null
        // one, which shifts the next view into its cell.
        ConfigureGrid(TaxGrid, compact ? 1 : 2,
            VatModePicker.Parent?.Parent as View,
            TaxDescriptionEntry.Parent?.Parent as View);
        ConfigureGrid(DatesGrid, compact ? 1 : 2,
            SpecificationDateField,
            InvoiceDateField,
            UpdDateField,
            ShipmentDateField);
        ConfigureGrid(SpecificationFieldsGrid, compact ? 1 : 2,
            PaymentTermsField,
            DeliveryTermsField,
            TransferMethodField,
            CarrierField,
            TransferAddressField,
            RecipientField,
            ProductionField,
            SpecialTermsField);
        ConfigureGrid(InvoiceFieldsGrid, compact ? 1 : 2,
            PaymentDueField,
            PaymentPurposeField);
        ConfigureGrid(UpdFieldsGrid, compact ? 1 : 2,
            TransferPositionField,
            TransferNameField,
            TransportReferenceField,
            PaymentReferenceField);
        ConfigureGrid(SellerResponsibleGrid, compact ? 1 : 2,
            ResponsiblePositionField,
            ResponsibleNameField);
        // The buttons sit side by side on wide pages and stack on narrow ones.
        ConfigureGrid(DocumentButtonsGrid, compact ? 1 : 3,
            SpecificationButton,
            InvoiceButton,
            UpdButton);
    }

    /// <summary>
    /// Rebuilds the columns and rows, then places views in row-major order without regard to
    /// visibility. For example, 8 views in 2 columns give 4 rows, with index 4 at row 2, column 0.
    /// No views still yield one row, and columns must be above 0.
    /// </summary>
    private static void ConfigureGrid(Grid grid, int columns, params View?[] views)
    {
        var present = views.Where(view => view is not null).Cast<View>().ToArray();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }
        var rows = Math.Max(1, (int)Math.Ceiling(present.Length / (double)columns));
        for (var row = 0; row < rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (var i = 0; i < present.Length; i++)
        {
            Grid.SetColumn(present[i], i % columns);
            Grid.SetRow(present[i], i / columns);
        }
    }

    private void SetBusy(bool busy, string text = "Загрузка…")
    {
        _busy = busy;
        BusyLabel.Text = text;
        BusyCard.IsVisible = busy;
        // Stops touches on the page content while busy. After a busy period the UPD button is
        // enabled only if the metadata allows a UPD.
        PageContainer.InputTransparent = busy;
        SpecificationButton.IsEnabled = !busy;
        InvoiceButton.IsEnabled = !busy;
        UpdButton.IsEnabled = !busy && _metadata?.CanGenerateUpd == true;
    }

    private static async Task AnimateButtonAsync(VisualElement button)
    {
        // Press feedback: the button shrinks to 95 % over 65 ms, then grows back over 85 ms. It is
        // awaited before the busy card appears.
        await button.ScaleToAsync(.95, 65, Easing.CubicOut);
        await button.ScaleToAsync(1, 85, Easing.CubicIn);
    }

    /// <summary>
    /// Maps the order's delivery type, trimmed and compared case-insensitively, to an entry of
    /// TransferMethods. For example, " курьер " gives "Доставка Поставщиком", while null or unknown
    /// values give "Иное".
    /// </summary>
    private static string? DefaultTransferMethod(string? deliveryType)
    {
        var source = deliveryType?.Trim() ?? string.Empty;
        if (source.Equals("Самовывоз", StringComparison.OrdinalIgnoreCase)) return "Самовывоз";
        if (source.Equals("Транспортная компания", StringComparison.OrdinalIgnoreCase)) return "Сторонний перевозчик";
        if (source.Equals("Курьер", StringComparison.OrdinalIgnoreCase) || source.Equals("Доставка", StringComparison.OrdinalIgnoreCase)) return "Доставка Поставщиком";
        return "Иное";
    }

    /// <summary>
    /// A picker with no date falls back to today, and ToDateTime gives midnight.
    /// </summary>
    private static DateOnly PickerDate(DatePicker picker) => DateOnly.FromDateTime(picker.Date ?? DateTime.Today);
    private static DateTime ToDateTime(DateOnly value) => value.ToDateTime(TimeOnly.MinValue);
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Path.GetFileName drops any directory part, so the file stays in the order folder. Characters
    /// invalid on the current platform become '_', and ".pdf" is appended when missing: "Счёт 12"
    /// gives "Счёт 12.pdf", and a blank name gives the default.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var name = Path.GetFileName(string.IsNullOrWhiteSpace(value) ? "Документ поставки.pdf" : value);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        return name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : $"{name}.pdf";
    }
}
