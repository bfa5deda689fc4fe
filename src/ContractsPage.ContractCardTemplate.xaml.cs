/*
 * Builds, entirely in code, the card that shows one contract item on this page, and exposes it as
 * a DataTemplate. Each label and badge binds by property name to the item set as the card's
 * binding context, so what the card shows and which parts are visible all come from that item.
 * Colours and styles are looked up by key, first in the page's resources and then in the
 * application's. Every button binds its CommandParameter to the item itself and raises one of the
 * page's click handlers, so a handler can tell which contract was tapped.
 */
using BrireLor.Models;
using Microsoft.Maui.Controls.Shapes;

namespace BrireLor;

public partial class ContractsPage : ContentPage
{
    /// <summary>
    /// A new DataTemplate is created each time this property is read; the template calls
    /// CreateContractCard to build a fresh, unshared view tree for every card it produces.
    /// </summary>
    private DataTemplate ContractCardTemplate => new DataTemplate(CreateContractCard);

    /// <summary>
    /// The page's own dictionary wins over the application's when both define a key. The comparison
    /// to true turns the nullable result of the null-conditional call into false when
    /// Application.Current is null, so the method then returns null.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        return null;
    }

    private View CreateContractCard()
    {
        // Each lookup uses an as-cast, so a missing key or a resource of another type yields null
        // rather than throwing; the card still builds, with those colour and style properties set
        // to null.
        var textPrimary = FindStaticResource("TextPrimary") as Color;
        var textSecondary = FindStaticResource("TextSecondary") as Color;
        var fieldLabelStyle = FindStaticResource("FieldLabelStyle") as Style;
        var surfaceBlue = FindStaticResource("SurfaceBlue") as Color;
        var accentGreen = FindStaticResource("AccentGreen") as Color;
        var accentYellow = FindStaticResource("AccentYellow") as Color;
        var accentCoral = FindStaticResource("AccentCoral") as Color;

        // Header: number, type and status badge
        var numberLabel = new Label
        {
            FontSize = 17,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        // Binding paths are plain strings resolved against the item at run time, so a renamed or
        // misspelled property is not a compile error; the label just stays empty.
        numberLabel.SetBinding(Label.TextProperty, "ContractNumberDisplay");

        var typeLabel = new Label
        {
            FontSize = 12,
            TextColor = textSecondary,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        typeLabel.SetBinding(Label.TextProperty, "ContractTypeDisplay");

        var titleStack = new VerticalStackLayout { Spacing = 2 };
        titleStack.Add(numberLabel);
        titleStack.Add(typeLabel);

        var statusLabel = new Label { FontSize = 11, TextColor = textPrimary };
        statusLabel.SetBinding(Label.TextProperty, "ContractStatusDisplay");

        // VerticalOptions Start keeps the status pill at its natural height instead of stretching
        // it to the height of the two-line title stack beside it.
        var statusBorder = new Border
        {
            Padding = new Thickness(9, 5),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 11 },
            VerticalOptions = LayoutOptions.Start,
            Content = statusLabel
        };
        // The badge colour comes from the item rather than from resources, so each status can
        // choose its own background.
        statusBorder.SetBinding(VisualElement.BackgroundColorProperty, "StatusBackgroundColor");

        // The star column takes whatever width the auto-sized badge leaves, and tail truncation on
        // the number keeps a long number from pushing the badge off the card.
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        headerGrid.Add(titleStack, 0, 0);
        headerGrid.Add(statusBorder, 1, 0);

        // This divider and the termination note use fixed translucent ARGB colours, not theme
        // resources, so they do not follow resource changes.
        var separator = new BoxView
        {
            HeightRequest = 1,
            Color = Color.FromArgb("#18000000")
        };

        // Counterparty
        var counterpartyNameLabel = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary,
            LineBreakMode = LineBreakMode.WordWrap
        };
        counterpartyNameLabel.SetBinding(Label.TextProperty, "CounterpartyNameDisplay");

        var counterpartyDetailsLabel = new Label
        {
            FontSize = 12,
            TextColor = textSecondary,
            LineBreakMode = LineBreakMode.WordWrap
        };
        counterpartyDetailsLabel.SetBinding(Label.TextProperty, "CounterpartyDetails");

        var counterpartyStack = new VerticalStackLayout { Spacing = 3 };
        counterpartyStack.Add(counterpartyNameLabel);
        counterpartyStack.Add(counterpartyDetailsLabel);

        // Contract fields
        var dateField = CreateField("Дата договора", "ContractDateDisplay", fieldLabelStyle, textPrimary, LineBreakMode.WordWrap);
        // City truncates to one line, while date and warehouse wrap.
        var cityField = CreateField("Место заключения", "ContractCityDisplay", fieldLabelStyle, textPrimary, LineBreakMode.TailTruncation);
        var warehouseField = CreateField("Связанный склад", "WarehouseDisplay", fieldLabelStyle, textPrimary, LineBreakMode.WordWrap);

        var fieldsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10,
            RowSpacing = 7
        };
        fieldsGrid.Add(dateField, 0, 0);
        fieldsGrid.Add(cityField, 1, 0);
        fieldsGrid.Add(warehouseField, 0, 1);
        // The warehouse field sits in row 1, column 0 and spans both columns, giving the usually
        // longer warehouse text the full width; row 1, column 1 stays empty.
        Grid.SetColumnSpan(warehouseField, 2);

        // Termination note
        var terminationLabel = new Label
        {
            FontSize = 12,
            TextColor = textPrimary,
            LineBreakMode = LineBreakMode.WordWrap
        };
        terminationLabel.SetBinding(Label.TextProperty, "TerminationDisplay");

        var terminationBorder = new Border
        {
            Padding = new Thickness(10),
            BackgroundColor = Color.FromArgb("#16F39A8E"),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = terminationLabel
        };
        // The termination note is shown only while the item's IsTerminated is true.
        terminationBorder.SetBinding(VisualElement.IsVisibleProperty, "IsTerminated");

        // Signed copy state
        var signedStatusLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = textPrimary,
            HorizontalTextAlignment = TextAlignment.Center
        };
        signedStatusLabel.SetBinding(Label.TextProperty, "SignedContractStatusText");

        var signedStatusBorder = new Border
        {
            Padding = new Thickness(10, 7),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = signedStatusLabel
        };
        signedStatusBorder.SetBinding(VisualElement.BackgroundColorProperty, "SignedContractStatusColor");

        // Transport company toggle
        var transportButton = new Button
        {
            FontSize = 12,
            Padding = new Thickness(12, 9),
            BackgroundColor = Colors.Transparent,
            TextColor = textPrimary
        };
        transportButton.SetBinding(Button.TextProperty, "TransportToggleText");
        // The "." path binds CommandParameter to the whole item. No Command is set, so it only
        // carries the contract to ToggleTransportCompany_Clicked through the sender button.
        transportButton.SetBinding(Button.CommandParameterProperty, ".");
        // Unlike the action buttons built by CreateActionButton, this button gets no Pressed or
        // Released handlers.
        transportButton.Clicked += ToggleTransportCompany_Clicked;

        var transportBorder = new Border
        {
            Padding = new Thickness(0),
            BackgroundColor = surfaceBlue,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = transportButton
        };

        // Actions
        var unsignedPdfBorder = CreateActionButton("Неподписанный PDF", accentGreen, textPrimary, true, DownloadUnsignedContractButton_Clicked, out _);
        unsignedPdfBorder.SetBinding(VisualElement.IsVisibleProperty, "CanGenerateOwnDocuments");

        var documentsBorder = CreateActionButton("Приложения", surfaceBlue, textPrimary, true, DocumentsButton_Clicked, out _);
        documentsBorder.SetBinding(VisualElement.IsVisibleProperty, "HasAdditionalDocuments");

        var uploadSignedBorder = CreateActionButton("Загрузить подписанный", accentYellow, textPrimary, true, UploadSignedContractButton_Clicked, out _);

        var downloadSignedBorder = CreateActionButton("Скачать подписанный", accentGreen, textPrimary, true, DownloadSignedContractButton_Clicked, out var downloadSignedButton);
        // Here IsEnabled is bound on the inner button rather than the border, so without a signed
        // copy the pill stays visible and coloured but cannot be tapped.
        downloadSignedButton.SetBinding(VisualElement.IsEnabledProperty, "HasSignedContract");

        // Passing false leaves the bold font and 12-point size unset, so these two buttons keep
        // the default font, unlike the four buttons above.
        var activateBorder = CreateActionButton("Договор подписан", accentYellow, textPrimary, false, ActivateContractButton_Clicked, out _);
        activateBorder.SetBinding(VisualElement.IsVisibleProperty, "CanActivate");

        var terminateBorder = CreateActionButton("Расторгнуть", accentCoral, textPrimary, false, TerminateContractButton_Clicked, out _);
        terminateBorder.SetBinding(VisualElement.IsVisibleProperty, "CanTerminate");

        // Each button has a fixed cell in this three-by-two grid. When a bound IsVisible turns
        // false, its cell is left blank rather than being filled by the next button.
        var actionsGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        actionsGrid.Add(unsignedPdfBorder, 0, 0);
        actionsGrid.Add(documentsBorder, 1, 0);
        actionsGrid.Add(uploadSignedBorder, 0, 1);
        actionsGrid.Add(downloadSignedBorder, 1, 1);
        actionsGrid.Add(activateBorder, 0, 2);
        actionsGrid.Add(terminateBorder, 1, 2);

        // Sections stack top to bottom in the order added: header, divider, counterparty, fields,
        // termination note, signed-copy state, transport toggle, actions.
        var content = new VerticalStackLayout { Spacing = 11 };
        content.Add(headerGrid);
        content.Add(separator);
        content.Add(counterpartyStack);
        content.Add(fieldsGrid);
        content.Add(terminationBorder);
        content.Add(signedStatusBorder);
        content.Add(transportBorder);
        content.Add(actionsGrid);

        return new Border
        {
            Style = FindStaticResource("CardStyle") as Style,
            Margin = new Thickness(1),
            Content = content
        };
    }

    /// <summary>
    /// Static because it reads no page state. The caption is fixed text styled by captionStyle. The
    /// value label's text comes only from the binding on path, with colour, size and wrapping set
    /// here.
    /// </summary>
    private static VerticalStackLayout CreateField(string caption, string path, Style? captionStyle, Color? valueColor, LineBreakMode valueLineBreakMode)
    {
        var captionLabel = new Label
        {
            Text = caption,
            Style = captionStyle,
            Margin = new Thickness(0)
        };

        var valueLabel = new Label
        {
            TextColor = valueColor,
            FontSize = 13,
            LineBreakMode = valueLineBreakMode
        };
        valueLabel.SetBinding(Label.TextProperty, path);

        var field = new VerticalStackLayout { Spacing = 1 };
        field.Add(captionLabel);
        field.Add(valueLabel);
        return field;
    }

    /// <summary>
    /// The button is transparent and sits inside a borderless rounded Border that supplies the
    /// background colour and corner shape. The Border is returned for placement and visibility
    /// bindings, and the inner button is handed back through the out parameter so the caller can
    /// bind its own properties, such as IsEnabled.
    /// </summary>
    private Border CreateActionButton(string text, Color? background, Color? textColor, bool emphasized, EventHandler clicked, out Button button)
    {
        button = new Button
        {
            Text = text,
            TextColor = textColor,
            BackgroundColor = Colors.Transparent
        };
        if (emphasized)
        {
            button.FontAttributes = FontAttributes.Bold;
            button.FontSize = 12;
        }
        // As with the transport button, this passes the bound contract item to the click handler
        // through CommandParameter.
        button.SetBinding(Button.CommandParameterProperty, ".");
        // Every button built here shares the page's OnPressed and OnReleased handlers; only the
        // Clicked handler differs from button to button.
        button.Pressed += OnPressed;
        button.Released += OnReleased;
        button.Clicked += clicked;

        return new Border
        {
            Padding = new Thickness(0),
            BackgroundColor = background,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = button
        };
    }
}
