/*
 * Builds the transport-companies page in code. It registers shared styles as page resources and
 * creates a header, hidden mobile navigation, a shipments list bound to "Shipments", and a finance
 * card whose invoice and payment sections start hidden. The scrolling content sits over a
 * full-page background image.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BrireLor;

public partial class TransportCompaniesPage : ContentPage
{
    private ScrollView PageScroll;
    private VerticalStackLayout PageLayout;
    private ActivityIndicator BusyIndicator;
    private Label SummaryLabel;
    private Label ErrorLabel;
    private Grid MobileNavigation;
    private Button MobileShipmentsButton;
    private Button MobileFinanceButton;
    /// <summary>
    /// Holds the shipments and finance cards side by side in one row, with columns sized 1.2 to 1
    /// by star width.
    /// </summary>
    private Grid MainCards;
    private Border ShipmentsCard;
    private Label EmptyShipmentsLabel;
    private Border FinanceCard;
    private Picker ShipmentPicker;
    private Label FinanceStatus;
    private Border InvoiceSection;
    private Entry ActualCostEntry;
    private Entry DocumentNumberEntry;
    private DatePicker InvoiceDatePicker;
    private Picker CounterpartyPicker;
    private Button ConfirmInvoiceButton;
    private Border PaymentSection;
    private DatePicker PaymentDatePicker;
    private Picker MoneyAccountPicker;
    private Button ConfirmPaymentButton;

    /// <summary>
    /// Every control field stays null until this method runs.
    /// </summary>
    private void InitializeComponent()
    {
        var ink = Color.FromArgb("#3D302B");

        Title = "Транспортные компании";
        BackgroundColor = Color.FromArgb("#F7F3EA");

        var transportCard = new Style(typeof(Border));
        transportCard.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb("#FFFCF7") });
        transportCard.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#E8DFD2")) });
        transportCard.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        transportCard.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(14) });
        transportCard.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(18) } });
        Resources.Add("TransportCard", transportCard);

        var transportInput = new Style(typeof(Border));
        transportInput.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.White });
        transportInput.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = new SolidColorBrush(Color.FromArgb("#DED6CA")) });
        transportInput.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
        transportInput.Setters.Add(new Setter { Property = Border.PaddingProperty, Value = new Thickness(7, 0) });
        transportInput.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(12) } });
        Resources.Add("TransportInput", transportInput);

        Style ButtonStyle(string background)
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb(background) });
            style.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = ink });
            style.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
            style.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            style.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 13 });
            style.Setters.Add(new Setter { Property = VisualElement.MinimumHeightRequestProperty, Value = 46d });
            style.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(12, 8) });
            return style;
        }

        var transportPrimary = ButtonStyle("#F39A8E");
        Resources.Add("TransportPrimary", transportPrimary);
        var transportSecondary = ButtonStyle("#F6DA72");
        Resources.Add("TransportSecondary", transportSecondary);

        var transportLabel = new Style(typeof(Label));
        transportLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromArgb("#796E68") });
        transportLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
        transportLabel.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap });
        Resources.Add("TransportLabel", transportLabel);

        Label Caption(string text) => new Label { Text = text, Style = transportLabel };

        Label Heading(string text, double size) => new Label
        {
            Text = text,
            FontSize = size,
            FontAttributes = FontAttributes.Bold,
            TextColor = ink
        };

        Border Input(View content) => new Border { Style = transportInput, Content = content };

        Border Section(View content) => new Border
        {
            BackgroundColor = Color.FromArgb("#F8F4ED"),
            Stroke = new SolidColorBrush(Color.FromArgb("#E7DED1")),
            StrokeThickness = 1,
            Padding = new Thickness(10),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(13, 13, 13, 13) },
            IsVisible = false,
            Content = content
        };

        Button TransportButton(string text, Style style, EventHandler clicked)
        {
            var button = new Button { Text = text, Style = style };
            button.Clicked += clicked;
            button.Pressed += TransportButton_Pressed;
            button.Released += TransportButton_Released;
            return button;
        }

        // Header card
        var refreshButton = TransportButton("Обновить отправления", transportSecondary, Refresh_Clicked);
        refreshButton.HorizontalOptions = LayoutOptions.Start;

        BusyIndicator = new ActivityIndicator
        {
            IsVisible = false,
            IsRunning = false,
            Color = Color.FromArgb("#5A877E"),
            HorizontalOptions = LayoutOptions.Start
        };
        SummaryLabel = Caption("Загрузка отправлений…");
        ErrorLabel = new Label
        {
            TextColor = Color.FromArgb("#A64035"),
            FontSize = 12,
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap
        };

        var titleLabel = Heading("Транспортные компании", 23);
        titleLabel.LineBreakMode = LineBreakMode.WordWrap;

        var headerCard = new Border
        {
            Style = transportCard,
            Content = new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    titleLabel,
                    Caption("Отправления, документы и расчёты с перевозчиками"),
                    refreshButton,
                    BusyIndicator,
                    SummaryLabel,
                    ErrorLabel
                }
            }
        };

        // Mobile navigation
        MobileShipmentsButton = TransportButton("Отправления", transportSecondary, MobileShipments_Clicked);
        MobileFinanceButton = TransportButton("Документы и оплата", transportSecondary, MobileFinance_Clicked);
        MobileNavigation = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            RowSpacing = 7,
            IsVisible = false
        };
        MobileNavigation.Add(MobileShipmentsButton, 0, 0);
        MobileNavigation.Add(MobileFinanceButton, 0, 1);

        // Shipments card
        var shipmentsList = new VerticalStackLayout { Spacing = 8 };
        shipmentsList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Shipments"));
        BindableLayout.SetItemTemplate(shipmentsList, new DataTemplate(CreateShipmentItem));

        EmptyShipmentsLabel = Caption("Отправлений пока нет.");
        EmptyShipmentsLabel.IsVisible = false;

        ShipmentsCard = new Border
        {
            Style = transportCard,
            VerticalOptions = LayoutOptions.Start,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    Heading("Отправления", 18),
                    Caption("Отправления создаются после оплаты; статусы обновляет сервер."),
                    shipmentsList,
                    EmptyShipmentsLabel
                }
            }
        };

        // Finance card
        ShipmentPicker = new Picker { ItemDisplayBinding = new Binding("Header") };
        ShipmentPicker.SelectedIndexChanged += ShipmentPicker_SelectedIndexChanged;
        FinanceStatus = Caption("Выберите отправление");

        ActualCostEntry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = "Сумма по акту" };
        DocumentNumberEntry = new Entry { Placeholder = "Номер акта или счёта" };
        InvoiceDatePicker = new DatePicker { BackgroundColor = Colors.Transparent };
        CounterpartyPicker = new Picker { ItemDisplayBinding = new Binding("DisplayName") };
        ConfirmInvoiceButton = TransportButton("Начислить расход", transportPrimary, ConfirmInvoice_Clicked);
        ConfirmInvoiceButton.HorizontalOptions = LayoutOptions.Fill;

        InvoiceSection = Section(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                Heading("1. Документ и начисление", 16),
                Caption("Фактическая стоимость услуг, ₽"),
                Input(ActualCostEntry),
                Caption("Номер документа"),
                Input(DocumentNumberEntry),
                Caption("Дата документа"),
                Input(InvoiceDatePicker),
                Caption("Контрагент-перевозчик"),
                Input(CounterpartyPicker),
                ConfirmInvoiceButton
            }
        });

        PaymentDatePicker = new DatePicker { BackgroundColor = Colors.Transparent };
        MoneyAccountPicker = new Picker { ItemDisplayBinding = new Binding("Name") };
        ConfirmPaymentButton = TransportButton("Подтвердить оплату", transportSecondary, ConfirmPayment_Clicked);
        ConfirmPaymentButton.HorizontalOptions = LayoutOptions.Fill;

        PaymentSection = Section(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                Heading("2. Оплата перевозчику", 16),
                Caption("Дата фактического списания"),
                Input(PaymentDatePicker),
                Caption("Банк / касса списания"),
                Input(MoneyAccountPicker),
                ConfirmPaymentButton
            }
        });

        FinanceCard = new Border
        {
            Style = transportCard,
            VerticalOptions = LayoutOptions.Start,
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    Heading("Документы и расчёты", 18),
                    Caption("Начисление по документу и подтверждение фактического списания"),
                    Caption("Отправление"),
                    Input(ShipmentPicker),
                    FinanceStatus,
                    InvoiceSection,
                    PaymentSection,
                    Caption("Тариф перевозчика — предварительный. Начисление проводится по документу, оплата — только после списания. Не дублируйте операции в бухгалтерии.")
                }
            }
        };

        MainCards = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1.2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions = { new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 10
        };
        MainCards.Add(ShipmentsCard, 0, 0);
        MainCards.Add(FinanceCard, 1, 0);

        PageLayout = new VerticalStackLayout
        {
            Padding = new Thickness(18, 14, 18, 28),
            Spacing = 10,
            HorizontalOptions = LayoutOptions.Fill,
            Children = { headerCard, MobileNavigation, MainCards }
        };

        PageScroll = new ScrollView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Content = PageLayout
        };

        var background = new Image
        {
            Source = ImageSource.FromFile("fonmain.jpg"),
            Aspect = Aspect.AspectFill,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };

        Content = new Grid { Children = { background, PageScroll } };
    }
}
